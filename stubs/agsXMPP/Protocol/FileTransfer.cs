// Stand-in for agsXMPP's file-transfer extensions: si, filetransfer, featureneg, x:data, bytestreams (with the SOCKS5 socket).
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using agsXMPP.net;
using agsXMPP.protocol.client;
using agsXMPP.protocol.extensions.featureneg;
using agsXMPP.protocol.extensions.filetransfer;
using agsXMPP.protocol.x.data;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.extensions.si
{
    // <si xmlns='http://jabber.org/protocol/si' id profile><file/><feature/></si>
    public class SI : Element
    {
        public SI() : base("si", "http://jabber.org/protocol/si") { }
        public string Id { get { return GetAttribute("id"); } set { SetAttribute("id", value); } }
        public string Profile { get { return GetAttribute("profile"); } set { SetAttribute("profile", value); } }
        public File File { get { return Child<File>(); } set { SetChild(value); } }
        public FeatureNeg FeatureNeg { get { return Child<FeatureNeg>(); } set { SetChild(value); } }
    }

    public class SIIq : IQ
    {
        public SIIq() { AddChild(new SI()); }
        public SIIq(IqType type, Jid to) : this() { Type = type; To = to; }
        public SI SI { get { return Child<SI>(); } }
    }
}

namespace agsXMPP.protocol.extensions.filetransfer
{
    // <file xmlns='http://jabber.org/protocol/si/profile/file-transfer' name size><range offset/></file>
    public class File : Element
    {
        internal File() : base("file", "http://jabber.org/protocol/si/profile/file-transfer") { }
        public File(string name, long size) : this() { SetAttribute("name", name); SetAttribute("size", size); }
        public string Name { get { return GetAttribute("name"); } }
        public long Size { get { return GetAttributeLong("size"); } }
        public Range Range { get { return Child<Range>(); } set { SetChild(value); } }
    }

    public class Range : Element
    {
        public Range() : base("range", "http://jabber.org/protocol/si/profile/file-transfer") { }
        public long Offset { get { return GetAttributeLong("offset"); } set { SetAttribute("offset", value); } }
    }
}

namespace agsXMPP.protocol.extensions.featureneg
{
    // <feature xmlns='http://jabber.org/protocol/feature-neg'><x xmlns='jabber:x:data'/></feature>
    public class FeatureNeg : Element
    {
        public FeatureNeg() : base("feature", "http://jabber.org/protocol/feature-neg") { }
        public Data Data { get { return Child<Data>(); } set { SetChild(value); } }
    }
}

namespace agsXMPP.protocol.x.data
{
    /// <summary>
    /// Only form and submit exist in this stub. agsXMPP's XDataFormType also has cancel and result,
    /// the other two form types of XEP-0004.
    /// </summary>
    public enum XDataFormType { form, submit }
    /// <summary>
    /// Only List_Single exists in this stub. agsXMPP's FieldType also names the other XEP-0004
    /// field types, such as Boolean, Hidden, Jid_Single and Text_Single.
    /// </summary>
    public enum FieldType { List_Single }

    // <x xmlns='jabber:x:data' type><field var type><option><value/></option><value/></field></x>
    public class Data : Element
    {
        public Data() : base("x", "jabber:x:data") { }
        public Data(XDataFormType type) : this() { Type = type; }
        public XDataFormType Type { get { return GetEnum<XDataFormType>(GetAttribute("type")); } set { SetAttribute("type", value.ToString()); } }
        public Field[] GetFields() { return Children<Field>(); }
        public void AddField(Field field) { AddChild(field); }
    }

    public class Field : Element
    {
        public Field() : base("field", "jabber:x:data") { }
        public Field(FieldType type) : this() { SetAttribute("type", type.ToString().ToLowerInvariant().Replace('_', '-')); }
        public string Var { get { return GetAttribute("var"); } set { SetAttribute("var", value); } }
        public Option AddOption() { var o = new Option(); AddChild(o); return o; }
        public Option[] GetOptions() { return Children<Option>(); }
        public string GetValue() { return GetTag("value"); }
        public void AddValue(string value) { AddChild(new Element("value") { Value = value }); }
    }

    public class Option : Element
    {
        internal Option() : base("option", "jabber:x:data") { }
        public string GetValue() { return GetTag("value"); }
        public void SetValue(string value) { SetTag("value", value); }
    }
}

