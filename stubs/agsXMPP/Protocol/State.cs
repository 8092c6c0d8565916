// Stand-in for agsXMPP's custom presence subscriptions (agsXMPP.protocol.iq.state), namespace http://im.private-en.com/namespace/state.
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.iq.state
{
    // <item rid rtype action/>: rtype 0 department, 1 group, 2 staff; action 'subscribe'
    public class SubItem : Element
    {
        public SubItem() : base("item", Ns.Private + "state") { }
        public string RId { get { return GetAttribute("rid"); } set { SetAttribute("rid", value); } }
        public string RType { get { return GetAttribute("rtype"); } set { SetAttribute("rtype", value); } }
        public string Action { get { return GetAttribute("action"); } set { SetAttribute("action", value); } }
    }

    // <subscribe xmlns='.../state'><item/>...</subscribe>
    public class Subscribe : Element
    {
        public Subscribe() : base("subscribe", Ns.Private + "state") { }
        public void AddSubItem(SubItem item) { AddChild(item); }
    }

    public class SubscribeIq : IQ
    {
        public SubscribeIq(IqType type) : base(type) { }
        public Subscribe Subscribe { get { return Child<Subscribe>(); } set { SetChild(value); } }
    }
}
