// Stand-in for agsXMPP's XmppClientConnection and IqGrabber: an XMPP client over plain TCP (SASL PLAIN, bind, session).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using agsXMPP.net;
using agsXMPP.protocol.client;
using agsXMPP.protocol.extensions.caps;
using agsXMPP.protocol.iq.roster;
using agsXMPP.Xml;
using agsXMPP.Xml.Dom;

namespace agsXMPP
{
    public delegate void ObjectHandler(object sender);
    public delegate void XmlHandler(object sender, string xml);
    public delegate void ErrorHandler(object sender, Exception ex);
    public delegate void XmppElementHandler(object sender, Element e);
    public delegate void XmppConnectionStateHandler(object sender, XmppConnectionState state);
    public delegate void IqCB(object sender, IQ iq, object data);

    public enum XmppConnectionState { Disconnected, Connecting, Connected, StartSession, SessionStarted }

    public class XmppClientConnection
    {
        public delegate void RosterHandler(object sender, RosterItem item);

        readonly object sync = new object();
        TcpClient tcp, closing;
        NetworkStream stream;
        Timer keepAliveTimer;

        public XmppClientConnection()
        {
            ClientSocket = new BaseSocket();
            Capabilities = new Capabilities();
            IqGrabber = new IqGrabber(this);
            RosterManager = new RosterManager(this);
        }

        public BaseSocket ClientSocket { get; }
        public Capabilities Capabilities { get; }
        public IqGrabber IqGrabber { get; }
        public RosterManager RosterManager { get; }
        /// <summary>
        /// This stub never reads SocketConnectionType, AutoResolveConnectServer,
        /// EnableCapabilities, RegisterAccount, UseCompression or UseSSL, so setting them changes
        /// nothing. In agsXMPP they choose between a direct socket and BOSH, look up the connect
        /// server by SRV, add entity capabilities to presence, register the account in-band,
        /// compress the stream and use legacy SSL.
        /// </summary>
        public SocketConnectionType SocketConnectionType { get; set; }
        public XmppConnectionState XmppConnectionState { get; private set; }
        public Jid MyJID { get { return new Jid(Username, Server, Resource); } }
        public bool AutoResolveConnectServer { get; set; }
        public bool EnableCapabilities { get; set; }
        public bool KeepAlive { get; set; }
        public bool RegisterAccount { get; set; }
        public bool UseCompression { get; set; }
        public bool UseSSL { get; set; }
        public int Port { get; set; } = 5222;
        public int Priority { get; set; }
        public string ClientVersion { get; set; }
        public string ConnectServer { get; set; }
        public string Password { get; set; }
        public string Resource { get; set; }
        public string Server { get; set; }
        public string Username { get; set; }

        public event ErrorHandler OnError;
        public event ErrorHandler OnSocketError;
        public event IqHandler OnIq;
        public event IqHandler OnJIngleIq;
        public event MessageHandler OnMessage;
        public event PresenceHandler OnPresence;
        public event ObjectHandler OnClose;
        public event ObjectHandler OnLogin;
        public event ObjectHandler OnRosterEnd;
        public event RosterHandler OnRosterItem;
        public event XmlHandler OnReadXml;
        public event XmlHandler OnWriteXml;
        public event XmppConnectionStateHandler OnXmppConnectionStateChanged;
        public event XmppElementHandler OnAuthError;
        public event XmppElementHandler OnStreamError;

        // connects, authenticates and starts the session on a thread of its own; the events follow
        public void Open()
        {
            TcpClient old;
            lock (sync) old = tcp;
            if (old != null) { Write(old, "</stream:stream>"); Drop(old); }
            var c = new TcpClient();
            lock (sync) tcp = c;
            SetState(XmppConnectionState.Connecting);
            new Thread(() => Run(c)) { IsBackground = true, Name = "agsXMPP" }.Start();
        }

