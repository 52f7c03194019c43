using F.Security.IO;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace F.Security.Cryptography
{
    /// <summary>
    /// Classe abstraite pour les objets cryptographiques possédant les schémas symétriques ou asymétriques.
    /// </summary>
    /// <remarks>
    /// Fait usage de l'algorithme Rijndael (AES) avec le mode <see cref="CipherMode.CBC"/>.
    /// Cet algorithme est performant comparé à <see cref="TripleDES"/>. Les informations permettant d'établire la clé et le vecteur d'init de <see cref="PasswordCryptobject"/> sont déterminées à partir d'un mot de passe.
    /// RijndaelManaged a été choisi car cet algorithme continue de fonctionner dans les environnements avec une GAC totalement protégée fonctionnant en <see cref="System.Security.Permissions.SecurityPermission"/> ou un niveau de confiance réduit (<see cref="System.Security.Permissions.SecurityPermissionFlag.AllFlags"/>).
    /// <see cref="Cryptobject"/> est une classe abstraite car il y a plusieurs objets cryptographiques issus de l'algorithme AES.
    /// <para>Valeur de retour : Objet abstrait</para>
    /// </remarks>
    public abstract class Cryptobject : IDisposable
    {
        /// <summary>
        /// Un délégué renseignant une méthode interrogeant un utilisateur
        /// </summary>
        protected Func<string, bool> Ask;

        /// <summary>
        /// Appelle <see cref="CheckPassword(string, bool)"/> en passant true au paramètre isFile.
        /// </summary>
        /// <param name="input">Chemin vers un fichier à déchiffrer</param>
        public virtual void CheckPassword(string input)
        {
            CheckPassword(input, true);
        }

        /// <summary>
        /// Vérifie un mot de passe (à partir d'une chaîne de caractères ou d'un fichier à déchiffrer).
        /// </summary>
        /// <param name="input">Mot de passe ou chemin vers un fichier à déchiffrer (selon le paramètre isFile)</param> 
        /// <param name="isFile">False : input contient le mot de passe. True : input contient un chemin vers un fichier à déchiffrer.</param>
        /// <exception cref="System.NullReferenceException">Si l'argument est null</exception>
        /// <exception cref="PwdException">Mot de passe incorrect</exception>
        public virtual void CheckPassword(string input, bool isFile)
        {
            if (!CanDecrypt) throw new NotSupportedException();

            Stream fsInMemory = null;
            if (isFile)
                switch (EncryptedTree.Validate(input))
                {
                    case -1:
                        // a single-file; process as usual
                        fsInMemory = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read);
                        break;
                    case 0:
                        return;
                    default:
                        // use the recursive method
                        using (EncryptedTree et = new EncryptedTree(input, this, EncryptedTreeMode.Read))
                        {
                            fsInMemory = new MemoryStream(Convert.FromBase64String(et.GetFile(0).EncryptedName));
                        }
                        break;
                }
            else
            {
                fsInMemory = new MemoryStream(Encoding.UTF8.GetBytes(input));
            }

            MemoryStream msOut = new MemoryStream();
            try
            {
                Decrypt(fsInMemory, msOut);
            }
            catch
            {
                throw new PwdException();
            }
            finally
            {
                if (fsInMemory != null) fsInMemory.Dispose();
                if (msOut != null) msOut.Dispose();
                GC.Collect();
            }
        }

        /// <summary>
        /// Chiffre un fichier non seulement de la classe <see cref="F.Security.IO.SecureFile"/>, mais aussi des opérations de chiffrement et déchiffrement via l'objet cryptographique
        /// représenté par la classe en cours.
        /// </summary>
        /// <param name="pathIn">Chemin complet d'accès du fichier en entrée.</param>
        /// <param name="pathOut">Chemin complet d'accès du fichier chiffré en sortie.</param>
        public void EncryptTreeFile(string pathIn, string pathOut)
        {
            if (pathOut == null) throw new ArgumentNullException("pathOut");
            if (pathIn == null) throw new ArgumentNullException("pathIn");

            using (EncryptedTree et = new EncryptedTree(pathOut, this, EncryptedTreeMode.Write))
            {
                using (FileStream fsIn = SecureFile.Open(pathIn))
                {
                    et.Add(Path.GetFileName(pathIn), string.Empty, fsIn);
                }
                et.FlushFinal();
            }
        }

        public string DecryptTreeFile(string pathIn, string pathOut = null)
        {
            if (pathIn == null) throw new ArgumentNullException("pathIn");
            if (!File.Exists(pathIn)) throw new FileNotFoundException(pathIn);

            string decryptTreePath = null;
            using (EncryptedTree et = new EncryptedTree(pathIn, this, EncryptedTreeMode.Read))
            {
                if (et.Count != 1)
                    throw new InvalidDataException(pathIn);

                EncryptedFile ef = et.GetFile(0);
                decryptTreePath = Path.Combine(Path.GetDirectoryName(pathIn), string.IsNullOrWhiteSpace(pathOut) ? FromBase64String(ef.EncryptedName) : pathOut);
                if (File.Exists(decryptTreePath))
                    throw new IOException(decryptTreePath);

                using (FileStream fs = SecureFile.Open(decryptTreePath))
                {
                    ef.DecryptData(fs, this);
                }
            }
            return decryptTreePath;
        }

        /// <summary>
        /// Cette méthode permet de chiffrer une chaîne de caractères pour l'envoyer dans un fichier de type <see cref="EncryptedTree"/>.
        /// </summary>
        /// <param name="plainText">Le texte à convertir</param>
        /// <returns>La chaîne encodé de l'objet cryptographique à utiliser.</returns>
        public string ToBase64String(string plainText)
        {
            return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(plainText)));
        }

        /// <summary>
        /// Cette méthode permet de déchiffrer une chaîne de caractères issue d'un fichier de type <see cref="EncryptedTree"/>.
        /// </summary>
        /// <param name="base64Text">La chaîne chiffrée</param>
        /// <returns>La chaîne décodée de l'objet cryptographique à utiliser.</returns>
        public string FromBase64String(string base64Text)
        {
            return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(base64Text)));
        }

        /// <summary>
        /// Méthode interne permettant de créer l'objet pour chiffrer
        /// </summary>
        /// <param name="key">La clé</param>
        /// <param name="iv">Le vecteur d'initialisation</param>
        /// <returns>Un objet ICryptoTransform correspondant à l'encryption</returns>
        public static ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            if (iv == null) throw new ArgumentNullException("iv");
            if (key == null) throw new ArgumentNullException("key");

            using (var managed = new RijndaelManaged() { Mode = CipherMode.CBC })
                return managed.CreateEncryptor(key, iv);
        }

        /// <summary>
        /// Méthode interne permettant de créer l'objet pour déchiffrer
        /// </summary>
        /// <param name="key">La clé</param>
        /// <param name="iv">Le vecteur d'initialisation</param>
        /// <returns>Un objet ICryptoTransform correspondant au décryptage</returns>
        public static ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            if (iv == null) throw new ArgumentNullException("iv");
            if (key == null) throw new ArgumentNullException("key");

            using (var managed = new RijndaelManaged() { Mode = CipherMode.CBC })
                return managed.CreateDecryptor(key, iv);
        }

        #region "Méthodes abstraites"

        /// <summary>
        /// Chiffre un objet Stream
        /// </summary>
        /// <param name="fsIn">Stream en entrée</param>
        /// <param name="fsOut">Stream en sortie</param>
        public abstract void Encrypt(Stream fsIn, Stream fsOut);

        /// <summary>
        /// Déchiffre un objet Stream
        /// </summary>
        /// <param name="fsIn">Stream en entrée</param>
        /// <param name="fsOut">Stream en sortie</param>
        public abstract void Decrypt(Stream fsIn, Stream fsOut);

        /// <summary>
        /// Chiffre un tableau d'octets
        /// </summary>
        /// <param name="data">Tableau d'entrée</param> 
        /// <returns>Tableau de sortie</returns>
        public abstract byte[] Encrypt(byte[] data);

        /// <summary>
        /// Déchiffre un tableau d'octets
        /// </summary>
        /// <param name="data">Tableau d'entrée</param> 
        /// <returns>Tableau de sortie</returns>
        public abstract byte[] Decrypt(byte[] data);

        #endregion

        /// <summary>
        /// Chiffre un objet <see cref="Stream"/> (fichier, presse papiers, message e-mail...).
        /// </summary>
        /// <param name="fsIn">Le flux entrant à chiffrer.</param>
        /// <returns>Tableau d'octets correspondant à l'objet chiffré.</returns>
        /// <exception cref="ObjectDisposedException">Move, Write/End Read ou Write/End Write asynchrone ont été appelés sur un Stream fermé.</exception>
        public abstract byte[] Encrypt(Stream fsIn);

        #region "Disposing"

        private bool _canDecrypt;

        /// <summary>
        /// Libère les ressources utilisées par le <see cref="Cryptobject"/> et indique s'il faut libérer uniquement
        /// les ressources non managées. 
        /// </summary> 
        /// <param name="disposing">Indique s'il faut libérer uniquement
        /// les ressources non managées. Si false, libère tous ressources.
        /// </param>
        protected abstract void Dispose(bool disposing);

        /// <summary>
        /// Libère les ressources utilisées par le <see cref="Cryptobject"/>.<br />
        /// <example>Libère les Objets CryptoTransform et CryptoStream</example>
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">The <see cref="System.IO.Stream"/> was closed.</exception>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Retourne une valeur indiquant si l'utilisateur peut déchiffrer le contenu.
        /// </summary> 
        public bool CanDecrypt { get => _canDecrypt; protected set => _canDecrypt = value; }
    }

}
