// Part of the stand-in for the company's IM server: service accounts and their messages, push apps, notices, keywords, client version.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImServer.Data
{
    public partial class Store
    {
        // {jid, name, logo_path_big, followers:[jid]}
        [JsonProperty("serviceaccounts")] public List<JObject> ServiceAccounts = new List<JObject>();
        // {msgid (a number), microaccount, type, data:{headitem:{msgid,…}} or {item:[{msgid,…}]}}, oldest first
        [JsonProperty("samessages")] public List<JObject> SaMessages = new List<JObject>();
        // {appid, appname, logo}
        [JsonProperty("apps")] public List<JObject> Apps = new List<JObject>();
        // {id (a number), title, content, sender, sendtime, receivers:[jid]}; received:{jid:time} is added as receivers mark it
        [JsonProperty("notices")] public List<JObject> Notices = new List<JObject>();
        // {replyid, noticeid, staff, nick_name, reply-text, files, time}
        public readonly List<JObject> NoticeReplies = new List<JObject>();
        [JsonProperty("keywords")] public List<string> Keywords = new List<string>();
        // the newest client: {version, down_url, content}
        [JsonProperty("version")] public JObject Version = new JObject();
    }
}
