/*
 * Checks that DES.EncryptStr and DES.DecryptStr round-trip a string with the built-in key and with
 * an explicit eight-character key. It also checks that a shorter key makes encryption throw.
 */
using System;
using Selvoza.MiChat.Util;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    public class DesTests
    {
        [Fact]
        public void EncryptThenDecryptGivesTheTextBack()
        {
            // The text mixes multi-byte and ASCII characters, and all of them must survive the
            // round trip.
            string text = "密码 password 123";
            string hex = DES.EncryptStr(text);
            Assert.Matches("^[0-9A-F]+$", hex);
            Assert.Equal(text, DES.DecryptStr(hex));

            string withKey = DES.EncryptStr(text, "k3y-8byt");
            Assert.NotEqual(hex, withKey);
            Assert.Equal(text, DES.DecryptStr(withKey, "k3y-8byt"));
        }

        [Fact]
        public void KeyThatIsNotEightBytesFails()
        {
            Assert.ThrowsAny<Exception>(() => DES.EncryptStr("text", "short"));
        }
    }
}
