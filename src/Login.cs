/*
 * Logs a user in over the XMPP connection held by the IMConn singleton, then watches it with a
 * two-second timer that reconnects according to the connection state and the last recorded error
 * type. On stores the credentials and attaches the login, auth-error and state-change handlers. A
 * successful login starts the timer, requests several server IQs on a background thread and raises
 * LoginOnEvent. The timer and the handlers share conn.CONN_ERROR_TYPE and tryConnectCount, and Out
 * sets MAUL before closing so the timer does not reopen the link. State changes are published as
 * own-presence status events.
 */
using System;
using System.Timers;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Client;
using System.Threading;
using System.Net.NetworkInformation;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;

namespace dravaza.sdk.win
{
    public class Login
    {
        private System.Timers.Timer checkTimer = new System.Timers.Timer();
        private int tryConnectCount = 0; //重新尝试计数

        private IMConn conn = IMConn.Instance();
        private String _server = "";
        private String _user = "";
        private String _pass = "";

        public event EventHandler LoginOutEvent;
        public event EventHandler LoginOnEvent;
        public event EventHandler LoginErrorEvent;

        int conntingcount = 0;

        /// <summary>
        /// 登陆
        /// </summary>
        /// <param name="server"></param>
        /// <param name="user"></param>
        /// <param name="pass"></param>
        public void On(String server, String user, String pass)
        {
            // Without a connection object, LoginErrorEvent is raised with null args and nothing
            // else happens.
            if (conn == null)
            {
                if (LoginErrorEvent != null)
                {
                    LoginErrorEvent(IMSession.Instance(),null);
                }
                return;
            }
  
            // The credentials are kept so the timer can reconnect later with the same values.
            _server = server;
            _user = user;
            _pass = pass;

            // Each handler is removed before being added, so calling On repeatedly does not attach
            // it twice.
            conn.XmppCon.OnLogin -= XmppCon_OnLogin;
            conn.XmppCon.OnLogin += new agsXMPP.ObjectHandler(XmppCon_OnLogin);
            
            conn.XmppCon.OnAuthError -= XmppCon_OnAuthError;
            conn.XmppCon.OnAuthError += new agsXMPP.XmppElementHandler(XmppCon_OnAuthError);

            conn.XmppCon.OnXmppConnectionStateChanged -= XmppCon_OnXmppConnectionStateChanged;
            conn.XmppCon.OnXmppConnectionStateChanged += XmppCon_OnXmppConnectionStateChanged;

            // A false return from Connection raises LoginErrorEvent with null args. An
            // authentication failure that comes later arrives through XmppCon_OnAuthError instead.
            if (!conn.Connection(server, user, pass))
            {
                if (LoginErrorEvent != null)
                {
                    LoginErrorEvent(IMSession.Instance(), null);
                }
            }
        }

        public void Out()
        {
            conn.CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.MAUL;
            checkTimer.Stop();
            conn.XmppCon.Close();
            var session = IMSession.Instance();
            session.Close();
            // Waits up to ten times 100 ms, about one second, for the session's connection to
            // reach Disconnected, then raises LoginOutEvent either way.
            for (int i = 0; i < 10; i++)
            {
                if (session.XmppConn != null && session.XmppConn.XmppConnectionState != agsXMPP.XmppConnectionState.Disconnected)
                    Thread.Sleep(100);
                else
                    break;
            }

            if (LoginOutEvent != null)
            {
                LoginOutEvent(IMSession.Instance(), null);
            }
        }

