using F.Security.Extension;
using Xunit;

namespace Security.Tests
{
    public class StringTests
    {
        [Fact]
        public void PasswordRoundTrip()
        {
            var crypted = "Bonjour à tous".Encrypt("secret");
            Assert.NotEqual("Bonjour à tous", crypted);
            Assert.Equal("Bonjour à tous", crypted.Decrypt("secret"));
        }
    }
}
