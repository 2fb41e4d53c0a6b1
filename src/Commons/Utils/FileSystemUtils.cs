/*
 * Deletes a file only when it exists, so a missing file is a no-op.
 */
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class FileSystemUtils
    {
        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
