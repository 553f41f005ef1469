/*
 * Runs an import of a settings backup described by an XML request string and reports the outcome
 * as an XML result string. ImportArchive parses the request into _restoreInfo, which every helper
 * reads through GetElement and GetAttribute. It then validates the roots, extracts the archive
 * into a randomly named folder under the user root, strips retired settings, optionally merges,
 * updates the database, makes an auto backup, checks locks and copies the extracted settings into
 * the live folders. Each step after extraction that fails deletes that temporary folder and
 * returns a code naming the step; the database step only logs a warning. ReturnResult also reports
 * ignored settings, so it depends on state that ImportArchive left in the fields.
 */
using FSLogging;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DotNetImportExport.Import;

namespace DotNetImportExport
{
    /// <summary>
    /// Keeps per-import state in fields set step by step by ImportArchive; the helpers and
    /// ReturnResult read these fields, so they give meaningful results only after ImportArchive has
    /// reached the step that sets them.
    /// </summary>
    internal class ImportArchiveRequestParser
    {
        /// <summary>
        /// Parsed request; every GetElement and GetAttribute lookup reads it, so it must be set
        /// before any of them is called.
        /// </summary>
        private XDocument _restoreInfo;
        private string _userRoot;
        private string _sharedRoot;
        /// <summary>
        /// Either a path or the sentinel NoElementAttribute, because the VoiceAssistantRoot element
        /// is optional; the copy step checks for the sentinel.
        /// </summary>
        private string _voiceAssistantDirectory;
        private string _backupFileName;
        /// <summary>
        /// Temporary extraction folder under the user root; removal, merge, database update and
        /// copying all work on it, and every return after extraction deletes it.
        /// </summary>
        private string _reconcilliationFolder;
        private string _reconcillationOption;
        private string _backupType;
        /// <summary>
        /// Built from the FileClassifier element and passed to both the retired-settings remover
        /// and the merge.
        /// </summary>
        private ReconcilliationTypeInformation _reconcillationTypeInfo;
        /// <summary>
        /// Stays null until the retired-settings step; while it is null, ReturnResult adds no
        /// SettingsIgnored section.
        /// </summary>
        private RetiredAndIgnoredSettingsRemover _retiredAndIgnoredSettingsRemover;

        #region ImportErrors
        /// <summary>
        /// This class will contain all the strings that the importArchive function returns.
        /// </summary>
        public static class ImportErrors
        {
            public static string Success = "Success";
            public static string RestoreInfoBlockParseError = "RestoreInfoBlockParseError";
            public static string RestoreInfoBlockBadParameter = "RestoreInfoBlockBadParameter";
            public static string NotAValidBackup = "NotAValidBackup";
            public static string BackupExtractionError = "BackupExtractionError";
            public static string AutobackupFailed = "AutobackupFailed";
            public static string ImportingFromNewerVersionIntoOlderVersion = "ImportingFromNewerVersionIntoOlderVersion";
            /// <summary>
            /// The returned code text is RetiredSettingsRemovalFailed, which differs from the field
            /// name; callers receive the text.
            /// </summary>
            public static string RetiredAndIgnoredSettingsRemovalFailed = "RetiredSettingsRemovalFailed";
            public static string MergeFailed = "MergeFailed";
            public static string SettingsFolderInUse = "SettingsFolderInUse";
            public static string SettingsDeletionFailed = "SettingsDeletionFailed";
            public static string FatalMoveReconcilliationFolderToSettingsFailed = "FatalMoveReconcilliationFolderToSettingsFailed";
            public static string LeaseyProductExists = "LeaseyProductExists";   
        }
        #endregion

        #region RestoreInfoMethods
        /// <summary>
        /// This function receives the element name and returns it's value. 
        /// </summary>
        /// <param name="elementName"></param>
        /// <returns></returns>
        private string GetElement(string elementName)
        {
            // Descendants matches at any depth, so the first element with this name in document
            // order wins, wherever it sits.
            var result = _restoreInfo.Descendants(elementName);

            if (result.Any()) return result.First().Value;
            // Sentinel for a missing element; callers compare against it, so an element whose text
            // is exactly NoElement reads as missing.
            return "NoElement";
        }

