using System;
using System.IO;
using System.Linq;
using F.Security.Cryptography;
using Xunit;

namespace Security.Tests
{
    public class TreeTests : TempDirectory
    {
        [Fact]
        public void WriteReadAndValidate()
        {
            var co = new PasswordCryptobject("secret");
            var archive = Path.Combine(_dir, "a.cmcrypted");
            using (var et = new EncryptedTree(archive, co, EncryptedTreeMode.Write))
            {
                et.Add("a.txt", string.Empty, new MemoryStream(new byte[] { 1, 2, 3 }));
                et.Add("b.txt", "sub", new MemoryStream(new byte[] { 4 }));
            }

            Assert.Equal(2, EncryptedTree.Validate(archive));
            using (var et = new EncryptedTree(archive, co, EncryptedTreeMode.Read))
            {
                Assert.Equal(2, et.Count);
                Assert.Equal(new[] { "a.txt", "b.txt" }, et.Files().Select(f => co.FromBase64String(f.EncryptedName)));
                Assert.Equal("sub", co.FromBase64String(et.GetFile(1).EncryptedPath));
                var data = new MemoryStream();
                et.GetFile(0).DecryptData(data, co);
                Assert.Equal(new byte[] { 1, 2, 3 }, data.ToArray());
            }

            Assert.Throws<InvalidOperationException>(() => new EncryptedTree(archive, new X509Cryptobject(new System.Security.Cryptography.X509Certificates.X509Certificate2(CommandLineTests.Cert("test.cer"))), EncryptedTreeMode.Read));
        }

        [Fact]
        public void ValidateRefusesOtherFiles()
        {
            var raw = Path.Combine(_dir, "table.data.cmcrypted");
            File.WriteAllBytes(raw, new PasswordCryptobject("secret").Encrypt(new byte[] { 1, 2, 3 }));
            var xml = Path.Combine(_dir, "other.xml");
            File.WriteAllText(xml, "<EncryptedTree><File><Name>x</Name></File></EncryptedTree>");

            Assert.Equal(-1, EncryptedTree.Validate(raw));
            Assert.Equal(-1, EncryptedTree.Validate(xml));
        }
    }
}
