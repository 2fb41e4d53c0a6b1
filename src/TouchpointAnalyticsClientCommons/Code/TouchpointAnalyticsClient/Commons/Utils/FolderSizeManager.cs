/*
 * Trims a folder tree to a size limit by deleting files in order of last write time, oldest first,
 * until the total fits. All the work happens in the constructor.
 */
using System;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    public class FolderSizeManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FolderSizeManager));

        // Deletes the oldest files of the tree until it holds at most maxSizeMb.
        public FolderSizeManager(DirectoryInfo folder, float maxSizeMb)
        {
            var files = folder.GetFiles("*", SearchOption.AllDirectories).OrderBy(file => file.LastWriteTimeUtc).ToList();
            long size = files.Sum(file => file.Length);
            // For example, 1 MB becomes 1048576 bytes. With three 1000000-byte files the total is
            // 3000000, so the two oldest files are deleted and 1000000 remains.
            long maxSize = (long)(maxSizeMb * 1024 * 1024);
            // TakeWhile checks the size again before each file, so deletion stops as soon as the
            // total fits. A file that cannot be deleted stays counted, and the next-oldest file is
            // tried.
            foreach (FileInfo file in files.TakeWhile(file => size > maxSize))
            {
                try
                {
                    long length = file.Length;
                    file.Delete();
                    size -= length;
                }
                catch (Exception e)
                {
                    LOG.Debug("Unable to delete " + file.FullName + ": " + e.Message);
                }
            }
        }
    }
}
