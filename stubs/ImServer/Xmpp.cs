// Part of the stand-in for the company's IM server: the XMPP server (stream, SASL PLAIN, bind, session, stanza routing).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.Xml;
using agsXMPP.Xml.Dom;
using ImServer.Data;

namespace ImServer
{
    // Marks an IQ handler `void M(Client c, IQ iq)` in any part of Server, chosen by the IQ's first child:
    // [Iq("query", "jabber:iq:roster")] matches tag and xmlns, [Iq("querymediaserver")] the tag in any xmlns.
    // A handler answers with Reply / ReplyError. get/set IQs that no handler takes get feature-not-implemented.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    class IqAttribute : Attribute
    {
        public readonly string Key;
        public IqAttribute(string tag, string ns = null) { Key = ns == null ? tag : tag + " " + ns; }
    }

    // One XMPP connection; User/Jid are set after SASL and bind, Presence after the initial presence.
    public class Client
    {
        internal readonly TcpClient Tcp;
        internal User User;
        internal Jid Jid;             // full jid after bind
        internal Presence Presence;   // last broadcast presence; null = not available
        internal readonly HashSet<string> Subscribed = new HashSet<string>();   // bare jids whose state this connection subscribed to
        internal Client(TcpClient tcp) { Tcp = tcp; }

        public void Send(string xml)
        {
            byte[] b = Encoding.UTF8.GetBytes(xml);
            try { lock (this) Tcp.GetStream().Write(b, 0, b.Length); } catch (Exception) { }
        }
        public void Send(Element e) { Send(e.ToString()); }
    }

    public partial class Server
    {
        const string SaslNs = "urn:ietf:params:xml:ns:xmpp-sasl", StanzaNs = "urn:ietf:params:xml:ns:xmpp-stanzas";
        TcpListener xmpp;
        readonly List<Client> clients = new List<Client>();   // bound connections
        readonly List<Client> conns = new List<Client>();     // all open connections
        readonly Dictionary<string, Action<Client, IQ>> iqHandlers = new Dictionary<string, Action<Client, IQ>>();

