/*
 * Information log record that holds trimmed info text beside the base fields. LogOperate writes it
 * as an Info element.
 */
namespace dravaza.sdk.win.Log
{
    /// <summary>
    /// 信息日志
    /// </summary>
    public class LogInfo : LogBase
    {
        private string m_sInfo = null;

        public string Info
        {
            get { return m_sInfo; }
        }

        public LogInfo()
        {
        }

        public LogInfo(string p_sInfo, string p_sAddMsg)
            : base(p_sAddMsg)
        {
            // Null info text throws here.
            m_sInfo = p_sInfo.Trim();
        }
    }
}
