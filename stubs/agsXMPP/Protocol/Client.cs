// Stand-in for agsXMPP's stanzas (agsXMPP.protocol.client) and stream error (agsXMPP.protocol).
using System.Linq;
using agsXMPP.protocol.extensions.msgreceipts;
using agsXMPP.protocol.extensions.nickname;
using agsXMPP.protocol.extensions.sendtime;
using agsXMPP.protocol.iq.group;
using agsXMPP.protocol.x;
using agsXMPP.Xml;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol
{
    public class Error : Element
    {
        internal Error() : base("error", StreamParser.StreamNs) { }
        internal Error(string condition, string text) : this()
        {
            AddChild(new Element(condition, Ns.Streams));
            if (text != null) AddChild(new Element("text", Ns.Streams) { Value = text });
        }
        public StreamErrorCondition Condition
        {
            get
            {
                switch (children.FirstOrDefault(c => c.tag != "text")?.tag)
                {
                    case "host-unknown": return StreamErrorCondition.HostUnknown;
                    case "system-shutdown": return StreamErrorCondition.SystemShutdown;
                    default: return (StreamErrorCondition)(-1);
                }
            }
        }
        public string Text { get { return GetTag("text"); } }
    }

    public enum StreamErrorCondition { HostUnknown, SystemShutdown }
}

namespace agsXMPP.protocol.client
{
    public delegate void IqHandler(object sender, IQ iq);
    public delegate void MessageHandler(object sender, Message msg);
    public delegate void PresenceHandler(object sender, Presence pres);

    public enum IqType { get, set, result, error }
    /// <summary>
    /// Only chat and groupchat are defined here, whereas agsXMPP's MessageType also has normal,
    /// error and headline; in this stub a message of those types, or one with no type, reads back
    /// as (MessageType)(-1).
    /// </summary>
    public enum MessageType { chat, groupchat }
    /// <summary>
    /// Subscription types such as subscribe, subscribed, unsubscribe, unsubscribed and probe, which
    /// agsXMPP defines, are missing here, so they read back as (PresenceType)(-1) in this stub.
    /// </summary>
    public enum PresenceType { available, unavailable }
    /// <summary>
    /// In agsXMPP, NONE is -1 and away, chat, dnd and xa are parsed; in this stub NONE is 0 and any
    /// &lt;show&gt; value reads back as (ShowType)(-1).
    /// </summary>
    public enum ShowType { NONE }
    public enum ErrorCode { Forbidden = 403 }
    public enum ErrorType { cancel }
    public enum ErrorCondition { Forbidden }

    public class IQ : Element
    {
        public IQ() : base("iq", Ns.Client) { }
        internal IQ(IqType type) : this() { Type = type; }

        public string Id { get { return GetAttribute("id"); } set { SetAttribute("id", value); } }
        public Jid From { get { return AsJid(GetAttribute("from")); } set { SetAttribute("from", value?.ToString()); } }
        public Jid To { get { return AsJid(GetAttribute("to")); } set { SetAttribute("to", value?.ToString()); } }
        public IqType Type { get { return GetEnum<IqType>(GetAttribute("type")); } set { SetAttribute("type", value.ToString()); } }
        public Element Query { get { return SelectSingleElement("query"); } }
        public Error Error { get { return Child<Error>(); } set { SetChild(value); } }
        public Element GroupInfo { get { return SelectSingleElement("groupinfo"); } }
        public Element GroupMember { get { return SelectSingleElement("groupmember"); } }

        internal static Jid AsJid(string s) { return s == null ? null : new Jid(s); }
    }

    public class Message : Element
    {
        public Message() : base("message", Ns.Client) { }

        public string Id { get { return GetAttribute("id"); } set { SetAttribute("id", value); } }
        public Jid From { get { return IQ.AsJid(GetAttribute("from")); } set { SetAttribute("from", value?.ToString()); } }
        public Jid To { get { return IQ.AsJid(GetAttribute("to")); } set { SetAttribute("to", value?.ToString()); } }
        public MessageType Type { get { return GetEnum<MessageType>(GetAttribute("type")); } set { SetAttribute("type", value.ToString()); } }
        public string Body { get { return GetTag("body"); } set { SetTag("body", value); } }
        public Nickname Nickname { get { return Child<Nickname>(); } set { SetChild(value); } }
        public Sendtime SendTime { get { return Child<Sendtime>(); } set { SetChild(value); } }
        public Request Receipts { get { return Child<Request>(); } set { SetChild(value); } }
        public Received Received { get { return Child<Received>(); } }
        public GroupChat GroupChat { get { return Child<GroupChat>(); } set { SetChild(value); } }
        public Element HeadLine { get { return SelectSingleElement("headline"); } }
        // burn-after-reading marker: attribute snapchat on <message>
        public string SnapChat { get { return GetAttribute("snapchat"); } set { SetAttribute("snapchat", value); } }

        public void GenerateId() { Id = Ns.NewId(); }
    }

    public class Presence : Element
    {
        public Presence() : base("presence", Ns.Client) { }

        public string Id { get { return GetAttribute("id"); } }
        public Jid From { get { return IQ.AsJid(GetAttribute("from")); } }
        public Jid To { get { return IQ.AsJid(GetAttribute("to")); } }
        // no type attribute means available
        public PresenceType Type { get { string t = GetAttribute("type"); return t == null ? PresenceType.available : GetEnum<PresenceType>(t); } }
        public ShowType Show { get { string s = GetTag("show"); return s == null ? ShowType.NONE : GetEnum<ShowType>(s); } }
        public int Priority
        {
            get { int.TryParse(GetTag("priority"), out int p); return p; }
            internal set { SetTag("priority", value.ToString()); }
        }
        public Delay XDelay { get { return Child<Delay>(); } }
    }

    public class Error : Element
    {
        internal Error() : base("error", Ns.Client) { }
        public Error(ErrorCondition condition) : this()
        {
            AddChild(new Element(condition.ToString().ToLowerInvariant(), Ns.Stanzas));
        }
        public ErrorCode Code { get { return (ErrorCode)GetAttributeInt("code"); } set { SetAttribute("code", (int)value); } }
        public ErrorType Type { get { return GetEnum<ErrorType>(GetAttribute("type")); } set { SetAttribute("type", value.ToString()); } }
        // the error text is the text of <error> itself (also read as Value)
        public string Message { get { return text; } set { text = value; } }
    }
}
