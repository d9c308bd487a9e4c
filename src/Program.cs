/*
 * Main prepares a Tool, optionally stores a code given after -reg, and checks registration. When
 * the check fails it prints the status and machine code and returns 1. A -reg run that passes
 * returns 0 without downloading; any other registered run goes to Download. Download maps
 * Name=value arguments onto a Downloads instance, routes its callbacks to the console, starts it,
 * and blocks on an AutoResetEvent that the end callback sets. It then offers retries while failed
 * images remain. It returns 2 for bad arguments.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading;

namespace dortatia
{
    public class Program
    {
        /// <summary>
        /// 下载设置名
        /// </summary>
        private static readonly string[] Settings = { "Url", "EncodingStr", "FileDirectory", "IsPage", "PageIndex", "PageInterval", "PageCount", "IsRename", "NamePrefix", "ImgTypebl", "ImgWidthmin", "ImgWidthmax", "Imgheightmin", "Imgheightmax", "ImgFilelengthmin", "ImgFilelengthmax", "ImgThread", "ImgType" };

        /// <summary>
        /// 启动:检查注册,-reg 注册码 写入注册码,已注册时下载图片
        /// </summary>
        public static int Main(string[] args)
        {
            Tool tool = new Tool();

            tool.initialization_Software();

            // -reg counts only as the first argument; with nothing after it an empty code is
            // written.
            bool reg = args.Length > 0 && args[0] == "-reg";

            if (reg)
            {
                tool.Reg_Write(tool.reg_number_name_value, args.Length > 1 ? args[1] : "");
            }

            bool isreg = false;
            // Any exception from IsReg leaves isreg false, so it is reported like an unregistered
            // copy.
            try
            {
                isreg = tool.IsReg();
            }
            catch
            { }

            if (!isreg)
            {
                // guoqi selects the expired message over the unregistered one.
                Console.WriteLine(tool.guoqi ? "软件已过期" : "软件未注册");
                Console.WriteLine("机器码:" + tool.name_reg);
                return 1;
            }

            if (reg)
            {
                Console.WriteLine("软件已注册");
                return 0;
            }

            return Download(args);
        }

        /// <summary>
        /// 按 设置名=值 下载图片,失败的图片可重新下载
        /// </summary>
        public static int Download(string[] args)
        {
            Downloads ds = new Downloads();

            foreach (string arg in args)
            {
                string[] kv = arg.Split(new char[] { '=' }, 2);

                // The first unknown or value-less argument prints usage and returns 2 before any
                // download starts.
                if (kv.Length < 2 || Array.IndexOf(Settings, kv[0]) < 0)
                {
                    // Join puts "=值 " between names, and the last name gets "=*.jpg,*.png"
                    // appended.
                    Console.WriteLine("用法: dortatia.exe " + string.Join("=值 ", Settings) + "=*.jpg,*.png");
                    return 2;
                }

                if (kv[0] == "ImgType")
                {
                    // A comma list such as "*.jpg,*.png" becomes one pattern per item.
                    ds.ImgType = new ArrayList(kv[1].Split(','));
                }
                else if (kv[0] == "ImgThread")
                {
                    ds.ImgThread = int.Parse(kv[1]);
                }
                else
                {
                    // Other names are set as public properties by reflection; ChangeType converts
                    // text such as "true" or "2" to the property's type.
                    PropertyInfo p = typeof(Downloads).GetProperty(kv[0]);

                    p.SetValue(ds, Convert.ChangeType(kv[1], p.PropertyType), null);
                }
            }

            AutoResetEvent end = new AutoResetEvent(false);

            ds.dseventhandlerLog = Console.WriteLine;

            ds.dseprogress = count => Console.WriteLine("已完成" + count);

            // Printing the summary and setting the event is what releases the WaitOne calls below.
            ds.dseventhandlerend = msg =>
            {
                Console.WriteLine(msg);
                end.Set();
            };

            ds.ImgStart = true;

            ds.Urlstart();

            // Blocks until the end callback runs; the AutoResetEvent resets itself, so the next
            // wait blocks again.
            end.WaitOne();

            // An entry with value 3 in hare is treated as a failed image still worth offering
            // again.
            while (ds.hare.ContainsValue(3))
            {
                Console.WriteLine("重新下载失败的图片?(y/n)");

                // Anything but exactly "y", including null at end of input, stops retrying.
                if (Console.ReadLine() != "y")
                {
                    break;
                }

                // Failed entries go back onto the queue, and ImgStart restarts processing; the
                // loop then waits for the next end signal.
                ds.setq(ds.ImgQueue, ds.hare);

                ds.ImgStart = true;

                end.WaitOne();
            }

            return 0;
        }
    }
}
