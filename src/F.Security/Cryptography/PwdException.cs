using System;
using System.Security.Permissions;

namespace F.Security.Cryptography
{
    /// <summary>
    /// L'objet PwdException représente une erreur causé par un mot de passe incorrect lors du screening cryptographique.
    /// </summary>
    [Serializable]
    public class PwdException : Exception
    {
        /// <summary>
        /// Initialise une nouvelle instance de la classe. 
        /// </summary>
        public PwdException()
            : base(Extensions.GetResString("pwdbad"))
        {
        }

        /// <summary>
        /// Initialise une nouvelle instance de la classe.
        /// </summary>
        /// <param name="message">Le message d'erreur indiquant la raison de l'exception.</param>
        public PwdException(string message)
            : base(message)
        {
        }
    }
}
