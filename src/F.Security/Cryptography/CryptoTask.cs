/*
 * Runs one encryption or decryption job over a list of files and folders on its own STA thread,
 * and reports progress and messages through events. Start launches StartInternal, which counts the
 * work units and then dispatches by WorkData.Method and Output: to a single archive
 * (EncryptTree/DecryptTree), to per-folder parallel processing (FolderEncrypt/FolderDecrypt), or
 * to single files (FileEncrypt/FileDecrypt). Folder runs record their outputs in TaskState.Done
 * and their sources in ToDelete. On cancel or error they erase the outputs; on success they erase
 * the sources. With CryptName output, folder names are also swapped for placeholders, and the
 * mapping is kept in an encrypted table file at the folder root, which decryption reverses. When
 * the thread ends, ResetEvent is set and Finished is raised, whether or not the run failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using F.Security.Extension;
using F.Security.IO;

namespace F.Security.Cryptography
{

	public class CryptoTask
	{
		/// <summary>
		/// Flags and file lists shared by one run; Canceled can be set from outside through Cancel,
		/// while the other members are only set by the task itself.
		/// </summary>
		public class TaskState
		{
			private bool _canceled;
			/// <summary>
			/// Outputs produced so far in the current folder run; on cancel or error these are the
			/// files that get erased.
			/// </summary>
			private List<string> _done;
			/// <summary>
			/// Sources to erase once a folder run succeeds; parallel loop bodies only add to it
			/// under _locker.
			/// </summary>
			private List<string> _toDelete;
			private bool _errorOccured;

			public TaskState()
			{
				Done = new List<string>();
				ToDelete = new List<string>();
			}

			public bool Canceled { get { return _canceled; } set { _canceled = value; } }
			public List<string> Done { get { return _done; } internal set { _done = value; } }
			public List<string> ToDelete { get { return _toDelete; } internal set { _toDelete = value; } }
			public bool ErrorOccured { get { return _errorOccured; } internal set { _errorOccured = value; } }
		}

		/// <summary>
		/// Appended to every encrypted output and used as the filter when choosing files to
		/// decrypt.
		/// </summary>
		public const string FILE_EXT = ".cmcrypted";
		/// <summary>
		/// The folder-name table is stored at the folder root as this name followed by FILE_EXT.
		/// </summary>
		public const string TABLE_FILE = "table.data";

		Thread _th;
		Cryptobject _co = null;
		Action _increment = null;
		Action _decrement = null;
		Action<int> _init = null;
		// Contextually update infos
		Action<string> _taskChange = null;
		Action<string> _fileChange = null;
		Action<string> _alert = null;
		Action<string> _log = null;
		Action _finished = null;

		/// <summary>
		/// The answer to the "output already exists" prompt; it stays null until first asked, then
		/// is reused for the rest of the run.
		/// </summary>
		bool? _overwrite = null;
		/// <summary>
		/// Guards _overwrite and the TaskState lists inside Parallel.ForEach bodies.
		/// </summary>
		object _locker = new object();

		/// <summary>
		/// Receives a resource message and returns true to proceed; it is called from worker
		/// threads, including parallel ones.
		/// </summary>
		private Func<string, bool> _askFunc;

		TaskState _taskState;

		public TaskState CurrentTaskState { get { return _taskState; } private set { _taskState = value; } }
		WorkData _data;

		public WorkData CurrentWorkData { get { return _data; } private set { _data = value; } }

		/// <summary>
		/// Created unsignaled and set in StartInternal's finally block, so a waiter wakes on
		/// success, failure or cancel alike.
		/// </summary>
		ManualResetEventSlim _resetEvent;

		public CryptoTask(Cryptobject co, WorkData wd, Func<string, bool> askFunction)
		{
			_co = co;
			_askFunc = askFunction;
			this.CurrentWorkData = wd;
			this.CurrentTaskState = new TaskState();
			this.ResetEvent = new ManualResetEventSlim(false);
			// The thread is created here but only started by Start; the STA apartment is set
			// before it can run.
			_th = new Thread(StartInternal);
			_th.SetApartmentState(ApartmentState.STA);
		}

		public ManualResetEventSlim ResetEvent { get { return _resetEvent; } set { _resetEvent = value; } }

		public event Action Increment { add { _increment += value; } remove { _increment -= value; } }
		public event Action Decrement { add { _decrement += value; } remove { _decrement -= value; } }
		public event Action<int> Init { add { _init += value; } remove { _init -= value; } }
		public event Action<string> TaskChange { add { _taskChange += value; } remove { _taskChange -= value; } }
		public event Action<string> FileChange { add { _fileChange += value; } remove { _fileChange -= value; } }
		public event Action<string> Alert { add { _alert += value; } remove { _alert -= value; } }
		public event Action<string> Log { add { _log += value; } remove { _log -= value; } }
		public event Action Finished { add { _finished += value; } remove { _finished -= value; } }

		/// <summary>
		/// Only raises the flag; loops check it between files, so the file in progress is finished
		/// or rolled back rather than interrupted.
		/// </summary>
		public void Cancel()
		{
			this.CurrentTaskState.Canceled = true;
		}

		/// <summary>
		/// This wrapper and the ones below raise their event only when a handler is attached, so a
		/// task with no subscribers runs silently.
		/// </summary>
		protected void LogInternal(string action)
		{
			if (this._log != null)
				_log(action);
		}

		protected void ChangerAction(string action)
		{
			if (this._taskChange != null)
				_taskChange(action);
		}
		protected void ChangerFichier(string action)
		{
			if (this._fileChange != null)
				_fileChange(action);
		}

		protected void Inc()
		{
			if (this._increment != null)
				_increment();
		}
		protected void Dec()
		{
			if (this._decrement != null)
				_decrement();
		}

		protected void Notify(string message)
		{
			if (_alert != null)
				_alert(message);
		}

		protected void InitCounter(int cnt)
		{
			if (_init != null)
				_init(cnt);
		}

		// Trouve un nom de fichier libre
		static string GetFreeRandomFileName(string path, string extention, int length)
		{
			// Length must be in 0..30. The loop draws new random candidates until no file named
			// candidate + extension exists in path; with length 12 the result is a 12-character
			// name plus ".cmcrypted" in the same folder.
			if (length < 0 || length > 30)
				throw new ArgumentOutOfRangeException("length", length, "Value must be between 0 and 30");

			if (extention == null)
				throw new ArgumentNullException("extention");
			if (path == null)
				throw new ArgumentNullException("path");

			string str;
			using (RNGCryptoServiceProvider prov = new RNGCryptoServiceProvider())
			{
				do
				{
					str = prov.GetString(length);
				}
				while (File.Exists(Path.Combine(path, str + extention)));
			}

			return Path.Combine(path, str + extention);
		}

		// Vérifie qu'un chemin reste dans le dossier de base
		private static bool IsInsideDirectory(string baseDir, string fullPath)
		{
			// The trailing separator is appended so that "C:\data" does not accept
			// "C:\database\x"; the comparison ignores case and works on fully resolved paths, so
			// ".." segments are resolved first.
			string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(fullPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Counts progress units to match the later Inc calls. An existing file counts 1 when
		/// encrypting. When decrypting, it counts the entry count from EncryptedTree.Validate, but
		/// at least 1 (Validate returning 5 gives 5, returning -1 gives 1). A folder counts every
		/// file beneath it, recursively.
		/// </summary>
		public int Count()
		{
			int retCount = 0;
			foreach (string str in CurrentWorkData.Targets)
			{
				if (File.Exists(str))
				{
					if (CurrentWorkData.Method == CryptoAction.Encrypt)
						retCount++;
					else if (CurrentWorkData.Method == CryptoAction.Decrypt)
						retCount+=Math.Max(1,EncryptedTree.Validate(str));
				}
				else if (Directory.Exists(str))
				{
					retCount += Directory.GetFiles(str, "*", SearchOption.AllDirectories).Length;
				}
			}
			return retCount;
		}


		public void Start()
		{
			// Only an unstarted thread may be started, so a second Start throws
			// ThreadStateException.
			if (_th != null && _th.ThreadState != System.Threading.ThreadState.Unstarted)
				throw new ThreadStateException("Cannot start again this task.");
			_th.Start();
		}

		private void StartInternal()
		{
			try
			{
				// The total is sent through Init before any work so the receiver knows the
				// maximum; with zero units nothing runs, but ResetEvent and Finished still fire.
				int cntNb = Count();
				InitCounter(cntNb);
				if (cntNb > 0)
				{
					if (CurrentWorkData.Method == CryptoAction.Encrypt)
					{
						// Compressed output packs all targets into one archive at Destination.
						if (CurrentWorkData.Output == OutputMode.Compressed)
						{
							ChangerAction("actcrypt".GetResString());
							try
							{
								// EncryptTree handles its own exceptions by setting Canceled,
								// deleting the destination and returning false, so its failures
								// reach the Canceled check below rather than this catch.
								EncryptTree(CurrentWorkData.Targets, CurrentWorkData.Destination);
							}
							catch (Exception ex)
							{
								Notify(ex.Message);
							
								LogInternal(ex.Message);
								LogInternal(ex.StackTrace);

								// Erases a partial archive so a failed run leaves no destination
								// file.
								if (File.Exists(CurrentWorkData.Destination))
									SecureFile.Delete(CurrentWorkData.Destination, CurrentWorkData.EraseMode);
								return;
							}
							// annulé, on supprime tout.
							if (CurrentTaskState.Canceled)
							{
								// The sources are still intact at this point, so dropping the
								// archive loses nothing.
								if (File.Exists(CurrentWorkData.Destination))
									SecureFile.Delete(CurrentWorkData.Destination, CurrentWorkData.EraseMode);
								return;
							}
							Inc();
							// Sources are erased only after the archive was fully written without
							// cancel or error.
							foreach (string val in CurrentWorkData.Targets)
							{
								if (Directory.Exists(val))
									SecureDirectory.Delete(val, CurrentWorkData.EraseMode);
								else if (File.Exists(val))
									SecureFile.Delete(val, CurrentWorkData.EraseMode);
							}
						}
						else
						{
							// Each target is handled independently, and the loop stops after the
							// target during which Cancel was requested.
							foreach (string val in CurrentWorkData.Targets)
							{
								if (Directory.Exists(val))
									FolderEncrypt(val);
								else if (File.Exists(val))
									FileEncrypt(val);


								if (CurrentTaskState.Canceled)
								{
									break;
								}
							}
						}
					}
					else if (CurrentWorkData.Method == CryptoAction.Decrypt)
					{
						foreach (string val in CurrentWorkData.Targets)
						{
							if (Directory.Exists(val))
								FolderDecrypt(val);
							else if (File.Exists(val))
							{
								// A non-negative Validate result treats the file as an archive and
								// extracts it beside itself; otherwise only names ending in
								// FILE_EXT are decrypted one by one, and any other file is
								// skipped.
								if (EncryptedTree.Validate(val) >= 0)
								{
									DecryptTree(val,Path.GetDirectoryName(val));
								}
								else if (val.EndsWith(FILE_EXT))
								{
									FileDecrypt(val, DecryptFileName(val));
								}
							}

							if (CurrentTaskState.Canceled)
							{
								break;
							}
						}

					}
				}
			}
			catch (Exception ex)
			{
				Notify(ex.Message);

				LogInternal(ex.Message);
				LogInternal(ex.StackTrace);

				// Exceptions escaping the branches above are recorded here; finally still signals
				// completion.
				CurrentTaskState.ErrorOccured = true;
			}
			finally
			{
				ResetEvent.Set();

				if (_finished != null)
					_finished();
			}
		}

		#region ALL
		// Chiffrement des noms des fichiers dans un dossier
		public void EncryptTreeDataFile(string path)
		{
			// The table is opened with CreateNew, so an existing table makes the open fail and the
			// method returns after notifying, without renaming anything.
			if(path == null)
				throw new ArgumentNullException("path");
			if (!Directory.Exists(path))
				throw new DirectoryNotFoundException("path");

			string dataFile = Path.Combine(path, TABLE_FILE + FILE_EXT);

			MemoryStream ms = null;
			FileStream fs = null;

			try
			{
				ms = new MemoryStream();
				fs = File.Open(dataFile, FileMode.CreateNew, FileAccess.ReadWrite);
			}
			catch (Exception ex)
			{
				Notify("errtblcreate".GetResString());

				LogInternal(ex.Message);
				LogInternal(ex.StackTrace);

				if (fs != null)
					fs.Dispose();
				return;
			}

			// liste des dossiers
			string[] dirs = Directory.GetDirectories(path, "*", SearchOption.AllDirectories);

			// The recorded paths are original paths, so each directory must be renamed before any
			// of its ancestors; popping reverses the listing order for that purpose.
			Stack<string> dirStk = new Stack<string>();
			Stack<string> prefixStk = new Stack<string>();
			Stack<string> bckStk = new Stack<string>();
			foreach (string p in dirs)
				dirStk.Push(p);

			string oldPath, tmpPath, bckMemory;

			StreamWriter sw;

			try
			{
				while (dirStk.Count > 0)
				{
					oldPath = dirStk.Pop();
					// Each directory becomes "." plus the number of directories still waiting,
					// which is unique within the run. For root\a holding a\b: a\b is popped first
					// and becomes "a\.1", then a becomes ".0".
					tmpPath = Path.Combine(Directory.GetParent(oldPath).FullName, "." + dirStk.Count);
					Directory.Move(oldPath, tmpPath);
					// Each entry is "original:placeholder" relative to the root; cutting
					// path.Length + 1 characters expects path without a trailing separator.
					prefixStk.Push(oldPath.Substring(path.Length + 1) + ':' + tmpPath.Substring(path.Length + 1));
					// A second copy is kept because prefixStk is emptied while the table is
					// written, and the write-failure branch still needs every rename to undo.
					bckStk.Push(prefixStk.Peek());
				}
			}
			catch(Exception ex)
			{
				Notify("errdirren".GetResString());

				LogInternal(ex.Message);
				LogInternal(ex.StackTrace);

				// Renames done so far are undone newest first, the reverse of the order they were
				// made.
				while (prefixStk.Count > 0)
				{
					bckMemory = prefixStk.Pop();

					Directory.Move(Path.Combine(path, bckMemory.Split(':')[1]), Path.Combine(path, bckMemory.Split(':')[0]));
				}
				
				// Fermure des fichiers ouverts
				if(fs!=null)
					fs.Close();
				
				// Suppression des fichiers créés
				if (File.Exists(dataFile))
					SecureFile.Delete(dataFile, CurrentWorkData == null ? SecureEraseMode.RandZeroOneRand : CurrentWorkData.EraseMode);

				return;
			}
			try
			{
				sw = new StreamWriter(ms);
				// Popping writes the table in reverse rename order, parents first; in the example
				// the lines are "a:.0" then "a\b:a\.1", so decryption restores "a" before moving
				// "a\.1" back to "a\b".
				while (prefixStk.Count > 0)
					sw.WriteLine(prefixStk.Pop());

				sw.Flush();
				// Rewinds the table so encryption reads it from the start rather than from the end
				// of the last write.
				ms.Position = 0;
				
				// Chiffrement
				_co.Encrypt(ms, fs);
					
				if(fs!=null)
					fs.Close();

				if(ms!=null)
					ms.Close();
				
				sw = null;
				
			}
			catch
			{
				Notify("errtblwrite".GetResString());
				while (bckStk.Count > 0)
				{
					bckMemory = bckStk.Pop();

					Directory.Move(Path.Combine(path, bckMemory.Split(':')[1]), Path.Combine(path, bckMemory.Split(':')[0]));
				}
				fs.Close();
				SecureFile.Delete(dataFile, CurrentWorkData == null ? SecureEraseMode.RandZeroOneRand : CurrentWorkData.EraseMode);
			}
		}

		// Fonction permettant de déchiffrer les noms des dossiers
		public void DecryptTreeDataFile(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			if (!Directory.Exists(path))
				throw new DirectoryNotFoundException("path");

			string dataFile = Path.Combine(path, TABLE_FILE + FILE_EXT);

			// The whole encrypted table is read into memory and decrypted in one call.
			FileStream fsfile = File.Open(dataFile, FileMode.Open, FileAccess.Read);
			byte[] buff = new byte[fsfile.Length];

			fsfile.Read(buff, 0, buff.Length);
			fsfile.Close();

			StreamReader sr = null;

			try
			{
				sr = new StreamReader(new MemoryStream(_co.Decrypt(buff)));

				string line;
				string[] parts;
				while ((line = sr.ReadLine()) != null)
				{
					// Each line is split on ':' into original (parts[0]) and placeholder
					// (parts[1]), and the placeholder directory is moved back to its original
					// name.
					parts = line.Split(':');
					string source = Path.Combine(path, parts[1]);
					string target = Path.Combine(path, parts[0]);
					// Both sides of an entry must resolve inside the root; otherwise an
					// IOException stops the restore, leaving the remaining placeholders in place.
					if (!IsInsideDirectory(path, source) || !IsInsideDirectory(path, target))
						throw new IOException("Invalid directory entry: " + line);
					Directory.Move(source, target);
				}
			}
			catch (Exception ex)
			{
				Notify("errtblfin".GetResString());
				
				LogInternal(ex.Message);
				LogInternal(ex.StackTrace);
				// Returning here skips the deletion below, so the table is kept after a failed
				// restore.
				return;
			}
			finally
			{
				try
				{
					// sr is still null when decryption threw before the reader existed; the empty
					// catch absorbs the resulting exception.
					sr.Close();
					sr.Dispose();
					sr = null;
				}
				catch
				{

				}
			}

			try
			{
				// The table is erased only after every entry was restored without error.
				SecureFile.Delete(dataFile, CurrentWorkData == null ? SecureEraseMode.RandZeroOneRand : CurrentWorkData.EraseMode);
			}
			catch (Exception ex)
			{
				Notify("errtbldel".GetResString());

				LogInternal(ex.Message);
				LogInternal(ex.StackTrace);
			}
		}

		// methode de chiffrement d'un dossier, séparé du décryptage, pour plus de lisibilité
		private bool FolderEncrypt(string dirBase)
		{
			// These flags make the system-file and read-only prompts appear once per folder rather
			// than once per file.
			bool ok = false;
			bool roFolder = false;

			ChangerAction("actprep".GetResString());

			ChangerFichier(string.Empty);

			bool cryptFileName = CurrentWorkData.Output == OutputMode.CryptName;

			string dataFile = Path.Combine(dirBase, TABLE_FILE + FILE_EXT);

			// Done is reset per folder, so a rollback here only removes outputs of this folder.
			CurrentTaskState.Done.Clear();

			// Pre-pass: every file is opened for read/write to prove it is accessible before
			// anything is encrypted. Any failure aborts the folder before encryption starts,
			// although read-only flags already cleared stay cleared.
			foreach (string val in Directory.GetFiles(dirBase, "*", SearchOption.AllDirectories))
			{
				FileStream fstmp = null;
				try
				{
					fstmp = File.Open(val, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
					fstmp.Dispose();

					FileAttributes fa = File.GetAttributes(val);
					if ((fa & FileAttributes.System) == FileAttributes.System)
					{
						if (!ok)
						{
							if (!_askFunc.Invoke("warnfsys".GetResString()))
							{
								Cancel();
								return false;
							}
						}
						ok = true;
					}
					if ((fa & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
					{
						if (!roFolder)
						{
							if (!_askFunc.Invoke("warnfro".GetResString()))
							{
								Cancel();
								return false;
							}
						}
						roFolder = true;

						File.SetAttributes(val, fa&(~FileAttributes.ReadOnly));
					}

				}
				catch (Exception ex)
				{
					Notify(ex.Message);

					LogInternal(ex.Message);
					LogInternal(ex.StackTrace);

					CurrentTaskState.ErrorOccured = true;
					return false;
				}
				finally
				{
					if (fstmp != null)
					{
						try { fstmp.Dispose(); }
						catch {}
					}
				}
			}
			ChangerAction("actcrypt".GetResString());

			// Files are encrypted in parallel; each iteration chooses an output name, clears any
			// existing output, encrypts, and copies the source attributes.
			Parallel.ForEach(Directory.GetFiles(dirBase, "*", SearchOption.AllDirectories), (fichier, state, cnt) =>
			{
				ChangerFichier(fichier);
				if (state.IsStopped || state.ShouldExitCurrentIteration)
				{
					return;
				}
				// Skips the folder-name table in case one already exists in this folder.
				if (string.Equals(fichier, dataFile, StringComparison.CurrentCultureIgnoreCase))
				{
					return;
				}

				string outPath = string.Empty;
				try
				{

					// CryptName picks a free random 12-character name in the same directory;
					// otherwise the extension is appended, so "a.txt" becomes "a.txt.cmcrypted".
					if (cryptFileName)
						outPath = GetFreeRandomFileName(Path.GetDirectoryName(fichier), FILE_EXT, 12); // Nom de fichier bidon la chaine originale est trop longue
					else
						outPath = fichier + FILE_EXT;

				}
				catch (Exception ex)
				{
					CurrentTaskState.ErrorOccured = true;
					state.Break();
					Notify("errcrypt".GetResString());
					
					LogInternal(ex.Message);
					LogInternal(ex.StackTrace);
					return;
				}

				try
				{
					// conserver les attributs que l'on ne peut mettre qu'a la fin.
					if (File.Exists(outPath))
					{
						// Only the first thread to find an existing output asks; the others reuse
						// the shared answer, and a refusal cancels the whole run.
						lock (_locker) { if (_overwrite == null)_overwrite = _askFunc.Invoke("warnfex".GetResString() + outPath); }
						if (!_overwrite.Value)
						{
							Cancel();
							return;
						}

						File.SetAttributes(outPath, FileAttributes.Normal);
						SecureFile.Delete(outPath, CurrentWorkData.EraseMode);
					}

					lock (_locker)
					{
						// The output is recorded before encryption starts, so a partial output is
						// still erased on rollback.
						CurrentTaskState.Done.Add(outPath);
						CurrentTaskState.ToDelete.Add(fichier);
					}

					SecureFile.Encrypt(fichier, outPath, _co);
					File.SetAttributes(outPath, File.GetAttributes(fichier));



					if (state.IsStopped || state.ShouldExitCurrentIteration)
					{
						return;
					}
					Inc();
					System.Threading.Thread.Sleep(0);
					if (CurrentTaskState.Canceled)
					{

						state.Break();
					}
				}
				catch (Exception ex)
				{
					LogInternal(ex.Message);
					LogInternal(ex.StackTrace);

					CurrentTaskState.ErrorOccured = true;
					state.Break();
				}


			});
			// Rollback erases every recorded output and calls Dec once per entry, leaving the
			// sources untouched.
			if (CurrentTaskState.Canceled || CurrentTaskState.ErrorOccured)
			{
				ChangerAction("actcancel".GetResString());

				Parallel.ForEach(CurrentTaskState.Done, (fichier, state, cnt) =>
				{
					ChangerFichier(fichier);

					if (File.Exists(fichier))
						SecureFile.Delete(fichier, CurrentWorkData.EraseMode);

					Dec();
				});
				return false;
			}

			ChangerAction("actnet".GetResString());
			ChangerFichier(string.Empty);

			// Sources are erased only when the whole folder finished without cancel or error.
			Parallel.ForEach(CurrentTaskState.ToDelete, (fichier, state, cnt) =>
			{
				if (File.Exists(fichier))
					SecureFile.Delete(fichier, CurrentWorkData.EraseMode);
			});
			// With CryptName, directory names are hidden last, after file contents have been
			// encrypted and the sources erased.
			ChangerAction("actfin".GetResString());

			// Chiffrer le nom des fichiers
			if (cryptFileName)
				EncryptTreeDataFile(dirBase);

			return true;
		}

		private bool FolderDecrypt(string dirBase)
		{
			bool ro = false;
			ChangerAction("actprep".GetResString());
			CurrentTaskState.Done.Clear();

			// The same accessibility pre-pass as encryption, limited to encrypted files; only
			// read-only needs a prompt here.
			foreach (string val in Directory.GetFiles(dirBase, "*" + FILE_EXT, SearchOption.AllDirectories))
			{
				try
				{
					FileStream fs = File.Open(val, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
					fs.Dispose();

					FileAttributes fa = File.GetAttributes(val);

					if ((fa & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
					{
						if (!ro)
						{
							if (!_askFunc.Invoke("warnfro".GetResString()))
							{
								Cancel();
								return false;
							}
						}
						ro = true;

						File.SetAttributes(val, fa & (~FileAttributes.ReadOnly));
					}
				}
				catch (Exception ex)
				{
					Notify(ex.Message);
					LogInternal(ex.Message);
					LogInternal(ex.StackTrace);

					CurrentTaskState.ErrorOccured = true;
					return false;
				}
			}

			string dataFile = Path.Combine(dirBase, TABLE_FILE + FILE_EXT);
			string[] cryptedFiles = Directory.GetFiles(dirBase, "*" + FILE_EXT, SearchOption.AllDirectories);
			// A folder with no encrypted files counts as success.
			if (cryptedFiles.Length == 0)
				return true;
			try
			{
				// The password is checked once on the first encrypted file. A PwdException is only
				// notified, without setting ErrorOccured.
				_co.CheckPassword(cryptedFiles[0]);
			}
			catch (PwdException ex)
			{
				Notify(ex.Message);
				return false;
			}
			catch (Exception ex)
			{
				Notify(ex.Message);
				LogInternal(ex.Message);
				LogInternal(ex.StackTrace);

				CurrentTaskState.ErrorOccured = true;
				return false;
			}
			ChangerAction("actdecrypt".GetResString());
			Parallel.ForEach(cryptedFiles, (fichier, state, cnt) =>
			{
				// The table is restored by DecryptTreeDataFile after the files, so it is not
				// decrypted as an ordinary file here.
				if (string.Equals(fichier, dataFile, StringComparison.CurrentCultureIgnoreCase))
					return;

				if (state.IsStopped || state.ShouldExitCurrentIteration)
				{
					return;
				}
				ChangerFichier(fichier);
				string outPath = string.Empty;
				if (!fichier.EndsWith(FILE_EXT))
					return;
				try
				{
					// The source is queued for erasure before decrypting; it is only erased if the
					// whole folder succeeds.
					lock (_locker)
						CurrentTaskState.ToDelete.Add(fichier);
					// An empty output argument lets SecureFile.Decrypt choose the output path,
					// which it returns.
					outPath = SecureFile.Decrypt(fichier, string.Empty, _co);
					lock (_locker)
						CurrentTaskState.Done.Add(outPath);

					File.SetAttributes(outPath, File.GetAttributes(fichier));

				}
				catch (Exception ex)
				{
					// If Decrypt threw, outPath is still empty, and the rollback's existence check
					// skips that entry.
					lock (_locker)
						CurrentTaskState.Done.Add(outPath);
					CurrentTaskState.ErrorOccured = true;
					state.Break();

					LogInternal(ex.Message);
					LogInternal(fichier + " => " + outPath);
					LogInternal(ex.StackTrace);
					return;
				}
				try
				{
					if (state.IsStopped || state.ShouldExitCurrentIteration)
					{
						return;
					}
					Inc();
					System.Threading.Thread.Sleep(0);
				}
				catch (Exception ex)
				{
					CurrentTaskState.ErrorOccured = true;
					state.Break();

					LogInternal(ex.Message);
					LogInternal(fichier + " => " + outPath);
					LogInternal(ex.StackTrace);
					
				}
				if (CurrentTaskState.Canceled)
				{
					state.Break();
				}
			});
			// Same rollback as encryption: decrypted outputs are erased and the encrypted sources
			// kept.
			if (CurrentTaskState.Canceled || CurrentTaskState.ErrorOccured)
			{
				ChangerAction("actcancel".GetResString());

				Parallel.ForEach(CurrentTaskState.Done, (fichier, state, cnt) =>
				{
					ChangerFichier(fichier);

					if (File.Exists(fichier))
						SecureFile.Delete(fichier, CurrentWorkData.EraseMode);

					Dec();
				});
				return false;
			}

			ChangerAction("actnet".GetResString());
			ChangerFichier(string.Empty);

			Parallel.ForEach(CurrentTaskState.ToDelete, (fichier, state, cnt) =>
			{
				if (File.Exists(fichier))
					SecureFile.Delete(fichier, CurrentWorkData.EraseMode);
			});

			ChangerAction("actfin".GetResString());
			ChangerFichier(string.Empty);

			// Folder names are restored only after the files were decrypted and the encrypted
			// copies erased.
			if (File.Exists(dataFile))
			{
				DecryptTreeDataFile(dirBase);
			}

			return true;
		}
		#endregion

		#region FILE
		// methode de chiffrement d'un fichier, séparé du décryptage, pour plus de lisibilité
		private string FileEncrypt(string fileBase)
		{
			// Declining the system or read-only prompt skips this file without cancelling;
			// declining an overwrite cancels the run. Returns the output path, or an empty string
			// when nothing was produced.
			bool cryptFileName = CurrentWorkData.Output == OutputMode.CryptName;
			FileAttributes fa = File.GetAttributes(fileBase);

			if ((fa & FileAttributes.System) == FileAttributes.System)
			{
				if (!_askFunc.Invoke("warnfsys".GetResString()))
					return string.Empty;
			}
			if ((fa & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
			{
				if (!_askFunc.Invoke("warnfro".GetResString()))
					return string.Empty;

				fa = fa & (~FileAttributes.ReadOnly);

				File.SetAttributes(fileBase, fa);
			}

			ChangerAction("actcrypt".GetResString());
			ChangerFichier(fileBase);
			Thread.Sleep(0);

			string outPath = string.Empty;
			try
			{

				if (cryptFileName)
					outPath = GetFreeRandomFileName(Path.GetDirectoryName(fileBase), FILE_EXT, 12); // Nom de fichier bidon la chaine originale est trop longue
				else
					outPath = fileBase + FILE_EXT;

			}
			catch (Exception ex)
			{
				Notify("errcrypt".GetResString());
				
				LogInternal(ex.Message);
				LogInternal(ex.StackTrace);
				CurrentTaskState.ErrorOccured = true;
				return string.Empty;
			}

			// This path asks on every collision and does not reuse the shared _overwrite answer.
			if (File.Exists(outPath))
			{
				if (!_askFunc.Invoke("warnfex".GetResString() + outPath))
				{
					Cancel();
					return string.Empty;
				}
				SecureFile.Delete(outPath, CurrentWorkData.EraseMode);
			}

			try
			{
				SecureFile.Encrypt(fileBase, outPath, _co);
				// The output receives the source attributes with read-only removed.
				File.SetAttributes(outPath, fa);

				// The source is erased only after the output was fully written and its attributes
				// set.
				SecureFile.Delete(fileBase, CurrentWorkData.EraseMode);
			}
			catch (Exception ex)
			{
				Notify(ex.Message);
				
				LogInternal(ex.Message);
				LogInternal(ex.StackTrace);

				if (File.Exists(outPath))
					SecureFile.Delete(outPath, CurrentWorkData.EraseMode);

				CurrentTaskState.ErrorOccured = true;
				return string.Empty;
			}

			Inc();
			return outPath;
		}

		private string DecryptFileName(string fileBase)
		{
			try
			{
				// Strips the last FILE_EXT and tries to decrypt the remaining name; if that
				// throws, the stripped name is used as is, so "a.txt.cmcrypted" falls back to
				// "a.txt".
				return Path.Combine(Path.GetDirectoryName(fileBase), Path.GetFileName(fileBase.Remove(fileBase.LastIndexOf(FILE_EXT))).Decrypt(_co, true));
			}
			catch
			{
				return fileBase.Remove(fileBase.LastIndexOf(FILE_EXT));
			}
		}

		private bool FileDecrypt(string fileBase, string fileOut)
		{
			if (!fileBase.EndsWith(FILE_EXT))
				return false;

			FileAttributes fa = File.GetAttributes(fileBase);

			if ((fa & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
			{
				
				if (!_askFunc.Invoke("warnfro".GetResString()))
				{
					Cancel();
					return false;
				}
				fa = fa & (~FileAttributes.ReadOnly);

				File.SetAttributes(fileBase, fa);
			}

			ChangerAction("actdecrypt".GetResString());
			ChangerFichier(fileBase);
			Thread.Sleep(0);
			if (File.Exists(fileOut))
			{
				// Uses the run-wide overwrite answer, asking only the first time an output already
				// exists.
				if (!_overwrite.HasValue)
				{
					// PB synchro.
					_overwrite = _askFunc.Invoke("warnfex".GetResString() + fileOut);
				}

				if (!_overwrite.Value)
				{
					Cancel();
					return false;
				}

				SecureFile.Delete(fileOut, CurrentWorkData.EraseMode);

			}

			try
			{

				SecureFile.Decrypt(fileBase, fileOut, _co);
				File.SetAttributes(fileOut, fa);

				SecureFile.Delete(fileBase, CurrentWorkData.EraseMode);
			}
			catch (CryptographicException ex)
			{
				Notify(ex.Message);
				
				if (File.Exists(fileOut))
					SecureFile.Delete(fileOut, CurrentWorkData.EraseMode);

				CurrentTaskState.ErrorOccured = true;
				return false;
			}
			catch (Exception ex)
			{
				Notify(ex.Message);
				
				LogInternal(ex.Message);
				LogInternal(ex.StackTrace);

				if (File.Exists(fileOut))
					SecureFile.Delete(fileOut, CurrentWorkData.EraseMode);

				CurrentTaskState.ErrorOccured = true;
				return false;
			}

			Inc();
			return true;
		}
		#endregion

		#region ZIP
		public bool EncryptTree(IEnumerable<string> targets, string fileDest)
		{
			if (fileDest == null)
				throw new ArgumentNullException("fileDest");
			if (targets == null)
				throw new ArgumentNullException("targets");

			FileStream tmp = null;
			try
			{
				using (EncryptedTree et = new EncryptedTree(fileDest, _co, EncryptedTreeMode.Write))
				{
					foreach (string dir in targets)
					{
						if (Directory.Exists(dir))
						{
							foreach (string fi in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
							{
								// Progress advances before each file is added, so the count
								// matches the per-file units from Count.
								Inc();
								tmp = SecureFile.Open(fi);
								// The stored path is the file's directory minus the target's
								// parent, so the archive keeps the top folder name: target
								// C:\x\docs with file C:\x\docs\sub\a.txt is stored under
								// "docs\sub".
								et.Add(Path.GetFileName(fi), (Path.GetDirectoryName(fi).Substring(Path.GetDirectoryName(dir).Length)).TrimStart(Path.DirectorySeparatorChar), tmp);
								tmp.Close();
							}
						}
						else if (File.Exists(dir))
						{
							Inc();
							tmp = SecureFile.Open(dir);
							// A single-file target is stored with an empty path, which places it
							// at the extraction root.
							et.Add(Path.GetFileName(dir), string.Empty, tmp);
							tmp.Close();
						}

					}

				}
			}
			catch (Exception ex)
			{
				// Sets Canceled and returns false instead of rethrowing, so StartInternal learns
				// of the failure through the flag and stops the run.
				CurrentTaskState.Canceled = true;

				if (tmp != null)
				{
					try { tmp.Close(); }
					catch { }
				}
				
				// The using block has already disposed the archive when this runs, so the partial
				// destination can be deleted.
				if (File.Exists(fileDest))
					File.Delete(fileDest);
				
				Extensions.PreserveStackTrace(ex);
				
				Notify(ex.Message);
				LogInternal(ex.Message);
				LogInternal(ex.StackTrace);
				return false;
			}
			return true;
		}

		public bool DecryptTree(string baseFile, string pathDest)
		{
			if(pathDest==null)
				throw new ArgumentNullException("pathDest");
			if(baseFile == null)
				throw new ArgumentNullException("baseFile");
			if (!Directory.Exists(pathDest))
				throw new DirectoryNotFoundException(pathDest);
			if (!File.Exists(baseFile))
				throw new FileNotFoundException(baseFile);

			FileStream outFile = null;
			CurrentTaskState.Done.Clear();
			try
			{
				using (EncryptedTree et = new EncryptedTree(baseFile, _co, EncryptedTreeMode.Read))
				{

					string dir;
				    foreach (EncryptedFile ef in et.Files())
					{
						// Entry path and name are stored encoded and are decoded through _co; an
						// empty path puts the file directly in pathDest.
						dir = Path.Combine(pathDest, (ef.EncryptedPath.Length==0 ? string.Empty : _co.FromBase64String(ef.EncryptedPath)), _co.FromBase64String(ef.EncryptedName));

						// Every decoded entry must resolve inside pathDest, or the whole
						// extraction is rolled back.
						if (!IsInsideDirectory(pathDest, dir))
							throw new IOException("Invalid archive entry: " + dir);

						if (!Directory.Exists(Path.GetDirectoryName(dir)))
							Directory.CreateDirectory(Path.GetDirectoryName(dir));

						outFile = File.Create(dir);

						// Recorded before the data is written, so a half-written file is also
						// erased by the rollback.
						CurrentTaskState.Done.Add(dir);
						Inc();
						ChangerFichier(dir);

						ef.DecryptData(outFile, _co);
						outFile.Close();
					}
				}
			}
			catch (Exception ex)
			{
				CurrentTaskState.Canceled = true;

				if (outFile != null)
				{
					try { outFile.Close(); }
					catch { }
				}

				// The rollback calls Dec once per extracted file and erases each with RandRand,
				// whatever EraseMode the work data sets.
				foreach (string done in CurrentTaskState.Done)
				{
					Dec();
					if (File.Exists(done))
					{
						try { SecureFile.Delete(done, SecureEraseMode.RandRand); }
						catch { }
					}
				}

				Extensions.PreserveStackTrace(ex);
				
				Notify(ex.Message);
				LogInternal(ex.Message);
				LogInternal(ex.StackTrace);

				return false;
			}
			return true;
		}
		#endregion
	}
}
