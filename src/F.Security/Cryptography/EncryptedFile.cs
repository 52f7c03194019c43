using System;
using System.IO;
using System.Xml;

namespace F.Security.Cryptography
{
    /// <summary>
    /// Cette classe permet d'encapsuler chaque fichier chiffé dans un xml (un objet EncryptedFile encapsule un objet XmlNode issu d'un seul fichier xml).
    /// Un objet EncryptedTree encapsule plusieurs objets EncryptedFile.
    /// </summary>
    public class EncryptedFile
    {
        /// <summary>
        /// The wrapped node is expected to have Data, Path and Name child elements. Every accessor
        /// reads its child again on each call, so nothing is cached and changes to the XML show up
        /// at once.
        /// </summary>
        private readonly XmlNode _node;

        internal EncryptedFile(XmlNode baseNode)
        {
            _node = baseNode;
        }

        /// <summary>
        /// Déchiffre les données encapsulé dans _node/Data
        /// </summary>
        /// <param name="fsOut">Le flux de sortie vers où seront écrit les données déchiffrées</param> 
        /// <param name="co">L'objet cryptographique à utiliser pour effecteur l'opération de déchiffrement</param>
        public void DecryptData(Stream fsOut, Cryptobject co)
        {
            // Data holds the ciphertext as Base64. The whole payload is decoded into memory before
            // decrypting. A missing Data child makes SelectSingleNode return null, which throws
            // here. Invalid Base64 throws FormatException.
            co.Decrypt(new MemoryStream(Convert.FromBase64String(_node.SelectSingleNode("Data").InnerText)), fsOut);
        }

        /// <summary>
        /// Retourne le chemin de l'objet encapsulé.
        /// <para>Le chemin est relatif à l'arborescence d'un fichier de type EncryptedTree qui peut se trouver nottament dans ce schéma : 
        /// par exemple dans le cas de l'arborescence suivant (où folder2 et folder3 sont des dossiers au même niveau issu de folder1) file.ext => le chemin relatif est folder1/folder2/folder3.</para>
        /// </summary>
        public string EncryptedPath
        {
            get
            {
                return _node.SelectSingleNode("Path").InnerText;
            }
        }

        /// <summary>
        /// Retourne le nom de l'objet encapsulé (de type File ou Directory)
        /// </summary>
        public string EncryptedName
        {
            get
            {
                return _node.SelectSingleNode("Name").InnerText;
            }
        }
    }
}
