using System.Resources;

namespace CryptoManager
{
    /// <summary> Access to the program's string table </summary>
    static class Extension
    {
        static readonly ResourceManager _rms = new ResourceManager("CryptoManager.strings", typeof(Extension).Assembly);

        ///<summary> Text of the key in the program's resources </summary>
        public static string GetResString(string name)
        {
            return _rms.GetString(name);
        }
    }
}
