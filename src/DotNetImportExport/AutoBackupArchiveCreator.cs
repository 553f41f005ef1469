/*
 * Builds an automatic backup archive from three root folders. CreateBackup checks the string
 * properties, makes sure the target folder exists, and points an AlnerelArchiveWriter at the
 * archive path, product name and the three named roots. It then has CreateMetadataFile write a
 * BackupInfo XML document to a temporary file, built through the shared _metaDataDocument, and
 * hands that file to the writer as its metadata. Every file under the user Settings folder, plus
 * one shared ini file and one voice assistant file, is queued before the writer produces the
 * archive, and the temporary file is deleted afterwards either way.
 */
using FSLogging;
using System.IO;
using System;
using System.Xml;

namespace DotNetImportExport
{
    internal class AutoBackupArchiveCreator
    {
        public string              BackupFileName               { get; set; }
        public string              UserRoot                     { get; set; }
        public string              SharedRoot                   { get; set; }
        public string              VoiceAssistantRoot           { get; set; }
        public string              MachineName                  { get; set; }
        public string              Application                  { get; set; }
        public string              ApplicationVersion           { get; set; }
        public string              BackupDate                   { get; set; }
        public string              SupportedLanguages           { get; set; }
        public string              ArchiveTriggeringAutoBackup  { get; set; }
        /// <summary>
        /// Built afresh by each CreateMetadataFile call; CreateMetaDataElement creates its nodes
        /// from it, so it must be set before that method runs.
        /// </summary>
        private XmlDocument        _metaDataDocument;
        /// <summary>
        /// Stays null until CreateMetadataFile has created the temporary file, which the finally
        /// block in CreateBackup relies on.
        /// </summary>
        private string             _tempMetaDataFileName = null;

        /// <summary>
        /// All properties must be set before the call; the method either returns true or throws, so
        /// callers never see false.
        /// </summary>
        public bool CreateBackup()
        {
            // Throws before anything is touched on disk when any listed value is empty or
            // SupportedLanguages is null.
            if (BackupFileName == string.Empty ||
                Application == string.Empty ||
                UserRoot == string.Empty ||
                SharedRoot == string.Empty ||
                VoiceAssistantRoot == string.Empty ||
                MachineName == string.Empty ||
                Application == string.Empty ||
                ApplicationVersion == string.Empty ||
                BackupDate == string.Empty ||
                SupportedLanguages == null)
            {
                Logging.FSLogError(Logger.General, "Preconditions to create AutoBackup file are empty or incomplete.");
                throw new System.Exception("Preconditions are empty."); 
            }

            // Any failure inside, including the folder creation error thrown below, is logged
            // again and rethrown as a new exception with the archive prefix added to its message.
            try
            {
                AlnerelArchiveWriter backupWriter = new AlnerelArchiveWriter();

                // The target folder is taken from the backup path itself, e.g. a BackupFileName of
                // backups\auto.zip yields backups.
                string backUpFolder = Path.GetDirectoryName(BackupFileName);
                try
                {
                    if (!Directory.Exists(backUpFolder))
                    {
                        Directory.CreateDirectory(backUpFolder);
                    }
                }
                catch (Exception e)
                {
                    Logging.FSLogError(Logger.General, "Cannot create autobackup folder." + e.Message);
                    throw new System.Exception("Cannot create autobackup folder." + e.Message);
                }

                // Identify the files for the backup
                backupWriter.ArchivePath = BackupFileName;
                backupWriter.ProductName = Application;
                backupWriter.AddRootPath(UserRoot, "UserRoot");
                backupWriter.AddRootPath(SharedRoot, "SharedRoot");
                backupWriter.AddRootPath(VoiceAssistantRoot, "VoiceAssistantRoot");

                Logging.FSLogInformation(Logger.General, "Creating metadata for autobackup.");
                // Must run before the next line, because it is what sets _tempMetaDataFileName.
                CreateMetadataFile();
                backupWriter.MetadataFile = _tempMetaDataFileName;

                // identify files to be exported
                var userSettingsFolder = Path.Combine(UserRoot,   "Settings");
                var sharedJfwIniFile = Path.Combine(SharedRoot,  "Settings", "Init", "JFW.ini");
                var viaActionTables = Path.Combine(VoiceAssistantRoot,  "Fusion.xaml");

                // Recursive scan, so files in nested subfolders of Settings are included; a
                // missing Settings folder throws here and ends in the outer catch.
                foreach (var userSetting in Directory.EnumerateFiles(userSettingsFolder, "*.*", SearchOption.AllDirectories))
                {
                    backupWriter.AddToArchive(userSetting);
                }
                backupWriter.AddToArchive(sharedJfwIniFile);
                backupWriter.AddToArchive(viaActionTables);

                if (!backupWriter.CreateArchive())
                    throw new System.Exception("A file to back up no longer exists.");
            }
            catch (Exception e)
            {
                Logging.FSLogError(Logger.General, "Cannot create autobackup folder." + e.Message);
                throw new System.Exception("Cannot create autobackup archive." + e.Message);
            }
            finally
            {
                // Null when the failure came before CreateMetadataFile created the file, in which
                // case there is nothing to delete.
                if (_tempMetaDataFileName != null)
                {
                    File.Delete(_tempMetaDataFileName);
                }
            }
            Logging.FSLogInformation(Logger.General, $"AutoBackup created succesfully: {BackupFileName}");
            return true;
        }

