// Stand-in for agsXMPP's roster (jabber:iq:roster) and the company's friend / friend-group IQs (http://im.private-en.com/namespace/friend).
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.iq.roster
{
    /// <summary>
    /// agsXMPP also defines to, from and remove; in this stub those subscription values read back
    /// as (SubscriptionType)(-1).
    /// </summary>
    public enum SubscriptionType { none, both }

    // <query xmlns='jabber:iq:roster'><item .../>...</query>
    public class Roster : Element
    {
        public Roster() : base("query", Ns.Roster) { }
        public RosterItem[] GetRoster() { return Children<RosterItem>(); }
    }

    // <item jid name subscription desc spell photo><group>name</group>...</item>
    public class RosterItem : Element
    {
        public RosterItem() : base("item", Ns.Roster) { }
        public Jid Jid { get { return IQ.AsJid(GetAttribute("jid")); } }
        public string Name { get { return GetAttribute("name"); } }
        public string Desc { get { return GetAttribute("desc"); } }
        public SubscriptionType Subscription { get { return GetEnum<SubscriptionType>(GetAttribute("subscription")); } }
        public ElementList GetGroups() { return SelectElements("group"); }
    }

    public class RosterIq : IQ
    {
        public RosterIq(IqType type) : base(type) { AddChild(new Roster()); }
    }

    public class RosterManager
    {
        readonly XmppClientConnection conn;
        internal RosterManager(XmppClientConnection conn) { this.conn = conn; }

        // <iq type='set'><query xmlns='jabber:iq:roster'><item jid name><group>group</group></item></query></iq>
        public void UpdateRosterItem(Jid jid, string name, string group)
        {
            var item = new RosterItem();
            item.SetAttribute("jid", jid.Bare);
            item.SetAttribute("name", name);
            if (group != null) item.AddChild(new Element("group") { Value = group });
            var iq = new RosterIq(IqType.set);
            iq.Query.AddChild(item);
            conn.IqGrabber.SendIq(iq, null, null);
        }
    }

    // friend requests: <iq type='set'><add|agree|reject|delete xmlns='.../friend' jid='friend' [groupname authdesc]/></iq>
    public class FriendAddQuery : Element
    {
        internal FriendAddQuery() : base("add", Ns.Private + "friend") { }
        public string GroupName { get { return GetAttribute("groupname"); } set { SetAttribute("groupname", value); } }
        public string Authdesc { get { return GetAttribute("authdesc"); } set { SetAttribute("authdesc", value); } }
    }

    public class FriendAgreeQuery : Element
    {
        internal FriendAgreeQuery() : base("agree", Ns.Private + "friend") { }
        public string groupname { get { return GetAttribute("groupname"); } set { SetAttribute("groupname", value); } }
    }

    public class FriendAddIQ : IQ
    {
        public FriendAddIQ(IqType type, Jid to) : base(type) { AddChild(new FriendAddQuery()); FirstChild.SetAttribute("jid", to.Bare); }
        public new FriendAddQuery Query { get { return Child<FriendAddQuery>(); } }
    }

    public class FriendAgreeIQ : IQ
    {
        public FriendAgreeIQ(IqType type, Jid to) : base(type) { AddChild(new FriendAgreeQuery()); FirstChild.SetAttribute("jid", to.Bare); }
        public new FriendAgreeQuery Query { get { return Child<FriendAgreeQuery>(); } }
    }

    public class FriendRejectIQ : IQ
    {
        public FriendRejectIQ(IqType type, Jid to) : base(type) { AddChild(new Element("reject", Ns.Private + "friend")); FirstChild.SetAttribute("jid", to.Bare); }
    }

    public class FriendDeleteIQ : IQ
    {
        public FriendDeleteIQ(IqType type, Jid to) : base(type) { AddChild(new Element("delete", Ns.Private + "friend")); FirstChild.SetAttribute("jid", to.Bare); }
    }

    // friend groups: <addgroup groupname/>, <delgroup groupname/>, <renamegroup oldgroupname groupname/> in .../friend
    public class FriendGroupQuery : Element
    {
        internal FriendGroupQuery(string tag) : base(tag, Ns.Private + "friend") { }
        public string GroupName { get { return GetAttribute("groupname"); } set { SetAttribute("groupname", value); } }
        public string OldGroupName { get { return GetAttribute("oldgroupname"); } set { SetAttribute("oldgroupname", value); } }
    }

    public class AddFriendGroupIQ : IQ
    {
        public AddFriendGroupIQ(IqType type) : base(type) { AddChild(new FriendGroupQuery("addgroup")); }
        public new FriendGroupQuery Query { get { return Child<FriendGroupQuery>(); } }
    }

    public class DelFriendGroupIQ : IQ
    {
        public DelFriendGroupIQ(IqType type) : base(type) { AddChild(new FriendGroupQuery("delgroup")); }
        public new FriendGroupQuery Query { get { return Child<FriendGroupQuery>(); } }
    }

    public class RenameFriendGroupIQ : IQ
    {
        public RenameFriendGroupIQ(IqType type) : base(type) { AddChild(new FriendGroupQuery("renamegroup")); }
        public new FriendGroupQuery Query { get { return Child<FriendGroupQuery>(); } }
    }

    // <iq type='get'><querygroup xmlns='.../friend'/></iq>; the result holds <querygroup><item groupname/>...</querygroup>
    public class QueryFriendGroup : Element
    {
        public QueryFriendGroup() : base("querygroup", Ns.Private + "friend") { }
        public FriendGroupItem[] GetFriendGroup() { return Children<FriendGroupItem>(); }
    }

    public class FriendGroupItem : Element
    {
        public FriendGroupItem() : base("item", Ns.Private + "friend") { }
        public string GroupName { get { return GetAttribute("groupname"); } }
    }

    public class QueryFriendGroupIQ : IQ
    {
        public QueryFriendGroupIQ(IqType type) : base(type) { AddChild(new QueryFriendGroup()); }
    }
}
