using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using dortatia;
using Xunit;

namespace dortatia.Tests
{
    public class DownloadTests
    {
        [Fact]
        public void PageSavesEachAcceptedImageOnce()
        {
            using (Server s = new Server())
            {
                // big.png exceeds ImgWidthmax=100 and c.gif fails the *.png pattern; missing.png
                // is absent, so the server answers 404.
                s.Files["a.png"] = Png(10, 10);
                s.Files["b.png"] = Png(20, 20);
                s.Files["big.png"] = Png(300, 300);
                s.Files["c.gif"] = Png(10, 10);
                // The data address contains ':' so Page leaves it unprefixed; a.png and b.png
                // appear twice to check duplicates.
                s.Page("p.html", "data:image/gif;base64,R0lGODlhAQABAAAAACw=", "a.png", "b.png", "big.png", "missing.png", "c.gif", "a.png", "b.png");
                string dir = NewDir();

                // Empty input makes ReadLine return null, which declines the retry prompt.
                string output = Run(new StringReader(""), s.Root + "p.html", dir);

                Assert.Equal(new[] { "a.png", "b.png" }, Files(dir));
                // Six distinct addresses remain once the repeated a.png and b.png are counted
                // once.
                Assert.Contains("共处理6张图片,筛选3张图片,成功下载2图片,下载失败1图片", output);
                Assert.Contains("下载图片失败", output);
                Assert.Contains("已完成3", output);
                // Repeats are fetched once, c.gif and the data address are never fetched, and
                // big.png is fetched because its size is known only after download.
                Assert.Equal(new[] { "a.png", "b.png", "big.png", "missing.png", "p.html" }, s.Requests.OrderBy(r => r));
            }
        }

        [Fact]
        public void PagedAddressesAreRenamedAndQueuedOnce()
        {
            using (Server s = new Server())
            {
                s.Files["a.png"] = Png(10, 10);
                s.Files["b.png"] = Png(10, 10);
                s.Files["c.png"] = Png(10, 10);
                s.Page("list_2.html", "a.png", "b.png");
                s.Page("list_5.html", "x/../b.png", "c.png", "a.png");
                s.Page("list_8.html", "d.png");
                string dir = NewDir();

                // PageIndex=2 and PageInterval=3 with PageCount=2 request list_2 and list_5 only,
                // so d.png on list_8 is never seen.
                string output = Run(new StringReader(""), s.Root + "list_{*}.html", dir, "IsPage=true", "PageIndex=2", "PageInterval=3", "PageCount=2", "IsRename=true", "NamePrefix=img");

                // x/../b.png resolves to b.png and is queued once; the three images are numbered
                // from 0 after the prefix.
                Assert.Equal(new[] { "img0.png", "img1.png", "img2.png" }, Files(dir));
                Assert.Contains("共处理3张图片,筛选3张图片,成功下载3图片,下载失败0图片", output);
                Assert.Equal(new[] { "a.png", "b.png", "c.png", "list_2.html", "list_5.html" }, s.Requests.OrderBy(r => r));
            }
        }

        [Fact]
        public void PagesThatCannotBeDecodedAreAllRequested()
        {
            using (Server s = new Server())
            {
                for (int i = 1; i <= 3; i++)
                {
                    s.Page("list_" + i + ".html", "a.png");
                }

                // The test expects an encoding name of "none" not to stop paging, so all three
                // pages are still requested.
                Run(new StringReader(""), s.Root + "list_{*}.html", NewDir(), "IsPage=true", "PageIndex=1", "PageInterval=1", "PageCount=3", "EncodingStr=none");

                Assert.Equal(new[] { "list_1.html", "list_2.html", "list_3.html" }, s.Requests.OrderBy(r => r));
            }
        }

        [Fact]
        public void FailedImageIsSavedAfterRetry()
        {
            using (Server s = new Server())
            {
                s.Files["ok.png"] = Png(10, 10);
                s.Page("p.html", "ok.png", "late.png");
                string dir = NewDir();

                // late.png is missing on the first pass; Answer adds it just before answering "y",
                // so the retry succeeds.
                string output = Run(new Answer(() => s.Files["late.png"] = Png(10, 10)), s.Root + "p.html", dir);

                Assert.Contains("重新下载失败的图片?(y/n)", output);
                Assert.Equal(new[] { "late.png", "ok.png" }, Files(dir));
                Assert.Contains("成功下载2图片", output);
            }
        }

