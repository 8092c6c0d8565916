// Part of the stand-in for the company's IM server: the Push API's ApiMessage, delivered as XMPP business pushes.
using System.Collections.Generic;
using System.Linq;
using agsXMPP.protocol.client;
using ImServer.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImServer
{
    public partial class Server
    {
        // from, to (comma list), receivetype, code, bid, data (JSON), [noticeinfo (JSON)], [onlyonline=1]: a business push to each recipient
        [Http("ApiMessage.sendBusinessMessage")]
        object SendBusinessMessage(Req r)
        {
            if (string.IsNullOrEmpty(r["code"])) return Err("业务代码不能为空");
            var to = Recipients(r);
            if (to == null) return Err("未知的接收类型 " + r["receivetype"]);
            JToken data = Json(r["data"]), notice = string.IsNullOrEmpty(r["noticeinfo"]) ? null : Json(r["noticeinfo"]);
            // to a group: from the group (msg_group_read's receivers read the group id there)
            string from = r["receivetype"] == "group" ? r["to"] : Store.FindUser(r["from"])?.Jid ?? r["from"], bid = string.IsNullOrEmpty(r["bid"]) ? null : r["bid"];
            foreach (var u in to) PushBusiness(u.Jid, from, r["code"], data, notice, bid);
            return Ok(new JObject { ["count"] = to.Count });
        }

        // from, to, receivetype, message, [onlyonline=1]: a chat message from the sender to each recipient
        [Http("ApiMessage.sendChatMessage")]
        object SendChatMessage(Req r) { return SendChat(r, r["message"]); }

        // from, to, receivetype, title, summary, image, source, link, sendername: a chat message whose body is the card's fields (JSON)
        [Http("ApiMessage.sendShareMessage")]
        object SendShareMessage(Req r)
        {
            var card = new JObject();
            foreach (var k in new[] { "title", "summary", "image", "source", "link", "sendername" }) card[k] = r[k] ?? "";
            return SendChat(r, card.ToString(Formatting.None));
        }

        object SendChat(Req r, string text)
        {
            var from = Store.FindUser(r["from"]);
            if (from == null) return Err("消息发送者帐号无效");
            var to = Recipients(r);
            if (to == null) return Err("未知的接收类型 " + r["receivetype"]);
            foreach (var u in to)
            {
                var m = Stamped(from.Jid);
                m.Type = MessageType.chat;
                m.Body = text;
                Push(u.Jid, m);
            }
            return Ok(new JObject { ["count"] = to.Count });
        }

        // the recipients by receivetype: staff (the `to` accounts or jids), dept (its staff and below), group (its members),
        // tag (the staff the user tag names), roster (the sender's friends), all (everyone but the sender); only the online
        // ones for onlyonline=1; null for another receivetype
        List<User> Recipients(Req r)
        {
            var from = Store.FindUser(r["from"]);
            IEnumerable<User> to;
            switch (r["receivetype"])
            {
                case "staff": to = (r["to"] ?? "").Split(',').Select(Store.FindUser); break;
                case "dept": to = Store.FindDept(r["to"]) == null ? new List<User>() : Store.DeptUsers(r["to"]); break;
                case "group": to = Store.GroupMembers(r["to"]).Select(Store.FindUser); break;
                case "tag": to = Store.Tags.TryGetValue(r["to"] ?? "", out var tagged) ? tagged.Select(Store.FindUser) : new List<User>(); break;
                case "roster": to = from == null ? new List<User>() : Store.BothFriends(from); break;
                case "all": to = Store.DeptUsers(null).Where(u => u != from); break;
                default: return null;
            }
            return to.Where(u => u != null && (r["onlyonline"] != "1" || Online(u.Jid).Count > 0)).Distinct().ToList();
        }

        static JToken Json(string s)
        {
            try { return JToken.Parse(s ?? ""); } catch (Newtonsoft.Json.JsonException) { return s; }
        }
    }
}