        /// <summary>
        /// This function receives the element and attribute names and returns the attribute value.
        /// </summary>
        /// <param name="elementName"></param>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        private string GetAttribute(string elementName, string attributeName)
        {
            // Each element with this name maps to its attribute or to null; only the first such
            // element counts, so a later element that carries the attribute is never consulted.
            var result = _restoreInfo.Descendants(elementName).Select(element => element.Attribute(attributeName));

            // A missing element and a first element without the attribute both yield the same
            // sentinel.
            if (result.Any()) return result.First()?.Value ?? "NoElementAttribute";
            return "NoElementAttribute";

        }
        #endregion

        /// <summary>
        /// This takes an xml string that contains the information needed to perform the import.
        /// </summary>
        /// <param name="restoreInfo"></param>
        /// <returns></returns>
        public string ImportArchive(string restoreInfo)
        {
            Logging.FSLogInformation(Logger.General, "Starting importing process.");
            #region restoreInfo parsing

            // Malformed XML makes XDocument.Parse throw, which becomes RestoreInfoBlockParseError
            // before any folder is touched.
            try
            {
                Logging.FSLogInformation(Logger.General, "Parsing restore data:" + restoreInfo);
                _restoreInfo = XDocument.Parse(restoreInfo);
            }
            catch (Exception e)
            {
                Logging.FSLogError(Logger.General, "Cannot parse restoreInfo selection." + e.Message);
                return ReturnResult(ImportErrors.RestoreInfoBlockParseError, "Cannot parse restoreInfo selection." + e.Message, e);
            }
            Logging.FSLogInformation(Logger.General, "Restore data parse successfully.");

            // The user root must be named and must exist; both the reconciliation folder and the
            // live user Settings folder are derived from it.
            _userRoot = GetAttribute("UserRoot", "path");
            if (_userRoot == "NoElementAttribute")
            {
                Logging.FSLogError(Logger.General, "User root folder not specified." + _userRoot);
                return ReturnResult(ImportErrors.RestoreInfoBlockBadParameter, "User root folder not specified." + _userRoot);
            }
            if (!Directory.Exists(_userRoot))
            {
                Logging.FSLogError(Logger.General, "User root folder does not exist." + _userRoot);
                return ReturnResult(ImportErrors.RestoreInfoBlockBadParameter, "User root folder does not exist." + _userRoot);
            }
            // The shared root is checked the same way and gives the live shared Settings folder.
            _sharedRoot = GetAttribute("SharedRoot", "path");
            if (_sharedRoot == "NoElementAttribute")
            {
                Logging.FSLogError(Logger.General, "Shared root folder not specified." + _sharedRoot);
                return ReturnResult(ImportErrors.RestoreInfoBlockBadParameter, "Shared root folder not specified." + _sharedRoot);
            }
            if (!Directory.Exists(_sharedRoot))
            {
                Logging.FSLogError(Logger.General, "Shared root folder does not exist." + _sharedRoot);
                return ReturnResult(ImportErrors.RestoreInfoBlockBadParameter, "Shared root folder does not exist." + _sharedRoot);
            }

            // Not validated: a missing attribute leaves the sentinel, which later disables only
            // the voice-assistant copy.
            _voiceAssistantDirectory = GetAttribute("VoiceAssistantRoot", "path");
            // BackupFile is the archive path opened below; it is also recorded as the archive that
            // triggered any auto backup.
            _backupFileName = GetElement("BackupFile");
            if (_backupFileName == "NoElement")
            {
                Logging.FSLogError(Logger.General, "_backupFileName not specified." + _userRoot);
                return ReturnResult(ImportErrors.RestoreInfoBlockBadParameter, "_backupFileName not specified." + _userRoot);
            }

            #region create reconcilliation folder
            // Path.GetRandomFileName yields a random eight-character name with a three-character
            // extension, so each import gets a fresh sibling of the live Settings folder under the
            // same root, where the overwrite step can move folders into it.
            var folderName = "Settings" + Path.GetRandomFileName();
            _reconcilliationFolder = Path.Combine(_userRoot, folderName);
            #endregion

            // BackupType later decides whether an auto backup is made; AutoBackup and Migrate skip
            // it.
            _backupType = GetElement("BackupType");
            if (_backupType == "NoElement")
            {
                Logging.FSLogError(Logger.General, "BackupType element not present.");
                return ReturnResult(ImportErrors.RestoreInfoBlockBadParameter, "BackupType element not present.");
            }
            // Lower-cased and trimmed, so " Merge " becomes merge, and the sentinel is compared in
            // lower case for the same reason. Only merge and overwrite change behaviour below; any
            // other value copies the archive over the live folders without merging or moving them
            // aside.
            _reconcillationOption = GetElement("Option").ToLower().Trim();
            if (_reconcillationOption == "NoElement".ToLower())
            {
                Logging.FSLogError(Logger.General, "Option element not present.");
                return ReturnResult(ImportErrors.RestoreInfoBlockBadParameter, "Option element not present.");
            }
            // Must run before the remover and the merge, which both receive
            // _reconcillationTypeInfo.
            LoadReconcilliationData();
            var originalUserSettingsFolder = Path.Combine(_userRoot, "Settings");
            var originalSharedSettingsFolder = Path.Combine(_sharedRoot, "Settings");
            #endregion

            AlnerelArchiveExtractor alnerelArchive = new AlnerelArchiveExtractor();

            #region OpenArchive

            // Failure here means the file cannot be opened as an archive; nothing has been
            // extracted yet, so no cleanup runs.
            try
            {
                Logging.FSLogInformation(Logger.General, "Opening archive: " + _backupFileName);
                alnerelArchive.ArchivePath = _backupFileName;
                alnerelArchive.OpenArchive(true);
            }
            catch (Exception e)
            {
                Logging.FSLogError(Logger.General, _backupFileName + "is not a valid Backup. Error: " + e.Message);
                return ReturnResult(ImportErrors.NotAValidBackup, _backupFileName + "is not a valid Backup. Error: " + e.Message, e);
            }

            Logging.FSLogInformation(Logger.General, "Archive opened successfully.");
            #endregion

            #region extractArchive

            // The archive is closed on both paths; on failure the partly filled reconciliation
            // folder is deleted.
            try
            {
                Logging.FSLogInformation(Logger.General, "Extracting the archive into the reconciliation folder: " + _reconcilliationFolder);
                alnerelArchive.ExtractToFolder(_reconcilliationFolder);
                alnerelArchive.CloseArchive();
            }
            catch (Exception e)
            {
                alnerelArchive.CloseArchive();
                RemoveReconcilliationFolder();

                Logging.FSLogError(Logger.General, "Cannot extract archive in folder " + _reconcilliationFolder + " . " + e.Message);
                return ReturnResult(ImportErrors.BackupExtractionError, "Cannot extract archive in folder " + _reconcilliationFolder + " . " + e.Message, e);
            }
            Logging.FSLogInformation(Logger.General, "Extracting archive into " + _reconcilliationFolder + " successful.");

            #endregion

            #region remove retired settings

            try
            {
                Logging.FSLogInformation(Logger.General, "Removing retired settings.");
                // Built from the extracted folder and request elements, which arrive as NoElement
                // when missing; its ImportVersionType decides the branches below.
                _retiredAndIgnoredSettingsRemover = new RetiredAndIgnoredSettingsRemover(_reconcilliationFolder,
                    GetElement("Application"), GetElement("ApplicationVersion"),
                    GetElement("ScriptsFolder"), GetElement("IgnoreSettingsListFile"), _reconcillationTypeInfo);

                // A newer backup is refused outright; from this point on, any result also lists
                // ignored settings, because the remover field is now set.
                if (_retiredAndIgnoredSettingsRemover.ImportVersionType == RetiredAndIgnoredSettingsRemover.ImportFromVersionType.ImportFromNewerVersion)
                {
                    Logging.FSLogError(Logger.General, "Cannot import from a backup created using a later version of JAWS into a older version.");
                    RemoveReconcilliationFolder();
                    return ReturnResult(ImportErrors.ImportingFromNewerVersionIntoOlderVersion, "Cannot import from a backup created using a later version of JAWS into a older version.");
                }
                // Only an older backup is stripped of retired and ignored settings, and only when
                // Leasey was not detected; any other version type passes through unchanged.
                if (_retiredAndIgnoredSettingsRemover.ImportVersionType == RetiredAndIgnoredSettingsRemover.ImportFromVersionType.ImportFromOlderVersion)
                {
                    // migration process
                    if (_retiredAndIgnoredSettingsRemover.LeaseyExists)
                    {
                        Logging.FSLogError(Logger.General, "Migration of settings is not possible as Leasey software has been detected.");
                        RemoveReconcilliationFolder();
                        return ReturnResult(ImportErrors.LeaseyProductExists, "Migration of settings is not possible as Leasey software has been detected.");
                    }
                    _retiredAndIgnoredSettingsRemover.Remove();
                }
            }
            catch (Exception e)
            {
                Logging.FSLogError(Logger.General, "Cannot remove retired settings" + e.Message);
                RemoveReconcilliationFolder();
                return ReturnResult(ImportErrors.RetiredAndIgnoredSettingsRemovalFailed, "Cannot remove retired settings" + e.Message, e);
            }
            Logging.FSLogInformation(Logger.General, "Remove retired settings successful.");
            #endregion

            #region merge
            // Merging rewrites the extracted folder itself, folding live user settings and the
            // shared JFW.ini into it, so the later copy step carries the merged result.
            if (_reconcillationOption == "merge")
            {
                try
                {
                    Logging.FSLogInformation(Logger.General, "Merging settings.");
                    MergeSettings();
                    Logging.FSLogInformation(Logger.General, "Merge successful.");
                }
                catch (Exception e)
                {
                    RemoveReconcilliationFolder();
                    Logging.FSLogError(Logger.General, "Merging failed. " + _reconcilliationFolder + " . " + e.Message);
                    return ReturnResult(ImportErrors.MergeFailed, "Merging failed. " + _reconcilliationFolder + " . " + e.Message, e);
                }
            }
            #endregion

            #region Update Database

            // Database failures are only logged as warnings and the import continues.
            try
            {
                Logging.FSLogInformation(Logger.General, "Updating Database.");
                UpdateDatabase();
                Logging.FSLogInformation(Logger.General, "Database Update successful.");
            }
            catch (Exception e)
            {
                Logging.FSLogWarning(Logger.General, "Database file update failed." + e.Message);
            }
            #endregion

            #region AutoBackup

            // The auto backup runs before the lock checks and before any move, so it captures the
            // live settings; it is skipped for AutoBackup and Migrate imports and when no live
            // user Settings folder exists.
            if ((_backupType != "AutoBackup") && (_backupType != "Migrate"))
            {
                try
                {
                    // do autobackup
                    if (Directory.Exists(originalUserSettingsFolder))
                    {
                        Logging.FSLogInformation(Logger.General, "Creating auto backup data.");
                        CreateAutoBackup();
                    }
                }
                catch (Exception e)
                {
                    Logging.FSLogError(Logger.General, "Autoback creation failed." + e.Message);
                    RemoveReconcilliationFolder();
                    return ReturnResult(ImportErrors.AutobackupFailed, "Autoback creation failed." + e.Message, e);
                }
            }
            #endregion

            #region Lock Checks
            // Only IOException maps to SettingsFolderInUse; any other exception type from these
            // checks propagates out of ImportArchive.
            try
            {
                FileLockChecker.CheckForLockFilesAndThrow(originalUserSettingsFolder);
                FileLockChecker.CheckForLockFileAndThrow(Path.Combine(originalSharedSettingsFolder, "Init", "JFW.ini"));
                FileLockChecker.CheckForLockFileAndThrow(_voiceAssistantDirectory);
            }
            catch (IOException e)
            {
                Logging.FSLogError(Logger.General, "One or more files in the user settings are lock." + e.Message);
                RemoveReconcilliationFolder();
                return ReturnResult(ImportErrors.SettingsFolderInUse, "One or more files in the user settings are lock" + e.Message, e);
            }
            #endregion

            #region clean current user settings folder
            // the current settings are kept aside until the copy below succeeds
            var previousUserSettingsFolder = Path.Combine(_reconcilliationFolder, "PreviousSettings");
            // The comparison is case-sensitive, which works because the option was lower-cased.
            // Moving the live user folder into the reconciliation folder empties the target, so
            // the copy leaves exactly the archive's user settings.
            if (_reconcillationOption.Equals("overwrite"))
            {
                try
                {
                    if (Directory.Exists(originalUserSettingsFolder))
                        Directory.Move(originalUserSettingsFolder, previousUserSettingsFolder);
                }
                catch (Exception e)
                {
                    Logging.FSLogError(Logger.General, "User Settings Deletion Failed " + originalUserSettingsFolder + " . " + e.Message);
                    RemoveReconcilliationFolder();
                    return ReturnResult(ImportErrors.SettingsDeletionFailed, "User Settings Deletion Failed " + originalUserSettingsFolder + " . " + e.Message, e);
                }
            }
            #endregion

            #region move reconcilliation folder into settingsFolder
            // Copies user, then shared, then voice-assistant settings; each copy overlays files
            // onto the destination, so live files absent from the archive survive unless the
            // overwrite step moved them away.
            try
            {
                CopySettings(originalUserSettingsFolder, "UserRoot");
                CopySettings(originalSharedSettingsFolder, "SharedRoot");
                if (_voiceAssistantDirectory != "NoElementAttribute")
                    CopySettings(_voiceAssistantDirectory, "VoiceAssistantRoot");
            }
            catch (Exception e)
            {
                Logging.FSLogError(Logger.General, "Failed to copy contents from the reconciliation folder." + e.Message);
                // Restores the user folder only when the overwrite step moved it aside: the partly
                // written live folder is deleted and the saved one is moved back. Shared and
                // voice-assistant files already copied stay in place.
                if (Directory.Exists(previousUserSettingsFolder))
                {
                    if (Directory.Exists(originalUserSettingsFolder))
                        Directory.Delete(originalUserSettingsFolder, true);
                    Directory.Move(previousUserSettingsFolder, originalUserSettingsFolder);
                }
                return ReturnResult(ImportErrors.FatalMoveReconcilliationFolderToSettingsFailed, "Failed to copy contents from the reconciliation folder." + e.Message, e);
            }
            finally
            {
                // Runs after the catch has restored the user folder, and also on success, when the
                // saved PreviousSettings copy is discarded together with the extracted files.
                RemoveReconcilliationFolder();
            }
            #endregion
            Logging.FSLogInformation(Logger.General, "Import was successful.");
            return ReturnResult(ImportErrors.Success, "Import was successful.");
        }


