// Part of the stand-in for the company's IM server: the XMPP server (placeholder until the stream code lands).
namespace ImServer
{
    public partial class Server
    {
        void StartXmpp() { }
        void StopXmpp() { }
    }
}
