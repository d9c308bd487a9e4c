/*
 * Bundles a Downloads instance, an AutoResetEvent and one image address into a single
 * download-thread argument.
 */
using System.Threading;

namespace dortatia
{
    /// <summary>
    /// 下载线程参数
    /// </summary>
    public class Img_Start
    {
        public Downloads Dl;

        public AutoResetEvent AutoEvent;

        public string Imgurl;

        public Img_Start(Downloads dl, AutoResetEvent autoevent, string imgurl)
        {
            Dl = dl;

            AutoEvent = autoevent;

            Imgurl = imgurl;
        }
    }
}
