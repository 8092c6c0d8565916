/*
 * Its constructors do the logging: each one builds a record and writes it through a new LogOperate
 * for the given folder under Logs. The exception forms write LogErr, with the folder defaulting to
 * Debug. The text forms write LogInfo when the type is "info", ignoring case and surrounding
 * spaces, and LogWarn for any other type.
 */
using System;

namespace dravaza.sdk.win.Log
{
    /// <summary>
    /// 写日志
    /// </summary>
    public class LogWrite
    {
        public LogWrite(Exception p_ex)
            : this("Debug", p_ex, "")
        {
        }

        public LogWrite(string p_sDir, Exception p_ex)
            : this(p_sDir, p_ex, "")
        {
        }

        public LogWrite(string p_sDir, Exception p_ex, string p_sAddMsg)
        {
            LogErr err = new LogErr(p_ex, p_sAddMsg);
            // Each call creates a new LogOperate, so Write's per-instance lock does not serialize
            // separate LogWrite calls.
            LogOperate operate = new LogOperate(p_sDir);
            operate.Write(err);
        }

        public LogWrite(string p_sDir, string p_sLogType, string p_sLog)
            : this(p_sDir, p_sLogType, p_sLog, "")
        {
        }

        public LogWrite(string p_sDir, string p_sLogType, string p_sLog, string p_sAddMsg)
        {
            LogOperate operate = new LogOperate(p_sDir);
            if (p_sLogType.Trim().ToLower().Equals("info"))
            {
                LogInfo info = new LogInfo(p_sLog, p_sAddMsg);
                operate.Write(info);
            }
            else
            {
                LogWarn warn = new LogWarn(p_sLog, p_sAddMsg);
                operate.Write(warn);
            }
        }
    }
}