        void checkTimer_Elapsed(object sender, EventArgs e)
        {
            bool isNetWork = util.NetHelper.IsConnected();
            if (!isNetWork)
            {
                // Only the first tick without network reports the error and closes the link.
                // tryConnectCount then stays nonzero until the next successful login, so later
                // offline ticks return silently.
                if (LoginErrorEvent != null && tryConnectCount == 0)
                {
                    conn.CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.NO_INTERNET;
                    tryConnectCount += 1;
                    conn.XmppCon.Close();

                    var result = new ReturnResult();
                   IMEventArgs args = new IMEventArgs(result.ReturnResultError("无网络连接", IMConst.IM_ERR_TYPE.NO_INTERNET.ToString()));

                    LoginErrorEvent(IMSession.Instance(), args);
                }
                return;
            }
            if (conn.XmppCon.XmppConnectionState == agsXMPP.XmppConnectionState.Connecting)
            {
                // Counts ticks spent in Connecting. The counter goes from 1 to 11 on successive
                // ticks, and the twelfth tick, about 24 seconds in, closes and reopens the link
                // and resets the counter.
                if (conntingcount > 10)
                {
                    conn.XmppCon.Close();
                    conn.XmppCon.Open();
                    conntingcount = 0;
                }
                else
                {
                    conntingcount++;
                }
                return;
            }
            conntingcount = 0;
            if (conn.XmppCon.XmppConnectionState == agsXMPP.XmppConnectionState.Connected
                || conn.XmppCon.XmppConnectionState == agsXMPP.XmppConnectionState.SessionStarted)
            {
                return;
            }
            else if (conn.CONN_ERROR_TYPE == IMConst.IM_ERR_TYPE.TIMEOUT) //这是全局性连接错误丶
            {//判断是否认证超时
                // TIMEOUT closes the link and runs a full Connection with the stored credentials,
                // while UNKNOW calls Connection without closing first.
                conn.CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.NONE;
                conn.XmppCon.Close();
                conn.Connection(_server, _user, _pass);

            }else if((conn.XmppCon.XmppConnectionState!=agsXMPP.XmppConnectionState.Connecting && conn.CONN_ERROR_TYPE == IMConst.IM_ERR_TYPE.UNKNOW))
                {
                    conn.CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.NONE;
                    conn.Connection(_server, _user, _pass);
                }else if (conn.CONN_ERROR_TYPE == IMConst.IM_ERR_TYPE.SERVER_DOWN)
                {
                    // While the server is down, each tick adds one. Every 20th tick, about 40 s, a
                    // disconnected link is reopened; on a 40th tick, a link that is not
                    // disconnected is closed instead.
                    tryConnectCount += 1;
                    if (tryConnectCount % 20 == 0 && conn.XmppCon.XmppConnectionState == agsXMPP.XmppConnectionState.Disconnected)
                    {
                        conn.CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.NONE;
                        conn.XmppCon.Open();
                    }
                    else if (tryConnectCount % 40 == 0 && conn.XmppCon.XmppConnectionState != agsXMPP.XmppConnectionState.Disconnected)
                    {
                        conn.XmppCon.Close();
                    }
                }
                else if (conn.CONN_ERROR_TYPE != IMConst.IM_ERR_TYPE.MAUL && 
                    conn.XmppCon.XmppConnectionState == agsXMPP.XmppConnectionState.Disconnected)
                {
                    // Any other error except MAUL reopens a disconnected link, but REPLACED
                    // returns early and leaves the link closed.
                    if (conn.CONN_ERROR_TYPE == IMConst.IM_ERR_TYPE.REPLACED) return;
                        conn.CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.NONE;
                        conn.XmppCon.Open();
                }
            
        }


        /// <summary>
        /// 登陆成功
        /// </summary>
        /// <param name="sender"></param>
        void XmppCon_OnLogin(object sender)
        {
            checkTimer.Interval = 2000; //2秒监控一次 ，保持心跳一致

            // Elapsed is detached before being attached, so repeated logins keep a single handler.
            // The error type and counter are then cleared for the new session.
            checkTimer.Elapsed -= checkTimer_Elapsed;
            checkTimer.Elapsed += checkTimer_Elapsed;
            checkTimer.Start();



            conn.CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.NONE;
            tryConnectCount = 0;

            // The four IQ gets for fileproxy, udp, tcp and group_raw_swap run on a separate
            // thread, so LoginOnEvent is raised without waiting for them.
            new Thread(() =>
            {
                util.Util.GetServerIQ("fileproxy", agsXMPP.protocol.client.IqType.get, conn.XmppCon, false);
                util.Util.GetServerIQ("udp", agsXMPP.protocol.client.IqType.get, conn.XmppCon, false);
                util.Util.GetServerIQ("tcp", agsXMPP.protocol.client.IqType.get, conn.XmppCon, false);
                util.Util.GetServerIQ("group_raw_swap", agsXMPP.protocol.client.IqType.get, conn.XmppCon, false);
            }).Start();

            if (LoginOnEvent != null)
            {
                LoginOnEvent(IMSession.Instance(), null);
            }

       }

        void XmppCon_OnAuthError(object sender, Element e)
        {
            conn.CONN_ERROR_TYPE = IMConst.IM_ERR_TYPE.AUTHOR_FAIL;

            if (LoginErrorEvent != null)
            {
                ReturnResult result = new ReturnResult();
                // The error args carry an empty message and the AUTHOR_FAIL name as the code.
                IMEventArgs args = new IMEventArgs(result.ReturnResultError("",IMConst.IM_ERR_TYPE.AUTHOR_FAIL.ToString()));

                LoginErrorEvent(IMSession.Instance(), args);
            }
        }

        void XmppCon_OnXmppConnectionStateChanged(object sender, agsXMPP.XmppConnectionState state)
        {
            if(IMApplication.Debug)
                Console.Write(" XmppConnectionState:" + state + "\r\n");
            // On disconnect, the online roster cache is cleared and an unavailable status for the
            // own bare JID is published. SessionStarted publishes an available status instead.
            if (state == agsXMPP.XmppConnectionState.Disconnected)
            {
                Manager.OnlineRosters.GetOnlineRosters().Clear();
                StatusBean _Status = new StatusBean(conn.XmppCon.MyJID.Bare, PresenceType.unavailable, 0, "Win", agsXMPP.protocol.client.ShowType.NONE);
                IMApplication.Instance().OnStatusEvent(this, _Status);
            }
            else if (state == agsXMPP.XmppConnectionState.SessionStarted)
            {
                StatusBean _Status = new StatusBean(conn.XmppCon.MyJID.Bare, PresenceType.available, 10, "Win", agsXMPP.protocol.client.ShowType.NONE);
                IMApplication.Instance().OnStatusEvent(this, _Status);
            }
        }
    }
}
