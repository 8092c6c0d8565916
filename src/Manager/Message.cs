/*
 * Handles chat messages for the client, backed by the local message store reached through
 * IMApplication's MDM. Incoming revoke and read-receipt actions arrive in Action, which updates
 * read flags in MDM and raises application events. ReplyRead sends our own read receipts as push
 * business messages on background threads. RevokeMessage calls the revoke HTTP service first and
 * deletes the local copy only on success. The query methods build a MessageBean that acts as a
 * filter, fetch a DataTable from MDM and pass it through GenMessageTable. That method turns each
 * row into a display hashtable, rewriting picture, file, voice and video content into HTML img
 * tags or JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.Log;
using agsXMPP.protocol.client;
using dravaza.sdk.win.Message;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using dravaza.sdk.win.util;
using dravaza.sdk.win.net;
using Newtonsoft.Json.Linq;
using System.IO;
using dravaza.sdk.win.Push;
using agsXMPP;
using System.Drawing;
using System.Threading;

namespace dravaza.sdk.win.Manager
{
    /// <summary>
    /// Message manager registered under the name "Message"; it receives business actions and serves
    /// message history and file lists to the UI layer.
    /// </summary>
    public class Message : IObjectManager
    {
        private Hashtable staffCache = new Hashtable();
        /// <summary>
        /// Set by the field initializer, so it holds whatever connection IMSession had when this
        /// manager was constructed, not a later reconnection.
        /// </summary>
        private agsXMPP.XmppClientConnection XmppCon = IMSession.Instance().XmppConn;

        public event EventHandler OnNewVersion;

        public void RegisterAction()
        {
            // The three codes registered here are exactly the cases handled in Action; any other
            // code reaching Action falls through to the empty default.
            dravaza.sdk.win.Message.BusinessAction.Register(new string[] { "message_revoke", "msg_read", "msg_group_read" }, "Message");

        }

        /// <summary>
        /// Dispatches a business action by its code. Read receipts carry their payload as content,
        /// then data, then data, where the innermost value is a JArray of objects with a msgId. If
        /// any level is missing, the as-cast yields null and the next index throws.
        /// </summary>
        public void Action(string actioncode, MessageBean msgdata)
        {
            IMApplication app = IMApplication.Instance();
            switch (actioncode)
            {
                case "message_revoke":
                    // A revoke is forwarded unchanged; deleting the local copy is left to the
                    // event's handlers.
                    app.OnMessageEvent(this, msgdata);
                    break;
                case "msg_read":
                    Hashtable oMsg1 = msgdata.GetBean();
                    oMsg1 = oMsg1["content"] as Hashtable;
                    oMsg1 = oMsg1["data"] as Hashtable;
                    JArray oArr1 = oMsg1["data"] as JArray;
                    // Every listed message id is marked read one by one before the event is
                    // raised, so handlers see the updated store.
                    foreach (JToken jar in oArr1)
                    {
                        JObject jobj = (JObject)jar;
                        string tmpId = jobj["msgId"].ToString();
                        app.MDM.SetIsRead(tmpId);
                    }
                    // Rewraps the receipt as a chat bean whose content is the middle hashtable,
                    // the one holding the msgId array, keeping the original Id, From and To.
                    MessageBean wmsg = new MessageBean(msgdata.Id, msgdata.From, msgdata.To, "", "", IMConst.IM_MESSAGE_TYPE.chat, oMsg1);
                    app.OnMessageReadEvent(this, wmsg);
                    break;
                case "msg_group_read":
                    Hashtable oMsg = msgdata.GetBean();
                    oMsg = oMsg["content"] as Hashtable;
                    oMsg = oMsg["data"] as Hashtable;

                    JArray oArr = oMsg["data"] as JArray;
                    foreach (JToken jar in oArr)
                    {
                        JObject jobj = (JObject)jar;

                        // Strips a leading "digits-digits-" prefix from the id before marking it
                        // read. For example, "12-34-abcd" becomes "abcd", while an id without the
                        // prefix is left as it is.
                        Regex r = new Regex(@"^\d+-\d+-");
                        string tmpId = r.Replace(jobj["msgId"].ToString(), "");
                        string tmpjid = jobj["jid"].ToString();
                        // For a group receipt, From is the group, jid is the member who read the
                        // message, and tmpId is the message, so read state is tracked per member.
                        app.MDM.SetGroupIsRead(msgdata.From, tmpjid, tmpId);
                    }
                    // Same rewrapping as the chat case, but typed groupchat so handlers can tell
                    // group receipts apart.
                    MessageBean wmsg2 = new MessageBean(msgdata.Id, msgdata.From, msgdata.To, "", "", IMConst.IM_MESSAGE_TYPE.groupchat, oMsg);
                    app.OnMessageReadEvent(this, wmsg2);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 回执消息已读
        /// </summary>
        /// <param name="chattype"></param>
        /// <param name="to"></param>
        /// <param name="msgid"></param>
        public void ReplyRead(string chattype, string to, string msgid)
        {
            // The push server address is static state and is set on the calling thread before the
            // sender thread starts, so the send uses the current full URL.
            dravaza.sdk.win.Push.App.Server = dravaza.sdk.win.util.Util.GetFullUrl();
            // Sending runs on a new thread so the caller is not blocked by the network round trip;
            // the method returns before the receipt is sent.
            new Thread(new ThreadStart(delegate()
            {
            string me = IMSession.Instance().IMUser;

            // Any chattype other than "chat" or "groupchat" sends nothing.
            if (chattype == "chat")
            {
                List<Hashtable> ltData = new List<Hashtable>();
                Hashtable data = new Hashtable();
                data.Add("msgId", msgid);
                ltData.Add(data);

                dravaza.sdk.win.Push.Message m = new dravaza.sdk.win.Push.Message(me, to);
                m.BusinessCode = "msg_read";
                m.Receivetype = "staff";
                Hashtable ht = new Hashtable();
                // The list goes under the key "data", the same array of msgId objects that the
                // msg_read case in Action reads on the receiving side.
                ht.Add("data", ltData);
                m.BusinessData = ht;
                m.sendBusiness();
            }
            else if (chattype == "groupchat")
            {
                List<Hashtable> ltData = new List<Hashtable>();
                Hashtable data = new Hashtable();
                data.Add("msgId", msgid);
                // Group receipts also carry the reader's own user, which the msg_group_read case
                // in Action passes on as the jid of the member who read the message.
                data.Add("jid", me);
                ltData.Add(data);

                dravaza.sdk.win.Push.Message m = new dravaza.sdk.win.Push.Message(me, to);
                m.BusinessCode = "msg_group_read";
                m.Receivetype = "group";
                Hashtable ht = new Hashtable();
                ht.Add("data", ltData);
                m.BusinessData = ht;
                m.sendBusiness();
            }
            })).Start();
        }


        /// <summary>
        /// 回执消息已读
        /// </summary>
        /// <param name="chattype"></param>
        /// <param name="to"></param>
        public void ReplyRead(string chattype, string to)
        {
                dravaza.sdk.win.Push.App.Server = dravaza.sdk.win.util.Util.GetFullUrl();
            // The unread ids are read synchronously on the calling thread. When there are none,
            // the method returns without starting a thread or sending anything.
            DataTable msglist = IMApplication.Instance().MDM.getNoreadMsgIds(chattype, to);
            if (msglist == null || msglist.Rows.Count == 0)
            {
                return;
            }
            new Thread(new ThreadStart(delegate()
            {
            
            string me = IMSession.Instance().IMUser;
            List<Hashtable> ltData = new List<Hashtable>();
            // All unread ids for the conversation go out in one batched receipt rather than one
            // message per id.
            if (chattype == "chat")
            {
                
                foreach (DataRow dr in msglist.Rows)
                {
                    Hashtable data = new Hashtable();
                    // The chat payload carries the raw column value, while the group branch below
                    // converts it to a string first.
                    data.Add("msgId", dr["msgid"]);
                    ltData.Add(data);
                }
                // Rows were checked as non-empty above, so this only skips the send when the loop
                // added nothing.
                if (ltData.Count > 0)
                {
                    dravaza.sdk.win.Push.Message m = new dravaza.sdk.win.Push.Message(me, to);
                    m.BusinessCode = "msg_read";
                    m.Receivetype = "staff";
                    Hashtable ht = new Hashtable();
                    ht.Add("data", ltData);
                    m.BusinessData = ht;
                    m.sendBusiness();
                }
            }
            else if (chattype == "groupchat")
            {
                foreach (DataRow dr in msglist.Rows)
                {
                    string msgid = Util.ObjectToString(dr["msgid"]);
                    Hashtable data = new Hashtable();
                    data.Add("msgId", msgid);
                    data.Add("jid", me);
                    ltData.Add(data);
                }
                if (ltData.Count > 0)
                {
                    dravaza.sdk.win.Push.Message m = new dravaza.sdk.win.Push.Message(me, to);
                    m.BusinessCode = "msg_group_read";
                    m.Receivetype = "group";
                    Hashtable ht = new Hashtable();
                    ht.Add("data", ltData);
                    m.BusinessData = ht;
                    m.sendBusiness();
                }
            }
            })).Start();
        }

        /// <summary>
        /// 撤回消息
        /// </summary>
        /// <param name="chattype"></param>
        /// <param name="to"></param>
        /// <param name="msgid"></param>
        /// <param name="func"></param>
        public void RevokeMessage(string chattype, string to, string msgid, ResultCallback func)
        {
            // Builds form data that starts with "&msgid=". A chat adds jid and a group adds
            // groupid; any other chattype sends only the message id.
            string formdata = "&msgid=" + msgid;
            if (chattype.Equals("chat"))
            {
                formdata += "&jid=" + to;
            }
            else if (chattype.Equals("groupchat"))
            {
                formdata += "&groupid=" + to;
            }
            // Unlike ReplyRead, this HTTP call is synchronous and blocks the caller until the
            // revoke service answers.
            string resultdata = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.RevokeMessage, Encoding.UTF8, true, formdata);

            // The response must be a JSON object with a returncode. A missing key makes ToString
            // throw before the callback runs.
            Hashtable result = (Hashtable)JsonConvert.DeserializeObject(resultdata, typeof(Hashtable));
            if (result["returncode"].ToString() == IMConst.RESULT_OK)
            {

                // The local copy is deleted only after the server confirms the revoke. The bean
                // carries just the message id, and its type is fixed to chat whatever chattype
                // was.
                MessageBean msgbean = new MessageBean(msgid, "", "", "", "", dravaza.sdk.win.Client.IMConst.IM_MESSAGE_TYPE.chat, "");
                DeleteLocalMessage(msgbean);
            }
            // The callback receives the server's result on both success and failure, so callers
            // must check returncode themselves.
            if (func != null)
                func(result);
        }

        /// <summary>
        /// 撤回消息
        /// </summary>
        /// <param name="chattype"></param>
        /// <param name="to"></param>
        /// <param name="msgid"></param>
        /// <param name="func"></param>
        public void ReceviceRevokeMessage(string chattype, string to, string msgid, ResultCallback func)
        {
            // Used when another user revoked a message: it deletes the local copy without
            // contacting the server and always reports success with the message id.
            MessageBean msgbean = new MessageBean(msgid, "", "", "", "", dravaza.sdk.win.Client.IMConst.IM_MESSAGE_TYPE.chat, "");
            DeleteLocalMessage(msgbean);
            if (func != null)
                func(new ReturnResult().ReturnResultOK(msgid));
        }

        public void DeleteLocalMessage(MessageBean msgdata)
        {
            IMSession ims = IMSession.Instance();

            // Delegates to MDM.delete with the given bean; the callers in this class pass a bean
            // holding only the message id.
            IMApplication.Instance().MDM.delete(msgdata);
        }

        public List<Hashtable> Search(string chattype, string chatjid, String key)
        {

            IMApplication app = IMApplication.Instance();
            IMSession ims = IMSession.Instance();
            string msgid = "";
            // The filter bean reads as a conversation between chatjid and our own user, limited to
            // one year back and with the search key as its content.
            string from = chatjid;
            string to = ims.XmppConn.MyJID.User;
            string nickname = "";
            DateTime dt = DateTime.Now;
            dt = dt.AddYears(-1);
            // Any chattype other than "chat" is treated as groupchat. The date is formatted
            // year-month-day, one year before now.
            MessageBean msg = new MessageBean(msgid, from, to, nickname, dt.ToString("yyyy-MM-dd"), chattype.Equals("chat") ? IMConst.IM_MESSAGE_TYPE.chat : IMConst.IM_MESSAGE_TYPE.groupchat, key);

            // Only the first page of up to 100 matches is returned.
            DataTable data = app.MDM.getMsg(msg, 1, 100);

            return GenMessageTable(data);
        }

        public List<Hashtable> GetBeforeChatMessageList(string chattype, string tojid, string lastmsgid)
        {
            IMApplication app = IMApplication.Instance();
            // Pages backwards from lastmsgid, fetching 30 messages before it. Here the own user is
            // From and tojid is To, the reverse of the order GetMessageList uses.
            MessageBean msg = new MessageBean(lastmsgid, IMSession.Instance().XmppConn.MyJID.User, tojid, "", "", chattype.Equals("chat") ? IMConst.IM_MESSAGE_TYPE.chat : IMConst.IM_MESSAGE_TYPE.groupchat, "");

            DataTable data = app.MDM.getMsg_MsgID_Before(msg, 30);

            // Returns null when MDM returns nothing. GenMessageTable can also return null when row
            // conversion fails.
            if (data == null)
                return null;
            return GenMessageTable(data);
        }

        public List<Hashtable> GetChatMessageList(String chatjid)
        {
            return GetMessageList(IMConst.IM_MESSAGE_TYPE.chat, chatjid);
        }

        public List<Hashtable> GetGroupMessageList(String groupid)
        {
            return GetMessageList(IMConst.IM_MESSAGE_TYPE.groupchat, groupid);
        }

        /// <summary>
        /// Looks a message up by id within the last year and returns the raw stored content of the
        /// first matching row, or "" when no row matches.
        /// </summary>
        public string GetMessageContentByID(string msgid)
        {
            IMApplication app = IMApplication.Instance();
            IMSession ims = IMSession.Instance();
            string guid = msgid;
            string from = "";
            string to = ims.XmppConn.MyJID.User;
            string nickname = "";
            DateTime dt = DateTime.Now;
            dt = dt.AddYears(-1);
            MessageBean msg = new MessageBean(guid, from, to, nickname, dt.ToString("yyyy-MM-dd"), IMConst.IM_MESSAGE_TYPE.chat, "");
            // Only the first page of 10 rows is requested, though only row 0 is used.
            DataTable data = app.MDM.getMsg(msg, 1, 10);

            if (data.Rows.Count == 0)
                return "";
            return Util.ObjectToString(data.Rows[0]["content"]);
        }

        /// <summary>
        /// Same lookup as GetMessageContentByID, but the rows are converted for display instead of
        /// returning raw content.
        /// </summary>
        public List<Hashtable> GetMessageListByID(string msgid)
        {
            IMApplication app = IMApplication.Instance();
            IMSession ims = IMSession.Instance();
            string guid = msgid;
            string from = "";
            string to = ims.XmppConn.MyJID.User;
            string nickname = "";
            DateTime dt = DateTime.Now;
            dt = dt.AddYears(-1);
            MessageBean msg = new MessageBean(guid, from, to, nickname, dt.ToString("yyyy-MM-dd"), dravaza.sdk.win.Client.IMConst.IM_MESSAGE_TYPE.chat, "");

            DataTable data = app.MDM.getMsg(msg, 1, 10);

            return GenMessageTable(data);
        }

        public void AppendMessageContent(string msgid, string key, string data)
        {
        }

        public void UpdateMessageContent(string msgid, string contnet)
        {
            IMApplication app = IMApplication.Instance();
            // The bean carries only the id and the new content, which MDM.update writes to the
            // stored message.
            MessageBean msg = new MessageBean(msgid, "", "", "", "", dravaza.sdk.win.Client.IMConst.IM_MESSAGE_TYPE.chat, contnet);
            app.MDM.update(msg);
        }

        /// <summary>
        /// Loads the latest page of a conversation: up to 10 rows from the last year between
        /// chatjid and our own user, filtered by message type t.
        /// </summary>
        public List<Hashtable> GetMessageList(dravaza.sdk.win.Client.IMConst.IM_MESSAGE_TYPE t, string chatjid)
        {
            IMApplication app = IMApplication.Instance();
            IMSession ims = IMSession.Instance();
            string guid = "";
            string from = chatjid;
            string to = ims.XmppConn.MyJID.User;
            string nickname = "";
            DateTime dt = DateTime.Now;
            dt = dt.AddYears(-1);
            MessageBean msg = new MessageBean(guid, from, to, nickname, dt.ToString("yyyy-MM-dd"), t, "");

            DataTable data = app.MDM.getMsg(msg, 1, 10);

            return GenMessageTable(data);
        }



        /// <summary>
        /// Converts message rows into display hashtables. Any exception in any row is logged and
        /// turns the whole result into null, never a partial list.
        /// </summary>
        private List<Hashtable> GenMessageTable(DataTable rs)
        {

            try
            {
                dravaza.sdk.win.Client.IMSession ims = dravaza.sdk.win.Client.IMSession.Instance();
                List<Hashtable> tables = new List<Hashtable>();

                // The managers are created once per call. retGroup caches the group for the whole
                // call, so every group row after the first reuses that group's name, even if its
                // chatto differs.
                Staff staffManager = new Staff();
                Group groupManager = new Group();
                GroupBean retGroup = null;


                // Per-call cache of sender bare JID to StaffBean, including null results, so each
                // sender is looked up at most once per call.
                Hashtable hsCache = new Hashtable();
                dravaza.sdk.win.Bean.StaffBean staff = null;
                foreach (DataRow row in rs.Rows)
                {
                    Hashtable table = new Hashtable();
                    // The account is reduced to a bare JID, so "user@host/res" becomes
                    // "user@host"; that bare form is compared with IMUser and used as the cache
                    // key.
                    string from = new agsXMPP.Jid(Util.ObjectToString(row["account"])).Bare;
                    string to = Util.ObjectToString(row["chatto"]);
                    string snap = Util.ObjectToString(row["snap"]);
                    string msgid = Util.ObjectToString(row["msgid"]);


                    table.Add("id", msgid);

                    table.Add("snap", row["snap"].ToString());


                    // A snap message ("1") with no snaptime recorded is handed to
                    // SnapChat.SetDispose by its message id.
                    if (snap.Equals("1"))
                    {
                        string snaptime = Util.ObjectToString(row["snaptime"]);
                        if (string.IsNullOrEmpty(snaptime))
                        {
                            SnapChat.instance().SetDispose(msgid);
                        }
                    }

                    table.Add("from", from);
                    // Defaults are text content and not self-sent; the checks below override them.
                    table.Add("selfsend", "0");
                    table.Add("contenttype", "text");

                    if (from.Equals(ims.IMUser))
                    {
                        table["selfsend"] = "1";
                    }
                    table.Add("to", to);
                    // Keeps the part of sendeDate before the first space.
                    table.Add("senddate", row["sendeDate"].ToString().Split(' ')[0]);
                    // Takes the part after the space and drops the last three characters, so "x
                    // 14:05:33" yields "14:05". A value without a space throws here.
                    string times = row["senderTime"].ToString().Split(' ')[1];
                    table.Add("sendtime", times.Substring(0, times.Length - 3));
                    string msg = Convert.ToString(row["content"]);


                    // Content is classified by substring in this order: picture, file, voice,
                    // video. The first match wins, and a matched message must be the JSON each
                    // helper parses.
                    if (msg.Contains("message_pic"))
                    {
                        msg = ContainsByPicture(msg);
                        // Media rows are marked "control" only for our own messages; received
                        // media keeps the "text" content type.
                        if (table["selfsend"].Equals("1")) table["contenttype"] = "control";
                    }
                    else if (msg.Contains("message_file"))
                    {
                        // ContainsByFile returns a hashtable, so it is serialized to keep content
                        // a string like the other branches.
                        msg = JsonConvert.SerializeObject(ContainsByFile(msg));
                        if (table["selfsend"].Equals("1")) table["contenttype"] = "control";
                    }
                    else if (msg.Contains("message_voice"))
                    {
                        msg = ContainsByVoice(msg);
                        if (table["selfsend"].Equals("1")) table["contenttype"] = "control";
                    }
                    else if (msg.Contains("message_video"))
                    {
                        msg = ContainsByVideo(msg);
                        if (table["selfsend"].Equals("1")) table["contenttype"] = "control";
                    }
                    else
                    {
                        if (msg.Contains("/"))
                        {
                            // Chat-face codes are replaced only when the text contains a slash.
                            msg = Util.ReplacaeChatFace(msg);
                        }
                        // Matches media tokens: a brace, one of [ ( #, 32 word characters, a dot
                        // and a 3 to 5 character extension, a closing ] ) # and a brace,
                        // optionally followed by "(voicesec:N)" with 1 to 3 digits. The opening
                        // and closing marks are not required to pair.
                        Regex rg = new Regex(@"\{[\[\(\#]\w{32}\.[\w]{3,5}[\]\)\#]\}(\(voicesec:\d{1,3}\))?", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                        MatchCollection mts = rg.Matches(msg);
                        if (mts.Count > 0)
                        {

                            if (table["selfsend"].Equals("1")) table["contenttype"] = "control";

                            // When any token matches, the whole message is replaced by the
                            // converted tokens joined together, and text between tokens is
                            // dropped.
                            string newmsg = "";
                            foreach (Match m in mts)
                            {
                                var matchValue = m.Value;
                                if (m.Value.StartsWith("{("))
                                {
                                    // For "{(x.amr)}(voicesec:3)": Substring(2) gives
                                    // "x.amr)}(voicesec:3)", removing ")" gives
                                    // "x.amr}(voicesec:3", and splitting on "}" then ":" yields
                                    // "3". Without the suffix av[1] is empty and the index throws,
                                    // which the outer catch turns into a null result.
                                    var av = m.Value.Substring(2).Replace(")", "").Split('}');
                                    var vioce = av[1].Split(':')[1];
                                    Hashtable ht = new Hashtable();
                                    ht.Add("code", "message_voice");
                                    // The guid is the whole matched token, in the same format
                                    // ContainsByVoice builds.
                                    ht.Add("guid", m.Value);
                                    ht.Add("voicesec", vioce);
                                    newmsg += Newtonsoft.Json.JsonConvert.SerializeObject(ht);
                                }
                                else if (m.Value.StartsWith("{#"))
                                {
                                    // Cutting two characters from each end of "{#name.ext#}"
                                    // leaves "name.ext", which is resolved inside the session's
                                    // file directory.
                                    var videoPath = ims.FileDir + "\\" + matchValue.Substring(2, matchValue.Length - 4);
                                    newmsg += "<img class='video' src='" + videoPath + "' />";
                                }
                                else
                                {
                                    // Any other token, in practice "{[name.ext]}", is treated as a
                                    // local picture, and the bare file name doubles as its guid.
                                    var picPath = ims.FileDir + "\\" + matchValue.Substring(2, matchValue.Length - 4);
                                    newmsg += "<img class='pic' guid='" + matchValue.Substring(2, matchValue.Length - 4) + "' src='" + picPath + "' />";
                                }
                            }
                            msg = newmsg;
                        }
                        else if (msg.StartsWith("{"))
                        {
                            rg = new Regex(@"\{file://.*?.[\w]{1,5}\}", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                            mts = rg.Matches(msg);

                            if (mts.Count > 0)
                            {
                                if (table["selfsend"].Equals("1"))
                                {
                                    table["contenttype"] = "control";
                                }
                                foreach (Match m in mts)
                                {
                                    var fp = m.Value.Replace("{file://", "").Replace("}", "");
                                    Hashtable ht = new IMFile().GetFileShowBean(from, fp);
                                    ht.Add("selfsend", table["selfsend"]);
                                    // msg is overwritten on each iteration, so with several file
                                    // tokens only the last one's JSON remains.
                                    msg = Newtonsoft.Json.JsonConvert.SerializeObject(ht);
                                }
                            }
                            else
                            {
                                try
                                {
                                    // Any other JSON object with a "code" key is marked control
                                    // for every sender, unlike the media branches above. Content
                                    // that fails to parse is left as text.
                                    Hashtable ht = (Hashtable)JsonConvert.DeserializeObject(msg, typeof(Hashtable));
                                    if (ht != null && ht.ContainsKey("code"))
                                    {
                                        table["contenttype"] = "control";
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    string msgtype = Util.ObjectToString(row["msgtype"]);
                    table.Add("content", msg);
                    table.Add("msgtype", msgtype);

                    table.Add("name", "");
                    // Sender details are fetched once per sender through the cache; a lookup that
                    // returns no StaffBean is cached as null.
                    if (!hsCache.ContainsKey(from))
                    {
                        Hashtable staffInfo = staffManager.GetInfo(from);
                        staff = staffInfo["data"] as StaffBean;
                        hsCache.Add(from, staff);
                    }
                    else
                    {
                        staff = (StaffBean)hsCache[from];
                    }
                    if (staff != null)
                    {
                        table["name"] = staff.Name;
                        table.Add("sendname", staff.Name);
                        // An empty photo falls back to the bundled default image path.
                        table.Add("logo", staff.Photo.Equals("") ? "images/user-photo.png" : staff.Photo);
                    }
                    else
                    {
                        // Unknown senders get only a logo from the photo URL service and no
                        // sendname key.
                        table.Add("logo", staffManager.GetUserPhotoUrl(from.Split('/')[0]));
                    }

                    bool ismulti = msgtype.Equals("groupchat");
                    if (ismulti)
                    {
                        if (retGroup == null)
                        {
                            // Group info is fetched only while no GroupBean is cached. When the
                            // data comes back as a plain hashtable, its groupname is used but
                            // retGroup stays null, so the next group row queries again.
                            Hashtable groupInfo = groupManager.GetInfo(to);
                            if (groupInfo["returncode"].ToString().Equals(IMConst.RESULT_OK))
                            {
                                retGroup = groupInfo["data"] as GroupBean;
                                if (retGroup == null && groupInfo["data"] != null)
                                {
                                    Hashtable tData = groupInfo["data"] as Hashtable;
                                    table["name"] = Util.ObjectToString(tData["groupname"]);
                                }
                            }
                        }
                        if (retGroup != null)
                            table["name"] = retGroup.GroupName;
                    }

                    // A stored readcount of "-1" is shown as "0"; other values are passed through
                    // as the raw column object.
                    table.Add("readcount", Util.ObjectToString(row["readcount"]) == "-1" ? "0" : row["readcount"]);

                    tables.Add(table);
                }
                return tables;
            }
            catch (Exception ex)
            {
                new LogWrite("Error", "AppErr", DateTime.Now + "：" + ex);
            }
            return null;
        }

        /// <summary>
        /// Turns picture JSON with data.url, data.name and data.file_ext into an img tag with an
        /// HTML-encoded name and source. An empty url returns the JSON unchanged.
        /// </summary>
        private string ContainsByPicture(String content)
        {
            string msg = content;
            Hashtable data = (Hashtable)JsonConvert.DeserializeObject(content, typeof(Hashtable));
            string picUrl = (data["data"] as JObject)["url"].ToString();
            if (picUrl != null && picUrl != "")
            {
                string fileName = (data["data"] as JObject)["name"].ToString() + "." + (data["data"] as JObject)["file_ext"].ToString();
                msg = "<img class='pic'" + "name='" + System.Net.WebUtility.HtmlEncode(fileName) + "' src='" + System.Net.WebUtility.HtmlEncode(Util.ParseRequestUrl(picUrl)) + "' />";
            }
            return msg;
        }

        private string ContainsByVoice(string content)
        {
            Hashtable data = (Hashtable)JsonConvert.DeserializeObject(content, typeof(Hashtable));
            Newtonsoft.Json.Linq.JObject jdata = data["data"] as Newtonsoft.Json.Linq.JObject;
            string voiceUrl = jdata["url"].ToString();

            if (voiceUrl == null || voiceUrl == "")
                return content;
            // An http url maps to the local copy FileDir\name.ext, and any other url is taken as a
            // local path already.
            string path = voiceUrl.StartsWith("http") ? IMSession.Instance().FileDir + "\\" + jdata["name"].ToString() + "." + jdata["file_ext"].ToString() : voiceUrl;
            //{(voice)}(voicesec:3)
            string msg = "";
            if (voiceUrl.StartsWith("http"))
            {
                // Builds the "{(name.ext)}(voicesec:duration)" token that GenMessageTable's voice
                // branch decodes, so stored and converted forms stay consistent.
                msg = "{(" + jdata["name"].ToString() + "." + jdata["file_ext"].ToString() + ")}(voicesec:" + jdata["duration"].ToString() + ")";
            }
            else
            {
                msg = "{(" + new System.IO.FileInfo(voiceUrl).Name + ")}(voicesec:" + jdata["duration"].ToString() + ")";
            }
            Hashtable ht = new Hashtable();
            ht.Add("code", "message_voice");
            ht.Add("guid", msg);
            ht.Add("voicesec", jdata["duration"].ToString());
            ht.Add("summary", "语音");
            // Building the list can start a download: a missing local file queues the original
            // message JSON with UserFileMgr and starts receiving. The JSON is returned either way.
            if (!File.Exists(path))
            {
                UserFileMgr.AddReceive((Newtonsoft.Json.Linq.JObject)JsonConvert.DeserializeObject(content, typeof(Newtonsoft.Json.Linq.JObject)));
                UserFileMgr.ReceiveFile();
            }
            return JsonConvert.SerializeObject(ht);
        }

        private string ContainsByVideo(string content)
        {
            Hashtable data = (Hashtable)JsonConvert.DeserializeObject(content, typeof(Hashtable));
            Newtonsoft.Json.Linq.JObject jdata = data["data"] as Newtonsoft.Json.Linq.JObject;
            string videoUrl = jdata["url"].ToString();

            if (videoUrl == null || videoUrl == "")
                return content;
            // The local path is worked out the same way as for voice, but a missing file only
            // changes the returned url and starts no download.
            string path = videoUrl.StartsWith("http") ? IMSession.Instance().FileDir + "\\" + jdata["name"].ToString() + "." + jdata["file_ext"].ToString() : videoUrl;
            string msg = "";
            if (videoUrl.StartsWith("http"))
            {
                // Video tokens use square brackets, "{[name.ext]}", which GenMessageTable's regex
                // treats as the picture branch.
                msg = "{[" + jdata["name"].ToString() + "." + jdata["file_ext"].ToString() + "]}";
            }
            else
            {
                msg = "{[" + new System.IO.FileInfo(videoUrl).Name + "]}";
            }
            Hashtable ht = new Hashtable();
            ht.Add("code", "message_voideo");
            ht.Add("guid", msg);
            ht.Add("thumb_url", Util.ParseRequestUrl(Util.ObjectToString(jdata["thumb_url"])));
            ht.Add("voicesec", jdata["duration"].ToString());
            ht.Add("summary", "视频");
            // The url points at the local copy when it exists and falls back to the parsed remote
            // url otherwise.
            if (File.Exists(path))
            {
                ht.Add("url", path);
            }
            else
            {
                ht.Add("url", Util.ParseRequestUrl(Util.ObjectToString(jdata["url"])));
            }

            return JsonConvert.SerializeObject(ht);
        }

        private Hashtable ContainsByFile(String content)
        {
            // Passing an empty vguid makes the result's guid the MD5 of the local file path.
            return ContainsByFile("", content);
        }

        private Hashtable ContainsByFile(string vguid, String content)
        {
            string msg = content;
            Hashtable showval = new Hashtable();
            // Doubling backslashes lets raw Windows paths inside the JSON parse, so "C:\dir"
            // survives as "C:\dir" after parsing.
            Hashtable vdata = (Hashtable)JsonConvert.DeserializeObject(content.Replace("\\", "\\\\"), typeof(Hashtable));
            JObject data = vdata["data"] as JObject;
            string fname = Util.ObjectToString(vdata["summary"]);
            // The fixed bracketed summary literal means the name comes from data.name and
            // data.file_ext. Any other summary has its first and last characters cut, so
            // "[report.pdf]" becomes "report.pdf"; a summary shorter than two characters throws.
            if (fname.Equals("[文件]"))
            {
                fname = data["name"].ToString() + "." + Util.ObjectToString(data["file_ext"]);
            }
            else
            {
                fname = fname.Substring(1);

                fname = fname.Substring(0, fname.Length - 1);
            }
            showval.Add("Folder", "0");
            var savefilepath = vdata.ContainsKey("savepath") ? vdata["savepath"].ToString() : "";
            // A savepath is used only when given and the file exists there; otherwise the file is
            // expected in the session's file directory under its display name.
            string fileFix = !string.IsNullOrEmpty(savefilepath) && File.Exists(savefilepath) ? savefilepath : IMSession.Instance().FileDir + "\\" + fname;

            // Folders return the folder show bean early, so none of the file fields below are
            // added.
            if (FileHelper.Instance.IsFolder(fname))
            {

                return new IMFile().GetFileFolderShowBean("", fileFix);
            }
            FileInfo f = new FileInfo(fileFix);
            // Without a given vguid, the guid is the MD5 of the full local path, so the same path
            // always gives the same guid.
            string guid = string.IsNullOrEmpty(vguid) ? Util.GetMd5Hash(f.FullName) : vguid;
            string ic = IMApplication.Instance().BaseDir + "\\receive\\";
            String[] ls = fname.Split('.');
            var file_ext = Util.ObjectToString(data["file_ext"]);
            // The icon is cached per extension under BaseDir\receive. The extension comes from
            // data.file_ext, then the last dot part of the name, then "txt", so "report.pdf" with
            // no file_ext gives receive\pdf.png.
            ic = ic + (!string.IsNullOrEmpty(file_ext) ? file_ext : (ls.Length > 1 ? ls[ls.Length - 1] : "txt")) + ".png";
            if (!System.IO.File.Exists(ic))
            {
                // The shell icon is extracted only once per extension. Any failure, such as the
                // file not existing yet, is ignored, and FileIcon still points at the png path.
                try
                {
                    System.Drawing.Icon ico = IconReader.GetFileIcon(fileFix, IconReader.IconSize.Large, false);
                    System.Drawing.Image img = ico.ToBitmap();
                    img.Save(ic);
                    img.Dispose();
                }
                catch (Exception)
                {

                }
            }
            showval.Add("summary", "文件:" + fname);
            // data.length must parse as a long; a missing or non-numeric length throws.
            var flength = long.Parse(Util.ObjectToString(data["length"]));
            showval.Add("Size", (f.Exists ? new IMFile().SizeTransferChar(f.Length) : new IMFile().SizeTransferChar(flength)));
            showval.Add("FileName", fname);
            showval.Add("FileIcon", ic);
            showval.Add("FilePath", fileFix);
            showval.Add("guid", guid);
            showval.Add("datatype", "file");
            // "1" means the local file exists with the declared length, so the transfer is
            // complete; a missing file or a size mismatch gives "0". The short-circuit avoids
            // reading Length of a missing file.
            if (!System.IO.File.Exists(fileFix) || flength != f.Length)
            {
                showval.Add("state", "0");
            }
            else
            {
                showval.Add("state", "1");
            }
            return showval;
        }

        public List<Hashtable> QueryChatFileList(string jid, string searchkey, string lastid)
        {
            IMApplication app = IMApplication.Instance();
            DataTable dt = app.MDM.getFileList(jid, searchkey, lastid);
            List<Hashtable> ret = new List<Hashtable>();
            IMFile f = new IMFile();

            // Per-call cache of account to staff name, so each account is looked up once; an
            // unknown account is stored as an empty name.
            Hashtable userNameSet = new Hashtable();

            foreach (DataRow dr in dt.Rows)
            {
                Hashtable file = null;
                string content = dr["content"].ToString();
                if (content.Contains("message_file"))
                {
                    file = ContainsByFile(content);
                }
                else
                {
                    file = f.GetFileShowBean("", content.Replace("{file://", "").Replace("}", ""));
                }
                file.Add("id", dr["id"]);
                file.Add("datetime", dr["sendedate"].ToString());

                string userjid = dr["account"].ToString();

                file.Add("account", userjid);

                string username = "";
                if (userNameSet.ContainsKey(userjid))
                    username = userNameSet[userjid].ToString();
                else
                {
                    Staff user = new Staff();
                    StaffBean staff = user.GetInfo(userjid)["data"] as StaffBean;
                    username = staff != null ? staff.Name : "";
                    userNameSet.Add(userjid, username);
                }
                // The from field is set to the sender's display name, replacing any value the show
                // bean already had.
                if (file.ContainsKey("from"))
                    file["from"] = username;
                else
                    file.Add("from", username);

                ret.Add(file);
            }
            return ret;
        }

        /// <summary>
        /// Returns img tags for a conversation's pictures, each carrying the row id so the UI can
        /// find it.
        /// </summary>
        public List<String> QueryChatPicList(string jid, string lastid)
        {
            IMApplication app = IMApplication.Instance();
            IMSession imSession = IMSession.Instance();
            DataTable dt = app.MDM.getChatPicList(jid, lastid);
            List<String> ret = new List<string>();
            foreach (DataRow dr in dt.Rows)
            {
                string content = dr["content"].ToString();
                if (content.Contains("message_pic"))
                {
                    string s = ContainsByPicture(content);
                    // The id attribute is inserted right after "<img" in the tag ContainsByPicture
                    // built.
                    s = s.Replace("<img", "<img id='" + dr["id"] + "'");
                    ret.Add(s);
                }
                else
                {

                    // Non-JSON rows are taken as a bracketed token like "{[abc.jpg]}". Cutting two
                    // characters from each end leaves "abc.jpg", which is resolved in the
                    // session's file directory.
                    string img = imSession.FileDir + "\\" + content.Substring(2, content.Length - 4);
                    img = "<img id='" + dr["id"] + "' class='pic' guid='" + content.Substring(2, content.Length - 4) + "' src='" + img + "' />";
                    ret.Add(img);
                }
            }
            return ret;
        }
    }
}
