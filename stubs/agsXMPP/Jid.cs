// Stand-in for agsXMPP's Jid and FullJidComparer.
using System;
using System.Collections;

namespace agsXMPP
{
    public class Jid
    {
        public Jid(string jid)
        {
            jid = jid ?? "";
            int slash = jid.IndexOf('/');
            if (slash >= 0) { Resource = jid.Substring(slash + 1); jid = jid.Substring(0, slash); }
            int at = jid.IndexOf('@');
            if (at >= 0) { User = jid.Substring(0, at); jid = jid.Substring(at + 1); }
            Server = jid;
        }
        public Jid(string user, string server, string resource)
        {
            User = string.IsNullOrEmpty(user) ? null : user;
            Server = server;
            Resource = string.IsNullOrEmpty(resource) ? null : resource;
        }

        /// <summary>
        /// User, Server and Resource are read-only in this stub, unlike agsXMPP, where setting one
        /// of them rebuilds the jid.
        /// </summary>
        public string User { get; }
        public string Server { get; }
        public string Resource { get; }
        public string Bare { get { return User == null ? Server : User + "@" + Server; } }

        public bool Equals(object other, IComparer comparer) { return comparer.Compare(this, other) == 0; }
        public int CompareTo(object other) { return string.CompareOrdinal(ToString(), other?.ToString()); }
        public override string ToString() { return Resource == null ? Bare : Bare + "/" + Resource; }
    }

    internal static class Ns
    {
        internal const string Client = "jabber:client";
        internal const string Sasl = "urn:ietf:params:xml:ns:xmpp-sasl";
        internal const string Bind = "urn:ietf:params:xml:ns:xmpp-bind";
        internal const string Session = "urn:ietf:params:xml:ns:xmpp-session";
        internal const string Stanzas = "urn:ietf:params:xml:ns:xmpp-stanzas";
        internal const string Streams = "urn:ietf:params:xml:ns:xmpp-streams";
        internal const string Roster = "jabber:iq:roster";
        // the company's own extensions: Private + "org", "employee", "state", "friend", "group", "sendtime"
        internal const string Private = "http://im.private-en.com/namespace/";
        internal static string NewId() { return Guid.NewGuid().ToString("N").Substring(0, 16); }
    }
}

namespace agsXMPP.Collections
{
    public class FullJidComparer : IComparer
    {
        public int Compare(object x, object y) { return string.Compare(x?.ToString(), y?.ToString(), StringComparison.OrdinalIgnoreCase); }
    }
}
