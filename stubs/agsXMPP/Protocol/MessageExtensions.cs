// Stand-in for agsXMPP's message/presence extensions: caps, nickname, sendtime, receipts, delay.
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.extensions.caps
{
    public class Capabilities : Element
    {
        public Capabilities() : base("c", "http://jabber.org/protocol/caps") { }
        public string Node { get { return GetAttribute("node"); } set { SetAttribute("node", value); } }
    }
}

namespace agsXMPP.protocol.extensions.nickname
{
    // <nick xmlns='http://jabber.org/protocol/nick'>name</nick>
    public class Nickname : Element
    {
        public Nickname(string nick) : base("nick", "http://jabber.org/protocol/nick") { Value = nick; }
    }
}

namespace agsXMPP.protocol.extensions.sendtime
{
    // <sendtime xmlns='http://im.private-en.com/namespace/sendtime'>yyyy-MM-dd HH:mm:ss</sendtime>
    public class Sendtime : Element
    {
        public Sendtime(string time) : base("sendtime", Ns.Private + "sendtime") { Value = time; }
    }
}

namespace agsXMPP.protocol.extensions.msgreceipts
{
    // <request xmlns='urn:xmpp:receipts'/>
    public class Request : Element
    {
        public Request() : base("request", "urn:xmpp:receipts") { }
    }

    // <received xmlns='urn:xmpp:receipts' id='message id'/>
    public class Received : Element
    {
        internal Received() : base("received", "urn:xmpp:receipts") { }
        public string MsgID { get { return GetAttribute("id"); } }
    }
}

namespace agsXMPP.protocol.x
{
    // <delay xmlns='urn:xmpp:delay' stamp='...'/> on presences replayed by the server
    public class Delay : Element
    {
        internal Delay() : base("delay", "urn:xmpp:delay") { }
    }
}
