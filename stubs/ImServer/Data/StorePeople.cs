// Part of the stand-in for the company's IM server: departments below a department, and each user's friend groups.
using System.Collections.Generic;
using System.Linq;

namespace ImServer.Data
{
    public partial class Store
    {
        readonly Dictionary<string, List<string>> friendGroups = new Dictionary<string, List<string>>();

        // the departments directly below pid, or (all) every one below it
        public List<Dept> ChildDepts(string pid, bool all)
        {
            lock (Lock)
            {
                var list = Depts.Where(d => d.Pid == pid).OrderBy(d => d.NoOrder).ToList();
                if (all) foreach (var d in list.ToList()) list.AddRange(ChildDepts(d.Id, true));
                return list;
            }
        }

        // the users of a department and of the departments below it; every user for "" or null
        public List<User> DeptUsers(string deptId)
        {
            if (string.IsNullOrEmpty(deptId)) lock (Lock) return Users.ToList();
            var ids = new HashSet<string>(ChildDepts(deptId, true).Select(d => d.Id)) { deptId };
            lock (Lock) return Users.Where(u => ids.Contains(u.DeptId)).ToList();
        }

        // "Top/Sub/Dept" for a department id
        public string DeptPath(string deptId)
        {
            var d = FindDept(deptId);
            if (d == null) return "";
            string up = DeptPath(d.Pid);
            return up == "" ? d.Name : up + "/" + d.Name;
        }

        // the user's friend groups: at first the groups the friend list names
        public List<string> FriendGroups(User u)
        {
            lock (Lock)
            {
                if (!friendGroups.TryGetValue(u.Jid, out var list))
                    friendGroups[u.Jid] = list = u.Friends.Select(f => f.Group).Where(g => !string.IsNullOrEmpty(g)).Distinct().ToList();
                return list;
            }
        }
    }
}
