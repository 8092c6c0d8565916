// Part of the stand-in for the company's IM server: the Push API's ApiMessage (http.md 4.11), delivered as XMPP business pushes.
using System.Collections.Generic;
using System.Linq;
using ImServer.Data;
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
            string from = Store.FindUser(r["from"])?.Jid ?? r["from"], bid = string.IsNullOrEmpty(r["bid"]) ? null : r["bid"];
            int sent = 0;
            foreach (var u in to)
                if (r["onlyonline"] != "1" || Online(u.Jid).Count > 0) { PushBusiness(u.Jid, from, r["code"], data, notice, bid); sent++; }
            return Ok(new JObject { ["count"] = sent });
        }

        // the recipients by receivetype (staff: the `to` accounts or jids); null for a receivetype not handled
        List<User> Recipients(Req r)
        {
            switch (r["receivetype"])
            {
                case "staff": return (r["to"] ?? "").Split(',').Select(Store.FindUser).Where(u => u != null).Distinct().ToList();
                default: return null;
            }
        }

        static JToken Json(string s)
        {
            try { return JToken.Parse(s ?? ""); } catch (Newtonsoft.Json.JsonException) { return s; }
        }
    }
}
