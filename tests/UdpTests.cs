/*
 * Probes the UDP server, checks the external address it reports, and round-trips a file through
 * the UDP file service. The file test waits on both completion and failure callbacks, so a failed
 * transfer also ends the wait.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using dravaza.sdk.win.util;
using Selvoza.BusClass.Net.Udp;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    /// <summary>The UDP link and the UDP file service against ImServer's UDP server.</summary>
    public class UdpTests : ServerTest
    {
        public UdpTests(ImServerFixture im) : base(im) { }

        [Fact]
        public void UdpServerIsReachableAndTellsTheExternalAddress()
        {
            // On loopback the server sees the client's own address and listen port, so both ways
            // of refreshing must report those.
            Assert.True(UdpClient.TestUdpClientConnected("127.0.0.1", Im.Server.UdpPort));
            UdpClient.RefreshExternalIPAndPort("127.0.0.1", Im.Server.UdpPort);
            Assert.Equal("127.0.0.1", UdpClient.ExternalIPStr);
            Assert.Equal(UdpClient.ListenPort, UdpClient.ExternalPort);
            UdpClient.RefreshExternalIPAndPort_STUN("127.0.0.1", Im.Server.UdpPort);
            Assert.Equal("127.0.0.1", UdpClient.ExternalIPStr);
            Assert.Equal(UdpClient.ListenPort, UdpClient.ExternalPort);
        }

        [Fact]
        public void UploadedFileDownloadsBackIdentical()
        {
            var done = new BlockingCollection<object[]>();
            var svc = new UdpFileService("127.0.0.1", Im.Server.UdpPort);
            // Both callbacks put their sender's object array into the same queue, so a failure
            // shows up as a wrong message rather than a timeout.
            svc.OnComplete += (s, e) => done.Add((object[])s);
            svc.OnFailed += (s, e) => done.Add((object[])s);
            byte[] bytes = new byte[2560];
            new Random().NextBytes(bytes);
            string path = Path.Combine(Path.GetTempPath(), "udp-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(path, bytes);

            svc.UploadFile(path);
            object[] up;
            Assert.True(done.TryTake(out up, 20000));
            // The first element of the result is the message text, and the second is the MD5 that
            // identifies the file on the server.
            Assert.Equal("文件" + Path.GetFileName(path) + "发送完毕", up[0]);
            string md5 = (string)up[1];
            // Asking to download returns the file's size on the server, 2560 bytes.
            Assert.Equal(2560, svc.RequestDownloadFile(md5));
            svc.StartDownloadFile(md5, path + ".down");
            object[] down;
            Assert.True(done.TryTake(out down, 20000));
            Assert.Equal("文件" + Path.GetFileName(path) + ".down下载完毕", down[0]);
            // The downloaded copy must match the random bytes byte for byte.
            Assert.Equal(bytes, File.ReadAllBytes(path + ".down"));
        }
    }
}