        private void LoadReconcilliationData()
        {
            // The FileClassifier text, or NoElement when the element is missing, is handed to
            // ReconcilliationTypeInformation.
            _reconcillationTypeInfo = new ReconcilliationTypeInformation(GetElement("FileClassifier"));
        }

        private void MergeSettings()
        {
            // A Conflict value of update, in any case and with surrounding spaces, takes archive
            // values; anything else, including a missing element, keeps the user's values.
            var reconcileOption = GetElement("Conflict").ToLower().Trim() == "update"
                ? SettingsReconciler.ReconcilliationType.UpdateFromArchive
                : SettingsReconciler.ReconcilliationType.KeepUserSetting;

            var reconciler = new SettingsReconciler
            {
                UserFolder = _userRoot,
                SharedFolder = _sharedRoot,
                ReconcilliationArchiveFolder = _reconcilliationFolder,
                FileReconcilliationTypeInformation = _reconcillationTypeInfo,
                Product = GetElement("Application"),
                ReconcileOption = reconcileOption,
                ProductVersion = GetElement("ApplicationVersion")
            };
            reconciler.Reconcile();
        }

        private void CreateAutoBackup()
        {
            // Missing request elements reach the creator as the NoElement sentinel, and
            // VoiceAssistantRoot may be NoElementAttribute.
            new AutoBackupArchiveCreator
            {
                UserRoot = _userRoot,
                SharedRoot = _sharedRoot,
                VoiceAssistantRoot = _voiceAssistantDirectory,
                Application = GetElement("Application"),
                ApplicationVersion = GetElement("ApplicationVersion"),
                BackupDate = GetElement("BackupDate"),
                MachineName = GetElement("MachineName"),
                BackupFileName = GetElement("AutoBackupFile"),
                ArchiveTriggeringAutoBackup = GetElement("BackupFile"),
                SupportedLanguages = GetElement("SupportedLanguages")
            }.CreateBackup();
        }

