// Part of the stand-in for the company's IM server: its file proxy and UDP server, and the proxy's activation over XMPP (XEP-0065).
using agsXMPP.protocol.client;

namespace ImServer
{
    public partial class Server
    {
        const string ProxyJid = "127.0.0.1";   // the fileproxy server answered by querymediaserver
        FileProxy proxy;
        UdpFileServer udp;

        // <iq type=set to=proxy><query xmlns=bytestreams sid=SID><activate>target</activate></query> -> relay the pair
        [Iq("query", "http://jabber.org/protocol/bytestreams")]
        void ActivateBytestream(Client c, IQ iq)
        {
            string target = iq.FirstChild.SelectSingleElement("activate")?.Value;
            if (iq.To?.ToString() == ProxyJid && target != null && proxy.Activate(iq.FirstChild.GetAttribute("sid"), c.Jid.ToString(), target))
                Reply(c, iq, null);
            else
                ReplyError(c, iq, 404, "cancel", "item-not-found");
        }
    }
}
