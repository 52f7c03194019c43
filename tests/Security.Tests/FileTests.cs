using System;
using System.IO;
using System.Security;
using F.Security.Cryptography;
using F.Security.IO;
using Xunit;

namespace Security.Tests
{
    public class FileTests : TempDirectory
    {
        [Theory]
        [InlineData(SecureEraseMode.None)]
        [InlineData(SecureEraseMode.RandZeroOneRand)]
        public void DeleteLeavesNothing(SecureEraseMode mode)
        {
            var path = Path.Combine(_dir, "f.txt");
            File.WriteAllText(path, "hello");

            SecureFile.Delete(path, mode);
            Assert.Empty(Directory.GetFileSystemEntries(_dir));
            Assert.Throws<ArgumentException>(() => SecureFile.Delete(path, SecureEraseMode.Undefined));
        }

        [Fact]
        public void DeleteDirectory()
        {
            var docs = Directory.CreateDirectory(Path.Combine(_dir, "docs", "sub")).Parent.FullName;
            File.WriteAllText(Path.Combine(docs, "sub", "b.txt"), "b");

            SecureDirectory.Delete(docs);
            Assert.False(Directory.Exists(docs));
        }

        [Fact]
        public void EncryptDecryptWithSecureString()
        {
            var path = Path.Combine(_dir, "f.txt");
            File.WriteAllText(path, "hello");
            var pwd = new SecureString();
            foreach (var c in "secret") pwd.AppendChar(c);

            SecureFile.Encrypt(path, path + ".cmcrypted", pwd);
            using (var fs = SecureFile.Open(path + ".cmcrypted"))
                Assert.Throws<IOException>(() => SecureFile.Open(path + ".cmcrypted"));

            Assert.Equal(Path.Combine(_dir, "g.txt"), SecureFile.Decrypt(path + ".cmcrypted", "g.txt", pwd));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(_dir, "g.txt")));
            Assert.Throws<IOException>(() => SecureFile.Create(path));
        }
    }
}
