// Part of the stand-in for the company's IM server: the cloud disk's HTTP API and its file downloads (http.md 4.6, 5).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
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
            lock (Store.Lock) return Ok(new JArray(LiveFiles(d.Id).Select(FileJson)));
        }

        [Http("CloudDisk.getFileOpts")]
        object CloudFileOpts(Req r)
        {
            var f = SeenFile(r, out var err);
            if (f == null) return err;
            var who = string.IsNullOrEmpty((string)r.Params["staff"]) ? r.User : Store.FindUser((string)r.Params["staff"]);
            lock (Store.Lock) return Ok(new JArray(f.Opts.Where(o => Store.FindUser((string)o["staff"]) == who)));
        }

        [Http("CloudDisk.setFileOpts")]
        object CloudSetFileOpts(Req r)
        {
            var f = SeenFile(r, out var err);
            if (f == null) return err;
            lock (Store.Lock) f.Opts = ((JArray)r.Params["opts"] ?? new JArray()).Cast<JObject>().ToList();
            return Ok();
        }

        [Http("CloudDisk.getLastFileIdByHistroyId")]
        object CloudLastFileId(Req r)
        {
            var f = SeenFile(r, out var err);
            if (f == null) return err;
            lock (Store.Lock) while (f.Next != null) f = Store.FindCloudFile(f.Next);
            return Ok(f.Id);
        }

        [Http("CloudDisk.publishFile")]
        object CloudPublishFile(Req r)
        {
            var f = SeenFile(r, out var err);
            if (f == null) return err;
            f.Publish = (string)r.Params["publishfileid"];
            return Ok(new JObject { ["fileid"] = f.Id, ["publishfileid"] = f.Publish });
        }

        // /upload/clouddisk/<owner>/<dir>/<fileid>
        [Http("/upload/clouddisk/")]
        object CloudDownload(Req r)
        {
            var p = r.Path.Split('/');
            var f = Store.FindCloudFile(p[p.Length - 1]);
            var d = f == null ? null : Store.FindCloudDir(f.Dir);
            if (d == null || d.Id != p[p.Length - 2] || !CanSee(d, r.User)) return Err("no such file");
            return CloudBytes(f);
        }

        CloudFile SeenFile(Req r, out object err)
        {
            var f = Store.FindCloudFile((string)r.Params["fileid"]);
            var d = f == null ? null : Store.FindCloudDir(f.Dir);
            err = d == null || !CanSee(d, r.User) ? Err("no such file") : null;
            return err == null ? f : null;
        }

        static bool CanSee(CloudDir d, User u) { return u != null && (d.DirType != "private" || d.Owner == u.Account); }

        IEnumerable<CloudFile> LiveFiles(string dir) { return Store.CloudFiles.Where(f => f.Dir == dir && f.Next == null); }

        byte[] CloudBytes(CloudFile f) { return Encoding.UTF8.GetBytes(f.Text ?? ""); }

        JObject DirJson(CloudDir d)
        {
            var files = LiveFiles(d.Id).ToList();
            return new JObject
            {
                ["id"] = d.Id, ["name"] = d.Name, ["parentid"] = d.ParentId, ["owner"] = d.Owner ?? "",
                ["ownername"] = Store.FindUser(d.Owner)?.NickName ?? "", ["dirtype"] = d.DirType, ["fullpath"] = FullPath(d),
                ["usedsize"] = files.Sum(f => (long)CloudBytes(f).Length), ["createdate"] = d.CreateDate ?? "", ["remark"] = d.Remark ?? "",
                ["childCount"] = Store.CloudDirs.Count(c => c.ParentId == d.Id) + files.Count
            };
        }

        string FullPath(CloudDir d)
        {
            var parent = Store.FindCloudDir(d.ParentId);
            return (parent == null ? "" : FullPath(parent)) + "/" + d.Name;
        }

        JObject FileJson(CloudFile f)
        {
            return new JObject
            {
                ["file_id"] = f.Id, ["file_name"] = f.Name, ["file_ext"] = Path.GetExtension(f.Name).TrimStart('.'), ["up_by_staff"] = f.Owner,
                ["ownername"] = Store.FindUser(f.Owner)?.NickName ?? "", ["dir"] = f.Dir, ["filesize"] = CloudBytes(f).Length, ["up_date"] = f.Date ?? ""
            };
        }
    }
}
