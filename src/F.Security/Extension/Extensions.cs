using System;
using System.Reflection;
using System.Resources;
using System.Text;
namespace F.Security {
	/// <summary>
	/// Extensions pour les classes du Framework.
	/// </summary>
	public static class Extensions {

		/// <summary>
		/// Resources named "F.Security.strings" are looked up in this assembly. A missing key gives
		/// null.
		/// </summary>
		static readonly ResourceManager _rms = new System.Resources.ResourceManager("F.Security.strings", typeof(Extensions).Assembly);
		/// <summary>
		/// Renvoit le texte correspond à la clé dans le fichier de ressource depuis l'assembly actuel. 
		/// </summary>
		/// <param name="name">Clé dans le fichier de ressource</param>
		/// <returns></returns>
		internal static string GetResString(this string name) {
			return _rms.GetString(name);
		}

		/// <summary>
		/// Change les lettres d'un StringBuilder en la lettre suivante (z->a; Z->A; 9->0).
		/// </summary>
		/// <param name="sb">StringBuilder à changer.</param>
		/// <returns></returns>
		public static StringBuilder MoveLettersAndDigits(this StringBuilder sb) {
			// Each letter or digit is replaced in place by the next one, and only 'z', 'Z' and '9'
			// wrap. For example, "Ab9z-" becomes "Bc0a-".
			for (int i = 0; i < sb.Length; i++) {
				char c = sb[i];
				if (!char.IsLetterOrDigit(c))
					continue;
				switch (c) {
					case 'z':
						sb.Replace('z', 'a', i, 1);
						break;
					case 'Z':
						sb.Replace('Z', 'A', i, 1);
						break;
					case '9':
						sb.Replace('9', '0', i, 1);
						break;
					default:
						// Any other letter or digit, non-ASCII ones included, becomes the next
						// UTF-16 code unit, so 'é' becomes 'ê'.
						sb.Replace(c, (char)(c + 1), i, 1);
						break;
				}
			}
			return sb;
		}

		/// <summary>
		/// Préserve la StackTrace de l'exception.
		/// </summary>
		/// <param name="exception">Exception à traiter.</param>
		internal static void PreserveStackTrace(this Exception exception) {
			// get the 'InternalPreserveStackTrace' method
			MethodInfo preserveStackTrace = typeof(Exception).GetMethod("InternalPreserveStackTrace", BindingFlags.Instance | BindingFlags.NonPublic);
			// call the 'InternalPreserveStackTrace' method
			preserveStackTrace.Invoke(exception, null);
		}
	}
}
