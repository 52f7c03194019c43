using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using F.Security;
using F.Security.Extension;
using F.Security.IO;
using Xunit;

namespace Security.Tests
{
    public class HelperTests
    {
        [Fact]
        public void FillBuffers()
        {
            var bytes = new byte[] { 1, 2, 3 };
            Assert.True(bytes.FillWithByte(7));
            Assert.Equal(new byte[] { 7, 7, 7 }, bytes);
            Assert.True(bytes.FillWithZero());
            Assert.Equal(new byte[3], bytes);

            var chars = "abc".ToCharArray();
            Assert.True(chars.FillWithZero());
            Assert.Equal(new char[3], chars);
            Assert.False(((byte[])null).FillWithZero());
        }

        [Fact]
        public void TransformAndChange()
        {
            var data = Encoding.UTF8.GetBytes("texte");
            var crypted = data.Transform("one".CreateEncryptor());
            var changed = crypted.Change("one".CreateDecryptor(), "two".CreateEncryptor());

            Assert.Equal(data, changed.Transform("two".CreateDecryptor()));
            Assert.Equal(data, new MemoryStream(crypted).Transform("one".CreateDecryptor()));
            Assert.Null(crypted.Change("wrong".CreateDecryptor(), "two".CreateEncryptor()));
        }

        [Theory]
        [InlineData(SecureEraseMode.Rand)]
        [InlineData(SecureEraseMode.RandZeroOneRand)]
        public void OverwriteKeepsLength(SecureEraseMode mode)
        {
            var original = Enumerable.Repeat((byte)0x41, 2000).ToArray();
            var ms = new MemoryStream(original.ToArray());

            ms.Overwrite(mode);
            Assert.Equal(2000, ms.Length);
            Assert.NotEqual(original, ms.ToArray());
        }

        [Fact]
        public void FillStreams()
        {
            var ms = new MemoryStream(new byte[5]);
            ms.FillWithBuffer(new byte[] { 1, 2 });
            Assert.Equal(new byte[] { 1, 2, 1, 2, 1 }, ms.ToArray());
            ms.FillWithByte(9);
            Assert.Equal(new byte[] { 9, 9, 9, 9, 9 }, ms.ToArray());
            ms.FillWithZero();
            Assert.Equal(new byte[5], ms.ToArray());
            ms.Overwrite(SecureEraseMode.None);
            Assert.Equal(new byte[5], ms.ToArray());
        }

        [Fact]
        public void RandomValues()
        {
            using (var rng = new RNGCryptoServiceProvider())
            {
                var values = Enumerable.Range(0, 500).Select(i => rng.GetInt(1, 3)).ToList();
                Assert.Equal(new[] { 1, 2, 3 }, values.Distinct().OrderBy(v => v));
                Assert.InRange(Enumerable.Range(0, 2000).Count(i => rng.GetInt(0, 1) == 0), 850, 1150);
                Assert.Equal(12, rng.GetString(12).Length);
            }
        }

        [Fact]
        public void MoveLettersAndDigits()
        {
            Assert.Equal("aA0-e", new StringBuilder("zZ9-d").MoveLettersAndDigits().ToString());
        }
    }
}
