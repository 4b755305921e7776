using BeldaTra.Core;
using BeldaTra.Twitter;
using BeldaTra.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BeldaTra.Tests
{
    /// <summary>The auth blob the server reads, and the tweet length the composer's counter shows.</summary>
    public class ProtocolTests
    {
        [Fact]
        public void AuthBlobCarriesUserAndHashButNotTheSign()
        {
            var json = ParameterObfuscator.QueryStringToJson("username=alice&bcrypt_pw=$2a$08$abc&sign=android_1.0_1");
            var blob = ParameterObfuscator.EncryptAndEncode(json);

            Assert.Matches("^[0-9a-f]+$", blob);
            var decoded = JObject.Parse(ParameterObfuscator.DecodeAndDecrypt(blob));
            Assert.Equal("alice", (string)decoded["username"]);
            Assert.Equal("$2a$08$abc", (string)decoded["bcrypt_pw"]);
            Assert.Null(decoded["sign"]);
        }

        [Theory]
        [InlineData("hello", 5)]
        [InlineData("see https://example.com/a/very/long/path/that/goes/on/and/on", 27)]
        public void TweetLengthCountsEachLinkAsTwentyThree(string text, int length)
        {
            Assert.Equal(length, new Validator().GetTweetLength(text));
        }

        [Fact]
        public void SavedAccountsFileDecryptsWhole()
        {
            var json = "[{\"username\":\"bob\",\"password\":\"$2a$08$N9qo8uLOickgx2ZMRZoMyeIjZAgcfl7p92ldGxad68LJZdL17lhWy\"},{\"username\":\"alice\",\"password\":\"93de22dba3e5b4d7f7ee103f54d48974\"}]";
            var stored = StringCipher.Encrypt(json, StringCipher.DefaultPassword);
            Assert.Equal(json, StringCipher.Decrypt(stored, StringCipher.DefaultPassword));
        }
    }
}
