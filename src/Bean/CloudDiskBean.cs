/*
 * Builds a directory record from server data given as a JSON string, a JObject or a Hashtable. The
 * string form is parsed into a JObject and handed to the JObject constructor, and the other two
 * constructors copy each known key into a property. A key missing from the input leaves its
 * property at the default, which is null for strings and 0 for the size and child count.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Collections;
using dravaza.sdk.win.util;

namespace dravaza.sdk.win.Bean
{
    public class CloudDiskBean
    {
        public CloudDiskBean()
        {
        }

        /**
         * 为了适应安卓端，支持Json字符串转入
         */
        public CloudDiskBean(String dirJsonStr) : this((JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(dirJsonStr, typeof(JObject)))
        {
        }
        /**
         * 原构造函数，以Hashtable对象为参数
         */
        public CloudDiskBean(Hashtable dirObj)
        {
            // Keys are matched exactly and by case, so "childCount" must arrive in camel case
            // while every other key is lower case.
            if (dirObj.ContainsKey("id")) this.Id = Util.ObjectToString(dirObj["id"]); 
            if (dirObj.ContainsKey("name")) this.Name = Util.ObjectToString(dirObj["name"]);
            if (dirObj.ContainsKey("parentid")) this.ParentID = Util.ObjectToString(dirObj["parentid"]);
            if (dirObj.ContainsKey("owner")) this.Owner = Util.ObjectToString(dirObj["owner"]);
            if (dirObj.ContainsKey("ownername")) this.OwnerName = Util.ObjectToString(dirObj["ownername"]);
            if (dirObj.ContainsKey("dirtype")) this.Dirtype = Util.ObjectToString(dirObj["dirtype"]);
            if (dirObj.ContainsKey("fullpath")) this.FullPath = Util.ObjectToString(dirObj["fullpath"]);
            // The value is parsed from its text form, so "1024" gives 1024, while empty or
            // non-integer text makes Int64.Parse throw and construction fails.
            if (dirObj.ContainsKey("usedsize")) this.UsedSize = Int64.Parse(Util.ObjectToString(dirObj["usedsize"]));
            if (dirObj.ContainsKey("createdate")) this.CreateDate = Util.ObjectToString(dirObj["createdate"]);
            if (dirObj.ContainsKey("remark")) this.Remark = Util.ObjectToString(dirObj["remark"]);
            if (dirObj.ContainsKey("childCount")) this.ChildCount = Int32.Parse(Util.ObjectToString(dirObj["childCount"]));
        }

        /**
         *构造函数
         */
        public CloudDiskBean(JObject dirObj)
        {
            // The JObject indexer yields null for a missing property, so only absent keys are
            // skipped. The mapping is the same as in the Hashtable constructor.
            if (dirObj["id"] != null) this.Id = Util.ObjectToString(dirObj["id"]);
            if (dirObj["name"] != null) this.Name = Util.ObjectToString(dirObj["name"]);
            if (dirObj["parentid"] != null) this.ParentID = Util.ObjectToString(dirObj["parentid"]);
            if (dirObj["owner"] != null) this.Owner = Util.ObjectToString(dirObj["owner"]);
            if (dirObj["ownername"] != null) this.OwnerName = Util.ObjectToString(dirObj["ownername"]);
            if (dirObj["dirtype"] != null) this.Dirtype = Util.ObjectToString(dirObj["dirtype"]);
            if (dirObj["fullpath"] != null) this.FullPath = Util.ObjectToString(dirObj["fullpath"]);
            if (dirObj["usedsize"] != null) this.UsedSize = Int64.Parse(Util.ObjectToString(dirObj["usedsize"]));
            if (dirObj["createdate"] != null) this.CreateDate = Util.ObjectToString(dirObj["createdate"]);
            if (dirObj["remark"] != null) this.Remark = Util.ObjectToString(dirObj["remark"]);
            if (dirObj["childCount"] != null) this.ChildCount = Int32.Parse(Util.ObjectToString(dirObj["childCount"]));
        }

        
        public String Id { get; set; }
        public String Name { get; set; }
        public String ParentID { get; set; }
        public String Owner { get; set; }
        public String OwnerName { get; set; }
        public String Dirtype { get; set; }
        public String FullPath { get; set; }
        /// <summary>
        /// Filled from "usedsize" and left at 0 when that key is absent.
        /// </summary>
        public long UsedSize { get; set; }
        public String CreateDate { get; set; }
        public String Remark { get; set; }
        public int ChildCount { get; set; }
    }
}
