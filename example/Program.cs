// Does the calling product's part: one verb a job, XML read from the files named, the library's XML printed.
using System;
using System.Collections.Generic;
using System.IO;
using DotNetImportExport;
using DotNetImportExport.Export;

const string usage = "usage: classify <userRoot> <sharedRoot> <voiceAssistantRoot> <classifier.xml> <languages> [flexibleWebShared.xml]"
    + " | export <fileSelection.xml> <controlBlock.xml> | metadata <archive.zip>"
    + " | contents <archive.zip> <classifier.xml> <languages> | import <restoreInfo.xml>";

// One parser instance serves the export, metadata and import verbs, while classify and contents
// build their own objects from the arguments.
var parser = new ArchiveRequestParser();
// With no arguments the empty string matches no case, so the default prints usage and exits with
// code 1.
switch (args.Length > 0 ? args[0] : "")
{
    case "classify" when args.Length is 6 or 7:
        var paths = new Dictionary<string, string>
        {
            ["$userroot"] = args[1],
            ["$sharedroot"] = args[2],
            ["$voiceassistantroot"] = args[3],
        };
        // The optional seventh argument is passed as the extra XML path, or an empty string when
        // absent. Languages are split on commas, so "en,de" becomes two entries.
        var classified = new UserFilesLocations(paths, args[4], args.Length > 6 ? args[6] : "", args[5].Split(','));
        Console.WriteLine(classified.Results);
        Console.WriteLine(classified.LocationDataInXML);
        break;
    case "export" when args.Length == 3:
        // Both arguments are read as file text, whereas metadata hands over the archive path
        // itself.
        Console.WriteLine(parser.CreateArchive(File.ReadAllText(args[1]), File.ReadAllText(args[2])));
        break;
    case "metadata" when args.Length == 2:
        Console.WriteLine(parser.GetArchiveMetadata(args[1]));
        break;
    case "contents" when args.Length == 4:
        var contents = new UserFilesLocationFromArchive(args[1], args[2], args[3].Split(','));
        Console.WriteLine(contents.Results);
        Console.WriteLine(contents.LocationDataInXML);
        break;
    case "import" when args.Length == 2:
        Console.WriteLine(parser.ImportArchive(File.ReadAllText(args[1])));
        break;
    // This is also reached when a known verb has the wrong argument count, because each case
    // guards its count.
    default:
        Console.Error.WriteLine(usage);
        return 1;
}
return 0;
