/*
 * Collects local files and labelled root folders, then writes them into one zip archive. The
 * metadata entry goes first, and every other file is placed under a folder named after the
 * product. Callers set ArchivePath, MetadataFile and ProductName, register roots with AddRootPath
 * and files with AddToArchive, and call CreateArchive last. Each file's entry path comes from the
 * first root it lies under: the folders below that root are kept, with the root's type as the
 * folder name.
 */
using FSLogging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace DotNetImportExport
{

    public class AlnerelArchiveWriter
    {
        public string ArchivePath { get; set; }
        public string MetadataFile { get; set; }
        public string ProductName { get; set; }
        public List<RootPathAttributes> RootPaths { get; set; } = new List<RootPathAttributes>();

        public class RootPathAttributes
        {
            public string Path { get; set; }
            public string Type { get; set; }
        }

        public IList<string> BackupFilesList
        {
            get { return _backupFilesList; }
        }

        List<string> _backupFilesList = new List<string>();

        /// <summary>
        /// Records the path only if the file exists at this moment; CreateArchive checks again
        /// because the file may be removed before the archive is written.
        /// </summary>
        public bool AddToArchive(string sourcePath)
        {
            if (File.Exists(sourcePath))
            {
                _backupFilesList.Add(sourcePath);
                return true;
            }
            return false;
        }

        public void AddRootPath(string rootPath, string pathType)
        {
            RootPaths.Add(new RootPathAttributes { Path = rootPath, Type = pathType });
        }

        public bool CreateArchive()
        {
            if (ArchivePath == string.Empty || MetadataFile == string.Empty || ProductName == string.Empty || RootPaths.Count == 0)
            {
                Logging.FSLogError(Logger.General, "Preconditions to create archive were empty or incomplete.");
                throw new Exception("Preconditions are empty");
            }

            // A file that vanished since AddToArchive makes the method return false before any
            // existing archive is deleted or a new one created.
            foreach (string path in BackupFilesList)
            {
                if (!File.Exists(path))
                {
                    return false;
                }
            }

            FileLockChecker.CheckForLockFilesAndThrow(BackupFilesList);

            // ZipArchiveMode.Create opens the file as a new file, so an existing archive must be
            // removed first. This happens only after the lock check, so a failure there leaves the
            // old archive untouched.
            if (File.Exists(ArchivePath))
            {
                File.Delete(ArchivePath);
            }

            CultureInfo culture = new CultureInfo("en-US");
            using (ZipArchive archive = ZipFile.Open(ArchivePath, ZipArchiveMode.Create))
            {
                // The metadata is stored under Constants.MetadataFileEntryName, the name
                // AlnerelArchiveExtractor looks up when it opens an archive.
                archive.CreateEntryFromFile(MetadataFile, Constants.MetadataFileEntryName);
                foreach (string path in BackupFilesList)
                {
                    string pathInZip = null;
                    string pathType = null;
                    foreach (RootPathAttributes rootPathAtt in RootPaths)
                    {
                        string rootPath = rootPathAtt.Path;
                        // Roots are tried in the order they were added, and the first
                        // case-insensitive prefix match wins.
                        if (path.StartsWith(rootPath, /*ignoreCase:*/ true,  culture))
                        {
                            // Example with backslash separators: root "C:\Data" and file
                            // "C:\Data\a\b.txt" leave "a\b.txt". With product "P" and type
                            // "UserRoot", the entry then becomes "P\UserRoot\a\b.txt".
                            pathInZip = Regex.Replace(path, Regex.Escape(rootPath + Path.DirectorySeparatorChar), "", RegexOptions.IgnoreCase);
                            pathType = rootPathAtt.Type;                            
                            break;
                        }
                    }

                    // Files outside every root lose their folders and keep only their file name
                    // under ProductName\UserRoot.
                    if (string.IsNullOrEmpty(pathInZip))
                    {
                        // The file is not under any root folder
                        pathInZip = ProductName + Path.DirectorySeparatorChar + "UserRoot" + Path.DirectorySeparatorChar + Path.GetFileName(path);
                    }
                    else
                    {
                        pathInZip = ProductName + Path.DirectorySeparatorChar + pathType + Path.DirectorySeparatorChar + pathInZip;
                    }

                    archive.CreateEntryFromFile(path, pathInZip);
                }

            }
            Logging.FSLogInformation(Logger.General, "Archive created succesfully in " + ArchivePath);
            return true;
        }
    }
}
