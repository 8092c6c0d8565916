/*
 * Runs a client login in two stages and then routes the XMPP traffic that follows. The public
 * Connection overloads store server, port and resource in the shared IMSession, then
 * login_pushserver posts the account and password to an HTTP login service. Its JSON reply
 * supplies the IM server address, JID and password, and opens the per-user cache; when
 * IsAutoConnectionIM is set, login_im then opens the XMPP connection and starts a retry watchdog.
 * The constructor wires handlers that queue messages and presences until the roster has loaded,
 * drop repeated ids through the message cache, and dispatch the rest by namespace or first child
 * tag to classes that run exec. Socket and stream errors set CONN_ERROR_TYPE, which the watchdog
 * reads, and are reported through IMApplication.OnErrorEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using agsXMPP;
using System.Threading;
using dravaza.sdk.win.bean;
using System.Collections;
using dravaza.sdk.win.dbcache;
using Newtonsoft.Json;
using agsXMPP.protocol.iq.roster;
using dravaza.sdk.win.util;
using Newtonsoft.Json.Linq;
using dravaza.sdk.win.Bean;
using System.Diagnostics;
using dravaza.sdk.win.net;
using dravaza.sdk.win.Message;
using dravaza.sdk.win.Manager;
using dravaza.sdk.win.Log;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;
using System.Text.RegularExpressions;


namespace dravaza.sdk.win.Client
{
    public class IMConn
    {
        /// <summary>
        /// Last classified connection error, sent as the error type in every OnErrorEvent payload
        /// built from socket and stream errors; loginImSuccessCheck only retries while it equals
        /// NONE, and until assigned it holds the enum's zero member SERVER_500.
        /// </summary>
        public IMConst.IM_ERR_TYPE CONN_ERROR_TYPE;
        private static IMConn _Conn = null;

        /// <summary>
        /// Counts the 100 ms waits in loginstatusCheck; when it reaches 100, about ten seconds, the
        /// error type becomes TIMEOUT. It is static and this class never resets it.
        /// </summary>
        private static int loginLongtime = 0;
        /// <summary>
        /// Creates the shared instance on first call and returns the same object afterwards; the
        /// constructor is private, so this is the only way to get one.
        /// </summary>
        public static IMConn Instance()
        {
            if (_Conn == null)
            {
                _Conn = new IMConn();
            }
            return _Conn;
        }
        public XmppClientConnection XmppCon = null;
        private IMApplication application = IMApplication.Instance();
        /// <summary>
        /// Messages that arrive before the roster has finished loading are parked here and replayed
        /// in arrival order by XmppCon_OnRosterEnd.
        /// </summary>
        private List<agsXMPP.protocol.client.Message> initiatedBeforeMessage = new List<agsXMPP.protocol.client.Message>();
        /// <summary>
        /// Same holding queue for presences, replayed after the queued messages.
        /// </summary>
        private List<Presence> initiatedBeforePresence = new List<Presence>();
        /// <summary>
        /// Its LoadEnd flag gates both the message and presence handlers; until it is true, nothing
        /// is dispatched.
        /// </summary>
        public RosterData rosterMrgList = new RosterData();
        private IMConn()
        {
            //连接初始化
            XmppCon = new XmppClientConnection();
            // Connects over a plain direct socket rather than through a proxy or HTTP binding.
            XmppCon.SocketConnectionType = agsXMPP.net.SocketConnectionType.Direct;
            //开启XML监控
            if (IMApplication.Debug)
            {
                // Raw XML in both directions is echoed to the console only in debug mode.
                XmppCon.OnReadXml += new XmlHandler(XmppCon_OnReadXml);
                XmppCon.OnWriteXml += new XmlHandler(XmppCon_OnWriteXml);
            }
            else
            {
                XmppCon.OnReadXml -= new XmlHandler(XmppCon_OnReadXml);
                XmppCon.OnWriteXml -= new XmlHandler(XmppCon_OnWriteXml);
            }
            XmppCon.OnRosterEnd += new ObjectHandler(XmppCon_OnRosterEnd);
            XmppCon.OnRosterItem += new XmppClientConnection.RosterHandler(XmppCon_OnRosterItem);
            XmppCon.OnClose += new ObjectHandler(XmppCon_OnClose);
            XmppCon.OnError += new ErrorHandler(XmppCon_OnError);
            XmppCon.OnPresence += new PresenceHandler(XmppCon_OnPresence);
            XmppCon.OnMessage += new MessageHandler(XmppCon_OnMessage);
            XmppCon.OnIq += new IqHandler(XmppCon_OnIq);
            XmppCon.OnJIngleIq += new agsXMPP.protocol.client.IqHandler(XmppCon_OnJIngleIq);
            XmppCon.OnSocketError += new ErrorHandler(XmppCon_OnSocketError);
            XmppCon.OnStreamError += new XmppElementHandler(XmppCon_OnStreamError);
            // Certificates are accepted only when the platform reports no SSL policy errors.
            XmppCon.ClientSocket.OnValidateCertificate += new System.Net.Security.RemoteCertificateValidationCallback(ClientSocket_OnValidateCertificate);
        }
        public bool Connection(string server, string user, string pass)
        {
            // The test also matches "https", so such a value is left unchanged and its scheme
            // kept.
            if (!server.StartsWith("http"))
                server = "http://" + server;

            Uri u = new Uri(server);
            // Any path or query in the input is dropped; only scheme and host are kept.
            string s = u.Scheme + "://" + u.Host;
            return Connection(s, u.Port, user, pass);
        }
        public bool Connection(string server, int port, string user, string pass)
        {
            return Connection(server, port, user, pass, "Win");
        }
        /// <summary>
        /// Saves settings in IMSession and runs the HTTP login on the calling thread; true is
        /// returned whenever login_pushserver returns, so success or failure is learned only from
        /// OnUserAuthOKEvent or OnErrorEvent.
        /// </summary>
        public bool Connection(string server, int port, string user, string pass, string resource)
        {
            IMSession s = IMSession.Instance();
            s.Server = server;
            // A port of zero or below keeps whatever port the session already holds.
            if (port > 0)
            {
                s.Port = port;
            }
            s.IMResource = resource;
            s.XmppConn = XmppCon;
            login_pushserver(user, pass);
            return true;
        }
        /// <summary>
        /// Runs once on its own thread: returns at once if connected, sets TIMEOUT if the counter
        /// has already reached 100, and otherwise sleeps 100 ms and adds one to the counter.
        /// </summary>
        private void loginstatusCheck()
        {
            if (XmppCon != null && XmppCon.XmppConnectionState == XmppConnectionState.Connected)
            {
                return;
            }
            else if (loginLongtime == 100)
            {
                CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.TIMEOUT;

            }
            else
            {
                Thread.Sleep(100);
                loginLongtime = loginLongtime + 1;
              
            }
        }
		//自动登录IM
        public bool IsAutoConnectionIM
        {
            get;
            set;
        }
        /// <summary>
        /// Sent as the comefrom field of the HTTP login request; it is concatenated as is, so null
        /// yields an empty value.
        /// </summary>
        public String Comefrom
        {
            get;
            set;
        }
        #region 账号验证并登录
        /// <summary>
        /// With no network it reports NET_OFF and stops. Otherwise the reply's returncode picks the
        /// path: RESULT_ERROR reports the server's msg, RESULT_OK fills the session and opens the
        /// caches, and any other code is reported as AUTHOR_FAIL.
        /// </summary>
        private void login_pushserver(string user, string pass)
        {
            if (!NetHelper.IsConnected())
            {
                Hashtable returnObject = new ReturnResult().ReturnResultError("", IMConst.IM_ERR_TYPE.NET_OFF.ToString());
                application.OnErrorEvent(IMSession.Instance(), returnObject);
            }
            else
            {
                // The status check thread is started before the blocking HTTP call so it runs
                // alongside the request.
                new Thread(new ThreadStart(loginstatusCheck)).Start();
                //调用验证服务器的身份认证接口
                string sret = new Web().GetHttpResults(Util.GetFullUrl() + ServiceInterface.getLogin, System.Text.Encoding.UTF8, true, "login_account=" + user + "&password=" + pass + "&comefrom=" + Comefrom);
                if (IMApplication.Debug)
                {
                    new LogWrite("Debug", "INFO", "login_pushserver :" + sret);
                }
                JObject m = Util.JsonStrToArray(sret);
                string ret = Util.ObjectToString(m["returncode"]);
                if (ret.Equals(IMConst.RESULT_ERROR))
                {
                    Hashtable returnObject = new ReturnResult().ReturnResultError(Util.ObjectToString(m["msg"]));
                    application.OnErrorEvent(IMSession.Instance(), returnObject);

                }
                else if (ret.Equals(IMConst.RESULT_OK))
                {
                    IMSession s = IMSession.Instance();
                    string strIMServer = Util.ObjectToString(m["imserver"]);
                    // The imserver field must be "host:port"; for example "im.host:5222" gives
                    // IMServer "im.host" and IMPort 5222, while a value with no colon makes
                    // array[1] throw and a non-numeric port makes int.Parse throw.
                    string[] array = strIMServer.Split(':');
                    s.IMServer = array[0];
                    s.IMPort = int.Parse(array[1]);
                    s.IMUser = Util.ObjectToString(m["jid"]);
                    // The des field becomes the password that login_im gives to the XMPP
                    // connection.
                    s.IMPassword = Util.ObjectToString(m["des"]);
                    s.VersionCheckUrl = Util.ObjectToString(m["imupdateserver"]);
                    //初始化本地缓存数据库
                    DbManager.getInstance(s.IMUser);
                    // MDM and Cache are created here, after the per-user database; the message,
                    // presence and roster handlers use them, so they must exist before login_im
                    // opens the connection.
                    IMApplication.Instance().MDM = new MessageMode();
                    IMApplication.Instance().Cache = new ConfigMode();

                    //获取登录的用户信息
                    s.UserInfo = (Hashtable)JsonConvert.DeserializeObject(m["info"].ToString(), typeof(Hashtable));
                    // The auth event fires before any XMPP connection is opened, so listeners
                    // receive session data while still offline.
                    application.OnUserAuthOKEvent(this, s);
                    // Without auto-connect nothing in this class calls login_im, and the session
                    // stays authenticated over HTTP only.
                    if (IsAutoConnectionIM) login_im();
					

                }
                else
                {
                    Hashtable returnObject = new ReturnResult().ReturnResultError(Util.ObjectToString(m["msg"]), IMConst.IM_ERR_TYPE.AUTHOR_FAIL.ToString());
                    application.OnErrorEvent(IMSession.Instance(), returnObject);

                }
            }
        }
        #endregion
        #region 登录IM
        /// <summary>
        /// Copies session values onto the connection: the JID's domain and user become Server and
        /// Username, while the socket goes to IMServer and IMPort.
        /// </summary>
        private void login_im()
        {
            IMSession s = IMSession.Instance();
            Jid j = new agsXMPP.Jid(s.IMUser);
            XmppCon.Server = j.Server;
            XmppCon.Username = j.User;
            XmppCon.Password = s.IMPassword;
            XmppCon.Resource = s.IMResource;
            XmppCon.Priority = 10;
            // No legacy SSL and no stream compression are requested.
            XmppCon.UseSSL = false;
            XmppCon.UseCompression = false;
            XmppCon.RegisterAccount = false;
            XmppCon.ConnectServer = s.IMServer;
            XmppCon.Port = s.IMPort;
            // With automatic lookup off, ConnectServer and Port are used exactly as given by the
            // login reply.
            XmppCon.AutoResolveConnectServer = false;
            XmppCon.EnableCapabilities = false;
            XmppCon.ClientVersion = "1.0";
            XmppCon.Capabilities.Node = null;
            XmppCon.KeepAlive = true;

            // An exception from Open is routed through the socket error handler, so it is
            // classified and reported the same way as asynchronous socket failures.
            try
            {
                XmppCon.Open();
                // The watchdog runs on a named thread so Open is not held up while it waits.
                Thread t = new Thread(new ThreadStart(loginImSuccessCheck));
                t.Name = "loginImSuccessCheck";
                t.Start();

            }
            catch (Exception e)
            {
                XmppCon_OnSocketError(this, e);
            }
        }
        /// <summary>
        /// IM登录成功检查
        /// </summary>
        private void loginImSuccessCheck()
        {
            // After ten seconds, if no error has been classified and the session has neither
            // started nor is starting, the connection is closed and login_im runs again, which
            // starts a new watchdog; this repeats every ten seconds until one condition changes.
            Thread.Sleep(10000);
            if (CONN_ERROR_TYPE == IMConst.IM_ERR_TYPE.NONE
                && (this.XmppCon.XmppConnectionState != XmppConnectionState.SessionStarted)
                && (this.XmppCon.XmppConnectionState != XmppConnectionState.StartSession)
                )
            {
                this.XmppCon.Close();
                login_im();
            }
        }
        #endregion

        #region 接收到Message信息

        private delegate void OnMessageDelegate(object sender, agsXMPP.protocol.client.Message msg);
        /// <summary>
        /// Dispatch order: queue until the roster loads, drop self-addressed and repeated messages,
        /// then handle receipts, headlines, chats, the five namespaced push types, and finally a
        /// class named after the first child tag.
        /// </summary>
        private void XmppCon_OnMessage(object sender, agsXMPP.protocol.client.Message msg)
        {
            if (!rosterMrgList.LoadEnd)
            {
                initiatedBeforeMessage.Add(msg);
                return;
            }
            else if (msg.From.CompareTo(msg.To) == 0)
            {
                return;
            }
            string key = Util.ObjectToString(msg.Id);
            // The "sas-" prefix is stripped so "sas-42" and "42" share the duplicate key "42".
            if (key.StartsWith("sas-"))
                key = key.Substring(4);
            // Messages without an id skip the duplicate check entirely.
            if (!string.IsNullOrEmpty(key))
            {
                //先验存常用消息，如果存在则直接返回
                if (IMApplication.Instance().MDM.checkRepeat(key, false))
                {
                    return;
                }
            }
            // A receipt is handled only between different bare JIDs; one between two resources of
            // the same account falls through to the later branches.
            if (msg.Received != null && msg.From.Bare != msg.To.Bare)
            {
                // The receipt becomes a MessageBean keyed by the acknowledged message id, typed
                // other, carrying the server's sendtime attribute.
                MessageBean b = new MessageBean(msg.Received.MsgID, msg.From.Bare, msg.To.Bare, "", msg.GetAttribute("sendtime"), IMConst.IM_MESSAGE_TYPE.other, "");
                IMApplication.Instance().MDM.setReceipt(msg.Received.MsgID, msg.GetAttribute("sendtime"));
                IMApplication.Instance().OnReceiptMessageEvent(this, b);
            }
            else if (msg.HeadLine != null)
            {
                Headline m = new Headline(msg);
                m.exec();
            }
            else if (msg.FirstChild == null)
                return;
            else
            {
                string t = msg.GetAttribute("type");
                // This test runs before the namespace checks, so a chat-typed message goes to Chat
                // even when its first child carries one of those namespaces.
                if (msg.FirstChild.TagName.Equals("groupchat")
                    || msg.FirstChild.TagName.Equals("message_send_sync")
                    || (t != null && t.Equals("chat")))
                {
                    try
                    {
                        Chat m = new Chat(msg);
                        m.exec();
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
                else
                {
                    //业务推送消息
                    string ns = msg.FirstChild.Namespace;
                    // Each of the five known namespaces maps to a dedicated handler, and the
                    // method returns after exec so the tag-name fallback is not tried.
                    if (ns != null && ns.Equals("http://im.private-en.com/namespace/business"))
                    {
                        PushMessage m = new PushMessage(msg);
                        m.exec();
                        return;

                    }
                    else if (ns != null && ns.Equals("http://im.private-en.com/namespace/employee"))
                    {
                        //员工信息修改
                        IMessageObject m = new dravaza.sdk.win.Message.Staff(msg);
                        m.exec();
                        return;
                    }
                    else if (ns != null && ns.Equals("http://im.private-en.com/namespace/dept"))
                    {
                        //部门信息修改
                        IMessageObject m = new dravaza.sdk.win.Message.Dept(msg);
                        m.exec();
                        return;
                    }
                    else if (ns != null && ns.Equals("http://im.private-en.com/namespace/group"))
                    {
                        //群组信息修改
                        IMessageObject m = new dravaza.sdk.win.Message.Group(msg);
                        m.exec();
                        return;
                    }
                    else if (ns != null && ns.Equals("http://im.private-en.com/namespace/serviceaccount"))
                    {
                        //服务账户发送的消息
                        IMessageObject m = new dravaza.sdk.win.Message.ServiceAccount(msg);
                        m.exec();
                        return;
                    }
                    string tagName = msg.FirstChild.TagName;
                    IMessageObject imObj = null;
                    // Fallback by tag name, with only the first letter upper-cased: a tag "fooBar"
                    // looks up "FooBar" in the Message namespace; Type.GetType with a name not
                    // qualified by assembly searches only the calling assembly and core library,
                    // and a null result drops the message silently.
                    String imclassname = "dravaza.sdk.win.Message." + tagName.Substring(0, 1).ToUpper() + tagName.Substring(1);
                    Type typeClass = Type.GetType(imclassname);
                    if (typeClass != null)
                    {
                        // The resolved class must have a constructor taking the Message, otherwise
                        // CreateInstance throws.
                        imObj = (IMessageObject)Activator.CreateInstance(typeClass, new object[] { msg });
                        imObj.exec();
                    }
                }
            }
        }
        #endregion

        #region 接收到Presence信息
        private delegate void OnPresenceDelegate(object sender, Presence pres);
        /// <summary>
        /// Same queueing, duplicate check and namespace routing as messages, then ordinary status
        /// presences go to the class named Status.
        /// </summary>
        private void XmppCon_OnPresence(object sender, Presence pres)
        {
            if (!rosterMrgList.LoadEnd)
            {
                initiatedBeforePresence.Add(pres);
                return;
            }
            string key = Util.ObjectToString(pres.Id);
            if (key.StartsWith("sas-"))
                key = key.Substring(4);
            if (!string.IsNullOrEmpty(key))
            {
                //先验存常用消息，如果存在则直接返回
                if (IMApplication.Instance().MDM.checkRepeat(key, false))
                {
                    return;
                }
            }
            if (pres.FirstChild != null)
            {
                string ns = pres.FirstChild.Namespace;
                if (ns != null && ns.Equals("http://im.private-en.com/namespace/business"))
                {
                    PushMessage m = new PushMessage(pres);
                    m.exec();
                    return;

                }
                else if (ns != null && ns.Equals("http://im.private-en.com/namespace/employee"))
                {
                    //员工信息修改
                    IMessageObject m = new dravaza.sdk.win.Message.Staff(pres);
                    m.exec();
                    return;
                }
                else if (ns != null && ns.Equals("http://im.private-en.com/namespace/dept"))
                {
                    //部门信息修改
                    IMessageObject m = new dravaza.sdk.win.Message.Dept(pres);
                    m.exec();
                    return;
                }
                else if (ns != null && ns.Equals("http://im.private-en.com/namespace/group"))
                {
                    //群组信息修改
                    IMessageObject m = new dravaza.sdk.win.Message.Group(pres);
                    m.exec();
                    return;
                }
                else if (ns != null && ns.Equals("http://im.private-en.com/namespace/serviceaccount"))
                {
                    //服务账户发送的消息
                    IMessageObject m = new dravaza.sdk.win.Message.ServiceAccount(pres);
                    m.exec();
                    return;
                }

            }
            // A presence with no child gets an empty tag, which only the status test below can
            // rescue.
            string tagName = pres.FirstChild != null ? pres.FirstChild.TagName : "";

            // Presences with a priority or show child, or of type available or unavailable, count
            // as contact status; any that carry a delay element are ignored.
            if (tagName.Equals("priority")
              || tagName.Equals("show")
              || pres.Type == PresenceType.unavailable
              || pres.Type == PresenceType.available)//好友状态
            {
               
                if (pres.XDelay != null)
                    return;
                tagName = "status";
            }
            // For example a subscribe presence with no child has an empty tag here and is dropped.
            if (tagName.Length == 0)
                return;
            IMessageObject imObj = null;
            String imclassname = "dravaza.sdk.win.Message." + tagName.Substring(0, 1).ToUpper() + tagName.Substring(1);
            Type typeClass = Type.GetType(imclassname);
            if (typeClass != null)
            {
                imObj = (IMessageObject)Activator.CreateInstance(typeClass, new object[] { pres });
                imObj.exec();
            }
        }
        #endregion

        #region 接收到IQ信息
        /// <summary>
        /// Handles three IQ cases and ignores all others: an "si" child goes to OnlineFile, a
        /// "querymediaserver" child records a media server address, and a cancel Forbidden error
        /// also goes to OnlineFile.
        /// </summary>
        private void XmppCon_OnIq(object sender, IQ iq)
        {
            if (IMApplication.Debug)
            {
                Console.WriteLine(iq.Value);
            }
             
           
            if (iq.FirstChild != null && iq.FirstChild.TagName.Equals("si"))
            {
                // 文件传输信息
                OnlineFile p = new OnlineFile(iq);
                p.exec();
                return;
            }
            else if (iq.FirstChild != null && iq.FirstChild.TagName.Equals("querymediaserver"))
            {
                //返回传文件服务器地址信息
                Element e = iq.FirstChild;
                string type = e.GetAttribute("type");
                string port = e.GetAttribute("port");
                string server = e.GetAttribute("server");
                Hashtable serverPorts = IMSession.Instance().FileMananger.MediaTransferServerPort;
                // The first answer per type is kept: an empty type or one already stored is
                // ignored, and the stored value is "server;port", such as "host;7000".
                if (type.Equals("") || serverPorts.ContainsKey(type))
                    return;
                serverPorts.Add(type, server + ";" + port);
                return;

            }
            else if (iq.Error != null && iq.Error.Type == ErrorType.cancel && iq.Error.Code == ErrorCode.Forbidden)
            {
                // A cancelled transfer refused as Forbidden goes to the same file handler as the
                // offer.
                OnlineFile p = new OnlineFile(iq);
                p.exec();
                return;
            }
            return;
        }
        #endregion
        #region 接收到信息
        private void XmppCon_OnJIngleIq(object sender, IQ iq)
        {
            return;
        }
        #endregion
        #region 读取发送的xml信息
        /// <summary>
        /// Only logs; the stream close tag is printed as an exception without changing connection
        /// state.
        /// </summary>
        private void XmppCon_OnReadXml(object sender, string xml)
        {
            Console.Write(" 接收消息:" + xml + "\r\n");
            if (xml.Equals("</stream:stream>"))
            {
               
                try
                {
                    throw new Exception("连接断了。。。。。。。。。。");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        }
        private void XmppCon_OnWriteXml(object sender, string xml)
        {
            Console.Write("  发送消息:" + xml + "\r\n");
        }
        #endregion
        #region 获取通讯录
        /// <summary>
        /// The nested test drops only items with subscription none; both, to, from and remove are
        /// all kept.
        /// </summary>
        private void XmppCon_OnRosterItem(object sender, RosterItem item)
        {
            //不处理none状态的数据。
            if (!item.Subscription.Equals(SubscriptionType.both))
            {
                if (item.Subscription.Equals(SubscriptionType.none))
                {
                    return;
                }
            }

            rosterMrgList.AddXmppRosterItem(item);

           
        }
        /// <summary>
        /// The roster event fires and queued stanzas are replayed on the calling thread, while a
        /// pool thread writes each contact under "roster_" plus its JID and a comma-separated
        /// "roster_list" to the config cache.
        /// </summary>
        private void XmppCon_OnRosterEnd(object sender)
        {
            List<RosterBean> rosters = rosterMrgList.GetXmpptRosterItems();

            ThreadPool.QueueUserWorkItem((a) =>
            {
                StringBuilder roser_list = new StringBuilder("");
                foreach (RosterBean ri in rosters)
                {
                    application.Cache.update("roster_" + ri.Jid, JsonConvert.SerializeObject(ri));
                    // Each JID is prefixed by a comma and the first is removed afterwards: JIDs a
                    // and b give ",a,b" and then "a,b".
                    roser_list.Append(",");
                    roser_list.Append(ri.Jid);
                }
                if (roser_list.Length > 0)
                {
                    application.Cache.update("roster_list", roser_list.Remove(0, 1).ToString());
                }
                else application.Cache.update("roster_list", "");
            });

            application.OnRosterEvent(IMSession.Instance(), rosters);
            // LoadEnd must be set before replay; otherwise each replayed call would see it false
            // and add to the list being iterated, which makes the foreach throw.
            rosterMrgList.LoadEnd = true;
            if (initiatedBeforeMessage.Count > 0)
            {

                foreach (agsXMPP.protocol.client.Message tmpMsg in initiatedBeforeMessage)
                {

                    XmppCon_OnMessage(null, tmpMsg);
                }
                // Replaced rather than cleared once every queued message has been replayed.
                initiatedBeforeMessage = new List<agsXMPP.protocol.client.Message>();
            }
            if (initiatedBeforePresence.Count > 0)
            {
                foreach (Presence tmpPresence in initiatedBeforePresence)
                {
                    XmppCon_OnPresence(null, tmpPresence);
                }
                initiatedBeforePresence = new List<Presence>();
            }

        }
        #endregion

        #region 退出客户端
        private void XmppCon_OnClose(object sender)
        {
            application.OnCloseEvent(IMSession.Instance(), null);
        }
        #endregion

        #region 连接异常
        /// <summary>
        /// Only logged: CONN_ERROR_TYPE is left alone and no error event is raised.
        /// </summary>
        private void XmppCon_OnError(object sender, Exception ex)
        {
            if (IMApplication.Debug)
            {
                Console.WriteLine("连接异常:" + ex.Message);
            }


            new LogWrite(ex);
        }
        #region  Socket异常
        /// <summary>
        /// Classifies by the method that threw: no TargetSite with "connect timed out" gives
        /// TIMEOUT, EndConnect with a message lacking "System.Net.Sockets.Socket" gives NET_OFF,
        /// and GetAddrInfo gives NET_OFF or NO_INTERNET by a network check.
        /// </summary>
        private void XmppCon_OnSocketError(object sender, Exception ex)
        {
            if (IMApplication.Debug)
            {
                Console.WriteLine("Socket错误：" + ex);
            }
            new LogWrite(ex);
            //自动连接IM过程中监听连接超时异常
            if (ex.TargetSite == null)
            {
                if (ex.Message.Contains("connect timed out"))
                {
                    CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.TIMEOUT;
                }

            }
            else
                if (ex.TargetSite.Name.Equals("EndConnect"))
                {
                    if (ex.Message != null && ex.Message.IndexOf("System.Net.Sockets.Socket") == -1)
                    {
                        CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.NET_OFF;
                    }
                }
                else if (ex.TargetSite.Name.Equals("GetAddrInfo"))
                {
                    if (!NetHelper.IsConnected())
                    {
                        CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.NET_OFF;

                    }
                    else
                    {
                        CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.NO_INTERNET;
                    }

                }
            // Any other case keeps the previously classified value, and that value is still
            // reported.
            Hashtable returnObject = new ReturnResult().ReturnResultError(ex.Message, CONN_ERROR_TYPE.ToString());
            application.OnErrorEvent(IMSession.Instance(), returnObject);
        }
        #endregion
        #endregion
        #region Stream异常
        private void XmppCon_OnStreamError(object sender, Element e)
        {
            if (IMApplication.Debug)
            {
                Console.WriteLine("Stream错误：" + e);
             
            }
            new LogWrite("Deug", "Err", JsonConvert.SerializeObject(e));
            // Set first so a stream error never leaves NONE in place, which also stops the login
            // watchdog from retrying.
            CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.UNKNOW;
            // Only protocol Error elements close the connection and raise an error event; other
            // elements are just logged.
            if (e is agsXMPP.protocol.Error)
            {
                if ((e as agsXMPP.protocol.Error).Condition ==
                     agsXMPP.protocol.StreamErrorCondition.HostUnknown)
                {
                    CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.NET_OFF;
                }
                else if ((e as agsXMPP.protocol.Error).Condition ==
                    agsXMPP.protocol.StreamErrorCondition.SystemShutdown)
                {
                    CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.SERVER_DOWN;
                }
                else if ((e as agsXMPP.protocol.Error).Text ==
                "Replaced by new connection")
                {
                    CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.REPLACED;
                }
                // Closed before the event so listeners see a connection already shut down.
                XmppCon.Close();
                Hashtable returnObject = new ReturnResult().ReturnResultError((e as agsXMPP.protocol.Error).Text, CONN_ERROR_TYPE.ToString());
                application.OnErrorEvent(IMSession.Instance(), returnObject);

            }

        }
        #endregion

        private bool ClientSocket_OnValidateCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            //验证报错检查方法
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
    }
}
