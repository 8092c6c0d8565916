// Part of the stand-in for the company's IM server: departments, employees, presence subscriptions, friends and friend groups.
using System.Collections.Generic;
using System.Linq;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;
using ImServer.Data;
using Newtonsoft.Json.Linq;

namespace ImServer
{
    public partial class Server
    {
        const string Private = "http://im.private-en.com/namespace/";
        public const string EmployeeNs = Private + "employee", DeptNs = Private + "dept";

        // <query xmlns=.../org scope pid/>: scope 1 the departments directly below pid, else all below it
        [Iq("query", Private + "org")]
        void OrgQuery(Client c, IQ iq)
        {
            var q = iq.FirstChild;
            var r = new Element("query", q.Namespace);
            foreach (var d in Store.ChildDepts(q.GetAttribute("pid"), q.GetAttribute("scope") != "1"))
            {
                var item = new Element("item", q.Namespace);
                item.SetAttribute("deptid", d.Id);
                item.SetAttribute("deptname", d.Name);
                item.SetAttribute("pid", d.Pid);
                item.SetAttribute("noorder", d.NoOrder);
                item.SetAttribute("empcount", Store.DeptUsers(d.Id).Count);
                r.AddChild(item);
            }
            Reply(c, iq, r);
        }

        // <query xmlns=.../employee deptid/>: the staff of the department (and below it); everyone for deptid ""
        [Iq("query", EmployeeNs)]
        void EmployeeQuery(Client c, IQ iq)
        {
            var q = iq.FirstChild;
            var r = new Element("query", q.Namespace);
            foreach (var u in Store.DeptUsers(q.GetAttribute("deptid")))
            {
                var item = new Element("item", q.Namespace);
                item.SetAttribute("deptid", u.DeptId);
                item.SetAttribute("loginname", u.Jid);
                item.SetAttribute("employeename", u.NickName);
                item.SetAttribute("photo", u.Photo ?? "");
                item.SetAttribute("p_desc", u.Duty ?? "");
                item.SetAttribute("spell", u.Spell ?? "");
                r.AddChild(item);
            }
            Reply(c, iq, r);
        }

        // <subscribe xmlns=.../state><item rid rtype=0 (dept) | 1 (group) | 2 (staff) action/></subscribe>: the presences of the online ones, then their changes while c is connected
        [Iq("subscribe", Private + "state")]
        void SubscribeState(Client c, IQ iq)
        {
            Reply(c, iq, null);
            foreach (Element item in iq.FirstChild.SelectElements("item"))
            {
                string rid = item.GetAttribute("rid"), rtype = item.GetAttribute("rtype");
                var users = rtype == "0" ? Store.DeptUsers(rid) : rtype == "1" ? Store.GroupMembers(rid).Select(Store.FindUser).ToList()
                    : rtype == "2" ? new List<User> { Store.FindUser(rid) } : new List<User>();
                users = users.Where(u => u != null && u != c.User).ToList();
                lock (c.Subscribed) c.Subscribed.UnionWith(users.Select(u => u.Jid));
                ShowPresences(c, users);
            }
        }

        // the available presences of the users' connections, to c
        void ShowPresences(Client c, IEnumerable<User> users)
        {
            foreach (var u in users)
                foreach (var uc in Online(u.Jid))
                {
                    var p = uc.Presence;
                    if (p != null) lock (p) { p.SetAttribute("to", c.Jid.ToString()); c.Send(p); }
                }
        }

        // add: u lists f (a request) and f gets "request"; agree: f's request is answered, both list each other ("agree");
        // reject: f's request is dropped ("reject"); delete: the friendship ends on both sides ("delete")
        [Iq("add", Private + "friend")]
        [Iq("agree", Private + "friend")]
        [Iq("reject", Private + "friend")]
        [Iq("delete", Private + "friend")]
        void FriendIq(Client c, IQ iq)
        {
            var q = iq.FirstChild;
            User u = c.User, f = Store.FindUser(q.GetAttribute("jid"));
            string op = q.TagName, group = q.GetAttribute("groupname") ?? "", refused = null;
            var data = new JObject { ["jid"] = u.Jid, ["nick_name"] = u.NickName };
            lock (Store.Lock)
            {
                bool mine = f != null && Store.IsFriend(u, f.Jid), theirs = f != null && Store.IsFriend(f, u.Jid);
                if (f == null || f == u) refused = "No such user";
                else if (op == "add")
                {
                    if (mine) refused = theirs ? "Already friends" : "Already requested";
                    else
                    {
                        u.Friends.Add(new Friend { Jid = f.Jid, Group = group, Desc = q.GetAttribute("authdesc") ?? "" });
                        data["authdesc"] = q.GetAttribute("authdesc") ?? "";
                    }
                }
                else if (op == "delete" ? !mine : mine || !theirs) refused = "No friend request from " + f.Jid;
                else if (op == "agree") u.Friends.Add(new Friend { Jid = f.Jid, Group = group });
                else if (op == "reject") f.Friends.RemoveAll(x => x.Jid == u.Jid);
                else
                {
                    u.Friends.RemoveAll(x => x.Jid == f.Jid);
                    f.Friends.RemoveAll(x => x.Jid == u.Jid);
                }
            }
            if (refused != null) { ReplyError(c, iq, 406, "cancel", "not-acceptable", refused); return; }
            Reply(c, iq, null);
            PushBusiness(f.Jid, u.Jid, op == "add" ? "request" : op, data);
            if (op != "agree") return;
            ShowPresences(c, new[] { f });
            foreach (var fc in Online(f.Jid)) ShowPresences(fc, new[] { u });
        }

        // friend groups: <querygroup/> lists them; <addgroup|delgroup groupname/>, <renamegroup oldgroupname groupname/>
        [Iq("querygroup", Private + "friend")]
        [Iq("addgroup", Private + "friend")]
        [Iq("delgroup", Private + "friend")]
        [Iq("renamegroup", Private + "friend")]
        void FriendGroupIq(Client c, IQ iq)
        {
            var q = iq.FirstChild;
            string name = q.GetAttribute("groupname"), old = q.GetAttribute("oldgroupname");
            var r = new Element("querygroup", q.Namespace);
            lock (Store.Lock)
            {
                var groups = Store.FriendGroups(c.User);
                string gone = q.TagName == "delgroup" ? name : old;
                if (q.TagName != "querygroup" && (string.IsNullOrEmpty(name) || (gone != null && !groups.Contains(gone)) || (q.TagName != "delgroup" && groups.Contains(name))))
                {
                    ReplyError(c, iq, 406, "cancel", "not-acceptable", "Bad friend group name");
                    return;
                }
                if (gone != null)
                {
                    groups.Remove(gone);
                    foreach (var f in c.User.Friends.Where(x => x.Group == gone)) f.Group = q.TagName == "delgroup" ? "" : name;
                }
                if (q.TagName == "addgroup" || q.TagName == "renamegroup") groups.Add(name);
                foreach (var g in groups)
                {
                    var item = new Element("item", q.Namespace);
                    item.SetAttribute("groupname", g);
                    r.AddChild(item);
                }
            }
            Reply(c, iq, q.TagName == "querygroup" ? r : null);
        }
    }
}
