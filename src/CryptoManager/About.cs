namespace CryptoManager
{
	using System.Drawing;
	using System.Windows.Forms;

	internal class About : Form
	{
		public About()
		{
			var lblName = new Label();
			var btnOk = new Button();

			lblName.Location = new Point(12, 15);
			lblName.Size = new Size(236, 20);
			lblName.Text = Application.ProductName + " " + this.GetType().Assembly.GetName().Version;
			lblName.TextAlign = ContentAlignment.MiddleCenter;

			btnOk.DialogResult = DialogResult.OK;
			btnOk.Location = new Point(92, 45);
			btnOk.Size = new Size(75, 23);
			btnOk.Text = "OK";

			this.AcceptButton = btnOk;
			this.ClientSize = new Size(260, 80);
			this.Controls.Add(lblName);
			this.Controls.Add(btnOk);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "About " + Application.ProductName;
		}
	}
}
