// Part of the stand-in for the company's IM server: its file proxy (type fileproxy), a SOCKS5 bytestream proxy with activate (XEP-0065).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ImServer
{
    public class FileProxy
    {
        private TcpListener listener;
        // DST.ADDR (SHA1 of SID + initiator jid + target jid) -> the connections that asked for it
        private readonly Dictionary<string, List<Socket>> waiting = new Dictionary<string, List<Socket>>(StringComparer.OrdinalIgnoreCase);

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread t = new Thread(Accept);
            t.IsBackground = true;
            t.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (waiting)
            {
                foreach (List<Socket> l in waiting.Values)
                    foreach (Socket s in l)
                        s.Close();
                waiting.Clear();
            }
        }

        /// <summary>
        /// The XMPP server calls this for &lt;iq type=set to=proxy&gt;&lt;query sid&gt;&lt;activate&gt;target&lt;/activate&gt;:
        /// sid = query/@sid, initiator = the iq's sender (full jid), target = the activate text.
        /// Relays the two connections both ways; false when they are not both connected.
        /// </summary>
        public bool Activate(string sid, string initiator, string target)
        {
            string hash;
            using (SHA1 sha = SHA1.Create())
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sid + initiator + target))).Replace("-", "");
            List<Socket> pair;
            lock (waiting)
            {
                if (!waiting.TryGetValue(hash, out pair) || pair.Count < 2)
                    return false;
                waiting.Remove(hash);
            }
            Relay(pair[0], pair[1]);
            Relay(pair[1], pair[0]);
            return true;
        }

        private void Accept()
        {
            while (true)
            {
                Socket s;
                try { s = listener.AcceptSocket(); }
                catch (Exception) { return; }
                Thread t = new Thread(() => Handshake(s));
                t.IsBackground = true;
                t.Start();
            }
        }

        private static byte[] Read(Socket s, int n)
        {
            byte[] b = new byte[n];
            for (int got = 0, r; got < n; got += r)
                if ((r = s.Receive(b, got, n - got, SocketFlags.None)) == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);
            return b;
        }

        // greeting (VER NMETHODS METHODS) -> no auth; CONNECT to DST.ADDR of type domain -> success echoing the address
        private void Handshake(Socket s)
        {
            try
            {
                Read(s, Read(s, 2)[1]);
                s.Send(new byte[] { 5, 0 });
                byte[] h = Read(s, 5);
                byte[] addr = Read(s, h[4]);
                byte[] port = Read(s, 2);
                if (h[1] != 1 || h[3] != 3)
                    throw new SocketException((int)SocketError.OperationNotSupported);
                byte[] reply = new byte[7 + addr.Length];
                reply[0] = 5; reply[3] = 3; reply[4] = (byte)addr.Length;
                Buffer.BlockCopy(addr, 0, reply, 5, addr.Length);
                Buffer.BlockCopy(port, 0, reply, 5 + addr.Length, 2);
                lock (waiting)
                {
                    string hash = Encoding.ASCII.GetString(addr);
                    if (!waiting.ContainsKey(hash))
                        waiting[hash] = new List<Socket>();
                    waiting[hash].Add(s);
                }
                s.Send(reply);
            }
            catch (Exception)
            {
                s.Close();
            }
        }

        private static void Relay(Socket from, Socket to)
        {
            Thread t = new Thread(() =>
            {
                byte[] buf = new byte[8192];
                try
                {
                    for (int n; (n = from.Receive(buf)) > 0; )
                        to.Send(buf, n, SocketFlags.None);
                }
                catch (Exception) { }
                from.Close();
                to.Close();
            });
            t.IsBackground = true;
            t.Start();
        }
    }
}
