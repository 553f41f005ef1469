/*
 * These tests drive the whole export and import path between two machines in one temporary folder:
 * files written under src/ are exported into archive.zip, and that archive is then listed, read
 * back or imported into dst/. Each test builds a fresh Workspace through SourceMachine, so all of
 * them start from the same seven source files plus the classifier, and the using declaration
 * deletes the folder when the test ends. Each test that reads or imports archive.zip calls Export
 * first, because the archive path in the control and restore blocks is fixed. AssertClassified
 * holds the grouping shared by the live-machine and the archive listings.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using DotNetImportExport.Export;
using Xunit;

namespace DotNetImportExport.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Lays out user settings in the enu language folder and a language-agnostic Braille
        /// folder, one shared file and one voice-assistant file, beside the empty dst/user/Settings
        /// and dst/shared/Settings folders that the Workspace constructor already made. default.jcf
        /// holds A=9 and C=3; the import tests compare restored and merged files against these
        /// values.
        /// </summary>
        static Workspace SourceMachine()
        {
            var ws = new Workspace();
            ws.Write("src/user/Settings/enu/default.jcf", "[Options]\nA=9\nC=3\n");
            ws.Write("src/user/Settings/enu/Notepad.jcf", "[Options]\nN=1\n");
            ws.Write("src/user/Settings/enu/Notepad.jkm", "[Keys]\nK=1\n");
            ws.Write("src/user/Settings/enu/custom.txt", "custom");
            ws.Write("src/user/Settings/Braille/focus.ini", "[Braille]\nB=1\n");
            ws.Write("src/shared/Settings/Init/JFW.ini", "[Init]\nJ=1\n");
            ws.Write("src/voice/Fusion.xaml", "<Fusion/>");
            // The classifier sits at the root rather than under src/, so it is never one of the
            // exported or listed user files.
            ws.Write("classifier.xml", Workspace.Classifier);
            return ws;
        }

        /// <summary>
        /// Expected grouping for the seven source files: both .jcf files and the .jkm are grouped
        /// by application, with Notepad's Settings required before its Key Map; custom.txt matches
        /// no item and falls to the Other group; the Braille .ini is listed as focus; JFW.ini keeps
        /// its full name.
        /// </summary>
        static void AssertClassified(string locationXml)
        {
            Assert.Equal(new[] { "Settings" }, Workspace.Files(locationXml, "Default"));
            Assert.Equal(new[] { "Settings", "Key Map" }, Workspace.Files(locationXml, "Notepad"));
            Assert.Equal(new[] { "custom.txt" }, Workspace.Files(locationXml, "Other"));
            Assert.Equal(new[] { "focus" }, Workspace.Files(locationXml, "Braille"));
            Assert.Equal(new[] { "JFW.ini" }, Workspace.Files(locationXml, "JFW.ini"));
        }

        [Fact]
        public void ClassifyGroupsTheUserFiles()
        {
            using var ws = SourceMachine();
            // Global.ini is added only here, so only this test checks the single-instance item
            // that lives directly in $userroot/Settings.
            ws.Write("src/user/Settings/Global.ini", "[Global]\nG=1\n");
            // The keys are the placeholders used in the classifier's location attributes; each one
            // is mapped to its source root.
            var paths = new Dictionary<string, string>
            {
                ["$userroot"] = ws.PathOf("src/user"),
                ["$sharedroot"] = ws.PathOf("src/shared"),
                ["$voiceassistantroot"] = ws.PathOf("src/voice"),
            };

            var classified = new UserFilesLocations(paths, ws.PathOf("classifier.xml"), "", new[] { "enu" });

            // Results is XML text, so a substring match on the code attribute is enough.
            Assert.Contains("code=\"Success\"", classified.Results);
            AssertClassified(classified.LocationDataInXML);
            Assert.Equal(new[] { "Global.ini" }, Workspace.Files(classified.LocationDataInXML, "Global"));
            // The live listing carries full file paths, unlike the archive listing, which must
            // have none.
            Assert.Contains(ws.PathOf("src/user/Settings/enu/Notepad.jkm"), classified.LocationDataInXML);
        }

        [Fact]
        public void ExportWritesMetadataAndEachSelectedFileUnderItsRoot()
        {
            using var ws = SourceMachine();

            // One file from each of the three roots, so the test sees each root's folder name in
            // the archive.
            var result = ws.Export("21.0", "src/user/Settings/enu/default.jcf", "src/shared/Settings/Init/JFW.ini", "src/voice/Fusion.xaml");

            Assert.Contains("code=\"Success\"", result);
            using var zip = ZipFile.OpenRead(ws.PathOf("archive.zip"));
            // The metadata entry comes first, then the files in the order requested, each with its
            // root prefix replaced by a root folder under ALNEREL; for example
            // src/shared/Settings/Init/JFW.ini becomes ALNEREL/SharedRoot/Settings/Init/JFW.ini.
            Assert.Equal(new[] { "BackupMetaData.txt", "ALNEREL/UserRoot/Settings/enu/default.jcf",
                "ALNEREL/SharedRoot/Settings/Init/JFW.ini", "ALNEREL/VoiceAssistantRoot/Fusion.xaml" },
                zip.Entries.Select(e => e.FullName));
        }

        [Fact]
        public void MetadataReturnsTheBackupInfoWithoutPaths()
        {
            using var ws = SourceMachine();
            ws.Export("21.0", "src/user/Settings/enu/default.jcf");

            var result = XElement.Parse(ws.Parser.GetArchiveMetadata(ws.PathOf("archive.zip")));

            Assert.Equal("yes", (string)result.Attribute("success"));
            var info = result.Element("BackupInfo");
            Assert.Equal("21.0", (string)info.Element("ApplicationVersion"));
            Assert.Equal("SOURCE", (string)info.Element("MachineName"));
            // The control block given to the export carried BackupFile and root paths; the
            // metadata reply must leave out these machine paths.
            Assert.Null(info.Element("BackupFile"));
            Assert.Null(info.Element("UserRoot"));
        }

        [Fact]
        public void ContentsGroupsTheArchiveFiles()
        {
            using var ws = SourceMachine();
            // Six files, every source file except Fusion.xaml, so the archive covers each group
            // that AssertClassified checks.
            ws.Export("21.0", "src/user/Settings/enu/default.jcf", "src/user/Settings/enu/Notepad.jcf",
                "src/user/Settings/enu/Notepad.jkm", "src/user/Settings/enu/custom.txt",
                "src/user/Settings/Braille/focus.ini", "src/shared/Settings/Init/JFW.ini");

            // The language list here is deu while the archive holds enu files, and the same
            // grouping is still expected.
            var contents = new UserFilesLocationFromArchive(ws.PathOf("archive.zip"), ws.PathOf("classifier.xml"), new[] { "deu" });

            Assert.Contains("code=\"Success\"", contents.Results);
            AssertClassified(contents.LocationDataInXML);
            Assert.DoesNotContain("path=", contents.LocationDataInXML);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ImportOverwriteReplacesTheUserSettings(bool userHasSettings)
        {
            using var ws = SourceMachine();
            ws.Export("21.0", "src/user/Settings/enu/default.jcf", "src/shared/Settings/Init/JFW.ini");
            // With settings, the target holds an older default.jcf and a file the archive lacks;
            // without, even the empty Settings folder made by the constructor is removed, so the
            // import has to create it.
            if (userHasSettings)
            {
                ws.Write("dst/user/Settings/enu/default.jcf", "[Options]\nA=1\nB=2\n");
                ws.Write("dst/user/Settings/enu/mine.txt", "mine");
            }
            else
                Directory.Delete(ws.PathOf("dst/user/Settings"));

            var result = ws.Import("overwrite");

            Assert.Equal("Success", (string)result.Attribute("code"));
            // An overwrite restores the archived text exactly, so B from the old file is gone and
            // nothing is merged.
            Assert.Equal("[Options]\nA=9\nC=3\n", ws.Read("dst/user/Settings/enu/default.jcf"));
            Assert.False(File.Exists(ws.PathOf("dst/user/Settings/enu/mine.txt")));
            Assert.Equal("[Init]\nJ=1\n", ws.Read("dst/shared/Settings/Init/JFW.ini"));
            // Only Settings may remain under dst/user, so no working or staging folder can be left
            // beside it.
            Assert.Equal(new[] { ws.PathOf("dst/user/Settings") }, Directory.GetDirectories(ws.PathOf("dst/user")));
        }

        /// <summary>
        /// keep expects the local A=1 to win and the local notes.txt to stay; update expects the
        /// archived A=9 and notes.txt. In both cases B, which is only local, and C, which is only
        /// archived, must be in the merged file.
        /// </summary>
        [Theory]
        [InlineData("keep", "A = 1", "mine")]
        [InlineData("update", "A = 9", "theirs")]
        public void ImportMergeReconcilesIniFilesAndKeepsOrReplacesTheRest(string conflict, string a, string notes)
        {
            using var ws = SourceMachine();
            ws.Write("src/user/Settings/enu/notes.txt", "theirs");
            ws.Export("21.0", "src/user/Settings/enu/default.jcf", "src/user/Settings/enu/notes.txt");
            ws.Write("dst/user/Settings/enu/default.jcf", "[Options]\nA=1\nB=2\n");
            ws.Write("dst/user/Settings/enu/notes.txt", "mine");

            var result = ws.Import("merge", conflict);

            Assert.Equal("Success", (string)result.Attribute("code"));
            var merged = ws.Read("dst/user/Settings/enu/default.jcf");
            // The merged file is written back as "name = value", so the expected strings have
            // spaces although the inputs have none.
            Assert.Contains(a, merged);
            Assert.Contains("B = 2", merged);
            Assert.Contains("C = 3", merged);
            Assert.Equal(notes, ws.Read("dst/user/Settings/enu/notes.txt"));
        }

        /// <summary>
        /// A 20.0 archive imported by 21.0 goes through the ignore list, in which Workspace retires
        /// Old in the Options section of default.jcf.
        /// </summary>
        [Fact]
        public void ImportFromAnOlderVersionRemovesRetiredSettings()
        {
            using var ws = SourceMachine();
            ws.Write("src/user/Settings/enu/default.jcf", "[Options]\nA=9\nOld=1\n");
            ws.Export("20.0", "src/user/Settings/enu/default.jcf");

            var result = ws.Import("overwrite", version: "21.0");

            Assert.Equal("Success", (string)result.Attribute("code"));
            // The removed setting is reported as section.name, with the message from the ignore
            // list.
            var ignored = result.Element("SettingsIgnored").Element("Ignored");
            Assert.Equal("Options.Old", (string)ignored.Attribute("name"));
            Assert.Equal("Old is retired", (string)ignored.Attribute("Message"));
            Assert.DoesNotContain("Old", ws.Read("dst/user/Settings/enu/default.jcf"));
        }

        [Fact]
        public void ImportBacksUpTheCurrentSettingsFirst()
        {
            using var ws = SourceMachine();
            ws.Export("21.0", "src/user/Settings/enu/default.jcf");
            ws.Write("dst/user/Settings/enu/default.jcf", "[Options]\nA=1\n");

            ws.Import("overwrite");

            // The AutoBackupFile path that RestoreInfo passes to the import.
            var backup = ws.PathOf("dst/AutoBackup/auto.zip");
            var info = XElement.Parse(ws.Parser.GetArchiveMetadata(backup)).Element("BackupInfo");
            Assert.Equal("AutoBackup", (string)info.Element("BackupType"));
            // The automatic backup records which archive caused it.
            Assert.Equal(ws.PathOf("archive.zip"), (string)info.Element("ArchiveTriggeringAutoBackup"));
            using var zip = ZipFile.OpenRead(backup);
            using var entry = new StreamReader(zip.GetEntry("ALNEREL/UserRoot/Settings/enu/default.jcf").Open());
            // The backup holds the target's settings as they were before the import, with A=1
            // rather than the archived A=9.
            Assert.Equal("[Options]\nA=1\n", entry.ReadToEnd());
        }

        [Fact]
        public void ImportUpdatesTheFlexibleWebDatabases()
        {
            using var ws = SourceMachine();
            // create makes the database with one table, and its user_version starts at 0; after
            // the import the test expects 1, so the import has to update the restored database.
            Assert.Equal(0, Workspace.SqliteUserVersion(ws.PathOf("src/user/Settings/enu/FlexibleWeb.db"), create: true));
            ws.Export("21.0", "src/user/Settings/enu/FlexibleWeb.db");

            var result = ws.Import("overwrite");

            Assert.Equal("Success", (string)result.Attribute("code"));
            Assert.Equal(1, Workspace.SqliteUserVersion(ws.PathOf("dst/user/Settings/enu/FlexibleWeb.db")));
        }
    }
}
