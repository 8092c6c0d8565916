/*
 * An org-tree item that adds an employee count and a float sort order to the OrgItemInfo base. Its
 * constructor adds nothing of its own.
 */
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.iq.org;

namespace dravaza.sdk.win.Bean
{
    /// <summary>
    /// 单位
    /// </summary>
    public class DeptBean : OrgItemInfo
    {
        public int EmployeeCount { get; set; }
        public float OrderNo { get; set; }

        public DeptBean() : base()
        {
            

        }
    }
}
