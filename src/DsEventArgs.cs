using System;

namespace dortatia
{
    /// <summary>
    /// 日志信息委托
    /// </summary>
    public delegate void DsEventHandlerLog(string log);

    /// <summary>
    /// 下载完成消息委托
    /// </summary>
    public delegate void DsEventHandlerDJ(string msg);

    /// <summary>
    /// 下载进度委托
    /// </summary>
    public delegate void DsEprogress(int count);

    /// <summary>
    /// 下载开始事件参数
    /// </summary>
    public class DsEventArgs : EventArgs
    {
        /// <summary>
        /// 是否开始下载
        /// </summary>
        public bool Start;

        public DsEventArgs(bool start)
        {
            Start = start;
        }
    }
}
