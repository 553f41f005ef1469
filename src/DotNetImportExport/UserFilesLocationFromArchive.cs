/*
 * Finds where an archive's user files would live. It extracts the archive to a temporary folder,
 * reads the product name and languages from the metadata entry, and passes a map of placeholders
 * to extracted folders to UserFilesLocations for classification. All work happens in the
 * constructor. Its outcome is left in Results as an XML result string, the classification in
 * LocationDataInXML with path attributes removed, and any caught exception in LastException. The
 * temporary folder is deleted recursively at the end whether the steps succeed or fail, so the
 * extracted files are not kept after construction.
 */
using DotNetImportExport.Export;
using DotNetImportExport.Import;
using FSLogging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DotNetImportExport
{
    public class UserFilesLocationFromArchive
    {
        string _tempExtractedFolder;
        string _productName;
        XDocument _metadataDocument;
        public string LocationDataInXML { get; private set; }
        public string Results { get; private set; }
        public Exception LastException { get; private set; }

        /// <summary>
        /// GetRandomFileName gives a new random name on each call, so each instance extracts into
        /// its own folder under the system temp path.
        /// </summary>
        string GetTemporaryDirectory()
        {
            string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory;
        }

        /// <summary>
        /// Stores the folder in _tempExtractedFolder before opening the archive, so the constructor
        /// can delete it even when opening or extracting fails. Returns false with LastException
        /// set on any error.
        /// </summary>
        bool ExtractArchiveToTempFolder(string archivePath)
        {
            AlnerelArchiveExtractor extractor = null;
            try
            {
                _tempExtractedFolder = GetTemporaryDirectory();
                extractor = new AlnerelArchiveExtractor() { ArchivePath = archivePath };
                extractor.OpenArchive();
                extractor.ExtractToFolder(_tempExtractedFolder);
            }
            catch (Exception exception)
            {
                LastException = exception;
                return false;
            }
            finally
            {
                // extractor is null only if the temp folder could not be created; otherwise the
                // zip file handle is released on every path.
                extractor?.CloseArchive();
            }
            return true;
        }

        /// <summary>
        /// Maps the $userroot, $sharedroot and $voiceassistantroot placeholders to folders inside
        /// the extraction.
        /// </summary>
        Dictionary<string, string> _pathsMap = new Dictionary<string, string>();
        public UserFilesLocationFromArchive(string archivePath, string filesClassifierFile, string[] languages)
        {
            try
            {
                if (!ExtractArchiveToTempFolder(archivePath))
                {
                    Logging.FSLogError(Logger.General, "Archive could not be extracted to Temporary folder.", LastException);
                    Results = Utilities.ReturnResult(UserFilesLocations.ClassificationErrors.ClassificationError, "Archive could not be extracted to Temporary folder.", LastException);
                    return;
                }

                // The metadata is read from the extracted copy of the entry; a missing or
                // malformed file lands in the general catch below.
                _metadataDocument = XDocument.Load(Path.Combine(_tempExtractedFolder, Constants.MetadataFileEntryName));

                if (!GetProductFromMetaData())
                {
                    Logging.FSLogError(Logger.General, "Could not get the product from metadata.", LastException);
                    Results = Utilities.ReturnResult(UserFilesLocations.ClassificationErrors.ClassificationError, "Could not get the product from metadata.", LastException);
                    return;
                }

                // Null means the metadata has no SupportedLanguages element or could not be read,
                // so the caller's languages are used instead.
                List<string> languagesFromMetadata = GetLanguagesFromMetadata();
                if (languagesFromMetadata == null)
                {
                    languagesFromMetadata = languages.ToList();
                }

                string flexibleWebSharedLocation = "";

                string UserRootPath = Path.Combine(_tempExtractedFolder, _productName, "UserRoot");
                string SharedRootPath = Path.Combine(_tempExtractedFolder, _productName, "SharedRoot");
                string VoiceAssistantRootPath = Path.Combine(_tempExtractedFolder, _productName, "VoiceAssistantRoot");

                // Layout detection. With temp folder T and product P, finding T\P\UserRoot or
                // T\P\SharedRoot means three separate roots. Otherwise both the user and shared
                // placeholders point at T\P itself.
                if (Directory.Exists(UserRootPath) || Directory.Exists(SharedRootPath))
                {
                    _pathsMap.Add("$userroot", UserRootPath);
                    _pathsMap.Add("$sharedroot", SharedRootPath);
                    _pathsMap.Add("$voiceassistantroot", VoiceAssistantRootPath);
                }
                else
                {
                    // this is an older archive with only 1 root folder
                    Constants.archiveType = Constants.ArchiveType.Schema1;
                    // The Schema1 value stored just above in Constants.archiveType is static and
                    // shared with other code, and nothing here resets it when a later archive has
                    // the three-root layout.
                    _pathsMap.Add("$userroot", Path.Combine(_tempExtractedFolder, _productName));
                    _pathsMap.Add("$sharedroot", Path.Combine(_tempExtractedFolder, _productName));
                    _pathsMap.Add("$voiceassistantroot", VoiceAssistantRootPath);
                }

                // The flexible web shared location is passed as an empty string.
                var fileClassifier = new UserFilesLocations(_pathsMap, filesClassifierFile, flexibleWebSharedLocation, languagesFromMetadata.ToArray());
                LocationDataInXML = RemovePathAttribute(fileClassifier.LocationDataInXML);
                Results = Utilities.ReturnResult("Success", "Archive extracted successfully");

            }
            catch (Exception e)
            {
                LastException = e;
                Logging.FSLogError(Logger.General, "General error while extracting to Temporary folder.", LastException);
                Results = Utilities.ReturnResult(UserFilesLocations.ClassificationErrors.ClassificationError, "General error while extracting to Temporary folder.", LastException);
                return;
            }
            finally
            {
                // Set as soon as GetTemporaryDirectory succeeds, so the folder is removed on every
                // later path, including the early returns above.
                if (_tempExtractedFolder != null)
                {
                    Directory.Delete(_tempExtractedFolder, true);
                }
            }
        }

        /// <summary>
        /// SetAttributeValue with null removes the attribute, so every path attribute at any depth
        /// is stripped and no temporary folder location reaches the returned XML.
        /// </summary>
        string RemovePathAttribute(string locationDataInXML)
        {
            var xdoc = XDocument.Parse(locationDataInXML);
            xdoc.Descendants().Where(e => e.Attribute("path") != null).ToList().ForEach(e => { e.SetAttributeValue("path", null); });
            return xdoc.ToString();
        }

        /// <summary>
        /// Only the first SupportedLanguages element counts. Its text is split on commas without
        /// trimming, so "en,fr" gives "en" and "fr", while "en, fr" gives "en" and " fr".
        /// </summary>
        List<string> GetLanguagesFromMetadata()
        {
            List<string> languages = null;

            try
            {
                var supportedLanguages = _metadataDocument.Descendants("SupportedLanguages");
                if (supportedLanguages.Any())
                {
                    languages = supportedLanguages.First().Value.Split(',').ToList();
                }

            }
            catch (Exception)
            {
                languages = null;
            }

            return languages;
        }

       

        /// <summary>
        /// Takes the text of the first Application element at any depth as the product folder name.
        /// It returns false when there is no such element, and sets LastException only when an
        /// exception occurred.
        /// </summary>
        bool GetProductFromMetaData()
        {
            try
            {
                var products = _metadataDocument.Descendants("Application");
                if (!products.Any())
                {
                    return false;
                }
                _productName = products.First().Value;
            }
            catch (Exception e)
            {
                LastException = e;
                return false;
            }
            return true;
        }
    }
}
