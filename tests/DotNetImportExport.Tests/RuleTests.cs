/*
 * These tests cover refusals and failure paths of export and import, plus the extractor used on
 * its own. Each test starts from an empty Workspace and writes only the files its case needs. A
 * failing import is checked for its result code and also for leaving the target's settings as they
 * were, with no extra folder beside dst/user/Settings. OneRootArchiveTests builds an archive whose
 * files lie under ALNEREL/Settings, without a root folder; reading it switches the process-wide
 * Constants.archiveType, so that class runs in a collection that is never run in parallel and puts
 * the value back.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DotNetImportExport.Import;
using Xunit;

namespace DotNetImportExport.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ExportOfAnEmptySelectionIsRefused()
        {
            using var ws = new Workspace();

            // Every File is selected="no", so nothing is chosen; the test expects
            // ArchiveRequestEmpty and no archive.zip on disk.
            var result = XElement.Parse(ws.Parser.CreateArchive(
                "<Files><File selected=\"no\" path=\"x\"/></Files>", ws.ControlBlock("21.0").ToString()));

            Assert.Equal("ArchiveRequestEmpty", (string)result.Attribute("code"));
            Assert.False(File.Exists(ws.PathOf("archive.zip")));
        }

        [Fact]
        public void AnArchiveWithoutMetadataIsNotABackup()
        {
            using var ws = new Workspace();
            // A zip with one empty entry in the usual layout but no BackupMetaData.txt.
            using (var zip = ZipFile.Open(ws.PathOf("archive.zip"), ZipArchiveMode.Create))
                zip.CreateEntry("ALNEREL/UserRoot/Settings/enu/default.jcf");

            var metadata = XElement.Parse(ws.Parser.GetArchiveMetadata(ws.PathOf("archive.zip")));
            // Import of the same zip is refused as well, as NotAValidBackup.
            var import = ws.Import("overwrite");

            Assert.Equal("no", (string)metadata.Attribute("success"));
            Assert.Equal("Not a ALNEREL zip file. Does not contain BackupMetaData.txt", (string)metadata.Attribute("message"));
            Assert.Equal("NotAValidBackup", (string)import.Attribute("code"));
        }

        [Fact]
        public void ExtractingAnArchiveReportsWhetherOneWasOpen()
        {
            using var ws = new Workspace();
            ws.Write("src/user/Settings/enu/default.jcf", "[Options]\nA=9\n");
            ws.Export("21.0", "src/user/Settings/enu/default.jcf");
            // ExtractToFolder returns false until OpenArchive is called, and true after it; the
            // extracted file keeps its path inside the archive, under out.
            var extractor = new AlnerelArchiveExtractor { ArchivePath = ws.PathOf("archive.zip") };

            Assert.False(extractor.ExtractToFolder(ws.PathOf("out")));
            extractor.OpenArchive();
            Assert.True(extractor.ExtractToFolder(ws.PathOf("out")));
            extractor.CloseArchive();
            Assert.Equal("[Options]\nA=9\n", ws.Read("out/ALNEREL/UserRoot/Settings/enu/default.jcf"));
        }

        [Fact]
        public void ARestoreInfoWithoutAUserRootIsRefused()
        {
            using var ws = new Workspace();
            var info = ws.RestoreInfo("overwrite");
            // The restore block is complete except for UserRoot, so RestoreInfoBlockBadParameter
            // is caused by that element alone.
            info.Element("UserRoot").Remove();

            var result = XElement.Parse(ws.Parser.ImportArchive(info.ToString()));

            Assert.Equal("RestoreInfoBlockBadParameter", (string)result.Attribute("code"));
        }

        /// <summary>
        /// 22.0 into 21.0 is refused as an import from a newer version; a 20.0 archive that holds a
        /// file named default leasey.jsb is refused as LeaseyProductExists.
        /// </summary>
        [Theory]
        [InlineData("22.0", "default.jcf", "ImportingFromNewerVersionIntoOlderVersion")]
        [InlineData("20.0", "default leasey.jsb", "LeaseyProductExists")]
        public void AnArchiveFromANewerVersionOrAnOlderOneWithLeaseyIsNotImported(string version, string file, string code)
        {
            using var ws = new Workspace();
            ws.Write("src/user/Settings/enu/" + file, "[Options]\nA=9\n");
            ws.Export(version, "src/user/Settings/enu/" + file);
            ws.Write("dst/user/Settings/enu/default.jcf", "[Options]\nA=1\n");

            var result = ws.Import("overwrite", version: "21.0");

            Assert.Equal(code, (string)result.Attribute("code"));
            // In both refusals the target's default.jcf keeps its A=1, and no folder is added
            // beside Settings.
            Assert.Equal("[Options]\nA=1\n", ws.Read("dst/user/Settings/enu/default.jcf"));
            Assert.Equal(new[] { ws.PathOf("dst/user/Settings") }, Directory.GetDirectories(ws.PathOf("dst/user")));
        }

        // A compiled script: its header, then the names of the scripts it uses.
        static byte[] Script(string uses)
        {
            // A 128-byte buffer: the header text at offset 0, the length of uses as a four-byte
            // BitConverter int at offset 72, and the names from offset 80, with the rest left
            // zero; "notepad.jsb\0" is 12 bytes and fills offsets 80 to 91.
            var bytes = new byte[128];
            Encoding.ASCII.GetBytes("JFW Script File\x1A").CopyTo(bytes, 0);
            BitConverter.GetBytes(uses.Length).CopyTo(bytes, 72);
            Encoding.ASCII.GetBytes(uses).CopyTo(bytes, 80);
            return bytes;
        }

        /// <summary>
        /// A shared notepad.jsb exists in the scripts folder. The user copy that names only
        /// other.jsb is expected to be removed and reported, while the one that names notepad.jsb
        /// is expected to stay.
        /// </summary>
        [Theory]
        [InlineData("other.jsb\0", false)]
        [InlineData("notepad.jsb\0", true)]
        public void AUserScriptThatASharedScriptReplacesIsRemovedUnlessItChainsToIt(string uses, bool kept)
        {
            using var ws = new Workspace();
            // Write creates the file and its folders and returns the path, and the script bytes
            // then replace the empty text.
            File.WriteAllBytes(ws.Write("src/user/Settings/enu/notepad.jsb", ""), Script(uses));
            ws.Write("dst/shared/Scripts/notepad.jsb", "shared");
            ws.Export("20.0", "src/user/Settings/enu/notepad.jsb");

            var result = ws.Import("overwrite", version: "21.0");

            Assert.Equal("Success", (string)result.Attribute("code"));
            Assert.Equal(kept, File.Exists(ws.PathOf("dst/user/Settings/enu/notepad.jsb")));
            // When nothing is removed, the reply has no SettingsIgnored element, so the
            // null-conditional yields null and no exception.
            Assert.Equal(kept ? null : "Replaced: notepad.jsb",
                (string)result.Element("SettingsIgnored")?.Element("Ignored").Attribute("Message"));
        }

        /// <summary>
        /// A locked target file stops the import as SettingsFolderInUse when the backup type is
        /// AutoBackup, and as AutobackupFailed when it is Backup. The earlier auto.zip, which holds
        /// plain text, must survive unchanged.
        /// </summary>
        [Theory]
        [InlineData("AutoBackup", "SettingsFolderInUse")]
        [InlineData("Backup", "AutobackupFailed")]
        public void ALockedUserSettingsFileStopsTheImportAndKeepsThePreviousAutoBackup(string backupType, string code)
        {
            using var ws = new Workspace();
            ws.Write("src/user/Settings/enu/default.jcf", "[Options]\nA=9\n");
            ws.Export("21.0", "src/user/Settings/enu/default.jcf");
            var locked = ws.Write("dst/user/Settings/enu/default.jcf", "[Options]\nA=1\n");
            ws.Write("dst/AutoBackup/auto.zip", "previous");

            XElement result;
            // FileShare.None holds the lock for the whole Import call, and the stream releases it
            // before the asserts read the file.
            using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None))
                result = ws.Import("overwrite", backupType: backupType);

            Assert.Equal(code, (string)result.Attribute("code"));
            Assert.Equal("[Options]\nA=1\n", ws.Read("dst/user/Settings/enu/default.jcf"));
            Assert.Equal("previous", ws.Read("dst/AutoBackup/auto.zip"));
        }

        [Fact]
        public void AnOverwriteThatCannotCopyTheArchiveKeepsTheUserSettings()
        {
            using var ws = new Workspace();
            ws.Write("src/user/Settings/enu/default.jcf", "[Options]\nA=9\n");
            ws.Write("src/shared/Settings/Init/JFW.ini", "[Init]\nJ=1\n");
            ws.Export("21.0", "src/user/Settings/enu/default.jcf", "src/shared/Settings/Init/JFW.ini");
            ws.Write("dst/user/Settings/enu/default.jcf", "[Options]\nA=1\n");
            // A plain file stands where the archive needs the Init folder, so copying JFW.ini into
            // place has to fail.
            ws.Write("dst/shared/Settings/Init", "a file where the archive has a folder");

            var result = ws.Import("overwrite", backupType: "AutoBackup");

            // The failed copy gives this fatal code, and the user's default.jcf and folder layout
            // are still expected unchanged.
            Assert.Equal("FatalMoveReconcilliationFolderToSettingsFailed", (string)result.Attribute("code"));
            Assert.Equal("[Options]\nA=1\n", ws.Read("dst/user/Settings/enu/default.jcf"));
            Assert.Equal(new[] { ws.PathOf("dst/user/Settings") }, Directory.GetDirectories(ws.PathOf("dst/user")));
        }
    }

    /// <summary>
    /// DisableParallelization keeps this collection from running at the same time as any other
    /// test.
    /// </summary>
    [CollectionDefinition(nameof(ArchiveTypeCollection), DisableParallelization = true)]
    public class ArchiveTypeCollection { }

    // Constants.archiveType is process-wide: these tests put it back and run alone.
    [Collection(nameof(ArchiveTypeCollection))]
    public class OneRootArchiveTests
    {
        [Fact]
        public void AOneRootArchiveIsListedAndImportedFromItsSettingsFolder()
        {
            using var ws = new Workspace();
            ws.Write("classifier.xml", Workspace.Classifier);
            // The database is built inside the workspace under the archive's own layout only so
            // that it can be zipped from there.
            var db = ws.PathOf("ALNEREL/Settings/enu/FlexibleWeb.db");
            Directory.CreateDirectory(Path.GetDirectoryName(db));
            Workspace.SqliteUserVersion(db, create: true);
            using (var zip = ZipFile.Open(ws.PathOf("archive.zip"), ZipArchiveMode.Create))
            {
                using (var metadata = new StreamWriter(zip.CreateEntry("BackupMetaData.txt").Open()))
                    metadata.Write(new XDocument(ws.ControlBlock("21.0")).ToString());
                zip.CreateEntryFromFile(db, "ALNEREL/Settings/enu/FlexibleWeb.db");
            }
            try
            {
                var contents = new UserFilesLocationFromArchive(ws.PathOf("archive.zip"), ws.PathOf("classifier.xml"), new[] { "enu" });
                var result = ws.Import("overwrite");

                // Listing the archive has switched the process-wide archive type to Schema1.
                Assert.Equal(Constants.ArchiveType.Schema1, Constants.archiveType);
                Assert.Equal(new[] { "FlexibleWeb.db" }, Workspace.Files(contents.LocationDataInXML, "Other"));
                Assert.Equal("Success", (string)result.Attribute("code"));
                // The file from ALNEREL/Settings lands under dst/user/Settings, and its database
                // is updated to user_version 1.
                Assert.Equal(1, Workspace.SqliteUserVersion(ws.PathOf("dst/user/Settings/enu/FlexibleWeb.db")));
            }
            finally
            {
                // This runs even when an assert fails, so later tests see Schema2 again and not
                // the Schema1 this archive set.
                Constants.archiveType = Constants.ArchiveType.Schema2;
            }
        }
    }
}
