using System;
using System.IO;
using System.Security.Cryptography;

namespace F.Security.Extension {
	/// <summary>
	/// Extensions fonctionnelles pour les buffers. Les buffers peuvent être des array, des stream, des buffers passés en P/Invoke, etc. Les fonctions permettent
	/// d'effectuer des opérations sur des byte[] et des char[].
	/// </summary>
	public static class BufferExtensions {

		/// <summary>
		/// Remplit le buffer de zéros.
		/// </summary>
		/// <remarks>byte[] uniquement</remarks>
		/// <param name="buffer">Tableau de bytes à remplir.</param>
		public static unsafe bool FillWithZero(this byte[] buffer) {
			if (buffer == null) return false;
			if (buffer.LongLength > UInt32.MaxValue) return false;
			fixed (byte* ptrB = buffer) {
				IntPtr p = (IntPtr)ptrB;
				NativeMethods.RtlZeroMemory(p, (UInt32)buffer.LongLength);
			}
			return true;
		}
		/// <summary>
		/// Remplit le buffer de zéros.
		/// </summary>
		/// <remarks>char[] uniquement</remarks>
		/// <param name="buffer">Tableau de bytes à remplir.</param>
		public static unsafe bool FillWithZero(this char[] buffer) {
			if (buffer == null) return false;
			if (buffer.LongLength > UInt32.MaxValue / sizeof(char)) return false;
			fixed (Char* ptrB = buffer) {
				IntPtr p = (IntPtr)ptrB;
				NativeMethods.RtlZeroMemory(p, (UInt32)(buffer.LongLength * sizeof(char)));
			}
			return true;
		}
		/// <summary>
		/// Remplit le buffer avec data.
		/// </summary>
		/// <remarks>byte[] uniquement</remarks>
		/// <param name="buffer">Tableau de bytes à remplir.</param>
		/// <param name="data">Données à écrire.</param>
		public static unsafe bool FillWithByte(this byte[] buffer, byte data) {
			if (buffer == null) return false;
			if (buffer.LongLength > UInt32.MaxValue) return false;
			fixed (byte* ptrB = buffer) {
				IntPtr p = (IntPtr)ptrB;
				NativeMethods.RtlFillMemory(p, (UInt32)buffer.LongLength, data);
			}
			return true;
		}
		/// <summary>
		/// Remplit le buffer avec des données aléatoires.
		/// </summary>
		/// <remarks>byte[] uniquement</remarks>
		/// <param name="buffer">Tableau de bytes à remplir.</param>
		public static bool FillWithRandomData(this byte[] buffer) {
			if (buffer == null) return false;
			using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) {
				rng.GetBytes(buffer);
			}
			return true;
		}

		/// <summary>
		/// Chiffre ou déchiffre le tableau de bytes avec le ICryptoTransform fournit.
		/// </summary>
		/// <param name="input">Données à transformer.</param>
		/// <param name="transformer">Transformation.</param>
		/// <returns>Données transformées.</returns>
		public static byte[] Transform(this byte[] input, ICryptoTransform transformer) {
			if (input == null || transformer == null) return null;
			byte[] data = null;
			using (System.IO.MemoryStream stream = new System.IO.MemoryStream()) {
				using (CryptoStream crStream = new CryptoStream(stream, transformer, CryptoStreamMode.Write)) {
					crStream.Write(input, 0, input.Length);
					crStream.FlushFinalBlock();
					stream.Position = 0;
					data = stream.ToArray();
				}
			}
			return data;
		}

		/// <summary>
		/// Chiffre ou déchiffre le tableau de bytes avec le ICryptoTransform fournit dans le stream en sortie.
		/// </summary>
		/// <param name="input">Données à transformer.</param>
		/// <param name="fsOut">Stream de sortie.</param>
		/// <param name="transformer">Transformation.</param>
		public static void Transform(this byte[] input, Stream fsOut, ICryptoTransform transformer) {
			if (input == null || transformer == null || fsOut == null) return;
			if (!fsOut.CanWrite) return;
			using (System.IO.MemoryStream stream = new System.IO.MemoryStream()) {
				using (CryptoStream crStream = new CryptoStream(stream, transformer, CryptoStreamMode.Write)) {
					crStream.Write(input, 0, input.Length);
					crStream.FlushFinalBlock();
					stream.Position = 0;
					stream.CopyTo(fsOut);
				}
			}
		}

		/// <summary>
		/// Change le chiffrement d'un tableau de bytes :
		/// Déchiffre data avec from et chiffre data avec to.
		/// </summary>
		/// <param name="data">Tableau de données à changer.</param>
		/// <param name="from">Déchiffreur.</param>
		/// <param name="to">Chiffreur.</param>
		/// <returns>Données changées.</returns>
		public static byte[] Change(this byte[] data, ICryptoTransform from, ICryptoTransform to) {
			if (data == null)
				throw new ArgumentNullException("data");
			if (to == null)
				throw new ArgumentNullException("to");
			if (from == null)
				throw new ArgumentNullException("from");

			CryptoStream csCrypt = null;
			CryptoStream csDecrypt = null;
			MemoryStream msEncrypt = null;
			try {
				msEncrypt = new MemoryStream();
				csDecrypt = new CryptoStream(msEncrypt, to, CryptoStreamMode.Write);
				csCrypt = new CryptoStream(csDecrypt, from, CryptoStreamMode.Write);
				csCrypt.Write(data, 0, data.Length);
				csCrypt.FlushFinalBlock();
				msEncrypt.Position = 0;

				Byte[] bEncrypted2 = new byte[msEncrypt.Length];
				msEncrypt.Read(bEncrypted2, 0, (int)msEncrypt.Length);

				return bEncrypted2;
			} catch {
				return null;
			} finally {
				try { if (csCrypt != null) csCrypt.Close(); } // après un échec, la fermeture retente le dernier bloc
				catch { }
				if (csDecrypt != null) csDecrypt.Close();
				if (msEncrypt != null) msEncrypt.Close();
			}
		}

	} // class
} // namespace
