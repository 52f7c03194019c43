using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Security.Tests
{
    /// <summary> CryptoManager.exe en ligne de commande, lancé comme l'utilisateur le lance (mono). </summary>
    public class CommandLineTests : TempDirectory
    {
        internal static string Run(string dir, string args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CryptoManager.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                return output;
            }
        }

        internal static string Cert(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
        }

        [Fact]
        public void FileWithPassword()
        {
            File.WriteAllText(Path.Combine(_dir, "f.txt"), "hello");

            Run(_dir, "-e -mode rand -out normal -pwd secret -in f.txt");
            Assert.False(File.Exists(Path.Combine(_dir, "f.txt")));
            Assert.True(File.Exists(Path.Combine(_dir, "f.txt.cmcrypted")));

            Assert.Contains("/!\\", Run(_dir, "-d -mode rand -out normal -pwd wrong -in f.txt.cmcrypted"));
            Assert.False(File.Exists(Path.Combine(_dir, "f.txt")));

            Run(_dir, "-d -mode rand -out normal -pwd secret -in f.txt.cmcrypted");
            Assert.Equal("hello", File.ReadAllText(Path.Combine(_dir, "f.txt")));
        }

        [Fact]
        public void FolderWithEncryptedNames()
        {
            Tree();

            Run(_dir, "-encrypt -mode r01r -out rename -pwd p -in docs");
            Assert.False(Directory.Exists(Path.Combine(_dir, "docs", "sub")));
            Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "docs"), "*.txt*", SearchOption.AllDirectories));
            Assert.True(File.Exists(Path.Combine(_dir, "docs", "table.data.cmcrypted")));

            Run(_dir, "-decrypt -mode r01r -out rename -pwd p -in docs");
            Assert.Equal("a", File.ReadAllText(Path.Combine(_dir, "docs", "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(_dir, "docs", "sub", "b.txt")));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(_dir, "docs"), "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void FolderInOneFile()
        {
            Tree();

            Run(_dir, "-e -mode rand7 -out onefile -pwd p -in docs/");
            Assert.False(Directory.Exists(Path.Combine(_dir, "docs")));
            Assert.True(File.Exists(Path.Combine(_dir, "docs.cmcrypted")));

            Run(_dir, "-d -mode rand7 -out onefile -pwd p -in docs.cmcrypted");
            Assert.Equal("a", File.ReadAllText(Path.Combine(_dir, "docs", "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(_dir, "docs", "sub", "b.txt")));
        }

        [Fact]
        public void Certificate()
        {
            File.WriteAllText(Path.Combine(_dir, "f.txt"), "hello");
            File.WriteAllText(Path.Combine(_dir, "g.txt"), "public");

            Run(_dir, "-e -mode none -out normal -cert \"" + Cert("test.pfx") + "\" -in f.txt");
            Assert.False(File.Exists(Path.Combine(_dir, "f.txt")));
            Run(_dir, "-d -mode none -out normal -cert \"" + Cert("test.pfx") + "\" -in f.txt.cmcrypted");
            Assert.Equal("hello", File.ReadAllText(Path.Combine(_dir, "f.txt")));

            // Certificat public : chiffre sans avertissement avec -quiet
            Run(_dir, "-e -mode rand2 -out normal -cert \"" + Cert("test.cer") + "\" -in g.txt -quiet");
            Assert.True(File.Exists(Path.Combine(_dir, "g.txt.cmcrypted")));
            Assert.False(File.Exists(Path.Combine(_dir, "g.txt")));

            Assert.Contains("Invalid certificate file.", Run(_dir, "-e -mode rand -out normal -cert nothere.pfx -in g.txt.cmcrypted"));
        }

        [Theory]
        [InlineData("-e -mode rand -out normal -in f.txt")]
        [InlineData("-e -d -mode rand -out normal -pwd p -in f.txt")]
        [InlineData("-e -mode fast -out normal -pwd p -in f.txt")]
        [InlineData("-e -mode rand -out normal -pwd p -cert c.pfx -in f.txt")]
        [InlineData("-e -mode rand -out normal -pwd p -in f.txt -x")]
        [InlineData("-e -mode rand -out normal -pwd")]
        public void UsageErrorPrintsHelp(string args)
        {
            File.WriteAllText(Path.Combine(_dir, "f.txt"), "hello");

            Assert.Contains("Usage: CryptoManager", Run(_dir, args));
            Assert.Empty(Run(_dir, "-quiet " + args));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(_dir, "f.txt")));
        }
    }
}