        private void UpdateDatabase()
        {
            var dBManager = new DBManager
            {
                ReconcilationFolder = _reconcilliationFolder,
                ProductName = GetElement("Application")
            };
            dBManager.Update();
        }
        void CopySettings(string destinationSettingsFolder, string rootType)
        {
            // Schema1 archives have no SharedRoot tree, so the shared copy does nothing.
            if (Constants.archiveType == Constants.ArchiveType.Schema1 && rootType.Equals("SharedRoot"))
                return;
            string sourceSettingsFolder = string.Empty;
            // Example with Application App: under Schema2, UserRoot reads
            // <folder>\App\UserRoot\Settings and under Schema1 <folder>\App\Settings;
            // VoiceAssistantRoot reads <folder>\App\VoiceAssistantRoot in both schemas, with no
            // Settings level.
            if (rootType.Equals("VoiceAssistantRoot"))
                sourceSettingsFolder = Path.Combine(_reconcilliationFolder, GetElement("Application"), rootType);
            else sourceSettingsFolder = Constants.archiveType == Constants.ArchiveType.Schema2 ?
                   Path.Combine(_reconcilliationFolder, GetElement("Application"), rootType, "Settings") :
                   Path.Combine(_reconcilliationFolder, GetElement("Application"), "Settings");

            // A source folder missing from the archive is skipped silently, leaving the
            // destination untouched.
            if (Directory.Exists(sourceSettingsFolder))
            {
                Logging.FSLogInformation(Logger.General, "Copying contents from: " + sourceSettingsFolder + " \n to the settings folder: " + destinationSettingsFolder);
                CopyDirectory(sourceSettingsFolder, destinationSettingsFolder);
            }
        }

