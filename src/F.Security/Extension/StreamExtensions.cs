using System;
using System.IO;
using System.Security.Cryptography;
using F.Security.IO;

namespace F.Security.Extension {
	/// <summary>
	/// Extensions pour System.IO.Stream.
	/// </summary>
	public static class StreamExtensions {

		/// <summary>
		/// Efface le contenu du stream de manière sécurisée.
		/// </summary>
		/// <param name="fsIn">Stream à écraser.</param>
		public static void Overwrite(this Stream fsIn, SecureEraseMode mode) {
			if (mode == SecureEraseMode.None)
				return;
			switch (mode) {
				case SecureEraseMode.Rand :
					FillWithRandomData(fsIn);
					break;
				case SecureEraseMode.RandRand :
					FillWithRandomData(fsIn);
					FillWithRandomData(fsIn);
					break;
				case SecureEraseMode.RandZeroOneRand :
					FillWithRandomData(fsIn);
					FillWithZero(fsIn);
					FillWithByte(fsIn, 0xFF);
					FillWithRandomData(fsIn);
					break;
				case SecureEraseMode.Rand7 :
					FillWithRandomData(fsIn);
					FillWithRandomData(fsIn);
					FillWithRandomData(fsIn);
					FillWithRandomData(fsIn);
					FillWithRandomData(fsIn);
					FillWithRandomData(fsIn);
					FillWithRandomData(fsIn);
					break;
			}
		}

		/// <summary>
		/// Remplit le stream avec un tableau de byte.
		/// </summary>
		/// <param name="fsIn">Stream à remplir.</param>
		/// <param name="buffer">Tableau à écrire.</param>
		public static void FillWithBuffer(this Stream fsIn, byte[] buffer) {
			if (buffer == null) throw new System.ArgumentNullException("buffer");
			if (buffer.Length == 0) throw new System.ArgumentOutOfRangeException("buffer");
			fsIn.Position = 0;
			long i = 0;
			for (long p = 0, l = fsIn.Length; p < l; p++) {
				fsIn.WriteByte((byte)buffer.GetValue(i));
				if (++i >= long.MaxValue) i = 0;
				if (i >= buffer.LongLength) i = 0;
			}
			fsIn.Flush();
			fsIn.Position = 0;
		}

		/// <summary>
		/// Remplit le stream avec un byte.
		/// </summary>
		/// <param name="fsIn">Stream à remplir.</param>
		/// <param name="data">Byte à écrire.</param>
		public static void FillWithByte(this Stream fsIn, byte data) {
			fsIn.Position = 0;
			for (long i = 0, l = fsIn.Length; i < l; i++) fsIn.WriteByte(data);
			fsIn.Flush();
			fsIn.Position = 0;
		}

		/// <summary>
		/// Remplit le stream avec des zéros.
		/// </summary>
		/// <param name="fsIn">Stream à remplir.</param>
		public static void FillWithZero(this Stream fsIn) {
			fsIn.Position = 0;
			for (long i = 0, l = fsIn.Length; i < l; i++) fsIn.WriteByte(0x00);
			fsIn.Flush();
			fsIn.Position = 0;
		}

		/// <summary>
		/// Remplit le stream avec des valeurs aléatoires.
		/// </summary>
		/// <param name="fsIn">Stream à remplir.</param>
		public static void FillWithRandomData(this Stream fsIn) {
			fsIn.Position = 0;
			long i = 0;
			long l = fsIn.Length;
			using (RNGCryptoServiceProvider rngProvider = new RNGCryptoServiceProvider()) {
				byte[] buffer = new byte[512];
				rngProvider.GetBytes(buffer);
				for (long p = 0; p < l; p++) {
					fsIn.WriteByte((byte)buffer.GetValue(i));
					if (++i >= long.MaxValue) i = 0;
					if (i >= buffer.LongLength) {
						i = 0;
						rngProvider.GetBytes(buffer);
					}
				}
			}
			fsIn.Flush();
			fsIn.Position = 0;
		}

		/// <summary>
		/// Chiffre ou déchiffere les données du stream.
		/// </summary>
		/// <param name="fsIn">Buffer pour les donénes à transformer.</param>
		/// <param name="transformer">Transformation.</param>
		/// <param name="fsOut">Stream de sortie (ouvert en écriture)</param>
		public static void Transform(this Stream fsIn, ICryptoTransform transformer, Stream fsOut) {
			if (transformer == null) throw new ArgumentNullException("transformer");
			if (fsOut == null) throw new ArgumentNullException("fsOut");
			if (!fsIn.CanRead) throw new NotSupportedException("fsincantread".GetResString());
			if (!fsOut.CanWrite) throw new NotSupportedException("fsoutcantwrite".GetResString());
			using (MemoryStream ms = new MemoryStream()) {
				using (CryptoStream cs = new CryptoStream(ms, transformer, CryptoStreamMode.Write)) {
					const int bufSize = 4096;
					byte[] buffer = new byte[bufSize];
					int origsize;
					do {
						origsize = fsIn.Read(buffer, 0, bufSize);
						cs.Write(buffer, 0, origsize);
					} while (origsize != 0);

					cs.FlushFinalBlock();
					ms.Position = 0;
					ms.CopyTo(fsOut);
				}
			}
		}

		/// <summary>
		/// Chiffre ou déchiffere les données d'un stream.
		/// </summary>
		/// <param name="fsIn">Buffer pour les donénes à transformer.</param>
		/// <param name="transformer">Transformation.</param>
		/// <returns>Données transformées.</returns>
		public static byte[] Transform(this Stream fsIn, ICryptoTransform transformer) {
			if (transformer == null) throw new ArgumentNullException("transformer");
			if (!fsIn.CanRead) throw new NotSupportedException("fsincantread".GetResString());
			byte[] data = null;
			using (MemoryStream ms = new MemoryStream()) {
				using (CryptoStream cs = new CryptoStream(ms, transformer, CryptoStreamMode.Write)) {
					const int bufSize = 4096;
					byte[] buffer = new byte[bufSize];
					int origsize;
					do {
						origsize = fsIn.Read(buffer, 0, bufSize);
						cs.Write(buffer, 0, origsize);
					} while (origsize != 0);

					cs.FlushFinalBlock();
					ms.Position = 0;
					data = ms.ToArray();
				}
			}
			return data;
		}

	} // stream ext
}
