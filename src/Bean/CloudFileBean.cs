/*
 * Builds a file record from a JSON string, a JObject or a Hashtable. The string is parsed into a
 * JObject and passed on, and both table constructors copy server keys into differently named
 * properties.
 */
using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using dravaza.sdk.win.util;

namespace dravaza.sdk.win.Bean
{
    public class CloudFileBean
    {
        public CloudFileBean()
        {

        }

        /**
         * 为了适应Android支持Json字符串参数
         */
        public CloudFileBean(String fileJsonStr) : this((JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(fileJsonStr, typeof(JObject)))
        {
        }
        /**
         * 单个参数为Hashtable类型的构造函数
         */
        public CloudFileBean(Hashtable fileObj)
        {
            // file_id fills Id, file_name fills Name, file_ext fills Ext, up_by_staff fills Owner,
            // dir fills Dir and up_date fills CreateDate. ownername and filesize map to properties
            // of the same name. Absent keys leave their defaults.
            if (fileObj.ContainsKey("file_id")) this.Id = Util.ObjectToString(fileObj["file_id"]);
            if (fileObj.ContainsKey("file_name")) this.Name = Util.ObjectToString(fileObj["file_name"]);
            if (fileObj.ContainsKey("file_ext")) this.Ext = Util.ObjectToString(fileObj["file_ext"]);
            if (fileObj.ContainsKey("up_by_staff")) this.Owner = Util.ObjectToString(fileObj["up_by_staff"]);
            if (fileObj.ContainsKey("ownername")) this.OwnerName = Util.ObjectToString(fileObj["ownername"]);
            if (fileObj.ContainsKey("dir")) this.Dir = Util.ObjectToString(fileObj["dir"]);
            // filesize is parsed from its text with Int64.Parse, so "2048" gives 2048, while empty
            // or non-numeric text throws and construction fails.
            if (fileObj.ContainsKey("filesize")) this.FileSize = Int64.Parse(Util.ObjectToString(fileObj["filesize"]));
            if (fileObj.ContainsKey("up_date")) this.CreateDate = Util.ObjectToString(fileObj["up_date"]);
        }

        public CloudFileBean(JObject fileObj)
        {
            // Missing JObject properties index to null and are skipped. The key mapping matches
            // the Hashtable constructor.
            if (fileObj["file_id"] != null) this.Id = Util.ObjectToString(fileObj["file_id"]);
            if (fileObj["file_name"] != null) this.Name = Util.ObjectToString(fileObj["file_name"]);
            if (fileObj["file_ext"] != null) this.Ext = Util.ObjectToString(fileObj["file_ext"]);
            if (fileObj["up_by_staff"] != null) this.Owner = Util.ObjectToString(fileObj["up_by_staff"]);
            if (fileObj["ownername"] != null) this.OwnerName = Util.ObjectToString(fileObj["ownername"]);
            if (fileObj["dir"] != null) this.Dir = Util.ObjectToString(fileObj["dir"]);
            if (fileObj["filesize"] != null) this.FileSize = Int64.Parse(Util.ObjectToString(fileObj["filesize"]));
            if (fileObj["up_date"] != null) this.CreateDate = Util.ObjectToString(fileObj["up_date"]);
        }

        public String Id { get; set; }
        public String Name { get; set; }
        public String Dir { get; set; }
        public String Owner { get; set; }
        public String OwnerName { get; set; }
        public String Ext { get; set; }
        public long FileSize { get; set; }
        public String CreateDate { get; set; }
    }
}
