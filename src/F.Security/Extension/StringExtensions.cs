using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace F.Security.Extension {
	/// <summary>
	/// Extensions pour System.String. Permettent d'utiliser le chiffreur/déchiffreur pour transformer des string en utilisant un mot de passe ou une clé, en SecureString ou en byte[].
	/// </summary>
	public static class StringExtensions {

		/// <summary>
		/// Chiffre un texte avec un mot de passe.
		/// </summary>
		/// <param name="input">Texte à chiffrer.</param>
		/// <param name="password">Mot de passe.</param>
		/// <param name="forFileName">Vrai si la String sera utilisée pour un nom de fichier.</param>
		/// <returns>Texte chiffré.</returns>
		public static string Encrypt(this string input, string password, bool forFileName = false) {
			if (input == null || password == null) return null;
			// The transform is derived from the password on every call and is disposed once the
			// text is done.
			using (ICryptoTransform tr = password.CreateEncryptor()) {
				return input.Encrypt(tr, forFileName);
			}
		}
		/// <summary>
		/// Chiffre un texte avec un mot de passe.
		/// </summary>
		/// <param name="input">Texte à chiffrer.</param>
		/// <param name="password">Mot de passe.</param>
		/// <param name="forFileName">Vrai si la String sera utilisée pour un nom de fichier.</param>
		/// <returns>Texte chiffré.</returns>
		public static string Encrypt(this string input, SecureString password, bool forFileName = false) {
			if (input == null || password == null) return null;
			using (ICryptoTransform tr = password.CreateEncryptor()) {
				return input.Encrypt(tr, forFileName);
			}
		}
		/// <summary>
		/// Chiffre un texte avec un chiffreur spécifique.
		/// </summary>
		/// <param name="input">Texte à chiffrer.</param>
		/// <param name="encryptor">Chiffreur.</param>
		/// <param name="forFileName">Vrai si la String sera utilisée pour un nom de fichier.</param>
		/// <returns>Texte chiffré.</returns>
		public static string Encrypt(this string input, ICryptoTransform encryptor, bool forFileName = false) {
			if (input == null || encryptor == null) return null;
			// The text is encoded as UTF-8 before encryption. Decrypt decodes with UTF-8, so the
			// two must stay in step.
			byte[] content = System.Text.Encoding.UTF8.GetBytes(input).Transform(encryptor);
			if (content == null) return null;
			if (!forFileName)
				return System.Convert.ToBase64String(content);
			// Each character reserved in Windows file names becomes '¤' followed by a digit. '¤'
			// is outside the Base64 alphabet, so Decrypt can undo this without ambiguity. Of these
			// characters, Base64 output can only contain '/', so "ab/c" becomes "ab¤1c". '+' and
			// '=' are left as they are. This table must match the one in Decrypt.
			return new StringBuilder(System.Convert.ToBase64String(content))
				.Replace("/", "¤1")
				.Replace("\\", "¤2")
				.Replace(":", "¤3")
				.Replace("*", "¤4")
				.Replace("?", "¤5")
				.Replace("\"", "¤6")
				.Replace("<", "¤7")
				.Replace(">", "¤8")
				.Replace("|", "¤9")
				.ToString();
		}
		/// <summary>
		/// Chiffre un texte avec un Cryptobject.
		/// </summary>
		/// <param name="input">Texte à chiffrer.</param>
		/// <param name="cb">Cryptobject.</param>
		/// <param name="forFileName">Vrai si la String sera utilisée pour un nom de fichier.</param>
		/// <returns>Texte chiffré.</returns>
		public static string Encrypt(this string input, F.Security.Cryptography.Cryptobject cb, bool forFileName = false) {
			if (input == null || cb == null) return null;
			byte[] content = cb.Encrypt(System.Text.Encoding.UTF8.GetBytes(input));
			if (content == null) return null;
			if (!forFileName)
				return System.Convert.ToBase64String(content);
			// This uses the same escaping table as the ICryptoTransform overload and Decrypt.
			return new StringBuilder(System.Convert.ToBase64String(content))
				.Replace("/", "¤1")
				.Replace("\\", "¤2")
				.Replace(":", "¤3")
				.Replace("*", "¤4")
				.Replace("?", "¤5")
				.Replace("\"", "¤6")
				.Replace("<", "¤7")
				.Replace(">", "¤8")
				.Replace("|", "¤9")
				.ToString();
		}

		/// <summary>
		/// Déchiffre un texte.
		/// </summary>
		/// <param name="input">Texte chiffré.</param>
		/// <param name="password">Mot de passe.</param>
		/// <param name="forFileName">Vrai si la String a été utilisée pour un nom de fichier.</param>
		/// <returns>Texte déchiffré.</returns>
		public static string Decrypt(this string input, string password, bool forFileName = false) {
			if (input == null || password == null) return null;
			using (ICryptoTransform tr = password.CreateDecryptor()) {
				return input.Decrypt(tr, forFileName);
			}
		}
		/// <summary>
		/// Déchiffre un texte.
		/// </summary>
		/// <param name="input">Texte chiffré.</param>
		/// <param name="password">Mot de passe.</param>
		/// <param name="forFileName">Vrai si la String a été utilisée pour un nom de fichier.</param>
		/// <returns>Texte déchiffré.</returns>
		public static string Decrypt(this string input, SecureString password, bool forFileName = false) {
			if (input == null || password == null) return null;
			using (ICryptoTransform tr = password.CreateDecryptor()) {
				return input.Decrypt(tr, forFileName);
			}
		}
		/// <summary>
		/// Déchiffre un texte avec un déchiffreur spécifique.
		/// </summary>
		/// <param name="input">Texte chiffré.</param>
		/// <param name="decryptor">Déchiffreur.</param>
		/// <param name="forFileName">Vrai si la String a été utilisée pour un nom de fichier.</param>
		/// <returns>Texte déchiffré.</returns>
		public static string Decrypt(this string input, ICryptoTransform decryptor, bool forFileName = false) {
			if (input == null || decryptor == null) return null;
			StringBuilder sb = new StringBuilder(input);
			// Markers are restored before Base64 decoding. Malformed Base64 throws FormatException
			// instead of returning null.
			if (forFileName)
				sb.Replace("¤1", "/").Replace("¤2", "\\").Replace("¤3", ":").Replace("¤4", "*").Replace("¤5", "?").Replace("¤6", "\"").Replace("¤7", "<").Replace("¤8", ">").Replace("¤9", "|");
			byte[] content = System.Convert.FromBase64String(sb.ToString()).Transform(decryptor);
			if (content == null) return null;
			return System.Text.Encoding.UTF8.GetString(content);
		}
		/// <summary>
		/// Déchiffre un texte avec un Cryptobject.
		/// </summary>
		/// <param name="input">Texte chiffré.</param>
		/// <param name="cb">Cryptobject.</param>
		/// <param name="forFileName">Vrai si la String a été utilisée pour un nom de fichier.</param>
		/// <returns>Texte déchiffré.</returns>
		public static string Decrypt(this string input, F.Security.Cryptography.Cryptobject cb, bool forFileName = false) {
			if (input == null || cb == null) return null;
			// A Cryptobject that cannot decrypt yields null before the input is decoded.
			if (!cb.CanDecrypt) return null;
			StringBuilder sb = new StringBuilder(input);
			if (forFileName)
				sb.Replace("¤1", "/").Replace("¤2", "\\").Replace("¤3", ":").Replace("¤4", "*").Replace("¤5", "?").Replace("¤6", "\"").Replace("¤7", "<").Replace("¤8", ">").Replace("¤9", "|");
			byte[] content = cb.Decrypt(System.Convert.FromBase64String(sb.ToString()));
			if (content == null) return null;
			return System.Text.Encoding.UTF8.GetString(content);
		}

		/// <summary>
		/// Crée un chiffreur avec le mot de passe.
		/// </summary>
		/// <param name="password">Mot de passe.</param>
		/// <returns>Chiffreur.</returns>
		public static ICryptoTransform CreateEncryptor(this string password) {
			// SHA1 is the default here. CreateDecryptor and CreateKeyIV use the same default, so
			// their results match.
			return CreateEncryptor(password, Cryptography.Hash.SHA1);
		}
		/// <summary>
		/// Crée un chiffreur avec le mot de passe et la fonction de hachage.
		/// </summary>
		/// <param name="password">Mot de passe.</param>
		/// <param name="hash">Fonction de hachage.</param>
		/// <returns>Chiffreur.</returns>
		public static ICryptoTransform CreateEncryptor(this string password, F.Security.Cryptography.Hash hash) {
			// The salt is the password's own ASCII bytes, where non-ASCII characters become '?'.
			// With 2 iterations, one password and hash always give the same key and IV. The first
			// 32 derived bytes are the key and the next 16 the IV. This order must match
			// CreateDecryptor and CreateKeyIV, or decryption fails. The name of the Hash member is
			// passed as the hash algorithm name.
			using (PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, Encoding.ASCII.GetBytes(password), Enum.GetName(typeof(F.Security.Cryptography.Hash), hash), 2)) {
				using (RijndaelManaged rij = new RijndaelManaged()) {
					rij.Mode = CipherMode.CBC;
					return rij.CreateEncryptor(pdb.GetBytes(32), pdb.GetBytes(16));
				}
			}
		}
		/// <summary>
		/// Crée un déchiffreur avec le mot de passe.
		/// </summary>
		/// <param name="password">Mot de passe.</param>
		/// <returns>Déchiffreur.</returns>
		public static ICryptoTransform CreateDecryptor(this string password) {
			return CreateDecryptor(password, Cryptography.Hash.SHA1);
		}
		/// <summary>
		/// Crée un déchiffreur avec le mot de passe et la fonction de hachage.
		/// </summary>
		/// <param name="password">Mot de passe.</param>
		/// <param name="hash">Fonction de hachage.</param>
		/// <returns>Déchiffreur.</returns>
		public static ICryptoTransform CreateDecryptor(this string password, F.Security.Cryptography.Hash hash) {
			// The derivation must be exactly that of CreateEncryptor: same salt, iteration count,
			// hash and order of key and IV bytes.
			using (PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, Encoding.ASCII.GetBytes(password), Enum.GetName(typeof(F.Security.Cryptography.Hash), hash), 2)) {
				using (RijndaelManaged rij = new RijndaelManaged()) {
					rij.Mode = CipherMode.CBC;
					return rij.CreateDecryptor(pdb.GetBytes(32), pdb.GetBytes(16));
				}
			}
		}
		/// <summary>
		/// Tente de récupérer la clé et le VI obtenu d'un PasswordDeriveBytes avec le mot de passe.
		/// </summary>
		/// <param name="password">Mot de passe pour obtenir la clé et le VI.</param>
		/// <param name="key">Clé obtenue en sortie.</param>
		/// <param name="iv">VI obtenu en sortie.</param>
		/// <returns>false si une exception à eu lieu.</returns>
		public static bool CreateKeyIV(this string password, out byte[] key, out byte[] iv) {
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
		public static bool CreateKeyIV(this string password, out byte[] key, out byte[] iv, F.Security.Cryptography.Hash hash) {
			try {
				// The derivation is the same as in CreateEncryptor, so key and iv rebuild its
				// transform for the same password and hash.
				using (PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, Encoding.ASCII.GetBytes(password), Enum.GetName(typeof(F.Security.Cryptography.Hash), hash), 2)) {
					key = pdb.GetBytes(32);
					iv = pdb.GetBytes(16);
					pdb.Reset();
				}
			} catch {
				key = null;
				iv = null;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Change le chiffrement d'une chaine en base64 :
		/// Déchiffre la chaine avec from et renvoit la chaine chiffrée par to.
		/// </summary>
		/// <param name="base64data">Données en base64 à chiffrer.</param>
		/// <param name="from">Déchiffreur.</param>
		/// <param name="to">Chiffreur.</param>
		/// <returns>Chaine en base64 chiffrée.</returns>
		public static string Change(this string base64data, ICryptoTransform from, ICryptoTransform to) {
			// Unlike the other methods here, a null input throws instead of returning null.
			if (base64data == null)
				throw new ArgumentNullException("base64data");
			// The data is decoded from Base64, passed through from and then to, and encoded again.
			// The file name escaping is not applied here.
			return System.Convert.ToBase64String(System.Convert.FromBase64String(base64data).Change(from, to));
		}

	} // string ext
}
