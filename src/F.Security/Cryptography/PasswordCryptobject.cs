using F.Security.Extension;
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;

namespace F.Security.Cryptography
{
    /// <summary>
    /// Cet objet encapsule une clé décidée par l'utilisateur. 
    /// <para>Valeur de retour : Cet objet permet de chiffrer ou déchiffrer avec l'algorithme AES selon un password et un vecteur d'initialisation. Les données peuvent être chiffrées ou déchiffrées directement dans un flux (<see cref="Encrypt(Stream, Stream)"/> et <see cref="Decrypt(Stream, Stream)"/>), ou dans der tableaux d'octets (<see cref="Encrypt(byte[])"/> et <see cref="Decrypt(byte[])"/>).</para>
    /// </summary>
    public class PasswordCryptobject : Cryptobject
    {
        /// <summary>
        /// Key and IV keep the caller's arrays by reference, not copies. Dispose therefore zeroes
        /// the caller's arrays, and any change the caller makes to them affects this object.
        /// </summary>
        readonly byte[] _key;
        readonly byte[] _iv;

        /// <summary>
        /// Construit un objet <see cref="PasswordCryptobject"/> à partir d'une clé et d'un vecteur d'initialisation.
        /// </summary> 
        /// <param name="key">Clé de 256 bits.</param>
        /// <param name="iv">Vecteur d'initialisation.</param>
        public PasswordCryptobject(byte[] key, byte[] iv)
        {
            // iv is checked before key, so when both are null the exception names iv.
            if (iv == null) throw new ArgumentNullException("iv");
            if (key == null) throw new ArgumentNullException("key");

            _key = key;
            _iv = iv;
            // A key/IV pair always allows both directions. The certificate variant instead depends
            // on having a private key.
            CanDecrypt = true;
        }

        /// <summary>
        /// Construit un objet <see cref="PasswordCryptobject"/> à partir d'une clé et d'un vecteur d'initialisation.
        /// </summary> 
        /// <param name="key">Clé de 256 bits.</param>
        /// <param name="iv">Vecteur d'initialisation.</param>
        /// <param name="askFunction">Méthode d'interrogation (si la passphrase n'est pas passée sous forme de chaîne en paramètre).</param>
        public PasswordCryptobject(byte[] key, byte[] iv, Func<string, bool> askFunction)
            : this(key, iv)
        {
            Ask = askFunction;
        }
        /// <summary>
        /// Construit un objet <see cref="PasswordCryptobject"/> à partir d'un mot de passe.
        /// </summary> 
        /// <param name="password">Mot de passe utilisé uniquement pour la création du vecteur d'initialisation et de la clé</param> 
        public PasswordCryptobject(string password)
        {
            if (password == null) throw new ArgumentNullException("password");
            // CreateKeyIV fills both readonly fields through out parameters, which is only
            // possible inside a constructor. A false return aborts construction with a
            // message-less CryptographicException.
            if (!password.CreateKeyIV(out _key, out _iv)) throw new CryptographicException();
            CanDecrypt = true;
        }

        /// <summary>
        /// Construit un objet <see cref="PasswordCryptobject"/> à partir d'un mot de passe.
        /// </summary> 
        /// <param name="password">Mot de passe utilisé uniquement pour la création du vecteur d'initialisation et de la clé</param> 
        /// <param name="askFunction">Méthode d'interrogation (si la passphrase n'est pas passée sous forme de chaîne en paramètre).</param>
        public PasswordCryptobject(string password, Func<string, bool> askFunction)
            : this(password)
        {
            Ask = askFunction;
        }

        /// <summary>
        /// Construit un objet <see cref="PasswordCryptobject"/> à partir d'un <see cref="SecureString"/> contenant un mot de passe.
        /// </summary> 
        /// <param name="securePassword"><see cref="SecureString"/> contenant un mot de passe utilisé uniquement pour la création du vecteur d'initialisation et de la clé</param>
        public PasswordCryptobject(SecureString securePassword)
        {
            if (securePassword == null) throw new ArgumentNullException("securePassword");
            // Same derivation as the string constructor, so the same password gives the same key
            // and IV whichever overload receives it.
            if (!securePassword.CreateKeyIV(out _key, out _iv)) throw new CryptographicException();
            CanDecrypt = true;
        }

        /// <summary>
        /// Construit un objet <see cref="PasswordCryptobject"/> à partir d'un <see cref="SecureString"/> contenant un mot de passe.
        /// </summary> 
        /// <param name="securePassword"><see cref="SecureString"/> contenant un mot de passe utilisé uniquement pour la création du vecteur d'initialisation et de la clé</param>
        /// <param name="askFunction">Méthode d'interrogation (si la passphrase n'est pas passée sous forme de chaîne en paramètre).</param>
        public PasswordCryptobject(SecureString securePassword, Func<string, bool> askFunction)
            : this(securePassword)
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
            // Every call reuses the same key and IV. The transform is created and disposed per
            // call, so calls share no transform state.
            using (ICryptoTransform cryptoTransform = CreateEncryptor(_key, _iv))
            {
                fsIn.Transform(cryptoTransform, fsOut);
            }
        }

        /// <summary>
        /// Chiffre un tableau d'octets
        /// </summary>
        /// <param name="data">Tableau d'entrée à chiffrer</param> 
        /// <returns>Tableau de sortie chiffré</returns>
        public override byte[] Encrypt(byte[] data)
        {
            using (ICryptoTransform cryptoTransform = CreateEncryptor(_key, _iv))
            {
                return data.Transform(cryptoTransform);
            }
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
            using (ICryptoTransform cryptoTransform = CreateEncryptor(_key, _iv))
            {
                return fsIn.Transform(cryptoTransform);
            }
        }

        /// <summary>
        /// Déchiffre un objet Stream
        /// </summary>
        /// <param name="fsIn">Stream entrant</param>
        /// <param name="fsOut">Stream sortant</param>
        public override void Decrypt(Stream fsIn, Stream fsOut)
        {
            using (ICryptoTransform cryptoTransform = CreateDecryptor(_key, _iv))
            {
                // Must be given the same key and IV that Encrypt used; the byte-array and stream
                // overloads are interchangeable for the same data.
                fsIn.Transform(cryptoTransform, fsOut);
            }
        }

        /// <summary>
        /// Déchiffre un tableau d'octets
        /// </summary>
        /// <param name="data">Tableau d'entrée</param> 
        /// <returns>Tableau de sortie</returns>
        public override byte[] Decrypt(byte[] data)
        {
            using (ICryptoTransform cryptoTransform = CreateDecryptor(_key, _iv))
            {
                return data.Transform(cryptoTransform);
            }
        }

        /// <summary>
        /// Efface la clé et le vecteur d'initialisation de la mémoire. Si 
        /// <paramref name="disposing"/> est false, nous n'effaçons pas les octets dans la clé ou dans le vecteur d'init (pour  <see cref="PasswordCryptobject"/>).
        /// </summary>
        /// <param name="disposing">Indique s'il faut libérer uniquement
        /// les ressources non managées. Si false, libère tous ressources.</param>
        protected override void Dispose(bool disposing)
        {
            // Key bytes are zeroed only on explicit disposal; the finalizer path leaves the arrays
            // alone. After Dispose the key material is overwritten, so the object must not be used
            // again.
            if (disposing)
            {
                if (_key != null) _key.FillWithZero();
                if (_iv != null) _iv.FillWithZero();
            }
        }
    }
}
