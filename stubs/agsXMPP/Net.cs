// Stand-in for agsXMPP's sockets (agsXMPP.net): SocketConnectionType, BaseSocket.
using System;
using System.Net.Security;
using System.Net.Sockets;

namespace agsXMPP.net
{
    public enum SocketConnectionType { Direct }

    public class BaseSocket
    {
        public delegate void OnSocketDataHandler(object sender, byte[] data, int count);

        internal Socket sock;
        volatile bool connected;

        public string Address { get; set; }
        public int Port { get; set; }
        public long ConnectTimeout { get; set; } = 10000;
        public bool Connected { get { return connected; } }

        public event RemoteCertificateValidationCallback OnValidateCertificate;
        public event ObjectHandler OnConnect;
        public event ObjectHandler OnDisconnect;
        public event ErrorHandler OnError;
        public event OnSocketDataHandler OnReceive;

        public void Disconnect()
        {
            Socket s = sock;
            if (s == null) return;
            sock = null;
            connected = false;
            try { s.Close(); } catch (Exception) { }
            OnDisconnect?.Invoke(this);
        }

        // marks s connected, raises OnConnect and reads from it when someone listens to OnReceive
        internal void Attach(Socket s)
        {
            sock = s;
            connected = true;
            OnConnect?.Invoke(this);
            if (OnReceive != null) Receive(s, new byte[8192]);
        }

        void Receive(Socket s, byte[] buf)
        {
            try
            {
                s.BeginReceive(buf, 0, buf.Length, SocketFlags.None, ar =>
                {
                    int n;
                    try { n = s.EndReceive(ar); }
                    catch (Exception ex) { if (sock == s) Fail(ex); return; }
                    if (n <= 0) { if (sock == s) Disconnect(); return; }
                    OnReceive?.Invoke(this, buf, n);
                    Receive(s, buf);
                }, null);
            }
            catch (Exception ex) { if (sock == s) Fail(ex); }
        }

        internal void Fail(Exception ex)
        {
            OnError?.Invoke(this, ex);
            Disconnect();
        }
    }
}
