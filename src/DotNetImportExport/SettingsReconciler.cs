/*
 * Merges live user settings and the shared JFW.ini into the extracted archive folder, so the
 * archive copy ends up holding the merged result. Reconcile runs the user-root phase and then the
 * shared-root phase. Each phase first sets _settingsFolderToReconcile and _archiveSettingsFolder,
 * which the path helpers use to map a live path to its archive twin by stripping the live prefix.
 * In the user phase, files missing from the archive are copied in, reconcilable files go to
 * IniFileReconciler, and other files replace the archive copy only when the user's settings are
 * kept.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DotNetImportExport
{
    internal class SettingsReconciler
    {
        public enum ReconcilliationType { UpdateFromArchive, KeepUserSetting }
        /// <summary>
        /// The current live folder and its archive twin; each phase sets both before calling the
        /// path helpers, which depend on them.
        /// </summary>
        private string _settingsFolderToReconcile;
        private string _archiveSettingsFolder;

        /// <summary>
        /// Holds only the top-level subfolders of the live folder; deeper folders are never
        /// enumerated.
        /// </summary>
        private List<string> _foldersToReconcile;

        public string ReconcilliationArchiveFolder { get; set; }
        public string UserFolder { get; set; }
        public string SharedFolder { get; set; }
        public ReconcilliationTypeInformation FileReconcilliationTypeInformation { get; set; }
        public ReconcilliationType ReconcileOption { get; set; }
        public string Product { get; set; }
        public string ProductVersion { get; set; }

        private void CreateMatchingFoldersInArchive()
        {
            _foldersToReconcile = Directory
                .GetDirectories(_settingsFolderToReconcile, "*.*", SearchOption.TopDirectoryOnly).ToList();

            // Creates the archive root and a twin for each live subfolder, so a file that exists
            // only on the user side has a folder to be copied into.
            if (!Directory.Exists(_archiveSettingsFolder))
            {
                Directory.CreateDirectory(_archiveSettingsFolder);
            }

            foreach (var folderPath in _foldersToReconcile)
            {
                var folder = GetMatchingFolderInArchive(folderPath);
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
        }

        private string GetMatchingFolderInArchive(string folder)
        {
            // Strips the live prefix plus one separator. Example: live root C:\U\Settings and
            // folder C:\U\Settings\enu give enu, which maps to enu under the archive root.
            var subfolder = folder.Remove(0, _settingsFolderToReconcile.Length + 1);
            return Path.Combine(_archiveSettingsFolder, subfolder);
        }

        private FileInfo GetMatchingFileInArchive(FileInfo file)
        {
            string destinationFileName = GetMatchingFileNameInArchive(file);

            if (!File.Exists(destinationFileName))
            {
                // Null signals that the archive has no such file.
                return null;
            }
            return new FileInfo(destinationFileName);
        }

        private string GetMatchingFileNameInArchive(FileInfo file)
        {
            string sourceFileName = file.FullName;
            var subfolder = sourceFileName.Remove(0, _settingsFolderToReconcile.Length + 1);
            return Path.Combine(_archiveSettingsFolder, subfolder);
        }

        private void CopyToArchive(FileInfo file)
        {
            var destinationFileName = GetMatchingFileNameInArchive(file);

            if (File.Exists(destinationFileName))
            {
                // Deleting first lets File.Copy, called here without overwrite, succeed.
                File.Delete(destinationFileName);

            }
            File.Copy(file.FullName, destinationFileName);
        }

        private bool IniReconcile(FileInfo fileToReconcile, FileInfo archiveFile, ReconcilliationType type)
        {
            var reconciler = new IniFileReconciler(fileToReconcile, archiveFile, type);
            return reconciler.Reconcile();
        }

        public void Reconcile()
        {
            ReconcileUserRoot();
            ReconcileSharedRoot();
        }

        private void ReconcileUserRoot()
        {
            var userSettingsFolder = Path.Combine(UserFolder, "Settings");
            var archiveSettingsFolder = Constants.archiveType == Constants.ArchiveType.Schema2 ? Path.Combine(ReconcilliationArchiveFolder, Product, "UserRoot", "Settings") :
                Path.Combine(ReconcilliationArchiveFolder, Product, "Settings");

            _settingsFolderToReconcile = userSettingsFolder;
            _archiveSettingsFolder = archiveSettingsFolder;
            CreateMatchingFoldersInArchive();

            foreach (var folderPath in _foldersToReconcile)
            {
                var folderToReconcile = new DirectoryInfo(folderPath);
                var matchingFolderInReconcilliationArchive = new DirectoryInfo(_archiveSettingsFolder);

                if (folderToReconcile.Exists && matchingFolderInReconcilliationArchive.Exists)
                {
                    // Only files directly inside each subfolder are handled; files in the live
                    // Settings root itself or at deeper levels are not.
                    var filesToReconcile = folderToReconcile.GetFiles("*.*", SearchOption.TopDirectoryOnly);
                    foreach (var file in filesToReconcile)
                    {
                        var matchingFileInReconcilliationArchive = GetMatchingFileInArchive(file);

                        // Files that exist only on the user side are copied into the archive
                        // whatever the conflict option.
                        if (matchingFileInReconcilliationArchive == null)
                        {
                            CopyToArchive(file);
                        }
                        else
                        {
                            // Reconcilable files are merged entry by entry; other files take the
                            // user copy only under KeepUserSetting, and otherwise the archive copy
                            // stays.
                            if (FileReconcilliationTypeInformation.IsFileReconcilable(file))
                            {
                                IniReconcile(file, matchingFileInReconcilliationArchive, ReconcileOption);
                            }
                            else if (ReconcileOption == ReconcilliationType.KeepUserSetting)
                            {
                                CopyToArchive(file);
                            }
                        }
                    }
                }
            }
        }

        private void ReconcileSharedRoot()
        {
            // Schema1 archives have no shared tree to reconcile against.
            if(Constants.archiveType == Constants.ArchiveType.Schema1)
            {
                return;
            }

            // Only JFW.ini under the shared Init folder is reconciled; using the Init folder as
            // the prefix maps it to SharedRoot\Settings\Init\JFW.ini inside the archive.
            var fileToReconcile = new FileInfo(Path.Combine(SharedFolder, "Settings", "Init", "JFW.ini"));
            _settingsFolderToReconcile = Path.Combine(SharedFolder, "Settings", "Init");
            _archiveSettingsFolder = Path.Combine(ReconcilliationArchiveFolder, Product, "SharedRoot", "Settings", "Init");
            var matchingFileInReconcilliationArchive = GetMatchingFileInArchive(fileToReconcile);
            IniReconcile(fileToReconcile, matchingFileInReconcilliationArchive, ReconcileOption);
        }
    }
}
