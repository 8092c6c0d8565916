// Part of the stand-in for the company's IM server: the server object the tests and Program start (HTTP + XMPP on 127.0.0.1).
using ImServer.Data;

namespace ImServer
{
    public partial class Server
    {
        public readonly Store Store;
        public int HttpPort, XmppPort, ProxyPort, UdpPort;

        public Server(string seedPath) { Store = new Store(seedPath); }

        public void Start(int httpPort, int xmppPort, int proxyPort, int udpPort)
        {
            HttpPort = httpPort; XmppPort = xmppPort; ProxyPort = proxyPort; UdpPort = udpPort;
            StartHttp();
            StartXmpp();
            (proxy = new FileProxy()).Start(proxyPort);
            (udp = new UdpFileServer()).Start(udpPort);
        }

        public void Stop()
        {
            StopHttp();
            StopXmpp();
            proxy.Stop();
            udp.Stop();
        }
    }
}
