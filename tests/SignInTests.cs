using Xunit;

namespace dravaza.sdk.win.Tests
{
    public class SignInTests : ServerTest
    {
        public SignInTests(ImServerFixture im) : base(im) { }

        [Fact]
        public void SignInShowsTheRosterThenSignOut()
        {
            SdkClient alice = SignIn("alice", "alice123");
            Assert.NotNull(alice.WaitFor("IMUserAuthEvent"));
            Assert.NotNull(alice.WaitFor("IMRosterEvent", "bob@im.dravaza.local"));
            alice.SignOut();
            Assert.NotNull(alice.WaitFor("LoginOutEvent"));
        }
    }
}
