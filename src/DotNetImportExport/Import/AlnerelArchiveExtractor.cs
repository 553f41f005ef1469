/*
 * Opens a zip archive read-only and reads its metadata entry as text, then keeps the file stream
 * and ZipArchive open so the archive can be extracted to a folder. OpenArchive must succeed before
 * ExtractToFolder does anything, and CloseArchive releases both handles. Every failure while
 * opening closes what was opened and throws AlnerelArchiveExtractorException. Its category
 * separates a missing or unreadable file, a file that is not a zip, and a zip lacking usable
 * metadata.
 */
using FSLogging;
using System;
using System.IO;
using System.IO.Compression;

namespace DotNetImportExport.Import
{
    /// <summary>
    /// Carries an AlnerelArchiveExtractorError category alongside the message so callers can branch
    /// on the kind of failure.
    /// </summary>
    public class AlnerelArchiveExtractorException : Exception
    {
        private readonly AlnerelArchiveExtractorError _errorType;
        public AlnerelArchiveExtractorError ErrorType { get { return _errorType; } }

        public AlnerelArchiveExtractorException(AlnerelArchiveExtractorError errorType, string message) : base(message) 
        {
            this._errorType = errorType;
        }
    }

    public class AlnerelArchiveExtractor
    {
        public string ArchivePath { get; set; }
        /// <summary>
        /// Holds the metadata text read by OpenArchive; it stays available after CloseArchive.
        /// </summary>
        public string MetadataFileData { get { return _MetadataFileData; } }

        public string UserFolder { get; set; }
        string _MetadataFileData = "";
        ZipArchive? _archive;
        FileStream? _zipToOpen;

        /// <summary>
        /// Releases the file handle if the owner never called CloseArchive.
        /// </summary>
        ~AlnerelArchiveExtractor()
        {
            CloseArchive();
        }


        /// <summary>
        /// StreamReader detects a byte-order mark and otherwise reads the entry as UTF-8.
        /// </summary>
        string GetZipFileAsString(ZipArchiveEntry entry)
        {
            using Stream stream = entry.Open();
            using StreamReader reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Returns false without extracting when no archive is open.
        /// </summary>
        public bool ExtractToFolder(string folder)
        {
            if (_archive != null)
            {
                _archive.ExtractToDirectory(folder);
                return true;   
            }
            return false;
        }

        /// <summary>
        /// Disposes the archive before the stream it wraps and nulls both, so repeated calls do
        /// nothing more; always returns true.
        /// </summary>
        public bool CloseArchive()
        {
            if (_archive != null)
            {
                _archive.Dispose();
                _archive = null;
            }
            if (_zipToOpen != null)
            {
                _zipToOpen.Dispose();   
                _zipToOpen = null;
            }
            return true;

        }
        public bool OpenArchive(bool bNeedMetadata = true)
        {
            if (String.IsNullOrEmpty(ArchivePath))
            {
                // An empty path, a missing file and a failed open all share the
                // ArchiveDoesNotExist category.
                throw (new AlnerelArchiveExtractorException(AlnerelArchiveExtractorError.ArchiveDoesNotExist, "Error"));
            }

            if (!File.Exists(ArchivePath))
            {
                throw (new AlnerelArchiveExtractorException(AlnerelArchiveExtractorError.ArchiveDoesNotExist, "Error"));                                
            }

            try
            {
                _zipToOpen = new FileStream(ArchivePath, FileMode.Open, FileAccess.Read);
            }
            catch (Exception e)
            {
                Logging.FSLogError(Logger.General, "Error Opening the archive." + e.Message);
                throw (new AlnerelArchiveExtractorException(AlnerelArchiveExtractorError.ArchiveDoesNotExist, "Error Opening the archive." + e.Message));                
            }
            
            try
            {
                // A file that is not a zip fails here, and the stream opened just above is closed
                // before throwing.
                _archive = new ZipArchive(_zipToOpen, ZipArchiveMode.Read);
            }
            catch (Exception e)
            {
                CloseArchive();
                Logging.FSLogError(Logger.General, "Not a zip file." + e.Message);
                throw (new AlnerelArchiveExtractorException(AlnerelArchiveExtractorError.ArchiveDoesNotExist, "Not a zip file." + e.Message));                
            }

            // Get metadata info
            ZipArchiveEntry? entry = null;

            try
            {
                entry = _archive.GetEntry(Constants.MetadataFileEntryName);
                if (entry == null)
                {
                    CloseArchive();
                    throw (new AlnerelArchiveExtractorException(AlnerelArchiveExtractorError.ArchiveNotAlnerelArchive, "Not a ALNEREL zip file. Does not contain BackupMetaData.txt"));                    
                }
            }
            catch (Exception e) when (!(e is AlnerelArchiveExtractorException))
            {
                CloseArchive();
                Logging.FSLogError(Logger.General, "Not a valid zip file." + e.Message);
                throw (new AlnerelArchiveExtractorException(AlnerelArchiveExtractorError.ArchiveNotAValidArchive, "Not a valid zip file." + e.Message));
            }

            _MetadataFileData = GetZipFileAsString(entry); // read previously stored file

            // An entry that exists but is empty is treated the same as a missing one.
            if (string.IsNullOrEmpty(_MetadataFileData))
            {
                CloseArchive();
                Logging.FSLogError(Logger.General, "Not a ALNEREL zip file. Empty ALNEREL data");
                throw (new AlnerelArchiveExtractorException(AlnerelArchiveExtractorError.ArchiveNotAlnerelArchive, "Not a ALNEREL zip file. Empty ALNEREL data"));
            }

            // On success the stream and archive stay open until CloseArchive.
            return true;
        }
    }
}
