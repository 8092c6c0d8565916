// Part of the stand-in for the company's IM server: `mono ImServer.exe <http> <xmpp> <proxy> <udp>` runs it until killed.
using System;
using System.IO;
using System.Threading;

namespace ImServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            var server = new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json"));
            server.Start(int.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2]), int.Parse(args[3]));
            Console.WriteLine("ImServer: http 127.0.0.1:{0}, xmpp {1}, proxy {2}, udp {3}", args[0], args[1], args[2], args[3]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
