/*
 * Drives group features end to end through SDK clients signed in to a test server. It covers group
 * chat with offline delivery, creating and updating groups, member changes, creator-only rights,
 * shared files, presence subscription, read marks, revocation and invitations. Each client runs
 * SDK code through Run, whose extra arguments reach the lambda as the array a. SdkClient.Call
 * turns a callback-style SDK method into the result the tests read as a JSON string. WaitFor
 * returns the first recorded event text of that name containing the given fragment, or null once
 * its timeout passes. Groups 1001 and 1002 already exist on the server.
 */
using System;
using System.Linq;
using System.Collections;
using System.IO;
using System.Threading;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.Manager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    public class GroupTests : ServerTest
    {
        public GroupTests(ImServerFixture im) : base(im) { }

        // SendMessage to a group from the given user's client; returns the message id
        static string SendToGroup(SdkClient c, string groupid, string text)
        {
            // a[0] is the group id and a[1] the text. The recipient is the group id joined to the
            // server domain, and the message type is groupchat.
            return (string)c.Run(a =>
            {
                var me = IMSession.Instance().XmppConn.MyJID;
                // The message id argument is left empty. The id the tests match events against is
                // the value SendMessage returns, and the caller checks that it is not empty.
                var bean = new MessageBean("", me.Bare, a[0] + "@im.dravaza.local", "", "", IMConst.IM_MESSAGE_TYPE.groupchat, (string)a[1]);
                return IMSession.Instance().SendMessage(me, (string)a[0], bean, null);
            }, groupid, text);
        }

        [Fact]
        public void GroupChatReachesTheOtherMembersAndIsKeptForOfflineOnes()
        {
            SdkClient alice = SignIn("alice", "alice123"), bob = SignIn("bob", "bob123");
            string id = SendToGroup(alice, "1001", "hello Project X");
            Assert.NotEmpty(id);
            // In the member's event, From is the sender's bare JID while To is the bare group id
            // without a domain.
            Assert.Contains("\"From\":\"alice@im.dravaza.local\",\"To\":\"1001\"", bob.WaitFor("IMMessageEvent", id));
            // This member signs in only after the message was sent, yet still receives it, so the
            // server keeps group messages for members who were offline.
            SdkClient carol = SignIn("carol", "carol123");
            Assert.NotNull(carol.WaitFor("IMMessageEvent", id));
            string history = "";
            // Polls at most 50 times, 100 ms apart, which is about five seconds. The sleep sits in
            // the increment, so it runs only between tries. The loop stops as soon as the text
            // shows up.
            for (int i = 0; i < 50 && !history.Contains("hello Project X"); i++, Thread.Sleep(100))   // the SDK stores messages on a thread of its own
                history = (string)bob.Run(a => JsonConvert.SerializeObject(new Manager.Message().GetGroupMessageList("1001")));
            // Stored history uses a lowercase "from" key, unlike the "From" key in the live event.
            Assert.Contains("\"from\":\"alice@im.dravaza.local\"", history);
        }
    
        [Fact]
        public void NewGroupReachesItsMemberWhoSeesItInQuery()
        {
            SdkClient alice = SignIn("alice", "alice123"), bob = SignIn("bob", "bob123");
            // A returncode of "0000" marks success; a refusal comes back as "9999" in the
            // creator-only test.
            Assert.Contains("\"returncode\":\"0000\"", (string)alice.Run(a => SdkClient.Call(cb => new Group().New("Launch", new[] { "bob@im.dravaza.local" }, cb))));
            Assert.NotNull(bob.WaitFor("IMGroupEvent_Join", "\"GroupName\":\"Launch\""));
            // Query lists the caller's groups with its role; a plain member sees "member" and an
            // empty post.
            Assert.Contains("\"GroupName\":\"Launch\",\"GroupPost\":\"\",\"GroupRole\":\"member\"", (string)bob.Run(a => SdkClient.Call(cb => new Group().Query(cb))));
        }

        [Fact]
        public void UpdateAndMemberChangesReachTheOtherMember()
        {
            SdkClient alice = SignIn("alice", "alice123"), bob = SignIn("bob", "bob123");
            alice.Run(a => SdkClient.Call(cb => new Group().Update(new GroupBean { GroupId = "1001", GroupName = "Project Y" }, cb)));
            Assert.NotNull(bob.WaitFor("IMGroupEvent_Update"));
            // GetInfo answers synchronously with a Hashtable whose "data" entry is a GroupBean.
            // The member reads the new name only after the update event has arrived.
            Assert.Equal("Project Y", bob.Run(a => ((GroupBean)new Group().GetInfo("1001")["data"]).GroupName));
            alice.Run(a => SdkClient.Call(cb => new Group().Invite("1001", "dave@im.dravaza.local", cb)));
            Assert.NotNull(bob.WaitFor("IMGroupEvent_Member_Join", "\"EmployeeId\":\"dave@im.dravaza.local\""));
            alice.Run(a => SdkClient.Call(cb => new Group().removeMemeber("1001", "dave@im.dravaza.local", cb)));
            Assert.NotNull(bob.WaitFor("IMGroupEvent_Member_Exit", "\"EmployeeId\":\"dave@im.dravaza.local\""));
            // This user was removed while offline and, after signing in, still gets the ForceExit
            // notice for group 1001.
            SdkClient dave = SignIn("dave", "dave123");
            Assert.NotNull(dave.WaitFor("IMGroupEvent_ForceExit", "\"GroupId\":\"1001\""));
            // The note is set by the member on his own entry, and the creator sees it as
            // EmployeeNote in Member_Modify.
            bob.Run(a => SdkClient.Call(cb => new Group().UpdateMemeberNote(new StaffBean { Jid = "bob@im.dravaza.local", Name = "Bob" }, "1001", "on leave", cb)));
            Assert.NotNull(alice.WaitFor("IMGroupEvent_Member_Modify", "\"EmployeeNote\":\"on leave\""));
        }

        [Fact]
        public void OnlyTheCreatorMayUpdateTheGroup()
        {
            SdkClient bob = SignIn("bob", "bob123");
            // The reply is parsed into a Hashtable so that returncode and msg can be compared
            // exactly.
            var r = JsonConvert.DeserializeObject<Hashtable>((string)bob.Run(a => SdkClient.Call(cb => new Group().Update(new GroupBean { GroupId = "1001", GroupName = "Bob's" }, cb))));
            Assert.Equal("9999", r["returncode"]);
            Assert.Equal("Forbidden", r["msg"]);
        }
    
        [Fact]
        public void FileSentToTheGroupIsSharedDownloadedAndDeletedByItsSender()
        {
            SdkClient alice = SignIn("alice", "alice123"), bob = SignIn("bob", "bob123");
            // A GUID in "N" format (32 hex digits) keeps the file name unique. The download goes
            // to the same path with ".down" added.
            string path = Path.Combine(Path.GetTempPath(), "notes-" + Guid.NewGuid().ToString("N") + ".txt"), dest = path + ".down";
            File.WriteAllText(path, "shared notes");
            string id = SendToGroup(alice, "1001", "{file://" + path + "}");
            Assert.NotNull(bob.WaitFor("IMMessageEvent", id));
            var list = JObject.Parse((string)bob.Run(a => SdkClient.Call(cb => new Group().GetShareFileList("1001", 0, cb))));
            // Single throws unless exactly one entry has the file's name, and the unique name
            // guarantees at most one.
            var file = (JObject)list["data"].Single(f => (string)f["filename"] == Path.GetFileName(path));
            Assert.Equal("alice@im.dravaza.local", (string)file["addstaff"]);
            // addstaff is the uploader's JID, and selfsend is "0" because the member reading the
            // list did not send the file.
            Assert.Equal("0", (string)file["selfsend"]);

            bob.Run(a =>
            {
                var g = new Group();
                // Watch makes the client record this Group instance's events, so the download's
                // completion event can be waited on. Run returns null at once because completion
                // arrives as an event.
                SdkClient.Current.Watch(g);
                g.DownloadShareFile((string)a[0], "notes.txt", (string)a[1]);
                return null;
            }, (string)file["fileid"], dest);
            Assert.NotNull(bob.WaitFor("OnShareFileDownloadCompleted"));
            Assert.Equal("shared notes", File.ReadAllText(dest));

            // Deletion by a member who did not share the file is refused with "9999". The sender's
            // deletion returns "0000" and removes the file from the list.
            Assert.Contains("\"9999\"", (string)bob.Run(a => SdkClient.Call(cb => new Group().DelShareFile("1001", (string)a[0], cb)), (string)file["fileid"]));
            Assert.Contains("\"0000\"", (string)alice.Run(a => SdkClient.Call(cb => new Group().DelShareFile("1001", (string)a[0], cb)), (string)file["fileid"]));
            Assert.DoesNotContain(Path.GetFileName(path), (string)bob.Run(a => SdkClient.Call(cb => new Group().GetShareFileList("1001", 0, cb))));
        }
    
        [Fact]
        public void SubscribingToAGroupShowsItsMembersStates()
        {
            SdkClient alice = SignIn("alice", "alice123"), dave = SignIn("dave", "dave123");
            // Before subscribing, no status change for the other user arrives within 500 ms. After
            // SubscribeState on the group, one does.
            Assert.Null(dave.WaitFor("IMStatusChangeEvent", "alice@", 500));
            dave.Run(a => { new Group().SubscribeState("1001"); return null; });
            Assert.NotNull(dave.WaitFor("IMStatusChangeEvent", "alice@"));
        }

        // with neither IMGroupEvent_Exit nor IMGroupEvent subscribed, a removed member still gets IMGroupEvent_ForceExit
        [Fact]
        public void RemovedMemberGetsForceExitWithoutExitSubscribers()
        {
            SdkClient alice = SignIn("alice", "alice123"), bob = SignIn("bob", "bob123");
            // This New overload takes a single member JID string instead of an array.
            alice.Run(a => SdkClient.Call(cb => new Group().New("Removal", "bob@im.dravaza.local", cb)));
            // The new group's id is taken from the Join event as the digits after "GroupId":". If
            // nothing matches, Groups[1].Value is an empty string.
            string gid = System.Text.RegularExpressions.Regex.Match(bob.WaitFor("IMGroupEvent_Join", "Removal"), "\"GroupId\":\"(\\d+)\"").Groups[1].Value;
            bob.Ignore("IMGroupEvent_Exit");
            bob.Ignore("IMGroupEvent");
            alice.Run(a => SdkClient.Call(cb => new Group().removeMemeber((string)a[0], "bob@im.dravaza.local", cb)), gid);
            Assert.NotNull(bob.WaitFor("IMGroupEvent_ForceExit", "\"GroupId\":\"" + gid + "\""));
        }
    
        [Fact]
        public void MemberQuitsThenTheCreatorDissolvesTheGroup()
        {
            SdkClient alice = SignIn("alice", "alice123"), bob = SignIn("bob", "bob123");
            alice.Run(a => SdkClient.Call(cb => new Group().New("Short-lived", "bob@im.dravaza.local", cb)));
            string gid = System.Text.RegularExpressions.Regex.Match(bob.WaitFor("IMGroupEvent_Join", "Short-lived"), "\"GroupId\":\"(\\d+)\"").Groups[1].Value;
            // GetMembers lists the creator together with the invited member.
            string members = (string)bob.Run(a => SdkClient.Call(cb => new Group().GetMembers((string)a[0], cb)), gid);
            Assert.Contains("\"EmployeeId\":\"alice@im.dravaza.local\"", members);
            Assert.Contains("\"EmployeeId\":\"bob@im.dravaza.local\"", members);

            // A member's Quit yields Exit with State "exitgroup" for him and Member_Exit for the
            // creator. The creator's Remove then yields Exit with "deletegroup".
            bob.Run(a => SdkClient.Call(cb => new Group().Quit((string)a[0], cb)), gid);
            Assert.NotNull(bob.WaitFor("IMGroupEvent_Exit", "\"State\":\"exitgroup\""));
            Assert.NotNull(alice.WaitFor("IMGroupEvent_Member_Exit", "\"EmployeeId\":\"bob@im.dravaza.local\""));
            alice.Run(a => SdkClient.Call(cb => new Group().Remove((string)a[0], cb)), gid);
            Assert.NotNull(alice.WaitFor("IMGroupEvent_Exit", "\"State\":\"deletegroup\""));
            // After dissolution, a fresh Refresh of the creator's groups no longer contains the
            // name.
            Assert.DoesNotContain("Short-lived", (string)alice.Run(a => SdkClient.Call(cb => new Group().Refresh(cb))));
        }
    
        [Fact]
        public void GroupReadMarksAreCountedAndTheSenderRevokes()
        {
            SdkClient alice = SignIn("alice", "alice123"), bob = SignIn("bob", "bob123");
            string id = SendToGroup(alice, "1001", "please read");
            Assert.NotNull(bob.WaitFor("IMMessageEvent", id));
            // ReplyRead takes the chat type string, the group id and the message id.
            bob.Run(a => { new Manager.Message().ReplyRead("groupchat", "1001", (string)a[0]); return null; }, id);
            Assert.NotNull(alice.WaitFor("IMMessageReadEvent", "\"From\":\"1001\""));
            // The read list is compared as an exact JSON array, so its order matters. It holds the
            // sender first, then the member who replied read.
            Assert.Equal("[\"alice@im.dravaza.local\",\"bob@im.dravaza.local\"]",
                alice.Run(a => JsonConvert.SerializeObject(IMApplication.Instance().MDM.GetGroupMsgReadList("1001", (string)a[0])), id));

            // Revocation by the sender returns "0000". The member gets IMSARevokeMessage naming
            // the sender, and the id vanishes from his stored group messages.
            Assert.Contains("0000", (string)alice.Run(a => SdkClient.Call(cb => new Manager.Message().RevokeMessage("groupchat", "1001", (string)a[0], cb)), id));
            Assert.NotNull(bob.WaitFor("IMSARevokeMessage", "alice@im.dravaza.local"));
            Assert.DoesNotContain(id, (string)bob.Run(a => JsonConvert.SerializeObject(new Manager.Message().GetGroupMessageList("1001"))));
        }
    
        [Fact]
        public void InvitedUserJoinsWhenAcceptingWhereTheGroupAsks()
        {
            SdkClient alice = SignIn("alice", "alice123"), bob = SignIn("bob", "bob123");
            // Group 1002 adds an invited user only after that user calls AcceptInvite with the
            // group id and his own JID. Only then do the Join event (carrying the group name) and
            // the creator's Member_Join arrive.
            alice.Run(a => SdkClient.Call(cb => new Group().Invite("1002", "bob@im.dravaza.local", cb)));
            Assert.Contains("0000", (string)bob.Run(a => SdkClient.Call(cb => new Group().AcceptInvite("1002", "bob@im.dravaza.local", cb))));
            Assert.NotNull(bob.WaitFor("IMGroupEvent_Join", "Sales desk"));
            Assert.NotNull(alice.WaitFor("IMGroupEvent_Member_Join", "\"EmployeeId\":\"bob@im.dravaza.local\""));
        }
    }
}
