// Stand-in for agsXMPP's custom group extension (agsXMPP.protocol.iq.group), namespace http://im.private-en.com/namespace/group.
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.iq.group
{
    // <groupchat xmlns='.../group' groupid='..' [groupname sendtime nickname snapchat]>text</groupchat>
    public class GroupChat : Element
    {
        public GroupChat() : base("groupchat", Ns.Private + "group") { }
        public string GroupId { get { return GetAttribute("groupid"); } set { SetAttribute("groupid", value); } }
        public string SnapChat { get { return GetAttribute("snapchat"); } set { SetAttribute("snapchat", value); } }
        public string Text { get { return Value; } set { Value = value; } }
    }

    // a group, or a member of one: <item groupid groupname groupclass groupdesc grouppost grouplogo grouprole creator members
    //   add_member_method state employeeid employeenick employeenote/>
    public class GroupItem : Element
    {
        public GroupItem() : base("item", Ns.Private + "group") { }
        public string Creator { get { return GetAttribute("creator"); } set { SetAttribute("creator", value); } }
        public string EmployeeId { get { return GetAttribute("employeeid"); } }
        public string EmployeeNick { get { return GetAttribute("employeenick"); } }
        public string EmployeeNote { get { return GetAttribute("employeenote"); } }
        public string GroupClass { get { return GetAttribute("groupclass"); } set { SetAttribute("groupclass", value); } }
        public string GroupDesc { get { return GetAttribute("groupdesc"); } set { SetAttribute("groupdesc", value); } }
        public string GroupId { get { return GetAttribute("groupid"); } set { SetAttribute("groupid", value); } }
        public string GroupLogo { get { return GetAttribute("grouplogo"); } set { SetAttribute("grouplogo", value); } }
        public string GroupName { get { return GetAttribute("groupname"); } set { SetAttribute("groupname", value); } }
        public string GroupPost { get { return GetAttribute("grouppost"); } set { SetAttribute("grouppost", value); } }
        public string GroupRole { get { return GetAttribute("grouprole"); } set { SetAttribute("grouprole", value); } }
        public string Members { get { return GetAttribute("members"); } set { SetAttribute("members", value); } }
        public string State { get { return GetAttribute("state"); } }
        public string add_member_method { get { return GetAttribute("add_member_method"); } set { SetAttribute("add_member_method", value); } }
    }

    // results: <groupinfo><item/>...</groupinfo> (groups) and <groupmember><item/>...</groupmember> (members)
    public class GroupItems : Element
    {
        public GroupItems() : base("groupinfo", Ns.Private + "group") { }
        public GroupItem[] GetGroupItems() { return Children<GroupItem>(); }
    }

    public class GroupMember : Element
    {
        public GroupMember() : base("groupmember", Ns.Private + "group") { }
        public GroupItem[] GetGroupItems() { return Children<GroupItem>(); }
    }

    // <groupcreate><item .../></groupcreate>, <groupupdate>, <groupdelete> likewise
    public class GroupCreate : Element { public GroupCreate() : base("groupcreate", Ns.Private + "group") { } }
    public class GroupUpdate : Element { public GroupUpdate() : base("groupupdate", Ns.Private + "group") { } }
    public class GroupDelete : Element { public GroupDelete() : base("groupdelete", Ns.Private + "group") { } }

    // <setmemberinfo groupid employeeid employeenick employeenote/>
    public class SetGroupMemberInfo : Element
    {
        public SetGroupMemberInfo() : base("setmemberinfo", Ns.Private + "group") { }
        public string GroupId { get { return GetAttribute("groupid"); } set { SetAttribute("groupid", value); } }
        public string EmployeeId { get { return GetAttribute("employeeid"); } set { SetAttribute("employeeid", value); } }
        public string EmployeeNick { get { return GetAttribute("employeenick"); } set { SetAttribute("employeenick", value); } }
        public string EmployeeNote { get { return GetAttribute("employeenote"); } set { SetAttribute("employeenote", value); } }
    }

    // <removemember groupid employeeid/>
    public class RemoveGroupMember : Element
    {
        public RemoveGroupMember() : base("removemember", Ns.Private + "group") { }
        public string GroupId { get { return GetAttribute("groupid"); } set { SetAttribute("groupid", value); } }
        public string EmployeeId { get { return GetAttribute("employeeid"); } set { SetAttribute("employeeid", value); } }
    }

    // <invitemember groupid employeeid/>
    public class InviteGroupMember : Element
    {
        public InviteGroupMember() : base("invitemember", Ns.Private + "group") { }
        public string GroupId { get { return GetAttribute("groupid"); } set { SetAttribute("groupid", value); } }
        public string EmployeeId { get { return GetAttribute("employeeid"); } set { SetAttribute("employeeid", value); } }
    }

    // <feedbackinvite groupid employeeid accept/>
    public class FeedBackInvite : Element
    {
        public FeedBackInvite() : base("feedbackinvite", Ns.Private + "group") { }
        public string GroupId { get { return GetAttribute("groupid"); } set { SetAttribute("groupid", value); } }
        public string EmployeeId { get { return GetAttribute("employeeid"); } set { SetAttribute("employeeid", value); } }
        public string Accept { get { return GetAttribute("accept"); } set { SetAttribute("accept", value); } }
    }

    // <querymember groupid ver [limit]/>; the result holds <groupmember>
    public class QueryGroupMember : Element
    {
        public QueryGroupMember() : base("querymember", Ns.Private + "group") { }
        public string GroupId { get { return GetAttribute("groupid"); } set { SetAttribute("groupid", value); } }
        public string Ver { get { return GetAttribute("ver"); } set { SetAttribute("ver", value); } }
    }

    // <query xmlns='.../group' ver/>: the user's groups; the result holds <groupinfo>
    public class GroupQuery : Element
    {
        public GroupQuery() : base("query", Ns.Private + "group") { }
        public string Ver { get { return GetAttribute("ver"); } set { SetAttribute("ver", value); } }
    }

    public class GroupQueryIq : IQ
    {
        public GroupQueryIq(IqType type) : base(type) { AddChild(new GroupQuery()); }
        public new GroupQuery Query { get { return Child<GroupQuery>(); } }
    }

    // the IQs the caller fills with AddChild
    public class GroupChatIq : IQ { public GroupChatIq(IqType type) : base(type) { } }
    public class GroupCreateIq : IQ { public GroupCreateIq(IqType type) : base(type) { } }
    public class GroupUpdateIq : IQ { public GroupUpdateIq(IqType type) : base(type) { } }
    public class GroupDeleteIq : IQ { public GroupDeleteIq(IqType type) : base(type) { } }
    public class SetGroupMemberInfoIq : IQ { public SetGroupMemberInfoIq(IqType type) : base(type) { } }
    public class RemoveGroupMemberIq : IQ { public RemoveGroupMemberIq(IqType type) : base(type) { } }
    public class InviteGroupMemberIq : IQ { public InviteGroupMemberIq(IqType type) : base(type) { } }
    public class FeedBackInviteIq : IQ { public FeedBackInviteIq(IqType type) : base(type) { } }
    public class QueryGroupMemberIq : IQ { public QueryGroupMemberIq(IqType type) : base(type) { } }
}
