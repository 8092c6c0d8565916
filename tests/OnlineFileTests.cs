using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.extensions.bytestreams;
using agsXMPP.protocol.extensions.si;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.Manager;
using dravaza.sdk.win.util;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    /// <summary>Online file transfer between two signed-in clients (SI offer, SOCKS5 bytestreams, file proxy).</summary>
    public class OnlineFileTests : ServerTest
    {
        public OnlineFileTests(ImServerFixture im) : base(im) { }

        SdkClient alice, bob;

        static string TempFile(byte[] bytes)
        {
            // The only dot is the one before ".bin", so the name up to its first dot,
            // "online-<guid>", is unique and lets Offer find bob's request by it.
            string path = Path.Combine(Path.GetTempPath(), "online-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        // alice and bob signed in and recording their IMFile events; alice offers bob (full jid) a file of n random bytes
        // and bob gets the request; returns the guid of bob's OnlineFile
        string Offer(int n, out byte[] bytes)
        {
            bytes = new byte[n];
            new Random().NextBytes(bytes);
            return Offer(TempFile(bytes));
        }

        // the same with a file already there (offered by alice's offer(bobJid, path) instead of an OnlineFile when given);
        // bob's request is found by the file name up to its first dot
        string Offer(string path, Func<object[], object> offer = null)
        {
            alice = SignIn("alice", "alice123");
            bob = SignIn("bob", "bob123");
            // Recording starts before the offer so that bob's request event is not missed. Inside
            // Run, SdkClient.Current is the client of that AppDomain.
            foreach (var c in new[] { alice, bob })
                c.Run(a => { SdkClient.Current.Watch(IMSession.Instance().FileMananger); return null; });
            // This is the full jid with its resource, taken in bob's domain and passed to alice as
            // a string.
            string bobJid = (string)bob.Run(a => IMSession.Instance().XmppConn.MyJID.ToString());
            // The default offer returns FileName rather than the OnlineFile, so that only a string
            // comes back across the AppDomain boundary.
            alice.Run(offer ?? (a => new OnlineFile(new Jid((string)a[0]), (string)a[1]).FileName), bobJid, path);
            // For "folder-<guid>.folder.zip" the key is "folder-<guid>", so the second dot does
            // not matter.
            string request = bob.WaitFor("IMFileRequestEvent", Path.GetFileName(path).Split('.')[0]);
            Assert.NotNull(request);
            // A recorded event reads "EventName {json}", so the JSON starts after the first space.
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
                // Save starts the receive and LocalPath is read at once. The bytes are only
                // compared after the finish event.
                f.Save();
                return f.LocalPath;
            }, guid);
            // Events are recorded from the start, so alice's finish is still found after bob's
            // wait.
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
            // A second with no finish event is taken as the transfer never starting after the
            // refusal.
            Assert.Null(alice.WaitFor("IMSendFinishEvent", null, 1000));
        }

        // the caller zips a folder as "<name>.folder.zip" (FileHelper); bob's client unzips it into his receive folder
        [Fact]
        public void FolderTravelsZippedAndIsUnzipped()
        {
            byte[] bytes = new byte[3000];
            new Random().NextBytes(bytes);
            string folder = "folder-" + Guid.NewGuid().ToString("N");
            // The FOLDER_ZIP suffix is what marks the offer as a folder to the receiver.
            string zip = Path.Combine(Path.GetTempPath(), folder + FileHelper.FOLDER_ZIP);
            using (var z = ICSharpCode.SharpZipLib.Zip.ZipFile.Create(zip))
            {
                z.BeginUpdate();
                // The entry path decides the expected output, <receive>/<folder>/sub/data.bin.
                z.Add(TempFile(bytes), "sub/data.bin");
                z.CommitUpdate();
            }
            string guid = Offer(zip);
            string receive = (string)bob.Run(a =>
            {
                IMSession.Instance().FileMananger.Get((string)a[0]).Save();
                // FileDir is the receive folder that the zip is unpacked into.
                return IMSession.Instance().FileDir;
            }, guid);
            Assert.NotNull(bob.WaitFor("IMReceiveFinishEvent", null, 20000));
            // the received zip is deleted once unzipped
            for (int i = 0; i < 100 && File.Exists(Path.Combine(receive, folder + FileHelper.FOLDER_ZIP)); i++) System.Threading.Thread.Sleep(100);
            string file = Path.Combine(receive, folder, "sub", "data.bin");
            Assert.Equal(bytes, File.ReadAllBytes(file));
        }

        // alice withdraws her offer before bob saves it: bob's client gets the cancel IQ and reports the failure
        [Fact]
        public void SenderCancelReachesTheReceiver()
        {
            byte[] bytes;
            string guid = Offer(100, out bytes);
            alice.Run(a => { IMSession.Instance().FileMananger.Get((string)a[0]).Cancel(); return null; }, guid);
            // The text must match the receiver's failure message exactly.
            Assert.NotNull(bob.WaitFor("IMReceiveFailEvent", "对方取消了文件发送"));
        }

        // the SDK's sender offers no "fafaudp" stream host, so alice plays that sender by hand (an SI offer, then the stream host
        // and the UDP packets "SID|offset|bytes" up to "SID|-1|0"); bob's receiver writes them to his temp file, moved at the end
        [Fact]
        public void FileSentOverFafaUdpIsSaved()
        {
            byte[] bytes = new byte[3000];
            new Random().NextBytes(bytes);
            string guid = Offer(TempFile(bytes), a =>
            {
                var si = new SIIq(IqType.set, new Jid((string)a[0]));
                // This is a fresh SI id. The offer carries only the file's name and length, and no
                // stream host.
                si.SI.Id = Guid.NewGuid().ToString("N");
                si.SI.File = new agsXMPP.protocol.extensions.filetransfer.File(Path.GetFileName((string)a[1]), new FileInfo((string)a[1]).Length);
                IMSession.Instance().XmppConn.Send(si);
                return null;
            });
            string saved = (string)bob.Run(a =>
            {
                OnlineFile f = IMSession.Instance().FileMananger.Get((string)a[0]);
                f.Save();
                return f.LocalPath;
            }, guid);
            alice.Run(a =>
            {
                var conn = IMSession.Instance().XmppConn;
                var hosts = new ByteStreamIq(IqType.set, new Jid((string)a[0]));
                // The sid is the guid bob reported for the request, which is how his receiver ties
                // the stream host to the OnlineFile.
                hosts.Query.Sid = (string)a[1];
                // Host and port point at ImServer's UDP port, and the "mode" attribute on the only
                // stream host selects fafaudp.
                hosts.Query.AddStreamHost(new Jid(conn.MyJID.Bare + "/fafaudp"), "127.0.0.1", (int)a[2]);
                hosts.Query.GetStreamHosts()[0].SetAttribute("mode", "fafaudp");
                var used = new System.Collections.Concurrent.BlockingCollection<StreamHostUsed>();
                // The IQ result arrives on another thread, and the BlockingCollection hands bob's
                // StreamHostUsed to this one.
                conn.IqGrabber.SendIq(hosts, (s, iq, d) => used.Add(((ByteStream)iq.Query).StreamHostUsed), null);
                // This waits up to 10 s. If no answer comes, bobUdp stays null and the next line
                // throws.
                used.TryTake(out var bobUdp, 10000);
                // Bob's answer names the UDP endpoint he receives on, and every packet goes there.
                var to = new IPEndPoint(IPAddress.Parse(bobUdp.GetAttribute("host")), bobUdp.GetAttributeInt("port"));
                // The header text is encoded with Encoding.Default and the chunk's raw bytes are
                // appended after it.
                Action<string, byte[]> send = (head, data) => UdpClient.Send(new UDPData
                    { PkgData = new PackageData { Command = "10", IPRemote = to, Data = Encoding.Default.GetBytes(head).Concat(data).ToArray() } });
                byte[] file = (byte[])a[3];
                // The file goes in 1024-byte chunks. For 3000 bytes the offsets are 0, 1024 and
                // 2048, and the last chunk has 952 bytes.
                for (int offset = 0; offset < file.Length; offset += 1024)
                    send(a[1] + "|" + offset + "|", file.Skip(offset).Take(1024).ToArray());
                // Offset -1 with length 0 ends the stream, after which bob's temp file is moved.
                send(a[1] + "|-1|0", new byte[0]);
                return null;
            }, bob.Run(a => IMSession.Instance().XmppConn.MyJID.ToString()), guid, Im.Server.UdpPort, bytes);
            Assert.NotNull(bob.WaitFor("IMReceiveFinishEvent", null, 10000));
            Assert.Equal(bytes, File.ReadAllBytes(saved));
        }

        // none of the stream hosts offered for the file can be reached: bob's client reports the failure
        [Fact]
        public void UnreachableStreamHostsFailTheReceive()
        {
            byte[] bytes;
            string guid = Offer(100, out bytes);
            string bobJid = (string)bob.Run(a => IMSession.Instance().XmppConn.MyJID.ToString());
            alice.Run(a =>
            {
                var bs = new ByteStreamIq(IqType.set, new Jid((string)a[0]));
                bs.Query.Sid = (string)a[1];
                // The port comes from FreePort, where nothing listens, so bob's connection to the
                // only stream host fails.
                bs.Query.AddStreamHost(IMSession.Instance().XmppConn.MyJID, "127.0.0.1", (int)a[2]);
                IMSession.Instance().XmppConn.Send(bs);
                return null;
            }, bobJid, guid, ImServerFixture.FreePort());
            Assert.NotNull(bob.WaitFor("IMReceiveFailEvent"));
        }

        [Fact]
        public void SendingAMissingFileFails()
        {
            SdkClient carol = SignIn("carol", "carol123");
            string error = (string)carol.Run(a =>
            {
                FileTransfer ft = new FileTransfer(IMSession.Instance().XmppConn);
                string failed = "";
                // The result is read straight after SendFile, so the test relies on OnFailed being
                // raised before SendFile returns. Otherwise "" is returned.
                ft.OnFailed += (s, e) => failed = ((FileTransfer)s).ErrorInfo;
                ft.SendFile(Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid().ToString("N")), new Jid("bob@im.dravaza.local/x"));
                return failed;
            });
            Assert.Equal("文件不存在", error);
        }
    }
}
