/*
 * Cleans an exported settings archive before import by deleting INI keys and whole files named in
 * an ignore list, and by deleting binary scripts in language folders that duplicate a shared
 * script. The constructor fixes the archive settings folder from the archive schema and reads the
 * archive product version from the metadata file. It then compares major versions to set
 * ImportVersionType, collects known language folder names, loads the ignore list and checks for
 * the LEASEY script. Remove walks every file under the settings folder and sends reconcilable
 * files to key removal and all others to file removal. Results gather in the public lists and the
 * JSB message, which callers read after Remove.
 */
using FSLogging;

using IniParser.Model;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;


namespace DotNetImportExport
{
    internal class RetiredAndIgnoredSettingsRemover
    {
        internal enum ImportFromVersionType
        {
            ImportFromOlderVersion,
            ImportFromSameMajorVersion,
            ImportFromNewerVersion
        }

        /// <summary>
        /// Holds one entry per removed key, in the order found; nothing clears it, so a second
        /// Remove call adds to the earlier results.
        /// </summary>
        public List<IgnoreItemInformation.IgnoreIniSetting> IgnoredIniSettings { get; private set; } = new List<IgnoreItemInformation.IgnoreIniSetting>();

        public List<IgnoreItemInformation.IgnoreIniFile> IgnoredIniFiles { get; private set; } = new List<IgnoreItemInformation.IgnoreIniFile>();
        /// <summary>
        /// Stays null unless at least one JSB file was deleted and the ignore list asks for a
        /// message.
        /// </summary>
        public string IgnoredJSBFilesMessage { get; private set; }

        /// <summary>
        /// Set once by the constructor, and true only when the LEASEY script sits in the enu folder
        /// of the archive settings.
        /// </summary>
        public bool LeaseyExists { get; private set; }

        public ImportFromVersionType ImportVersionType { get; private set; }

        private string _archiveFolder;
        private string _installedProductName;
        private string _installedProductVersion;
        /// <summary>
        /// Equals the installed version when the metadata has no version or cannot be read, which
        /// makes the import type the same major version.
        /// </summary>
        private string _archiveProductVersion;
        private string _archiveSettingsFolder;
        private string _ignoreSettingsListFilePath;
        private string _sharedScriptsFolder;

        private IgnoreItemInformation _ignoreItemInformation;

        private ReconcilliationTypeInformation _reconcilliationTypeInformation;


        /// <summary>
        /// Bare file names without folders, joined later into the message.
        /// </summary>
        private List<string> _jsbFilesRemoved = new List<string>();

        /// <summary>
        /// Lower-cased three-letter Windows language names of every culture, used to tell language
        /// folders such as "enu" from other folders.
        /// </summary>
        private List<string> _possibleLanguageNames = new List<string>();

        public RetiredAndIgnoredSettingsRemover(string archiveFolder, string installedProductName, string installedProductVersion, 
                                                string sharedScriptsFolder, string ignoreSettingsListFilePath, 
                                                ReconcilliationTypeInformation reconcilliationTypeInformation)
        {
            _archiveFolder= archiveFolder;
            _installedProductName = installedProductName;
            _installedProductVersion = installedProductVersion;
            _reconcilliationTypeInformation = reconcilliationTypeInformation;
            _ignoreSettingsListFilePath = ignoreSettingsListFilePath;

            
            
            _sharedScriptsFolder = sharedScriptsFolder;

            // Schema2 archives nest user settings one level deeper, as
            // archive\Product\UserRoot\Settings, while other archives use
            // archive\Product\Settings.
            if(Constants.archiveType == Constants.ArchiveType.Schema2)
            {
                _archiveSettingsFolder = Path.Combine(_archiveFolder, _installedProductName, "UserRoot", "Settings");
            }
            else
            {
                _archiveSettingsFolder = Path.Combine(_archiveFolder, _installedProductName, "Settings");
            }

            // The archive version must be known before SetImportType compares it with the
            // installed version.
            GetArchiveFolderProductVersion();
            
           

            SetImportType();

            GatherLanguageNames();

            _ignoreItemInformation = new IgnoreItemInformation(_ignoreSettingsListFilePath);

            LeaseyExists = DoesScriptExists(Constants.LEASEY_SCRIPT);
        }

        public bool Remove()
        {
            if(!Directory.Exists(_archiveSettingsFolder))
            {
                // Nothing is changed in this case and all results stay empty.
                return false;
            }

            RemoveIniSettingsAndFiles();

            FormRemovedJSBFilesMessage();

            return true;
        }

