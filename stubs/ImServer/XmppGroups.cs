// Part of the stand-in for the company's IM server: group chat, the group IQs (namespace .../group) and the group pushes.
using System;
using System.Collections.Generic;
using System.Linq;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.group;
using agsXMPP.Xml.Dom;
using ImServer.Data;
using Newtonsoft.Json.Linq;

namespace ImServer
{
    public partial class Server
    {
        public const string GroupNs = "http://im.private-en.com/namespace/group";

        // <groupchat groupid>text</groupchat> from a member: a <message type=groupchat> to every other member (stored if offline)
        [Iq("groupchat", GroupNs)]
        void GroupChatIq(Client c, IQ iq)
        {
            var src = iq.FirstChild;
            var g = MemberGroup(c, iq, src.GetAttribute("groupid"));
            if (g == null) return;
            lock (chats) chats[iq.Id ?? ""] = Tuple.Create(c.User.Jid, g.Id);
            foreach (var jid in Store.GroupMembers(g.Id).Where(j => j != c.User.Jid))
            {
                var gc = new GroupChat();
                foreach (var a in src.attrs) gc.SetAttribute(a.Key, a.Value);
                gc.SetAttribute("groupname", g.Name);
                gc.Text = src.Value;
                var m = new Message { Id = iq.Id, Type = MessageType.groupchat, From = c.Jid };
                if (gc.SnapChat != null) m.SnapChat = "";
                m.AddChild(gc);
                Push(jid, m);
            }
            Reply(c, iq, null);
        }

        // <query ver/>: the user's groups
        [Iq("query", GroupNs)]
        void GroupQuery(Client c, IQ iq)
        {
            var info = new GroupItems();
            foreach (var g in Store.GroupsOf(c.User.Jid)) info.AddChild(Item(GroupJson(g, c.User.Jid)));
            Reply(c, iq, info);
        }

        // <querymember groupid/>: its members
        [Iq("querymember", GroupNs)]
        void GroupMemberQuery(Client c, IQ iq)
        {
            var g = MemberGroup(c, iq, iq.FirstChild.GetAttribute("groupid"));
            if (g == null) return;
            var list = new GroupMember();
            lock (Store.Lock) foreach (var m in g.Members) list.AddChild(Item(MemberJson(g, m, null)));
            Reply(c, iq, list);
        }

        // <groupcreate><item groupname members="a,b" .../></groupcreate>: the creator and the members join; the others get join_group
        [Iq("groupcreate", GroupNs)]
        void GroupCreate(Client c, IQ iq)
        {
            var item = (GroupItem)iq.FirstChild.SelectSingleElement(typeof(GroupItem));
            if (item == null || string.IsNullOrEmpty(item.GroupName)) { ReplyError(c, iq, 400, "modify", "bad-request", "no group name"); return; }
            var jids = new List<string> { c.User.Jid };
            foreach (var id in (item.Members ?? "").Split(','))
            {
                var u = Store.FindUser(id.Trim());
                if (u != null && !jids.Contains(u.Jid)) jids.Add(u.Jid);
            }
            var g = Store.AddGroup(new Group
            {
                Name = item.GroupName, Class = item.GroupClass ?? "discussgroup", Desc = item.GroupDesc ?? "", Post = item.GroupPost ?? "", Logo = "",
                Creator = c.User.Jid, AddMemberMethod = item.add_member_method ?? "none",
                Members = jids.Select(j => new GroupMemberInfo { Jid = j }).ToList()
            });
            ReplyGroupInfo(c, iq, g);
            foreach (var j in jids.Skip(1)) PushGroup(new[] { j }, "join_group", GroupJson(g, j));
        }

