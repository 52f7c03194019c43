using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Text;
using F.Security.Cryptography;
using F.Security.Extension;

namespace F.Security.IO
{
    public static class SecureFile
    {
        #region Methods

        public static FileStream Open(string fileFullPath)
        {
            return new FileStream(fileFullPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 0x1000, FileOptions.WriteThrough);
        }

        public static FileStream Create(string fileFullPath)
        {
            return new FileStream(fileFullPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 0x1000, FileOptions.WriteThrough);
        }

        public static void Delete(string fileFullPath, SecureEraseMode mode)
        {
            if (mode == SecureEraseMode.Undefined)
                throw new System.ArgumentException();

            var dir = Path.GetDirectoryName(fileFullPath);
            new FileIOPermission(FileIOPermissionAccess.Write, dir).Demand();
            new FileIOPermission(FileIOPermissionAccess.Write, fileFullPath).Demand();

            if (mode != SecureEraseMode.None)
            {
                using (var file = new FileStream(fileFullPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 0x1000, FileOptions.WriteThrough))
                    file.Overwrite(mode);
            }

            var sb = new StringBuilder();
            var filename = Path.GetFileName(fileFullPath);
            using (var rngx = new RNGCryptoServiceProvider())
            {
                try
                {
                    for (var i = 0; i < 26; i++)
                    {
                        sb.Clear().Append(rngx.GetString(filename.Length));
                        if (!File.Exists(Path.Combine(dir, sb.ToString())))
                        {
                            File.Move(Path.Combine(dir, filename), Path.Combine(dir, sb.ToString()));
                            filename = sb.ToString();
                        }
                    }
                }
                catch { }
                fileFullPath = Path.Combine(dir, filename);
                var dt = new DateTime(rngx.GetInt(1990, DateTime.Now.Year), rngx.GetInt(1, 12), rngx.GetInt(1, 28), rngx.GetInt(0, 23), rngx.GetInt(0, 59), rngx.GetInt(0, 59), rngx.GetInt(0, 999));
                File.SetCreationTime(fileFullPath, dt);
                File.SetLastAccessTime(fileFullPath, dt);
                File.SetLastWriteTime(fileFullPath, dt);
            }
            File.Delete(fileFullPath);
        }

        #endregion

        #region Crypt Methods

        public static void Encrypt(string pathIn, string pathOut, SecureString password)
        {
            if (password == null)
                throw new System.ArgumentNullException("password");
            Encrypt(pathIn, pathOut, new PasswordCryptobject(password));
        }

        public static void Encrypt(string pathIn, string pathOut, X509Certificate2 cert)
        {
            if (cert == null)
                throw new System.ArgumentNullException("cert");
            Encrypt(pathIn, pathOut, new X509Cryptobject(cert));
        }

        public static void Encrypt(string pathIn, string pathOut, Cryptobject cryptobject)
        {
            if (cryptobject == null)
                throw new System.ArgumentNullException("cryptobject");
            if (pathOut == null)
                throw new System.ArgumentNullException("pathOut");
            if (pathIn == null)
                throw new System.ArgumentNullException("pathIn");
            cryptobject.EncryptTreeFile(pathIn, pathOut);
        }

        public static string Decrypt(string pathIn, string pathOut, SecureString password)
        {
            if (pathIn == null)
                throw new System.ArgumentNullException("pathIn");
            if (password == null)
                throw new System.ArgumentNullException("password");
            return Decrypt(pathIn, pathOut, new PasswordCryptobject(password));
        }

        public static string Decrypt(string pathIn, string pathOut, X509Certificate2 cert)
        {
            if (pathIn == null)
                throw new System.ArgumentNullException("pathIn");
            if (cert == null)
                throw new System.ArgumentNullException("cert");
            return Decrypt(pathIn, pathOut, new X509Cryptobject(cert));
        }

        public static string Decrypt(string pathIn, string pathOut, Cryptobject cryptobject)
        {
            if (cryptobject == null)
                throw new System.ArgumentNullException("cryptobject");
            if (pathIn == null)
                throw new System.ArgumentNullException("pathIn");
            return cryptobject.DecryptTreeFile(pathIn, pathOut);
        }

        #endregion
    }
}
