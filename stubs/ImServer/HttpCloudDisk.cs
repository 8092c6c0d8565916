// Part of the stand-in for the company's IM server: the cloud disk's HTTP API and checkfilechunk.
using System.IO;
using System.Linq;
using ImServer.Data;
using Newtonsoft.Json.Linq;

namespace ImServer
{
    public partial class Server
    {
        [Http("CloudDisk.getDirList")]
        object CloudDirList(Req r)
        {
            if (r.User == null) return Err("not signed in");
            string type = (string)r.Params["dirtype"], parent = (string)r.Params["parentdirid"];
            lock (Store.Lock)
                return Ok(new JArray(Store.CloudDirs.Where(d => d.DirType == type && CanSee(d, r.User) && (parent == null || d.ParentId == parent)).Select(DirJson)));
        }

        [Http("CloudDisk.getDirFileList")]
        object CloudFileList(Req r)
        {
            var d = Store.FindCloudDir((string)r.Params["dir"]);
            if (d == null || !CanSee(d, r.User)) return Err("no such dir");
            return Ok(new JArray(Store.CloudFiles(d.Id).Select(f => new JObject
            {
                ["file_id"] = f.Id, ["file_name"] = f.Name, ["file_ext"] = Path.GetExtension(f.Name).TrimStart('.'), ["up_by_staff"] = f.Owner?.Account ?? "",
                ["ownername"] = f.Owner?.NickName ?? "", ["dir"] = f.To, ["filesize"] = f.Bytes.Length, ["up_date"] = f.Date.ToString("yyyy-MM-dd HH:mm:ss")
            })));
        }

        [Http("CloudDisk.getFileOpts")]
        object CloudFileOpts(Req r)
        {
            var f = SeenCloudFile(r, (string)r.Params["fileid"]);
            if (f == null) return Err("no such file");
            var who = string.IsNullOrEmpty((string)r.Params["staff"]) ? r.User : Store.FindUser((string)r.Params["staff"]);
            lock (Store.Lock) return Ok(new JArray(Store.CloudInfo(f.Id).Opts.Where(o => Store.FindUser((string)o["staff"]) == who)));
        }

        [Http("CloudDisk.setFileOpts")]
        object CloudSetFileOpts(Req r)
        {
            var f = SeenCloudFile(r, (string)r.Params["fileid"]);
            if (f == null) return Err("no such file");
            lock (Store.Lock) Store.CloudInfo(f.Id).Opts = ((JArray)r.Params["opts"] ?? new JArray()).Cast<JObject>().ToList();
            return Ok();
        }

        [Http("CloudDisk.getLastFileIdByHistroyId")]
        object CloudLastFileId(Req r)
        {
            var f = SeenCloudFile(r, (string)r.Params["fileid"]);
            if (f == null) return Err("no such file");
            string id = f.Id;
            while (Store.CloudInfo(id).Next != null) id = Store.CloudInfo(id).Next;
            return Ok(id);
        }

        [Http("CloudDisk.publishFile")]
        object CloudPublishFile(Req r)
        {
            var f = SeenCloudFile(r, (string)r.Params["fileid"]);
            if (f == null) return Err("no such file");
            Store.CloudInfo(f.Id).Publish = (string)r.Params["publishfileid"];
            return Ok(new JObject { ["fileid"] = f.Id, ["publishfileid"] = Store.CloudInfo(f.Id).Publish });
        }

        // /api/send/file with type clouddisk: a new file in dir `to`, or with `fileid` a new version of that file (in its dir)
        object CloudUpload(Req r, StoredFile f)
        {
            var old = SeenCloudFile(r, r["fileid"]);
            if (old != null)
            {
                f.Form["to"] = old.To;
                Store.CloudInfo(old.Id).Next = f.Id;
            }
            var d = Store.FindCloudDir(f.To);
            return d == null || !CanSee(d, r.User) ? Err("no such dir") : null;
        }

        // Api.checkfilechunk: how many chunks of the named file the server holds (the caller's last upload of it)
        [Http("Api.checkfilechunk")]
        object CheckFileChunk(Req r)
        {
            const int Chunk = 1 << 20;
            string name = r["filename"] ?? "";
            var f = Store.LastUpload(r.User, name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1));
            return f == null ? Err("no such file") : Ok((f.Bytes.Length + Chunk - 1) / Chunk);
        }

        StoredFile SeenCloudFile(Req r, string id)
        {
            var f = Store.FindCloudFile(id);
            var d = f == null ? null : Store.FindCloudDir(f.To);
            return d != null && CanSee(d, r.User) ? f : null;
        }

        static bool CanSee(CloudDir d, User u) { return u != null && (d.DirType != "private" || d.Owner == u.Account); }

        JObject DirJson(CloudDir d)
        {
            var files = Store.CloudFiles(d.Id);
            return new JObject
            {
                ["id"] = d.Id, ["name"] = d.Name, ["parentid"] = d.ParentId, ["owner"] = d.Owner ?? "",
                ["ownername"] = Store.FindUser(d.Owner)?.NickName ?? "", ["dirtype"] = d.DirType, ["fullpath"] = FullPath(d),
                ["usedsize"] = files.Sum(f => (long)f.Bytes.Length), ["createdate"] = d.CreateDate ?? "", ["remark"] = d.Remark ?? "",
                ["childCount"] = Store.CloudDirs.Count(c => c.ParentId == d.Id) + files.Count
            };
        }

        string FullPath(CloudDir d)
        {
            var parent = Store.FindCloudDir(d.ParentId);
            return (parent == null ? "" : FullPath(parent)) + "/" + d.Name;
        }
    }
}