        private void RemoveIniSettingsAndFiles()
        {
            foreach (string fileInArchive in Directory.EnumerateFiles(_archiveSettingsFolder, "*.*", SearchOption.AllDirectories))
            {

                if(_reconcilliationTypeInformation.IsFileReconcilable(new FileInfo(fileInArchive)))
                {
                    HandleIniSettings(fileInArchive);
                }
                else
                {
                    HandleFile(fileInArchive);
                }

            }

            // The shared JFW.ini lies outside the folder that was enumerated, so it is handled
            // explicitly and always treated as an INI file.
            if (Constants.archiveType == Constants.ArchiveType.Schema2)
            {
                string jfwSharedIni = Path.Combine(_archiveFolder, _installedProductName, "SharedRoot", "Settings", "Init", "JFW.ini");
                HandleIniSettings(jfwSharedIni);
            }
        }


        /// <summary>
        /// Returns true whenever the ignore list names the file, even if no key matched, and the
        /// file is rewritten only when at least one key was removed.
        /// </summary>
        private bool HandleIniSettings(string fileInArchive)
        {

            if(!_ignoreItemInformation.IsFileAffected(fileInArchive))
            {
                return false;
            }

            bool settingRemoved = false;
            IniParser.FileIniDataParser parser = Utilities.GetIniFileParser();
            IniData ini = parser.ReadFile(fileInArchive);
            foreach (SectionData section in ini.Sections)
            {

                // Matches are collected first and removed afterwards because removing keys from
                // section.Keys while iterating over it would break the enumeration.
                List<IgnoreItemInformation.IgnoreIniSetting> settingsToRemove = new List<IgnoreItemInformation.IgnoreIniSetting>();
                foreach (KeyData keyData in section.Keys)
                {

                    // Only the archive's major version is passed, so "12.0.345" is matched as
                    // "12".
                    IgnoreItemInformation.IgnoreIniSetting? ignoreIniSetting =  _ignoreItemInformation.IsIniSettingToBeIgnored(section.SectionName, keyData.KeyName, fileInArchive, _archiveProductVersion.Split('.')[0]);
                    if(ignoreIniSetting != null)
                    {
                        settingsToRemove.Add(ignoreIniSetting.Value);
                    }
                }

                foreach (var setting in settingsToRemove)
                {
                    settingRemoved = true;
                    section.Keys.RemoveKey(setting.Option);
                    IgnoredIniSettings.Add(setting);
                }

            }

            if (settingRemoved)
            {
                parser.WriteFile(fileInArchive, ini, Utilities.GetFileEncoding(fileInArchive));
            }

            return true;

        }

