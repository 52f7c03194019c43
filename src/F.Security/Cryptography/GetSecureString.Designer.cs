namespace F.Security {
	partial class GetSecureString {
		/// <summary>
		/// Variable nécessaire au concepteur.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Nettoyage des ressources utilisées, y compris les mots de passe saisis.
		/// </summary>
		/// <param name="disposing">true si les ressources managées doivent être supprimées ; sinon, false.</param>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
				if (_password != null) {
					_password.Dispose();
					_password = null;
				}
				if (_check != null) {
					_check.Dispose();
					_check = null;
				}
			}
			base.Dispose(disposing);
		}

		#region Code généré par le Concepteur Windows Form

		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GetSecureString));
			this.tbPass = new SecureTextBox();
			this.tbVerif = new SecureTextBox();
			this.tbValider = new System.Windows.Forms.Button();
			this.tbCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// tbPass
			// 
			resources.ApplyResources(this.tbPass, "tbPass");
			this.tbPass.Name = "tbPass";
			this.tbPass.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TextboxKeyDown);
			// 
			// tbVerif
			// 
			resources.ApplyResources(this.tbVerif, "tbVerif");
			this.tbVerif.Name = "tbVerif";
			this.tbVerif.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TextboxKeyDown);
			// 
			// tbValider
			// 
			resources.ApplyResources(this.tbValider, "tbValider");
			this.tbValider.Name = "tbValider";
			this.tbValider.UseVisualStyleBackColor = true;
			this.tbValider.Click += new System.EventHandler(this.Valider);
			// 
			// tbCancel
			// 
			resources.ApplyResources(this.tbCancel, "tbCancel");
			this.tbCancel.Name = "tbCancel";
			this.tbCancel.UseVisualStyleBackColor = true;
			this.tbCancel.Click += new System.EventHandler(this.Annuler);
			// 
			// GetSecureString
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ControlBox = false;
			this.Controls.Add(this.tbCancel);
			this.Controls.Add(this.tbValider);
			this.Controls.Add(this.tbVerif);
			this.Controls.Add(this.tbPass);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "GetSecureString";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Load += new System.EventHandler(this.Chargement);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.Button tbCancel;
		private System.Windows.Forms.Button tbValider;
		private SecureTextBox tbVerif;
		private SecureTextBox tbPass;
	}
}
