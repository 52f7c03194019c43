using F.Security.Extension;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace F.Security.Cryptography
{
    /// <summary>
    /// Cet objet encapsule un certificat X509-V3 à deux clés lui permettant d'utiliser l'asymétrie (clé publique/clé privée).
    /// </summary>
    /// <remarks>
    /// Le certificat est privilégié avec CAPI (au contraire de Cryptography Next Generation). L'échange de clé est <see cref="KeyExchangeAlgorithm.RsaKeyX"/> (la clé privée est requise pour effectuer l'opération de déchiffrement - String Signature Algorithm : sha256RSA).<br />
    /// L'objet X509Cryptobject est supposé fonctionner avec un certificat auto-signé ou un certificat distribué par une autorité d'émission.
    /// <para>Valeur de retour : Objet du lien avec le certificat X509V3 et du chiffrement/déchiffrement des données via asymétrie (clé publique/clé privée).</para>
    /// </remarks>
    /// <seealso cref="X509Certificate2"/>
    public class X509Cryptobject : Cryptobject
    {
        /// <summary>
        /// The certificate is kept to fetch the private key later. _encoder is built once from the
        /// public key; _decoder is built lazily on the first decryption.
        /// </summary>
        private readonly X509Certificate2 _cert;
        private RSACryptoServiceProvider _decoder;
        private RSACryptoServiceProvider _encoder;

        /// <summary>
        /// Construit un objet à partir d'un certfificat. La clé privée est exigée pour déchiffrer le contenu crypté à l'aide de la clé publique
        /// </summary> 
        /// <param name="certificate">Le certificat X509-V3 à utiliser.</param> 
        /// <exception cref="System.NullReferenceException">Le certificat est null</exception>
        /// <exception cref="System.ArgumentException">Seuls les certificats avec des clés RSA sont acceptés (sha256RSA)</exception>
        public X509Cryptobject(X509Certificate2 certificate)
        {
            if (certificate == null) throw new ArgumentNullException("certificate");
            // Only the name of the certificate's signature algorithm is checked, for example
            // "sha256RSA". The cast below still throws InvalidCastException if the public key is
            // not a CAPI RSA provider.
            if (!certificate.SignatureAlgorithm.FriendlyName.EndsWith("RSA"))
                throw new ArgumentException("RSA only !");

            try
            {
                // Reading PrivateKey can throw when the key is not accessible. Any failure is
                // treated as having no private key, so the object can only encrypt.
                CanDecrypt = certificate.PrivateKey != null;
            }
            catch
            {
                CanDecrypt = false;
            }

            _cert = certificate;
            _encoder = (RSACryptoServiceProvider)_cert.PublicKey.Key; //Performance on subsequent encryption operations
        }

        /// <summary>
        /// Construit un objet à partir d'un certfificat. La clé privée est exigée pour déchiffrer le contenu crypté à l'aide de la clé publique
        /// </summary> 
        /// <param name="certificate">Le certificat X509-V3 à utiliser.</param> 
        /// <param name="askFunction">Méthode d'interrogation (si la passphrase n'est pas passée sous forme de chaîne en paramètre).</param>
        /// <exception cref="System.NullReferenceException">Le certificat est null</exception>
        /// <exception cref="System.ArgumentException">Seuls les certificats avec des clés RSA sont acceptés (sha256RSA)</exception>
        public X509Cryptobject(X509Certificate2 certificate, Func<string, bool> askFunction)
            : this(certificate)
        {
            Ask = askFunction;
        }

        /// <summary>
        /// Chiffre un objet <see cref="Stream"/> (fichier, presse papiers, message e-mail...).
        /// </summary>
        /// <param name="fsIn">Stream entrant en clair</param>
        /// <param name="fsOut">Stream sortant chiffré</param>
        /// <exception cref="System.ObjectDisposedException">
        /// Move, Write/End Read or Write/End Write asynchroneous operations have been called 
        /// on a closed Stream.</exception>
        public override void Encrypt(Stream fsIn, Stream fsOut)
        {
            // Hybrid scheme. Each call draws a fresh random AES key and IV; RijndaelManaged
            // defaults to a 256-bit key and 128-bit block. Both are wrapped with the RSA public
            // key using PKCS#1 v1.5 padding (false). With a 2048-bit RSA key each wrapped value is
            // 256 bytes, so the header is 8 + 256 + 256 = 520 bytes.
            using (RijndaelManaged managed = new RijndaelManaged() { Mode = CipherMode.CBC })
            {
                managed.GenerateIV();
                managed.GenerateKey();

                using (ICryptoTransform cryptoTransform = managed.CreateEncryptor())
                {
                    byte[] key = _encoder.Encrypt(managed.Key, false);
                    byte[] iv = _encoder.Encrypt(managed.IV, false);

                    // Layout: key length (Int32), IV length (Int32), wrapped key, wrapped IV, then
                    // ciphertext. BitConverter writes in machine byte order, so the writer and
                    // reader must share endianness. Decrypt reads the fields in exactly this
                    // order.
                    fsOut.Write(BitConverter.GetBytes(key.Length), 0, 4);
                    fsOut.Write(BitConverter.GetBytes(iv.Length), 0, 4);
                    fsOut.Write(key, 0, key.Length);
                    fsOut.Write(iv, 0, iv.Length);

                    fsIn.Transform(cryptoTransform, fsOut);
                }
            }
        }

        /// <summary>
        /// Chiffre un tableau d'octets
        /// </summary>
        /// <param name="data">Tableau d'entrée à chiffrer</param> 
        /// <returns>Tableau de sortie chiffré</returns>
        public override byte[] Encrypt(byte[] data)
        {
            byte[] final;
            using (RijndaelManaged managed = new RijndaelManaged() { Mode = CipherMode.CBC })
            {
                managed.GenerateIV();
                managed.GenerateKey();

                using (ICryptoTransform cryptoTransform = managed.CreateEncryptor())
                {
                    byte[] key = _encoder.Encrypt(managed.Key, false);
                    byte[] iv = _encoder.Encrypt(managed.IV, false);
                    byte[] encryptedBytes = data.Transform(cryptoTransform);

                    // Same layout as the stream overload, so output from either Encrypt can be
                    // read by either Decrypt.
                    final = new byte[8 + key.Length + iv.Length + encryptedBytes.Length];
                    Buffer.BlockCopy(BitConverter.GetBytes(key.Length), 0, final, 0, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(iv.Length), 0, final, 4, 4);
                    Buffer.BlockCopy(key, 0, final, 8, key.Length);
                    Buffer.BlockCopy(iv, 0, final, 8 + key.Length, iv.Length);
                    Buffer.BlockCopy(encryptedBytes, 0, final, 8 + key.Length + iv.Length, encryptedBytes.Length);
                    encryptedBytes = null;
                }
            }
            return final;
        }

        /// <summary>
        /// Chiffre un objet <see cref="Stream"/> (fichier, presse papiers, message e-mail...) et le convertit via <see cref="Buffer"/>.
        /// </summary>
        /// <param name="fsIn">Le flux entrant à chiffrer.</param>
        /// <returns>Tableau d'octets correspondant à l'objet chiffré.</returns>
        /// <exception cref="System.ObjectDisposedException">
        /// Mouvement, lecture/fin d'écriture asynchrone ou lecture/fin d'écriture asynchrone ont été appelés sur un objet <see cref="Stream"/> fermé.</exception>
        public override byte[] Encrypt(Stream fsIn)
        {
            byte[] final;
            using (RijndaelManaged managed = new RijndaelManaged() { Mode = CipherMode.CBC })
            {
                managed.GenerateIV();
                managed.GenerateKey();

                using (ICryptoTransform cryptoTransform = managed.CreateEncryptor())
                {
                    byte[] key = _encoder.Encrypt(managed.Key, false);
                    byte[] iv = _encoder.Encrypt(managed.IV, false);
                    byte[] encryptedBytes = fsIn.Transform(cryptoTransform);

                    final = new byte[8 + key.Length + iv.Length + encryptedBytes.Length];
                    Buffer.BlockCopy(BitConverter.GetBytes(key.Length), 0, final, 0, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(iv.Length), 0, final, 4, 4);
                    Buffer.BlockCopy(key, 0, final, 8, key.Length);
                    Buffer.BlockCopy(iv, 0, final, 8 + key.Length, iv.Length);
                    Buffer.BlockCopy(encryptedBytes, 0, final, 8 + key.Length + iv.Length, encryptedBytes.Length);
                    encryptedBytes = null;
                }
            }
            return final;
        }

        /// <summary>
        /// Déchiffre un objet Stream
        /// </summary>
        /// <param name="fsIn">Stream entrant</param>
        /// <param name="fsOut">Stream sortant</param>
        /// <exception cref="System.NotSupportedException">Clé publique du certificat, pas de clé privée</exception>
        public override void Decrypt(Stream fsIn, Stream fsOut)
        {
            if (!CanDecrypt)
            {
                // fsOut is closed even when decryption is refused, just as on success. Callers
                // must not expect fsOut to stay open after this method.
                if (fsOut != null) fsOut.Close();
                throw new NotSupportedException();
            }
            // The private key is fetched only on the first decryption and then reused.
            if (_decoder == null) _decoder = (RSACryptoServiceProvider)_cert.PrivateKey;

            byte[] keyLength = new byte[4];
            byte[] ivLength = new byte[4];

            fsIn.Read(keyLength, 0, 4);
            fsIn.Read(ivLength, 0, 4);

            int keyL = BitConverter.ToInt32(keyLength, 0);
            int ivL = BitConverter.ToInt32(ivLength, 0);

            byte[] key = new byte[keyL];
            byte[] iv = new byte[ivL];

            fsIn.Read(key, 0, keyL);
            fsIn.Read(iv, 0, ivL);

            // The ciphertext size comes from the total stream length, so fsIn must be seekable and
            // start at the header. For example, a 10 000-byte stream with 256-byte wrapped key and
            // IV leaves 10000 - 8 - 256 - 256 = 9480 bytes.
            byte[] encryptedBytes = new byte[fsIn.Length - 8 - keyL - ivL];
            fsIn.Read(encryptedBytes, 0, encryptedBytes.Length);
            // Rewinds fsIn so the caller can read it again.
            fsIn.Position = 0;

            using (var managed = new RijndaelManaged() { Mode = CipherMode.CBC })
            {
                // Unwrapping uses PKCS#1 v1.5 padding, matching Encrypt. Changing the padding on
                // one side only breaks every existing payload.
                using (ICryptoTransform cryptoTransform = managed.CreateDecryptor(_decoder.Decrypt(key, false), _decoder.Decrypt(iv, false)))
                {
                    encryptedBytes.Transform(fsOut, cryptoTransform);
                    // Closing fsOut is part of this method's contract. A MemoryStream still allows
                    // ToArray after Close.
                    fsOut.Close();
                }
            }
            key = null;
            iv = null;
            encryptedBytes = null;
            // References to the buffers are dropped first, then a full collection is forced. This
            // costs one full GC per call.
            GC.Collect();
        }

        /// <summary>
        /// Déchiffre un tableau d'octets
        /// </summary>
        /// <param name="data">Tableau d'entrée</param> 
        /// <returns>Tableau de sortie</returns>
        /// <exception cref="System.NotSupportedException">Clé publique du certificat, pas de clé privée</exception>
        public override byte[] Decrypt(byte[] data)
        {
            if (!CanDecrypt) throw new NotSupportedException();
            if (_decoder == null)
                _decoder = (RSACryptoServiceProvider)_cert.PrivateKey; //Si nous flushons le decoder, il faut se rappeler de le recréer en utilisant null
            byte[] final;
            byte[] keyDecrypted = null;
            byte[] ivDecrypted = null;

            byte[] keyLength = new byte[4];
            byte[] ivLength = new byte[4];

            // data must hold at least the 8-byte header plus both wrapped values. Shorter input
            // makes BlockCopy throw ArgumentException, and a negative length in the header fails
            // when the array is allocated.
            Buffer.BlockCopy(data, 0, keyLength, 0, 4);
            Buffer.BlockCopy(data, 4, ivLength, 0, 4);

            int keyL = BitConverter.ToInt32(keyLength, 0);
            int ivL = BitConverter.ToInt32(ivLength, 0);

            byte[] key = new byte[keyL];
            byte[] iv = new byte[ivL];

            Buffer.BlockCopy(data, 8, key, 0, keyL);
            Buffer.BlockCopy(data, 8 + keyL, iv, 0, ivL);

            byte[] encryptedBytes = new byte[data.Length - 8 - keyL - ivL];

            Buffer.BlockCopy(data, 8 + keyL + ivL, encryptedBytes, 0, encryptedBytes.Length);

            using (var managed = new RijndaelManaged() { Mode = CipherMode.CBC })
            {
                try
                {
                    // If the IV unwrap fails after the key unwrap succeeded, keyDecrypted is
                    // already set and gets zeroed in the handler.
                    keyDecrypted = _decoder.Decrypt(key, false);
                    ivDecrypted = _decoder.Decrypt(iv, false);
                }
                catch (CryptographicException e)
                {
                    if (keyDecrypted != null) keyDecrypted.FillWithZero();
                    if (ivDecrypted != null) ivDecrypted.FillWithZero();
                    // Any unwrap failure is reported with the errinvalidprivkey resource message,
                    // keeping the original exception as the inner exception.
                    throw new CryptographicException(Extensions.GetResString("errinvalidprivkey"), e);
                }
                using (ICryptoTransform cryptoTransform = managed.CreateDecryptor(keyDecrypted, ivDecrypted))
                {
                    final = encryptedBytes.Transform(cryptoTransform);
                }
            }
            key = null;
            iv = null;
            // Only the unwrapped AES key and IV are zeroed; the wrapped copies are only
            // dereferenced.
            if (keyDecrypted != null) keyDecrypted.FillWithZero();
            if (ivDecrypted != null) ivDecrypted.FillWithZero();
            encryptedBytes = null;
            GC.Collect();
            return final;
        }

        #region "Disposing"
        /// <summary>
        /// Libère les ressources utilisées par <see cref="X509Cryptobject"/> et indique s'il faut libérer uniquement
        /// les ressources non managées. 
        /// </summary>
        /// <param name="disposing">Indique s'il faut libérer uniquement
        /// les ressources non managées. Si false, libère tous ressources.</param>
        protected override void Dispose(bool disposing)
        {
            // RSA providers are released only on explicit disposal. _decoder is disposed only if a
            // decryption created it.
            if (!disposing) return;
            if (_decoder != null) _decoder.Dispose();
            if (_encoder != null) _encoder.Dispose();
        }
        #endregion
    }
}
