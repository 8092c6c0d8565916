// Part of the stand-in for the company's IM server: its UDP server (probe 11, address query 21, STUN binding, file upload 30-32 and download 33-35).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ImServer
{
    public class UdpFileServer
    {
        private System.Net.Sockets.UdpClient udp;
        private volatile bool stopped;
        private readonly Dictionary<string, MemoryStream> files = new Dictionary<string, MemoryStream>();

        public void Start(int port)
        {
            udp = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Thread t = new Thread(Receive);
            t.IsBackground = true;
            t.Start();
        }

        public void Stop()
        {
            stopped = true;
            udp.Close();
        }

        private void Receive()
        {
            while (!stopped)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    byte[] b = udp.Receive(ref from);
                    if (b.Length >= 6 && IPAddress.NetworkToHostOrder(BitConverter.ToInt32(b, 2)) == b.Length - 6)
                        Command(Encoding.Default.GetString(b, 0, 2), b, from);
                    else if (b.Length >= 20 && b[0] == 0 && b[1] == 1)
                        Stun(b, from);
                }
                catch (Exception) { }
            }
        }

        // frames are those of dravaza.sdk.win.util.UdpClient: 2-byte command, 4-byte big-endian length, payload
        private void Reply(string cmd, byte[] data, IPEndPoint to)
        {
            byte[] b = new byte[data.Length + 6];
            Buffer.BlockCopy(Encoding.Default.GetBytes(cmd), 0, b, 0, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(data.Length)), 0, b, 2, 4);
            Buffer.BlockCopy(data, 0, b, 6, data.Length);
            udp.Send(b, b.Length, to);
        }

        private void Reply(string cmd, string text, IPEndPoint to)
        {
            Reply(cmd, Encoding.Default.GetBytes(text), to);
        }

        private MemoryStream File(string md5)
        {
            MemoryStream ms;
            if (!files.TryGetValue(md5, out ms))
                files[md5] = ms = new MemoryStream();
            return ms;
        }

        private void Command(string cmd, byte[] b, IPEndPoint from)
        {
            string text = Encoding.Default.GetString(b, 6, b.Length - 6);
            string[] parts = text.Split('|');
            switch (cmd)
            {
                case "11": // probe "0|x" -> "1|x"
                    if (text.StartsWith("0|"))
                        Reply(cmd, "1|" + text.Substring(2), from);
                    break;
                case "21": // the sender's address as seen here
                    Reply(cmd, from.Address + "|" + from.Port, from);
                    break;
                case "30": // md5|size|name -> md5|bytes already here (resume)
                case "32": // md5|size -> md5|bytes stored
                case "33": // md5 -> md5|size
                case "35": // md5|size -> md5|size
                    Reply(cmd, parts[0] + "|" + File(parts[0]).Length, from);
                    break;
                case "31": // md5|offset|<bytes> -> md5|offset
                    {
                        int second = Array.IndexOf(b, (byte)'|', Array.IndexOf(b, (byte)'|', 6) + 1);
                        MemoryStream ms = File(parts[0]);
                        ms.Position = long.Parse(parts[1]);
                        ms.Write(b, second + 1, b.Length - second - 1);
                        Reply(cmd, parts[0] + "|" + parts[1], from);
                    }
                    break;
                case "34": // md5|offset -> md5|offset|<up to 1 KB>, empty at the end
                    {
                        MemoryStream ms = File(parts[0]);
                        long offset = long.Parse(parts[1]);
                        int n = (int)Math.Max(0, Math.Min(1024, ms.Length - offset));
                        byte[] head = Encoding.Default.GetBytes(parts[0] + "|" + parts[1] + "|");
                        byte[] data = new byte[head.Length + n];
                        Buffer.BlockCopy(head, 0, data, 0, head.Length);
                        if (n > 0)
                            Buffer.BlockCopy(ms.GetBuffer(), (int)offset, data, head.Length, n);
                        Reply(cmd, data, from);
                    }
                    break;
            }
        }

        // STUN binding request (RFC 3489 header, 16-byte transaction id) -> binding response:
        // SOFTWARE (bytes 20-39), then MAPPED-ADDRESS (40-51) whose port and IPv4 sit at bytes 46-51,
        // where UdpClient.RefreshExternalIPAndPort_STUN reads them
        private void Stun(byte[] req, IPEndPoint from)
        {
            byte[] r = new byte[52];
            r[0] = 0x01; r[1] = 0x01;
            r[3] = 32;
            Buffer.BlockCopy(req, 4, r, 4, 16);
            r[20] = 0x80; r[21] = 0x22; r[23] = 16;
            Encoding.ASCII.GetBytes("ImServer standin", 0, 16, r, 24);
            r[41] = 0x01; r[43] = 8;
            r[45] = 0x01;
            r[46] = (byte)(from.Port >> 8); r[47] = (byte)from.Port;
            Buffer.BlockCopy(from.Address.GetAddressBytes(), 0, r, 48, 4);
            udp.Send(r, r.Length, from);
        }
    }
}
