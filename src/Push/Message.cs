/*
 * Builds and sends two kinds of push messages: business messages carrying a code, an id, a data
 * object and an optional notice, and chat messages carrying text. A Message collects the sender,
 * the recipients and a receive type. Send dispatches on the message type, while the dept, group,
 * tag, roster and all variants overwrite the recipient list and receive type on the instance and
 * then delegate to sendBusiness or sendChat. Both check the fields, build a URL-encoded form body
 * and post it to App.Server plus the matching ServiceInterface path. They return the server's
 * reply text or a ResultWrap error string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;


using dravaza.sdk.win.net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using dravaza.sdk.win.Manager;
using dravaza.sdk.win.Push.Util;
using dravaza.sdk.win.Client;

namespace dravaza.sdk.win.Push
{
    /// <summary>
    /// 消息类型
    /// </summary>
    public class MessageType
    {

        /// <summary>
        /// 聊天消息
        /// </summary>
        public const String Chat = "Chat";

        /// <summary>
        /// 业务消息
        /// </summary>
        public const String Business = "Business";

        /// <summary>
        /// 群组消息
        /// </summary>
        public const String GroupChat = "GroupChat";
         
    }


    /// <summary>
    /// 消息类
    /// </summary>
    public class Message
    {

        /// <summary>
        /// Sender id, trimmed by each constructor. The roster and all variants also use it as the
        /// recipient.
        /// </summary>
        String vfrom = "";

        /// <summary>
        /// Recipient ids, joined with commas into the to field. The list constructor stores the
        /// caller's list itself, so later changes to that list change this message's recipients.
        /// The dept, group, tag, roster and all variants replace it with a new list.
        /// </summary>
        List<String> vto = new List<String>();

        /// <summary>
        /// Business is the default, so Send treats a message built with only a sender as a business
        /// message.
        /// </summary>
        String vtype = MessageType.Business;

        /// <summary>
        /// 消息文本内容
        /// </summary>
        String vtext = "";

        String b_code = "";


        String b_id = "";


        /// <summary>
        /// sendChat overwrites this with the sender's nick_name from the staff card. sendBusiness
        /// uses it as the first fallback for the notice nickname.
        /// </summary>
        String nick_name = "";

        /// <summary>
        /// Added to the business form only when it is non-empty.
        /// </summary>
        String targetdevice = "";
        object data = null;
        MessageNotice msgNotice = null;

        /// <summary>
        /// Receive type sent with every message. "staff" is the default and is the only value for
        /// which sendBusiness demands a non-empty recipient list. The variants leave their own
        /// value set afterwards, so a later Send uses it too.
        /// </summary>
        String receivetype = "staff";
        /// <summary>
        /// 消息构造函数
        /// </summary>
        /// <param name="from">消息发送者</param>
        public Message(String from)
        {
            this.vfrom = from.Trim();
        }
        /// <summary>
        /// 消息构造函数
        /// </summary>
        /// <param name="from">消息发送者</param>        
        /// <param name="to">消息接收者</param>
        public Message(String from, String to)
        {
            this.vfrom = from.Trim();
            // A blank or whitespace-only recipient is dropped, which leaves an empty list. A null
            // to throws from Trim.
            if (!String.IsNullOrEmpty(to.Trim()))
                this.vto.Add(to.Trim());
        }
        /// <summary>
        /// 消息构造函数 
        /// </summary>
        /// <param name="from">消息发送者</param>        
        /// <param name="to">消息接收者</param>        
        /// <param name="type">消息类型</param>
        public Message(String from, String to, String type)
        {
            this.vfrom = from.Trim();
            if (!String.IsNullOrEmpty(to.Trim()))
                this.vto.Add(to.Trim());
            this.vtype = type.Trim();
        }
        /// <summary>
        ///  消息构造函数 
        /// </summary>
        /// <param name="from">消息发送者</param>        
        /// <param name="to">消息接收者列表</param>  
        /// <param name="type">消息类型</param>
        public Message(String from, List<String> to, String type)
        {
            this.vfrom = from.Trim();
            this.vto = to;
            this.vtype = type.Trim();
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <returns>返回消息处理结果</returns>
        public String Send()
        {
            // Only Business and Chat are dispatched, both without the online-only flag. GroupChat
            // and any other value yield the invalid-type error.
            if (vtype == MessageType.Business)
            { return sendBusiness(false); }
            else if (vtype == MessageType.Chat) { return sendChat(false); }


            return ResultWrap.WrapError("无效的消息类型");
        }







        /// <summary>
        /// 返回文本消息的内容
        /// </summary>
        public override string ToString()
        {
            // For a business message this builds a one-line JSON object with code, data,
            // noticeinfo and id, and a null BusinessData becomes "". Notice.Attrs() throws when
            // the notice text or nickname is empty, so ToString can throw for an incomplete
            // notice.
            if (vtype == MessageType.Business)
            {
                Hashtable htText = new Hashtable();
                htText.Add("code", this.BusinessCode);
                htText.Add("data", this.BusinessData == null ? "" : this.BusinessData);
                if (this.Notice != null)
                {
                    htText.Add("noticeinfo", this.Notice.Attrs());
                }
                htText.Add("id", this.BusinessId);
                // Removing the \n and \r characters flattens the indented JSON but keeps the
                // indent spaces. For example, {"code":"a"} printed over three lines becomes {
                // "code": "a"}.
                return JObject.FromObject(htText).ToString().Replace("\n", "").Replace("\r", "").Trim();
            }
            else if (vtype == MessageType.Chat) { return this.Text; }


            return "";
        }

      

        /// <summary>
        /// Gives "" for null and one-line JSON otherwise. JObject.FromObject throws when the value
        /// does not serialize to a JSON object, so business data must be a dictionary or class
        /// instance, not a plain string, number or array.
        /// </summary>
        string objectToString(object o)
        {
            if (o == null) return "";
            return JObject.FromObject(o).ToString().Replace("\n", "").Replace("\r", "").Trim();
        }





        /// <summary>
        /// 设置或获取消息文本内容
        /// </summary>
        public String Text
        {
            get { return vtext; }
            // Like the other string setters on this class apart from TargetDevice, it trims the
            // value and throws on null.
            set { vtext = value.Trim(); }
        }

        /// <summary>
        /// 设置或获取昵称
        /// </summary>
        public String NickName
        {
            get { return nick_name; }
            set { nick_name = value.Trim(); }
        }

        /// <summary>
        /// 设置或获取消息接收类型
        /// </summary>
        public String Receivetype
        {
            get { return receivetype; }
            set { receivetype = value.Trim(); }
        }
        /// <summary>
        /// 业务代码
        /// </summary>
        public String BusinessCode
        {
            get { return b_code; }
            set { b_code = value.Trim(); }
        }

        /// <summary>
        /// 业务编号
        /// </summary>
        public String BusinessId
        {
            get { return b_id; }
            set { b_id = value.Trim(); }
        }
        /// <summary>
        /// 设置或获取业务数据
        /// </summary>
        public object BusinessData
        {
            get { return data; }
            // Stored as given. It is serialized only when the message is sent, so changes made to
            // the object before sending are included.
            set { data = value; }
        }

        /// <summary>
        /// 设置或获取消息提示
        /// </summary>
        public MessageNotice Notice
        {
            get { return msgNotice; }
            set { msgNotice = value; }
        }

        /// <summary>
        /// 设置或获取推送目标设备
        /// </summary>
        public String TargetDevice
        {
            
            get { return targetdevice; }
            set { targetdevice = value; }
        }

        /// <summary>
        /// 发送业务消息
        /// </summary>
        /// <returns>发送处理结果</returns>
        public String sendBusiness()
        {
            return sendBusiness(false);
        }

        /// <summary>
        /// 发送业务消息
        /// </summary>
        /// <param name="onlinedevice">是否向在线设备推送</param>
        /// <returns>返回消息处理结果</returns>
        public String sendBusiness(bool onlinedevice)
        {


            // The checks run in the order recipients, count, code, data, then notice. The first
            // failure returns its error string before any request is made.
            if (vto == null)
            {
                return ResultWrap.WrapError("消息接收者不能为空");

            }


            // The count must be strictly below User.PUSH_MAX_COUNT, so a list exactly as long as
            // the limit is rejected.
            if (!(vto.Count < User.PUSH_MAX_COUNT))
            {
                return ResultWrap.WrapError("消息接收者超过单次推送帐号数限制" + User.PUSH_MAX_COUNT);
            }

            String to = String.Join(",", vto.ToArray());
            // Only the staff receive type needs a non-empty to. The other receive types pass even
            // with no ids.
            if (String.IsNullOrEmpty(to) && receivetype.Equals("staff"))
            {
                return ResultWrap.WrapError("消息接收者不能为空");

            }
            String url = App.Server + ServiceInterface.sendBusiness;

            if (String.IsNullOrEmpty(this.BusinessCode))
            {
                return ResultWrap.WrapError("业务代码不能为空");

            }

            if (this.BusinessData == null)
            {
                return ResultWrap.WrapError("业务数据不能为空");

            }

            if (msgNotice != null)
            {
                // The notice text must be non-null here, since Trim is called on it.
                if (string.IsNullOrEmpty(this.msgNotice.Text.Trim()))
                {
                    return ResultWrap.WrapError("消息提示内容不能为空");
                }
                // The nickname is resolved in this order: the notice's own value, then the message
                // NickName, then appname from App.AppInfo, which may query the server on first
                // use. If all three are empty, an error is returned. The fallbacks write into the
                // caller's notice object.
                if (string.IsNullOrEmpty(this.msgNotice.Nickname))
                {
                    this.msgNotice.Nickname = this.NickName;
                }
                if (string.IsNullOrEmpty(this.msgNotice.Nickname))
                {
                    System.Collections.Hashtable info = App.AppInfo;
                    if (info != null && info.ContainsKey("appname") && info["appname"]!= null )
                    {
                        this.msgNotice.Nickname = info["appname"].ToString();
                    }
                }
                if (string.IsNullOrEmpty(this.msgNotice.Nickname))
                {
                    return ResultWrap.WrapError("消息发送者姓名不能为空");
                }
                // The icon falls back to the app logo. An icon that is still empty is not an error
                // and is sent as "".
                if (string.IsNullOrEmpty(this.msgNotice.Icon))
                {
                    System.Collections.Hashtable info = App.AppInfo;
                    if (info != null && info.ContainsKey("logo") && info["logo"] != null)
                    {
                        this.msgNotice.Icon = info["logo"].ToString();
                    }
                }

            }

            StringBuilder post = new StringBuilder();
            // Only from, to, data and noticeinfo are escaped. receivetype, code, bid and
            // targetdevice are appended as they are, so they are expected to hold no & or =
            // characters.
            post.Append("from=" + Uri.EscapeDataString(vfrom));
            post.Append("&to=" + Uri.EscapeDataString(to));
            post.Append("&receivetype=" + this.Receivetype);


            post.Append("&code=" + this.BusinessCode);

            post.Append("&bid=" + this.BusinessId);
            post.Append("&data=" + Uri.EscapeDataString(objectToString(this.BusinessData)));
            // Attrs is called again here, so sendtime is stamped at the moment of sending.
            if (this.Notice != null) post.Append("&noticeinfo=" + Uri.EscapeDataString(objectToString(Notice.Attrs())));
            if (!String.IsNullOrEmpty(targetdevice))
            {
                post.Append("&targetdevice=" + this.targetdevice);
            }
            if (onlinedevice)
            {
                // onlyonline=1 is added only when requested; otherwise the field is absent.
                post.Append("&onlyonline=1");
            }


            // Returns the server's reply text unchanged. There is no token reset and retry here,
            // unlike in FileMgr.
            return new Web().GetHttpResult(url, Encoding.UTF8, true, post.ToString());
        }
        /// <summary>
        /// 发送业务消息
        /// </summary>
        /// <param name="deptid">消息接收部门完整编码</param>
        /// <returns>返回消息处理结果</returns>
        /// <param name="onlinedevice">是否向在线设备推送</param>
        public String sendDeptBusiness(String deptid,bool onlinedevice)
        {
            // Only null is rejected. An empty id still gets through, because the dept receive type
            // skips the empty-recipient check in sendBusiness.
            if (deptid == null)
            {
                return ResultWrap.WrapError("消息接收部门不能为空");
            }

            vto = new List<string>();
            vto.Add(deptid);
            this.receivetype = "dept";
            return this.sendBusiness(onlinedevice);
        }

        /// <summary>
        /// 发送业务消息
        /// </summary>
        /// <param name="groupid">消息接收群组编号</param>
        /// <returns>返回消息处理结果</returns>
        /// <param name="onlinedevice">是否向在线设备推送</param>
        public String sendGroupBusiness(String groupid, bool onlinedevice)
        {
            if (groupid == null)
            {
                return ResultWrap.WrapError("消息接收群组不能为空");
            }

            vto = new List<string>();
            vto.Add(groupid);
            this.receivetype = "group";
            return this.sendBusiness(onlinedevice);
        }

        /// <summary>
        /// 发送业务消息
        /// </summary>
        /// <param name="tagid">消息接收用户标签编号</param>
        /// <returns>返回消息处理结果</returns>
        /// <param name="onlinedevice">是否向在线设备推送</param>
        public String sendTagBusiness(String tagid, bool onlinedevice)
        {
            if (tagid == null)
            {
                return ResultWrap.WrapError("用户标签不能为空");
            }

            vto = new List<string>();
            vto.Add(tagid);
            this.receivetype = "tag";
            return this.sendBusiness(onlinedevice);
        }


        /// <summary>
        /// 发送业务消息
        /// </summary>
        /// <returns>返回消息处理结果</returns>
        /// <param name="onlinedevice">是否向在线设备推送</param>
        public String sendRosterBusiness( bool onlinedevice)
        {

            // The sender id fills the to field, and roster is sent as the receive type alongside
            // it.
            vto = new List<string>();
            vto.Add(vfrom);
            this.receivetype = "roster";
            return this.sendBusiness(onlinedevice);
        }


        /// <summary>
        /// 发送业务消息
        /// </summary>
        /// <returns>返回消息处理结果</returns>
        /// <param name="onlinedevice">是否向在线设备推送</param>
        public String sendAllBusiness(bool onlinedevice)
        {

            vto = new List<string>();
            vto.Add(vfrom);
            this.receivetype = "all";
            return this.sendBusiness(onlinedevice);
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <returns>返回消息处理结果</returns>
        public String sendChat()
        {
            return sendChat(false);
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="onlinedevice">是否向在线设备推送</param>
        /// <returns>返回消息处理结果</returns>
        public String sendChat(bool onlinedevice)
        {

            // The checks run in the order recipients, sender, count, non-empty to for every
            // receive type, sender lookup, then text. Because the text check comes after the
            // lookup, an empty message still costs one staff request.
            if (vto == null)
            {
                return ResultWrap.WrapError("消息接收者不能为空");

            }

            if (vfrom == null)
            {
                return ResultWrap.WrapError("消息发送者不能为空");

            }


            if (!(vto.Count < User.PUSH_MAX_COUNT))
            {
                return ResultWrap.WrapError("消息接收者超过单次推送帐号数限制" + User.PUSH_MAX_COUNT);
            }

            String to = String.Join(",", vto.ToArray());
            if (String.IsNullOrEmpty(to))
            {
                return ResultWrap.WrapError("消息接收者不能为空");

            }

            Staff staff = new Staff();
            // Any failure inside the try is reported as an invalid sender account. This covers a
            // missing returncode, a missing staff_full, a staff_full that is not a JObject, and a
            // missing nick_name or jid.
            Hashtable htFrom = staff.GetInfo(vfrom);
            string fromJid = "";
            //获取员工信息
            try
            {
                if (!htFrom["returncode"].Equals(IMConst.RESULT_OK))
                {
                    return ResultWrap.WrapError("消息发送者帐号无效");
                }
                JObject full = htFrom["staff_full"] as JObject;
                // Replaces any NickName the caller set with the name from the staff card.
                this.NickName = full["nick_name"].ToString();
                fromJid = full["jid"].ToString();

            }
            catch
            {
                return ResultWrap.WrapError("消息发送者帐号无效");
            }


            String url = App.Server + ServiceInterface.sendChat;
            if (String.IsNullOrEmpty(Text))
            {
                return ResultWrap.WrapError("消息内容不能为空");

            }

            StringBuilder post = new StringBuilder();
            post.Append("from=" + Uri.EscapeDataString(vfrom));
            post.Append("&to=" + Uri.EscapeDataString(to));
            post.Append("&receivetype=" + receivetype);

            // Text is already trimmed by its setter.
            post.Append("&message=" + Uri.EscapeDataString(Text));
            if (onlinedevice)
            {
                post.Append("&onlyonline=1");
            }

            return new Web().GetHttpResult(url, Encoding.UTF8, true, post.ToString());

        }
        /// <summary>
        /// 发送聊天消息到部门 
        /// </summary>
        /// <param name="deptid">消息接收部门完整编码</param>
        /// <returns>返回消息处理结果</returns>
        /// <param name="onlinedevice">是否向在线设备推送</param>
        public String sendDeptChat(String deptid, bool onlinedevice)
        {
            // Unlike the business variant, an empty id fails here, because sendChat requires a
            // non-empty to for every receive type.
            if (deptid == null)
            {
                return ResultWrap.WrapError("消息接收部门不能为空");
            }

            vto = new List<string>();
            vto.Add(deptid);
            this.receivetype = "dept";
            return this.sendChat(onlinedevice);
        }

        /// <summary>
        /// 发送聊天消息群组
        /// </summary>
        /// <param name="groupid">消息接收群组编号</param>
        /// <returns>返回消息处理结果</returns>
        /// <param name="onlinedevice">是否向在线设备推送</param>
        public String sendGrouptChat(String groupid, bool onlinedevice)
        {
            if (groupid == null)
            {
                return ResultWrap.WrapError("消息接收群组编号不能为空");
            }

            vto = new List<string>();
            vto.Add(groupid);
            this.receivetype = "group";
            return this.sendChat(onlinedevice);
        }

        /// <summary>
        /// 发送聊天消息标签
        /// </summary>
        /// <param name="tagid">消息接收用户标签编号</param>
        /// <returns>返回消息处理结果</returns>
        /// <param name="onlinedevice">是否向在线设备推送</param>
        public String sendTagChat(String tagid,bool onlinedevice)
        {
            if (tagid == null)
            {
                return ResultWrap.WrapError("用户标签编号不能为空");
            }

            vto = new List<string>();
            vto.Add(tagid);
            this.receivetype = "tag";
            return this.sendChat(onlinedevice);
        }
        /// <summary>
        /// 发送聊天消息通讯录
        /// </summary>
        /// <param name="onlinedevice">是否向在线设备推送</param>
        /// <returns>返回消息处理结果</returns>
        public String sendRosterChat( bool onlinedevice)
        {

            vto = new List<string>();
            vto.Add(vfrom);
            this.receivetype = "roster";
            return this.sendChat(onlinedevice);
        }

        /// <summary>
        /// 发送聊天消息给企业组织，所有在线用户可接收到信息
        /// </summary>
        /// <param name="onlinedevice">是否向在线设备推送</param>
        /// <returns>返回消息处理结果</returns>
        public String sendAllChat( bool onlinedevice)
        {

            // The sender id fills the to field, with all as the receive type.
            vto = new List<string>();
            vto.Add(vfrom);
            this.receivetype = "all";
            return this.sendChat(onlinedevice);
        }


    }


    /// <summary>
    /// 消息提示
    /// </summary>
    public class MessageNotice
    {


        /// <summary>
        /// Returns this notice in JSON string form
        /// </summary>

        public override String ToString()
        {
            // Returns indented JSON of Attrs, so it throws under the same conditions as Attrs.
            Hashtable htNotice = Attrs();
            return JObject.FromObject(htNotice).ToString();
        }

        String noticetext = "";
        String nickname = "";
        String icon = "";
        Object extend = null;
        /// <summary>
        /// Null until InModule sets it. Each InModule call replaces it rather than merging into it.
        /// </summary>
        Hashtable link = null;


        /// <summary>
        /// 消息提示
        /// </summary>
        /// <param name="text">提示内容</param>
        public MessageNotice(String text)
        {
            // The text is kept untrimmed here, unlike with the Text setter.
            this.noticetext = text;
        }

        /// <summary>
        /// 在应用模块内打开
        /// </summary>
        public void InModule(String androidModule, String iosModule)
        {
            // When both values are empty, any earlier link is left untouched. Otherwise the link
            // is replaced with Android and Ios entries, one of which may be empty or null.
            if (String.IsNullOrEmpty(androidModule) && String.IsNullOrEmpty(iosModule))
                return;
            link = new Hashtable();
            link.Add("Android", androidModule);
            link.Add("Ios", iosModule);

        }

        /// <summary>
        /// Replaces any platform link with an H5-only link. An empty URL leaves the link unchanged.
        /// </summary>
        public void InModule(String h5Url)
        {
            if (String.IsNullOrEmpty(h5Url))
                return;
                        
            link = new Hashtable();
            link.Add("H5", h5Url);
           

        }

        /// <summary>
        /// Throws System.Exception when the text or nickname is empty; sendBusiness checks both
        /// first. summary, nickname, msgicon and sendtime are always present, and icon may be "".
        /// extend and link are added only when set.
        /// </summary>
        public Hashtable Attrs()
        {
            if (String.IsNullOrEmpty(this.noticetext))
                throw new System.Exception("消息提示内容不能为空");
            if (String.IsNullOrEmpty(this.nickname))
                throw new System.Exception("消息发送者姓名不能为空");
            // Uses the local clock and the current culture's short date and time formats, so the
            // text differs between machines.
            String sendtime = System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToShortTimeString();
            Hashtable htNotice = new Hashtable();
            htNotice.Add("sendtime", sendtime);
            htNotice.Add("summary", this.noticetext);
            htNotice.Add("nickname", this.nickname);
            htNotice.Add("msgicon", this.icon);
            if (this.extend != null)
                htNotice.Add("extend", this.extend);
            if (link != null)
            {
                htNotice.Add("link", link);

            }
            return htNotice;

        }


        /// <summary>
        /// 设置或获取消息提示内容
        /// </summary>
        public String Text
        {

            get { return noticetext; }
            set { noticetext = value.Trim(); }
        }

        /// <summary>
        /// 设置或获取消息提示的发送者昵称
        /// </summary>
        public String Nickname
        {
            get { return nickname; }
            set { nickname = value.Trim(); }
        }

        /// <summary>
        /// 设置或获取消息提示的发送图标地址，图标地址建议图片大小100X100。
        /// </summary>
        public String Icon
        {
            get { return icon; }
            // Stored untrimmed, unlike Text and Nickname.
            set { icon = value; }
        }

        /// <summary>
        /// 设置或获取消息提示业务数据
        /// </summary>
        public object Extend
        {
            get { return extend; }
            set { extend = value; }
        }
    }
}
