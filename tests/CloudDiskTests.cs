/*
 * Tests a signed-in client's cloud disk manager against the test server: listing the private and
 * public disks and a folder, uploading and downloading a file, replacing a file with a new
 * version, setting per-staff options, publishing, and the push raised when a file is shared. Each
 * test runs its CloudDisk calls inside alice's client with Run, serializes the results to JSON and
 * reads them back as a dynamic object for the asserts. The query methods hand a Hashtable to a
 * callback, and its data entry holds typed lists of CloudDiskBean or CloudFileBean.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Manager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    public class CloudDiskTests : ServerTest
    {
        public CloudDiskTests(ImServerFixture im) : base(im) { }

        [Fact]
        public void ListThePrivateDiskAndAFolder()
        {
            SdkClient alice = SignIn("alice", "alice123");
            dynamic r = JsonConvert.DeserializeObject((string)alice.Run(a =>
            {
                CloudDisk cd = new CloudDisk();
                Hashtable dirs = null, pub = null, files = null;
                // The callbacks store their Hashtables in locals that are used right away, so
                // these queries must have called back before they return.
                cd.queryPrivateDisk(h => dirs = h);
                cd.queryPublicDisk(h => pub = h);
                // The Docs folder is found by name, and its Id selects the folder whose files are
                // listed.
                CloudDiskBean docs = ((List<CloudDiskBean>)dirs["data"]).Find(d => d.Name == "Docs");
                cd.queryFileList(docs.Id, h => files = h);
                CloudFileBean f = ((List<CloudFileBean>)files["data"])[0];
                return JsonConvert.SerializeObject(new { dirs = ((IList)dirs["data"]).Count, pub = ((List<CloudDiskBean>)pub["data"])[0].Name, docs, f });
            }));
            Assert.Equal(2, (int)r.dirs);
            Assert.Equal("Company", (string)r.pub);
            // FullPath joins the disk name and the folder name; Docs holds one child, the file
            // plan.txt.
            Assert.Equal("/Alice's disk/Docs", (string)r.docs.FullPath);
            Assert.Equal(1, (int)r.docs.ChildCount);
            Assert.Equal("plan.txt", (string)r.f.Name);
            Assert.Equal("txt", (string)r.f.Ext);
        }

        [Fact]
        public void UploadAFileFindItInTheFolderThenDownloadIt()
        {
            SdkClient alice = SignIn("alice", "alice123");
            dynamic r = JsonConvert.DeserializeObject((string)alice.Run(a =>
            {
                // The download target is the source path plus .down, so the two files can be
                // compared byte for byte.
                string src = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin"), dest = src + ".down";
                byte[] bytes = new byte[5000];
                new Random().NextBytes(bytes);
                File.WriteAllBytes(src, bytes);
                CloudDisk cd = new CloudDisk();
                SdkClient.Current.Watch(cd);
                // Uploads into folder 3; the first entry of the returned list carries returncode
                // 0000 on success.
                var ret = cd.UploadFile("3", new List<string> { src }, null);
                Hashtable files = null;
                cd.queryFileList("3", h => files = h);
                CloudFileBean f = ((List<CloudFileBean>)files["data"]).Find(b => b.Name == Path.GetFileName(src));
                // The download is driven by the bean found in the listing, not by the local path.
                cd.DownloadFile(f, f.Name, dest);
                return JsonConvert.SerializeObject(new { ret = ret[0]["returncode"], f, src, dest });
            }));
            Assert.Equal("0000", (string)r.ret);
            // The listing reports the uploaded size of 5000 bytes and the signed-in user as owner.
            Assert.Equal(5000, (long)r.f.FileSize);
            Assert.Equal("alice", (string)r.f.Owner);
            Assert.NotNull(alice.WaitFor("OnFileUploadCompleted"));
            Assert.NotNull(alice.WaitFor("OnFileDownloadCompleted"));
            Assert.Equal(File.ReadAllBytes((string)r.src), File.ReadAllBytes((string)r.dest));
        }

        [Fact]
        public void UpdateAFileThenSetItsOptionsAndPublishIt()
        {
            SdkClient alice = SignIn("alice", "alice123");
            dynamic r = JsonConvert.DeserializeObject((string)alice.Run(a =>
            {
                // v2 is v1's path with 2.txt appended, for example x.txt becomes x.txt2.txt, so
                // the two names never clash.
                string v1 = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt"), v2 = v1 + "2.txt";
                File.WriteAllText(v1, "v1");
                File.WriteAllText(v2, "v2");
                CloudDisk cd = new CloudDisk();
                cd.UploadFile("3", new List<string> { v1 }, null);
                Hashtable files = null;
                cd.queryFileList("3", h => files = h);
                string id = ((List<CloudFileBean>)files["data"]).Find(b => b.Name == Path.GetFileName(v1)).Id;
                // After the update, the folder lists the new file's name in place of the old one.
                cd.UpdateFile(id, v2);
                cd.queryFileList("3", h => files = h);
                var names = ((List<CloudFileBean>)files["data"]).ConvertAll(b => b.Name);
                // getFileLastID gives the id of the newest version, which differs from the first
                // upload's id; the options and the publishing apply to that id.
                string last = (string)cd.getFileLastID(id)["data"];
                // Grants bob read access to the newest version.
                cd.setFileOpt(last, new List<Hashtable> { new Hashtable { { "staff", "bob" }, { "opt", "read" } } });
                return JsonConvert.SerializeObject(new
                {
                    id, last, names, v1 = Path.GetFileName(v1), v2 = Path.GetFileName(v2), bob = cd.getFileOpts(last, "bob")["data"],
                    mine = cd.getFileOpts(last)["data"], pub = cd.publishFile(last, "oa-7")
                });
            }));
            Assert.NotEqual((string)r.id, (string)r.last);
            Assert.Contains((string)r.v2, r.names.ToObject<List<string>>());
            Assert.DoesNotContain((string)r.v1, r.names.ToObject<List<string>>());
            Assert.Equal("read", (string)r.bob[0].opt);
            // Without a staff argument getFileOpts returns an empty list here, although bob holds
            // an option.
            Assert.Empty(r.mine);
            // The publish result echoes the id passed in as data.publishfileid.
            Assert.Equal("oa-7", (string)r.pub.data.publishfileid);
        }

        [Fact]
        public void AFileSharedPushRaisesTheMessageEvent()
        {
            SdkClient alice = SignIn("alice", "alice123");
            // A file-shared push from bob to alice is raised as an ordinary message event from
            // bob.
            Im.Server.PushBusiness("alice@im.dravaza.local", "bob@im.dravaza.local", "clouddisk-file-shared", new JObject { ["file_id"] = "ftp_1", ["file_name"] = "plan.txt" });
            Assert.NotNull(alice.WaitFor("IMMessageEvent", "\"From\":\"bob@im.dravaza.local\""));
        }
    }
}
