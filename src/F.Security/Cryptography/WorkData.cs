using F.Security.IO;
using System.Collections.Generic;

namespace F.Security.Cryptography
{
    /// <summary>
    /// Cumule l'ensemble des entrées utilisateur
    /// </summary>
    public class WorkData
    {
        private IEnumerable<string> _targets;
        private string _destination;
        private OutputMode _output;
        private SecureDataMode _mode;
        private SecureEraseMode _eraseMode;
        private CryptoAction _method;

        /// <summary>
        /// Instantie un nouvel objet <see cref="WorkData"/>.
        /// </summary>
        public WorkData()
        {
            Method = CryptoAction.Undefined;
            Mode = SecureDataMode.Undefined;
            EraseMode = SecureEraseMode.Undefined;
            Output = OutputMode.Undefined;
        }

        /// <summary>
        /// Cible de l'opération.
        /// </summary>
        public IEnumerable<string> Targets { get => _targets; set => _targets = value; }

        /// <summary>
        /// Destination de l'opération.
        /// </summary>
        public string Destination { get => _destination; set => _destination = value; }

        /// <summary>
        /// Mode de sortie.
        /// </summary>
        public OutputMode Output { get => _output; set => _output = value; }

        /// <summary>
        /// Mode de chiffrement.
        /// </summary>
        public SecureDataMode Mode { get => _mode; set => _mode = value; }

        /// <summary>
        /// Mode d'écriture.
        /// </summary>
        public SecureEraseMode EraseMode { get => _eraseMode; set => _eraseMode = value; }

        /// <summary>
        /// Mode d'activité.
        /// </summary>
        public CryptoAction Method { get => _method; set => _method = value; }
    }
}
