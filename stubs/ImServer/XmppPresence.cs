// Part of the stand-in for the company's IM server: presence between both-way friends and to state subscribers, offline messages, business pushes.
using System.Collections.Generic;
using System.Linq;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;
using ImServer.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImServer
{
    public partial class Server
    {
        public const string BusinessNs = "http://im.private-en.com/namespace/business";

        void HandlePresence(Client c, Presence p)
        {
            p.SetAttribute("from", c.Jid.ToString());
            if (p.GetAttribute("to") != null) { Push(p.GetAttribute("to"), p); return; }   // directed
            string type = p.GetAttribute("type");
            if (type != null && type != "unavailable") return;
            bool initial = c.Presence == null;
            c.Presence = type == null ? p : null;
            var friends = BroadcastPresence(c, p);
            if (type != null || !initial) return;
            // the new user gets the friends' presences, then what was stored while offline
            ShowPresences(c, friends);
            foreach (var m in Store.TakeOffline(c.Jid.Bare)) Push(c.Jid.ToString(), m);
        }

        // c's presence to its user's both-way friends and to the other connections that subscribed to its state; returns the friends
        List<User> BroadcastPresence(Client c, Presence p)
        {
            var friends = Store.BothFriends(c.User);
            foreach (var f in friends) Push(f.Jid, p);
            foreach (var s in Online(null).Where(x => !friends.Contains(x.User)))
                lock (s.Subscribed) if (s.Subscribed.Contains(c.User.Jid)) lock (p) { p.SetAttribute("to", s.Jid.ToString()); s.Send(p); }
            return friends;
        }

        // A business push: <message from to id><business xmlns=.../business>{"code","data","noticeinfo"?,"id"}</business></message>
        // from is the sending user's jid or null (the server domain). Stored when the user is offline.
        // ns: another push namespace (.../employee, .../dept, ...) names the element after its last part.
        public bool PushBusiness(string to, string from, string code, JToken data, JToken noticeinfo = null, string id = null, string ns = BusinessNs)
        {
            var m = new Message();
            m.GenerateId();
            m.SetAttribute("from", from ?? Store.Domain);
            var content = new JObject { ["code"] = code, ["data"] = data, ["id"] = id ?? m.Id };
            if (noticeinfo != null) content["noticeinfo"] = noticeinfo;
            m.AddChild(new Element(ns.Substring(ns.LastIndexOf('/') + 1), ns) { Value = content.ToString(Formatting.None) });
            return Push(to, m);
        }
    }
}
