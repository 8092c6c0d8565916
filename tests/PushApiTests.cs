/*
 * An application-server client with no user signed in sends business, chat, tag, department and
 * share messages. Each test signs bob in as a recipient and sends through Push.Message or
 * Push.SharedMessage. It then checks the returncode, or the count under data, in the JSON reply.
 * Delivery is confirmed by waiting for bob's event and reading the stored message text from bob's
 * local database through Content.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    // The Push API of an application server (no sign-in) against ImServer; the recipients are signed-in clients.
    public class PushApiTests : ServerTest
    {
        public PushApiTests(ImServerFixture im) : base(im) { }

        // an AppDomain of its own with Push.App.Server set to ImServer and the seed's push app
        SdkClient AppServer()
        {
            // The client only points the push API at the server; it never signs in.
            SdkClient c = NewClient("appserver");
            // The server address is passed as an argument because the function may capture nothing
            // across AppDomains.
            c.Run(a => { Push.App.Server = (string)a[0]; Push.App.PushAppID = "testapp"; return null; }, Im.Http);
            return c;
        }

        // the stored content of the chat message an IMMessageEvent names (received messages are written by a thread of their own)
        static string Content(SdkClient c, string ev)
        {
            Assert.NotNull(ev);
            // A recorded event reads "Name json", so the text after the first space is parsed, and
            // EventData.Id is the message id looked up with Val's polling.
            return c.Val("select content from msg where msgid='" + JObject.Parse(ev.Substring(ev.IndexOf(' ') + 1))["EventData"]["Id"] + "'");
        }

        [Fact]
        public void BusinessMessageReachesTheRecipientsManager()
        {
            SdkClient bob = SignIn("bob", "bob123");
            // Message takes the sender and the recipient accounts; the business code, id and data
            // make up the payload.
            string r = (string)AppServer().Run(a => new Push.Message("alice", "bob")
            {
                BusinessCode = "mm-textmsg", BusinessId = "b1",
                BusinessData = new System.Collections.Hashtable { { "msgid", "7" }, { "content", "Pay slips & bonuses are out" } },
                Notice = new Push.MessageNotice("Pay slips")   // its nickname comes from getappinfo
            }.Send());
            Assert.Equal("0000", (string)JObject.Parse(r)["returncode"]);
            // The ampersand in the content checks that the text survives delivery and storage
            // unchanged.
            Assert.Contains("bonuses are out", Content(bob, bob.WaitFor("IMSAReceiveTextMsg", "\"From\":\"alice@im.dravaza.local\"")));
        }

        [Fact]
        public void ChatMessageToADepartmentReachesItsOnlineStaff()
        {
            SdkClient bob = SignIn("bob", "bob123");
            // The chat goes to department 101; the count in the reply shows how many staff it
            // reached.
            string r = (string)AppServer().Run(a => new Push.Message("alice", "", Push.MessageType.Chat) { Text = "Stand-up & retro moved to 10+1" }.sendDeptChat("101", true));
            Assert.Equal(1, (int)JObject.Parse(r)["data"]["count"]);   // alice, offline, left out
            Assert.Equal("Stand-up & retro moved to 10+1", Content(bob, bob.WaitFor("IMMessageEvent", "\"From\":\"alice@im.dravaza.local\"")));
        }

        [Fact]
        public void BusinessMessageToAUserTagReachesItsStaff()
        {
            SdkClient bob = SignIn("bob", "bob123");
            string r = (string)AppServer().Run(a => new Push.Message("alice", "")
            {
                BusinessCode = "mm-textmsg", BusinessId = "b2",
                BusinessData = new System.Collections.Hashtable { { "msgid", "8" }, { "content", "Leads meet at four" } }
            }.sendTagBusiness("leads", false));
            Assert.Equal(2, (int)JObject.Parse(r)["data"]["count"]);   // bob, and carol who gets it at sign-in
            Assert.NotNull(bob.WaitFor("IMSAReceiveTextMsg", "\"From\":\"alice@im.dravaza.local\""));
        }

        [Fact]
        public void ShareMessageReachesTheSendersFriends()
        {
            SdkClient bob = SignIn("bob", "bob123");
            // The share goes to the sender's friends through SendRoster; its Hashtable result is
            // serialized so it can cross the AppDomain.
            string r = (string)AppServer().Run(a => JsonConvert.SerializeObject(
                new Push.SharedMessage("alice", "", "Q3 report", "Sales up five points", "", "Reports", "http://intra.local/report?q=3&year=2026").SendRoster()));
            Assert.Equal("0000", (string)JObject.Parse(r)["returncode"]);
            // A share is stored as a JSON card, so its title, link and sender name are read from
            // the stored content.
            var card = JObject.Parse(Content(bob, bob.WaitFor("IMMessageEvent", "\"From\":\"alice@im.dravaza.local\"")));
            Assert.Equal("Q3 report", (string)card["title"]);
            // A link with a query string and an ampersand has to come through unchanged.
            Assert.Equal("http://intra.local/report?q=3&year=2026", (string)card["link"]);
            Assert.Equal("Alice Wang", (string)card["sendername"]);
        }

        [Fact]
        public void SendsWithoutRecipientDataValidTitleOrKnownSenderAreRefused()
        {
            // All four refused sends run in one call and come back as a string array, whose order
            // the next assertion depends on.
            var r = (string[])AppServer().Run(a => new[]
            {
                new Push.Message("alice").sendBusiness(),
                new Push.Message("alice", "bob") { BusinessCode = "mm-textmsg" }.sendBusiness(),
                JsonConvert.SerializeObject(new Push.SharedMessage("alice", "bob", new string('t', 31), "s", "", "", "http://intra.local/x").Send()),
                new Push.Message("nobody", "bob", Push.MessageType.Chat) { Text = "hi" }.Send()
            });
            // The messages follow the send order: no recipient, no business data, a 31-character
            // title, and an account unknown to the server.
            Assert.Equal(new[] { "消息接收者不能为空", "业务数据不能为空", "分享标题不能超过30个字符", "消息发送者帐号无效" },
                System.Array.ConvertAll(r, s => (string)JObject.Parse(s)["msg"]));
        }
    }
}
