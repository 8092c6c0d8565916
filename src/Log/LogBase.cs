/*
 * Base for log records. Its constructor captures the trimmed extra message, the local time as
 * text, and the current process and managed thread ids. LogOperate reads these properties to build
 * every entry.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace dravaza.sdk.win.Log
{
    /// <summary>
    /// 日志基类
    /// </summary>
    public abstract class LogBase
    {
        /// <summary>
        /// The values -1 and null remain when the parameterless constructor is used, since it
        /// captures nothing.
        /// </summary>
        protected int m_iProcessID = -1;
        protected int m_iThreadID = -1;
        protected string m_sTime = null;
        protected string m_AddMsg = null;

        public int ProcessID
        {
            get { return m_iProcessID; }
        }

        public int ThreadID
        {
            get { return m_iThreadID; }
        }

        public string Time
        {
            get { return m_sTime; }
        }

        public string AddMsg
        {
            get { return m_AddMsg; }
        }

        public LogBase()
        {
        }

        public LogBase(string p_sAddMsg)
        {
            // A null message makes Trim throw here.
            m_AddMsg = p_sAddMsg.Trim();
            // The time is kept at second resolution. LogOperate.Write parses it back with
            // DateTime.Parse to choose the folder and file, so this format must stay parseable.
            m_sTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            m_iProcessID = Process.GetCurrentProcess().Id;
            m_iThreadID = Thread.CurrentThread.ManagedThreadId;
        }
    }
}