        // <groupupdate><item groupid [groupname grouppost grouplogo]/></groupupdate>: the creator only; members get update_group
        [Iq("groupupdate", GroupNs)]
        void GroupUpdate(Client c, IQ iq)
        {
            var item = (GroupItem)iq.FirstChild.SelectSingleElement(typeof(GroupItem));
            var g = OwnGroup(c, iq, item?.GroupId);
            if (g == null) return;
            lock (Store.Lock)
            {
                g.Name = item.GroupName ?? g.Name;
                g.Post = item.GroupPost ?? g.Post;
                g.Logo = item.GroupLogo ?? g.Logo;
            }
            ReplyGroupInfo(c, iq, g);
            var data = GroupJson(g, null);
            data["owner"] = g.Creator;
            PushGroup(Store.GroupMembers(g.Id), "update_group", data);
        }

        // <groupdelete><item groupid/></groupdelete>: the creator dissolves the group; members get remove_group
        [Iq("groupdelete", GroupNs)]
        void GroupDelete(Client c, IQ iq)
        {
            var g = OwnGroup(c, iq, ((GroupItem)iq.FirstChild.SelectSingleElement(typeof(GroupItem)))?.GroupId);
            if (g == null) return;
            var jids = Store.GroupMembers(g.Id);
            lock (Store.Lock) Store.Groups.Remove(g);
            Reply(c, iq, null);
            PushGroup(jids, "remove_group", new JObject { ["groupid"] = g.Id });
        }

        // <removemember groupid employeeid/>: a member quits (exit_group to them), or the creator removes one (groupmember delete
        // to them); the remaining members get groupmember delete
        [Iq("removemember", GroupNs)]
        void GroupRemoveMember(Client c, IQ iq)
        {
            var m = TargetMember(c, iq, out var g);
            if (m == null) return;
            string jid = m.Jid;
            var data = new JArray(MemberJson(g, m, "delete"));
            lock (Store.Lock) g.Members.Remove(m);
            Reply(c, iq, null);
            if (jid == c.User.Jid) PushGroup(new[] { jid }, "exit_group", new JObject { ["groupid"] = g.Id });
            else PushGroup(new[] { jid }, "groupmember", data);
            PushGroup(Store.GroupMembers(g.Id), "groupmember", data);
        }

        // <invitemember groupid employeeid/>: a member invites; joins at once where add_member_method is "none", else on feedbackinvite
        [Iq("invitemember", GroupNs)]
        void GroupInvite(Client c, IQ iq)
        {
            var g = MemberGroup(c, iq, iq.FirstChild.GetAttribute("groupid"));
            if (g == null) return;
            var u = Store.FindUser(iq.FirstChild.GetAttribute("employeeid"));
            if (u == null) { ReplyError(c, iq, 404, "cancel", "item-not-found", "no such user"); return; }
            Reply(c, iq, null);
            if (g.AddMemberMethod == "none") Join(g, u);
            else lock (Store.Lock) if (!g.Invited.Contains(u.Jid)) g.Invited.Add(u.Jid);
        }

        // <feedbackinvite groupid employeeid accept/>: the invited user answers
        [Iq("feedbackinvite", GroupNs)]
        void GroupInviteFeedback(Client c, IQ iq)
        {
            var g = Store.FindGroup(iq.FirstChild.GetAttribute("groupid"));
            bool invited;
            lock (Store.Lock) invited = g != null && g.Invited.Remove(c.User.Jid);
            if (!invited) { ReplyError(c, iq, 404, "cancel", "item-not-found", "no invitation"); return; }
            Reply(c, iq, null);
            if (iq.FirstChild.GetAttribute("accept") == "1") Join(g, c.User);
        }

        // <setmemberinfo groupid employeeid employeenick employeenote/>: the member or the creator; members get groupmember modified
        [Iq("setmemberinfo", GroupNs)]
        void GroupSetMemberInfo(Client c, IQ iq)
        {
            var m = TargetMember(c, iq, out var g);
            if (m == null) return;
            lock (Store.Lock) { m.Nick = iq.FirstChild.GetAttribute("employeenick"); m.Note = iq.FirstChild.GetAttribute("employeenote"); }
            Reply(c, iq, null);
            PushGroup(Store.GroupMembers(g.Id), "groupmember", new JArray(MemberJson(g, m, "modified")));
        }