        [Fact]
        public void AddressAndSettingRules()
        {
            Downloads ds = new Downloads();
            // "./" segments are dropped and "../" removes the segment before it.
            Assert.Equal("http://h/a/b/c.png", ds.ImgUrlReghtml("http://h/a/b/./c.png"));
            Assert.Equal("http://h/a/c.png", ds.ImgUrlReghtml("http://h/a/b/../c.png"));

            ds.Url = "http://tieba.baidu.com/p/1";
            // For this page address a relative image address is rejected with an empty string, and
            // the absolute one is rewritten to another host.
            Assert.Equal("", ds.Img_Url_Tool("/a.jpg"));
            Assert.Equal("http://hiphotos.baidu.com/sample_user/pic/item/x.jpg", ds.Img_Url_Tool("http://imgsrc.baidu.com/forum/pic/item/x.jpg"));
            ds.Url = "http://127.0.0.1/p.html";
            Assert.Equal("/a.jpg", ds.Img_Url_Tool("/a.jpg"));

            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // "Width" is not in Settings, so Download returns 2 and prints usage.
            Assert.Equal(2, Program.Download(new[] { "Url=http://127.0.0.1/", "Width=1" }));
            Assert.Contains("用法", output.ToString());
        }

        private static string Run(TextReader input, string url, string dir, params string[] more)
        {
            string[] args = new[] { "Url=" + url, "EncodingStr=utf-8", "FileDirectory=" + dir, "ImgType=*.png", "ImgWidthmax=100", "Imgheightmax=100", "ImgFilelengthmax=100" }.Concat(more).ToArray();
            StringWriter output = new StringWriter();
            // Synchronized wraps the StringWriter so writes from several threads do not interleave
            // inside it.
            Console.SetOut(TextWriter.Synchronized(output));
            Console.SetIn(input);
            Assert.Equal(0, Program.Download(args));
            return output.ToString();
        }

        private static string NewDir()
        {
            // A fresh GUID-named folder keeps each test's saved files apart.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        private static string[] Files(string dir)
        {
            // Names are sorted so comparisons do not depend on file system order.
            return Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        private static byte[] Png(int width, int height)
        {
            using (Bitmap image = new Bitmap(width, height))
            using (MemoryStream ms = new MemoryStream())
            {
                // A solid red fill gives each test image fixed pixel dimensions.
                Graphics.FromImage(image).Clear(Color.Red);
                image.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// 回答y之前先执行一次动作
        /// </summary>
        private class Answer : StringReader
        {
            private readonly Action before;

            public Answer(Action before) : base("y\n")
            {
                this.before = before;
            }

            public override string ReadLine()
            {
                // The action runs before each line is handed back, so the server state changes
                // before Download sees "y".
                before();
                return base.ReadLine();
            }
        }

        /// <summary>
        /// 127.0.0.1上的网页和图片,没有的地址回答404
        /// </summary>
        private class Server : IDisposable
        {
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

            public readonly List<string> Requests = new List<string>();

            public readonly string Root;

            private readonly HttpListener listener = new HttpListener();

            public Server()
            {
                // Binding port 0 on loopback lets the system pick a free port, which is released
                // and then given to HttpListener.
                TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
                tcp.Start();
                Root = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/";
                tcp.Stop();
                listener.Prefixes.Add(Root);
                listener.Start();
                // A background thread does not keep the test process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public void Page(string name, params string[] images)
            {
                // Names containing ':' are kept as they are; others get Root prepended, so "a.png"
                // becomes Root + "a.png".
                Files[name] = System.Text.Encoding.UTF8.GetBytes(string.Concat(images.Select(i => "<img src=\"" + (i.Contains(":") ? i : Root + i) + "\">")));
            }

            private void Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try
                    {
                        // GetContext throws once Dispose closes the listener, which ends this
                        // thread.
                        c = listener.GetContext();
                    }
                    catch
                    {
                        return;
                    }
                    string path = c.Request.Url.AbsolutePath.TrimStart('/');
                    byte[] body;
                    bool found;
                    // The lock covers both collections because the test thread adds files while
                    // this thread reads them.
                    lock (Files)
                    {
                        Requests.Add(path);
                        found = Files.TryGetValue(path, out body);
                    }
                    if (found)
                    {
                        c.Response.ContentType = path.EndsWith(".html") ? "text/html" : "image/png";
                        c.Response.ContentLength64 = body.Length;
                        c.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        // Unknown paths are still recorded in Requests before the 404.
                        c.Response.StatusCode = 404;
                    }
                    c.Response.Close();
                }
            }

            public void Dispose()
            {
                // Closing the listener makes the blocked GetContext throw, ending Serve.
                listener.Close();
            }
        }
    }
}
