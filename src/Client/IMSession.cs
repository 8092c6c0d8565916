/*
 * Keeps one shared XMPP session and sends one-to-one and group messages through it. Instance
 * creates the shared object on demand; callers then set the server settings, UserInfo and
 * XmppConn, and setting IMUser creates the per-user folder that attachment paths are built from.
 * Each SendMessage overload checks the link and stamps the stanza with a generated id, nickname
 * and send time. It then moves attachment tokens out of the text into UserFileMgr, stores and
 * sends any text left, starts the queued transfers and runs the callback. Close drops the
 * connection and the shared instance.
 */
using System;
using System.Collections;
using agsXMPP.protocol.iq.register;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;
using agsXMPP;
using agsXMPP.protocol.iq.roster;
using agsXMPP.protocol.iq.agent;
using agsXMPP.util;
using agsXMPP.protocol.iq.vcard;
using agsXMPP.protocol.iq.disco;
using agsXMPP.protocol.x.muc;
using agsXMPP.protocol.iq.group;
using agsXMPP.protocol.extensions.sendtime;
using agsXMPP.Net;
using agsXMPP.protocol.iq.version;
using dravaza.sdk.win.util;
using dravaza.sdk.win.Log;
using dravaza.sdk.win.Bean;
using agsXMPP.protocol.iq.last;
using System.Net.Sockets;
using System.IO;
using System.Text.RegularExpressions;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.net;
using dravaza.sdk.win.Manager;
using agsXMPP.protocol;
using agsXMPP.Exceptions;
using agsXMPP.protocol.iq.conference;

namespace dravaza.sdk.win.Client {
    /// <summary>
    ///IM连接
    /// </summary>
    /// 
    public class IMSession {

        private String _server = "";
        private int _port = 0;

        private string _im_server = "";
        /// <summary>
        /// Defaults to 5222, the standard XMPP client port, until IMPort is set.
        /// </summary>
        private int _im_port = 5222;
        private string _im_pass = "";

        private string _im_user = "";
        private string _im_resource = "Win";
        private String fileDir = "";

        private XmppClientConnection _xmppConn = null;
        private Hashtable _userInfo = null;
        public Hashtable OnlineRosters = new Hashtable();

        private static IMSession session = null;

        public delegate void OnSendResult(IMEventArgs arg);

        public IMSession() {

        }

        /// <summary>
        /// A new object is built only on the first call or after Close. PersonFolder starts at the
        /// application base folder until IMUser moves it.
        /// </summary>
        public static IMSession Instance() {
            if (session == null) {
                session = new IMSession();
                session.PersonFolder = IMApplication.Instance().BaseDir;
                session.FileMananger = new IMFile();
            }
            return session;
        }

        public String PersonFolder { get; set; }
        public IMFile FileMananger { get; set; }

        public bool IsConnected() {
            bool isConnected = true;
            // Both the XMPP connection state and the host network must be up. XmppConn is read
            // directly, so it must be assigned first.
            if (XmppConn.XmppConnectionState == XmppConnectionState.Disconnected || !NetHelper.IsConnected()) {
                isConnected = false;
            }

            return isConnected;
        }


        public Hashtable CheckClientVersion(String clientVersion) {
            // With no check URL or no version, no request is made and a plain OK result is
            // returned. For version "2.1" the query is VersionCheckUrl + "?type=0&ver=2.1", and
            // the reply is parsed into a Hashtable.
            if (!String.IsNullOrEmpty(VersionCheckUrl) && !String.IsNullOrEmpty(clientVersion)) {
                String url = VersionCheckUrl + "?type=0&ver=" + clientVersion;
                String result = new Web().GetHttpResult(url);
                return (Hashtable)Newtonsoft.Json.JsonConvert.DeserializeObject(result, typeof(Hashtable));
            } else {
                return new ReturnResult().ReturnResultOK();
            }
        }

