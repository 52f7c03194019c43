using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using F.Security.Cryptography;
using Xunit;

namespace Security.Tests
{
    public class CryptobjectTests : TempDirectory
    {
        static void RoundTrips(Cryptobject co)
        {
            var data = Encoding.UTF8.GetBytes("données secrètes");
            var crypted = co.Encrypt(data);
            Assert.NotEqual(data, crypted);
            Assert.Equal(data, co.Decrypt(crypted));

            var streamed = co.Encrypt(new MemoryStream(data));
            Assert.Equal(data, co.Decrypt(streamed));

            var output = new MemoryStream();
            co.Encrypt(new MemoryStream(data), output);
            var plain = new MemoryStream();
            co.Decrypt(new MemoryStream(output.ToArray()), plain);
            Assert.Equal(data, plain.ToArray());

            Assert.Equal("dossier/nom", co.FromBase64String(co.ToBase64String("dossier/nom")));
        }

        void FileRoundTrips(Cryptobject co)
        {
            var path = Path.Combine(_dir, "f.txt");
            File.WriteAllText(path, "hello");
            co.EncryptTreeFile(path, path + ".cmcrypted");
            File.Delete(path);

            Assert.Equal(path, co.DecryptTreeFile(path + ".cmcrypted"));
            Assert.Equal("hello", File.ReadAllText(path));
            Assert.Throws<IOException>(() => co.DecryptTreeFile(path + ".cmcrypted"));
        }

        [Fact]
        public void PasswordCryptobject()
        {
            using (var co = new PasswordCryptobject("secret"))
            {
                Assert.True(co.CanDecrypt);
                RoundTrips(co);
                FileRoundTrips(co);
            }
        }

        [Fact]
        public void CheckPasswordOnFiles()
        {
            var file = Path.Combine(_dir, "f.txt");
            File.WriteAllText(file, "hello");
            new PasswordCryptobject("secret").EncryptTreeFile(file, file + ".cmcrypted");
            var raw = Path.Combine(_dir, "raw.cmcrypted");
            File.WriteAllBytes(raw, new PasswordCryptobject("secret").Encrypt(new byte[20]));

            new PasswordCryptobject("secret").CheckPassword(file + ".cmcrypted");
            new PasswordCryptobject("secret").CheckPassword(raw);
            Assert.Throws<PwdException>(() => new PasswordCryptobject("wrong").CheckPassword(file + ".cmcrypted"));
            Assert.Throws<PwdException>(() => new PasswordCryptobject("wrong").CheckPassword(raw));
        }

        [Fact]
        public void X509CryptobjectWithPrivateKey()
        {
            using (var co = new X509Cryptobject(new X509Certificate2(CommandLineTests.Cert("test.pfx"))))
            {
                Assert.True(co.CanDecrypt);
                RoundTrips(co);
                FileRoundTrips(co);
            }
        }

        [Fact]
        public void X509CryptobjectPublicOnly()
        {
            var data = Encoding.UTF8.GetBytes("pour le destinataire");
            var crypted = new X509Cryptobject(new X509Certificate2(CommandLineTests.Cert("test.cer"))).Encrypt(data);

            using (var co = new X509Cryptobject(new X509Certificate2(CommandLineTests.Cert("test.cer"))))
            {
                Assert.False(co.CanDecrypt);
                Assert.Throws<NotSupportedException>(() => co.Decrypt(crypted));
            }
            using (var co = new X509Cryptobject(new X509Certificate2(CommandLineTests.Cert("test.pfx"))))
                Assert.Equal(data, co.Decrypt(crypted));
        }
    }
}