        // ends the stream; the socket closes when the server answers, or after a second
        public void Close()
        {
            TcpClient c;
            lock (sync)
            {
                c = tcp;
                if (c == null || closing == c) return;
                closing = c;
            }
            Write(c, "</stream:stream>");
            try { c.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
            Task.Delay(1000).ContinueWith(t => Drop(c));
        }

        public void Send(Element e)
        {
            TcpClient c;
            lock (sync) c = tcp;
            if (c != null) Write(c, e.ToString());
        }

        void Write(TcpClient c, string xml)
        {
            try
            {
                byte[] b = Encoding.UTF8.GetBytes(xml);
                lock (sync)
                {
                    if (c != tcp || stream == null) return;
                    stream.Write(b, 0, b.Length);
                }
                OnWriteXml?.Invoke(this, xml);
            }
            catch (Exception ex) { if (closing != c) OnError?.Invoke(this, ex); }
        }

        void SetState(XmppConnectionState s)
        {
            XmppConnectionState = s;
            OnXmppConnectionStateChanged?.Invoke(this, s);
        }

        void Drop(TcpClient c)
        {
            bool mine;
            lock (sync)
            {
                mine = tcp == c;
                if (mine)
                {
                    tcp = null;
                    stream = null;
                    keepAliveTimer?.Dispose();
                    keepAliveTimer = null;
                }
            }
            try { c.Close(); } catch (Exception) { }
            if (!mine) return;
            SetState(XmppConnectionState.Disconnected);
            OnClose?.Invoke(this);
        }

        void Run(TcpClient c)
        {
            try
            {
                c.Connect(string.IsNullOrEmpty(ConnectServer) ? Server : ConnectServer, Port);
                lock (sync)
                {
                    if (tcp != c) return;
                    stream = c.GetStream();
                }
                SetState(XmppConnectionState.Connected);
                StreamParser p = Restart(c);
                // PLAIN is sent without checking the mechanisms listed in the server's features,
                // which Restart reads and then discards. agsXMPP chooses its SASL mechanism from
                // that list.
                string plain = "\0" + Username + "\0" + Password;
                Write(c, "<auth xmlns='" + Ns.Sasl + "' mechanism='PLAIN'>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(plain)) + "</auth>");
                Element r = Next(p);
                if (r == null) return;
                if (r.TagName != "success")
                {
                    OnAuthError?.Invoke(this, r);
                    Write(c, "</stream:stream>");
                    return;
                }
                p = Restart(c);
                var bind = new IQ(IqType.set);
                bind.AddChild(new Element("bind", Ns.Bind));
                bind.FirstChild.AddChild(new Element("resource") { Value = Resource });
                if (Request(c, p, bind) == null) return;
                SetState(XmppConnectionState.StartSession);
                var session = new IQ(IqType.set);
                session.AddChild(new Element("session", Ns.Session));
                if (Request(c, p, session) == null) return;
                SetState(XmppConnectionState.SessionStarted);
                if (KeepAlive)
                    lock (sync) keepAliveTimer = new Timer(o => Write(c, " "), null, 30000, 30000);
                OnLogin?.Invoke(this);
                IqGrabber.SendIq(new RosterIq(IqType.get), OnRosterResult, null);
                while ((r = Next(p)) != null) Dispatch(r);
            }
            catch (Exception ex)
            {
                bool mine;
                lock (sync) mine = tcp == c && closing != c;
                if (mine)
                {
                    if (ex is SocketException || ex is IOException) OnSocketError?.Invoke(this, ex);
                    else OnError?.Invoke(this, ex);
                }
            }
            finally { Drop(c); }
        }

        // sends the stream header and reads the server's header and features
        StreamParser Restart(TcpClient c)
        {
            NetworkStream s;
            lock (sync) s = stream;
            var p = new StreamParser(s);
            Write(c, StreamParser.StreamHeader(Server, null, null));
            if (p.ReadHeader() == null) throw new EndOfStreamException();
            Next(p);
            return p;
        }

        // the next stanza; null at the end of the stream or on a stream error
        Element Next(StreamParser p)
        {
            Element e = p.ReadStanza();
            if (e == null)
            {
                OnReadXml?.Invoke(this, "</stream:stream>");
                return null;
            }
            OnReadXml?.Invoke(this, e.ToString());
            if (e is protocol.Error)
            {
                OnStreamError?.Invoke(this, e);
                return null;
            }
            return e;
        }

        // sends an IQ of the handshake and waits for its reply
        IQ Request(TcpClient c, StreamParser p, IQ iq)
        {
            iq.Id = Ns.NewId();
            Write(c, iq.ToString());
            Element r;
            while ((r = Next(p)) != null)
            {
                if (r is IQ reply && reply.Id == iq.Id)
                {
                    if (reply.Type == IqType.result) return reply;
                    OnError?.Invoke(this, new Exception(reply.FirstChild?.TagName + " failed: " + reply));
                    return null;
                }
            }
            return null;
        }

        void Dispatch(Element e)
        {
            try
            {
                if (e is IQ iq)
                {
                    // a reply awaited by IqGrabber goes to its callback only
                    if (!IqGrabber.Handle(iq)) OnIq?.Invoke(this, iq);
                }
                else if (e is Message m) OnMessage?.Invoke(this, m);
                else if (e is Presence pr) OnPresence?.Invoke(this, pr);
            }
            catch (Exception ex) { OnError?.Invoke(this, ex); }
        }

        void OnRosterResult(object sender, IQ iq, object data)
        {
            if (iq.Query is Roster r)
                foreach (RosterItem item in r.GetRoster()) OnRosterItem?.Invoke(this, item);
            OnRosterEnd?.Invoke(this);
            var p = new Presence();
            p.Priority = Priority;
            Send(p);
        }
    }

    public class IqGrabber
    {
        readonly XmppClientConnection conn;
        readonly Dictionary<string, KeyValuePair<IqCB, object>> pending = new Dictionary<string, KeyValuePair<IqCB, object>>();

        internal IqGrabber(XmppClientConnection conn) { this.conn = conn; }

        // sends iq; cb gets the result or error of the same id, with data
        public void SendIq(IQ iq, IqCB cb, object data)
        {
            if (string.IsNullOrEmpty(iq.Id)) iq.Id = Ns.NewId();
            if (cb != null) lock (pending) pending[iq.Id] = new KeyValuePair<IqCB, object>(cb, data);
            conn.Send(iq);
        }

        internal bool Handle(IQ iq)
        {
            if (iq.Id == null || (iq.Type != IqType.result && iq.Type != IqType.error)) return false;
            KeyValuePair<IqCB, object> w;
            lock (pending)
            {
                if (!pending.TryGetValue(iq.Id, out w)) return false;
                pending.Remove(iq.Id);
            }
            w.Key(conn, iq, w.Value);
            return true;
        }
    }
}
