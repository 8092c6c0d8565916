/*
 * Tests of departments, staff cards, profile edits and friends, run against the in-process
 * ImServer. Each test signs seed users into AppDomains of their own and runs Dept, Staff or Roster
 * code inside them through Run. It then checks either the JSON that Call returns or events
 * recorded and awaited with WaitFor. Some tests change the server directly through Im.Server (its
 * Store, or PushBusiness) to see how the client reacts. Each class gets one server fixture, so
 * data its tests change (departments, duties, passwords, friends) stays changed for the other
 * tests of that class.
 */
using System.Collections;
using dravaza.sdk.win.Manager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    /// <summary>
    /// Department tree, department presence and staff lookups, as seen by a signed-in client.
    /// </summary>
    public class OrganisationTests : ServerTest
    {
        public OrganisationTests(ImServerFixture im) : base(im) { }

        [Fact]
        public void DepartmentTreeComesFromTheCacheUntilForceRefresh()
        {
            SdkClient alice = SignIn("alice", "alice123");
            // Query answers with the whole department tree, so the top department's name shows up
            // in its JSON.
            Assert.Contains("\"DeptName\":\"Dravaza\"", (string)alice.Run(a => SdkClient.Call(cb => new Dept().Query(cb))));
            // LoadDept answers from the client's copy of the tree, which the next three assertions
            // check for name and employee count.
            string sub = (string)alice.Run(a => SdkClient.Call(cb => new Dept().LoadDept("100", cb)));
            Assert.Contains("\"DeptName\":\"R&D\"", sub);
            Assert.Contains("\"EmployeeCount\":2", sub);
            Assert.DoesNotContain("100-9999", sub);
            // The department goes straight into the server's store under its lock, with no push,
            // so the client's copy does not learn of it.
            lock (Im.Server.Store.Lock) Im.Server.Store.Depts.Add(new ImServer.Data.Dept { Id = "103", Name = "Support", Pid = "100", NoOrder = 4 });
            // Still served from the cached tree, so the new department is absent.
            Assert.DoesNotContain("Support", (string)alice.Run(a => SdkClient.Call(cb => new Dept().LoadDept("100", cb))));
            // A null callback is accepted here; the refresh is observed through the IMDeptEvent
            // awaited next instead.
            alice.Run(a => { new Dept().ForceRefresh(null); return null; });
            // Waiting for the event lets the first refresh finish before the next one starts.
            Assert.NotNull(alice.WaitFor("IMDeptEvent", "Dravaza"));
            Assert.Contains("\"DeptName\":\"Dravaza\"", (string)alice.Run(a => SdkClient.Call(cb => new Dept().ForceRefresh(cb))));
            // Only after the forced refresh does LoadDept list the department added to the store.
            Assert.Contains("Support", (string)alice.Run(a => SdkClient.Call(cb => new Dept().LoadDept("100", cb))));
        }

        [Fact]
        public void DeptPushReachesTheDeptManager()
        {
            SdkClient alice = SignIn("alice", "alice123");
            // A createDept business push in the department namespace is sent to alice's session,
            // as the server would send it on a real change.
            Im.Server.PushBusiness("alice@im.dravaza.local", null, "createDept", new JObject { ["deptid"] = "104" }, ns: ImServer.Server.DeptNs);
            // The test takes a recorded IMErrorEvent whose text names OnDeptAdd as proof that the
            // push reached the department manager's handler.
            Assert.NotNull(alice.WaitFor("IMErrorEvent", "OnDeptAdd"));
        }

        [Fact]
        public void SubscribingToADeptShowsItsOnlineStaffThenTheirSignOut()
        {
            SdkClient alice = SignIn("alice", "alice123"), dave = SignIn("dave", "dave123");
            // Before any subscription, alice gets no status change for dave within 500 ms, even
            // though he is signed in.
            Assert.Null(alice.WaitFor("IMStatusChangeEvent", "dave@", 500));
            // Subscribing to department 102's state is what makes the online staff of that
            // department visible to alice.
            alice.Run(a => { new Dept().SubscribeState("102"); return null; });
            Assert.NotNull(alice.WaitFor("IMStatusChangeEvent", "dave@"));
            // Clearing drops dave's earlier online event, so the next WaitFor can only match the
            // one his sign-out causes.
            alice.Clear();
            dave.SignOut();
            Assert.Contains("\"Status\":" + (int)agsXMPP.protocol.client.PresenceType.unavailable, alice.WaitFor("IMStatusChangeEvent", "dave@"));
            // After the unavailable presence, OnlineRosters no longer counts dave as online.
            Assert.Equal("False", alice.Run(a => OnlineRosters.IsOnline("dave@im.dravaza.local").ToString()));
        }

        [Fact]
        public void NewStaffPushFetchesTheirCard()
        {
            SdkClient alice = SignIn("alice", "alice123");
            // The newstaff push carries a JSON array of accounts in the employee namespace.
            Im.Server.PushBusiness("alice@im.dravaza.local", null, "newstaff", new JArray(new JObject { ["account"] = "dave" }), ns: ImServer.Server.EmployeeNs);
            Assert.NotNull(alice.WaitFor("IMStaffEvent_NewStaff"));
            // The card is fetched after the event fires, so the cache is polled up to 100 times at
            // 50 ms, about 5 s, for the staff_dave entry.
            Assert.NotNull(alice.Run(a => { for (int i = 0; i < 100 && IMApplication.Instance().Cache.get("staff_dave") == null; i++) System.Threading.Thread.Sleep(50); return IMApplication.Instance().Cache.get("staff_dave"); }));
        }

        [Fact]
        public void StaffOfADeptSearchPageAndCardWithTheMobileMasked()
        {
            SdkClient alice = SignIn("alice", "alice123");
            // With a null callback, the result of querying department 101 is seen only as an
            // IMStaffEvent that lists bob.
            alice.Run(a => { new Staff().Query("101", null); return null; });
            Assert.NotNull(alice.WaitFor("IMStaffEvent", "bob@im.dravaza.local"));
            // A search in department 100 with the given text, page 1, returns carol and leaves bob
            // out.
            string page = (string)alice.Run(a => SdkClient.Call(cb => new Staff().Query("100", "CKL", "1", cb)));
            Assert.Contains("carol@im.dravaza.local", page);
            Assert.DoesNotContain("bob@", page);
            // Count answers synchronously with a Hashtable whose data is 4 for department 100 with
            // an empty filter.
            Assert.Equal("4", (string)alice.Run(a => new Staff().Count("100", "", null)["data"].ToString()));
            var carol = JObject.Parse((string)alice.Run(a => JsonConvert.SerializeObject(new Staff().GetInfo("carol@im.dravaza.local"))));
            // Carol's mobile comes back as six asterisks, while bob's (checked below) comes back
            // in full, so masking differs from card to card.
            Assert.Equal("******", (string)carol["data"]["Mobile"]);
            Assert.Equal("Sales Manager", (string)carol["data"]["Duty"]);
            var bob = JObject.Parse((string)alice.Run(a => JsonConvert.SerializeObject(new Staff().GetInfo("bob@im.dravaza.local"))));
            Assert.Equal("13800000002", (string)bob["data"]["Mobile"]);
            // The full name joins the department path from the top department down with slashes.
            Assert.Equal("Dravaza/R&D", (string)alice.Run(a => new Staff().GetDeptFullName("bob@im.dravaza.local")["data"]));
        }
    }

    /// <summary>
    /// Changes to one's own profile, photo and password, and how other clients see them.
    /// </summary>
    public class ProfileTests : ServerTest
    {
        public ProfileTests(ImServerFixture im) : base(im) { }

        [Fact]
        public void ModifyReachesTheFriendsAndTheNextStaffCard()
        {
            SdkClient alice = SignIn("alice", "alice123"), bob = SignIn("bob", "bob123");
            // Bob reads alice's card before the change, so a stale cached duty would show up in
            // the last assertion.
            Assert.Contains("Engineer", (string)bob.Run(a => JsonConvert.SerializeObject(new Staff().GetInfo("alice@im.dravaza.local"))));
            // Modify takes a Hashtable of fields, and returncode 0000 means success.
            Assert.Equal("0000", (string)alice.Run(a => new Staff().Modify(new Hashtable { { "duty", "Architect" } })["returncode"]));
            Assert.NotNull(bob.WaitFor("IMStaffEvent_ModifyStaff", "alice@im.dravaza.local"));
            // Bob's next read of the card shows the new duty after the ModifyStaff event.
            Assert.Contains("Architect", (string)bob.Run(a => JsonConvert.SerializeObject(new Staff().GetInfo("alice@im.dravaza.local"))));
        }

        [Fact]
        public void SetPhotoGivesTheNextCardADownloadablePhoto()
        {
            SdkClient dave = SignIn("dave", "dave123"), alice = SignIn("alice", "alice123");
            string path = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllBytes(path, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
            // The file path goes in as a Run argument rather than being captured, because the
            // function runs in another AppDomain and must capture nothing.
            Assert.Equal("0000", (string)dave.Run(a => new Staff().SetPhoto((string)a[0])["returncode"], path));
            Assert.NotNull(dave.WaitFor("IMStaffEvent_ModifyStaff"));
            string url = (string)alice.Run(a => new Staff().GetUserPhotoUrl("dave@im.dravaza.local"));
            // Fetching the photo raises an IMMediaChangeEvent that carries the same URL
            // GetUserPhotoUrl returned.
            Assert.NotNull(alice.WaitFor("IMMediaChangeEvent", url));
            Assert.Contains(url, (string)dave.Run(a => JsonConvert.SerializeObject(new Staff().GetInfo("dave@im.dravaza.local"))));
            // The URL serves over plain HTTP exactly the bytes that were uploaded.
            Assert.Equal(System.IO.File.ReadAllBytes(path), new System.Net.WebClient().DownloadData(url));
        }

        [Fact]
        public void ModifyWithNothingIsRefused()
        {
            SdkClient alice = SignIn("alice", "alice123");
            // An empty Hashtable is refused, and the reason comes back in msg.
            Assert.Equal("提交数据不能为空", (string)alice.Run(a => new Staff().Modify(new Hashtable())["msg"]));
        }

        [Fact]
        public void ModifyPasswordNeedsTheOldOneThenSignsInWithTheNewOne()
        {
            SdkClient carol = SignIn("carol", "carol123");
            // A wrong old password gives returncode 9999 and leaves the password as it was.
            Assert.Equal("9999", (string)carol.Run(a => new Staff().ModifyPassword("wrong", "carol456")["returncode"]));
            Assert.Equal("0000", (string)carol.Run(a => new Staff().ModifyPassword("carol123", "carol456")["returncode"]));
            Assert.NotNull(carol.WaitFor("IMStaffEvent_ChangePassword"));
            // NewClient is used rather than SignIn because the helper asserts success; here the
            // old password must fail.
            Assert.StartsWith("IMErrorEvent", NewClient("carol-old").SignIn(Im.Http, "carol", "carol123"));
            // The helper asserts LoginOnEvent, so this line checks that the new password works.
            SignIn("carol", "carol456");
        }
    }

    public class FriendTests : ServerTest
    {
        public FriendTests(ImServerFixture im) : base(im) { }

        [Fact]
        public void FriendRequestAgreedShowsInBothRosters()
        {
            SdkClient alice = SignIn("alice", "alice123"), dave = SignIn("dave", "dave123");
            // AddFriend sends the request with a greeting and the group name the friend is filed
            // under.
            Assert.Contains("0000", (string)alice.Run(a => SdkClient.Call(cb => new Roster().AddFriend(new agsXMPP.Jid("dave@im.dravaza.local"), "hello dave", "Sales", cb))));
            Assert.NotNull(dave.WaitFor("IMRosterEvent_Request", "alice@im.dravaza.local"));
            Assert.Contains("0000", (string)dave.Run(a => SdkClient.Call(cb => new Roster().FriendAgree(new agsXMPP.Jid("alice@im.dravaza.local"), cb))));
            Assert.NotNull(alice.WaitFor("IMRosterEvent_Agree", "dave@im.dravaza.local"));
            // After agreeing, dave also receives a roster push of type query that names alice.
            Assert.Contains("\"Type\":\"query\"", dave.WaitFor("IMRosterEvent", "alice@im.dravaza.local"));
            Assert.Contains("dave@im.dravaza.local", (string)alice.Run(a => SdkClient.Call(cb => new Roster().Refresh(cb))));
            // Deleting the friend on alice's side sends dave an IMRosterEvent_Remove.
            Assert.Contains("0000", (string)alice.Run(a => SdkClient.Call(cb => new Roster().FriendDelete(new agsXMPP.Jid("dave@im.dravaza.local"), cb))));
            Assert.NotNull(dave.WaitFor("IMRosterEvent_Remove", "alice@im.dravaza.local"));
            // dave's refreshed roster has no friend left, and his cached list no longer holds alice
            dave.Run(a => SdkClient.Call(cb => new Roster().Refresh(cb)));
            Assert.Equal("", dave.Run(a => new Roster().GetRosterIds()));
        }

        [Fact]
        public void RejectWithoutARequestIsRefused()
        {
            SdkClient carol = SignIn("carol", "carol123");
            // Rejecting when dave has sent carol no request gives returncode 9999 and a message
            // saying so.
            var r = JObject.Parse((string)carol.Run(a => SdkClient.Call(cb => new Roster().FriendReject(new agsXMPP.Jid("dave@im.dravaza.local"), cb))));
            Assert.Equal("9999", (string)r["returncode"]);
            Assert.Contains("No friend request", (string)r["msg"]);
        }

        [Fact]
        public void FriendGroupAddedAndRenamed()
        {
            SdkClient bob = SignIn("bob", "bob123");
            // The new group is added, then renamed, in two separate calls that each must answer
            // 0000.
            Assert.Contains("0000", (string)bob.Run(a => SdkClient.Call(cb => new Roster().AddFriendGroup("Team", cb))));
            Assert.Contains("0000", (string)bob.Run(a => SdkClient.Call(cb => new Roster().RenameFriendGroup("Team", "Core", cb))));
            string groups = (string)bob.Run(a => SdkClient.Call(cb => new Roster().QueryFriendGroup(cb)));
            Assert.Contains("Core", groups);
            // The group query lists seed groups such as Colleagues alongside the renamed one, and
            // no longer the old name.
            Assert.Contains("Colleagues", groups);
            Assert.DoesNotContain("Team", groups);
        }
    }
}
