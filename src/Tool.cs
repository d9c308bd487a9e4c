/*
 * Checks a machine-bound registration record in the current user's registry, and scrapes image
 * addresses from web pages and downloads the images on thread-pool threads. Tool fingerprints the
 * machine, writes an encrypted record, and later decrypts both stored values to check the
 * fingerprint and the expiry date. For Downloads, the caller sets the properties and then sets
 * ImgStart to true, which starts a dispatcher loop on a pool thread. Urlstart fetches the pages
 * and queues "address⑴local name" entries through ImgJudge. The dispatcher hands each entry to
 * DownloadImg and ImgSize_Save, and a completion callback reports the totals once the counters
 * agree. The queue and both hashtables share one lock, and hare records each entry's status: 0
 * queued, 2 dispatched, 1 finished, 3 failed.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Threading;
using System.Net;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Collections;

namespace dortatia
{
    /// <summary>
    /// Holds the decoded registration state; the constructor loads both registry values and the
    /// machine fingerprint, and IsReg reloads the values before it checks them.
    /// </summary>
    public class Tool
    {

        /// <summary>
        /// Used both as the name of the registry subkey under the current user and as the AES key
        /// for encoding and decoding the record.
        /// </summary>
        private string reg_number = "reg_number_image";

        public string reg_number_name = "reg_number_name";

        public string reg_number_name_value = "reg_number_name_value";

        /// <summary>
        /// Set by IsReg when the record matches this machine but its end date has passed; it is
        /// never reset to false.
        /// </summary>
        public bool guoqi = false;

        /// <summary>
        /// Set by IsReg when the record's end date is exactly one hundred years after its start
        /// date.
        /// </summary>
        public bool Lifelong = false;

        /// <summary>
        /// Receives the second field of the decoded value record, which is its start date.
        /// </summary>
        public string name_reg_time = "";

        public string value_reg = "";

        public string name_reg = "";

        public string name_reg_Lifelong = "";

        public string name_root = "";

        /// <summary>
        /// 工具类
        /// </summary>
        public Tool()
        {
            // Reg_Reade yields an empty string when the value is absent, so these fields are never
            // null.
            name_reg = Reg_Reade(reg_number_name);    

            value_reg = Reg_Reade(reg_number_name_value);

            // Computed once per instance; IsReg compares the first field of the decoded name
            // record against it.
            name_root = Get_root_str();
        }

        /// <summary>
        /// 是否已经注册
        /// </summary>
        /// <returns>true已注册 false未注册</returns>
        public bool IsReg()
        {
            value_reg = Reg_Reade(reg_number_name_value);

            name_reg = Reg_Reade(reg_number_name);

            bool tmp = false;

            if (!string.IsNullOrEmpty(name_reg) && !string.IsNullOrEmpty(value_reg))
            {
                // The name record decodes to "fingerprint^time", as written by initialization_inc;
                // the value record must decode to at least three '^'-separated fields: the encoded
                // name, a start date and an end date. Decoding or date-parsing exceptions are not
                // caught here.
                string[] trarray = Get_Reg_Str(name_reg, reg_number);

                string[] secarray =  Get_Reg_Str(value_reg, reg_number);

                name_reg_time = secarray[1];

                // Both checks must pass: the record was made on this machine, and the value record
                // was issued for exactly this encoded name string.
                if (name_root == trarray[0] && name_reg == secarray[0])
                {
                    DateTime timenow = DateTime.Now;

                    // Comparing dates only, so the end date itself still counts as registered.
                    if (DateTime.Parse(timenow.ToShortDateString()) <= DateTime.Parse(secarray[2]))
                    {
                        tmp = true;
                    }
                    else
                    {
                        guoqi = true;
                    }

                    // This test runs after the expiry test, so a record with a start date exactly
                    // one hundred years before its end date is accepted even if it has expired,
                    // and then both guoqi and Lifelong are true.
                    if (DateTime.Parse(secarray[1]).AddYears(100) == DateTime.Parse(secarray[2]))
                    {
                        tmp = true;

                        Lifelong = true;
                    }
                }
            }

            return tmp;
        }

        public void initialization_Software()
        {
            // A stored encoded name longer than 20 characters counts as already initialised, so an
            // existing record is kept rather than overwritten.
            if (name_reg.Length > 20)
            {
                return;
            }

           initialization_inc();
        }

        public void initialization_inc()
        {
            // Encodes the fingerprint and the current time joined by '^', the layout that IsReg
            // splits back apart.
            name_reg = EncryptHelper.AESEncode(name_root+"^"+DateTime.Now.ToString(), reg_number);

           Reg_Write(reg_number_name, name_reg);
        }
        /// <summary>
        /// 获取机器标识符
        /// </summary>
        private string Get_root_str()
        {
              Computer mycomput = new Computer();

            // The four values are joined with no separator and then hashed, so the fingerprint
            // changes if any one of them changes.
            string str = mycomput.CpuID + mycomput.DiskID + mycomput.MacAddress + mycomput.TotalPhysicalMemory;

            string md5str = EncryptHelper.MD5(str);

            return md5str;
        }

        /// <summary>
        /// 解密注册信息并拆分
        /// </summary>
        /// <param name="rootstrv"></param>
        /// <param name="reg_number"></param>
        /// <returns></returns>
        private string[] Get_Reg_Str(string rootstrv, string reg_number)
        {
            // The same key is used for both records; any value that fails to decode throws to
            // IsReg.
            string str = EncryptHelper.AESDecode(rootstrv, reg_number);

            return str.Split(new char[] { '^' });
        }



        /// <summary>
        /// 写入注册表
        /// </summary>
        /// <param name="regstr"></param>
        /// <param name="value"></param>
        public void Reg_Write(string regstr, string value)
        {
            try
            {
                // CreateSubKey opens the subkey or creates it if it is missing; write errors are
                // swallowed, so a failed write leaves no trace.
                RegistryKey registryimg = Registry.CurrentUser.CreateSubKey(reg_number);

                registryimg.SetValue(regstr, value);

                registryimg.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 读取注册表
        /// </summary>
        /// <param name="regstr"></param>
        /// <returns></returns>
        public string Reg_Reade(string regstr)
        {
            string value = string.Empty;
            try
            {
                // Even a read creates the subkey if it is missing. When the value is absent,
                // GetValue gives null, ToString throws, and the catch leaves the empty string.
                RegistryKey registryimg = Registry.CurrentUser.CreateSubKey(reg_number);

                value = registryimg.GetValue(regstr).ToString();

                registryimg.Close();
            }
            catch
            { }

            return value;
        }

    }



    /// <summary>
    /// Drives one scraping run: pages fill ImgQueue, a dispatcher loop drains it onto pool threads,
    /// and the shared counters decide when the run is over and what the summary reports.
    /// </summary>
    [Serializable]
    public class Downloads
    {
        public delegate void DsEventHandler(object sender, DsEventArgs ea);

        /// <summary>
        /// 日志事件
        /// </summary>
        public event DsEventHandler dseventhandler;

        /// <summary>
        /// 日志信息
        /// </summary>
        public DsEventHandlerLog dseventhandlerLog;

        /// <summary>
        /// 下载完成消息封装
        /// </summary>
        public DsEventHandlerDJ dseventhandlerend;

        /// <summary>
        /// 下载完成进度条封装
        /// </summary>
        public DsEprogress dseprogress;

        /// <summary>
        /// 查看图片地址是否结束
        /// </summary>
        public bool PageStart = false;

        /// <summary>
        /// 是否禁止下载图片
        /// </summary>
        public bool ImgDownStop = false;

        /// <summary>
        /// 是否开始处理图片
        /// </summary>
        public IAsyncResult IsStart;

        /// <summary>
        /// 图片数量
        /// </summary>
        public int ImgCount;

        /// <summary>
        /// 数据源中图片数量
        /// </summary>
        public int ImgCounts = 0;

        /// <summary>
        /// 过滤及下载失败图片
        /// </summary>
        public int ImgCountb = 0;

        /// <summary>
        /// 过滤图片
        /// </summary>
        public int ImgCounte = 0;

        /// <summary>
        /// 下载成功图片
        /// </summary>
        public int ImgCountc = 0;

        /// <summary>
        /// 已分配线程下载的图片
        /// </summary>
        public int ImgCountd = 0;

        /// <summary>
        /// 图片类型
        /// </summary>
        public ArrayList ImgType = new ArrayList();

        /// <summary>
        /// 图片正则
        /// </summary>
        public string ImgReg = @"<img\b[^<>]*?\bsrc[\s\t\r\n]*=[\s\t\r\n]*[""']?[\s\t\r\n]*(?<imgUrl>[^\s\t\r\n""'<>]*)[^<>]*?/?[\s\t\r\n]*>";

        /// <summary>
        /// Not read by any method shown here.
        /// </summary>
        public string Img_int = "255216,7173,6677,13780,";
        /// <summary>
        /// Matched by substring against a response's content type, so the trailing comma-separated
        /// entries act as an allow-list.
        /// </summary>
        public string Img_str = "image/jpeg,image/gif,image/bmp,image/png,";

        /// <summary>
        /// Starts as true, so the page loop in Urlstart runs even before the setter has started the
        /// dispatcher.
        /// </summary>
        private bool _ImgStart = true;

        /// <summary>
        /// 线程数
        /// </summary>
        public int ImgThread = 1;

        /// <summary>
        /// 图片相对地址替换
        /// </summary>
        string[] imgreghtml = new string[] { "./", "../", ".../" };

        /// <summary>
        /// 队列存图片地址
        /// </summary>
        public Queue<string> ImgQueue = new Queue<string>();

        /// <summary>
        /// Maps each full "address⑴name" entry to its status number; setq scans it for failures.
        /// </summary>
        public Hashtable hare = new Hashtable();

        /// <summary>
        /// Maps the resolved address, the part before '⑴', to its full entry, and is used only for
        /// duplicate detection.
        /// </summary>
        public Hashtable Hash_Are = new Hashtable();

        /// <summary>
        /// 对象锁1、2改为同一个对象时,就变成了排队调用
        /// </summary>
        private readonly object _syncObject = new object();

        /// <summary>
        /// 下载图片类
        /// </summary>
        public Downloads()
        {
            ImgType.Add("*.jpg");
        }
        /// <summary>
        /// 启动下载线程
        /// </summary>
        private void DsMonitor(object sender, DsEventArgs e)
        {
            // Caps the pool at ImgThread worker and completion-port threads before the dispatch
            // loop begins; the loop then runs on this pool thread until ImgStart becomes false.
            if (e.Start)
            {
                ThreadPool.SetMaxThreads(ImgThread, ImgThread);

                ThreadsDownloadImg();
            }
        }

        /// <summary>
        /// 图片列表地址
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// 图片编码
        /// </summary>
        public string EncodingStr { get; set; }

        /// <summary>
        /// 是否分页
        /// </summary>
        public bool IsPage { get; set; }

        /// <summary>
        /// 文件是否重命名
        /// </summary>
        public bool IsRename { get; set; }

        /// <summary>
        /// 总页数
        /// </summary>
        public int PageCount { get; set; }

        /// <summary>
        /// 开始页数
        /// </summary>
        public int PageIndex { get; set; }

        /// <summary>
        /// 页数增加值
        /// </summary>
        public int PageInterval { get; set; }

        /// <summary>
        /// 图片文件名统一前缀
        /// </summary>
        public string NamePrefix { get; set; }

        /// <summary>
        /// 保存图片路径
        /// </summary>
        public string FileDirectory { get; set; }

        /// <summary>
        /// 获取所有图片类型
        /// </summary>
        public bool ImgTypebl { get; set; }

        /// <summary>
        /// 宽度最小值
        /// </summary>
        public int ImgWidthmin { get; set; }

        /// <summary>
        /// 宽度最大值
        /// </summary>
        public int ImgWidthmax { get; set; }

        /// <summary>
        /// 高度最小值
        /// </summary>
        public int Imgheightmin { get; set; }

        /// <summary>
        /// 高度最大值
        /// </summary>
        public int Imgheightmax { get; set; }

        /// <summary>
        /// 大小最小值
        /// </summary>
        public int ImgFilelengthmin { get; set; }

        /// <summary>
        /// 大小最大值
        /// </summary>
        public int ImgFilelengthmax { get; set; }


        /// <summary>
        /// 控制程序开始或结束标志
        /// </summary>
        public bool ImgStart
        {
            get { return _ImgStart; }
            set
            {
                _ImgStart = value;
                // Only setting true starts a run; setting false just clears the flag, which ends
                // the dispatcher loop at its next pass. The handler is attached once, so later
                // starts do not double it.
                if (value)
                {
                    ImgDownStop = true;

                    if (dseventhandler == null)
                    {
                        dseventhandler += new DsEventHandler(this.DsMonitor);
                    }

                    // Runs DsMonitor asynchronously, with ThreadStopStart as the completion
                    // callback once the dispatcher loop returns.
                    IsStart = dseventhandler.BeginInvoke(this, new DsEventArgs(_ImgStart), ThreadStopStart, null);
                }

            }
        }

        private void ThreadStopStart(IAsyncResult asyncResult)
        {
            // Waits until every accepted image has completed and every dispatched one has
            // finished. For example, ImgCount 10, ImgCountd 10 and ImgCountc 10 end the wait.
            // After a stop, 7 dispatched and 7 completed also end it.
            while (ImgCountc != ImgCount || ImgCountc != ImgCountd)
            {
                if (ImgCountc == ImgCountd && !_ImgStart)
                {
                    break;
                }
                Thread.Sleep(100);
            }

            ImgDownStop = false;
            // ImgCountb counts rejections and failures, while ImgCounte counts rejections only.
            // With 10 completed, 3 rejected and 1 exception (b=4, e=3), this reports 7 kept, 6
            // downloaded and 1 failed.
            dseventhandlerend(string.Format("共处理{0}张图片,筛选{1}张图片,成功下载{2}图片,下载失败{3}图片", ImgCounts, ImgCount - ImgCounte, ImgCountc - ImgCountb, ImgCountb - ImgCounte));
        }
        /// <summary>
        /// 图片统一文件名
        /// </summary>
        public string ImgNamestr(string imgtype)
        {
            // Uses ImgCount before ImgJudge increments it, so with prefix "a" the first image
            // becomes "a0.jpg".
            return NamePrefix + ImgCount + imgtype;
        }

        /// <summary>
        /// 图片地址是否包含"./","../",".../"等
        /// </summary>
        public string ImgUrlReghtml(string imgurl)
        {
            string reghtml = "";
            //是否匹配到切割字符
            foreach (string ss in imgreghtml)
            {
                // A match at position 0 is ignored. Later patterns overwrite earlier ones, so the
                // longer pattern wins when the address contains "../" (which also contains "./").
                if (imgurl.IndexOf(ss) > 0)
                {
                    reghtml = ss;
                }
            }

            if (!string.IsNullOrEmpty(reghtml))
            {
                // Trims one path segment for each dot beyond the first: "./" trims only the
                // trailing slash, "../" trims one segment, ".../" trims two.
                int lastindex = (reghtml.Length-1);
                //取切割字符前面的地址
                string imgnamestart = imgurl.Substring(0,imgurl.IndexOf(reghtml));

                //取切割字符后面的地址
                string imgnameend = imgurl.Substring(imgurl.IndexOf(reghtml)+reghtml.Length,imgurl.Length-imgurl.IndexOf(reghtml)-reghtml.Length);

                while (lastindex>0)
                {
                    lastindex--;

                    imgnamestart = imgnamestart.Substring(0, imgnamestart.LastIndexOf("/"));
                }

                imgurl = imgnamestart + "/" + imgnameend;
            }

            return imgurl;
        }

        /// <summary>
        /// 图片类型判断
        /// </summary>
        public void ImgJudge(string imgurl)
        {
            //判断是否有图片地址
            if (string.IsNullOrEmpty(imgurl) || imgurl.Length < 10)
            {
                // Addresses shorter than 10 characters are dropped, which includes the empty
                // strings that Img_Url_Tool produces.
                return;
            }

            //是否加入过队列,按解析"./","../"后的地址判断
            string imgurlresolved = ImgUrlReghtml(imgurl);
            // Duplicates are detected by resolved address, so two spellings that resolve to the
            // same place are queued once. This check also keeps Hash_Add from meeting a duplicate
            // key.
            if (Hash_IsSet(imgurlresolved))
            {
                return;
            }

            //总图片数量
            ImgCounts++;

            //文件类型
            string imgtype = imgurl.LastIndexOf(".") < 0 ? "" : imgurl.Substring(imgurl.LastIndexOf(".")).ToLower();

            // The extension and the name come from the unresolved address; only the download
            // address uses the resolved form.
            string imgname = imgurl.Substring(imgurl.LastIndexOf("/") + 1);

            imgurl = imgurlresolved;
            if (ImgTypebl)
            {
                if (IsRename)
                {
                    imgurl = imgurl + "⑴" + ImgNamestr(imgtype);
                }
                else
                {
                    imgurl = imgurl + "⑴" + imgname;
                }
            }
            else
            {
                // When ImgTypebl is off, the extension must appear as "*" plus the extension in
                // ImgType, which holds only "*.jpg" by default.
                if (ImgType.IndexOf("*" + imgtype) >= 0)
                {
                    if (IsRename)
                    {
                        imgurl = imgurl + "⑴" + ImgNamestr(imgtype);
                    }
                    else
                    {
                        imgurl = imgurl + "⑴" + imgname;
                    }
                }
            }

            // The '⑴' separator is appended only when the image is accepted, so its presence marks
            // acceptance. ImgCounts has already counted rejected addresses as well.
            if (imgurl.IndexOf("⑴")>0)
            {
                ImgCount++;

                Queue_Add(imgurl);

                Hash_Add( imgurl, 0);

                dseventhandlerLog("增加地址:" + imgurl);
            }
        }

        /// <summary>
        /// 下载图片
        /// </summary>
        public void Urlstart()
        {
            //判断是否分页
            if (IsPage)
            {
                int PIndex = PageIndex;
                string UrlStr = "";
                // Each page replaces "{*}" in Url. With PageIndex 1, PageInterval 2 and PageCount
                // 3, pages 1, 3 and 5 are fetched. PageCount itself is counted down to 0, and
                // clearing ImgStart ends the loop early.
                while (PageCount > 0 && ImgStart)
                {
                    UrlStr = Url.Replace("{*}", PIndex.ToString());

                    PIndex += PageInterval;
                    PageCount -= 1;
                    dseventhandlerLog("地址初始化处理" + UrlStr);
                    UrlJudge(UrlStr);
                    Thread.Sleep(300);
                }
            }
            else
            {
                dseventhandlerLog("地址初始化处理" + Url);
                UrlJudge(Url);
            }

            // Tells the dispatcher that no more addresses will arrive, so it may finish once the
            // queue is empty.
            PageStart = true;


            dseventhandlerLog("图片处理结束");
        }

        /// <summary>
        /// 网页分析
        /// </summary>
        public void UrlJudge(string url)
        {
            WebResponse response = null;
            try
            {
                // Any failure here, including an unknown EncodingStr name, is swallowed, and the
                // page is simply skipped.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.ReadWriteTimeout = 30000;
                request.Proxy = null;
                response = request.GetResponse();
                Stream sm = response.GetResponseStream();
                using (StreamReader reader = new StreamReader(sm, Encoding.GetEncoding(EncodingStr)))
                {
                    dseventhandlerLog("根据地址处理里面的图片" + url);
                    HtmlJudge(reader.ReadToEnd());
                }
                sm.Dispose();
            }
            catch
            { }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// 分析HTML
        /// </summary>
        public void HtmlJudge(string html)
        {
           // The imgUrl group captures the src value of each img tag, whether it is quoted or not.
           Regex reg = new Regex(ImgReg, RegexOptions.IgnoreCase);

            MatchCollection m = reg.Matches(html);

            foreach (Match ma in m)
            {
                ImgJudge(Img_Url_Tool(ma.Groups["imgUrl"].Value));
            }
        }

        /// <summary>
        /// 图片地址替换
        /// </summary>
        public string Img_Url_Tool(string url)
        {
            //贴吧图处理
            if (Url.IndexOf("http://tieba.baidu.com/") == 0)
            {
                if (url.IndexOf("http://") == -1)
                {
                    url = "";
                }
                if (url.IndexOf("http://imgsrc.baidu.com/")==0)
                {
                    url = url.Substring(url.LastIndexOf("/"));

                    url = "http://hiphotos.baidu.com/sample_user/pic/item" + url;
                }
            }
            return url;
        }

        /// <summary>
        /// 下载图片
        /// </summary>
        public void DownloadImg(string imgurl)
        {
            dseventhandlerLog("下载图片" + imgurl+DateTime.Now.ToString());


            // Element 0 is the remote address and element 1 the local name appended by ImgJudge.
            string[] arrs = imgurl.Split(new char[] { '⑴' });

            HttpWebRequest request = null;
            WebResponse response = null;
            Stream sm = null;
            try
            {
                //本地文件名只取名称部分,保存在FileDirectory内
                string imgname = Path.GetFileName(arrs[1]);

                // A name made only of dots or spaces would not be a usable file; it is counted as
                // a rejection.
                if (string.IsNullOrEmpty(imgname) || imgname.Trim('.', ' ').Length == 0)
                {
                    Interlocked.Increment(ref ImgCountb);
                    Interlocked.Increment(ref ImgCounte);
                    return;
                }

                string imgpathlocal = Path.Combine(FileDirectory, imgname);

                request = (HttpWebRequest)WebRequest.Create(arrs[0]);
                request.ReadWriteTimeout = 30000;
                request.Proxy = null;
                request.UserAgent = "Mozilla/5.0 (Windows NT 6.1) AppleWebKit/535.19 (KHTML, like Gecko) Chrome/18.0.1025.162 Safari/535.19";
                request.Method = "GET";

                response = request.GetResponse();

                dseventhandlerLog("判断文件大小:" + imgurl);
                //判断文件大小
                long imglength = response.ContentLength/1024;

                //不在范围改变图片样式停止本次下载任务
                if (imglength < ImgFilelengthmin || imglength > ImgFilelengthmax)
                {
                    Interlocked.Increment(ref ImgCountb);
                    Interlocked.Increment(ref ImgCounte);
                    return;
                }

                //判断文件类型
                dseventhandlerLog("判断文件类型:" + imgurl);
                string contentType = response.ContentType.ToLower();

                // The lower-cased content type must appear inside Img_str, so a parameterised
                // value such as one with a charset suffix is rejected.
                if (!Img_str.Contains(contentType))
                {
                    Interlocked.Increment(ref ImgCountb);
                    Interlocked.Increment(ref ImgCounte);
                    return;
                }

                sm = response.GetResponseStream();

                ImgSize_Save(sm, arrs[0], imgpathlocal, imgurl);

            }
            catch (Exception e)
            {
                Interlocked.Increment(ref ImgCountb);
                // Only exceptions mark status 3 for retry. Size and type rejections keep status 2.
                Hash_Set(imgurl, 3);
                dseventhandlerLog("下载图片失败" + imgurl + e.Message);
                return;
            }
            finally
            {
                if (sm != null)
                {
                    sm.Close();
                    sm.Dispose();
                }

                if (response != null)
                {
                    response.Close();
                }

                if (request != null)
                {
                    request.Abort();
                }
            }

            // Not reached after the early returns for rejections above. Only the normal path,
            // including dimension rejections, marks 1.
            Hash_Set(imgurl, 1);
        }

        /// <summary>
        /// 图片大小转换
        /// </summary>
        public void ImgSize_Save(Stream reader, string imgpath, string imgpathlocal, string imgurl)
        {

            MemoryStream ms = null;
            // The response is read fully into memory, 512 bytes at a time, because
            // Image.FromStream needs a stream it can seek.
            byte[] buffer = new byte[512];
            Image image = null;
            int count = 0;
            try
            {
                ms = new MemoryStream();
                while ((count = reader.Read(buffer, 0, buffer.Length)) != 0)
                {
                    ms.Write(buffer, 0, count);
                }

                ms.Seek(0, SeekOrigin.Begin);

               image = Image.FromStream(ms);

                dseventhandlerLog("判断高宽:"+imgpath);
                 //判断大小
                 if(image.Width<ImgWidthmax && image.Width>ImgWidthmin)
                 {
                     if(image.Height>Imgheightmax||image.Height<Imgheightmin)
                     {
                         Interlocked.Increment(ref ImgCountb);
                         Interlocked.Increment(ref ImgCounte);
                         return;
                     }

                     image.Save(imgpathlocal);
                 }
                 else
                 {
                     Interlocked.Increment(ref ImgCountb);
                     Interlocked.Increment(ref ImgCounte);
                     return;
                 }

            }
            catch (Exception e)
            {

                // Any decode or save error is rethrown with only its message; DownloadImg then
                // records status 3.
                throw new Exception(e.Message);
            }
            finally
            {
                if(image!=null)
                {
                    image.Dispose();
                }
                if (ms != null)
                {
                    ms.Close();
                    ms.Dispose();
                }
                // This closes the response stream it was given, which DownloadImg closes again in
                // its own finally.
                reader.Close();
                reader.Dispose();
            }

        }
        
        /// <summary>
        /// 方法一识别线程
        /// </summary>
        public void ThreadsDownloadImg()
        {
            while (ImgStart)
            {
                int workthreadnumb;//可用工作线程数
                int intthreadnumb;//可用完成端口线程数
                ThreadPool.GetAvailableThreads(out workthreadnumb, out intthreadnumb);

                // One entry is dispatched per pass, and only while a pool worker thread is free;
                // the AutoResetEvent is passed along but not waited on here.
                if (Queue_Count != 0)//程序还没执行完
                {
                    if (workthreadnumb > 0)
                    {
                        AutoResetEvent are = new AutoResetEvent(false);
                        string imgurl=Queue_Get();

                        // Marks the entry as dispatched before it runs, so a rejection that
                        // returns early leaves status 2.
                        Hash_Set(imgurl, 2);

                        Img_Start imgstart = new Img_Start(this, are,imgurl);

                        ImgCountd++;
                        ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadProc), imgstart);
                    }
                }
                else if (PageStart)
                {
                    dseventhandlerLog("图片下载队列加入完成!,正在结束下载,请等待!");
                    // Checks the queue again after a pause before stopping; the false assignment
                    // only clears the flag and does not start anything.
                    Thread.Sleep(500);
                    if (Queue_Count == 0)
                    {
                        ImgStart = false;
                    }
                }
                else
                {
                    dseventhandlerLog("等待图片地址...");
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// 方法二识别线程
        /// </summary>
        public void ThreadsDownloadIm()
        {
            while (ImgStart)
            {
                int workthreadnumb;//可用工作线程数
                int intthreadnumb;//可用完成端口线程数
                ThreadPool.GetAvailableThreads(out workthreadnumb, out intthreadnumb);
                    // Works in batches: it dequeues up to ImgThread entries, then WaitAll blocks
                    // until each batch's events are set. Unlike the first method, it does not
                    // count dispatches in ImgCountd.
                    int ThreadNumb = Queue_Count;

                    ThreadNumb = ThreadNumb > ImgThread ? ImgThread : ThreadNumb;

                    AutoResetEvent[] are = new AutoResetEvent[ThreadNumb];

                    if (Queue_Count != 0)//程序还没执行完
                    {
                        for (int i = 0; i < ThreadNumb; i++)
                        {
                            if (Queue_Count != 0)
                            {
                                are[i] = new AutoResetEvent(false);

                                string imgurl = Queue_Get();

                                Hash_Set(imgurl, 2);
                                ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadProc), new Img_Start(this, are[i], imgurl));
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    else if (PageStart)
                    {
                        dseventhandlerLog("图片下载队列加入完成!");
                        ImgStart = false;
                    }
                    else
                    {
                        dseventhandlerLog("等待图片地址...");
                    }

                    if (are.Length > 0)
                    {
                        WaitHandle.WaitAll(are);//有任务在执行就停止
                    }
            }
        }

        /// <summary>
        /// 采集数据
        /// </summary>
        private void ThreadProc(Object obj)
        {
            Img_Start imgstart = (Img_Start)obj;

            imgstart.Dl.DownloadImg(imgstart.Imgurl);

            // Reports the completed count before this download is added to it.
            dseprogress(ImgCountc);

            imgstart.AutoEvent.Set();

            // Incremented after the event is set, as the final step of each download. Several pool
            // threads finish at once, so the counters are incremented with Interlocked.
            Interlocked.Increment(ref ImgCountc); 
        }
        /// <summary>
        /// 设置下载失败图片重新下载
        /// </summary>
        public void setq(Queue<string> q,Hashtable hs)
        {
            // Puts every entry whose status is 3 back into the given queue in the same
            // "address⑴name" form, so the dispatcher can pick it up again. The statuses stay at 3
            // until the entries are dispatched.
            foreach (DictionaryEntry de in hs)
            {
                if ((int)de.Value==3)
                {
                    q.Enqueue(de.Key.ToString());
                }
            }

        }


        #region 队列同步数据
        /// <summary>
        /// 图片地址队列添加数据
        /// </summary>
        /// <param name="imgurl"></param>
        private void Queue_Add(string imgurl)
        {
            lock (_syncObject)
            {
                ImgQueue.Enqueue(imgurl);
            }
        }

        /// <summary>
        /// 图片地址队列提取数据
        /// </summary>
        /// <returns></returns>
        private string Queue_Get()
        {
            string get = "";
            lock (_syncObject)
            {
                // Dequeue throws on an empty queue, so callers check Queue_Count first.
                get = ImgQueue.Dequeue();
            }
            return get;
        }

        /// <summary>
        /// 队列数量
        /// </summary>
        public int Queue_Count
        {
            get
            {
                int count;
                lock (_syncObject)
                {
                    count = ImgQueue.Count;
                }
                return count;
            }
        }
        #endregion

        #region HashTable同步数据
        /// <summary>
        ///  存储元素
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
       private void Hash_Add(string key,int value)
        {
            lock (_syncObject)
            {
                // Both Add calls throw on an existing key; ImgJudge's Hash_IsSet check keeps
                // resolved addresses unique before this is reached.
                hare.Add(key, value);

                //Hash_Are按"⑴"前的地址记录已加入队列的图片
                Hash_Are.Add(key.Substring(0, key.IndexOf("⑴")), key);
            }
        }

       /// <summary>
       /// 获取元素
       /// </summary>
       /// <param name="key"></param>
       /// <returns></returns>
       private string Hash_Get(string key)
        {
            string get=string.Empty;
            lock (_syncObject)
            {
               // Returns the status as text and throws if the key is absent.
               get= hare[key].ToString();
            }
            return get;
        }

       /// <summary>
       /// 修改元素
       /// </summary>
       /// <param name="key"></param>
       /// <param name="value"></param>
       private void Hash_Set(string key, int value)
        {
            lock (_syncObject)
            {
                hare[key] = value;
            }
        }

       /// <summary>
       /// 元素是否存在
       /// </summary>
       /// <param name="key"></param>
       /// <returns></returns>
       private Boolean Hash_IsSet(string key)
       {
           Boolean isset;
           lock (_syncObject)
           {
               // Looks only in Hash_Are, so the lookup expects a resolved address without the '⑴'
               // suffix.
               if (Hash_Are.ContainsKey(key))
               {
                   isset = true;
               }
               else
               {
                   isset = false;
               }
           }
           return isset;
       }
        #endregion
    }
}