        private bool HandleFile(string fileInArchive)
        {
            FileInfo fileInfo = new FileInfo(fileInArchive);

            // A .jsb file that is not deleted as a duplicate script still falls through to the
            // ignore-list check like any other file.
            if (fileInfo.Extension.ToLower() == ".jsb" && HandleJSBFile(fileInfo))
            {
                return true;
            }

            IgnoreItemInformation.IgnoreIniFile? ignoreIniFile = _ignoreItemInformation.IsIniFileToBeIgnored(fileInArchive);

            if(ignoreIniFile != null)
            {
                File.Delete(fileInArchive);
                IgnoredIniFiles.Add(ignoreIniFile.Value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the first version parts are compared. With installed "12.1" and archive "11.5", 12
        /// &gt; 11 gives ImportFromOlderVersion, and with installed "11.0" and archive "12.0" the
        /// result is ImportFromNewerVersion. A part that is not a number falls back to the
        /// same-major result.
        /// </summary>
        private void SetImportType()
        {
            try
            {
                string[] installedVersionParts = _installedProductVersion.Split('.');
                string[] archiveVersionParts = _archiveProductVersion.Split('.');

                if(installedVersionParts[0] == archiveVersionParts[0])
                {
                    ImportVersionType = ImportFromVersionType.ImportFromSameMajorVersion;
                }
                else
                {
                    if(int.Parse(installedVersionParts[0]) > int.Parse(archiveVersionParts[0]))
                    {
                        ImportVersionType = ImportFromVersionType.ImportFromOlderVersion;
                    }
                    else
                    {
                        ImportVersionType= ImportFromVersionType.ImportFromNewerVersion;
                    }
                }

            }
            catch (Exception ex)
            {
                Logging.FSLogError(Logger.General, "Set Import type failed." + ex.Message);
                ImportVersionType = ImportFromVersionType.ImportFromSameMajorVersion;
            }
        }

        private void GetArchiveFolderProductVersion()
        {
            try
            {
                // Takes the first ApplicationVersion element found anywhere in the metadata
                // document.
                IEnumerable<XElement> versions = from element in XDocument.Load(Path.Combine(_archiveFolder, Constants.MetadataFileEntryName)).Descendants("ApplicationVersion")
                                                          select element;
                if(versions.Any())
                {
                    _archiveProductVersion = versions.First().Value;
                }
                else
                {
                    _archiveProductVersion = _installedProductVersion;
                }

            }
            catch(Exception ex)
            {
                Logging.FSLogError(Logger.General, "Cannot get archive product version." +ex)   ;
                _archiveProductVersion = _installedProductVersion;
            }
        }


        private bool HandleJSBFile(FileInfo fileInArchive)
        {
            if(!IsFileInLanguageFolder(fileInArchive))
            { 
                return false; 
            }

            // The archive copy is deleted only when a file with the same name exists in the shared
            // scripts folder and the archive copy is not chained; a chained copy is kept.
            if(File.Exists(GetSharedScriptName(fileInArchive)) && !FileIsChained(fileInArchive))
            {
                _jsbFilesRemoved.Add(fileInArchive.Name);
                File.Delete(fileInArchive.FullName);
                return true;
            }

            return false;
        }

        private string GetSharedScriptName(FileInfo fileInArchive)
        {
            return Path.Combine(_sharedScriptsFolder, fileInArchive.Name);
        }

        private bool FileIsChained(FileInfo fileInArchive)
        {
            BinaryScriptFileInfo binaryScriptFileInfo = new BinaryScriptFileInfo(fileInArchive.FullName);
            
            // Both conditions are needed, so a chaining script with any other Version counts as
            // unchained and may be deleted.
            if(binaryScriptFileInfo.ChainsToSharedFile && binaryScriptFileInfo.Version == 0)
            {
                return true;
            }
            return false;
        }

        private void FormRemovedJSBFilesMessage()
        {
            if(!_jsbFilesRemoved.Any())
            {
                return;
            }

            // With FormatNeeded, the comma-joined names such as "a.jsb,b.jsb" replace placeholder
            // {0} in the configured message; otherwise the message is used as written.
            IgnoreItemInformation.IgnoreJSBFiles? ignoreJSBFiles = _ignoreItemInformation.IsJSBFileToBeIgnored();

            if(ignoreJSBFiles!= null)
            {
                if(ignoreJSBFiles.Value.ShouldDisplayMessage)
                {
                    string namesOfFiles = String.Join(",", _jsbFilesRemoved);

                    if (ignoreJSBFiles.Value.FormatNeeded) 
                    {

                        IgnoredJSBFilesMessage = String.Format(ignoreJSBFiles.Value.Message, namesOfFiles);
                    }
                    else
                    {
                        IgnoredJSBFilesMessage = ignoreJSBFiles.Value.Message;
                    }
                }
            }
        }

        private void GatherLanguageNames()
        {
            CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.AllCultures);
            foreach (CultureInfo culture in cultures)
            {
                // Cultures can share a name, so duplicates are added; this has no effect on the
                // Contains lookup.
                _possibleLanguageNames.Add(culture.ThreeLetterWindowsLanguageName.ToLower());
            }

        }

        private bool IsFileInLanguageFolder(FileInfo fileInArchive)
        {
            // Example: with settings folder C:\a\P\Settings, a parent of C:\a\P\Settings\enu
            // leaves "enu", which passes every check. Both sides are lower-cased, so letter case
            // in paths does not matter.
            string parentDirectory = fileInArchive.Directory.FullName.ToLower();
            string languageFolderName = null;

            if (parentDirectory.StartsWith(_archiveSettingsFolder.ToLower()))
            {
                languageFolderName = parentDirectory.Replace(_archiveSettingsFolder.ToLower() + Path.DirectorySeparatorChar, "");
            }

            if (String.IsNullOrWhiteSpace(languageFolderName))
            {
                return false;
            }

            // A file directly in Settings leaves the whole path unchanged, which splits into many
            // parts and is rejected. A file in Settings\enu\sub gives two parts and is also
            // rejected.
            string[] foldersAfterSettings = languageFolderName.Split(Path.DirectorySeparatorChar);
            if(foldersAfterSettings.Length != 1)
            {
                return false;
            }

            if(foldersAfterSettings[0].Length != 3)
            {
                return false;
            }

            if (!_possibleLanguageNames.Contains(foldersAfterSettings[0].ToLower()))
            {
                return false;
            }
            
            return true;
        }

        private bool DoesScriptExists(string scriptToDetect)
        {
            try
            {
                if(!Directory.Exists(_archiveSettingsFolder))
                {
                    return false;
                }
                // Only the enu language folder is searched, and any exception is logged and
                // reported as false.
                string scriptPath = Path.Combine(Path.Combine(_archiveSettingsFolder, "enu"), scriptToDetect);
                if (File.Exists(scriptPath))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logging.FSLogError(Logger.General, "Script exists" + ex.Message);
            }
            return false;
        }


    }
}
