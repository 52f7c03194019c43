using System.Security;
using F.Security.Cryptography;
using F.Security.Extension;
using Xunit;

namespace Security.Tests
{
    public class StringTests
    {
        static SecureString Secure(string text)
        {
            var s = new SecureString();
            foreach (var c in text) s.AppendChar(c);
            return s;
        }

        [Fact]
        public void PasswordRoundTrip()
        {
            var crypted = "Bonjour à tous".Encrypt("secret");
            Assert.NotEqual("Bonjour à tous", crypted);
            Assert.Equal("Bonjour à tous", crypted.Decrypt("secret"));
            Assert.Equal("Bonjour à tous", crypted.Decrypt(Secure("secret")));
            Assert.Equal(crypted, "Bonjour à tous".Encrypt(Secure("secret")));
        }

        [Fact]
        public void ForFileName()
        {
            using (var co = new PasswordCryptobject("secret"))
            {
                for (var i = 0; i < 20; i++)
                {
                    var name = "fichier " + i + " ??? >>>.txt";
                    var crypted = name.Encrypt(co, true);
                    Assert.DoesNotContain("/", crypted);
                    Assert.Equal(name, crypted.Decrypt(co, true));
                    Assert.Equal(name, name.Encrypt("p", true).Decrypt("p", true));
                }
            }
        }

        [Fact]
        public void ClipboardTextWithCryptobject()
        {
            var crypted = "texte du presse-papiers".Encrypt(new PasswordCryptobject(Secure("pw")), false);

            Assert.Equal("texte du presse-papiers", crypted.Decrypt(new PasswordCryptobject(Secure("pw")), false));
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => crypted.Decrypt(new PasswordCryptobject(Secure("bad")), false));
        }

        [Fact]
        public void KeysAndChange()
        {
            byte[] key, iv, key2, iv2;
            Assert.True("secret".CreateKeyIV(out key, out iv));
            Assert.True(Secure("secret").CreateKeyIV(out key2, out iv2));
            Assert.Equal(32, key.Length);
            Assert.Equal(key, key2);
            Assert.Equal(iv, iv2);

            var crypted = "texte".Encrypt(Cryptobject.CreateEncryptor(key, iv));
            Assert.Equal(crypted, "texte".Encrypt("secret"));
            var changed = crypted.Change("secret".CreateDecryptor(), "new".CreateEncryptor());
            Assert.Equal("texte", changed.Decrypt("new"));
        }

        [Fact]
        public void SecureStrings()
        {
            Assert.Equal(0, Secure("abc").Compare(Secure("abc")));
            Assert.True(Secure("abc").Compare(Secure("abd")) < 0);
            Assert.Equal(1, Secure("abcd").Compare(Secure("abc")));
            Assert.Equal(-1, Secure("ab").Compare(Secure("abc")));
            Assert.Equal("mot de passe", Secure("mot de passe").ToStringUnsafe());
            Assert.Equal("texte", "texte".Encrypt(Secure("pw").CreateEncryptor()).Decrypt(Secure("pw").CreateDecryptor()));
        }
    }
}
