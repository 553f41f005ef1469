/*
 * Holds shared names and the layout switch archiveType, a static field defaulting to Schema2 that
 * import code reads to locate settings inside an extracted archive.
 */
namespace DotNetImportExport
{
    public static class Constants
    {
        /// <summary>
        /// This version indicates if the schema for the archive being imported.
        /// </summary>
        public static ArchiveType archiveType = ArchiveType.Schema2;
        public const string JSAY_SCRIPT = "jsay.jsb";
        public const string LEASEY_SCRIPT = "default leasey.jsb";
        public const string USER_ROOT = "$userroot";
        public const string SHARED_ROOT = "$sharedroot";
        public const string VOICEASSISTANT_ROOT = "$voiceassistantroot";
        public const string MetadataFileEntryName = "BackupMetaData.txt";

        #region Enums
        /// <summary>
        /// Schema1 archives carry no shared-root settings, so shared copying and shared
        /// reconciliation are skipped for them.
        /// </summary>
        public enum ArchiveType { Schema1=0, Schema2=1 }

        #endregion

    }
}
