// Part of the stand-in for the company's IM server: the groups, their members, pending invitations and removed shared files.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ImServer.Data
{
    public class GroupMemberInfo
    {
        [JsonProperty("jid")] public string Jid;
        [JsonProperty("nick")] public string Nick;
        [JsonProperty("note")] public string Note;
    }

    public class Group
    {
        [JsonProperty("groupid")] public string Id;
        [JsonProperty("groupname")] public string Name;
        [JsonProperty("groupclass")] public string Class;
        [JsonProperty("groupdesc")] public string Desc;
        [JsonProperty("grouppost")] public string Post;
        [JsonProperty("grouplogo")] public string Logo;
        [JsonProperty("creator")] public string Creator;
        [JsonProperty("add_member_method")] public string AddMemberMethod;
        [JsonProperty("members")] public List<GroupMemberInfo> Members = new List<GroupMemberInfo>();
        [JsonIgnore] public List<string> Invited = new List<string>();
    }

    public partial class Store
    {
        [JsonProperty("groups")] public List<Group> Groups = new List<Group>();
        readonly HashSet<string> removedShares = new HashSet<string>();

        public Group FindGroup(string id) { lock (Lock) return Groups.FirstOrDefault(g => g.Id == id); }

        // the bare jids of a group's members (none for an unknown group)
        public List<string> GroupMembers(string groupid)
        {
            lock (Lock) return FindGroup(groupid)?.Members.Select(m => m.Jid).ToList() ?? new List<string>();
        }

        public List<Group> GroupsOf(string jid) { lock (Lock) return Groups.Where(g => g.Members.Any(m => m.Jid == jid)).ToList(); }

        public Group AddGroup(Group g)
        {
            lock (Lock)
            {
                g.Id = (Groups.Select(x => int.TryParse(x.Id, out var n) ? n : 0).DefaultIfEmpty(1000).Max() + 1).ToString();
                Groups.Add(g);
            }
            return g;
        }

        // a group's shared files (uploads of type GROUP to it), each numbered by upload order; removed ones left out
        public List<KeyValuePair<int, StoredFile>> SharedFiles(string groupid)
        {
            lock (Lock)
                return Files("GROUP", groupid).Select((f, i) => new KeyValuePair<int, StoredFile>(i + 1, f)).Where(p => !removedShares.Contains(p.Value.Id)).ToList();
        }

        public bool RemoveShare(string groupid, string fileid)
        {
            lock (Lock) return SharedFiles(groupid).Any(p => p.Value.Id == fileid) && removedShares.Add(fileid);
        }
    }
}
