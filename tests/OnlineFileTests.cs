using System;
using System.IO;
using agsXMPP;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.Manager;
using dravaza.sdk.win.util;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    /// <summary>J22: online file transfer between two signed-in clients (SI offer, SOCKS5 bytestreams, file proxy).</summary>
    public class OnlineFileTests : ServerTest
    {
        public OnlineFileTests(ImServerFixture im) : base(im) { }

        SdkClient alice, bob;

        // alice and bob signed in and recording their IMFile events; alice offers bob (full jid) a file of n random bytes
        // and bob gets the request; returns the guid of bob's OnlineFile
        string Offer(int n, out byte[] bytes)
        {
            alice = SignIn("alice", "alice123");
            bob = SignIn("bob", "bob123");
            foreach (var c in new[] { alice, bob })
                c.Run(a => { SdkClient.Current.Watch(IMSession.Instance().FileMananger); return null; });
            string bobJid = (string)bob.Run(a => IMSession.Instance().XmppConn.MyJID.ToString());
            bytes = new byte[n];
            new Random().NextBytes(bytes);
            string path = Path.Combine(Path.GetTempPath(), "online-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(path, bytes);
            alice.Run(a => new OnlineFile(new Jid((string)a[0]), (string)a[1]).FileName, bobJid, path);
            string request = bob.WaitFor("IMFileRequestEvent", Path.GetFileName(path));
            Assert.NotNull(request);
            return (string)JObject.Parse(request.Substring(request.IndexOf(' ') + 1))["EventData"]["guid"];
        }

        [Fact]
        public void FileSentIsSavedWithIdenticalBytes()
        {
            byte[] bytes;
            string guid = Offer(5000, out bytes);
            string saved = (string)bob.Run(a =>
            {
                OnlineFile f = IMSession.Instance().FileMananger.Get((string)a[0]);
                f.Save();
                return f.LocalPath;
            }, guid);
            Assert.NotNull(bob.WaitFor("IMReceiveFinishEvent", null, 20000));
            Assert.NotNull(alice.WaitFor("IMSendFinishEvent", null, 10000));
            Assert.Equal(bytes, File.ReadAllBytes(saved));
        }

        [Fact]
        public void RefusedOfferIsReportedToTheSender()
        {
            byte[] bytes;
            string guid = Offer(100, out bytes);
            bob.Run(a => { IMSession.Instance().FileMananger.Get((string)a[0]).RefuseRecvFile(); return null; }, guid);
            Assert.NotNull(alice.WaitFor("IMReceiveRejectEvent"));
            Assert.Null(alice.WaitFor("IMSendFinishEvent", null, 1000));
        }

        [Fact]
        public void SendingAMissingFileFails()
        {
            SdkClient carol = SignIn("carol", "carol123");
            string error = (string)carol.Run(a =>
            {
                FileTransfer ft = new FileTransfer(IMSession.Instance().XmppConn);
                string failed = "";
                ft.OnFailed += (s, e) => failed = ((FileTransfer)s).ErrorInfo;
                ft.SendFile(Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid().ToString("N")), new Jid("bob@im.dravaza.local/x"));
                return failed;
            });
            Assert.Equal("文件不存在", error);
        }
    }
}
