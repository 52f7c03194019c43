using System;
using System.Collections.Generic;
using System.Security;
using System.Windows.Forms;
using F.Security;
using F.Security.Extension;
using Xunit;

namespace Security.Tests
{
    public class DialogTests
    {
        static SecureString Demand(bool withCheck, string pass, string verif, string button, List<string> boxes)
        {
            using (Dialogs.WhenShown(f => f is GetSecureString, f =>
            {
                f.Type("tbPass", pass);
                if (withCheck) f.Type("tbVerif", verif);
                if (button == "{ESC}") f.Key("tbPass", Keys.Escape);
                else f.Press(button);
            }))
            using (Dialogs.WhenShown(Dialogs.IsMessageBox, f => { boxes.Add(f.Text); f.Close(); }))
                return GetSecureString.Demand(withCheck, "Titre");
        }

        [Fact]
        public void PasswordDialog()
        {
            var boxes = new List<string>();

            Assert.Equal("abc", Demand(true, "abc", "abc", "tbValider", boxes).ToStringUnsafe());
            Assert.Equal("xyz", Demand(false, "xyz", null, "tbValider", boxes).ToStringUnsafe());
            Assert.Empty(boxes);

            Assert.Null(Demand(true, "abc", "abd", "tbValider", boxes));
            Assert.Null(Demand(true, "", "", "tbValider", boxes));
            Assert.Equal(new[] { "Error", "Error" }, boxes);

            Assert.Null(Demand(true, "abc", "abc", "{ESC}", boxes));
            Assert.Null(Demand(true, "abc", "abc", "tbCancel", boxes));
            Assert.Equal(2, boxes.Count);
        }

        static bool Login(Func<SecureString[], bool> demand, Action<Form> fill, out string login, out string password)
        {
            var result = new SecureString[2];
            bool ok;
            using (Dialogs.WhenShown(f => f is SecureLogin, fill))
                ok = demand(result);
            login = result[0] == null ? null : result[0].ToStringUnsafe();
            password = result[1] == null ? null : result[1].ToStringUnsafe();
            return ok;
        }

        [Fact]
        public void LoginDialog()
        {
            string login, password;

            Assert.True(Login(r => SecureLogin.Demand(out r[0], out r[1]), f => { f.Find("tbLogin").Text = "alice"; f.Type("tbPass", "pw"); f.Press("tbValider"); }, out login, out password));
            Assert.Equal("alice", login);
            Assert.Equal("pw", password);

            Assert.True(Login(r => SecureLogin.Demand(out r[0], out r[1], new List<string> { "alice", "bob" }), f => { ((ComboBox)f.Find("cbLogin")).SelectedIndex = 1; f.Press("tbValider"); }, out login, out password));
            Assert.Equal("bob", login);

            var logins = new List<Tuple<string, string>> { Tuple.Create("carol", "Carol"), Tuple.Create("dave", "Dave") };
            Assert.True(Login(r => SecureLogin.Demand(out r[0], out r[1], logins), f => { ((ComboBox)f.Find("cbLogin")).SelectedIndex = 1; f.Press("tbValider"); }, out login, out password));
            Assert.Equal("dave", login);

            Assert.False(Login(r => SecureLogin.Demand(out r[0], out r[1]), f => { f.Type("tbPass", "pw"); f.Press("tbCancel"); }, out login, out password));
            Assert.Null(login);
        }

        class Box : SecureTextBox
        {
            public void Press(string text)
            {
                foreach (var c in text) OnKeyPress(new KeyPressEventArgs(c));
            }

            public void Key(Keys key)
            {
                OnKeyDown(new KeyEventArgs(key));
            }
        }

        [Fact]
        public void SecureTextBoxKeepsTheTextSecret()
        {
            using (var box = new Box { ForbiddenChars = new[] { 'x' } })
            {
                box.CreateControl();
                box.Press("abxcd");
                Assert.Equal("abcd", box.SecureText.ToStringUnsafe());
                Assert.Equal("****", box.Text);

                box.Key(Keys.Back);
                box.Key(Keys.Home);
                box.Key(Keys.Delete);
                box.Key(Keys.Right);
                box.Press("Z");
                box.Key(Keys.End);
                box.Key(Keys.Left);
                box.Press("!");
                Assert.Equal("bZ!c", box.SecureText.ToStringUnsafe());

                box.Text = "visible";
                Assert.Equal("****", box.Text);
                Assert.Equal(string.Empty, box.SelectedText);

                var secret = new SecureString();
                secret.AppendChar('o');
                secret.AppendChar('k');
                box.SecureText = secret;
                Assert.Equal("**", box.Text);
                box.Press("!");
                Assert.Equal("ok!", box.SecureText.ToStringUnsafe());

                box.MakeReadOnly();
                box.Press("e");
                box.Key(Keys.Back);
                Assert.Equal("ok!", box.SecureText.ToStringUnsafe());
            }
        }
    }
}
