/*
 * Collects title/content/image entries and serializes them as a multi-item picture-text message.
 * AddItem checks and trims each entry into a Hashtable and appends it in call order, allowing at
 * most four entries. JsonStr needs at least two entries. It treats the first entry as the head
 * item and the rest as the items array. Every image path goes through FileMgr.ParsePicture, and
 * the method returns an error JSON at the first image that fails.
 */
using System.Collections.Generic;
using dravaza.sdk.win.util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Collections; 
using dravaza.sdk.win.net;
using ICSharpCode.SharpZipLib.Zip;

using dravaza.sdk.win.Push.Util;
using dravaza.sdk.win.Client;
using System;

namespace dravaza.sdk.win.Push
{
    /// <summary>
    /// 图文消息
    /// </summary>
    class PictureTextMessage
    { 
        /// <summary>
        /// Entries are kept in insertion order. Index 0 becomes the head item in JsonStr.
        /// </summary>
        private List<Hashtable> items = new List<Hashtable>();
        public PictureTextMessage()
        {
           
        }
        public void AddItem(string   title ,string   content,string   imageurl)
        {
            // The fifth call throws, which caps the list at four entries. This check runs before
            // the field checks, so even a valid fifth entry is rejected.
            if (items.Count == 4)
            {
                throw new Exception("图文项超过最大限制4");
            }
            // Null or whitespace-only fields throw. The stored values are trimmed.
            if (title == null || title.Trim().Equals(""))
            { throw new Exception("标题不能为空");  }
            if (content == null || content.Trim().Equals(""))
            { throw new Exception("正文不能为空");}
            if (imageurl == null || imageurl.Trim().Equals(""))
            { throw new Exception("图片地址不能为空"); }
            Hashtable item = new Hashtable();
            item.Add("title", title.Trim());
            item.Add("content", content.Trim());
            item.Add("image", imageurl.Trim()); 
            this.items.Add(item);
        }
        /// <summary>
        /// 逐项校验图片，
        /// 并构建成规定的JSON格式数据
        /// </summary>
        /// <returns></returns>
        public string JsonStr()
        { 
            // Zero or one entry throws an exception instead of returning an error JSON, unlike the
            // image failures below.
            if (this.items.Count <=1)
                  throw new Exception("图文项总数至少大于等于2"); 
            Hashtable headitem = items[0];
            FileMgr fileMgr = new FileMgr(headitem["image"].ToString());

            Hashtable picJSonobj = fileMgr.ParsePicture();
            if (!picJSonobj["returncode"].Equals(IMConst.RESULT_OK))
            {
                return ResultWrap.WrapError(picJSonobj["msg"].ToString());
            } 
            StringBuilder jsonData = new StringBuilder();
            jsonData.Append("{");
            jsonData.Append("\"headitem\":{\"title\":" + JsonConvert.ToString(headitem["title"]) + ",\"content\":" + JsonConvert.ToString(headitem["content"]) + ",\"image\":" + JsonConvert.ToString(picJSonobj["data"].ToString()) + "}"); 
            jsonData.Append(",\"items\":[");
            // The array is sized for every entry except the head. With three entries it holds two
            // item strings, and entry i goes into slot i-1.
            string[] strArray=new string [items.Count-1];
            for (int i = 1; i < items.Count; i++){ 
                Hashtable item = items[i];
                fileMgr = new FileMgr(item["image"].ToString());
                picJSonobj = fileMgr.ParsePicture();
                if (!picJSonobj["returncode"].Equals(IMConst.RESULT_OK))
                {
                    return ResultWrap.WrapError(picJSonobj["msg"].ToString());
                }
                strArray[i-1]="{\"title\":" + JsonConvert.ToString(item["title"]) + ",\"content\":" + JsonConvert.ToString(item["content"]) + ",\"image\":" + JsonConvert.ToString(picJSonobj["data"].ToString()) + "}";
            }
            // Joining the array gives a comma-separated list with no trailing comma, placed inside
            // the brackets opened above.
            jsonData.Append(string.Join(",", strArray));
            jsonData.Append("]}");
            return jsonData.ToString();
        }
      
    }
}
