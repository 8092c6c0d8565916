// Stand-in for agsXMPP's roster (jabber:iq:roster) and the company's friend / friend-group IQs (http://im.private-en.com/namespace/friend).
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.iq.roster
{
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
}