        /// <summary>
        /// This function removes the reconcilliation folder.
        /// </summary>
        private void RemoveReconcilliationFolder()
        {
            try
            {
                // Covers calls made before the path is set; Directory.Delete still throws if the
                // folder was never created, and that is logged rather than rethrown, so cleanup
                // never replaces the caller's result code.
                if (!string.IsNullOrEmpty(_reconcilliationFolder))
                {
                    Directory.Delete(_reconcilliationFolder, true);
                }
            }
            catch (Exception e)
            {
                Logging.FSLogError(Logger.General, "Removing reconcilliation and original settings folder failed: " + e.Message, e);
            }
        }

        #region output
        /// <summary>
        /// Every call in ImportArchive passes its own message, so the default text does not appear
        /// in import results.
        /// </summary>
        public string ReturnResult(string errorCode, string message = "Archive created successfully", Exception e = null)
        {
            // Example: ReturnResult(Success, "Import was successful.") gives <result success="yes"
            // message="Import was successful." code="Success" />; any other code sets success to
            // no.
            var result = new XElement("result");

            var successValue = "yes";
            if (errorCode != ImportErrors.Success)
            {
                successValue = "no";
            }
            var success = new XAttribute("success", successValue);
            var messageAttribute = new XAttribute("message", message);
            var code = new XAttribute("code", errorCode);

            // The exception message and stack trace go into a child ErrorException element;
            // attributes added afterwards still serialize inside the start tag.
            if (e != null)
            {
                var exceptionMessage = e.Message + Environment.NewLine;
                exceptionMessage += (e.StackTrace);
                var exception = new XElement("ErrorException", exceptionMessage);
                result.Add(exception);

            }

            result.Add(success);
            result.Add(messageAttribute);
            result.Add(code);

            // Appends ignored-settings notes whenever the remover exists, on failure results as
            // well as on success.
            AddIgnoredEntiresSection(result);

            return (result.ToString());
        }

