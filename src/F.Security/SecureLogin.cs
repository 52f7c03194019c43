using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Security;
using System.Windows.Forms;

namespace F.Security
{
    public class SecureLogin : Form
    {
        #region Declarations

        private IContainer components = null;
        private bool _useList;
        private SecureString _login;
        private SecureString _password;
        private ComboBox cbLogin;
        private SecureTextBox tbPass;
        private Label label2;
        private Label label1;
        private TextBox tbLogin;
        private Button tbValider;
        private Button tbCancel;

        #endregion

        #region Init

        private SecureLogin(SecureString login, SecureString pwd)
        {
            _login = login;
            _password = pwd;
            InitializeComponent();
            tbPass.SecureText = _password;
        }

        private SecureLogin(SecureString login, SecureString pwd, IList<string> logins)
        {
            _login = login;
            _password = pwd;
            InitializeComponent();
            tbPass.SecureText = _password;
            _useList = true;
            tbLogin.Visible = false;
            cbLogin.Visible = true;
            cbLogin.DataSource = logins;
        }

        private SecureLogin(SecureString login, SecureString pwd, IList<Tuple<string, string>> logins)
        {
            _login = login;
            _password = pwd;
            InitializeComponent();
            tbPass.SecureText = _password;
            _useList = true;
            tbLogin.Visible = false;
            cbLogin.Visible = true;
            cbLogin.ValueMember = "Item1";
            cbLogin.DisplayMember = "Item1";
            cbLogin.DataSource = logins;
        }

        private void TextboxKeyDown(object sender, KeyEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null) return;

            switch (e.KeyCode)
            {
                case Keys.Return:
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    Valider(sender, e);
                    break;
                case Keys.Escape:
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    _password.Clear();
                    _password.MakeReadOnly();
                    _login.Clear();
                    _login.MakeReadOnly();
                    DialogResult = DialogResult.Cancel;
                    break;
            }
        }

        private void Annuler(object sender, EventArgs e)
        {
            _password.Clear();
            _password.MakeReadOnly();
            _login.Clear();
            _login.MakeReadOnly();
            DialogResult = DialogResult.Cancel;
        }

        private void Valider(object sender, EventArgs e)
        {
            _password.MakeReadOnly();
            if (_useList)
                foreach (var c in (cbLogin.SelectedValue as string) ?? string.Empty)
                    _login.AppendChar(c);
            else
                foreach (var c in tbLogin.Text)
                    _login.AppendChar(c);
            _login.MakeReadOnly();
            DialogResult = DialogResult.OK;
        }

        #endregion

        #region Statics

        public static bool Demand(out SecureString login, out SecureString password)
        {
            using (var l = new SecureLogin(new SecureString(), new SecureString()))
            {
                if (l.ShowDialog() == DialogResult.OK)
                {
                    login = l._login.Copy();
                    password = l._password.Copy();
                    return true;
                }
                login = null;
                password = null;
                return false;
            }
        }

        public static bool Demand(out SecureString login, out SecureString password, IList<string> logins)
        {
            using (var l = new SecureLogin(new SecureString(), new SecureString(), logins))
            {
                if (l.ShowDialog() == DialogResult.OK)
                {
                    login = l._login.Copy();
                    password = l._password.Copy();
                    return true;
                }
                login = null;
                password = null;
                return false;
            }
        }

        public static bool Demand(out SecureString login, out SecureString password, IList<Tuple<string, string>> logins)
        {
            using (var l = new SecureLogin(new SecureString(), new SecureString(), logins))
            {
                if (l.ShowDialog() == DialogResult.OK)
                {
                    login = l._login.Copy();
                    password = l._password.Copy();
                    return true;
                }
                login = null;
                password = null;
                return false;
            }
        }

        #endregion

        #region Overrides

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                if (_password != null)
                {
                    _password.Dispose();
                    _password = null;
                }
                if (_login != null)
                {
                    _login.Dispose();
                    _login = null;
                }
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Designer

        private void InitializeComponent()
        {
            var secureString = new SecureString();
            tbCancel = new Button();
            tbValider = new Button();
            tbLogin = new TextBox();
            tbPass = new SecureTextBox();
            label1 = new Label();
            label2 = new Label();
            cbLogin = new ComboBox();
            SuspendLayout();
            // 
            // tbCancel
            // 
            tbCancel.ImeMode = ImeMode.NoControl;
            tbCancel.Location = new Point(94, 100);
            tbCancel.Name = "tbCancel";
            tbCancel.Size = new Size(64, 24);
            tbCancel.TabIndex = 7;
            tbCancel.Text = "Cancel";
            tbCancel.UseVisualStyleBackColor = true;
            tbCancel.Click += Annuler;
            // 
            // tbValider
            // 
            tbValider.ImeMode = ImeMode.NoControl;
            tbValider.Location = new Point(164, 100);
            tbValider.Name = "tbValider";
            tbValider.Size = new Size(64, 24);
            tbValider.TabIndex = 6;
            tbValider.Text = "OK";
            tbValider.UseVisualStyleBackColor = true;
            tbValider.Click += Valider;

            // 
            // tbLogin
            // 
            tbLogin.Location = new Point(12, 29);
            tbLogin.MaxLength = 254;
            tbLogin.Name = "tbLogin";
            tbLogin.Size = new Size(216, 20);
            tbLogin.TabIndex = 4;
            // 
            // tbPass
            // 
            tbPass.ForbiddenChars = new char[0];
            tbPass.Location = new Point(12, 74);
            tbPass.MaxLength = 254;
            tbPass.Name = "tbPass";
            tbPass.PasswordChar = '*';
            tbPass.SecureText = secureString;
            tbPass.Size = new Size(216, 20);
            tbPass.TabIndex = 5;
            tbPass.KeyDown += TextboxKeyDown;
            // 
            // label1
            // 
            label1.Location = new Point(12, 9);
            label1.Name = "label1";
            label1.Size = new Size(68, 18);
            label1.TabIndex = 8;
            label1.Text = "Login :";
            // 
            // label2
            // 
            label2.Location = new Point(12, 53);
            label2.Name = "label2";
            label2.Size = new Size(68, 18);
            label2.TabIndex = 9;
            label2.Text = "Password :";
            // 
            // cbLogin
            // 
            cbLogin.DropDownStyle = ComboBoxStyle.DropDownList;
            cbLogin.FormattingEnabled = true;
            cbLogin.Location = new Point(12, 29);
            cbLogin.Name = "cbLogin";
            cbLogin.Size = new Size(216, 21);
            cbLogin.TabIndex = 10;
            cbLogin.Visible = false;
            // 
            // SecureLogin
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(244, 133);
            ControlBox = false;
            Controls.Add(cbLogin);
            Controls.Add(label2);
            Controls.Add(label1);
            Controls.Add(tbCancel);
            Controls.Add(tbValider);
            Controls.Add(tbPass);
            Controls.Add(tbLogin);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SecureLogin";
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            Text = "Login";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
