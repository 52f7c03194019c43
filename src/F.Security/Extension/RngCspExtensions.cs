using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using F.Security.Extension;

namespace F.Security.Extension {
	/// <summary>
	/// Extensions pour RNGCryptoServiceProvider, afin de pouvoir générer des nombre aléatoires et utiliser des caractères.
	/// </summary>
	public static class RngCspExtensions {

		#region private fields
		private const string _chars = "azertyuiopqsdfghjklmwxcvbnAZERTYUIOPQSDFGHJKLMWXCVBN0123456789,;.!=)([]}{#-+_~$";
		#endregion private fields

		/// <summary>
		/// Renvoit un nombre aléatoire entre minInclusive et maxInclusive.
		/// </summary>
		/// <param name="rnd">Instance de RandomNumberGenerator.</param>
		/// <param name="minInclusive">Borne minimum.</param>
		/// <param name="maxInclusive">Borne maximum.</param>
		/// <returns>Nombre aléatoire entre minInclusive et maxInclusive.</returns>
		public static int GetInt(this RNGCryptoServiceProvider rnd, int minInclusive, int maxInclusive) {
			byte[] data = new byte[8];
			rnd.GetBytes(data);
			decimal head = System.BitConverter.ToUInt64(data, 0);
			decimal denominator = UInt64.MaxValue;
			double rndDouble = (double)(head / denominator);

			return Math.Min(Math.Max(minInclusive + (int)Math.Floor((((maxInclusive + 1d) - minInclusive) * rndDouble)), minInclusive), maxInclusive);
		}
		/// <summary>
		/// Renvoit une chaine aléatoire.
		/// </summary>
		/// <param name="rnd">Instance de RandomNumberGenerator.</param>
		/// <param name="length">Taille de la chaine à produire.</param>
		/// <returns>Une chaine aléatoire.</returns>
		public static string GetString(this RNGCryptoServiceProvider rnd, int length) {
			StringBuilder sb = new StringBuilder();
			while ((--length) >= 0)
				sb.Append(_chars[rnd.GetInt(0, _chars.Length - 1)]);

			return sb.ToString();
		}
	}
}
