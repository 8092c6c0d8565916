// Part of the stand-in for the company's IM server: the roster (jabber:iq:roster) from the friend data, and the media-server query.
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using agsXMPP.Xml.Dom;

namespace ImServer
{
    public partial class Server
    {
        [Iq("query", "jabber:iq:roster")]
        void RosterQuery(Client c, IQ iq)
        {
            if (iq.Type == IqType.set)
            {
                // move contacts to another group
                foreach (var item in ((Roster)iq.Query).GetRoster())
                    lock (Store.Lock)
                        foreach (var f in c.User.Friends)
                            if (f.Jid == item.Jid?.Bare) f.Group = item.GetGroups().Count > 0 ? item.GetGroups().Item(0).Value : "";
                Reply(c, iq, null);
                return;
            }
            var roster = new Roster();
            lock (Store.Lock)
                foreach (var f in c.User.Friends)
                {
                    var u = Store.FindUser(f.Jid);
                    if (u == null) continue;
                    var item = new RosterItem();
                    item.SetAttribute("jid", u.Jid);
                    item.SetAttribute("name", u.NickName);
                    item.SetAttribute("subscription", Store.Subscription(c.User, u));
                    item.SetAttribute("desc", f.Desc ?? "");
                    item.SetAttribute("spell", u.Spell ?? "");
                    item.SetAttribute("photo", u.Photo ?? "");
                    if (!string.IsNullOrEmpty(f.Group)) item.AddChild(new Element("group") { Value = f.Group });
                    roster.AddChild(item);
                }
            Reply(c, iq, roster);
        }

        // <querymediaserver type=T/> (to systeminfo@domain) -> the same element with server and port
        [Iq("querymediaserver")]
        void QueryMediaServer(Client c, IQ iq)
        {
            string type = iq.FirstChild.GetAttribute("type");
            int port = type == "fileproxy" || type == "tcp" ? ProxyPort : type == "udp" || type == "group_raw_swap" ? UdpPort : 0;
            if (port == 0) { ReplyError(c, iq, 404, "cancel", "item-not-found"); return; }
            var e = new Element(iq.FirstChild.TagName, iq.FirstChild.Namespace);
            e.SetAttribute("type", type);
            e.SetAttribute("server", "127.0.0.1");
            e.SetAttribute("port", port);
            Reply(c, iq, e);
        }
    }
}