        void Join(Group g, User u)
        {
            var m = new GroupMemberInfo { Jid = u.Jid };
            lock (Store.Lock)
            {
                if (g.Members.Any(x => x.Jid == u.Jid)) return;
                g.Members.Add(m);
            }
            PushGroup(Store.GroupMembers(g.Id).Where(j => j != u.Jid), "groupmember", new JArray(MemberJson(g, m, "add")));
            PushGroup(new[] { u.Jid }, "join_group", GroupJson(g, u.Jid));
        }

        // the group when the sender is a member of it; else an error reply and null
        Group MemberGroup(Client c, IQ iq, string groupid)
        {
            var g = Store.FindGroup(groupid);
            if (g != null && Store.GroupMembers(g.Id).Contains(c.User.Jid)) return g;
            ReplyError(c, iq, g == null ? 404 : 403, "cancel", g == null ? "item-not-found" : "forbidden", g == null ? "no such group" : "not a member");
            return null;
        }

        // the member employeeid names and (g) its group: the sender themself or, for the creator, anyone; else an error reply and null
        GroupMemberInfo TargetMember(Client c, IQ iq, out Group g)
        {
            string gid = iq.FirstChild.GetAttribute("groupid"), jid = new agsXMPP.Jid(iq.FirstChild.GetAttribute("employeeid") ?? "").Bare;
            g = jid == c.User.Jid ? MemberGroup(c, iq, gid) : OwnGroup(c, iq, gid);
            if (g == null) return null;
            GroupMemberInfo m;
            lock (Store.Lock) m = g.Members.FirstOrDefault(x => x.Jid == jid);
            if (m == null) ReplyError(c, iq, 404, "cancel", "item-not-found", "not a member");
            return m;
        }

        // the group when the sender created it; else an error reply and null
        Group OwnGroup(Client c, IQ iq, string groupid)
        {
            var g = MemberGroup(c, iq, groupid);
            if (g == null || g.Creator == c.User.Jid) return g;
            ReplyError(c, iq, 403, "cancel", "forbidden", "only the creator may do this");
            return null;
        }

        void ReplyGroupInfo(Client c, IQ iq, Group g)
        {
            var info = new GroupItems();
            info.AddChild(Item(GroupJson(g, c.User.Jid)));
            Reply(c, iq, info);
        }

        // a group as the clients read it (grouprole for the given member)
        JObject GroupJson(Group g, string jid)
        {
            lock (Store.Lock)
                return new JObject
                {
                    ["groupid"] = g.Id, ["groupname"] = g.Name, ["groupclass"] = g.Class ?? "", ["groupdesc"] = g.Desc ?? "", ["grouppost"] = g.Post ?? "",
                    ["grouplogo"] = g.Logo ?? "", ["creator"] = g.Creator, ["add_member_method"] = g.AddMemberMethod ?? "",
                    ["grouprole"] = g.Creator == jid ? "owner" : "member"
                };
        }

        JObject MemberJson(Group g, GroupMemberInfo m, string state)
        {
            var o = new JObject
            {
                ["groupid"] = g.Id, ["employeeid"] = m.Jid, ["employeenick"] = m.Nick ?? Store.FindUser(m.Jid)?.NickName ?? "",
                ["employeenote"] = m.Note ?? "", ["grouprole"] = g.Creator == m.Jid ? "owner" : "member"
            };
            if (state != null) o["state"] = state;
            return o;
        }

        static Element Item(JObject o)
        {
            var e = new GroupItem();
            foreach (var p in o.Properties()) e.SetAttribute(p.Name, (string)p.Value);
            return e;
        }

        // a group push {code, data} in the group namespace to each jid (stored while offline)
        void PushGroup(IEnumerable<string> jids, string code, JToken data)
        {
            foreach (var j in jids) PushBusiness(j, null, code, data, ns: GroupNs);
        }
    }
}
