using System.Security;
using System.Windows.Forms;

namespace F.Security
{
    public class SecureTextBox : TextBox
    {
        #region Declarations

        private char[] _forbidden;
        private SecureString _text;

        #endregion

        #region Init

        public SecureTextBox()
        {
            PasswordChar = '*';
            ShortcutsEnabled = false;
            SecureText = new SecureString();
            ForbiddenChars = new char[0];
        }

        public SecureTextBox(SecureString secureString)
        {
            PasswordChar = '*';
            ShortcutsEnabled = false;
            SecureText = secureString == null ? new SecureString() : secureString;
            ForbiddenChars = new char[0];
        }

        #endregion

        #region Public Properties

        public char[] ForbiddenChars
        {
            get { return _forbidden; }
            set { _forbidden = value; }
        }

        public SecureString SecureText
        {
            get { return _text; }
            set
            {
                _text = value;
                base.Text = new string(PasswordChar, value.Length);
                SelectionStart = value.Length;
            }
        }

        #endregion

        #region Overrides

        public override string Text
        {
            get { return base.Text; }
            set
            {
            }
        }

        public override int TextLength
        {
            get { return base.TextLength; }
        }
        
        public override void ResetText()
        {
            if (SecureText.IsReadOnly()) return;

            SecureText.Clear();
            base.Text = string.Empty;
            Invalidate();
        }

        public override string SelectedText
        {
            get { return string.Empty; }
            set
            {
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (SecureText.IsReadOnly())
            {
                e.Handled = true;
                return;
            }

            foreach (var c in ForbiddenChars)
            {
                if (c == e.KeyChar)
                {
                    e.Handled = true;
                    return;
                }
            }

            var idx = SelectionStart;
            var len = SelectionLength;

            if (char.IsDigit(e.KeyChar)
                || char.IsPunctuation(e.KeyChar)
                || char.IsLetter(e.KeyChar)
                || char.IsWhiteSpace(e.KeyChar)
                || char.IsSymbol(e.KeyChar))
            {
                if (SelectionLength > 0)
                    for (int i = 0; i < len; i++)
                        SecureText.RemoveAt(idx);

                SecureText.InsertAt(idx, e.KeyChar);
                base.Text = new string(PasswordChar, SecureText.Length);
                SelectionStart = idx + 1;
            }

            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (SecureText.IsReadOnly())
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                base.OnKeyDown(e);
                return;
            }

            int idx = SelectionStart;
            int len = SelectionLength;

            switch (e.KeyCode)
            {
                case Keys.Back:
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    if (idx == 0 && len == 0)
                    {
                        return;
                    }
                    if (SelectionLength > 0)
                    {
                        for (var i = 0; i < len; i++)
                            SecureText.RemoveAt(idx);

                    }
                    else
                    {
                        SecureText.RemoveAt(--idx);
                    }
                    base.Text = (new string(PasswordChar, SecureText.Length));
                    SelectionStart = idx;
                    base.OnKeyDown(e);
                    Invalidate();

                    break;
                case Keys.Delete:
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    if (idx == SecureText.Length)
                    {
                        base.OnKeyDown(e);
                        return;
                    }
                    if (SelectionLength > 0)
                    {
                        for (int i = 0; i < len; i++)
                            SecureText.RemoveAt(idx);
                    }
                    else
                    {
                        SecureText.RemoveAt(idx);
                    }

                    base.Text = (new string(PasswordChar, SecureText.Length));

                    SelectionStart = idx;
                    base.OnKeyDown(e);
                    Invalidate();

                    break;
                case Keys.Left:
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                
                    if (idx > 0)
                        SelectionStart = --idx;
                    base.OnKeyDown(e);
                    break;
                case Keys.Right:
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                
                    if (idx < Text.Length)
                        SelectionStart = ++idx;
                    base.OnKeyDown(e);
                    break;
                case Keys.Home:
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    SelectionStart = 0;
                    base.OnKeyDown(e);
                    break;
                case Keys.End:
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    SelectionStart = Text.Length;
                    base.OnKeyDown(e);
                    break;
                case Keys.Prior:
                case Keys.Next:
                case Keys.Up:
                case Keys.Down:
                case Keys.Insert:
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    break;
                case Keys.Tab:
                case Keys.Return:
                case Keys.Escape:
                    e.SuppressKeyPress = true;
                    base.OnKeyDown(e);
                    break;
                default:
                    e.Handled = true;
                    break;
            }
        }

        #endregion

        #region Public Methods

        public void MakeReadOnly()
        {
            SecureText.MakeReadOnly();
        }

        #endregion
    }
}
