/*
 * Sign-in, sign-out and presence tests for the SDK's Login flow, plus the network check. Roster
 * contents and roster flags are read inside the signed-in client's AppDomain. Presence changes are
 * awaited as IMStatusChangeEvents, and the server's online list is checked directly through
 * Im.Server.Online.
 */
using System.Collections.Generic;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Manager;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    public class SignInTests : ServerTest
    {
        public SignInTests(ImServerFixture im) : base(im) { }

        const string Bob = "bob@im.dravaza.local";

        [Fact]
        public void SignInShowsTheRosterThenSignOutAndInAgain()
        {
            SdkClient alice = SignIn("alice", "alice123");
            Assert.NotNull(alice.WaitFor("IMUserAuthEvent"));
            Assert.NotNull(alice.WaitFor("IMRosterEvent", Bob));
            Assert.Equal("Bob Li,陈卡萝;Bob Li;True;False;bob@im.dravaza.local,carol@im.dravaza.local", alice.Run(a =>
            {
                var roster = new Roster();
                for (int i = 0; i < 100 && roster.GetRosterIds() == ""; i++) System.Threading.Thread.Sleep(50); // IMConn caches the roster on the thread pool
                string names = null;
                // The names are read right after Query returns, so this assertion depends on the
                // callback having already run.
                roster.Query(r => names = string.Join(",", ((List<RosterBean>)r["data"]).ConvertAll(b => b.Name)));
                // Bob's id comes in as a[0] because the function may capture nothing; dave, who is
                // not a friend, gives False.
                return names + ";" + roster.GetRoster((string)a[0]).Name + ";" + roster.IsBoth((string)a[0]) + ";" + roster.IsBoth("dave@im.dravaza.local") + ";" + roster.GetRosterIds();
            }, Bob));
            alice.SignOut();
            Assert.NotNull(alice.WaitFor("LoginOutEvent"));
            Assert.NotNull(alice.WaitFor("IMStatusChangeEvent", "\"Status\":" + (int)agsXMPP.protocol.client.PresenceType.unavailable));
            // After signing out, the server holds no online session for alice.
            Assert.Empty(Im.Server.Online("alice@im.dravaza.local"));
            alice.Clear();
            // On is called again on the same Login object, found through SdkClient.Current inside
            // alice's AppDomain.
            alice.Run(a => { SdkClient.Current.Login.On((string)a[0], "alice", "alice123"); return null; }, Im.Http);
            Assert.NotNull(alice.WaitFor("LoginOnEvent", null, 15000));
            Assert.NotNull(alice.WaitFor("IMRosterEvent", Bob));
            Assert.Equal(1, alice.Count("LoginOnEvent"));   // the second On did not add its handlers again
            // the session's Close ends a signed-in connection
            alice.Clear();
            alice.Run(a => { Client.IMSession.Instance().Close(); return null; });
            Assert.NotNull(alice.WaitFor("IMStatusChangeEvent", "\"Status\":" + (int)agsXMPP.protocol.client.PresenceType.unavailable));
        }

        [Fact]
        public void WrongPasswordGivesTheServersMessageAndNoSession()
        {
            SdkClient alice = NewClient("alice");
            // NewClient is used rather than SignIn because that helper asserts success, and this
            // sign-in must fail.
            Assert.StartsWith("IMErrorEvent", alice.SignIn(Im.Http, "alice", "wrong"));
            Assert.NotNull(alice.WaitFor("IMErrorEvent", "Wrong account or password"));
            Assert.Empty(Im.Server.Online("alice@im.dravaza.local"));
        }

        [Fact]
        public void NetworkCheckProbesTheServersPort()
        {
            Assert.True(util.NetHelper.IsConnected("127.0.0.1", Im.Server.HttpPort));
            // FreePort returns a port that it has just released, so nothing is listening there.
            Assert.False(util.NetHelper.IsConnected("127.0.0.1", ImServerFixture.FreePort()));
        }

        [Fact]
        public void SecondUsersPresenceReachesTheFirst()
        {
            SdkClient alice = SignIn("alice", "alice123");
            SdkClient bob = SignIn("bob", "bob123");
            Assert.NotNull(alice.WaitFor("IMStatusChangeEvent", "\"Jid\":\"" + Bob));
            // Bob is reported online, with the resource Win.
            Assert.Equal("True Win", alice.Run(a => OnlineRosters.IsOnline((string)a[0]) + " " + OnlineRosters.GetResource((string)a[0]), Bob));
            alice.Clear();
            bob.SignOut();
            Assert.Contains("\"Status\":" + (int)agsXMPP.protocol.client.PresenceType.unavailable, alice.WaitFor("IMStatusChangeEvent", Bob));
            Assert.Equal("False", alice.Run(a => OnlineRosters.IsOnline((string)a[0]).ToString(), Bob));
        }
    }
}
