using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using CryptoManager;
using F.Security;
using F.Security.Cryptography;
using Xunit;

namespace Security.Tests
{
    /// <summary> La fenêtre principale, comme Program la lance. </summary>
    public class WindowTests : TempDirectory
    {
        readonly MainForm _form = new MainForm();

        public WindowTests()
        {
            _form.Show();
            Application.DoEvents();
        }

        public override void Dispose()
        {
            _form.Dispose();
            base.Dispose();
        }

        T Get<T>(string name) where T : Control
        {
            return (T)_form.Find(name);
        }

        void Call(string method, params object[] args)
        {
            typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(_form, args);
        }

        static void Password(Form f, string pwd)
        {
            f.Type("tbPass", pwd);
            if (f.Find("tbVerif").Visible) f.Type("tbVerif", pwd);
            f.Press("tbValider");
        }

        [Fact]
        public void OpensWithItsThreeOptions()
        {
            Assert.Equal("CryptoManager", _form.Text);
            Assert.Equal(new[] { "Normal", "Encrypted names", "One file" }, Get<ComboBox>("cbOutputMode").Items.Cast<string>());
            Assert.Equal(new[] { "Password", "Certificate store", "Certificate file" }, Get<ComboBox>("cbModeData").Items.Cast<string>());
            Assert.Equal(5, Get<ComboBox>("cbModeDelete").Items.Count);
            Assert.Equal("Waiting.", Get<Label>("lblOperation").Text);
        }

        void Drop(string handler, string path, string pwd)
        {
            var files = new List<string>();
            Get<Label>("tFichier").TextChanged += (s, e) => files.Add(((Label)s).Text);

            using (Dialogs.WhenShown(f => f is GetSecureString, f => Password(f, pwd)))
                Call(handler, this, new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            Assert.False(Get<Button>("btnCrypt").Enabled);
            for (var i = 0; i < 600 && !Get<Button>("btnCrypt").Enabled; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
            Assert.True(Get<Button>("btnCrypt").Enabled);
            Assert.Contains(files, f => f.StartsWith(path.Replace(".cmcrypted", string.Empty)));
            Assert.Equal("Waiting.", Get<Label>("lblOperation").Text);
        }

        [Fact]
        public void EncryptAndDecryptByDrop()
        {
            var file = Path.Combine(_dir, "f.txt");
            File.WriteAllText(file, "hello");
            Get<ComboBox>("cbOutputMode").SelectedIndex = 0;
            Get<ComboBox>("cbModeDelete").SelectedIndex = 0;

            Drop("EncryptDrop", file, "pw");
            Assert.False(File.Exists(file));

            Drop("DecryptDrop", file + ".cmcrypted", "pw");
            Assert.Equal("hello", File.ReadAllText(file));
        }

        [Fact]
        public void ClipboardEncryptAndDecrypt()
        {
            var menu = (ToolStripMenuItem)_form.MainMenuStrip.Items[0];
            var boxes = new List<string>();
            Action<int, string> run = (item, pwd) =>
            {
                using (Dialogs.WhenShown(f => f is GetSecureString, f => Password(f, pwd)))
                using (Dialogs.WhenShown(Dialogs.IsMessageBox, f => { boxes.Add(f.Text); f.Close(); }))
                    menu.DropDownItems[item].PerformClick();
            };

            Clipboard.SetText("texte secret");
            run(0, "pw");
            var crypted = Clipboard.GetText();
            Assert.NotEqual("texte secret", crypted);

            run(1, "bad");
            Assert.Equal(crypted, Clipboard.GetText());

            run(1, "pw");
            Assert.Equal("texte secret", Clipboard.GetText());
            Assert.Equal(new[] { "", "Error", "" }, boxes);
        }

        [Fact]
        public void CertificateFromTheStore()
        {
            var cert = new X509Certificate2(CommandLineTests.Cert("test.cer"));
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            try
            {
                var create = typeof(MainForm).GetMethod("CreateCryptoObject", BindingFlags.Static | BindingFlags.NonPublic);
                Func<bool, object> choose = ok =>
                {
                    using (Dialogs.WhenShown(f => f.Text == "Certificates", f =>
                    {
                        var list = f.Controls.OfType<ListView>().Single();
                        list.Items.Cast<ListViewItem>().Single(i => i.Text == cert.Subject).Selected = true;
                        ((Button)(ok ? f.AcceptButton : f.CancelButton)).PerformClick();
                    }))
                        return create.Invoke(null, new object[] { SecureDataMode.CertStore, true });
                };

                var co = (X509Cryptobject)choose(true);
                Assert.False(co.CanDecrypt);
                Assert.NotNull(co.Encrypt(new byte[] { 1, 2, 3 }));
                Assert.Null(choose(false));
            }
            finally
            {
                store.Remove(cert);
                store.Close();
            }
        }

        [Fact]
        public void AboutBox()
        {
            string text = null;
            using (Dialogs.WhenShown(f => f is About, f => { text = f.Controls.OfType<Label>().Single().Text; ((Button)f.AcceptButton).PerformClick(); }))
                _form.MainMenuStrip.Items[1].PerformClick();
            Assert.StartsWith("CryptoManager ", text);
        }

        [Fact]
        public void CannotCloseWhileWorking()
        {
            Call("Working");
            _form.Close();
            Assert.True(_form.Visible);
            Assert.True(Get<Button>("btnAnnuler").Enabled);

            Call("Waiting");
            _form.Close();
            Assert.False(_form.Visible);
        }
    }
}
