/*
 * Converts XMPP stanzas and raw arguments into one flat Hashtable message record that can be
 * serialized to JSON, and builds the Hashtable result envelopes returned to callers. Every
 * MessageBean constructor funnels into setBean, which fills the fixed keys id, from, to, nickname,
 * sendtime, type, content and html. For business stanzas, GetBusinessAttribute runs first and may
 * already have placed a parsed "content" entry. GetContent, GetBusinessType and GetJson read that
 * table back out, and ReturnResult builds separate returncode/data/msg tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using agsXMPP.protocol.client;
using dravaza.sdk.win.util;
using Newtonsoft.Json;
using agsXMPP.protocol.iq.roster;
using agsXMPP.protocol.Base;
using dravaza.sdk.win.Client;


namespace dravaza.sdk.win.Bean
{
    public class MessageBean
    {

        /// <summary>
        /// Backing store for all message fields. setBean fills it with Hashtable.Add, which throws
        /// on a duplicate key, so setBean can run only once per instance.
        /// </summary>
        private Hashtable bean = new Hashtable();

        #region 初始化
        /// <summary>
        /// The branches are tested in order: chat type first, then any GroupChat element, then the
        /// sync tag on the first child, and anything else is treated as a business message.
        /// </summary>
        public MessageBean(agsXMPP.protocol.client.Message msg)
        {
            if (msg.Type == MessageType.chat)
            {
                setBean(msg.Id, msg.From.Bare, msg.To.Bare, "", Util.GetSendtime(msg), IMConst.IM_MESSAGE_TYPE.chat.ToString(), msg.Body.ToString());
            }
            else if (msg.GroupChat != null)
            {
                // For group messages "to" holds the group id rather than a JID, and nickname
                // carries the group name attribute.
                setBean(msg.Id, msg.From.Bare, msg.GroupChat.GroupId, msg.GroupChat.GetAttribute("groupname"), msg.GroupChat.GetAttribute("sendtime"), IMConst.IM_MESSAGE_TYPE.groupchat.ToString(), msg.GroupChat.Text);
            }
            else if (msg.FirstChild.TagName.Equals("message_send_sync"))//消息发送的同步指令
            {
                // Each item element becomes one Hashtable whose "text" attribute is stored under
                // the key "message". For example, two items produce a JSON array of two objects in
                // the content string.
                agsXMPP.Xml.Dom.ElementList ems = msg.FirstChild.SelectElements("item");
                List<Hashtable> items = new List<Hashtable>();
                foreach (agsXMPP.Xml.Dom.Element e in ems)
                {
                    Hashtable h = new Hashtable();
                    h.Add("to", e.GetAttribute("to"));
                    h.Add("type", e.GetAttribute("type"));
                    h.Add("id", e.GetAttribute("id"));
                    h.Add("sendtime", e.GetAttribute("sendtime"));
                    h.Add("message", e.GetAttribute("text"));
                    h.Add("name", e.GetAttribute("name"));
                    items.Add(h);
                }
                string info = JsonConvert.SerializeObject(items);
                // The sendtime is passed empty, so setBean substitutes the current local time.
                setBean(msg.Id, msg.From.Bare, msg.To.Bare, "", "", IMConst.IM_MESSAGE_TYPE.sync_message.ToString(), info);
            }
            else
            {
                // This must run before setBean. If the first child's inner text is a JSON object
                // with a "code" field, it stores a Hashtable under "content", and setBean then
                // keeps it instead of adding "".
                GetBusinessAttribute(msg.FirstChild);
                setBean(msg.Id, msg.From.Bare, msg.To.Bare, "", "", IMConst.IM_MESSAGE_TYPE.business_message.ToString(), "");
            }
        }

        public MessageBean(Presence msg)
        {
            // A presence stanza is always recorded as a business message. Its content is the
            // parsed JSON Hashtable when available, otherwise "".
            GetBusinessAttribute(msg.FirstChild);
            setBean(msg.Id, msg.From.Bare, msg.To.Bare, "", Util.GetSendtime(msg), IMConst.IM_MESSAGE_TYPE.business_message.ToString(), "");
        }
        /// <summary>
        /// 默认是字符格式的
        /// </summary>
        public MessageBean(string id, string from, string to, string nickname, string sendtime, IMConst.IM_MESSAGE_TYPE type, string content)
        {
            // An empty sendtime is replaced with DateTime.Now as text before setBean, which
            // repeats the same fallback for null or "".
            setBean(id, from, to, nickname, "".Equals(Util.ObjectToString(sendtime)) ? System.DateTime.Now.ToString() : sendtime, type.ToString(), content);
        }

        public MessageBean(string id, string from, string to, string nickname, string sendtime, IMConst.IM_MESSAGE_TYPE type, Hashtable content)
        {
            setBean(id, from, to, nickname, "".Equals(Util.ObjectToString(sendtime)) ? System.DateTime.Now.ToString() : sendtime, type.ToString(), content);
        }

        /// <summary>
        /// Writes each standard key exactly once. type arrives already as the enum name string.
        /// </summary>
        private void setBean(string id, string from, string to, string nickname, string sendtime, string type, object content)
        {
            this.bean.Add("id", id);
            this.bean.Add("from", from);
            this.bean.Add("to", to);
            this.bean.Add("nickname", nickname);
            this.bean.Add("sendtime", ((sendtime != null) && !sendtime.Equals("")) ? sendtime : System.DateTime.Now.ToString());
            this.bean.Add("type", type.ToString());
            // Skips content when GetBusinessAttribute has already set it, which avoids a
            // duplicate-key exception from Add.
            if (!this.bean.ContainsKey("content"))
                this.bean.Add("content", content);
            // html always starts empty and is only changed through Html().
            this.bean.Add("html", "");
        }

        public void Html(string html)
        {
            this.bean["html"] = html;
        }

        public Hashtable GetBean()
        {
            return bean;
        }

        #endregion

        /// <summary>
        /// Parsing failures are swallowed, and JSON without a "code" field is ignored. In both
        /// cases "content" stays absent, so setBean later stores "".
        /// </summary>
        private void GetBusinessAttribute(agsXMPP.Xml.Dom.Element e)
        {
            string xml = e.InnerXml;
            try
            {
                Newtonsoft.Json.Linq.JObject jo = Newtonsoft.Json.Linq.JObject.Parse(xml);
                if (jo != null && jo["code"] != null)
                {
                    // Serializing the JObject and deserializing it back produces a Hashtable,
                    // which GetBusinessType and GetContent test for.
                    this.bean["content"] = JsonConvert.DeserializeObject(Newtonsoft.Json.JsonConvert.SerializeObject(jo), typeof(Hashtable));
                    return;
                }
            }
            catch (System.Exception)
            {
            }
        }

        public string Id
        {
            get
            {
                return this.bean["id"].ToString();
            }
            set
            {
                this.bean["id"] = value;
            }
        }

        public string From
        {
            get
            {
                return this.bean["from"].ToString();
            }
        }

        public string To
        {
            get
            {
                return this.bean["to"].ToString();
            }
        }

        /// <summary>
        /// Receipts, ReceiptTime, Snapchat and FilePath live outside the Hashtable, so GetJson and
        /// GetBean never include them.
        /// </summary>
        public bool Receipts
        {
            get;
            set;
        }

        public System.DateTime ReceiptTime
        {
            get;
            set;
        }

        public bool Snapchat
        {
            get;
            set;
        }

        public string FilePath
        {
            get;
            set;
        }

        public void SetMessageType(string type)
        {
            this.bean["type"] = type;
        }

        public string GetMessageType()
        {
            return this.bean["type"].ToString();
        }

        /// <summary>
        /// Returns the "code" value only when content is a Hashtable holding that key; plain-text
        /// content yields "".
        /// </summary>
        public string GetBusinessType()
        {
            if (!this.bean.ContainsKey("content"))
                return "";
            else if (this.bean["content"] is Hashtable && ((Hashtable)this.bean["content"])["code"] != null)
            {
                return ((Hashtable)this.bean["content"])["code"].ToString();
            }
            return "";
        }

        /// <summary>
        /// Structured content (a Hashtable or JObject) is returned as JSON text; any other value is
        /// returned through ToString.
        /// </summary>
        public string GetContent()
        {
            if (!this.bean.ContainsKey("content"))
                return "";
            else if (this.bean["content"] is Hashtable || this.bean["content"] is Newtonsoft.Json.Linq.JObject)
                return JsonConvert.SerializeObject(this.bean["content"]);
            return this.bean["content"].ToString();
        }

        /// <summary>
        /// Serializes the whole table, including html, as one JSON object.
        /// </summary>
        public string GetJson()
        {
            return JsonConvert.SerializeObject(bean);
        }
    } // end class

    /// <summary>
    /// Builds response tables: success tables always carry returncode, data and msg, with ""
    /// filling any omitted value.
    /// </summary>
    public class ReturnResult
    {
        public ReturnResult()
        {

        }

        public Hashtable ReturnResultOK()
        {
            Hashtable h = new Hashtable();
            h.Add("returncode", IMConst.RESULT_OK);
            h.Add("data", "");
            h.Add("msg", "");
            return h;
        }

        public Hashtable ReturnResultOK(object data)
        {
            Hashtable h = new Hashtable();
            h.Add("returncode", IMConst.RESULT_OK);
            h.Add("data", data);
            h.Add("msg", "");
            return h;
        }

        public Hashtable ReturnResultOK(object data, string msg)
        {
            Hashtable h = new Hashtable();
            h.Add("returncode", IMConst.RESULT_OK);
            h.Add("data", data);
            h.Add("msg", msg);
            return h;
        }

        /// <summary>
        /// Error tables have no "data" key, and "errorcode" appears only in the two-argument form.
        /// </summary>
        public Hashtable ReturnResultError(string msg)
        {
            Hashtable h = new Hashtable();
            h.Add("returncode", IMConst.RESULT_ERROR);
            h.Add("msg", msg);
            return h;
        }

        public Hashtable ReturnResultError(string msg, string errorcode)
        {
            Hashtable h = new Hashtable();
            h.Add("returncode", IMConst.RESULT_ERROR);
            h.Add("errorcode", errorcode);
            h.Add("msg", msg);
            return h;
        }
    }// end class
}
