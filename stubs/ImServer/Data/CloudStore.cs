// Part of the stand-in for the company's IM server: the cloud disk's dirs (seed.json "clouddirs") and files (uploads of type clouddisk).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImServer.Data
{
    public class CloudDir
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("name")] public string Name;
        [JsonProperty("parentid")] public string ParentId;
        [JsonProperty("owner")] public string Owner;      // login_account (private dirs)
        [JsonProperty("dirtype")] public string DirType;  // private | public | group
        [JsonProperty("createdate")] public string CreateDate;
        [JsonProperty("remark")] public string Remark;
    }

    // a seeded cloud file (seed.json "cloudfiles"): stored as an upload of type clouddisk to its dir
    public class SeedCloudFile
    {
        [JsonProperty("file_id")] public string Id;
        [JsonProperty("file_name")] public string Name;
        [JsonProperty("up_by_staff")] public string Owner;
        [JsonProperty("dir")] public string Dir;
        [JsonProperty("up_date")] public DateTime Date;
        [JsonProperty("text")] public string Text;
    }

    // what the cloud disk keeps on a file besides the upload
    public class CloudFileInfo
    {
        public string Next, Publish;                      // the newer version's id; the id it is published as
        public List<JObject> Opts = new List<JObject>();  // permissions, each {"staff":..,...}
    }

    public partial class Store
    {
        [JsonProperty("clouddirs")] public List<CloudDir> CloudDirs = new List<CloudDir>();
        [JsonProperty("cloudfiles")] List<SeedCloudFile> seedCloudFiles = new List<SeedCloudFile>();
        readonly Dictionary<string, CloudFileInfo> cloudInfo = new Dictionary<string, CloudFileInfo>();

        [OnDeserialized]
        void StoreSeedCloudFiles(StreamingContext c)
        {
            foreach (var s in seedCloudFiles)
                AddFile(new StoredFile { Id = s.Id, Name = s.Name, Bytes = Encoding.UTF8.GetBytes(s.Text), Owner = FindUser(s.Owner), Date = s.Date,
                    Form = new Dictionary<string, string> { ["type"] = "clouddisk", ["to"] = s.Dir } });
        }

        public CloudDir FindCloudDir(string id) { lock (Lock) return CloudDirs.FirstOrDefault(d => d.Id == id); }

        public StoredFile FindCloudFile(string id) { var f = FindFile(id); return f?.Type == "clouddisk" ? f : null; }

        public CloudFileInfo CloudInfo(string id)
        {
            lock (Lock)
            {
                if (!cloudInfo.TryGetValue(id, out var i)) cloudInfo[id] = i = new CloudFileInfo();
                return i;
            }
        }

        public StoredFile LastUpload(User u, string name)
        {
            lock (Lock) return files.Values.Where(f => f.Owner == u && f.Name == name).OrderBy(f => f.Date).LastOrDefault();
        }

        // the newest versions of the files in a dir
        public List<StoredFile> CloudFiles(string dir) { return Files("clouddisk", dir).Where(f => CloudInfo(f.Id).Next == null).ToList(); }
    }
}
