using System;
using System.IO;

namespace Security.Tests
{
    /// <summary> Un dossier temporaire par test, supprimé ensuite. </summary>
    public abstract class TempDirectory : IDisposable
    {
        protected readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sec-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary> docs/a.txt et docs/sub/b.txt </summary>
        protected string Tree()
        {
            var docs = Directory.CreateDirectory(Path.Combine(_dir, "docs")).FullName;
            Directory.CreateDirectory(Path.Combine(docs, "sub"));
            File.WriteAllText(Path.Combine(docs, "a.txt"), "a");
            File.WriteAllText(Path.Combine(docs, "sub", "b.txt"), "b");
            return docs;
        }

        public virtual void Dispose()
        {
            Directory.Delete(_dir, true);
        }
    }
}
