using System;
using System.IO;
using System.Linq;
using System.Threading;
using F.Security.Cryptography;
using F.Security.IO;
using Xunit;

namespace Security.Tests
{
    /// <summary> CryptoTask, le moteur des dépôts de la fenêtre et de la ligne de commande. </summary>
    public class TaskTests : TempDirectory
    {
        static CryptoTask Run(CryptoAction method, OutputMode output, string destination, string target, bool cancel = false, Action<string> alert = null)
        {
            return Run(new WorkData { Method = method, Output = output, Mode = SecureDataMode.Password, EraseMode = SecureEraseMode.Rand, Destination = destination, Targets = new[] { target } }, q => true, cancel, alert);
        }

        static CryptoTask RunAll(CryptoAction method, Func<string, bool> ask, params string[] targets)
        {
            return Run(new WorkData { Method = method, Output = OutputMode.Normal, EraseMode = SecureEraseMode.Rand, Targets = targets }, ask);
        }

        static CryptoTask Run(WorkData wd, Func<string, bool> ask, bool cancel = false, Action<string> alert = null)
        {
            var task = new CryptoTask(new PasswordCryptobject("secret"), wd, ask);
            var finished = new ManualResetEventSlim();
            task.Finished += finished.Set;
            if (alert != null) task.Alert += alert;
            if (cancel) task.Cancel();
            object unhandled = null;
            UnhandledExceptionEventHandler crash = (s, e) => unhandled = e.ExceptionObject;
            AppDomain.CurrentDomain.UnhandledException += crash;
            task.Start();
            Assert.True(task.ResetEvent.Wait(60000));
            Assert.True(finished.Wait(60000));
            AppDomain.CurrentDomain.UnhandledException -= crash;
            Assert.Null(unhandled);
            return task;
        }

        [Fact]
        public void FolderWithEncryptedNamesAndBack()
        {
            var docs = Tree();
            var wd = new WorkData { Method = CryptoAction.Encrypt, Output = OutputMode.CryptName, EraseMode = SecureEraseMode.Rand, Targets = new[] { docs } };
            var task = new CryptoTask(new PasswordCryptobject("secret"), wd, q => true);
            int total = -1, steps = 0;
            task.Init += n => total = n;
            task.Increment += () => steps++;
            task.Start();
            task.ResetEvent.Wait();
            Assert.Equal(2, total);
            Assert.Equal(2, steps);
            Assert.Empty(Directory.GetFiles(docs, "*.txt", SearchOption.AllDirectories));

            Run(CryptoAction.Decrypt, OutputMode.CryptName, null, docs);
            Assert.Equal("a", File.ReadAllText(Path.Combine(docs, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(docs, "sub", "b.txt")));
            Assert.Equal(2, Directory.GetFiles(docs, "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void OneFileArchiveAndBack()
        {
            var docs = Tree();
            var archive = docs + CryptoTask.FILE_EXT;

            Run(CryptoAction.Encrypt, OutputMode.Compressed, archive, docs);
            Assert.False(Directory.Exists(docs));
            Assert.Equal(2, EncryptedTree.Validate(archive));

            Run(CryptoAction.Decrypt, OutputMode.Compressed, null, archive);
            Assert.Equal("a", File.ReadAllText(Path.Combine(docs, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(docs, "sub", "b.txt")));
        }

        [Fact]
        public void FailedOneFileEncryptionStillEnds()
        {
            var docs = Tree();

            var task = Run(CryptoAction.Encrypt, OutputMode.Compressed, Path.Combine(_dir, "nothere", "x.cmcrypted"), docs);
            Assert.True(task.CurrentTaskState.Canceled);
            Assert.True(File.Exists(Path.Combine(docs, "sub", "b.txt")));
        }

        [Fact]
        public void CancelKeepsTheOriginals()
        {
            var docs = Tree();

            Run(CryptoAction.Encrypt, OutputMode.Normal, null, docs, cancel: true);
            Assert.Equal(new[] { "a.txt", "b.txt" }, Directory.GetFiles(docs, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n));
        }

        /// <summary> Une archive chiffrée par le certificat, que le mot de passe ne peut pas lire. </summary>
        string CertArchive()
        {
            var archive = Path.Combine(_dir, "cert.cmcrypted");
            using (var et = new EncryptedTree(archive, new X509Cryptobject(new System.Security.Cryptography.X509Certificates.X509Certificate2(CommandLineTests.Cert("test.cer"))), EncryptedTreeMode.Write))
                et.Add("a.txt", string.Empty, new MemoryStream(new byte[] { 1 }));
            return archive;
        }

        [Fact]
        public void DecryptionOfWhatItCannotReadEnds()
        {
            var archive = CertArchive();
            string alert = null;
            Assert.True(Run(CryptoAction.Decrypt, OutputMode.Normal, null, archive, alert: m => alert = m).CurrentTaskState.Canceled);
            Assert.NotNull(alert);
            Assert.True(File.Exists(archive));

            var notes = Path.Combine(_dir, "notes.txt");
            File.WriteAllText(notes, "n");
            Run(CryptoAction.Decrypt, OutputMode.Normal, null, notes);
            Assert.Equal("n", File.ReadAllText(notes));
        }

        [Fact]
        public void EachTargetKeepsWhatItDid()
        {
            var docs = Tree();
            var other = Directory.CreateDirectory(Path.Combine(_dir, "other")).FullName;
            File.WriteAllText(Path.Combine(other, "c.txt"), "c");
            File.WriteAllText(Path.Combine(other, "c.txt" + CryptoTask.FILE_EXT), "old");

            // Pas d'écrasement : la deuxième cible est annulée, la première reste chiffrée.
            Assert.True(RunAll(CryptoAction.Encrypt, q => false, docs, other).CurrentTaskState.Canceled);
            Assert.Equal("c", File.ReadAllText(Path.Combine(other, "c.txt")));
            Assert.Equal(2, Directory.GetFiles(docs, "*" + CryptoTask.FILE_EXT, SearchOption.AllDirectories).Length);

            // Une archive illisible après le dossier ne reprend pas ce qui a été déchiffré.
            RunAll(CryptoAction.Decrypt, q => true, docs, CertArchive());
            Assert.Equal("a", File.ReadAllText(Path.Combine(docs, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(docs, "sub", "b.txt")));
        }

        [Fact]
        public void NamesTableKeptWhenAFolderCannotBeRestored()
        {
            var docs = Tree();
            Run(CryptoAction.Encrypt, OutputMode.CryptName, null, docs);
            Directory.CreateDirectory(Path.Combine(docs, "sub", "new"));

            Run(CryptoAction.Decrypt, OutputMode.CryptName, null, docs);
            Assert.Equal("a", File.ReadAllText(Path.Combine(docs, "a.txt")));
            Assert.True(File.Exists(Path.Combine(docs, CryptoTask.TABLE_FILE + CryptoTask.FILE_EXT)));
        }

        [Fact]
        public void LockedOutputIsReported()
        {
            var c = Path.Combine(_dir, "c.txt");
            File.WriteAllText(c, "c");
            string alert = null;
            using (File.Open(c + CryptoTask.FILE_EXT, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                Assert.True(Run(CryptoAction.Encrypt, OutputMode.Normal, null, c, alert: m => alert = m).CurrentTaskState.ErrorOccured);
            Assert.NotNull(alert);
            Assert.Equal("c", File.ReadAllText(c));
        }
    }
}
