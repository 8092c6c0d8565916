using System;
using System.Collections;
using System.IO;
using Newtonsoft.Json;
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
                File.WriteAllBytes(file, new byte[2048]);
                IMFile im = Client.IMSession.Instance().FileMananger;
                Hashtable folder = im.GetFileShowBean("bob@im.dravaza.local", dir);
                return JsonConvert.SerializeObject(new { file = im.GetFileShowBean("bob@im.dravaza.local", file), folder, dir, icon = File.Exists((string)folder["FileIcon"]) });
            }));
            Assert.Equal("report.pdf", (string)r.file.FileName);
            Assert.Equal("2.00KB", (string)r.file.Size);
            Assert.Equal("0", (string)r.file.Folder);
            Assert.Equal("1", (string)r.file.state);
            Assert.EndsWith("pdf.png", (string)r.file.FileIcon);
            Assert.Equal("文件夹:Album", (string)r.folder.FileName);
            Assert.Equal("1", (string)r.folder.Folder);
            Assert.Equal((string)r.dir, (string)r.folder.FilePath);
            Assert.Equal("1", (string)r.folder.state);
            Assert.True((bool)r.icon);
        }
    }
}