        private void AddIgnoredEntiresSection(XElement result)
        {       
            if (_retiredAndIgnoredSettingsRemover != null)
            {
                XElement ignoredListNode = new XElement("SettingsIgnored");
                bool addSettingIgnored = false;
                bool iniMessageExists = _retiredAndIgnoredSettingsRemover.IgnoredIniFiles.Any() || _retiredAndIgnoredSettingsRemover.IgnoredIniSettings.Any();
                if (iniMessageExists)
                {
                    foreach (var ignored in _retiredAndIgnoredSettingsRemover.IgnoredIniFiles)
                    {
                        // Only entries flagged for display are reported; addSettingIgnored records
                        // whether at least one was.
                        if (ignored.ShouldDisplayMessage)
                        {
                            addSettingIgnored = true;
                            XElement ignoredNode = new XElement("Ignored");
                            var typeNode = new XAttribute("type", "file");
                            var nameNode = new XAttribute("name", ignored.Filename);
                            var messageNode = new XAttribute("Message", ignored.Message);
                            ignoredNode.Add(typeNode);
                            ignoredNode.Add(nameNode);
                            ignoredNode.Add(messageNode);
                            ignoredListNode.Add(ignoredNode);
                        }
                    }

                    foreach (var ignored in _retiredAndIgnoredSettingsRemover.IgnoredIniSettings)
                    {
                        if (ignored.ShouldDisplayMessage)
                        {
                            XElement ignoredNode = new XElement("Ignored");
                            var typeNode = new XAttribute("type", "settings");
                            // A setting is named Section.Option, so option Rate in section Speech
                            // becomes Speech.Rate.
                            var nameNode = new XAttribute("name", ignored.Section + "." + ignored.Option);
                            var messageNode = new XAttribute("Message", ignored.Message);
                            addSettingIgnored = true;
                            ignoredNode.Add(typeNode);
                            ignoredNode.Add(nameNode);
                            ignoredNode.Add(messageNode);
                            ignoredListNode.Add(ignoredNode);
                        }
                    }
                }

                bool jsbFilesMessageExists = false;
                // Removed JSB files produce a single summary entry with a fixed name rather than
                // one entry per file.
                if (!string.IsNullOrWhiteSpace(_retiredAndIgnoredSettingsRemover.IgnoredJSBFilesMessage))
                {
                    XElement ignoredNode = new XElement("Ignored");
                    var typeNode = new XAttribute("type", "jsbfile");
                    var nameNode = new XAttribute("name", "jsbfiles_removed");
                    var messageNode = new XAttribute("Message", _retiredAndIgnoredSettingsRemover.IgnoredJSBFilesMessage);
                    ignoredNode.Add(typeNode);
                    ignoredNode.Add(nameNode);
                    ignoredNode.Add(messageNode);
                    ignoredListNode.Add(ignoredNode);
                    jsbFilesMessageExists = true;
                }
                // The SettingsIgnored element is added only when it holds at least one entry.
                if (addSettingIgnored || jsbFilesMessageExists)
                    result.Add(ignoredListNode);
            }
        }
        #endregion

