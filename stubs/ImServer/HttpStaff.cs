// Part of the stand-in for the company's IM server: the staff directory and own profile over HTTP (getLogo is in HttpGroups.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using ImServer.Data;
using Newtonsoft.Json.Linq;

namespace ImServer
{
    public partial class Server
    {
        static readonly string[] StaffAttrs = { "nick_name", "spell", "duty", "mobile", "sex_id" };

        // the staff of deptid (and below it) whose name, account or spell contains search
        List<User> StaffSearch(Req r)
        {
            string key = (r["search"] ?? "").ToLower();
            return Store.DeptUsers(r["deptid"]).Where(u => key == "" || new[] { u.NickName, u.Account, u.Spell }.Any(s => (s ?? "").ToLower().Contains(key))).ToList();
        }

        // page_num = the page (from 1), limit per page
        [Http("ApiHR.staff_query")]
        object StaffQuery(Req r)
        {
            int limit = Num(r["limit"]), page = Num(r["page_num"]);
            var list = new JArray();
            foreach (var u in StaffSearch(r).Skip(Math.Max(page - 1, 0) * limit).Take(limit > 0 ? limit : int.MaxValue))
            {
                var card = Store.StaffCard(u);
                list.Add(new JObject
                {
                    ["fafa_jid"] = u.Jid, ["nick_name"] = card["nick_name"], ["photo_path"] = card["photo_path"], ["login_account"] = u.Account,
                    ["dept_id"] = card["dept_id"], ["dept_name"] = card["dept_name"], ["duty"] = card["duty"], ["mobile"] = card["mobile_bind"],
                    ["sex_id"] = card["sex_id"]
                });
            }
            return Ok(list);
        }

        [Http("ApiHR.staff_count")]
        object StaffCount(Req r) { return Ok(StaffSearch(r).Count); }

        [Http("staff.getStaffFullDeptname")]
        object StaffFullDeptName(Req r)
        {
            var u = Store.FindUser((string)r.Params["staffid"]);
            return u == null ? Err("No such staff") : Ok(Store.DeptPath(u.DeptId));
        }

        // &staff=<own jid>, attr=<json of staff card attributes>; the user's friends and own connections get staff-changeinfo
        [Http("ApiHR.staff_modify")]
        object StaffModify(Req r)
        {
            var u = r.User;
            if (u == null || Store.FindUser(r["staff"]) != u) return Err("Not signed in as " + r["staff"]);
            var attr = JObject.Parse(r["attr"] ?? "{}");
            var bad = attr.Properties().Select(p => p.Name).Where(n => !StaffAttrs.Contains(n)).ToList();
            if (attr.Count == 0 || bad.Count > 0) return Err("Unknown staff attributes: " + string.Join(",", bad));
            lock (Store.Lock) Newtonsoft.Json.JsonConvert.PopulateObject(attr.ToString(), u);
            attr["jid"] = u.Jid;
            StaffChanged(u, attr);
            return Ok(Store.StaffCard(u));
        }

        // multipart: photofile and staff=<login_account>; the photo gets a /getfile/ URL, told as staff-changeinfo
        [Http("ApiHR.staff_photoChange")]
        object StaffPhotoChange(Req r)
        {
            var f = SaveUpload(r);
            var u = Store.FindUser(r["staff"]);
            if (u == null || u != r.User) return Err("Not signed in as " + r["staff"]);
            if (f == null || f.Bytes.Length == 0) return Err("No photo");
            lock (Store.Lock) u.Photo = FileUrl(r, f.Id);
            StaffChanged(u, new JObject { ["jid"] = u.Jid, ["photo_path"] = u.Photo });
            return Ok(new JObject { ["photo_path"] = u.Photo });
        }

        void StaffChanged(User u, JObject data)
        {
            foreach (var f in Store.BothFriends(u).Concat(new[] { u })) PushBusiness(f.Jid, u.Jid, "staff-changeinfo", data, ns: EmployeeNs);
        }

        // params={"txtoldpwd","txtnewpwd"} for the signed-in user; the next logincheck needs the new one
        [Http("staff.updatepassword")]
        object UpdatePassword(Req r)
        {
            var u = r.User;
            var p = r.Params;
            if (u == null) return Err(NoSession);
            lock (Store.Lock)
            {
                if (u.Password != (string)p["txtoldpwd"]) return Err("Wrong old password");
                if (string.IsNullOrEmpty((string)p["txtnewpwd"])) return Err("Empty new password");
                u.Password = (string)p["txtnewpwd"];
            }
            PushBusiness(u.Jid, null, "staff-changepasswod", new JObject { ["jid"] = u.Jid }, ns: EmployeeNs);
            return Ok();
        }
    }
}
