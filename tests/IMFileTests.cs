/*
 * Checks IMFile against a test server. It covers the display beans built for a local file and
 * folder, a static upload then an offline download with its finish and fail events, the send
 * events of a normal upload, and the message reported when the upload endpoint answers with an
 * HTML error page. Each test runs its SDK calls inside the signed-in client's Run and returns
 * JSON, which the test reads back through dynamic.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    public class IMFileTests : ServerTest
    {
        public IMFileTests(ImServerFixture im) : base(im) { }

        [Fact]
        public void ShowBeansOfAFileAndOfAFolder()
        {
            SdkClient alice = SignIn("alice", "alice123");
            dynamic r = JsonConvert.DeserializeObject((string)alice.Run(a =>
            {
                string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Album");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "report.pdf");
                // 2048 zero bytes, so the bean's Size reads "2.00KB", that is 2048 / 1024 = 2 with
                // two decimals.
                File.WriteAllBytes(file, new byte[2048]);
                IMFile im = Client.IMSession.Instance().FileMananger;
                // For a directory, FileName is a prefix plus the folder name, Folder is "1",
                // FilePath is the directory itself, and FileIcon names an existing file.
                Hashtable folder = im.GetFileShowBean("bob@im.dravaza.local", dir);
                return JsonConvert.SerializeObject(new { file = im.GetFileShowBean("bob@im.dravaza.local", file), folder, dir, icon = File.Exists((string)folder["FileIcon"]) });
            }));
            Assert.Equal("report.pdf", (string)r.file.FileName);
            Assert.Equal("2.00KB", (string)r.file.Size);
            Assert.Equal("0", (string)r.file.Folder);
            Assert.Equal("1", (string)r.file.state);
            // The icon is picked by extension, so a .pdf maps to a path ending in pdf.png.
            Assert.EndsWith("pdf.png", (string)r.file.FileIcon);
            Assert.Equal("文件夹:Album", (string)r.folder.FileName);
            Assert.Equal("1", (string)r.folder.Folder);
            Assert.Equal((string)r.dir, (string)r.folder.FilePath);
            Assert.Equal("1", (string)r.folder.state);
            Assert.True((bool)r.icon);
        }

        [Fact]
        public void StaticUploadThenDownloadTheFileOffline()
        {
            SdkClient alice = SignIn("alice", "alice123");
            dynamic r = JsonConvert.DeserializeObject((string)alice.Run(a =>
            {
                string src = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt"), dest = src + ".down";
                File.WriteAllText(src, "offline " + src);
                IMFile im = Client.IMSession.Instance().FileMananger;
                SdkClient.Current.Watch(im);
                Hashtable ret = im.StaticUploadFile(src);
                // StaticUploadFile returns a Hashtable whose "data" JObject carries the server
                // path. That path becomes the Url of an OfflineFile that downloads to dest when
                // Exec is called.
                string url = (string)((JObject)ret["data"])["path"];
                new Manager.OfflineFile(im.GetNetFileShowBean(url)) { Url = url, LocalPath = dest }.Exec();
                // The small text file makes CheckUploadChunk report a single chunk.
                return JsonConvert.SerializeObject(new { code = ret["returncode"], chunks = im.CheckUploadChunk(src), src, dest, url });
            }));
            Assert.Equal("0000", (string)r.code);
            Assert.Equal(1, (int)r.chunks);
            // The finish event is awaited before the contents are compared, because the download
            // ends asynchronously.
            Assert.NotNull(alice.WaitFor("IMReceiveFinishEvent"));
            Assert.Equal(File.ReadAllText((string)r.src), File.ReadAllText((string)r.dest));
            // a download that fails is reported as failed
            alice.Clear();
            // An empty Hashtable serves as the show bean, and "-missing" is added to both the URL
            // and the local path.
            alice.Run(a => { new Manager.OfflineFile(new Hashtable()) { Url = a[0] + "-missing", LocalPath = a[1] + "-missing" }.Exec(); return null; }, (string)r.url, (string)r.dest);
            Assert.NotNull(alice.WaitFor("IMReceiveFailEvent"));
            // Within 500 ms no finish event may follow the failure.
            Assert.Null(alice.WaitFor("IMReceiveFinishEvent", null, 500));
        }

        [Fact]
        public void UploadRaisesTheSendEvents()
        {
            SdkClient alice = SignIn("alice", "alice123");
            string md5 = (string)alice.Run(a =>
            {
                string src = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(src, "send events");
                IMFile im = Client.IMSession.Instance().FileMananger;
                SdkClient.Current.Watch(im);
                im.UploadFile(src);
                // The start event is matched on the file's MD5 hash as computed by
                // util.Util.GetMd5Hash.
                return util.Util.GetMd5Hash(src);
            });
            Assert.NotNull(alice.WaitFor("IMSendStartEvent", md5));
            Assert.NotNull(alice.WaitFor("IMSendProgressEvent", "\"ProgressPercentage\":100"));
            Assert.NotNull(alice.WaitFor("IMSendFinishEvent"));
        }

        [Fact]
        public void StaticUploadReportsAServerErrorPage()
        {
            int port = ImServerFixture.FreePort();
            var page = new HttpListener();
            page.Prefixes.Add("http://127.0.0.1:" + port + "/");
            page.Start();
            // BeginGetContext is called once, so the listener answers one request only. It drains
            // the request body, then writes an HTML error text instead of JSON.
            page.BeginGetContext(ar =>
            {
                var c = page.EndGetContext(ar);
                c.Request.InputStream.CopyTo(Stream.Null);
                byte[] b = Encoding.UTF8.GetBytes("<b>Fatal error</b>: Allowed memory size exhausted");
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }, null);
            SdkClient alice = SignIn("alice", "alice123");
            string msg = (string)alice.Run(a =>
            {
                // GetTempFileName creates an empty file, which gives the upload something to send.
                string src = Path.GetTempFileName();
                // Setting the session's Port sends this upload to the local listener instead of
                // the test server.
                Client.IMSession.Instance().Port = (int)a[0];
                return Client.IMSession.Instance().FileMananger.StaticUploadFile(src)["msg"];
            }, port);
            page.Close();
            // The SDK reports the non-JSON body through the fixed text it puts in msg.
            Assert.Equal("服务器错误！", msg);
        }
    }
}