        /**
         * 发送单聊消息
         */
        public String SendMessage(Jid from, Jid to, MessageBean msgbean, OnSendResult callback) {
            string msgid = string.Empty;
            try {
                // When offline, an error event is raised and an empty id is returned instead of
                // throwing.
                if (!IsConnected()) {
                    String error = "您已离线或网络已断开";
                    IMApplication.Instance().OnErrorEvent(this, new ReturnResult().ReturnResultError(error));
                    return "";

                }

                String msg = msgbean.GetContent().Replace("\t", "").Replace("\n", "");

                agsXMPP.protocol.client.Message m = new agsXMPP.protocol.client.Message();
                m.Type = MessageType.chat;
                m.To = to;
                m.Body = msg;
                m.GenerateId();
                m.Receipts = new agsXMPP.protocol.extensions.msgreceipts.Request();
                // The nickname is read from UserInfo["nick_name"], so UserInfo must be set before
                // sending.
                m.Nickname = new agsXMPP.protocol.extensions.nickname.Nickname(Instance().UserInfo["nick_name"].ToString());

                m.SendTime = new Sendtime(DateTime.Now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));


                if (msg.IndexOf("amr") > -1 && msg.IndexOf("voicesec") > -1 && !msg.StartsWith("{")) msg = string.Empty;

                // The generated id is copied into msgbean, so the stored record, the queued files
                // and the return value all share one id.
                msgid = m.Id;
                msgbean.Id = msgid;

                //是否阅后即焚开启

                bool isSnap = SnapChat.instance().IsStart(to.Bare);
                // Snap mode is looked up by the recipient's bare JID. When it is on, an empty
                // SnapChat marker goes on the stanza and the flag is copied onto every queued
                // file.
                if (isSnap) {
                    m.SnapChat = "";
                }
                
                // Matches tokens such as "{[" + 32 word characters + ".amr]}(voicesec:12)". The id
                // may be opened by [ or ( and must end in a 3 to 5 character extension, and the
                // voice length suffix is optional with 1 to 3 digits.
                Regex r = new Regex("\\{[\\[\\(]\\w{32}\\.[\\w]{3,5}[\\]\\)]\\}(\\(voicesec:\\d{1,3}\\))?", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                MatchCollection ms = r.Matches(msg);
                foreach (Match nextMatch in ms) {
                    string match = nextMatch.Value.IndexOf("voicesec:") == -1 ? nextMatch.Value : nextMatch.Value.Split(new string[] { "(voicesec:" }, StringSplitOptions.None)[0];
                    // Dropping the first two and last two characters strips the brackets, so
                    // "{[<id>.amr]}" becomes "<id>.amr", which is then resolved under FileDir.
                    string fileid = match.Substring(2, match.Length - 4);
                    String filepath = FileDir + "\\" + fileid;
                    UserFileInfo fileinfo = new UserFileInfo();
                    fileinfo.FileName = filepath;
                    fileinfo.IsSend = true;
                    fileinfo.ToJid = m.To;
                    fileinfo.Type = "CHAT";
                    fileinfo.FileId = fileid;
                    fileinfo.IsSnap = isSnap;
                    fileinfo.LocalFilePath = nextMatch.Value;
                    if (fileid.EndsWith(".amr")) {
                        string[] tmp = nextMatch.Value.Split(':');
                        // Splitting the whole token on ':' leaves "12)" in tmp[1], giving a
                        // PlayTime of 12. An .amr token without the voicesec suffix has no tmp[1],
                        // and the exception goes to the catch below.
                        fileinfo.PlayTime = short.Parse(tmp[1].Replace(")", ""));
                    }
                    UserFileMgr.AddHttp(XmppConn.MyJID.Bare, fileinfo);
                    // Replace removes every matching token at once, so only the first pass changes
                    // the body.
                    m.Body = r.Replace(m.Body, "");
                }

                r = new Regex("\\{file://.*?\\}", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                ms = r.Matches(msg);
                foreach (Match nextMatch in ms) {
                    String filepath = nextMatch.Value.Replace("{file://", "").Replace("}", "");
                    String fileid = Util.GetMd5Hash(filepath);
                    UserFileInfo fileinfo = new UserFileInfo();
                    fileinfo.FileName = filepath;
                    fileinfo.IsSend = true;
                    fileinfo.ToJid = m.To;
                    fileinfo.Type = "CHAT";
                    fileinfo.FileId = fileid;
                    fileinfo.IsSnap = isSnap;
                    fileinfo.LocalFilePath = nextMatch.Value;
                    fileinfo.MessageID = m.Id;
                    UserFileMgr.AddHttp(XmppConn.MyJID.Bare, fileinfo);
                    m.Body = r.Replace(m.Body, "");
                }

                // Text is stored and sent only when something other than spaces and newlines is
                // left after the tokens are removed. A message made only of attachments therefore
                // goes out through the file transfer alone. checkRepeat keeps the same id from
                // being written twice.
                if (!String.IsNullOrEmpty(m.Body.Trim(new char[] { ' ', '\n' }))) {
                    if (!IMApplication.Instance().MDM.checkRepeat(m.Id, true)) {
                        IMApplication.Instance().MDM.writeMsg(msgbean);
                    }
                    if (isSnap) SnapChat.instance().AddMsg(m.Id, XmppConn.MyJID.Bare);
                    XmppConn.Send(m);
                    if (IMApplication.Debug) {
                        Console.WriteLine("发送消息:" + msg);
                        new LogWrite("Debug", "AppErr", "发送消息", msg);
                    }
                }
                // This runs even when no text was sent, starting the transfers queued above.
                UserFileMgr.sendfile();
                if (callback != null) {
                    IMEventArgs arg = new IMEventArgs(msgbean);
                    callback(arg);
                }
            } catch (Exception e) {
                // Any exception is logged and raised as an error event, and the caller gets an
                // empty id, as in the offline case.
                new LogWrite("Debug", "AppErr", e.Message, e.StackTrace);
                IMApplication.Instance().OnErrorEvent(this, new ReturnResult().ReturnResultError(e.Message));
                return "";
            }

            return msgid;

        }
        /// <summary>
        /// 发送群组消息
        /// </summary>
        /// <param name="from"></param>
        /// <param name="groupid"></param>
        /// <param name="msgbean"></param>
        /// <param name="callback"></param>
        public String SendMessage(Jid from, String groupid, MessageBean msgbean, OnSendResult callback) {
            if (!IsConnected()) {
                String error = "您已离线或网络已断开";
                IMApplication.Instance().OnErrorEvent(this, new ReturnResult().ReturnResultError(error));
                return "";

            }

            // The message target comes from the bean's "to" entry. The groupid parameter names the
            // group in the GroupChat payload and in the file targets.
            Hashtable msg = msgbean.GetBean();

            agsXMPP.protocol.client.Message m = new agsXMPP.protocol.client.Message();
            m.Type = MessageType.groupchat;
            m.From = XmppConn.MyJID;
            m.To = new Jid(msg["to"].ToString());
            m.Body = msgbean.GetContent().Replace("\t", "").Replace("\n", "");
            m.GenerateId();
            msgbean.Id = m.Id;

            string emp_nick = "";
            if (m.From != null) {
                // The sender's nickname is fetched by the from JID. Any return code other than
                // RESULT_OK raises an error event and returns an empty id.
                Hashtable senderInfo = new Staff().GetInfo(from.Bare);
                if (!senderInfo["returncode"].Equals(IMConst.RESULT_OK)) {
                    String error = "人员信息获取失败";
                    IMApplication.Instance().OnErrorEvent(this, new ReturnResult().ReturnResultError(error));
                    return "";
                }
                emp_nick = (senderInfo["data"] as StaffBean).Name;
            }

            m.Nickname = new agsXMPP.protocol.extensions.nickname.Nickname(emp_nick);
            GroupChatIq giq = new GroupChatIq(IqType.set);
            giq.From = XmppConn.MyJID;
            // The IQ reuses the message id, so the stored record and the sent stanza match.
            giq.Id = m.Id;

            agsXMPP.protocol.iq.group.GroupChat gc = new agsXMPP.protocol.iq.group.GroupChat();
            gc.GroupId = groupid;
            gc.Text = msgbean.GetContent().Replace("\t", "").Replace("\n", "");

            gc.SetAttribute("sendtime", DateTime.Now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            gc.SetAttribute("nickname", emp_nick);

            bool isSnap = SnapChat.instance().IsStart(groupid);
            if (isSnap) {
                m.SnapChat = "";
                gc.SnapChat = "";
            }

            // The same GroupChat element is attached to both the message and the IQ, but only the
            // IQ is sent below.
            m.GroupChat = gc;
            giq.AddChild(gc);

            Regex r = new Regex("\\{[\\[\\(]\\w{32}\\.[\\w]{3,5}[\\]\\)]\\}(\\(voicesec:\\d{1,3}\\))?", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // Tokens are found in m.Body but removed from gc.Text, which is what gets checked and
            // sent. Both start from the same stripped content.
            MatchCollection ms = r.Matches(m.Body);
            foreach (Match nextMatch in ms) {
                string match = nextMatch.Value.IndexOf("voicesec:") == -1 ? nextMatch.Value : nextMatch.Value.Split(new string[] { "(voicesec:" }, StringSplitOptions.None)[0];
                string fileid = match.Substring(2, match.Length - 4);
                String filepath = FileDir + "\\" + fileid;
                UserFileInfo fileinfo = new UserFileInfo();
                fileinfo.FileName = filepath;
                fileinfo.IsSend = true;
                // Group files are addressed to groupid at the connection's server with an empty
                // resource, and they are queued through AddGroupFile.
                fileinfo.ToJid = new Jid(groupid, XmppConn.Server, "");
                fileinfo.Type = "GROUP";
                fileinfo.FileId = fileid;
                fileinfo.IsSnap = isSnap;
                fileinfo.LocalFilePath = nextMatch.Value;
                if (fileid.EndsWith(".amr")) {
                    string[] tmp = nextMatch.Value.Split(':');
                    fileinfo.PlayTime = short.Parse(tmp[1].Replace(")", ""));
                }
                UserFileMgr.AddGroupFile(XmppConn.MyJID.Bare, fileinfo);
                gc.Text = r.Replace(gc.Text, "");
            }

            r = new Regex("\\{file://.*?\\}", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            ms = r.Matches(gc.Text);
            foreach (Match nextMatch in ms) {
                String filepath = nextMatch.Value.Replace("{file://", "").Replace("}", "");
                String fileid = Util.GetMd5Hash(filepath);
                UserFileInfo fileinfo = new UserFileInfo();
                fileinfo.FileName = filepath;
                fileinfo.IsSend = true;
                fileinfo.ToJid = new Jid(groupid, XmppConn.Server, "");
                fileinfo.Type = "GROUP";
                fileinfo.FileId = fileid;
                fileinfo.IsSnap = isSnap;
                fileinfo.LocalFilePath = nextMatch.Value;
                fileinfo.MessageID = m.Id;
                UserFileMgr.AddGroupFile(XmppConn.MyJID.Bare, fileinfo);
                gc.Text = r.Replace(gc.Text, "");
            }

            // Unlike the one-to-one path, the stored record is also marked read for the sender.
            // This method has no catch, so any exception reaches the caller.
            if (!String.IsNullOrEmpty(gc.Text.Trim())) {
                if (!IMApplication.Instance().MDM.checkRepeat(m.Id, true)) {
                    IMApplication.Instance().MDM.writeMsg(msgbean);
                    IMApplication.Instance().MDM.SetGroupIsRead(msgbean.From, msgbean.From, m.Id);
                }
                if (isSnap) SnapChat.instance().AddMsg(m.Id, XmppConn.MyJID.Bare);
                XmppConn.Send(giq);
            }
            UserFileMgr.sendfilegroup();
            if (callback != null) {
                IMEventArgs arg = new IMEventArgs(msgbean);
                callback(arg);
            }
            return m.Id;
        }

        public void SendIQ(Jid from, Jid to, MessageBean msg, OnSendResult callback) {
            if (!IsConnected()) {
                String error = "您已离线或网络已断开";
                IMApplication.Instance().OnErrorEvent(this, new ReturnResult().ReturnResultError(error));
                return;

            }
        }
        
        public void SendPresence(Jid from, Jid to, MessageBean msg, OnSendResult callback) {
            if (!IsConnected()) {
                String error = "您已离线或网络已断开";
                IMApplication.Instance().OnErrorEvent(this, new ReturnResult().ReturnResultError(error));
                return;
            }
        }

        public void Close() {

            // The connection is closed only if it is not already disconnected. After the shared
            // instance is cleared, the next Instance call returns a fresh session with default
            // settings.
            if (XmppConn != null && XmppConn.XmppConnectionState != XmppConnectionState.Disconnected) XmppConn.Close();
            session = null;
            OnlineRosters = new Hashtable();
        }

        public String FileDir {
            get {
                return fileDir;
            }
        }
        public String IMServer {
            get {
                return _im_server;
            }
            set {
                _im_server = value;
            }
        }
        public int IMPort {
            get {
                return _im_port;
            }
            set {
                _im_port = value;
            }
        }
        public String IMPassword {
            get {
                return _im_pass;
            }
            set {
                _im_pass = value;
            }
        }
        /// <summary>
        /// 检查客户端版本的地址
        /// </summary>
        public String VersionCheckUrl { get; set; }

        public String IMUser {
            get {
                return _im_user;
            }
            set {
                _im_user = value;
                PersonFolder = IMApplication.Instance().BaseDir + "\\" + value;
                fileDir = PersonFolder + "\\receive";
                if (!Directory.Exists(fileDir)) Directory.CreateDirectory(fileDir);
            }

        }
        public String IMResource {
            get {
                return _im_resource;
            }
            set {
                _im_resource = value;
            }
        }
        public String Server {
            get {
                return _server;
            }
            set {
                _server = value;
            }
        }
        public int Port {
            get {
                return _port;
            }
            set {
                _port = value;
            }
        }
        public Hashtable UserInfo {
            get {
                return _userInfo;
            }
            set {
                _userInfo = value;
            }
        }
        public XmppClientConnection XmppConn {
            get {
                return _xmppConn;
            }
            set {
                _xmppConn = value;
            }
        }
    }
}
