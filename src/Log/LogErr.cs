/*
 * Error log record. It copies an exception's message, stack trace, full text and source, plus a
 * second stack trace taken where the record itself is built. For argument and security exceptions
 * it also collects a labelled detail into OtherMessage.
 */
using System;
using System.Security;

namespace dravaza.sdk.win.Log
{
    /// <summary>
    /// 错误日志
    /// </summary>
    public class LogErr : LogBase
    {
        private string m_sMessage = null;
        /// <summary>
        /// This starts as empty text rather than null, so the appends below build on a string.
        /// </summary>
        private string m_sOtherMessage = "";
        private string m_sExceptionStackTrace = null;
        private string m_sExceptionStr = null;
        private string m_sSource = null;
        private string m_sStackTrace = null;

        public string Message
        {
            get { return m_sMessage; }
        }

        public string OtherMessage
        {
            get { return m_sOtherMessage; }
        }

        public string ExceptionStackTrace
        {
            get { return m_sExceptionStackTrace; }
        }

        public string ExceptionStr
        {
            get { return m_sExceptionStr; }
        }

        public string Source
        {
            get { return m_sSource; }
        }

        public string StackTrace
        {
            get { return m_sStackTrace; }
        }

        public LogErr()
        {
        }

        public LogErr(Exception p_ex, string p_sAddMsg)
            : base(p_sAddMsg)
        {
            // A null exception throws NullReferenceException here, before any field is set.
            m_sMessage = p_ex.Message;
            m_sExceptionStackTrace = p_ex.StackTrace;
            m_sExceptionStr = p_ex.ToString();
            m_sSource = p_ex.Source;
            // This trace shows the call path that created the log entry, which differs from the
            // exception's own trace taken at the throw site.
            System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace();
            m_sStackTrace = trace.ToString();

            ArgumentException argEx = p_ex as ArgumentException;
            if (argEx != null)
            {
                // The label reads "related parameter:", followed by the name the ArgumentException
                // reports.
                m_sOtherMessage = m_sOtherMessage + "相关参数：" + argEx.ParamName;
            }
            SecurityException secEx = p_ex as SecurityException;
            if (secEx != null)
            {
                // The label reads "permission state:", followed by the SecurityException's
                // permission state text.
                m_sOtherMessage = m_sOtherMessage + "权限状态：" + secEx.PermissionState;
            }
        }
    }
}
