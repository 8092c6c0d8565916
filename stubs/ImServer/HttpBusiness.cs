// Part of the stand-in for the company's IM server: service accounts, push apps, notices, keywords, version check and their pushes.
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
        const string NoSession = "Not signed in";

        static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); }

        // a new message from a user, with its send time
        static Message Stamped(string from)
        {
            var m = new Message();
            m.GenerateId();
            m.SetAttribute("from", from);
            m.SetAttribute("sendtime", Now());
            return m;
        }

        static int Num(string s) { int n; return int.TryParse(s, out n) ? n : 0; }

        // the service accounts the user follows
        List<JObject> Followed(Req r)
        {
            lock (Store.Lock) return Store.ServiceAccounts.Where(s => s["followers"].Any(f => (string)f == r.User.Jid)).ToList();
        }

        // the messages of the followed accounts, newest first
        List<JObject> SaMessages(Req r)
        {
            var jids = Followed(r).Select(s => (string)s["jid"]).ToList();
            lock (Store.Lock) return Store.SaMessages.Where(m => jids.Contains((string)m["microaccount"])).OrderByDescending(m => (int)m["msgid"]).ToList();
        }

        // A service account posts a message (type textmsg, picturemsg or textpicturemsg; item: title, content, picurl…):
        // kept as {msgid, microaccount, type, data:{headitem:item}}, and pushed to its followers as mm-<type>.
        public void PostServiceMessage(string microaccount, string type, JObject item)
        {
            JObject m, sa;
            lock (Store.Lock)
            {
                sa = Store.ServiceAccounts.First(s => (string)s["jid"] == microaccount);
                int id = Store.SaMessages.Max(x => (int)x["msgid"]) + 1;
                item["msgid"] = id.ToString();
                m = new JObject { ["msgid"] = id, ["microaccount"] = microaccount, ["type"] = type, ["data"] = new JObject { ["headitem"] = item } };
                Store.SaMessages.Add(m);
            }
            foreach (var f in sa["followers"]) PushBusiness((string)f, microaccount, "mm-" + type, m, null, null, "http://im.private-en.com/namespace/serviceaccount");
        }

        [Http("ApiServiceAcc.getattenmicroaccount")]
        object AttendedServiceAccounts(Req r)
        {
            if (r.User == null) return Err(NoSession);
            var ret = Ok();
            ret["list"] = new JArray(Followed(r).Select(s => { var o = (JObject)s.DeepClone(); o.Remove("followers"); return o; }));
            return ret;
        }

        // one account's messages, 10 a page (pageindex from 1), those whose text contains search
        [Http("ApiServiceAcc.getHisMessage")]
        object ServiceAccountHistory(Req r)
        {
            if (r.User == null) return Err(NoSession);
            string search = r["search"] ?? "";
            return Ok(new JArray(SaMessages(r).Where(m => (string)m["microaccount"] == r["microaccount"] && m["data"].ToString().Contains(search))
                .Skip((Math.Max(Num(r["pageindex"]), 1) - 1) * 10).Take(10)));
        }

        // the messages after lastmsgid, newest first, at most limit
        [Http("ApiServiceAcc.getLastMessage")]
        object ServiceAccountLastMessages(Req r)
        {
            if (r.User == null) return Err(NoSession);
            return Ok(new JArray(SaMessages(r).Where(m => (int)m["msgid"] > Num(r["lastmsgid"])).Take(Num(r["limit"]))));
        }

        [Http("/api/http/getpagepath/")]
        object ServiceAccountMessage(Req r)
        {
            if (r.User == null) return Err(NoSession);
            string id = r.Path.Substring(r.Path.LastIndexOf('/') + 1);
            var m = SaMessages(r).FirstOrDefault(x => (string)x["msgid"] == id);
            return m == null ? Err("No such message") : Ok(m);
        }

        [Http("app.get_AppList")]
        object AppList(Req r)
        {
            if (r.User == null) return Err(NoSession);
            var ret = Ok();
            lock (Store.Lock) ret["list"] = new JArray(Store.Apps);
            return ret;
        }

        // asked for by params {appid} (IMApplication, Push.App) or {pushappid} (ServiceAccount); appname and logo also at the top
        [Http("app.getappinfo")]
        object AppInfo(Req r)
        {
            string id = (string)(r.Params["appid"] ?? r.Params["pushappid"]);
            JObject app;
            lock (Store.Lock) app = Store.Apps.FirstOrDefault(a => (string)a["appid"] == id);
            if (app == null) return Err("No such app");
            var ret = Ok(app);
            ret["appname"] = app["appname"];
            ret["logo"] = app["logo"];
            return ret;
        }

        // the notices the user sent or received
        List<JObject> Notices(Req r)
        {
            lock (Store.Lock) return Store.Notices.Where(n => (string)n["sender"] == r.User.Jid || n["receivers"].Any(j => (string)j == r.User.Jid)).ToList();
        }

        // the one with id noticeid
        JObject Notice(Req r) { return Notices(r).FirstOrDefault(n => (string)n["id"] == r["noticeid"]); }

        [Http("ApiNotice.push_all_list")]
        object NoticeList(Req r)
        {
            if (r.User == null) return Err(NoSession);
            lock (Store.Lock) return Ok(new JArray(Notices(r).Where(n => (int)n["id"] > Num(r["lastid"]))));
        }

        // a reply is kept and pushed to the notice's sender (push-notice-reply)
        [Http("ApiNotice.push_reply")]
        object NoticeReply(Req r)
        {
            if (r.User == null) return Err(NoSession);
            var n = Notice(r);
            if (n == null) return Err("No such notice");
            JObject reply;
            lock (Store.Lock)
            {
                reply = new JObject
                {
                    ["replyid"] = Store.NoticeReplies.Count + 1, ["noticeid"] = n["id"], ["staff"] = r.User.Jid, ["nick_name"] = r.User.NickName,
                    ["reply-text"] = r["reply-text"] ?? "", ["files"] = r["files"] ?? "", ["time"] = Now()
                };
                Store.NoticeReplies.Add(reply);
            }
            if ((string)n["sender"] != r.User.Jid) PushBusiness((string)n["sender"], null, "push-notice-reply", reply);
            return Ok(reply);
        }

        [Http("ApiNotice.push_replylist")]
        object NoticeReplyList(Req r)
        {
            if (r.User == null) return Err(NoSession);
            if (Notice(r) == null) return Err("No such notice");
            lock (Store.Lock)
                return Ok(new JArray(Store.NoticeReplies.Where(x => (string)x["noticeid"] == r["noticeid"] && (int)x["replyid"] > Num(r["lastid"]))));
        }

        // a receiver marks the notice received; the sender gets push-notice-receive
        [Http("ApiNotice.push_received")]
        object NoticeReceived(Req r)
        {
            if (r.User == null) return Err(NoSession);
            var n = Notice(r);
            if (n == null || (string)n["sender"] == r.User.Jid) return Err("Not a receiver of this notice");
            var data = new JObject { ["noticeid"] = n["id"], ["staff"] = r.User.Jid, ["time"] = Now() };
            lock (Store.Lock)
            {
                if (n["received"] == null) n["received"] = new JObject();
                n["received"][r.User.Jid] = data["time"];
            }
            PushBusiness((string)n["sender"], null, "push-notice-receive", data);
            return Ok(data);
        }

        // every receiver with state "1" (and the time) once received, else "0"
        [Http("ApiNotice.push_receiverlist")]
        object NoticeReceiverList(Req r)
        {
            if (r.User == null) return Err(NoSession);
            var n = Notice(r);
            if (n == null) return Err("No such notice");
            lock (Store.Lock)
                return Ok(new JArray(n["receivers"].Select(j =>
                {
                    var t = n["received"]?[(string)j];
                    return new JObject { ["jid"] = j, ["nick_name"] = Store.FindUser((string)j)?.NickName, ["state"] = t == null ? "0" : "1", ["time"] = t ?? "" };
                })));
        }

        [Http("FilterKey.getList")]
        object Keywords(Req r)
        {
            lock (Store.Lock) return Ok(new JObject { ["keys"] = string.Join(",", Store.Keywords) });
        }

        // The keyword leaves the list; every user gets filterkey-remove.
        public void RemoveKeyword(string word)
        {
            lock (Store.Lock) Store.Keywords.Remove(word);
            foreach (var u in Store.Users) PushBusiness(u.Jid, null, "filterkey-remove", new JObject { ["words"] = word });
        }

        // A broadcast (headline message) from a user to every other user.
        public void Broadcast(string from, string text)
        {
            foreach (var u in Store.Users.Where(u => u.Jid != from))
            {
                var m = Stamped(from);
                m.AddChild(new Element("headline") { Value = text });
                Push(u.Jid, m);
            }
        }

        // imupdateserver (GET ?type=0&ver=) and Api.check_Version (form ver=): the newest version when it is newer than ver, else data "".
        [Http("/update/check")]
        [Http("Api.check_Version")]
        object CheckVersion(Req r)
        {
            JObject v;
            lock (Store.Lock) v = (JObject)Store.Version.DeepClone();
            System.Version mine;
            if (!System.Version.TryParse(r["ver"] ?? "", out mine)) return Err("Bad version " + r["ver"]);
            if (System.Version.Parse((string)v["version"]) <= mine) return Ok("");
            v["down_url"] = r.BaseUrl + v["down_url"];
            return Ok(v);
        }
    }
}
