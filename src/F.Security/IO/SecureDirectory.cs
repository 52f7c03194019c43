using System.IO;
using System.Threading.Tasks;

namespace F.Security.IO
{
    public static class SecureDirectory
    {
        public static void Delete(string folderFullPath, SecureEraseMode mode = SecureEraseMode.Rand)
        {
            if (mode == SecureEraseMode.Undefined)
                throw new System.ArgumentException();

            Parallel.ForEach(Directory.GetFiles(folderFullPath, "*", SearchOption.AllDirectories), file => SecureFile.Delete(file, mode));
            Directory.Delete(folderFullPath, true);
        }
    }
}
