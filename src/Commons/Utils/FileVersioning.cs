/*
 * Routes text-file reads and writes so that several writes can be grouped. Between
 * BeginTransaction and Commit, writes are held in memory keyed by path, the last write to a path
 * wins, and Read returns held text before reading disk. Every save creates the folder, writes the
 * file and records its digest in HashStore.
 */
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class FileVersioning
    {
        public static readonly FileVersioning Instance = new FileVersioning();

        private readonly Dictionary<string, string> _pending = new Dictionary<string, string>();
        private bool _inTransaction;

        public void BeginTransaction()
        {
            _inTransaction = true;
        }

        public void Commit()
        {
            // If a save throws here, the held writes are not cleared and the transaction stays
            // open.
            foreach (var file in _pending)
                Save(file.Key, file.Value);
            _pending.Clear();
            _inTransaction = false;
        }

        public string Read(string path)
        {
            if (_pending.TryGetValue(path, out string text))
                return text;
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public void Write(string path, string text)
        {
            if (_inTransaction)
                _pending[path] = text;
            else
                Save(path, text);
        }

        /// <summary>
        /// Takes effect at once, even inside a transaction, and discards any text held for the
        /// path.
        /// </summary>
        public void Delete(string path)
        {
            _pending.Remove(path);
            FileSystemUtils.DeleteFile(path);
        }

        private static void Save(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            HashStore.Instance.Store(path);
        }
    }
}
