// Part of the stand-in for the company's IM server: group info, logos and the group's shared files over HTTP.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ImServer
{
    public partial class Server
    {
        // params={"groupid"} in the query
        [Http("group.Get")]
        object GroupInfo(Req r)
        {
            var g = Store.FindGroup((string)r.Params["groupid"]);
            if (g == null) return Err("No such group");
            var data = GroupJson(g, r.User?.Jid);
            data["logo"] = FileUrl(r, g.Logo);
            return Ok(data);
        }

        // type=GROUP&id=<groupid>: the group's logo; otherwise id is a staff member: their photo. An absolute URL, or "" for none.
        [Http("Api.getLogo")]
        object GetLogo(Req r)
        {
            string logo = r["type"] == "GROUP" ? Store.FindGroup(r["id"])?.Logo : Store.FindUser(r["id"])?.Photo;
            return logo == null ? Err("No such " + r["type"]) : Ok(FileUrl(r, logo));
        }

        // the /getfile/ URL of a stored file id (or a logo path); an absolute URL as it is; "" for none
        static string FileUrl(Req r, string id)
        {
            return string.IsNullOrEmpty(id) || id.StartsWith("http") ? id ?? "" : r.BaseUrl + "/getfile/" + id.TrimStart('/');
        }

        // params={"groupid","lastid","pagesize"}: the group's files uploaded after number lastid, for its members
        [Http("group.getsharefile")]
        object GroupShareFiles(Req r)
        {
            var p = r.Params;
            string gid = (string)p["groupid"];
            if (r.User == null || !Store.GroupMembers(gid).Contains(r.User.Jid)) return Err("Not a member of the group");
            int last = (int?)p["lastid"] ?? 0, size = (int?)p["pagesize"] ?? 50;
            return Ok(new JArray(Store.SharedFiles(gid).Where(f => f.Key > last).Take(size).Select(f => new JObject
            {
                ["id"] = f.Key, ["fileid"] = f.Value.Id, ["filename"] = f.Value.Name, ["filesize"] = f.Value.Bytes.Length,
                ["addstaff"] = f.Value.Owner?.Jid ?? "", ["adddate"] = f.Value.Date.ToString("yyyy-MM-dd HH:mm:ss")
            })));
        }

        // params={"groupid","fileid"}: the uploader or the group's creator removes a shared file
        [Http("group.deletesharefile")]
        object GroupDeleteShareFile(Req r)
        {
            var p = r.Params;
            string gid = (string)p["groupid"], fileid = (string)p["fileid"];
            var f = Store.SharedFiles(gid).FirstOrDefault(x => x.Value.Id == fileid).Value;
            if (f == null) return Err("No such file");
            if (r.User == null || (f.Owner != r.User && Store.FindGroup(gid)?.Creator != r.User.Jid)) return Err("Not allowed");
            Store.RemoveShare(gid, fileid);
            return Ok();
        }
    }
}
