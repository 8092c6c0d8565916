/*
 * Warning log record that holds trimmed warning text and a stack trace taken when the record is
 * built, so the entry shows the code path that raised the warning. LogOperate writes both.
 */
namespace dravaza.sdk.win.Log
{
    /// <summary>
    /// 警告日志
    /// </summary>
    public class LogWarn : LogBase
    {
        private string m_sWarn = null;
        private string m_sStackTrace = null;

        public string Warn
        {
            get { return m_sWarn; }
        }

        public string stackTrace
        {
            get { return m_sStackTrace; }
        }

        public LogWarn()
        {
        }

        public LogWarn(string p_sWarn, string p_sAddMsg)
            : base(p_sAddMsg)
        {
            // Null warning text throws here.
            m_sWarn = p_sWarn.Trim();
            System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace();
            m_sStackTrace = trace.ToString();
        }
    }
}