namespace agsXMPP.protocol.extensions.bytestreams
{
    // <query xmlns='http://jabber.org/protocol/bytestreams' sid><streamhost/>...<streamhost-used/><activate/></query>
    public class ByteStream : Element
    {
        public ByteStream() : base("query", "http://jabber.org/protocol/bytestreams") { }
        public string Sid { get { return GetAttribute("sid"); } set { SetAttribute("sid", value); } }
        public StreamHostUsed StreamHostUsed { get { return Child<StreamHostUsed>(); } set { SetChild(value); } }
        public Activate Activate { get { return Child<Activate>(); } set { SetChild(value); } }
        public StreamHost[] GetStreamHosts() { return Children<StreamHost>(); }
        public void AddStreamHost(Jid jid, string host, int port)
        {
            var h = new StreamHost();
            h.SetAttribute("jid", jid.ToString());
            h.SetAttribute("host", host);
            h.SetAttribute("port", port);
            AddChild(h);
        }
    }

    public class ByteStreamIq : IQ
    {
        public ByteStreamIq() { AddChild(new ByteStream()); }
        public ByteStreamIq(IqType type, Jid to) : this() { Type = type; To = to; }
        public new ByteStream Query { get { return Child<ByteStream>(); } }
    }

    // <streamhost jid host port [mode]/>
    public class StreamHost : Element
    {
        public StreamHost() : base("streamhost", "http://jabber.org/protocol/bytestreams") { }
        public Jid Jid { get { return IQ.AsJid(GetAttribute("jid")); } }
        public string Host { get { return GetAttribute("host"); } }
        public int Port { get { return GetAttributeInt("port"); } }
    }

    // <streamhost-used jid [host port mode]/>
    public class StreamHostUsed : Element
    {
        internal StreamHostUsed() : base("streamhost-used", "http://jabber.org/protocol/bytestreams") { }
        public StreamHostUsed(Jid jid) : this() { SetAttribute("jid", jid.ToString()); }
        public Jid Jid { get { return IQ.AsJid(GetAttribute("jid")); } }
    }

    // <activate>target jid</activate>
    public class Activate : Element
    {
        public Activate(Jid jid) : base("activate", "http://jabber.org/protocol/bytestreams") { Value = jid.ToString(); }
    }

    // SOCKS5 bytestream socket: connects to a stream host (SyncConnect) or accepts the peer (Listen);
    // the address asked for is SHA1(SID + Initiator + Target) in hex, port 0
    public class JEP65Socket : BaseSocket
    {
        public Jid Initiator { get; set; }
        public Jid Target { get; set; }
        public string SID { get; set; }
        public Socket Socket { get { return sock; } }

        public bool SyncConnect()
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                IAsyncResult ar = s.BeginConnect(Address, Port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne((int)ConnectTimeout)) throw new SocketException((int)SocketError.TimedOut);
                s.EndConnect(ar);
                s.Send(new byte[] { 5, 1, 0 });
                if (Read(s, 2)[1] != 0) throw new Exception("SOCKS5 authentication refused");
                byte[] host = Encoding.ASCII.GetBytes(Hash());
                s.Send(new byte[] { 5, 1, 0, 3, (byte)host.Length }.Concat(host).Concat(new byte[] { 0, 0 }).ToArray());
                byte[] reply = Read(s, 5);
                Read(s, reply[4] + 2);
                if (reply[1] != 0) throw new Exception("SOCKS5 connect refused: " + reply[1]);
                Attach(s);
                return true;
            }
            catch (Exception ex)
            {
                s.Close();
                Fail(ex);
                return false;
            }
        }

        // accepts one peer on port and answers its SOCKS5 request
        public void Listen(int port)
        {
            var l = new TcpListener(IPAddress.Any, port);
            l.Start();
            new Thread(() =>
            {
                try
                {
                    Socket s = l.AcceptSocket();
                    l.Stop();
                    Read(s, Read(s, 2)[1]);
                    s.Send(new byte[] { 5, 0 });
                    byte[] req = Read(s, 5);
                    byte[] rest = Read(s, req[4] + 2);
                    s.Send(new byte[] { 5, 0, 0, 3, req[4] }.Concat(rest).ToArray());
                    Attach(s);
                }
                catch (Exception ex) { Fail(ex); }
            }) { IsBackground = true, Name = "JEP65Socket" }.Start();
        }

        string Hash()
        {
            using (var sha = SHA1.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(SID + Initiator + Target)).Select(b => b.ToString("x2")));
        }

        static byte[] Read(Socket s, int n)
        {
            var b = new byte[n];
            for (int got = 0; got < n;)
            {
                int r = s.Receive(b, got, n - got, SocketFlags.None);
                if (r <= 0) throw new SocketException((int)SocketError.ConnectionReset);
                got += r;
            }
            return b;
        }
    }
}