        private void CopyDirectory(string sourceDirPath, string destDirPath)
        {
            if (string.IsNullOrEmpty(sourceDirPath))
            {
                throw new ArgumentException("Source directory cannot be null or empty");
            }

            if (string.IsNullOrEmpty(destDirPath))
            {
                throw new ArgumentException("Destination directory cannot be null or empty");
            }
            DirectoryInfo sourceDirInfo = new DirectoryInfo(sourceDirPath);
            if (!sourceDirInfo.Exists)
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirPath);
            // The destination is created when needed, so copying into a settings folder that was
            // moved away rebuilds it.
            if (!Directory.Exists(destDirPath))
                Directory.CreateDirectory(destDirPath);

            //Copy files
            FileInfo[] files = sourceDirInfo.GetFiles();
            foreach (FileInfo file in files)
            {
                string destFileFullPath = Path.Combine(destDirPath, file.Name);
                try
                {
                    // Existing files are overwritten and destination files with no source
                    // counterpart are kept, so the copy overlays rather than replaces.
                    file.CopyTo(destFileFullPath, true);
                }
                catch(Exception ex)
                {
                    Logging.FSLogError(Logger.General, "Unable to copy file {0}, Error Message: {1}", destFileFullPath, ex);
                    // The first failing file stops the whole copy after logging, leaving the files
                    // copied so far in place; the caller's catch handles rollback.
                    throw;
                }
            }
            //Recursively Copy sub-directories
            DirectoryInfo[] directories = sourceDirInfo.GetDirectories();
            foreach (DirectoryInfo subdir in directories)
            {
                string destSubDirFullPath = Path.Combine(destDirPath, subdir.Name);
                // Recurses depth-first, mirroring each subfolder name under the destination.
                CopyDirectory(subdir.FullName, destSubDirFullPath);
            }
        }

    }
}
