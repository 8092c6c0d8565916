// Part of the stand-in for the company's IM server: its data, loaded from seed.json, and what clients change (kept in memory).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using agsXMPP.Xml.Dom;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImServer.Data
{
    public class Dept
    {
        [JsonProperty("dept_id")] public string Id;
        [JsonProperty("dept_name")] public string Name;
        [JsonProperty("pid")] public string Pid;
        [JsonProperty("noorder")] public int NoOrder;
    }

    // one entry of a user's friend list; both users listing each other = subscription both
    public class Friend
    {
        [JsonProperty("jid")] public string Jid;
        [JsonProperty("group")] public string Group;
        [JsonProperty("desc")] public string Desc;
    }

    public class User
    {
        [JsonProperty("login_account")] public string Account;
        [JsonProperty("password")] public string Password;
        [JsonProperty("jid")] public string Jid;
        [JsonProperty("des")] public string Des;   // the XMPP password logincheck hands out
        [JsonProperty("nick_name")] public string NickName;
        [JsonProperty("spell")] public string Spell;
        [JsonProperty("photo_path")] public string Photo;
        [JsonProperty("dept_id")] public string DeptId;
        [JsonProperty("duty")] public string Duty;
        [JsonProperty("mobile")] public string Mobile;
        [JsonProperty("sex_id")] public string SexId;
        [JsonProperty("ldap_uid")] public string LdapUid;
        [JsonProperty("extendinfo")] public JObject Extend = new JObject();
        [JsonProperty("friends")] public List<Friend> Friends = new List<Friend>();
    }

    public partial class Store
    {
        public readonly object Lock = new object();
        [JsonProperty("domain")] public string Domain;
        [JsonProperty("users")] public List<User> Users = new List<User>();
        [JsonProperty("depts")] public List<Dept> Depts = new List<Dept>();
        [JsonProperty("tags")] public Dictionary<string, List<string>> Tags = new Dictionary<string, List<string>>();   // user tag id -> staff jids
        readonly Dictionary<string, List<Element>> offline = new Dictionary<string, List<Element>>();

        public Store(string seedPath) { JsonConvert.PopulateObject(File.ReadAllText(seedPath), this); }

        // by bare jid or login_account
        public User FindUser(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            id = id.Split('/')[0];
            lock (Lock) return Users.FirstOrDefault(u => u.Jid == id || u.Account == id);
        }

        public Dept FindDept(string id) { lock (Lock) return Depts.FirstOrDefault(d => d.Id == id); }

        // the staff card (getstaffcard's staff_full, logincheck's info)
        public JObject StaffCard(User u)
        {
            return new JObject
            {
                ["jid"] = u.Jid, ["nick_name"] = u.NickName, ["photo_path"] = u.Photo ?? "", ["login_account"] = u.Account,
                ["dept_id"] = u.DeptId, ["dept_name"] = FindDept(u.DeptId)?.Name ?? "", ["duty"] = u.Duty ?? "",
                ["mobile_bind"] = u.Mobile ?? "", ["sex_id"] = u.SexId ?? "", ["ldap_uid"] = u.LdapUid ?? ""
            };
        }

        public bool IsFriend(User u, string jid) { lock (Lock) return u.Friends.Any(f => f.Jid == jid); }

        // "both" when each lists the other; "none" while only u lists f (a request not yet agreed)
        public string Subscription(User u, User f) { return IsFriend(f, u.Jid) ? "both" : "none"; }

        // the users whose presence u sees and who see u's: both-way friends
        public List<User> BothFriends(User u)
        {
            lock (Lock) return u.Friends.Select(f => FindUser(f.Jid)).Where(f => f != null && IsFriend(f, u.Jid)).ToList();
        }

        public void AddOffline(string bareJid, Element stanza)
        {
            lock (Lock)
            {
                if (!offline.TryGetValue(bareJid, out var list)) offline[bareJid] = list = new List<Element>();
                list.Add(stanza);
            }
        }

        public List<Element> TakeOffline(string bareJid)
        {
            lock (Lock)
            {
                if (!offline.TryGetValue(bareJid, out var list)) return new List<Element>();
                offline.Remove(bareJid);
                return list;
            }
        }
    }
}