        /// <summary>
        /// Writes a BackupInfo element with eight children, six taken from the properties plus
        /// BackupType fixed to AutoBackup and an empty Comments, and saves it to a new temporary
        /// file whose path goes to _tempMetaDataFileName.
        /// </summary>
        private void CreateMetadataFile()
        {
            // Construct metadata document
            _metaDataDocument = new System.Xml.XmlDocument();

            // add the header to the config file
            XmlDeclaration xmlDeclaration = _metaDataDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
            // The document is still empty here, so root is null and InsertBefore places the
            // declaration as the first node.
            XmlElement root = _metaDataDocument.DocumentElement;
            _metaDataDocument.InsertBefore(xmlDeclaration, root);

            // add body of the xml doc.
            XmlElement backupInfoElement = (XmlElement)_metaDataDocument.AppendChild(_metaDataDocument.CreateElement("BackupInfo"));
            backupInfoElement.AppendChild(CreateMetaDataElement("MachineName", MachineName));
            backupInfoElement.AppendChild(CreateMetaDataElement("Application", Application));
            backupInfoElement.AppendChild(CreateMetaDataElement("ApplicationVersion", ApplicationVersion));
            backupInfoElement.AppendChild(CreateMetaDataElement("BackupDate", BackupDate));
            backupInfoElement.AppendChild(CreateMetaDataElement("BackupType", "AutoBackup"));
            backupInfoElement.AppendChild(CreateMetaDataElement("Comments", ""));
            backupInfoElement.AppendChild(CreateMetaDataElement("ArchiveTriggeringAutoBackup", ArchiveTriggeringAutoBackup));
            backupInfoElement.AppendChild(CreateMetaDataElement("SupportedLanguages", SupportedLanguages));
            
            // GetTempFileName creates an empty, uniquely named file that Save then overwrites.
            _tempMetaDataFileName = Path.GetTempFileName();
            _metaDataDocument.Save(_tempMetaDataFileName);
            Logging.FSLogInformation(Logger.General, "Metadata for AutoBackUp created succesfully: " + _tempMetaDataFileName);
        }

        /// <summary>
        /// The element has to come from _metaDataDocument to be appended to it, so
        /// CreateMetadataFile must assign that field first.
        /// </summary>
        private XmlElement CreateMetaDataElement(string elemName, string elementValue)
        {
            XmlElement element = _metaDataDocument.CreateElement(elemName);
            element.InnerText = elementValue;

            return element;
        }
    }
}
