using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    /// <summary>stubs/ImServer started in-process on free ports of 127.0.0.1, with its seed data; one per test class.</summary>
    public class ImServerFixture : IDisposable
    {
        public readonly ImServer.Server Server;
        public readonly string Http;

        public ImServerFixture()
        {
            // CodeBase is a URI string, so it goes through Uri to get a file path; seed.json is
            // read from the folder of the test assembly.
            Server = new ImServer.Server(Path.Combine(Path.GetDirectoryName(new Uri(typeof(ImServerFixture).Assembly.CodeBase).LocalPath), "seed.json"));
            Server.Start(FreePort(), FreePort(), FreePort(), FreePort());
            Http = "127.0.0.1:" + Server.HttpPort;
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused port on loopback.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // The listener is stopped before returning so the server can bind the port itself.
            l.Stop();
            return port;
        }

        public void Dispose() { Server.Stop(); }
    }

    /// <summary>A test against ImServer: the users it signs in run in AppDomains of their own, signed out and unloaded after the test.</summary>
    [Collection("ImServer")]
    public abstract class ServerTest : IClassFixture<ImServerFixture>, IDisposable
    {
        protected readonly ImServerFixture Im;
        readonly List<KeyValuePair<SdkClient, AppDomain>> clients = new List<KeyValuePair<SdkClient, AppDomain>>();

        protected ServerTest(ImServerFixture im) { Im = im; }

        /// <summary>A client of its own AppDomain, signed in (asserted) as the seed user.</summary>
        protected SdkClient SignIn(string account, string password)
        {
            SdkClient c = NewClient(account);
            string r = c.SignIn(Im.Http, account, password);
            Assert.StartsWith("LoginOnEvent", r);
            return c;
        }

        protected SdkClient NewClient(string name)
        {
            AppDomain d;
            SdkClient c = SdkClient.Create(name, out d);
            // Kept so that Dispose can sign out and unload every client, including ones never
            // signed in.
            clients.Add(new KeyValuePair<SdkClient, AppDomain>(c, d));
            return c;
        }

        public void Dispose()
        {
            foreach (var c in clients)
            {
                // Each step has its own try, so a failed sign-out still lets the domain unload and
                // one client's failure doesn't skip the rest.
                try { c.Key.SignOut(); } catch (Exception) { }
                try { AppDomain.Unload(c.Value); } catch (Exception) { }
            }
        }
    }
}
