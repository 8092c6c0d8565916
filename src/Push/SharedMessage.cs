/*
 * Builds and posts a share message (title, summary, image, source and link) from one staff account
 * to a chosen audience. The constructors trim every argument and store at most one initial
 * recipient. The public Send variants set the recipient list and a receive type (staff, dept,
 * group, roster, tag or all), then delegate to the private Send. That method checks the recipients
 * and resolves the sender through Staff.GetInfo to a jid and a default display name. It then
 * checks field lengths, form-encodes everything, posts it to the share endpoint and returns the
 * server's JSON as a Hashtable.
 */
using System.Collections.Generic;
using dravaza.sdk.win.util;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Collections;
using dravaza.sdk.win.net;
using ICSharpCode.SharpZipLib.Zip;
using dravaza.sdk.win.Manager;

using dravaza.sdk.win.Push.Util;
using dravaza.sdk.win.Client;
using Newtonsoft.Json;
using System;

namespace dravaza.sdk.win.Push
{
    /// <summary>
    /// 分享消息
    /// </summary>
    public class SharedMessage
    {
        /// <summary>
        /// 初始化分享消息,用于定点发送
        /// </summary>
        /// <param name="from">来自用户</param>
        /// <param name="to">发送给</param>
        public SharedMessage(string from, string to) :this(from,to,"","","","","")
        {
            
        }
        /// <summary>
        /// Delegates with an empty sender name, which Send later replaces with the sender's
        /// nick_name.
        /// </summary>
        public SharedMessage(string from, string to,string title, string summary,string imageUrl,string source,string linkurl )
            :this(from,to,title,summary,imageUrl,source,linkurl,"")
        {
            
        }
        public SharedMessage(string from, string to, string title, string summary, string imageUrl, string source, string linkurl,string sendername)
        {
            // Every argument is trimmed, so passing null for any of them throws
            // NullReferenceException.
            vfrom = from.Trim();
            // An empty or whitespace-only recipient leaves the list empty, which the staff send
            // path later rejects.
            if (!string.IsNullOrEmpty(to.Trim())) 
                vto.Add(to.Trim());
            this.vtitle = title .Trim();
            this.vsummary = summary.Trim();
            this.vimage = imageUrl.Trim();
            this.vsource = source.Trim();
            this.vlink = linkurl.Trim();
            this.vsendername = sendername.Trim();
        }
        private string vfrom = "";
        /// <summary>
        /// Comma-joined into the to field. SendDept, SendGroup and SendTag replace it completely.
        /// </summary>
        private List<string> vto = new List<string>();
        private string vtitle = "";
        private string vsummary = "";
        private string vimage = "";
        private string vsource = "";
        private string vlink = "";
        private string vsendername = "";
        public string Title 
        {
            get { return vtitle; }
            set { vtitle = value; }
        }

        public string Summary
        {
            get { return vsummary; }
            set { vsummary = value; }
        }

        public string ImageUrl
        {
            get { return vimage; }
            set { vimage = value; }
        }

        public string Source
        {
            get { return vsource; }
            set { vsource = value; }
        }

        public string LinkUrl
        {
            get { return vlink; }
            set { vlink = value; }
        }
        public string Sendername
        {
            get { return vsendername; }
            set { vsendername = value; }
        }
        /// <summary>
        /// Sends to the staff ids held in the recipient list, with receive type staff.
        /// </summary>
        public Hashtable Send()
        { 
            return Send("staff");
        }
        /// <summary>
        /// Replaces any earlier recipients with the single department id, so a recipient given to
        /// the constructor is dropped.
        /// </summary>
        public Hashtable SendDept(string deptid)
        {
            vto = new List<string>();
            vto.Add(deptid);
            return Send("dept");
        }
        /// <summary>
        /// Same replacement as SendDept, but with a group id and receive type group.
        /// </summary>
        public Hashtable SendGroup(string groupid)
        {
            vto = new List<string>();
            vto.Add(groupid);
            return Send("group");
        }
        /// <summary>
        /// The roster and all types skip the empty-recipient checks in Send. The current recipient
        /// list is still sent as the to field.
        /// </summary>
        public Hashtable SendRoster()
        {
            return Send ("roster");
        }
        /// <summary>
        /// Same replacement as SendDept, with a tag id and receive type tag.
        /// </summary>
        public Hashtable SendTag(string tagid)
        {
            vto = new List<string>();
            vto.Add(tagid);
            return Send("tag");
        }
        public Hashtable SendAll()
        {
            return  Send("all");
        }
       
