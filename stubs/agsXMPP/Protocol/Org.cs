// Stand-in for agsXMPP's custom organisation queries (agsXMPP.protocol.iq.org): departments (.../org) and employees (.../employee).
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.iq.org
{
    // <query xmlns='http://im.private-en.com/namespace/org' scope ver pid/>; the result holds <item .../> OrgItems
    public class OrgQuery : Element
    {
        public OrgQuery() : base("query", Ns.Private + "org") { }
        public string Scope { get { return GetAttribute("scope"); } set { SetAttribute("scope", value); } }
        public string Ver { get { return GetAttribute("ver"); } set { SetAttribute("ver", value); } }
        public string Pid { get { return GetAttribute("pid"); } set { SetAttribute("pid", value); } }
        public OrgItem[] GetOrgItems() { return Children<OrgItem>(); }
    }

    // <item deptid deptname pid noorder empcount/>
    public class OrgItem : Element
    {
        public OrgItem() : base("item", Ns.Private + "org") { }
        public string DeptId { get { return GetAttribute("deptid"); } }
        public string DeptName { get { return GetAttribute("deptname"); } }
        public string Pid { get { return GetAttribute("pid"); } }
        public string Noorder { get { return GetAttribute("noorder"); } }
        public string Empcount { get { return GetAttribute("empcount"); } }
    }

    // a department's data (base of the SDK's DeptBean)
    public class OrgItemInfo
    {
        public string DeptId { get; set; }
        public string DeptName { get; set; }
        public string Pid { get; set; }
    }

    public class OrgQueryIq : IQ
    {
        public OrgQueryIq(IqType type) : base(type) { AddChild(new OrgQuery()); }
        public new OrgQuery Query { get { return Child<OrgQuery>(); } }
    }

    // <query xmlns='http://im.private-en.com/namespace/employee' deptid ver/>; the result holds <item .../> EmployeeItems
    public class EmployeeQuery : Element
    {
        public EmployeeQuery() : base("query", Ns.Private + "employee") { }
        public string DeptId { get { return GetAttribute("deptid"); } set { SetAttribute("deptid", value); } }
        public string Ver { get { return GetAttribute("ver"); } set { SetAttribute("ver", value); } }
        public EmployeeItem[] GetEmployeeItems() { return Children<EmployeeItem>(); }
    }

    // <item deptid loginname employeename photo p_desc spell/>
    public class EmployeeItem : Element
    {
        public EmployeeItem() : base("item", Ns.Private + "employee") { }
        public string DeptId { get { return GetAttribute("deptid"); } }
        public string LoginName { get { return GetAttribute("loginname"); } }
        public string EmployeeName { get { return GetAttribute("employeename"); } }
    }

    public class EmployeeQueryIq : IQ
    {
        public EmployeeQueryIq(IqType type) : base(type) { }
        public EmployeeQuery EmployeeQuery { get { return Child<EmployeeQuery>(); } set { SetChild(value); } }
    }
}
