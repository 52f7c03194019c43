using System;
using System.Security;
using System.Windows.Forms;
using F.Security.Extension;

namespace F.Security {
	/// <summary>
	/// Boîte de dialogue pour demander un mot de passe sous forme de SecureString.
	/// </summary>
	public partial class GetSecureString : Form {
		private SecureString _password = new SecureString();
		private SecureString _check = new SecureString();

		/// <summary>
		/// Construit une boîte de dialogue pour demander un mot de passe sous forme de SecureString.
		/// </summary>
		private GetSecureString() {
			InitializeComponent();
			// The boxes share the form's SecureString instances, so Dispose releases both with the
			// form.
			tbPass.SecureText = _password;
			tbVerif.SecureText = _check;
		}

		void TextboxKeyDown(object sender, KeyEventArgs e) {
			TextBox tb = sender as TextBox;
			if (tb == null) return;

			switch (e.KeyCode) {
				case Keys.Return :
					e.SuppressKeyPress = true; // empêche le beep
					e.Handled = true; // aucune messagebox
					_password.MakeReadOnly();
					_check.MakeReadOnly();
					this.DialogResult = System.Windows.Forms.DialogResult.OK;
					break;
				case Keys.Escape :
					e.SuppressKeyPress = true; // empêche le beep
					e.Handled = true; // aucune messagebox
					// Clear must come before MakeReadOnly, since clearing a read-only SecureString
					// throws.
					_password.Clear();
					_password.MakeReadOnly();
					_check.Clear();
					_check.MakeReadOnly();
					this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
					break;
			}
		}

		void Chargement(object sender, EventArgs e) {
			this.TopMost = true;
			this.Activate();
		}

		private SecureString ShowDialog(bool withCheck) {
			if (!withCheck) {
				tbVerif.Hide();
				// When there is no second box, the buttons move up 26 pixels into its place. This
				// has to happen before the dialog is shown.
				tbValider.Top -= 26;
				tbCancel.Top -= 26;
				this.Height -= 8;
			}
			if (ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return null;
			// An empty password brings up a message and yields null, the same result as
			// cancelling.
			if (_password.Length == 0) {
				MessageBox.Show("pwdempty".GetResString(), "err".GetResString(), MessageBoxButtons.OK, MessageBoxIcon.Error);
				return null;
			}
			if (withCheck && _password.Compare(_check) != 0) {
				MessageBox.Show("pwdcheckfail".GetResString(), "err".GetResString(), MessageBoxButtons.OK, MessageBoxIcon.Error);
				return null;
			}
			// A copy is returned because the using block in Demand disposes the form and, with it,
			// _password.
			return _password.Copy();
		}

		/// <summary>
		/// Affiche la boîte de dialogue pour demander un mot de passe sous forme de SecureString.
		/// </summary>
		/// <param name="withCheck">Vrai si la boîte de dialogue devra demander une vérification (mot de passe tapé 2 fois)</param>
		/// <returns>Copie du mot de passe non transformé en string. Null si le fenêtre est annulée ou si une erreur de saisie a eu lieu.</returns>
		public static SecureString Demand(bool withCheck = true, string title = null) {
			// The constructor is private, so this is the only way in. The caller owns the returned
			// copy.
			using (GetSecureString gs = new GetSecureString()) {
				if (!String.IsNullOrWhiteSpace(title)) gs.Text = title;
				return gs.ShowDialog(withCheck);
			}
		}

		private void Valider(object sender, EventArgs e) {
			_password.MakeReadOnly();
			_check.MakeReadOnly();
			this.DialogResult = System.Windows.Forms.DialogResult.OK;
		}

		private void Annuler(object sender, EventArgs e) {
			_password.Clear();
			_password.MakeReadOnly();
			_check.Clear();
			_check.MakeReadOnly();
			this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		}

	}
}
