// Part of the stand-in for the company's IM server: the cloud disk's dirs and files (seed.json "clouddirs", "cloudfiles").
using System.Collections.Generic;
using System.Linq;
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

    public class CloudFile
    {
        [JsonProperty("file_id")] public string Id;
        [JsonProperty("file_name")] public string Name;
        [JsonProperty("up_by_staff")] public string Owner;
        [JsonProperty("dir")] public string Dir;
        [JsonProperty("up_date")] public string Date;
        [JsonProperty("text")] public string Text;        // the content of a seeded file
        public string Next, Publish;                      // the newer version's id; the id it is published as
        public List<JObject> Opts = new List<JObject>();  // permissions: {"staff":..,...}
    }

    public partial class Store
    {
        [JsonProperty("clouddirs")] public List<CloudDir> CloudDirs = new List<CloudDir>();
        [JsonProperty("cloudfiles")] public List<CloudFile> CloudFiles = new List<CloudFile>();

        public CloudDir FindCloudDir(string id) { lock (Lock) return CloudDirs.FirstOrDefault(d => d.Id == id); }

        public CloudFile FindCloudFile(string id) { lock (Lock) return CloudFiles.FirstOrDefault(f => f.Id == id); }
    }
}
