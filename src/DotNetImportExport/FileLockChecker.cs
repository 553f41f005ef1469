/*
 * Detects files that are in use by trying to open each one for reading with no sharing allowed,
 * letting the IOException from a failed open reach the caller. The collection and directory
 * overloads both funnel into the single-file checks, the directory form walking every subfolder.
 * Paths that don't exist are skipped rather than reported.
 */
using System.Collections.Generic;
using System.IO;

namespace DotNetImportExport
{
    /// <summary>
    /// A utility class for checking if any files in a collection or files under a particular directory path are in use.
    /// </summary>
    public static class FileLockChecker
    {
        public static void CheckForLockFilesAndThrow(ICollection<string> filesList)
        {
            if (filesList.Count == 0)
                return;
            foreach (var file in filesList)
            {
                CheckForLockFileAndThrow(new FileInfo(file));
            }
        }

        public static void CheckForLockFilesAndThrow(string directoryPath)
        {
            if (!Directory.Exists(directoryPath)) return;
            // AllDirectories makes the scan recursive, so a locked file deep in a subfolder still
            // stops the caller.
            foreach (var file in Directory.EnumerateFiles(directoryPath, "*.*", SearchOption.AllDirectories))
            {
                CheckForLockFileAndThrow(file);
            }
        }

        public static void CheckForLockFileAndThrow(FileInfo fileInfo)
        {
            // A missing file counts as not locked and is skipped.
            if (!fileInfo.Exists) return;
            try
            {
                // FileShare.None makes the open fail if any other handle is already open on the
                // file.
                using (var stream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    stream.Close();
                }
            }
            catch (IOException ioe)
            {
                throw;
            }
        }

        public static void CheckForLockFileAndThrow(string filePath)
        {
            // The existence check goes by path, so a missing file is skipped before a FileInfo is
            // built.
            if (!File.Exists(filePath)) return;
            try
            {
                FileInfo fileInfo = new FileInfo(filePath);
                using (var stream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    stream.Close();
                }
            }
            catch (IOException ioe)
            {
                throw;
            }
        }
    }
}
