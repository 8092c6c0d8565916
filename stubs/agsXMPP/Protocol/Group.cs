// Stand-in for agsXMPP's custom group extension (agsXMPP.protocol.iq.group), namespace http://im.private-en.com/namespace/group.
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
}
