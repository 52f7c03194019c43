// Stand-in de X509Certificate2UI (System.Security) hors Windows : Mono n'a pas la sélection de certificats.
// Une petite boîte liste les certificats de la collection et renvoie celui qui est choisi.
namespace System.Security.Cryptography.X509Certificates
{
	using System.Drawing;
	using System.Windows.Forms;

	internal static class X509Certificate2UI
	{
		public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
		{
			var chosen = new X509Certificate2Collection();

			using (var form = new Form())
			{
				var lblMessage = new Label { Text = message, Location = new Point(12, 9), Size = new Size(460, 18) };
				var lvCerts = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = selectionFlag == X509SelectionFlag.MultiSelection, Location = new Point(12, 30), Size = new Size(460, 160) };
				var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(316, 198) };
				var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(397, 198) };

				lvCerts.Columns.Add("Subject", 200);
				lvCerts.Columns.Add("Issuer", 160);
				lvCerts.Columns.Add("Expiry", 96);

				foreach (var cert in certificates)
					lvCerts.Items.Add(new ListViewItem(new[] { cert.Subject, cert.Issuer, cert.NotAfter.ToShortDateString() }) { Tag = cert });

				form.Text = title;
				form.ClientSize = new Size(484, 230);
				form.FormBorderStyle = FormBorderStyle.FixedDialog;
				form.StartPosition = FormStartPosition.CenterParent;
				form.AcceptButton = btnOk;
				form.CancelButton = btnCancel;
				form.Controls.AddRange(new Control[] { lblMessage, lvCerts, btnOk, btnCancel });

				if (form.ShowDialog() == DialogResult.OK)
				{
					foreach (ListViewItem item in lvCerts.SelectedItems)
						chosen.Add((X509Certificate2)item.Tag);
				}
			}

			return chosen;
		}
	}
}
