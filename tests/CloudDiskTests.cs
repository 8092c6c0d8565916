using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Manager;
using Newtonsoft.Json;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    public class CloudDiskTests : ServerTest
    {
        public CloudDiskTests(ImServerFixture im) : base(im) { }

        [Fact]
        public void ListThePrivateDiskAndAFolderThenDownloadAFile()
        {
            SdkClient alice = SignIn("alice", "alice123");
            dynamic r = JsonConvert.DeserializeObject((string)alice.Run(a =>
            {
                CloudDisk cd = new CloudDisk();
                SdkClient.Current.Watch(cd);
                Hashtable dirs = null, pub = null, files = null;
                cd.queryPrivateDisk(h => dirs = h);
                cd.queryPublicDisk(h => pub = h);
                CloudDiskBean docs = ((List<CloudDiskBean>)dirs["data"]).Find(d => d.Name == "Docs");
                cd.queryFileList(docs.Id, h => files = h);
                CloudFileBean f = ((List<CloudFileBean>)files["data"])[0];
                string dest = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                cd.DownloadFile(f, f.Name, dest);
                return JsonConvert.SerializeObject(new { dirs = ((IList)dirs["data"]).Count, pub = ((List<CloudDiskBean>)pub["data"])[0].Name, docs, f, dest });
            }));
            Assert.Equal(2, (int)r.dirs);
            Assert.Equal("Company", (string)r.pub);
            Assert.Equal("/Alice's disk/Docs", (string)r.docs.FullPath);
            Assert.Equal(1, (int)r.docs.ChildCount);
            Assert.Equal("plan.txt", (string)r.f.Name);
            Assert.Equal("txt", (string)r.f.Ext);
            Assert.NotNull(alice.WaitFor("OnFileDownloadCompleted"));
            Assert.Equal("Q1 plan: ship the SDK.", File.ReadAllText((string)r.dest));
        }
    }
}
