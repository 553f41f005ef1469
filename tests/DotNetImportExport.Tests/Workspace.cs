/*
 * Workspace gives each test its own temporary Root, with src/ as the exporting machine and dst/ as
 * the importing one; Dispose deletes the folder and everything in it. Export builds a Files
 * request and a BackupInfo control block and passes them to the shared ArchiveRequestParser.
 * Import builds a RestoreInfo block aimed at dst/ and parses the parser's XML reply. The
 * classifier, file-type list and ignore list are constants, and each RestoreInfo call writes the
 * last two into Root.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DotNetImportExport.Export;
using Microsoft.Data.Sqlite;

namespace DotNetImportExport.Tests
{
    // A temporary folder with a source machine (src/) that exports archive.zip and a target machine (dst/) that imports it.
    public sealed class Workspace : IDisposable
    {
        /// <summary>
        /// Per-application items are grouped by application name, language-agnostic items by
        /// folder, and single-instance files by exact name; RestOfFiles takes any file that matches
        /// none of them. $userroot and $sharedroot are replaced by the root paths a caller
        /// supplies.
        /// </summary>
        public const string Classifier = @"<FileClassifier>
  <OnePerApplication>
    <Item extension=""jcf"" label=""Settings"" location=""$userroot/Settings/$lang""/>
    <Item extension=""jkm"" label=""Key Map"" location=""$userroot/Settings/$lang""/>
  </OnePerApplication>
  <LanguageAgnosticSettings><Item extension=""ini"" label=""Braille"" location=""$userroot/Settings/Braille""/></LanguageAgnosticSettings>
  <LanguageAgnosticSingleInstanceFiles>
    <Item name=""JFW.ini"" label=""JFW.ini"" location=""$sharedroot/Settings/Init""/>
    <Item name=""Global.ini"" label=""Global"" location=""$userroot/Settings""/>
  </LanguageAgnosticSingleInstanceFiles>
  <RestOfFiles label=""Other""/>
</FileClassifier>";

        /// <summary>
        /// Marks .jcf and .ini as ini-type files; the merge test shows that such files are
        /// reconciled entry by entry.
        /// </summary>
        const string FileTypes = @"<FileTypes><File extension=""jcf"" filetype=""ini""/><File extension=""ini"" filetype=""ini""/></FileTypes>";

        /// <summary>
        /// Retires Old in the Options section of default.jcf, and reports a removed .jsb file with
        /// its name put in place of {0}.
        /// </summary>
        const string IgnoreList = @"<IgnoreSettings>
  <IniEntry file=""default.jcf"" section=""Options"" name=""Old"" message=""Old is retired"" display_message=""yes""/>
  <IgnoreJSBFiles extension=""jsb"" message=""Replaced: {0}"" display_message=""yes"" format_needed=""yes""/>
</IgnoreSettings>";

        public readonly string Root = Directory.CreateTempSubdirectory("importexport").FullName;
        public readonly ArchiveRequestParser Parser = new ArchiveRequestParser();

        public Workspace()
        {
            // Creates the target's empty settings folders, so the import has a target even when a
            // test writes nothing under dst/.
            Directory.CreateDirectory(PathOf("dst/user/Settings"));
            Directory.CreateDirectory(PathOf("dst/shared/Settings"));
        }

        public string PathOf(string relative) => Path.Combine(Root, relative);

        public string Write(string relative, string text)
        {
            var path = PathOf(relative);
            // Creates the missing parent folders, and returns the full path so that callers can
            // lock the file or rewrite it as bytes.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public string Read(string relative) => File.ReadAllText(PathOf(relative));

        /// <summary>
        /// The source roots point to src/, which is how export maps each source path to a root
        /// folder in the archive; MachineName SOURCE is the value the metadata test expects.
        /// </summary>
        public XElement ControlBlock(string version) => new XElement("BackupInfo",
            new XElement("MachineName", "SOURCE"), new XElement("Application", "ALNEREL"),
            new XElement("ApplicationVersion", version), new XElement("BackupDate", "2026-12-10"),
            new XElement("BackupType", "Backup"), new XElement("SupportedLanguages", "enu"),
            new XElement("BackupFile", PathOf("archive.zip")), RootElement("UserRoot", "src/user"),
            RootElement("SharedRoot", "src/shared"), RootElement("VoiceAssistantRoot", "src/voice"));

        // Exports the given files of src/ into archive.zip, as made by the given version.
        public string Export(string version, params string[] files) => Parser.CreateArchive(
            new XElement("Files", files.Select(f => new XElement("File",
                new XAttribute("selected", "yes"), new XAttribute("path", PathOf(f))))).ToString(),
            ControlBlock(version).ToString());

        /// <summary>
        /// Every root points to dst/ and the archive is always archive.zip; the file-type and
        /// ignore files are rewritten at each call, and Write returns their paths.
        /// </summary>
        public XElement RestoreInfo(string option, string conflict = "keep", string backupType = "Backup", string version = "21.0") =>
            new XElement("RestoreInfo",
                RootElement("UserRoot", "dst/user"), RootElement("SharedRoot", "dst/shared"),
                RootElement("VoiceAssistantRoot", "dst/voice"), new XElement("BackupFile", PathOf("archive.zip")),
                new XElement("BackupType", backupType), new XElement("Option", option), new XElement("Conflict", conflict),
                new XElement("FileClassifier", Write("filetypes.xml", FileTypes)),
                new XElement("IgnoreSettingsListFile", Write("ignore.xml", IgnoreList)),
                new XElement("ScriptsFolder", PathOf("dst/shared/Scripts")), new XElement("Application", "ALNEREL"),
                new XElement("ApplicationVersion", version), new XElement("MachineName", "TARGET"),
                new XElement("BackupDate", "2026-12-10"), new XElement("AutoBackupFile", PathOf("dst/AutoBackup/auto.zip")),
                new XElement("SupportedLanguages", "enu"));

        public XElement Import(string option, string conflict = "keep", string backupType = "Backup", string version = "21.0") =>
            XElement.Parse(Parser.ImportArchive(RestoreInfo(option, conflict, backupType, version).ToString()));

        XElement RootElement(string name, string relative) => new XElement(name, new XAttribute("path", PathOf(relative)));

        /// <summary>
        /// Searches Group elements at any depth and returns their File names in document order; a
        /// group that is missing gives an empty array.
        /// </summary>
        public static string[] Files(string locationXml, string group) =>
            XElement.Parse(locationXml).Descendants("Group").Where(g => (string)g.Attribute("name") == group)
                .Elements("File").Select(f => (string)f.Attribute("name")).ToArray();

        public static long SqliteUserVersion(string path, bool create = false)
        {
            // Pooling=False closes the database file when the connection is disposed, so a pooled
            // connection cannot keep it open while the import copies it or Dispose deletes it.
            using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = create ? "CREATE TABLE Rules (Id INTEGER); PRAGMA user_version" : "PRAGMA user_version";
            return (long)command.ExecuteScalar();
        }

        public void Dispose() => Directory.Delete(Root, true);
    }
}