        private  Hashtable Send(string type)
        {
            // Only types other than all and roster require recipients.
            if (!type.Equals("all")&& !type.Equals("roster"))
            {
                if (vto == null) return ResultWrap.WrapErrorObject("消息接收者不能为空"); 
            }
            
            if (vfrom == null) return ResultWrap.WrapErrorObject("消息发送者不能为空"); 
            // Reaching PUSH_MAX_COUNT (5000) recipients is already rejected, so at most 4999 ids
            // go into one call.
            if (vto.Count >= User.PUSH_MAX_COUNT) return ResultWrap.WrapErrorObject("消息接收者超过单次推送帐号数限制" + User.PUSH_MAX_COUNT + ""); 
            // For example, recipients a and b give to = "a,b", and an empty list gives an empty
            // string.
            string to = string.Join(",",vto.ToArray());
            if (!type.Equals("all") && !type.Equals("roster") && string.IsNullOrEmpty(to)) 
                return ResultWrap.WrapErrorObject("消息接收者不能为空"); 

            //需要检查通知的发送者是否有效用户

            Staff staff = new Staff();
            // The sender is looked up before any field check runs, so this call happens even when
            // a later check will fail.
            Hashtable agenUser = staff.GetInfo(vfrom);
            string sfrom = "";
            try
            {
                // The key lookups and the casts below sit inside the try. A missing key or an
                // unexpected shape is therefore reported as an invalid sender instead of throwing.
                if (!agenUser["returncode"].Equals(IMConst.RESULT_OK))
                {
                    return ResultWrap.WrapErrorObject("消息发送者帐号无效");
                }
                JObject me = (JObject)agenUser["staff_full"];
                // A blank sender name is filled with the sender's nick_name. The property is
                // changed on the instance, so later sends reuse that name.
                if (Sendername.Equals(""))
                {
                    Sendername = me["nick_name"].ToString();
                }
                // The message goes out under the jid from the staff record, not under the id
                // passed to the constructor.
                sfrom = me["jid"].ToString();
            }
            catch { return ResultWrap.WrapErrorObject("消息发送者帐号无效"); }
          
            string url = App.Server + ServiceInterface.sendShareMsg;
           
            if (string.IsNullOrEmpty(Title))
            {
                return ResultWrap.WrapErrorObject("分享标题不能为空");
            }
            // Limits are counted in .NET string characters: title at most 30, summary at most 50,
            // link at most 400 and source at most 10. The image URL and sender name have no length
            // check.
            if (Title.Length > 30)
            {
                return ResultWrap.WrapErrorObject("分享标题不能超过30个字符");
            }
            if (string.IsNullOrEmpty(Summary))
            {
                return ResultWrap.WrapErrorObject("分享内容摘要不能为空");
            }
            if (Summary.Length > 50)
            {
                return ResultWrap.WrapErrorObject("分享内容摘要不能超过50个字符");
            }
            if (string.IsNullOrEmpty(LinkUrl))
            {
                return ResultWrap.WrapErrorObject("分享内容引用地址不能为空");
            }
            if (LinkUrl.Length>400)
                return ResultWrap.WrapErrorObject("分享内容引用地址太长,不能超过400个字符");
            // Source may be empty; only its length is checked.
            if (Source.Length > 10)
            {
                return ResultWrap.WrapErrorObject("来源应用名称不能超过10个字符");
            }


            StringBuilder strData = new StringBuilder("");
            // Each value is escaped with Uri.EscapeDataString, so commas in to, or characters such
            // as & and = in the text, cannot split the form fields. receivetype is appended
            // unescaped because it is always one of the fixed type names passed by the public
            // methods.
            strData.Append("from=" + Uri.EscapeDataString(sfrom));
            strData.Append("&");
            strData.Append("to=" + Uri.EscapeDataString(to)); 
            strData.Append("&");
            strData.Append("title=");
            strData.Append(Uri.EscapeDataString(Title));
            strData.Append("&");
            strData.Append("summary=");
            strData.Append(Uri.EscapeDataString(Summary));
            strData.Append("&");
            strData.Append("image=");
            strData.Append(Uri.EscapeDataString(ImageUrl));
            strData.Append("&");
            strData.Append("source=");
            strData.Append(Uri.EscapeDataString(Source));
            strData.Append("&");
            strData.Append("link=");
            strData.Append(Uri.EscapeDataString(LinkUrl));
            strData.Append("&");
            strData.Append("sendername=");
            strData.Append(Uri.EscapeDataString(Sendername));
            strData.Append("&");
            strData.Append("receivetype=");
            strData.Append(type);
            Web web = new Web();
            // The response body is parsed as JSON into a Hashtable and returned as is. Callers
            // read returncode from the server reply the same way as from the local error objects.
            string result = web.GetHttpResult(url, System.Text.Encoding.UTF8, true, strData.ToString());
            return (Hashtable)JsonConvert.DeserializeObject(result, typeof(Hashtable));
        }
       
    }
}
