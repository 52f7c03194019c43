using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace F.Security.Extension {
	/// <summary>
	/// Extensions pour les SecureString. SecureString étant conseillé pour la gestion des mots de passe, les fonctions peuvent être utilisées pour la comparer à une autre SecureString ou à
	/// créer directement un chiffreur ou déchiffreur. Les fonctions attendent une SecureString pour voir l'utilisation du SecureString non encryptée en mémoire.
	/// </summary>
	public static class SecureStringExtensions {

		/// <summary>
		/// Compare deux SecureString.
		/// </summary>
		/// <remarks>http://stackoverflow.com/a/7268305 </remarks>
		/// <param name="secstring1">Première SecureString.</param>
		/// <param name="secstring2">Deuxième SecureString.</param>
		/// <returns>0 si les deux SecureString sont identiques, -1 si le premier paramètre est plus petit, 1 si le deuxième paramètre est plus petit.</returns>
		public static int Compare(this SecureString secstring1, SecureString secstring2) {
			if (secstring1.Length > secstring2.Length) return 1; //Si la string1 est plus longue renvoit 1  (au premier on peut s"arêter)
			if (secstring1.Length < secstring2.Length) return -1; //Si la string2 est plus longue renvoit -1

			//Si identique
			char[] bstr1 = new char[secstring1.Length];
			char[] bstr2 = new char[secstring2.Length];
			IntPtr bstr_1 = IntPtr.Zero;
			IntPtr bstr_2 = IntPtr.Zero;
			try {
				bstr_1 = Marshal.SecureStringToBSTR(secstring1);
				bstr_2 = Marshal.SecureStringToBSTR(secstring2);

				Marshal.Copy(bstr_1, bstr1, 0, secstring1.Length);
				Marshal.Copy(bstr_2, bstr2, 0, secstring2.Length);

				for (int i = 0; i < secstring1.Length; i++) {
					int compareChar = bstr1[i].CompareTo(bstr2[i]);
					if (compareChar != 0) return compareChar;
				}
			} finally {
				if (bstr_1 != IntPtr.Zero) Marshal.ZeroFreeBSTR(bstr_1);
				if (bstr_2 != IntPtr.Zero) Marshal.ZeroFreeBSTR(bstr_2);
				if (bstr1 != null) bstr1.FillWithZero();
				if (bstr2 != null) bstr2.FillWithZero();
			}
			return 0;
		}

		/// <summary>
		/// Renvoit un string de la SecureString.
		/// </summary>
		/// <param name="data">SecureString à récupérer.</param>
		/// <returns>SecureString en string.</returns>
		public static string ToStringUnsafe(this SecureString data) {
			IntPtr pData = IntPtr.Zero;
			try {
				pData = Marshal.SecureStringToBSTR(data);
				return Marshal.PtrToStringBSTR(pData);
			} finally {
				if (pData != IntPtr.Zero) Marshal.ZeroFreeBSTR(pData);
			}
		}

		/// <summary>
		/// Crée un chiffreur avec le mot de passe.
		/// </summary>
		/// <param name="password">Mot de passe.</param>
		/// <returns>Chiffreur.</returns>
		public static ICryptoTransform CreateEncryptor(this SecureString password) {
			return CreateEncryptor(password, Cryptography.Hash.SHA1);
		}
		/// <summary>
		/// Crée un chiffreur avec le mot de passe et la fonction de hachage.
		/// </summary>
		/// <param name="password">Mot de passe.</param>
		/// <param name="hash">Fonction de hachage.</param>
		/// <returns>Chiffreur.</returns>
		public static ICryptoTransform CreateEncryptor(this SecureString password, F.Security.Cryptography.Hash hash) {
			IntPtr pData = IntPtr.Zero;
			try {
				pData = Marshal.SecureStringToBSTR(password);
				using (PasswordDeriveBytes pdb = new PasswordDeriveBytes(Marshal.PtrToStringBSTR(pData), Encoding.ASCII.GetBytes(Marshal.PtrToStringBSTR(pData)), Enum.GetName(typeof(F.Security.Cryptography.Hash), hash), 2)) {
					using (RijndaelManaged rij = new RijndaelManaged()) {
						rij.Mode = CipherMode.CBC;
						return rij.CreateEncryptor(pdb.GetBytes(32), pdb.GetBytes(16));
					}
				}
			} finally {
				if (IntPtr.Zero != pData) Marshal.ZeroFreeBSTR(pData);
			}
		}
		/// <summary>
		/// Crée un déchiffreur avec le mot de passe.
		/// </summary>
		/// <param name="password">Mot de passe.</param>
		/// <returns>Déchiffreur.</returns>
		public static ICryptoTransform CreateDecryptor(this SecureString password) {
			return CreateDecryptor(password, Cryptography.Hash.SHA1);
		}
		/// <summary>
		/// Crée un déchiffreur avec le mot de passe et la fonction de hachage.
		/// </summary>
		/// <param name="password">Mot de passe.</param>
		/// <param name="hash">Fonction de hachage.</param>
		/// <returns>Déchiffreur.</returns>
		public static ICryptoTransform CreateDecryptor(this SecureString password, F.Security.Cryptography.Hash hash) {
			IntPtr pData = IntPtr.Zero;
			try {
				pData = Marshal.SecureStringToBSTR(password);
				using (PasswordDeriveBytes pdb = new PasswordDeriveBytes(Marshal.PtrToStringBSTR(pData), Encoding.ASCII.GetBytes(Marshal.PtrToStringBSTR(pData)), Enum.GetName(typeof(F.Security.Cryptography.Hash), hash), 2)) {
					using (RijndaelManaged rij = new RijndaelManaged()) {
						rij.Mode = CipherMode.CBC;
						return rij.CreateDecryptor(pdb.GetBytes(32), pdb.GetBytes(16));
					}
				}
			} finally {
				if (IntPtr.Zero != pData) Marshal.ZeroFreeBSTR(pData);
			}
		}

		/// <summary>
		/// Tente de récupérer la clé et le VI obtenu d'un PasswordDeriveBytes avec le mot de passe.
		/// </summary>
		/// <param name="password">Mot de passe pour obtenir la clé et le VI.</param>
		/// <param name="key">Clé obtenue en sortie.</param>
		/// <param name="iv">VI obtenu en sortie.</param>
		/// <returns>false si une exception à eu lieu.</returns>
		public static bool CreateKeyIV(this SecureString password, out byte[] key, out byte[] iv) {
			return CreateKeyIV(password, out key, out iv, Cryptography.Hash.SHA1);
		}
		/// <summary>
		/// Tente de récupérer la clé et le VI obtenu d'un PasswordDeriveBytes avec le mot de passe.
		/// </summary>
		/// <param name="password">Mot de passe pour obtenir la clé et le VI.</param>
		/// <param name="key">Clé obtenue en sortie.</param>
		/// <param name="iv">VI obtenu en sortie.</param>
		/// <param name="hash">Fonction de hachage.</param>
		/// <returns>false si une exception à eu lieu.</returns>
		public static bool CreateKeyIV(this SecureString password, out byte[] key, out byte[] iv, F.Security.Cryptography.Hash hash) {
			IntPtr pData = IntPtr.Zero;
			try {
				pData = Marshal.SecureStringToBSTR(password);
				try {
					using (PasswordDeriveBytes pdb = new PasswordDeriveBytes(Marshal.PtrToStringBSTR(pData), Encoding.ASCII.GetBytes(Marshal.PtrToStringBSTR(pData)), Enum.GetName(typeof(F.Security.Cryptography.Hash), hash), 2)) {
						key = pdb.GetBytes(32);
						iv = pdb.GetBytes(16);
						pdb.Reset();
					}
				} catch {
					key = null;
					iv = null;
					return false;
				}
			} finally {
				if (IntPtr.Zero != pData) Marshal.ZeroFreeBSTR(pData);
			}
			return true;
		}
	} // sec string ext
}
