using System.Collections;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.Manager;
using Newtonsoft.Json;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    public class GroupTests : ServerTest
    {
        public GroupTests(ImServerFixture im) : base(im) { }

        // SendMessage to a group from the given user's client; returns the message id
        static string SendToGroup(SdkClient c, string groupid, string text)
        {
            return (string)c.Run(a =>
            {
                var me = IMSession.Instance().XmppConn.MyJID;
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
            Assert.Contains("\"From\":\"alice@im.dravaza.local\",\"To\":\"1001\"", bob.WaitFor("IMMessageEvent", id));
            Assert.Contains("hello Project X", (string)bob.Run(a => JsonConvert.SerializeObject(new Manager.Message().GetGroupMessageList("1001"))));
            SdkClient carol = SignIn("carol", "carol123");
            Assert.NotNull(carol.WaitFor("IMMessageEvent", id));
        }
    }
}
