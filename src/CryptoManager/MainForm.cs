/*
 * Builds the window that encrypts or decrypts dropped files and clipboard text, and shows progress
 * while a task runs. The three combo boxes keep the output, erase and key-source fields up to
 * date. A file drop builds a WorkData, gets a Cryptobject from the chosen key source, and hands
 * both to a CryptoTask. The task's events come back through Invoke-based helpers that update the
 * labels and progress bar. Its Finished callback unhooks the cancel handler, disposes the key
 * object, restores the idle state and writes any collected log to a file.
 */
namespace CryptoManager
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.IO;
	using System.Security;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;
	using System.Windows.Forms;

	using F.Security;
	using F.Security.Cryptography;
	using F.Security.Extension;
	using F.Security.IO;

	internal class MainForm : Form
	{
		/// <summary>
		/// Extension for the single output file in Compressed mode; EncryptDrop uses it to build
		/// the save dialog's filter.
		/// </summary>
		public const string FILE_EXT = ".cmcrypted";

		public const string TABLE_FILE = "table.data";

		private ComboBox cbOutputMode;
		private Label label4;
		private ComboBox cbModeDelete;
		private ComboBox cbModeData;
		private Label label1;
		private GroupBox gb1;
		private Label label3;
		private Label lblTache;
		private Label label2;
		private SaveFileDialog SFD;
		private OpenFileDialog OFD;
		private ToolStripMenuItem decrypterToolStripMenuItem;
		private ToolStripMenuItem crypterToolStripMenuItem;
		private ToolStripMenuItem clipboardToolStripMenuItem;
		private Button btnAnnuler;
		private Label lblOperation;
		private Label tFichier;
		private ProgressBar PB;
		private MenuStrip MS;
		private ToolStripMenuItem toolStripMenuItem1;
		private Button btnDecrypt;
		private Button btnCrypt;

		/// <summary>
		/// Lazily created single instance, guarded by _lock in the Instance getter.
		/// </summary>
		private static MainForm _instance;

		private static object _lock = new object();

		/// <summary>
		/// Set by WorkingInternal and cleared by WaitingInternal; MainFormFormClosing reads it to
		/// refuse closing while a task is active.
		/// </summary>
		private bool _isWorking;

		private IContainer components = null;

		/// <summary>
		/// The defaults of these three fields match what the constructor's SelectedIndex
		/// assignments produce through the change handlers (output index 1, erase index 1, data
		/// index 0).
		/// </summary>
		private OutputMode _outputMode = OutputMode.CryptName;

		private SecureEraseMode _eraseMode = SecureEraseMode.None;

		private SecureDataMode _dataMode = SecureDataMode.Password;

		public MainForm()
		{
			this.InitializeComponent();

			// Resets labels, progress and buttons to the idle state before the buttons are enabled
			// explicitly below.
			this.WaitingInternal();

			this.btnCrypt.Enabled = true;
			this.btnDecrypt.Enabled = true;
			this.btnAnnuler.Enabled = true;

			// Setting SelectedIndex raises SelectedIndexChanged, so ChangeOutputMode,
			// ChangeEraseMode and ChangeDataMode run here and set the mode fields.
			this.cbOutputMode.SelectedIndex = 1;
			this.cbModeDelete.SelectedIndex = 1;
			this.cbModeData.SelectedIndex = 0;
		}

		public static MainForm Instance
		{
			get
			{
				// The lock makes concurrent first calls create at most one form; later calls
				// return the stored instance.
				lock (_lock)
				{
					if (_instance == null)
						_instance = new MainForm();
				}

				return _instance;
			}
		}

		/// <summary>
		/// Yes/no prompt passed to crypto objects and tasks as their question callback; it returns
		/// true only when the user clicks Yes.
		/// </summary>
		private static readonly Func<string, bool> AskFunc = question => MessageBox.Show(question, string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.components != null)
					this.components.Dispose();
			}

			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			var resources = new ComponentResourceManager(typeof(MainForm));

			this.btnCrypt = new Button();
			this.btnDecrypt = new Button();
			this.MS = new MenuStrip();
			this.clipboardToolStripMenuItem = new ToolStripMenuItem();
			this.crypterToolStripMenuItem = new ToolStripMenuItem();
			this.decrypterToolStripMenuItem = new ToolStripMenuItem();
			this.toolStripMenuItem1 = new ToolStripMenuItem();
			this.PB = new ProgressBar();
			this.tFichier = new Label();
			this.lblOperation = new Label();
			this.btnAnnuler = new Button();
			this.gb1 = new GroupBox();
			this.label4 = new Label();
			this.cbOutputMode = new ComboBox();
			this.label1 = new Label();
			this.cbModeData = new ComboBox();
			this.label3 = new Label();
			this.cbModeDelete = new ComboBox();
			this.OFD = new OpenFileDialog();
			this.SFD = new SaveFileDialog();
			this.label2 = new Label();
			this.lblTache = new Label();
			this.MS.SuspendLayout();
			this.gb1.SuspendLayout();
			this.SuspendLayout();

			resources.ApplyResources(this.btnCrypt, "btnCrypt");
			this.btnCrypt.AllowDrop = true;
			this.btnCrypt.Name = "btnCrypt";
			this.btnCrypt.TabStop = false;
			this.btnCrypt.UseVisualStyleBackColor = true;
			this.btnCrypt.DragDrop += this.EncryptDrop;
			this.btnCrypt.DragEnter += this.EncryptEnter;

			resources.ApplyResources(this.btnDecrypt, "btnDecrypt");
			this.btnDecrypt.AllowDrop = true;
			this.btnDecrypt.Name = "btnDecrypt";
			this.btnDecrypt.TabStop = false;
			this.btnDecrypt.UseVisualStyleBackColor = true;
			this.btnDecrypt.DragDrop += this.DecryptDrop;
			this.btnDecrypt.DragEnter += this.DecryptEnter;

			resources.ApplyResources(this.MS, "MS");
			this.MS.Items.AddRange(new ToolStripItem[] { this.clipboardToolStripMenuItem, this.toolStripMenuItem1 });
			this.MS.Name = "MS";

			resources.ApplyResources(this.clipboardToolStripMenuItem, "clipboardToolStripMenuItem");
			this.clipboardToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { this.crypterToolStripMenuItem, this.decrypterToolStripMenuItem });
			this.clipboardToolStripMenuItem.Name = "clipboardToolStripMenuItem";

			resources.ApplyResources(this.crypterToolStripMenuItem, "crypterToolStripMenuItem");
			this.crypterToolStripMenuItem.Name = "crypterToolStripMenuItem";
			this.crypterToolStripMenuItem.Click += this.EncryptClipboard;

			resources.ApplyResources(this.decrypterToolStripMenuItem, "decrypterToolStripMenuItem");
			this.decrypterToolStripMenuItem.Name = "decrypterToolStripMenuItem";
			this.decrypterToolStripMenuItem.Click += this.DecryptClipboard;

			resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");
			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
			this.toolStripMenuItem1.Click += this.ShowAbout;

			resources.ApplyResources(this.PB, "PB");
			this.PB.Name = "PB";

			resources.ApplyResources(this.tFichier, "tFichier");
			this.tFichier.Name = "tFichier";

			resources.ApplyResources(this.lblOperation, "lblOperation");
			this.lblOperation.Name = "lblOperation";

			resources.ApplyResources(this.btnAnnuler, "btnAnnuler");
			this.btnAnnuler.Name = "btnAnnuler";
			this.btnAnnuler.UseVisualStyleBackColor = true;
			this.btnAnnuler.Click += this.Cancel;

			resources.ApplyResources(this.gb1, "gb1");
			this.gb1.Controls.Add(this.label4);
			this.gb1.Controls.Add(this.cbOutputMode);
			this.gb1.Controls.Add(this.label1);
			this.gb1.Controls.Add(this.cbModeData);
			this.gb1.Controls.Add(this.label3);
			this.gb1.Controls.Add(this.cbModeDelete);
			this.gb1.Name = "gb1";
			this.gb1.TabStop = false;

			resources.ApplyResources(this.label4, "label4");
			this.label4.Name = "label4";

			resources.ApplyResources(this.cbOutputMode, "cbOutputMode");
			this.cbOutputMode.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cbOutputMode.FormattingEnabled = true;
			this.cbOutputMode.Items.AddRange(new object[]
			{
				resources.GetString("cbOutputMode.Items"),
				resources.GetString("cbOutputMode.Items1"),
				resources.GetString("cbOutputMode.Items2"),
			});
			this.cbOutputMode.Name = "cbOutputMode";
			this.cbOutputMode.SelectedIndexChanged += this.ChangeOutputMode;

			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";

			resources.ApplyResources(this.cbModeData, "cbModeData");
			this.cbModeData.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cbModeData.FormattingEnabled = true;
			this.cbModeData.Items.AddRange(new object[]
			{
				resources.GetString("cbModeData.Items"),
				resources.GetString("cbModeData.Items1"),
				resources.GetString("cbModeData.Items2"),
			});
			this.cbModeData.Name = "cbModeData";
			this.cbModeData.SelectedIndexChanged += this.ChangeDataMode;

			resources.ApplyResources(this.label3, "label3");
			this.label3.Name = "label3";

			resources.ApplyResources(this.cbModeDelete, "cbModeDelete");
			this.cbModeDelete.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cbModeDelete.FormattingEnabled = true;
			this.cbModeDelete.Items.AddRange(new object[]
			{
				resources.GetString("cbModeDelete.Items"),
				resources.GetString("cbModeDelete.Items1"),
				resources.GetString("cbModeDelete.Items2"),
				resources.GetString("cbModeDelete.Items3"),
				resources.GetString("cbModeDelete.Items4"),
			});
			this.cbModeDelete.Name = "cbModeDelete";
			this.cbModeDelete.SelectedIndexChanged += this.ChangeEraseMode;

			resources.ApplyResources(this.OFD, "OFD");

			this.SFD.DefaultExt = "cmkey";
			resources.ApplyResources(this.SFD, "SFD");

			resources.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";

			resources.ApplyResources(this.lblTache, "lblTache");
			this.lblTache.Name = "lblTache";

			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.lblTache);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.gb1);
			this.Controls.Add(this.btnAnnuler);
			this.Controls.Add(this.PB);
			this.Controls.Add(this.tFichier);
			this.Controls.Add(this.lblOperation);
			this.Controls.Add(this.btnDecrypt);
			this.Controls.Add(this.btnCrypt);
			this.Controls.Add(this.MS);
			this.MainMenuStrip = this.MS;
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.SizeGripStyle = SizeGripStyle.Hide;
			this.FormClosing += this.MainFormFormClosing;
			this.MS.ResumeLayout(false);
			this.MS.PerformLayout();
			this.gb1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Task events may arrive off the UI thread, so Control.Invoke runs the change on the
		/// progress bar's thread.
		/// </summary>
		private void Increment()
		{
			this.PB.Invoke(new VoidHandler(this.IncrementInternal));
		}

		private void IncrementInternal()
		{
			// Clamps to Maximum: after InitPB(5), a sixth Increment leaves the bar at 5.
			if (this.PB.Value < this.PB.Maximum)
				this.PB.Value++;
		}

		private void Decrement()
		{
			this.PB.Invoke(new VoidHandler(this.DecrementInternal));
		}

		private void DecrementInternal()
		{
			if (this.PB.Value > 0)
				this.PB.Value--;
		}

		/// <summary>
		/// Returns early when there is no work, or no key object because the user cancelled or the
		/// certificate was rejected. Otherwise it starts a CryptoTask and returns without waiting;
		/// cleanup happens in the Finished callback.
		/// </summary>
		private void EncryptMain(WorkData wd)
		{
			var log = new StringBuilder();

			if (wd == null)
				return;

			var co = CreateCryptoObject(wd.Mode, true);

			if (co == null)
				return;

			// A key object that cannot decrypt would leave the output unreadable here, so the user
			// must confirm; answering No disposes it and stops.
			if (!co.CanDecrypt)
			{
				if (MessageBox.Show(Extension.GetResString("certprivkey"), Extension.GetResString("warn"), MessageBoxButtons.YesNo) == DialogResult.No)
				{
					co.Dispose();
					GC.Collect();

					return;
				}
			}

			var ct = new CryptoTask(co, wd, AskFunc);

			ct.Init += this.InitPB;
			ct.FileChange += this.ChangeFile;
			ct.TaskChange += this.ChangeAction;
			ct.Increment += this.Increment;
			ct.Decrement += this.Decrement;
			ct.Alert += t => MessageBox.Show(t);
			ct.Log += Message => log.AppendLine(Message);

			// Cancel is wired in InitializeComponent before this handler, so a click first
			// disables the button and then cancels this task.
			var handler = new EventHandler((t, e) => ct.Cancel());

			this.btnAnnuler.Click += handler;

			this.Working();

			// Subscribed before Start so completion cannot be missed; it removes the per-task
			// cancel handler so a later task's button click does not cancel this finished one.
			ct.Finished += () =>
			{
				this.btnAnnuler.Click -= handler;

				co.Dispose();
				co = null;
				this.ChangeTask(string.Empty);
				this.Waiting();

				SaveLog(log);

				GC.Collect();
			};

			ct.Start();
		}

		/// <summary>
		/// Same flow as EncryptMain, but a key object that cannot decrypt is refused outright with
		/// an error instead of a prompt.
		/// </summary>
		private void DecryptMain(WorkData wd)
		{
			var log = new StringBuilder();

			if (wd == null)
				return;

			var co = CreateCryptoObject(wd.Mode, false);

			if (co == null)
				return;

			if (!co.CanDecrypt)
			{
				MessageBox.Show(Extension.GetResString("certcantdecrypt"), Extension.GetResString("err"));
				co.Dispose();
				GC.Collect();
			}
			else
			{
				var ct = new CryptoTask(co, wd, AskFunc);

				ct.Init += this.InitPB;
				ct.FileChange += this.ChangeFile;
				ct.TaskChange += this.ChangeAction;
				ct.Increment += this.Increment;
				ct.Decrement += this.Decrement;
				ct.Alert += t => MessageBox.Show(t);
				ct.Log += Message => log.AppendLine(Message);

				var handler = new EventHandler((t, e) => ct.Cancel());

				this.btnAnnuler.Click += handler;

				this.Working();

				ct.Finished += () =>
				{
					this.btnAnnuler.Click -= handler;

					co.Dispose();
					co = null;
					this.ChangeTask(string.Empty);
					this.Waiting();

					SaveLog(log);

					GC.Collect();
				};

				ct.Start();
			}
		}

		/// <summary>
		/// Writes nothing when no task message was logged. The file goes to the current working
		/// directory and is named with a 14-digit local timestamp followed by _cm.log.
		/// </summary>
		private static void SaveLog(StringBuilder log)
		{
			if (log.Length > 0)
			{
				var filename = DateTime.Now.ToString("yyyyMMddHHmmss") + "_cm.log";

				try
				{
					using (var sw = new StreamWriter(filename))
					{
						sw.Write(log.ToString());
						sw.Flush();
					}

					MessageBox.Show(Extension.GetResString("logcreated") + filename);
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message, Extension.GetResString("err"));
				}
				finally
				{
					// Clears the buffer even when writing fails.
					log.Clear();
				}
			}
		}

		/// <summary>
		/// Returns null when the user cancels any dialog or the key source is rejected; callers
		/// treat null as "stop quietly". Encrypting passes true for withPassCheck, decrypting
		/// passes false.
		/// </summary>
		private static Cryptobject CreateCryptoObject(SecureDataMode mode, bool withPassCheck)
		{
			switch (mode)
			{
				case SecureDataMode.Password:
					// The secure string is disposed when this block ends, right after the
					// PasswordCryptobject is built from it.
					using (var pwd = GetSecureString.Demand(withPassCheck, null))
					{
						if (pwd == null)
							return null;

						return new PasswordCryptobject(pwd, AskFunc);
					}

				case SecureDataMode.CertStore:
					// Lists the current user's personal certificate store, opened read-only, in a
					// single-selection picker.
					var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

					store.Open(OpenFlags.ReadOnly);

					var chosen = X509Certificate2UI.SelectFromCollection(store.Certificates, Extension.GetResString("certchoosetitle"), Extension.GetResString("certchoosemsg"), X509SelectionFlag.SingleSelection);

					if (chosen == null)
						return null;

					if (chosen.Count == 0)
						return null;

					// Accepts only certificates whose signature algorithm's friendly name ends in
					// RSA, such as sha256RSA; others get a message and null.
					if (!chosen[0].SignatureAlgorithm.FriendlyName.EndsWith("RSA"))
					{
						MessageBox.Show("RSA only ! " + chosen[0].SignatureAlgorithm.FriendlyName);

						return null;
					}

					return new X509Cryptobject(chosen[0], AskFunc);

				case SecureDataMode.CertFile:
					using (var ofdPfx = new OpenFileDialog())
					{
						if (ofdPfx.ShowDialog() != DialogResult.OK)
							return null;

						try
						{
							// Load errors, for example from an unreadable file, are shown in full
							// and turned into a null result.
							var cert = new X509Certificate2(ofdPfx.FileName);

							return new X509Cryptobject(cert, AskFunc);
						}
						catch (Exception e)
						{
							MessageBox.Show(e.ToString());

							return null;
						}
					}
			}

			return null;
		}

		/// <summary>
		/// Always uses a password, whatever key source is selected. Text formats are tried in
		/// order: Unicode, then RTF, then the default text format. The clipboard is replaced by the
		/// encrypted string.
		/// </summary>
		private void EncryptClipboard(object sender, EventArgs e)
		{
			string txt = null;

			if (Clipboard.ContainsText(TextDataFormat.UnicodeText))
			{
				txt = Clipboard.GetText(TextDataFormat.UnicodeText);
			}
			else if (Clipboard.ContainsText(TextDataFormat.Rtf))
			{
				txt = Clipboard.GetText(TextDataFormat.Rtf);
			}
			else if (Clipboard.ContainsText())
			{
				txt = Clipboard.GetText();
			}

			if (txt == null)
			{
				MessageBox.Show(Extension.GetResString("errcbnotext"), Extension.GetResString("err"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			else
			{
				var co = CreateCryptoObject(SecureDataMode.Password, true);

				if (co == null)
				{
					MessageBox.Show(Extension.GetResString("errcbgetico"), Extension.GetResString("err"), MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				else
				{
					Clipboard.SetText(txt.Encrypt(co, false));

					co.Dispose();
					GC.Collect();
					MessageBox.Show(Extension.GetResString("cbcrypted"), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
		}

		/// <summary>
		/// Uses a password whatever the selected key source. Both a null result and a
		/// CryptographicException are reported as a bad password, and the clipboard is left
		/// unchanged.
		/// </summary>
		private void DecryptClipboard(object sender, EventArgs e)
		{
			string txt = null;

			if (Clipboard.ContainsText())
			{
				txt = Clipboard.GetText();
			}

			if (txt == null)
			{
				MessageBox.Show(Extension.GetResString("errcbnotext"), Extension.GetResString("err"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			else
			{
				var co = CreateCryptoObject(SecureDataMode.Password, false);

				if (co == null)
				{
					MessageBox.Show(Extension.GetResString("errcbgetico"), Extension.GetResString("err"), MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				else
				{
					try
					{
						var decrypted = txt.Decrypt(co, false);

						if (decrypted == null)
						{
							MessageBox.Show(Extension.GetResString("pwdbad"), Extension.GetResString("err"), MessageBoxButtons.OK, MessageBoxIcon.Information);

							return;
						}

						Clipboard.SetText(decrypted);
					}
					catch (System.Security.Cryptography.CryptographicException)
					{
						MessageBox.Show(Extension.GetResString("pwdbad"), Extension.GetResString("err"), MessageBoxButtons.OK, MessageBoxIcon.Information);

						return;
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message, Extension.GetResString("err"), MessageBoxButtons.OK, MessageBoxIcon.Error);

						return;
					}

					co.Dispose();
					GC.Collect();
					MessageBox.Show(Extension.GetResString("cbdecrypted"), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
		}

		private void ChangeFile(string Fichier)
		{
			// Runs the label update on the label's thread, because file-change events come from
			// the task.
			this.tFichier.Invoke(new StringHandler(this.ChangeFileInternal), Fichier);
		}

		private void ChangeFileInternal(string Value)
		{
			this.tFichier.Text = Value;
		}

		private void ChangeAction(string Action)
		{
			this.lblOperation.Invoke(new StringHandler(this.ChangeActionInternal), Action);
		}

		private void ChangeActionInternal(string Value)
		{
			this.lblOperation.Text = Value;
		}

		private void ChangeTask(string Tache)
		{
			this.lblTache.Invoke(new StringHandler(this.ChangeTaskInternal), Tache);
		}

		private void ChangeTaskInternal(string Value)
		{
			this.lblTache.Text = Value;
		}

		private void Working()
		{
			this.Invoke(new IntHandler(this.WorkingInternal), 0);
		}

		private void Working(int Annuler)
		{
			this.Invoke(new IntHandler(this.WorkingInternal), Annuler);
		}

		/// <summary>
		/// A zero argument leaves the cancel button enabled; any other value disables it. The
		/// encrypt, decrypt and options controls are disabled in both cases.
		/// </summary>
		private void WorkingInternal(int Annuler)
		{
			this._isWorking = true;
			this.btnCrypt.Enabled = false;
			this.btnDecrypt.Enabled = false;
			this.gb1.Enabled = false;

			if (Annuler == 0)
				this.btnAnnuler.Enabled = true;
			else
				this.btnAnnuler.Enabled = false;
		}

		private void Waiting()
		{
			this.Invoke(new VoidHandler(this.WaitingInternal));
		}

		/// <summary>
		/// Restores the idle state: clears the labels, sets progress to zero, re-enables the
		/// encrypt, decrypt and options controls, and disables cancel.
		/// </summary>
		private void WaitingInternal()
		{
			this._isWorking = false;
			this.lblOperation.Text = Extension.GetResString("actwait");
			this.lblTache.Text = string.Empty;
			this.tFichier.Text = string.Empty;
			this.PB.Value = 0;
			this.btnCrypt.Enabled = true;
			this.btnDecrypt.Enabled = true;
			this.gb1.Enabled = true;
			this.btnAnnuler.Enabled = false;
		}

		private void InitPB(int Value)
		{
			this.Invoke(new IntHandler(this.InitPbInternal), Value);
		}

		/// <summary>
		/// Restarts progress at zero for the new total, so Increment counts from 0 up to Value.
		/// </summary>
		private void InitPbInternal(int Value)
		{
			this.PB.Value = 0;
			this.PB.Maximum = Value;
		}

		private void EncryptDrop(object sender, DragEventArgs e)
		{
			SaveFileDialog sfd = null;

			// Compressed mode writes one combined output, so a single destination is chosen first;
			// cancelling this dialog aborts before any key prompt.
			if (this._outputMode == OutputMode.Compressed)
			{
				sfd = new SaveFileDialog();
				sfd.Filter = "*" + FILE_EXT + "|*" + FILE_EXT;
				sfd.CheckPathExists = true;
				sfd.OverwritePrompt = true;

				if (sfd.ShowDialog() != DialogResult.OK)
					return;
			}
			
			// In other output modes Destination is empty. Targets holds the paths dropped on the
			// button.
			this.EncryptMain(new WorkData()
			{
				Destination = sfd == null ? string.Empty : sfd.FileName,
				Method      = CryptoAction.Encrypt,
				Output      = this._outputMode,
				Mode        = this._dataMode,
				EraseMode   = this._eraseMode,
				Targets     = (string[])e.Data.GetData(DataFormats.FileDrop),
			});
		}

		private void EncryptEnter(object sender, DragEventArgs e)
		{
			// Only file drops get the Copy effect; other data leaves the effect unset, so the drop
			// is refused.
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				e.Effect = DragDropEffects.Copy;
			}
		}

		private void DecryptDrop(object sender, DragEventArgs e)
		{
			// No Destination is set for decryption. Output, key source and erase mode come from
			// the current combo selections.
			this.DecryptMain(new WorkData()
			{
				Method    = CryptoAction.Decrypt,
				Output    = this._outputMode,
				Mode      = this._dataMode,
				EraseMode = this._eraseMode,
				Targets   = (string[])e.Data.GetData(DataFormats.FileDrop),
			});
		}

		private void DecryptEnter(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				e.Effect = DragDropEffects.Copy;
			}
		}

		private void Cancel(object sender, EventArgs e)
		{
			this.btnAnnuler.Enabled = false;
		}

		private void ShowAbout(object sender, EventArgs e)
		{
			var ofrm = new About();

			ofrm.ShowDialog();
			ofrm.Dispose();
			ofrm = null;
		}

		private void MainFormFormClosing(object sender, FormClosingEventArgs e)
		{
			// Cancelling the close keeps the form open while a task is running.
			if (this._isWorking)
				e.Cancel = true;
		}

		private void ChangeEraseMode(object sender, EventArgs e)
		{
			// Combo positions do not follow enum order: index 0 is Rand and index 1 is None, so
			// reordering the resource items changes the mapping.
			switch (this.cbModeDelete.SelectedIndex)
			{
				case 0:
					this._eraseMode = SecureEraseMode.Rand;
					break;

				case 1:
					this._eraseMode = SecureEraseMode.None;
					break;

				case 2:
					this._eraseMode = SecureEraseMode.RandRand;
					break;

				case 3:
					this._eraseMode = SecureEraseMode.RandZeroOneRand;
					break;

				case 4:
					this._eraseMode = SecureEraseMode.Rand7;
					break;
			}
		}

		private void ChangeOutputMode(object sender, EventArgs e)
		{
			switch (this.cbOutputMode.SelectedIndex)
			{
				case 0:
					this._outputMode = OutputMode.Normal;
					break;

				case 1:
					this._outputMode = OutputMode.CryptName;
					break;

				case 2:
					this._outputMode = OutputMode.Compressed;
					break;
			}
		}

		private void ChangeDataMode(object sender, EventArgs e)
		{
			switch (this.cbModeData.SelectedIndex)
			{
				case 0:
					this._dataMode = SecureDataMode.Password;
					break;

				case 1:
					this._dataMode = SecureDataMode.CertStore;
					break;

				case 2:
					this._dataMode = SecureDataMode.CertFile;
					break;
			}
		}

		/// <summary>
		/// Delegate types used with Control.Invoke to run updates on the UI thread.
		/// </summary>
		private delegate void VoidHandler();

		private delegate bool VoidHandlerBool();

		private delegate void IntHandler(int Value);

		private delegate string VoidHandlerString();

		private delegate void StringHandler(string Value);
	}
}
