/*
 * Tests one-to-one chat between SDK clients signed in to the test IM server. It covers delivery
 * and receipts, sync to a second device, offline storage with the history and recent-chat queries,
 * file and picture messages, read marks, revoking, burn after reading, and sending after the
 * session was replaced. Messages go out through the Send helper, whose returned id the tests match
 * in client events and in each client's local msg and msg_ids tables, read with Val and Num. Code
 * that must run on a given client goes through Run, with jids and ids passed as trailing arguments
 * that the delegate reads as a[0], a[1] and so on.
 */
using System.Collections;
using System.IO;
using System.Linq;
using agsXMPP;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    public class ChatTests : ServerTest
    {
        const string Alice = "alice@im.dravaza.local", Bob = "bob@im.dravaza.local";

        public ChatTests(ImServerFixture im) : base(im) { }

        // IMSession.SendMessage from the client's own jid; returns the message id
        static string Send(SdkClient c, string to, string text)
        {
            return (string)c.Run(a =>
            {
                IMSession s = IMSession.Instance();
                // The bean carries an empty id. The string SendMessage returns is used as the
                // message id, and it is empty once the session is gone (see the last test).
                return s.SendMessage(s.XmppConn.MyJID, new Jid((string)a[0]), new MessageBean("", s.IMUser, (string)a[0], "", "", IMConst.IM_MESSAGE_TYPE.chat, (string)a[1]), null);
            }, to, text);
        }

        [Fact]
        public void MessageIsDeliveredAndTheReceiptComesBack()
        {
            SdkClient alice = SignIn("alice", "alice123"), bob = SignIn("bob", "bob123");
            string id = Send(alice, Bob, "hello bob");
            Assert.NotEmpty(id);
            Assert.NotNull(bob.WaitFor("IMMessageEvent", id));
            Assert.NotNull(alice.WaitFor("IMReceiptMessageEvent", id));
            // The same id is matched in bob's message event and in alice's receipt event; the
            // receipt is then kept as receipt=1 in alice's msg_ids row.
            Assert.Equal(1, alice.Num("select receipt from msg_ids where msgid='" + id + "'"));
            // Bob stores the message under the sender's jid as account.
            Assert.Equal("hello bob", bob.Val("select content from msg where msgid='" + id + "' and account='" + Alice + "'"));
        }

        [Fact]
        public void MessageSentFromAnotherDeviceArrivesAsSync()
        {
            SdkClient alice = SignIn("alice", "alice123"), phone = NewClient("alice-phone");
            phone.Run(a =>
            {
                // The phone client is registered and connected by hand, as a second resource named
                // Phone for the same user on the server's HTTP port.
                SdkClient.Current.Register();
                return IMConn.Instance().Connection("http://127.0.0.1", (int)a[0], "alice", "alice123", "Phone");
            }, Im.Server.HttpPort);
            // The roster event shows that the phone's session is up before alice sends anything.
            Assert.NotNull(phone.WaitFor("IMRosterEvent", Bob));
            // The message goes to carol, not to the phone; the phone still gets a sync_message row
            // whose content includes the message id.
            string id = Send(alice, "carol@im.dravaza.local", "sent on the desktop");
            Assert.Contains(id, phone.Val("select content from msg where msgtype='sync_message'"));
        }

        [Fact]
        public void MessagesKeptWhileOfflineMakeTheHistoryAndTheRecentList()
        {
            SdkClient alice = SignIn("alice", "alice123");
            // All three messages are sent before bob signs in; the literal percent sign in the
            // second one is what the search below looks for.
            string one = Send(alice, Bob, "one"), two = Send(alice, Bob, "two is 100%"), three = Send(alice, Bob, "three");
            SdkClient bob = SignIn("bob", "bob123");
            Assert.NotNull(bob.WaitFor("IMMessageEvent", three));
            // The having clause yields a row only when bob holds exactly three messages, so two or
            // four stored rows fail the check.
            Assert.Equal("3", bob.Val("select count(*) from msg having count(*)=3"));
            // The newest local message, by row id, is the anchor for the "before" query.
            string last = bob.Val("select msgid from msg order by id desc limit 1");
            var r = JObject.Parse((string)bob.Run(a =>
            {
                var m = new Manager.Message();
                string aliceJid = (string)a[0];
                var res = new Hashtable
                {
                    ["all"] = m.GetChatMessageList(aliceJid), ["search"] = m.Search("chat", aliceJid, "100%"),
                    ["before"] = m.GetBeforeChatMessageList("chat", aliceJid, (string)a[1]), ["unknown"] = m.GetBeforeChatMessageList("chat", aliceJid, "no-such-id"),
                    ["recent"] = new Manager.Roster().GetLocalChatList(), ["byid"] = m.GetMessageListByID((string)a[2])
                };
                // Message one is edited and message two deleted only after the queries above have
                // been captured, so those queries see all three.
                m.UpdateMessageContent((string)a[2], "one, edited");
                res["edited"] = m.GetMessageContentByID((string)a[2]);
                m.DeleteLocalMessage(new MessageBean((string)a[3], "", "", "", "", IMConst.IM_MESSAGE_TYPE.chat, ""));
                res["left"] = m.GetChatMessageList(aliceJid).Count;
                return JsonConvert.SerializeObject(res);
            }, Alice, last, one, two));
            Assert.Equal(3, r["all"].Count());
            Assert.All(r["all"], row => Assert.Equal("0", (string)row["selfsend"]));
            // Searching for 100% matches only the second message, so the percent sign is taken
            // literally and not as a wildcard.
            Assert.Equal(two, (string)r["search"].Single()["id"]);
            // The two messages older than the newest come back, while an id that does not exist
            // gives null, not an empty list.
            Assert.Equal(2, r["before"].Count());
            Assert.Equal(JTokenType.Null, r["unknown"].Type);
            Assert.Equal("one", (string)r["byid"].Single()["content"]);
            var chat = r["recent"].Single(c => (string)c["from"] == Alice);
            Assert.Equal("Alice Wang", (string)chat["name"]);
            // The recent-chat entry for alice shows her display name and all three messages as
            // unread.
            Assert.Equal(3, (int)chat["unreadcount"]);
            Assert.Equal("one, edited", (string)r["edited"]);
            // After one of the three messages is deleted, two are left.
            Assert.Equal(2, (int)r["left"]);
        }

        [Fact]
        public void FileMessageIsUploadedThenDownloadedByTheReceiver()
        {
            SdkClient alice = SignIn("alice", "alice123"), bob = SignIn("bob", "bob123");
            // A unique temp file name keeps test runs from colliding.
            string path = Path.Combine(Path.GetTempPath(), "report-" + System.Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, "quarterly numbers");
            string id = Send(alice, Bob, "{file://" + path + "}");
            Assert.NotNull(bob.WaitFor("IMMessageEvent", id));
            string content = bob.Val("select content from msg where msgid='" + id + "'");
            Assert.Equal("[" + Path.GetFileName(path) + "]", (string)JObject.Parse(content)["summary"]);
            bob.Run(a =>
            {
                // The file manager is watched so that its receive-finished event reaches WaitFor.
                // The stored JSON is queued with AddReceive and downloaded by ReceiveFile.
                SdkClient.Current.Watch(IMSession.Instance().FileMananger);
                UserFileMgr.AddReceive(JObject.Parse((string)a[0]));
                UserFileMgr.ReceiveFile();
                return null;
            }, content);
            Assert.NotNull(bob.WaitFor("IMReceiveFinishEvent"));
            // The received copy lands in bob's FileDir under the original file name.
            Assert.Equal("quarterly numbers", (string)bob.Run(a => File.ReadAllText(IMSession.Instance().FileDir + "\\" + a[0]), Path.GetFileName(path)));
            var files = JArray.Parse((string)alice.Run(a => JsonConvert.SerializeObject(new Manager.Message().QueryChatFileList((string)a[0], "", "")), Bob));
            Assert.Equal(Path.GetFileName(path), (string)files.Single()["FileName"]);
            // a file from an account the server does not know is listed without a sender name
            var unknown = JArray.Parse((string)alice.Run(a =>
            {
                // A file message from an account the server doesn't know is inserted straight into
                // alice's local store; its listed from field must be empty.
                IMApplication.Instance().MDM.insert(new MessageBean("f-ghost", "ghost@im.dravaza.local", (string)a[0], "", "", IMConst.IM_MESSAGE_TYPE.chat, "{file://" + a[1] + "}"));
                return JsonConvert.SerializeObject(new Manager.Message().QueryChatFileList("ghost@im.dravaza.local", "", ""));
            }, Alice, path));
            Assert.Equal("", (string)unknown.Single()["from"]);

            // a picture token {[<md5>.png]} names a file of the sender's receive folder; the receiver's picture list links to it
            string pic = (string)alice.Run(a =>
            {
                // The picture is written into alice's own FileDir under a name made from an MD5
                // hash plus .png, which is the form the {[name]} token below refers to.
                string name = util.Util.GetMd5Hash("picture") + ".png";
                File.WriteAllBytes(IMSession.Instance().FileDir + "\\" + name, new byte[] { 137, 80, 78, 71 });
                return name;
            });
            // Bob stores the token as message_pic content.
            Send(alice, Bob, "{[" + pic + "]}");
            Assert.NotNull(bob.Val("select id from msg where content like '%message_pic%'"));
            var pics = JArray.Parse((string)bob.Run(a => JsonConvert.SerializeObject(new Manager.Message().QueryChatPicList((string)a[0], "")), Alice));
            // Takes the src URL out of the picture markup; downloading it must return the same
            // four bytes alice wrote.
            string url = System.Text.RegularExpressions.Regex.Match((string)pics.Single(), "src='([^']*)'").Groups[1].Value;
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, new System.Net.WebClient().DownloadData(url));
            // the picture's name is escaped in the markup
            Assert.Contains("name='Ann&#39;s day.png'", (string)bob.Run(a =>
            {
                IMApplication.Instance().MDM.insert(new MessageBean("p-named", (string)a[0], IMSession.Instance().IMUser, "", "", IMConst.IM_MESSAGE_TYPE.chat,
                    "{\"code\":\"message_pic\",\"data\":{\"url\":\"http://127.0.0.1/ann.png\",\"name\":\"Ann's day\",\"file_ext\":\"png\"}}"));
                return string.Join("", new Manager.Message().QueryChatPicList((string)a[0], ""));
            }, Alice));
        }

        [Fact]
        public void ReadMarkReachesTheSender()
        {
            SdkClient alice = SignIn("alice", "alice123"), bob = SignIn("bob", "bob123");
            string id = Send(alice, Bob, "please read");
            // Both copies start unread.
            Assert.Equal("0", bob.Val("select isread from msg where msgid='" + id + "'"));
            Assert.Equal("0", alice.Val("select isread from msg where msgid='" + id + "'"));
            // ReplyRead from bob for the chat with alice raises a read event on alice's side
            // naming bob and sets her stored copy to isread 1.
            bob.Run(a => { new Manager.Message().ReplyRead("chat", (string)a[0]); return null; }, Alice);
            Assert.NotNull(alice.WaitFor("IMMessageReadEvent", Bob));
            Assert.Equal(1, alice.Num("select isread from msg where msgid='" + id + "'"));
        }

        [Fact]
        public void RevokedMessageIsRemovedOnBothSidesAndOnlyBySender()
        {
            SdkClient alice = SignIn("alice", "alice123"), bob = SignIn("bob", "bob123");
            string id = Send(alice, Bob, "oops");
            Assert.Equal("oops", bob.Val("select content from msg where msgid='" + id + "'"));
            // The same revoke delegate is run on both clients. Bob, who is not the sender, gets
            // code 9999 and the message stays. Alice, the sender, gets 0000, which removes her
            // copy and then bob's through the revoke event.
            System.Func<object[], object> revoke = a => SdkClient.Call(cb => new Manager.Message().RevokeMessage("chat", (string)a[0], (string)a[1], cb));
            Assert.Contains("9999", (string)bob.Run(revoke, Alice, id));
            Assert.Equal(1, bob.Num("select count(*) from msg where msgid='" + id + "'"));
            Assert.Contains("0000", (string)alice.Run(revoke, Bob, id));
            Assert.Equal(0, alice.Num("select count(*) from msg where msgid='" + id + "'"));
            Assert.NotNull(bob.WaitFor("IMSARevokeMessage", Alice));
            Assert.Equal(0, bob.Num("select count(*) from msg where msgid='" + id + "'"));
        }

        [Fact]
        public void BurnAfterReadingDeletesTheReadCopy()
        {
            SdkClient alice = SignIn("alice", "alice123"), bob = SignIn("bob", "bob123");
            // OnOff must return true here; after that the message reaches bob with snap=1 in
            // msg_ids.
            Assert.True((bool)alice.Run(a => SnapChat.instance().OnOff((string)a[0]), Bob));
            string id = Send(alice, Bob, "secret");
            Assert.Equal("1", bob.Val("select b.snap from msg a join msg_ids b on a.msgid=b.msgid where a.msgid='" + id + "' and b.snap=1"));
            // DisposeTimeLong is set on SnapChat before SetDispose so that the shortened value
            // applies to this disposal.
            bob.Run(a => { SnapChat.DisposeTimeLong = 1; SnapChat.instance().SetDispose((string)a[0]); return null; }, id);
            Assert.NotNull(bob.WaitFor("IMDisposeMessageEvent", id));
            Assert.Equal(0, bob.Num("select count(*) from msg where msgid='" + id + "'"));
        }

        [Fact]
        public void SendingAfterBeingSignedOutElsewhereIsAnError()
        {
            SdkClient first = SignIn("alice", "alice123");
            SignIn("alice", "alice123");   // the same resource again: the server ends the first session
            Assert.NotNull(first.WaitFor("IMErrorEvent", "REPLACED"));
            // Send returns an empty id because the replaced session can no longer send, and the
            // client raises an error event with the offline text.
            Assert.Equal("", Send(first, Bob, "too late"));
            Assert.NotNull(first.WaitFor("IMErrorEvent", "您已离线或网络已断开"));
        }
    }
}
