/*
 * Tests how a signed-in SDK client handles server pushes and business queries, using a running
 * test IM server. It covers service-account messages and the deletion of one account's messages,
 * the service-account list and caches, broadcasts, notice replies and receipts, keyword changes
 * and client version checks. Each test signs a user in and then drives the server through
 * Im.Server, or runs SDK code inside the client with Run. It then waits with WaitFor for a named
 * event plus a fragment of its payload, or counts rows in the client's local database with Num.
 */
using System.Collections;
using System.Linq;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.Manager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    public class BusinessPushTests : ServerTest
    {
        public BusinessPushTests(ImServerFixture im) : base(im) { }

        [Fact]
        public void ServiceAccountMessagePushRaisesTheTextMessageEvent()
        {
            SdkClient alice = SignIn("alice", "alice123");
            Im.Server.PostServiceMessage("news@im.dravaza.local", "textmsg", new JObject { ["content"] = "Canteen opens at 11" });
            // The payload fragment ties the expected event to the service account that posted the
            // message, not just to any text message.
            Assert.NotNull(alice.WaitFor("IMSAReceiveTextMsg", "\"From\":\"news@im.dravaza.local\""));
        }

        /// <summary>
        /// Counts the client's local msg rows of type serviceaccount whose account column equals
        /// jid. The delete test uses it first to wait until a message is stored and then to check
        /// what the delete removed.
        /// </summary>
        static int StoredFrom(SdkClient c, string jid)
        {
            return c.Num("select count(*) from msg where msgtype='serviceaccount' and account='" + jid + "'");
        }

        // microaccount_delete removes that account's messages only
        [Fact]
        public void ServiceAccountDeletePushRemovesItsMessagesOnly()
        {
            SdkClient alice = SignIn("alice", "alice123");
            // Queries the service accounts before anything is posted; the result handler is empty,
            // so only what the query does inside the client matters here.
            alice.Run(a => { new ServiceAccount().Query(h => { }); return null; });
            Im.Server.PostServiceMessage("news@im.dravaza.local", "textmsg", new JObject { ["content"] = "News" });
            Im.Server.PostServiceMessage("hr@im.dravaza.local", "picturemsg", new JObject { ["picurl"] = "" });
            Assert.NotNull(alice.WaitFor("IMSAReceivePictureMsg"));
            // Polls up to 50 times at 100 ms (about 5 s) until the second account's message is in
            // the local table, so the delete push has a stored row to remove.
            for (int i = 0; i < 50 && StoredFrom(alice, "hr@im.dravaza.local") == 0; i++) System.Threading.Thread.Sleep(100);
            // The push is addressed to alice with no sender; its microaccount field names the
            // service account whose messages are to go.
            Im.Server.PushBusiness("alice@im.dravaza.local", null, "microaccount_delete", new JObject { ["microaccount"] = "hr@im.dravaza.local" });
            Assert.NotNull(alice.WaitFor("IMSADeleteMessage"));
            Assert.Equal(0, StoredFrom(alice, "hr@im.dravaza.local"));
            // The other account's single message must survive, so a delete that cleared every
            // service-account message would fail here.
            Assert.Equal(1, StoredFrom(alice, "news@im.dravaza.local"));
        }

        [Fact]
        public void ServiceAccountsAreQueriedAndCached()
        {
            SdkClient alice = SignIn("alice", "alice123");
            // The delegate collects several results in one Hashtable because Run hands back a
            // single return value.
            var r = (Hashtable)alice.Run(a =>
            {
                var sa = new ServiceAccount();
                var got = new Hashtable();
                // The assertions read list and last only after Run returns, so these callbacks
                // must already have run by then.
                sa.Query(h => got["list"] = JsonConvert.SerializeObject(h["list"]));
                got["hr"] = sa.GetInfo("hr@im.dravaza.local")["name"];
                sa.QueryLastMessage("10", h => got["last"] = JsonConvert.SerializeObject(h["data"]));
                got["maxid"] = IMApplication.Instance().Cache.get("serviceaccount_maxid");
                got["app"] = IMApplication.Instance().AppInfo["appname"];
                return got;
            });
            Assert.Contains("news@im.dravaza.local", (string)r["list"]);
            Assert.Equal("HR Service", r["hr"]);
            Assert.Contains("Holiday plan", (string)r["last"]);
            // The cached maxid must equal the highest msgid among the server's stored
            // service-account messages; with msgids 3, 7 and 5 the cache must hold "7".
            Assert.Equal(Im.Server.Store.SaMessages.Max(m => (int)m["msgid"]).ToString(), r["maxid"]);
            Assert.Equal("Test App", r["app"]);
        }

        [Fact]
        public void BroadcastIsRaisedThenListed()
        {
            SdkClient alice = SignIn("alice", "alice123");
            Im.Server.Broadcast("bob@im.dravaza.local", "Office closed on Friday");
            Assert.NotNull(alice.WaitFor("IMMessageEvent", "\"From\":\"bob@im.dravaza.local\""));
            string list = null;
            // Retries the list query up to 50 times until the list mentions Friday, sleeping 100
            // ms inside the client on each try, because the broadcast event can arrive before the
            // message is listable.
            for (int i = 0; i < 50 && (list == null || !list.Contains("Friday")); i++)
                list = (string)alice.Run(a =>
                {
                    System.Threading.Thread.Sleep(100);
                    // SdkClient.Call wraps the callback-taking query so that its result comes back
                    // as Run's string result.
                    return SdkClient.Call(cb => new ServiceAccount().QuereyBroadcastMessage("1", cb));
                });
            Assert.Contains("Office closed on Friday", list);
            // The list must carry the sender's display name as well as the text.
            Assert.Contains("Bob Li", list);
        }

        [Fact]
        public void NoticeReplyIsListed()
        {
            SdkClient bob = SignIn("bob", "bob123");
            string replies = (string)bob.Run(a =>
            {
                var n = new Notice();
                // The ampersand in the reply checks that the text comes back unchanged in the
                // reply list.
                n.Reply("1", "I will be there & bring slides", null, h => { });
                return SdkClient.Call(cb => n.ReplyList("1", 0, cb));
            });
            Assert.Contains("I will be there & bring slides", replies);
            Assert.Contains("bob@im.dravaza.local", replies);
            // a new notice handed to a Notice whose OnNewNotice has a subscriber raises it
            bob.Run(a =>
            {
                var n = new Notice();
                // Watch gives OnNewNotice a subscriber, so the push-notice action below raises the
                // event that WaitFor looks for by the bean id n1.
                SdkClient.Current.Watch(n);
                n.Action("push-notice", new Bean.MessageBean("n1", "alice@im.dravaza.local", "bob@im.dravaza.local", "", "", IMConst.IM_MESSAGE_TYPE.business_message, ""));
                return null;
            });
            Assert.NotNull(bob.WaitFor("OnNewNotice", "\"Id\":\"n1\""));
        }

        // Nobody can subscribe to OnReceiveNotice of the Notice instance the push creates.
        [Fact]
        public void NoticeReceivedPushWithoutItsEventIsAnError()
        {
            SdkClient alice = SignIn("alice", "alice123");
            SdkClient carol = SignIn("carol", "carol123");
            string receivers = (string)carol.Run(a =>
            {
                var n = new Notice();
                // Carol marks notice 1 as received, so the receiver list shows her with state 1
                // and bob, who has not marked it, with state 0.
                n.Receivered("1", h => { });
                return SdkClient.Call(cb => n.ReceiveredList("1", cb));
            });
            Assert.Contains("\"state\":\"1\"", receivers);   // carol
            Assert.Contains("\"state\":\"0\"", receivers);   // bob
            // The error is expected on alice's client, not on carol's, which made the call.
            Assert.NotNull(alice.WaitFor("IMErrorEvent", "push-notice-receive的消息，但未实现OnReceiveNotice事件"));
        }

        [Fact]
        public void KeywordsRefreshThenRemovePush()
        {
            SdkClient alice = SignIn("alice", "alice123");
            // Refresh returns the keywords as one comma-joined string. Removing fraud on the
            // server pushes the shortened list, gamble,leak.
            Assert.Equal("gamble,fraud,leak", alice.Run(a => new Keyword().Refresh()));
            Im.Server.RemoveKeyword("fraud");
            Assert.NotNull(alice.WaitFor("IMKeywordsChangeEvent", "\"gamble,leak\""));
        }

        [Fact]
        public void ClientVersionIsChecked()
        {
            SdkClient alice = SignIn("alice", "alice123");
            var r = (Hashtable)alice.Run(a => new Hashtable
            {
                { "old", JsonConvert.SerializeObject(IMSession.Instance().CheckClientVersion("1.0.0")) },
                { "new", JsonConvert.SerializeObject(IMSession.Instance().CheckClientVersion("2.1.0")) },
                { "api", JsonConvert.SerializeObject(util.AppVer.check_version("ver=2.0")) }
            });
            // Version 1.0.0 is older than the server's 2.1.0, so it gets the new version and its
            // download path. 2.1.0 itself gets empty data, and check_version, which takes a ver=
            // query string, also reports 2.1.0.
            Assert.Contains("\"version\":\"2.1.0\"", (string)r["old"]);
            Assert.Contains("/client/elionpc-2.1.0.exe", (string)r["old"]);
            Assert.Contains("\"data\":\"\"", (string)r["new"]);
            Assert.Contains("\"version\":\"2.1.0\"", (string)r["api"]);
        }
    }
}
