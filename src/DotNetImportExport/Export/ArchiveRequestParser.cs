/*
 * Turns an export request into a zip archive and answers each call with an XML result string built
 * by Utilities.ReturnResult. The request is an XML file selection plus an XML control block.
 * CreateArchive runs fixed stages: parse the selection, write a trimmed copy of the control block
 * to a temp file as metadata, and read the product, archive path and three root paths into an
 * AlnerelArchiveWriter. It then queues the selected files and writes the archive. Each stage has
 * its own catch and error code, and the first failure returns at once. GetArchiveMetadata reads
 * the BackupInfo block back out of an existing archive, and ImportArchive passes restore requests
 * to ImportArchiveRequestParser.
 */
using DotNetImportExport.Import;
using FSLogging;
using IniParser;
using IniParser.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DotNetImportExport.Export
{
    public class ArchiveRequestParser
    {
        /// <summary>
        /// These strings become the code attribute of the result; only Success yields
        /// success="yes".
        /// </summary>
        private static class ExportErrors
        {
            public static string Success = "Success";
            public static string ArchiveRequestEmpty = "ArchiveRequestEmpty";
            public static string ArchiveRequestParsingError = "ArchiveRequestParsingError";
            public static string MetadataFileCreationError = "MetadataFileCreationError";
            public static string FileInRequestDoesNotExist = "FileInRequestDoesNotExist";
            public static string ArchiveRequestCreationError = "ArchiveRequestCreationError";
            public static string ArchiveRequestLockFiles = "ArchiveRequestLockFiles";
        }

        /// <summary>
        /// Path of the temp metadata file. It is set by createMetadataFile and deleted both at the
        /// end of CreateArchive and by the finalizer.
        /// </summary>
        string _tempMetaDataFileName;

        /// <summary>
        /// File.Delete does not throw for a file that is already gone, so this is harmless after
        /// CreateArchive removed it. It also clears the file left behind when CreateArchive returns
        /// early after the metadata stage.
        /// </summary>
        ~ArchiveRequestParser()
        {
            try
            {
                if (!String.IsNullOrEmpty(_tempMetaDataFileName))
                {
                    File.Delete(_tempMetaDataFileName);
                }
            }
            catch (System.IO.IOException)
            {
                // shouldnt need to catch anything now we are using Path.GetTempFileName()
            }

        }

        /// <summary>
        /// Removes every element named UserRoot, BackupFile, SharedRoot or VoiceAssistantRoot at
        /// any depth, so the stored metadata keeps the rest of the control block without those
        /// elements. Always returns true; parse or save failures surface as exceptions.
        /// </summary>
        bool createMetadataFile(string controlBlock)
        {
            XDocument doc = XDocument.Parse(controlBlock);

            doc.Descendants().Where(e => e.Name == "UserRoot" || e.Name == "BackupFile" || e.Name == "SharedRoot" || e.Name == "VoiceAssistantRoot").Remove();

            // Path.GetTempFileName creates an empty file with a unique name, which Save then
            // overwrites.
            _tempMetaDataFileName = Path.GetTempFileName();
            doc.Save(_tempMetaDataFileName);

            return true;
        }

        public string CreateArchive(string fileSelection, string controlBlock)
        {
            Logging.FSLogInformation(Logger.General, "Creating archive.");

            IEnumerable<XElement> selectedFiles;
            AlnerelArchiveWriter archiveWriter = new AlnerelArchiveWriter();

            try
            {
                Logging.FSLogInformation(Logger.General, "Parsing file selection:" + fileSelection);
                // Parse and add files to archive
                XDocument doc = XDocument.Parse(fileSelection);

                // The query is lazy: Any() evaluates it only up to the first match, and the
                // foreach further down runs it again. A File element without a selected attribute
                // throws when reached. It is reported as a parsing error if met here, or as
                // ArchiveRequestCreationError if only met in the later loop.
                selectedFiles = from file in doc.Descendants("File") where file.Attribute("selected").Value == "yes" select file;
                if (!selectedFiles.Any())
                {
                    Logging.FSLogError(Logger.General, "No files selected to add in the archive.");
                    return Utilities.ReturnResult(ExportErrors.ArchiveRequestEmpty, "No files selected to add in the archive.");
                }
            }
            catch (Exception e)
            {
                Logging.FSLogError(Logger.General, "Cannot parse file selection." + e.Message);
                return Utilities.ReturnResult(ExportErrors.ArchiveRequestParsingError, "Cannot parse file selection." + e.Message, e);
            }

            Logging.FSLogInformation(Logger.General, "File selection parsed successfully.");

            try
            {
                Logging.FSLogInformation(Logger.General, "Creating Metadata file:" + controlBlock);
                // Create temp metadata file
                createMetadataFile(controlBlock);
            }
            catch (Exception e)
            {
                Logging.FSLogError(Logger.General, "Cannot create Metadata file." + e.Message);
                return Utilities.ReturnResult(ExportErrors.MetadataFileCreationError, "Cannot create Metadata file." + e.Message, e);
            }
            Logging.FSLogInformation(Logger.General, "Metadata file created succesfully: " + _tempMetaDataFileName);
            try
            {
                Logging.FSLogInformation(Logger.General, "Parsing file selection's control block:" + controlBlock);

                // Extract control block info 
                XDocument controlBlocksDoc = XDocument.Parse(controlBlock);

                // Add control block info to archive object (will be writtnen when archive created)
                archiveWriter.ProductName = controlBlocksDoc.Root.Element("Application").Value;
                // The BackupFile text becomes the output archive path, while the roots come from
                // path attributes. A missing element or attribute throws NullReferenceException,
                // which is reported as ArchiveRequestParsingError.
                archiveWriter.ArchivePath = controlBlocksDoc.Root.Element("BackupFile").Value;
                // The second argument is the folder name used inside the archive for files under
                // that root.
                archiveWriter.AddRootPath(controlBlocksDoc.Root.Element("UserRoot").Attribute("path").Value, "UserRoot");
                archiveWriter.AddRootPath(controlBlocksDoc.Root.Element("SharedRoot").Attribute("path").Value, "SharedRoot");
                archiveWriter.AddRootPath(controlBlocksDoc.Root.Element("VoiceAssistantRoot").Attribute("path").Value, "VoiceAssistantRoot");
                archiveWriter.MetadataFile = _tempMetaDataFileName;
            }
            catch (Exception e)
            {
                Logging.FSLogError(Logger.General, "Cannot parse file selection's Control Block." + e.Message);
                return Utilities.ReturnResult(ExportErrors.ArchiveRequestParsingError, "Cannot parse file selection's Control Block." + e.Message, e);
            }

            Logging.FSLogInformation(Logger.General, "File selection's control block parsed successfully.");

            try
            {
                Logging.FSLogInformation(Logger.General, "Adding selected files to archive.");

                // Extract info from selected files
                foreach (var file in selectedFiles)
                {
                    // The first missing file stops the loop and returns FileInRequestDoesNotExist;
                    // files already queued are dropped along with the writer.
                    if (!archiveWriter.AddToArchive(file.Attribute("path").Value))
                    {
                        Logging.FSLogError(Logger.General, "File does not exist : " + file.Attribute("path").Value);
                        return Utilities.ReturnResult(ExportErrors.FileInRequestDoesNotExist, "File does not exist : " + file.Attribute("path").Value);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.FSLogError(Logger.General, "Archive Request cannot be created." + e.Message);
                return Utilities.ReturnResult(ExportErrors.ArchiveRequestCreationError, "Archive Request cannot be created." + e.Message, e);
            }

            Logging.FSLogInformation(Logger.General, "Selected files added to archive successfully.");

            // Create archive
            try
            {
                Logging.FSLogInformation(Logger.General, "Creating archive file.");

                // False means a file disappeared between queueing and writing. It is turned into
                // an exception so that it is reported as ArchiveRequestCreationError.
                if (!archiveWriter.CreateArchive())
                    throw new Exception("A selected file no longer exists.");
            }
            catch (IOException e)
            {
                // This catch must stay ahead of the general one: any IOException raised while
                // writing the archive is reported as ArchiveRequestLockFiles rather than
                // ArchiveRequestCreationError.
                Logging.FSLogError(Logger.General, "Archive Request cannot be created because one or more files are locked." + e.Message);
                return Utilities.ReturnResult(ExportErrors.ArchiveRequestLockFiles, "Archive Request cannot be created." + e.Message, e);
            }
            catch (Exception e)
            {
                Logging.FSLogError(Logger.General, "Archive Request cannot be created." + e.Message);
                return Utilities.ReturnResult(ExportErrors.ArchiveRequestCreationError, "Archive Request cannot be created." + e.Message, e);
            }
            finally
            {
                // Covers only this last stage; the earlier returns skip it and leave deletion to
                // the finalizer.
                File.Delete(_tempMetaDataFileName);
            }

            Logging.FSLogInformation(Logger.General, "Export was successful.");

            return Utilities.ReturnResult(ExportErrors.Success);
        }

        /// <summary>
        /// Builds the result by text substitution: the message is XML-escaped, but metadata is
        /// inserted as raw markup, so it appears as child XML. Example: success gives &lt;result
        /// success="yes" message="Metadata available"&gt;&lt;BackupInfo
        /// ...&gt;...&lt;/BackupInfo&gt;&lt;/result&gt;.
        /// </summary>
        static string ReturnArchiveMetadataResult(string metadata, bool success = true, string message = "Metadata available")
        {
            string metaDataResult = "<result success=\"%1\" message=\"%2\">%3</result>";
            return metaDataResult.Replace("%1", success ? "yes" : "no").Replace("%2", System.Security.SecurityElement.Escape(message)).Replace("%3", metadata);
        }

        public string GetArchiveMetadata(string archivePath)
        {
            // OpenArchive copies the metadata text into MetadataFileData, so the archive can be
            // closed right away and the text still read afterwards.
            AlnerelArchiveExtractor vfoarch = new AlnerelArchiveExtractor();
            vfoarch.ArchivePath = archivePath;
            try
            {
                vfoarch.OpenArchive();
            }
            catch(Exception e)
            {
                // CloseArchive checks each handle for null, so it can be called after a partly
                // failed open.
                vfoarch.CloseArchive();
                Logging.FSLogError(Logger.General, "Unable to open the archive." + e.Message);
                return ReturnArchiveMetadataResult("", false, e.Message);
            }
            vfoarch.CloseArchive();

            // Checking well-formedness first keeps XDocument.Parse below from throwing on corrupt
            // metadata.
            if (!Utilities.IsValidXML(vfoarch.MetadataFileData))
            {
                Logging.FSLogError(Logger.General, "Metadata file is corrupted and is not a valid XML.");

                return ReturnArchiveMetadataResult("", false, "Metadata file is corrupted and is not a valid XML.");
            }

            // Exactly one BackupInfo element at any depth is required, and only that element is
            // returned, not the whole metadata.
            var backupInfo = from metadata in XDocument.Parse(vfoarch.MetadataFileData).Descendants("BackupInfo") select metadata;
            if (backupInfo.Count() != 1) {
                Logging.FSLogError(Logger.General, "Metadata file does not have a BackupInfo block or has more than one block.");

                return ReturnArchiveMetadataResult("", false, "Metadata file does not have a BackupInfo block or has more than one block.");
            }

            return ReturnArchiveMetadataResult(backupInfo.First().ToString());

        }

        /// <summary>
        /// Pure delegation, with a new parser created for each call.
        /// </summary>
        public string ImportArchive(string restoreInfo)
        {
            ImportArchiveRequestParser requestParser = new ImportArchiveRequestParser();

            return requestParser.ImportArchive(restoreInfo);
        }


    }
}