        void StartXmpp()
        {
            foreach (var m in typeof(Server).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
                foreach (var a in m.GetCustomAttributes<IqAttribute>())
                    iqHandlers[a.Key] = (Action<Client, IQ>)Delegate.CreateDelegate(typeof(Action<Client, IQ>), this, m);
            xmpp = new TcpListener(IPAddress.Loopback, XmppPort);
            xmpp.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient t;
                    try { t = xmpp.AcceptTcpClient(); } catch { return; }
                    var c = new Client(t);
                    lock (conns) conns.Add(c);
                    new Thread(() => Run(c)) { IsBackground = true, Name = "ImServer xmpp" }.Start();
                }
            }) { IsBackground = true, Name = "ImServer xmpp accept" }.Start();
        }

        void StopXmpp()
        {
            try { xmpp?.Stop(); } catch { }
            lock (conns) foreach (var c in conns) c.Tcp.Close();
        }

        // the bound connections of a bare or full jid (all of them for null)
        public List<Client> Online(string jid)
        {
            lock (clients)
                return clients.Where(c => jid == null || c.Jid.ToString() == jid || c.Jid.Bare == jid).ToList();
        }

        void Run(Client c)
        {
            var stream = c.Tcp.GetStream();
            try
            {
                var p = new StreamParser(stream);
                if (!OpenStream(c, p, Mechanisms())) return;
                Element e = p.ReadStanza();
                if (e == null) return;
                c.User = Authenticate(e);
                if (c.User == null)
                {
                    c.Send(Child(new Element("failure", SaslNs), new Element("not-authorized", SaslNs)));
                    while (p.ReadStanza() != null) { }
                    return;
                }
                c.Send(new Element("success", SaslNs));
                p = new StreamParser(stream);
                var features = new Element("features", StreamParser.StreamNs);
                features.AddChild(new Element("bind", "urn:ietf:params:xml:ns:xmpp-bind"));
                features.AddChild(new Element("session", "urn:ietf:params:xml:ns:xmpp-session"));
                if (!OpenStream(c, p, features)) return;
                while ((e = p.ReadStanza()) != null) Handle(c, e);
            }
            catch (Exception ex) when (!(ex is ThreadAbortException)) { if (!(ex is IOException || ex is ObjectDisposedException || ex is System.Xml.XmlException)) Console.Error.WriteLine("ImServer xmpp: " + ex); }
            finally { Drop(c); }
        }

        bool OpenStream(Client c, StreamParser p, Element features)
        {
            if (p.ReadHeader() == null) return false;
            c.Send(StreamParser.StreamHeader(null, Store.Domain, Guid.NewGuid().ToString("N").Substring(0, 8)) + features);
            return true;
        }

        static Element Mechanisms()
        {
            var m = new Element("mechanisms", SaslNs);
            m.AddChild(new Element("mechanism") { Value = "PLAIN" });
            return Child(new Element("features", StreamParser.StreamNs), m);
        }

        static Element Child(Element parent, Element child) { parent.AddChild(child); return parent; }

        // SASL PLAIN: authzid \0 user \0 password, checked against the users' jid and des
        User Authenticate(Element auth)
        {
            if (auth.TagName != "auth" || auth.GetAttribute("mechanism") != "PLAIN") return null;
            string[] parts;
            try { parts = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Value.Trim())).Split('\0'); } catch (FormatException) { return null; }
            if (parts.Length != 3) return null;
            var u = Store.FindUser(parts[1] + "@" + Store.Domain);
            return u != null && u.Des == parts[2] ? u : null;
        }

        void Drop(Client c)
        {
            bool bound;
            lock (conns) conns.Remove(c);
            lock (clients) bound = clients.Remove(c);
            if (bound && c.Presence != null)
            {
                c.Presence = null;
                var p = new Presence();
                p.SetAttribute("type", "unavailable");
                p.SetAttribute("from", c.Jid.ToString());
                BroadcastPresence(c, p);
            }
            c.Send("</stream:stream>");
            try { c.Tcp.Close(); } catch { }
        }

        void Handle(Client c, Element e)
        {
            if (c.Jid == null && !(e is IQ)) return;
            if (e is IQ iq) HandleIq(c, iq);
            else if (e is Message m) HandleMessage(c, m);
            else if (e is Presence p) HandlePresence(c, p);
        }

        void HandleIq(Client c, IQ iq)
        {
            var to = iq.To;
            if (c.Jid != null && to?.Resource != null && to.User != null && Store.FindUser(to.Bare) != null)
            {
                // to another user's connection (file transfer offers, stream hosts, their replies)
                iq.From = c.Jid;
                var target = Online(to.ToString()).FirstOrDefault();
                if (target != null) target.Send(iq);
                else if (iq.Type == IqType.get || iq.Type == IqType.set) ReplyError(c, iq, 503, "cancel", "service-unavailable");
                return;
            }
            if (iq.Type != IqType.get && iq.Type != IqType.set) return;
            var q = iq.FirstChild;
            Action<Client, IQ> h = null;
            if (q != null && (c.Jid != null || q.TagName == "bind") && !iqHandlers.TryGetValue(q.TagName + " " + q.Namespace, out h)) iqHandlers.TryGetValue(q.TagName, out h);
            if (h != null) h(c, iq);
            else ReplyError(c, iq, 501, "cancel", "feature-not-implemented");
        }

        // a result for iq, carrying child (may be null)
        public void Reply(Client c, IQ iq, Element child)
        {
            var r = new IQ { Type = IqType.result, Id = iq.Id, To = c.Jid };
            if (iq.To != null) r.SetAttribute("from", iq.GetAttribute("to"));
            if (child != null) r.AddChild(child);
            c.Send(r);
        }

        // an error for iq: the request's first child echoed, then <error code type><condition/>[<text/>]</error>
        public void ReplyError(Client c, IQ iq, int code, string type, string condition, string text = null)
        {
            var r = new IQ { Type = IqType.error, Id = iq.Id, To = c.Jid };
            if (iq.To != null) r.SetAttribute("from", iq.GetAttribute("to"));
            if (iq.FirstChild != null) r.AddChild(iq.FirstChild);
            var err = new Error();
            err.SetAttribute("code", code);
            err.SetAttribute("type", type);
            err.AddChild(new Element(condition, StanzaNs));
            if (text != null) err.Message = text;
            r.AddChild(err);
            c.Send(r);
        }

        [Iq("bind", "urn:ietf:params:xml:ns:xmpp-bind")]
        void Bind(Client c, IQ iq)
        {
            string res = iq.FirstChild.SelectSingleElement("resource")?.Value;
            c.Jid = new Jid(c.User.Jid + "/" + (string.IsNullOrEmpty(res) ? Guid.NewGuid().ToString("N").Substring(0, 8) : res));
            // a second sign-in of the same resource replaces the first
            foreach (var old in Online(c.Jid.ToString()))
            {
                var err = new agsXMPP.protocol.Error("conflict", "Replaced by new connection");
                old.Send(err);
                lock (clients) clients.Remove(old);
                old.Presence = null;
                try { old.Tcp.Close(); } catch { }
            }
            lock (clients) clients.Add(c);
            var bind = new Element("bind", "urn:ietf:params:xml:ns:xmpp-bind");
            bind.AddChild(new Element("jid") { Value = c.Jid.ToString() });
            Reply(c, iq, bind);
        }

        [Iq("session", "urn:ietf:params:xml:ns:xmpp-session")]
        void StartSession(Client c, IQ iq) { Reply(c, iq, null); }

        // chat and other messages: to a full jid's connection, else to every connection of the bare jid, else stored
        void HandleMessage(Client c, Message m)
        {
            var to = m.To;
            if (to == null || Store.FindUser(to.Bare) == null) return;
            m.From = c.Jid;
            OnChat(c, m);
            Push(to.ToString(), m);
        }

        // Delivers a stanza (from must be set) to a bare or full jid; a <message> for a user with no connection
        // (or whose full jid is gone) goes to the bare jid's connections or, failing those, to offline storage.
        public bool Push(string jid, Element stanza)
        {
            var targets = Online(jid);
            if (targets.Count == 0 && jid.Contains("/")) targets = Online(new Jid(jid).Bare);
            if (targets.Count == 0)
            {
                if (stanza is Message) Store.AddOffline(new Jid(jid).Bare, stanza);
                return false;
            }
            foreach (var t in targets)
                lock (stanza)
                {
                    stanza.SetAttribute("to", t.Jid.ToString());
                    t.Send(stanza);
                }
            return true;
        }
    }
}
