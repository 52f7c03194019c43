using F.Security.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace F.Security.Cryptography
{
    /// <summary>
    /// Cette classe permet de gérer le chiffrement des sous-dossiers et fichiers dans un seul fichier xml au lieu d'un dossier avec plusieurs fichiers chiffrés à l'intérieur,
    /// nous parlons dans ce cas de "serialisation cryptographique d'un fichier/dossier dans un fichier XML".
    /// Il peut s'avérer en effet utile de fonctionner ainsi notamment dans le cas d'un chiffrement vers le cloud personnel (ou un cloud de backup, plus généralement)
    /// </summary>
    /// <see cref="F.Security.IO.SecureFile.EncryptDirectory"/>
    public class EncryptedTree : IDisposable
    {
        private XmlDocument _xdoc = new XmlDocument();
        private readonly XmlTextWriter _xw;
        private readonly Cryptobject _co;
        private bool _finalized;
        private readonly EncryptedTreeMode _mode;

        private EncryptedTree() { }

        /// <summary>
        /// Initialise une instance de la classe EncryptedTree ouvert en écriture en utilisant un objet crytographique
        /// <para>Valeur de retour (due aux constructeurs) : Objet EncryptedTree ouvert en écriture sur le fichier spécifié par file<br />
        /// <note type="caution">IMPORTANT : Nous utilisons un contenu xml généré par l'objet XMLTextWriter, qui a la particularité de ne pas prendre en
        /// compte les accents et caractères spéciaux. C'est pourquoi nous utilisons la classe Base64 pour encoder ces chaînes de caractères</note>
        /// </para>
        /// </summary>
        /// <param name="file">Nom du fichier du l'encapsulateur</param> 
        /// <param name="co">L'objet cryptographique qui sert à chiffrer et déchiffrer les données du fichier</param> 
        /// <param name="mode">L'état d'ouverture en lecture ou écriture</param>
        /// <seealso cref="Cryptobject"/>
        /// <seealso cref="F.Security.IO.SecureFile.EncryptDirectory">SecureFile.EncryptDirectory permet d'utiliser la serialisation cryptographique</seealso>
        /// <seealso cref="EncryptedTree.Add(string, string, Stream)"/>
        public EncryptedTree(string file, Cryptobject co, EncryptedTreeMode mode)
            : this(SecureFile.Open(file), co, mode)
        {
        }

        /// <summary>
        /// Initialise une instance de la classe EncryptedTree ouvert en écriture en utilisant un objet crytographique
        /// <para>Valeur de retour (due aux constructeurs) : Objet EncryptedTree ouvert en écriture sur le fichier spécifié par <paramref name="stream"/><br />
        /// <note type="caution">IMPORTANT : Nous utilisons un contenu xml généré par l'objet XMLTextWriter, qui a la particularité de ne pas prendre en
        /// compte les accents et caractères spéciaux. C'est pourquoi nous utilisons la classe Base64 pour encoder ces chaînes de caractères</note>
        /// </para>
        /// </summary>
        /// <param name="stream">Flux d'écriture vers le fichier sur disque</param> 
        /// <param name="co">L'objet cryptographique qui sert à chiffrer et déchiffrer les données du fichier</param> 
        /// <param name="mode">L'état d'ouverture en lecture ou écriture</param>
        public EncryptedTree(Stream stream, Cryptobject co, EncryptedTreeMode mode)
            : this()
        {
            if (co == null) throw new ArgumentNullException("co");
            if (stream == null) throw new ArgumentNullException("stream");

            if (mode == EncryptedTreeMode.Write)
            {
                if (!stream.CanWrite)
                    throw new NotSupportedException("read-only stream");
                _xw = new XmlTextWriter(stream, System.Text.Encoding.UTF8);
                _xw.Formatting = Formatting.Indented;
                _xw.WriteStartElement("EncryptedTree");
                _xw.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                _xw.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
                _xw.WriteElementString("EncryptedFileMethod", co is PasswordCryptobject ? "Password" : co is X509Cryptobject ? "X509Certificate" : "Inconnu");
            }
            else
            {
                if (!stream.CanRead) throw new NotSupportedException("non-readable stream");
                _xdoc.XmlResolver = null;
                try
                {
                    _xdoc.Load(stream);
                    if ((_xdoc.SelectSingleNode("/EncryptedTree/EncryptedFileMethod").InnerText.Equals("Password") == false && co is PasswordCryptobject) ||
                        (_xdoc.SelectSingleNode("/EncryptedTree/EncryptedFileMethod").InnerText.Equals("X509Certificate") == false && co is X509Cryptobject))
                        throw new InvalidOperationException(_xdoc.SelectSingleNode("/EncryptedTree/EncryptedFileMethod").InnerText);
                }
                finally
                {
                    stream.Dispose();
                }
            }

            _mode = mode;
            _co = co;
        }

        /// <summary>
        /// Parcourt toutes les lignes du fichier de type "EncryptedTree" (les nodes enfants de "/EncryptedTree/File" contenu dans _xdoc)
        /// </summary>
        /// <returns>Un IEnumerable de type EncryptedFile</returns>
        /// <exception cref="System.NotSupportedException"><see cref="EncryptedTreeMode.Write"/></exception>
        public IEnumerable<EncryptedFile> Files()
        {
            if (_mode == EncryptedTreeMode.Read)
            {
                foreach (XmlNode xn in _xdoc.SelectNodes("/EncryptedTree/File"))
                {
                    EncryptedFile f = new EncryptedFile(xn);
                    yield return f;
                }
            }
            else
            {
                throw new NotSupportedException(_mode.ToString());
            }
        }

        /// <summary>
        /// Retourne l'<see cref="EncryptedFile"/> à la position souhaitée
        /// </summary>
        /// <param name="index">Index de la position de l'<see cref="System.Xml.XmlNode"/> dans la collection à retourner</param>
        /// <returns>L'<see cref="EncryptedFile"/> à la position souhaitée</returns>
        /// <exception cref="System.NotSupportedException"><see cref="EncryptedTreeMode.Write"/></exception> 
        /// <exception cref="System.IndexOutOfRangeException">La position de l'index dépasse le nombre de noeuds (lignes) disponibles dans le fichier de type "EncryptedTree"</exception>
        public EncryptedFile GetFile(int index)
        {
            if (_mode == EncryptedTreeMode.Read)
            {
                return new EncryptedFile(_xdoc.SelectNodes("/EncryptedTree/File")[index]);
            }

            throw new NotSupportedException(_mode.ToString());
        }

        /// <summary>
        /// Retourne le nombre de noeuds (c'est-à-dire, de lignes) disponibles dans le fichier de type "EncryptedTree"
        /// <para>Après l'instanciation de la classe <see cref="EncryptedTree"/>, _xdoc contient le fichier xml en mémoire. Nous retournons dans cette propriété 
        /// le nombre de noeuds (c'est-à-dire, de lignes) contenu dans _xdoc (placés sous le noeud "/EncryptedTree/File", voir la classe <see cref="EncryptedFile"/>)</para>
        /// </summary>
        public int Count
        {
            get
            {
                return _xdoc.SelectNodes("/EncryptedTree/File").Count;
            }
        }

        /// <summary>
        /// Si le <see cref="EncryptedTree"/> est ouvert en écriture, Il faut obligatoirement 
        /// finaliser le fichier en appelant <see cref="EncryptedTree.FlushFinal"/> avant la fermeture du 
        /// flux outbound de sortie. Cette méthode libère les ressources allouées par cet objet.
        /// </summary> 
        public void FlushFinal()
        {
            if (_mode == EncryptedTreeMode.Write)
            {
                if (_finalized) throw new NotSupportedException(Extensions.GetResString("etfinalized"));
                _finalized = true;
                _xw.WriteEndElement();
                _xw.Flush();
            }
            else
                throw new NotSupportedException(_mode.ToString());
        }

        /// <summary>
        /// Explicitly closes the underlying Stream and associated objects contained 
        /// in the current instance.
        /// </summary>
        public void Close()
        {
            Dispose();
        }

        #region "Disposing"

        /// <summary>
        /// Libère les ressources utilisées par le <see cref="EncryptedTree"/>.<br />
        /// </summary>
        /// <exception cref="System.ObjectDisposedException"></exception>
        /// <exception cref="System.UnauthorizedAccessException">Le processus appelant ne dispose pas des 
        /// droits d'accès requis pour accéder au fichier.</exception> 
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Libère les ressources utilisées par le <see cref="EncryptedTree"/> et indique s'il faut libérer uniquement
        /// les ressources non managées. 
        /// </summary> 
        /// <param name="disposing">Indique s'il faut libérer uniquement
        /// les ressources non managées. Si false, libère tous ressources.
        /// </param> 
        /// <exception cref="System.ObjectDisposedException"></exception>
        /// <exception cref="System.UnauthorizedAccessException">Le processus appelant ne dispose pas des 
        /// droits d'accès requis pour accéder au fichier.</exception>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) return;
            if (_mode == EncryptedTreeMode.Write)
            {
                if (!_finalized) FlushFinal();
                _xw.Close();
            }
            else
            {
                _xdoc = null;
            }
        }
        #endregion

        /// <summary>
        /// Le stream à fournir en paramètres doit se situer à l'offset zéro. Cette méthode concatène les informations relatives au fichier et au dossier
        /// avant d'ajouter le contenu dans le fichier au format xml - <see cref="File.EncryptDirectory(string, string, Cryptobject)"/> permet d'utiliser la 
        /// serialisation cryptographique de dossier et fichiers en utilisant cet objet.
        /// </summary>
        /// <param name="name">Nom ou chemin du fichier (et son extension) à encapsuler</param> 
        /// <param name="relativePath">Le chemin relatif</param>
        /// <param name="stream">Le stream du fichier parcouru</param>
        public void Add(string name, string relativePath, Stream stream)
        {
            if (_mode == EncryptedTreeMode.Write)
            {
                _xw.WriteStartElement("File");
                _xw.WriteElementString("Path", relativePath.Length == 0 ? string.Empty : _co.ToBase64String(relativePath.TrimStart('\\')));
                _xw.WriteElementString("Name", _co.ToBase64String(Path.GetFileName(name)));
                _xw.WriteElementString("Data", Convert.ToBase64String(_co.Encrypt(stream)));
                _xw.WriteEndElement();
            }
            else
            {
                throw new NotSupportedException(_mode.ToString());
            }
        }

        /// <summary>
        /// Valide le fichier EncryptedTree
        /// </summary> 
        /// <param name="xmlDoc">Le chemin vers le fichier xml</param>
        /// <returns>Retourne le nombre d'objets fils présent dans ce fichier EncryptedTree (c'est-à-dire, le nombre de noeuds respectant le format de l'enveloppe cryptographique), ou -1 si le schéma est invalide</returns>
        public static int Validate(string xmlDoc)
        {
            Stream schemaStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(Cryptobject), "EncryptedTree.xsd");
            XmlReader xrVerif = null;
            try
            {
                int cnt = 0;
                XmlReaderSettings xrsVerif = new XmlReaderSettings();
                xrsVerif.Schemas.Add(null, XmlReader.Create(schemaStream));
                xrsVerif.ValidationType = ValidationType.Schema;
                xrVerif = XmlReader.Create(xmlDoc, xrsVerif);
                XmlDocument tmpDoc = new XmlDocument();
                tmpDoc.Load(xrVerif);

                int elemCount = 0;

                tmpDoc.Validate((sender, e) =>
                {
                    if (e.Severity == XmlSeverityType.Error)
                        cnt++;
                });
                if (cnt == 0)
                    elemCount = tmpDoc.SelectNodes("/EncryptedTree/File").Count;
                tmpDoc = null;

                if (cnt > 0)
                    return -1;

                return elemCount;
            }
            catch
            {
                return -1;
            }
            finally
            {
                if (xrVerif != null)
                    xrVerif.Close();
                if (schemaStream != null)
                    schemaStream.Close();
            }
        }
    }
}
