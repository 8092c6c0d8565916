// Part of the stand-in for the company's IM server: one-to-one chat bookkeeping (sent-message log, sync to the sender's other devices) and revokeMsg.
using System;
using System.Collections.Generic;
using System.Linq;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;
using Newtonsoft.Json.Linq;

namespace ImServer
{
    public partial class Server
    {
        // message id -> (sender, receiver) bare jids of chat messages, (sender, groupid) of group messages
        readonly Dictionary<string, Tuple<string, string>> chats = new Dictionary<string, Tuple<string, string>>();

        // a routed chat message (from already set): logged, and shown to the sender's other connections as message_send_sync
        void OnChat(Client c, Message m)
        {
            if (m.Type != MessageType.chat || m.Id == null) return;
            lock (chats) chats[m.Id] = Tuple.Create(c.Jid.Bare, m.To.Bare);
            var others = Online(c.Jid.Bare).Where(o => o != c).ToList();
            if (others.Count == 0) return;
            var item = new Element("item");
            item.SetAttribute("to", m.To.Bare);
            item.SetAttribute("type", "chat");
            item.SetAttribute("id", m.Id);
            item.SetAttribute("sendtime", m.SelectSingleElement("sendtime")?.Value ?? Now());
            item.SetAttribute("text", m.Body);
            item.SetAttribute("name", Store.FindUser(m.To.Bare)?.NickName ?? "");
            var sync = new Message();
            sync.GenerateId();
            sync.SetAttribute("from", c.Jid.Bare);
            sync.AddChild(Child(new Element("message_send_sync", "http://im.private-en.com/namespace/sync"), item));
            foreach (var o in others) { sync.SetAttribute("to", o.Jid.ToString()); o.Send(sync); }
        }

        // msgid, jid (chat peer) or groupid: the caller's own message is revoked; the peer gets business message_revoke {msgid, jid},
        // or the group's other members {msgid, groupid}
        [Http("Api.revokeMsg")]
        object RevokeMsg(Req r)
        {
            if (r.User == null) return Err("未登录");
            string gid = r["groupid"];
            Tuple<string, string> chat;
            lock (chats) chats.TryGetValue(r["msgid"] ?? "", out chat);
            if (chat == null || chat.Item1 != r.User.Jid || (gid != null ? chat.Item2 != gid : r["jid"] != null && Store.FindUser(r["jid"])?.Jid != chat.Item2)) return Err("消息不存在");
            lock (chats) chats.Remove(r["msgid"]);
            var data = new JObject { ["msgid"] = r["msgid"] };
            if (gid != null) data["groupid"] = gid; else data["jid"] = chat.Item1;
            foreach (var jid in gid != null ? Store.GroupMembers(gid).Where(j => j != chat.Item1) : new[] { chat.Item2 })
                PushBusiness(jid, chat.Item1, "message_revoke", data);
            return Ok();
        }
    }
}
