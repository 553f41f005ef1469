using FSLogDotNetCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DotNetImportExport.Export
{
    /// <summary>
    /// This class uses a file classifier XML file to do two things. 
    /// 
    /// First, this class creates an output XML file containing the required file locations to export.
    /// The class uses a dictionary reference as defined and discussed below, the file classifier XML as defined and discussed below, and
    /// optionally a path to a compendium's Flexible Web shared.xml.
    /// 
    /// The dictionary reference is a dictionary of path roots. This allows the application to abstract the actual reference to the standard paths for Toolbox and Flex
    /// to allow for translation of the path for possibly different operating systems as well as allow for 
    /// the application to use test data from the repository if needed for testing. The class uses this file dictionary to dynamically create the required file paths by 
    /// replacing the placeholders in the file class XML with keys from the dictionary.
    /// 
    /// The File Classifier XML file defines the file system locations where the application should look for user data to export, as well as any files that 
    /// may reside in the file system locations we need to explictly skip. The file system locations are defined as follows:
    /// 
    /// OnePerApplication, SharedByApplications and LanguageAgnosticSettings: every element within them carries
    /// an extension, a label and a location; all files with that extension in the location form one group.
    /// 
    /// SingleInstanceFiles and LanguageAgnosticSingleInstanceFiles: every element within them carries
    /// a name, a label and a location; the named file in the location forms one group.
    /// 
    /// RestOfFiles: its label names the group of all remaining files in the settings folders.
    /// 
    /// ItemsToIgnore: every element within it carries a type (File or Folder), a name and a location
    /// of a file or folder to exclude from export.
    /// </summary>
    public class UserFilesLocations
    {
        /// <summary>
        /// Defined error codes for this class.
        /// </summary>
        internal static class ClassificationErrors
        {
            public static string Success = "Success";
            public static string ClassificationError = "ClassificationError";
        }
        /// <summary>
        /// The file that tells us how to classify the user files. This is the XML uses as defined in the class comments.
        /// </summary>
        public string _filesClassifierFile;
        private Dictionary<string, List<FileGroup>> _fileGroupsByLanguage;
        private List<ItemToIgnore> _itemsToIgnore;
        private XElement _xmlRootFilesClassiferFile;
        private string[] _languages;
        private string _flexibleWebSharedLocation;
        private const string _langNeutralLiteral = "lang-neutral";
        private List<string> _unclassifiedFilesToIngore;

        /// <summary>
        /// The XML data containing the locations to export from as well as the exceptions we do not want to export from within those locations.
        /// </summary>
        public string LocationDataInXML { get; }
        /// <summary>
        /// Standard error and diagnostic XML
        /// </summary>
        public string Results { get; }
        private Dictionary<string, string> _pathsDictionary = new Dictionary<string, string>();

        /// <summary>
        /// The constructor for this class
        /// </summary>
        /// <param name="pathsMap">A Dictionary of placeholders for the paths as defined in the file classifier XML file.</param>
        /// <param name="filesClassifierFile">Full path of the file classifier XML file.</param>
        /// <param name="flexibleWebSharedLocation">A full path to shared.xml in Flexible Web, or empty/null if we are not exporting Flexible Web compendium.</param>
        /// <param name="languages">An array of 3 letter language identifiers for which we have to migrate data.</param>
        public UserFilesLocations(Dictionary<string, string> pathsMap, string filesClassifierFile, string flexibleWebSharedLocation, string[] languages)
        {
            try
            {
                _filesClassifierFile = filesClassifierFile;
                _languages = languages;
                _flexibleWebSharedLocation = flexibleWebSharedLocation;

                // construct a dictionary where we list the specific files that we want to export... We use this 
                // as we need to classify the results into sub-catagories within a specific classification.
                _fileGroupsByLanguage = new Dictionary<string, List<FileGroup>>();
                _itemsToIgnore = new List<ItemToIgnore>();

                // This list holds the full paths of Flexible Web shared.xml duplicates. Both
                // miscellaneous passes skip these paths.
                _unclassifiedFilesToIngore = new List<string>();

                // create empty list for each language
                foreach (var language in languages)
                {
                    // Dictionary.Add throws on a duplicate language, or on one equal to
                    // "lang-neutral". The catch below then reports ClassificationError and
                    // LocationDataInXML stays null.
                    _fileGroupsByLanguage.Add(language, new List<FileGroup>());
                }

                // The caller's dictionary is kept by reference, not copied.
                _pathsDictionary = pathsMap;

                // The neutral list holds every language agnostic group. MakeXML skips this key
                // when writing Language elements.
                _fileGroupsByLanguage.Add(_langNeutralLiteral, new List<FileGroup>());

                // Classification runs inside the constructor. Any exception that escapes it ends
                // up in the catch below.
                LocationDataInXML = GetFiles();
                Results = Utilities.ReturnResult(ClassificationErrors.Success, "Files classified successfully.", null);
            }
            catch (Exception ex)
            {
                FSLogging.Logging.FSLogError(Logger.General, "Error classifying the user files.", new object[] { ex.Message });
                Results = Utilities.ReturnResult(ClassificationErrors.ClassificationError, "Error classifying the user files.", ex);
            }
        }

        /// <summary>
        /// Starts the process that scans the input XML and classifies files to be exported.
        /// </summary>
        /// <returns>XML with the locations of the files to export.</returns>
        public string GetFiles()
        {
            //load the XML
            _xmlRootFilesClassiferFile = XElement.Load(_filesClassifierFile);

            // make the files classification list
            ClassifyFiles();

            // convert the classified dictionary into XML.
            return MakeXML();
        }

        private string MakeXML()
        {
            // This is the strucure of the output XML
            //
            // <SettingsFiles>
            //    <Language>
            //       <Group name="APPlicationname">  
            //          <File name="FileName" path="File system path to export file"/>
            //       </Group>
            //       <Group name="gr-Grek">  
            //          <File name="FileName" path="File system path to export file"/>
            //       </Group>
            //  </Language>
            // </SettingsFiles>

            var resultXML = new XElement("SettingsFiles");

            // iterate over the FileGroup definitions in dictionary by language
            foreach (var language in _fileGroupsByLanguage.Keys)
            {
                // Neutral groups are not written under any Language element. They are appended at
                // the root after all languages.
                if (language == _langNeutralLiteral)
                {
                    continue;
                }
                // New the language element
                var languageXML = new XElement("Language", new XAttribute("code", language));

                MakeOnePerApplicationFilesXML(language, languageXML);

                MakeSharedByApplicationFilesXML(language, languageXML);

                MakeSingleInstanceFileXML(language, languageXML);

                MakeMiscellaneousFilesXML(language, languageXML);

                // Now add the language element to the root if there is something to add
                if (languageXML.Nodes().Count() > 0)
                {
                    resultXML.Add(languageXML);
                }
            }
            // Agnostic settings groups are written before the agnostic miscellaneous groups, after
            // every Language element.
            MakeLanguageAgnosticFilesXML(resultXML);

            MakeLanguageAgnosticMicellaneousFilesXML(resultXML);

            return resultXML.ToString();
        }

        private void MakeLanguageAgnosticMicellaneousFilesXML(XElement root)
        {
            // iterate over the files lang agnostic miscellaneous file groups
            foreach (FileGroup group in _fileGroupsByLanguage[_langNeutralLiteral])
            {
                XElement groupElement = null;

                // This type covers both the RestOfFiles leftovers and every
                // LanguageAgnosticSingleInstanceFiles entry, so both appear here.
                if (group.GroupType == FileGroupType.LanguageAgnosticMiscellaneous)
                {
                    // define the root group element
                    groupElement = new XElement("Group",
                            new XAttribute("name", group.Name), new XAttribute("process_children", "yes"));

                    // add the files to the root
                    foreach (FileEntry file in group.Files)
                    {
                        // define the root group element
                        var fileElement = new XElement("File",
                            new XAttribute("name", file.FileName), new XAttribute("path", file.Path));

                        // add the file to the root
                        groupElement.Add(fileElement);
                    }
                    // finlly add the root element to the output XML element.
                    root.Add(groupElement);
                }
            }
        }

        private void MakeLanguageAgnosticFilesXML(XElement root)
        {
            // iterate over the files lang agnostic setting file groups
            foreach (FileGroup group in _fileGroupsByLanguage[_langNeutralLiteral])
            {
                XElement groupElement = null;
                if (group.GroupType == FileGroupType.LanguageAgnosticSettings)
                {
                    // define the root group element
                    groupElement = new XElement("Group",
                            new XAttribute("name", group.Name), new XAttribute("process_children", "yes"));

                    // add the files to the root
                    foreach (FileEntry file in group.Files)
                    {
                        // The name attribute drops the extension. "/home/u/Settings/Abc.xyz"
                        // becomes "Abc".
                        var fileName = System.IO.Path.GetFileNameWithoutExtension(file.Path);
                        // define the root group element
                        var fileElement = new XElement("File",
                            new XAttribute("name", fileName), new XAttribute("path", file.Path));

                        // add the file to the root
                        groupElement.Add(fileElement);
                    }
                    // finlly add the root element to the output XML element.
                    root.Add(groupElement);
                }
            }
        }

        private void MakeMiscellaneousFilesXML(string languageThreeLetterName, XElement languageXML)
        {
            // Now add the areas of Misc to the language XML document
            foreach (FileGroup group in _fileGroupsByLanguage[languageThreeLetterName])
            {
                XElement groupElement = null;
                if (group.GroupType == FileGroupType.Miscellaneous)
                {
                    // define the root group element
                    groupElement = new XElement("Group",
                            new XAttribute("name", group.Name), new XAttribute("process_children", "yes"));

                    // add the files to the root
                    foreach (FileEntry file in group.Files)
                    {
                        // define the root group element
                        var fileElement = new XElement("File",
                            new XAttribute("name", file.FileName), new XAttribute("path", file.Path));

                        // add the file to the root
                        groupElement.Add(fileElement);
                    }
                    // finlly add the root element to the output XML element.
                    languageXML.Add(groupElement);
                }
            }
        }

        private void MakeSharedByApplicationFilesXML(string languageThreeLetterName, XElement languageXML)
        {
            // Now add the areas of shared by applicationsto the language XML document
            foreach (FileGroup group in _fileGroupsByLanguage[languageThreeLetterName])
            {
                XElement groupElement = null;

                if (group.GroupType == FileGroupType.SharedByApplications)
                {
                    // define the root group element
                    groupElement = new XElement("Group",
                            new XAttribute("name", group.Name), new XAttribute("process_children", "yes"));

                    // add the files to the root
                    foreach (FileEntry file in group.Files)
                    {
                        // Since we are actually exporting files that are named conventions of apps used by the same file type we want to export the name of the app as the
                        // file type without the extension.
                        var fileName = System.IO.Path.GetFileNameWithoutExtension(file.Path);

                        // define the root group element
                        var fileElement = new XElement("File",
                            new XAttribute("name", fileName), new XAttribute("path", file.Path));

                        // add the file to the root
                        groupElement.Add(fileElement);
                    }
                    // finlly add the root element to the output XML element.
                    languageXML.Add(groupElement);
                }
            }
        }

        private void MakeOnePerApplicationFilesXML(string languageThreeLetterName, XElement languageXML)
        {
            // This dictionary is a sorted dictionary of FileName as the Key, and a list of FileGroups and path that store both the FileGroup and the file data.
            SortedDictionary<string, List<Tuple<FileGroup, FileEntry>>> onePerApplicationFiles = new SortedDictionary<string, List<Tuple<FileGroup, FileEntry>>>();

            // iterate over all the file groups by the language. In one per application there is only one language, so we are not concerned with 
            // the language agnostic one per application.
            // We are pivoting the data by the file name instead of the file group as we need to generate reports by the file name.
            foreach (FileGroup group in _fileGroupsByLanguage[languageThreeLetterName])
            {
                if (group.GroupType == FileGroupType.OnePerApplication)
                {
                    // iterate over the files in this file group
                    foreach (FileEntry file in group.Files)
                    {
                        // for the FileName key dictionary we just want the file name w/o any extension.
                        var key = System.IO.Path.GetFileNameWithoutExtension(file.Path);

                        // normalize the case of the key as the same file name may resides in more than one location and we need to associate items in differnet groups to the same filename.
                        key = key.ToLower();

                        // if the key does not exist, add it.
                        if (!onePerApplicationFiles.ContainsKey(key))
                        {
                            onePerApplicationFiles.Add(key, new List<Tuple<FileGroup, FileEntry>>());
                        }
                        // add the file group and its' file entry to the list.
                        onePerApplicationFiles[key].Add(new Tuple< FileGroup, FileEntry>(group, file));
                    }
                }
            }

            // Now add the pivoted data to the XML output file
            XElement defaultGroup = null;

            // first add the default items
            if (onePerApplicationFiles.ContainsKey("default"))
            {
                // Create the start element as Section default
                defaultGroup = new XElement("Group",
                                    new XAttribute("name", "Default"), new XAttribute("process_children", "yes"));

                foreach (Tuple<FileGroup, FileEntry> value in onePerApplicationFiles["default"])
                {
                    // define the root group element
                    var fileElement = new XElement("File",
                        new XAttribute("name", value.Item1.Name), new XAttribute("path", value.Item2.Path));

                    // add the file to the root
                    defaultGroup.Add(fileElement);
                }
            }

            // add the default portion of the structure to the output xml.
            languageXML.Add(defaultGroup);

            // process the remainder
            foreach (KeyValuePair<string, List<Tuple<FileGroup, FileEntry>>> item in onePerApplicationFiles)
            {
                if (item.Key == "default")
                {
                    continue;
                }
                // Create the start element as Section (default)
                // Since in the one per section the FileEntry.FileName has the extension, we will use the key that does not have the extension as the section label.
                string sectionLabel = System.IO.Path.GetFileNameWithoutExtension(item.Value[0].Item2.Path);

                // The variable is reused. Each pass builds a new group for one file name.
                defaultGroup = new XElement("Group",
                                    new XAttribute("name", sectionLabel), new XAttribute("process_children", "yes"));

                foreach (Tuple<FileGroup, FileEntry> value in item.Value)
                {
                    // define the root group element
                    var fileElement = new XElement("File",
                        new XAttribute("name", value.Item1.Name), new XAttribute("path", value.Item2.Path));

                    // add the file to the root
                    defaultGroup.Add(fileElement);
                }
                // add the new group to the language section
                languageXML.Add(defaultGroup);
            }
        }

        private void MakeSingleInstanceFileXML(string languageThreeLetterName, XElement languageXML)
        {
            // Now add the areas single instance files to the language XML document
            foreach (FileGroup group in _fileGroupsByLanguage[languageThreeLetterName])
            {
                XElement groupElement = null;
                if (group.GroupType == FileGroupType.SingleInstanceFiles)
                {
                    // define the root group element
                    groupElement = new XElement("Group",
                            new XAttribute("name", group.Name), new XAttribute("process_children", "no"));

                    // add the files to the root
                    // define the root group element
                    var fileElement = new XElement("File",
                        new XAttribute("name", group.Files[0].FileName), new XAttribute("path", group.Files[0].Path));

                    // add the file to the root
                    groupElement.Add(fileElement);
                }
                // only add groups that have something to process.
                if (groupElement != null)
                {
                    languageXML.Add(groupElement);
                }
            }
        }

        /// <summary>
        /// Gets the source file locations and exclusions from the input XML document.
        /// </summary>
        /// <returns>True once the files are classified.</returns>
		private bool ClassifyFiles()
        {
            
            // First get the exclusions
            GetItemsToIgnore();

            // classify for toolbox ans sfm.
            foreach (var language in _languages)
            {
                // Single-instance files go first because a duplicate of the Flexible Web
                // shared.xml is recorded in _unclassifiedFilesToIngore. ProcessMicellanousFiles
                // must see that list, or it would export the duplicate as a leftover file.
                ProcessSingleInstanceFiles(language);

                // 1) get one fer application files    
                ProcessOnePerApplicationFiles(language);

                // 2) Get the shared by applications
                ProccessSharedByApplications(language);

                // 3) Get the rest of the files
                ProcessMicellanousFiles(language);

            }

            // Language agnostic settings and single-instance files are classified before the
            // agnostic miscellaneous pass, which skips files already in neutral groups and whole
            // folders that hold them.
            ProcessLanguageAgnosticSettings();

            ProcessLanguageAgnosticSingleInstanceFiles();

            ProcessLanguageAgnosticMiscellaneousSettings();

            return true;
        }

        private void ProcessLanguageAgnosticMiscellaneousSettings()
        {
            try
            {
                var sharedSettingsPath = System.IO.Path.Combine(_pathsDictionary["$userroot"], "Settings");
                // If the Settings folder is missing, this throws and the catch at the end of the
                // method leaves the neutral list unchanged.
                string[] directories = System.IO.Directory.GetDirectories(sharedSettingsPath, "*.*", System.IO.SearchOption.TopDirectoryOnly);

                List<string> missingLanguageCodeFolders = new List<string>();

                // first get the folders that are not language code specific
                foreach (var directory in directories)
                {
                    var folderToCheck = directory.Split(System.IO.Path.DirectorySeparatorChar)[directory.Split(System.IO.Path.DirectorySeparatorChar).Length - 1];
                    // A folder counts as non-language only if its name differs, ignoring case,
                    // from every requested language. A folder named after a language that was not
                    // requested is therefore treated as shared settings.
                    if (!_languages.ToList().Exists(x => x.ToLower() == folderToCheck.ToLower()))
                    {
                        missingLanguageCodeFolders.Add(folderToCheck);
                    }
                }
                // Now get the files that need to be picked up.

                // The shared Settings folder.
                string sharedSettingsFolder = System.IO.Path.Combine(_pathsDictionary["$userroot"], "Settings");

                // Now add in each folder to retrieve from as combinations of the path above and the folder
                // this is a list of folders (left behind when we process language code specific items) that we now have to process to export
                List<string> folders = new List<string>();

                // the folders that already hold classified language agnostic files
                List<string> classifiedFolders = _fileGroupsByLanguage[_langNeutralLiteral]
                    .SelectMany(group => group.Files)
                    .Select(entry => System.IO.Path.GetDirectoryName(entry.Path))
                    .ToList()
                    .Select(x => x.Split(new char[] { System.IO.Path.DirectorySeparatorChar }, StringSplitOptions.None).ToList().Last())
                    .ToList();

                // the language agnostic files already classified
                List<string> classifiedFiles = _fileGroupsByLanguage[_langNeutralLiteral]
                    .SelectMany(group => group.Files).Select(entry => entry.Path.ToLower()).ToList();

                foreach (string folder in missingLanguageCodeFolders)
                {
                    if (!classifiedFolders.Exists(x => x.ToLower() == folder.ToLower()))
                    {
                        folders.Add(System.IO.Path.Combine(sharedSettingsFolder, folder));
                    }
                }

                // Now get the current root settings files.
                folders.Add(sharedSettingsFolder);
                // Exclusions that still contain "$lang" cannot be resolved without a language, so
                // only the language-free ones apply to the shared folders.
                var itemsToIgnore =
                    _itemsToIgnore.Where(x => !x.Path.Contains("$lang", StringComparison.InvariantCultureIgnoreCase))
                    .Select(x => new { x.IgnoreType, x.Path }).ToList();

                List<System.IO.FileInfo> files = new List<System.IO.FileInfo>();

                foreach (string path in folders)
                {
                    System.IO.DirectoryInfo directory = new System.IO.DirectoryInfo(path);
                    if (directory.Exists)
                    {
                        // now iterate over the con-language code specific folders in the shared user Settings folder
                        System.IO.FileInfo[] returnedfiles = directory.GetFiles("*.*", System.IO.SearchOption.TopDirectoryOnly);
                        foreach (System.IO.FileInfo file in returnedfiles)
                        {
                            var process = true;

                            // make sure that the file gets processed
                            foreach (var itemToIgnore in itemsToIgnore)
                            {
                                if (itemToIgnore.IgnoreType == ItemToIgnoreType.File)
                                {
                                    if (itemToIgnore.Path.ToLower() == file.FullName.ToLower())
                                    {
                                        process = false;
                                        break;
                                    }
                                }
                                else if (itemToIgnore.IgnoreType == ItemToIgnoreType.Folder)
                                {
                                    // Here a Folder exclusion only matches a file whose direct
                                    // parent is that folder. Only top-level files of each folder
                                    // are scanned in this pass.
                                    if (itemToIgnore.Path.ToLower() == file.DirectoryName.ToLower())
                                    {
                                        process = false;
                                        break;
                                    }
                                }
                            }
                            // Files already in a neutral group or marked as Flexible Web
                            // duplicates are dropped, comparing full paths without regard to case.
                            if (_unclassifiedFilesToIngore.Exists(x => x.ToLower() == file.FullName.ToLower()) || classifiedFiles.Contains(file.FullName.ToLower()))
                            {
                                process = false;
                            }
                            if (process)
                            {
                                files.Add(file);
                            }
                        }
                    }
                }
               if (files.Count() > 0)
                {
                    // add a FileGroup for this language
                    FileGroup miscGroup = new FileGroup(_xmlRootFilesClassiferFile.Element("RestOfFiles").Attribute("label").Value, FileGroupType.LanguageAgnosticMiscellaneous, _langNeutralLiteral);

                    // Add values
                    foreach (System.IO.FileInfo file in files)
                    {
                        miscGroup.AddFiles(new FileEntry { FileName = file.Name, Path = file.FullName });
                    }
                    _fileGroupsByLanguage[_langNeutralLiteral].Add(miscGroup);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.Write(ex);
            }
        }

        private void ProcessLanguageAgnosticSettings()
        {
            // The projection is lazy and runs in the foreach header, outside the try. A missing
            // extension, label or location attribute therefore throws out of ClassifyFiles, and
            // the constructor reports ClassificationError. Descendants() takes every nested
            // element, not just direct children.
            var classifiedFolders = _xmlRootFilesClassiferFile.Descendants("LanguageAgnosticSettings")
                 .Descendants()
                 .Select(e => new { fileExtension = e.Attribute("extension").Value, label = e.Attribute("label").Value, location = ResolvePath(e.Attribute("location").Value) });
            foreach (var values in classifiedFolders)
            {
                try
                {
                    // now iterate over the con-language code specific folders in the shared user Settings folder
                    System.IO.DirectoryInfo directory = new System.IO.DirectoryInfo(values.location);

                    if (directory.Exists)
                    {
                        System.IO.FileInfo[] files = directory.GetFiles("*." + values.fileExtension);

                        if (files.Count() != 0) // this really should never be true but if it is, we just ignore the setting
                        {
                            // add a FileGroup for this settings file type
                            FileGroup fileType = new FileGroup(values.label, FileGroupType.LanguageAgnosticSettings, _langNeutralLiteral);

                            // Add values
                            foreach (System.IO.FileInfo file in files)
                            {
                                fileType.AddFiles(new FileEntry { FileName = file.Name, Path = file.FullName });
                            }
                            _fileGroupsByLanguage[_langNeutralLiteral].Add(fileType);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.Write(ex);
                }
            }
        }

        private string ResolveLocation(string path, string language)
        {
            string pathResolved = ResolvePath(path);
            // The path placeholder is resolved before "$lang". An unresolved location stays empty,
            // since replacing "$lang" in an empty string changes nothing.
            return ResolveLanguage(pathResolved, language);
        }

        private string ResolveLanguage(string path, string language)
        {
            // "$lang" is replaced without regard to case. "/home/u/Settings/$LANG" with language
            // "abc" becomes "/home/u/Settings/abc".
            return path.Replace("$lang", language, StringComparison.OrdinalIgnoreCase);
        }

        private string ResolvePath(string path)
        {
            foreach (var key in _pathsDictionary)
            {
                // Keys are matched against the lower-cased path but are not lowered themselves, so
                // only all-lower-case keys such as "$userroot" can ever match. The first matching
                // key wins, and the replacement ignores case: with "$userroot" mapped to
                // "/home/u", "$UserRoot/Settings/$lang" becomes "/home/u/Settings/$lang".
                if (path.ToLower().Contains(key.Key))
                {
                    return path.Replace(key.Key, _pathsDictionary[key.Key], StringComparison.OrdinalIgnoreCase);
                }
            }
            // A location with no known placeholder resolves to an empty string. The DirectoryInfo
            // built from it throws inside the caller's per-entry try, so that entry is skipped.
            return string.Empty;
        }
        /// <summary>
        /// Generic method that does the following:
        /// 1) opens the input XML file and
        /// 2) gets the exceptions or items to ignore from that section of the input XML file.
        /// </summary>
        private void GetItemsToIgnore()
        {
            // The location and name are combined before placeholders are resolved. Any "$lang" is
            // left in place for ProcessMicellanousFiles to fill per language. Any type other than
            // "folder", ignoring case, is treated as File.
            IEnumerable<ItemToIgnore> results = _xmlRootFilesClassiferFile.Descendants("ItemsToIgnore")
                        .Descendants()
                        .Select(e => new ItemToIgnore()
                        {
                            IgnoreType = e.Attribute("type").Value.ToLower() == "folder" ? ItemToIgnoreType.Folder : ItemToIgnoreType.File,
                            Name = e.Attribute("name").Value,
                            Path = ResolvePath(System.IO.Path.Combine(e.Attribute("location").Value, e.Attribute("name").Value))
                        });
            // ToList runs the query now, so a missing type, name or location attribute throws
            // during classification.
            _itemsToIgnore = results.ToList();
        }
        /// <summary>
        /// This method goes into the input XML file and classifies all the one per application defined location to export
        /// contents.
        /// </summary>
        private bool ProcessOnePerApplicationFiles(string language)
        {
            // For each label defined in the input XML, get the file extension(s) and locations that define that section of the input XML we want to process.
            var classifiedFolders = _xmlRootFilesClassiferFile.Descendants("OnePerApplication")
                 .Descendants()
                 .Select(e => new { fileExtension = e.Attribute("extension").Value, label = e.Attribute("label").Value, location = ResolveLocation(e.Attribute("location").Value, language) });

            foreach (var values in classifiedFolders)
            {
                try
                {
                    // now iterate over the files in this app folder and find all the ones of type 'fileExension' and capture file name and path.
                    System.IO.DirectoryInfo directory = new System.IO.DirectoryInfo(values.location);
                    if (directory.Exists)
                    {
                        // Only files directly in the folder are matched. Each label yields at most
                        // one group per language, and only when at least one file matches.
                        System.IO.FileInfo[] files = directory.GetFiles("*." + values.fileExtension);
                        // Add only if files found
                        if (files.Count() != 0)
                        {
                            // add a FileGroup for this language
                            FileGroup appFiles = new FileGroup(values.label, FileGroupType.OnePerApplication, language);

                            // Add values
                            foreach (System.IO.FileInfo file in files)
                            {
                                appFiles.AddFiles(new FileEntry { FileName = file.Name, Path = file.FullName });
                            }
                            _fileGroupsByLanguage[language].Add(appFiles);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.Write(ex);
                }
            }

            return true;
        }
        /// <summary>
        /// Get all the sources and files that are shared by applications
        /// </summary>
        private bool ProccessSharedByApplications(string language)
        {
            // For each label defined in the input XML, get the file extension(s) and locations that define that section of the input XML we want to process.
            var classifiedFolders = _xmlRootFilesClassiferFile.Descendants("SharedByApplications")
                 .Descendants()
                 .Select(e => new { fileExtension = e.Attribute("extension").Value, label = e.Attribute("label").Value, location = ResolveLocation(e.Attribute("location").Value, language) });


            foreach (var values in classifiedFolders)
            {
                try
                {
                    // now iterate over the files in this folder location and find all the ones of type 'fileExension' and capture file name and path.
                    System.IO.DirectoryInfo directory = new System.IO.DirectoryInfo(values.location);
                    if (directory.Exists)
                    {
                        System.IO.FileInfo[] files = directory.GetFiles("*." + values.fileExtension);
                        // Add only if files found
                        if (files.Count() != 0)
                        {

                            // add a FileGroup for this language
                            FileGroup appFiles = new FileGroup(values.label, FileGroupType.SharedByApplications, language);

                            // Add values
                            foreach (System.IO.FileInfo file in files)
                            {
                                appFiles.AddFiles(new FileEntry { FileName = file.Name, Path = file.FullName });
                            }
                            _fileGroupsByLanguage[language].Add(appFiles);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.Write(ex);
                }
            }

            return true;
        }
        /// <summary>
        /// Get all the remaining files in the language settings folder that are neither classified nor ignored
        /// </summary>
        private void ProcessMicellanousFiles(string language)
        {
            try
            {
                // Construct a list of classified files
                List<string> classifiedFiles = null;
                System.IO.DirectoryInfo directory = new System.IO.DirectoryInfo(System.IO.Path.Combine(System.IO.Path.Combine(_pathsDictionary["$userroot"], "Settings"), language));
                if (!directory.Exists)
                {
                    return;
                }

                // This pass recurses into every subfolder of the language folder, unlike the
                // shared-folder pass.
                System.IO.FileInfo[] miscellaneousFiles = directory.GetFiles("*.*", System.IO.SearchOption.AllDirectories);

                if (_fileGroupsByLanguage[language] != null)
                {
                    // Create a list of classified file paths.
                    classifiedFiles = _fileGroupsByLanguage[language].SelectMany(group => group.Files).Select(entry => entry.Path).ToList();
                }
                List<System.IO.FileInfo> misc = new List<System.IO.FileInfo>();

                // Create a type, path list.
                var itemsToIgnore =
                    _itemsToIgnore.Select(x => new { x.IgnoreType, Path = ResolveLanguage(x.Path, language) }).ToList();

                // Make a new list of items left to export.
                foreach (System.IO.FileInfo file in miscellaneousFiles)
                {
                    var process = true;
                    if (classifiedFiles != null)
                    {
                        if (classifiedFiles.Exists(classifiedFile => classifiedFile.ToLower() == file.FullName.ToLower()))
                        {
                            process = false;
                        }
                    }
                    if (process)
                    {
                        var ignore = false;
                        foreach (var itemToIgnore in itemsToIgnore)
                        {
                            // process capture the file if the path is to a file and the rest of the property returns true.
                            if (itemToIgnore.IgnoreType == ItemToIgnoreType.File)
                            {
                                // File exclusions match the exact full path, ignoring case.
                                if (itemToIgnore.Path.ToLower() == file.FullName.ToLower())
                                {
                                    ignore = true;
                                }
                            }
                            else if (itemToIgnore.IgnoreType == ItemToIgnoreType.Folder)
                            {
                                // A separator is appended to both sides so that an ignored folder
                                // matches itself and everything beneath it, but not a sibling that
                                // shares its prefix. ".../Settings/abc/" matches
                                // ".../Settings/abc/x/", but not ".../Settings/abcd/".
                                if ((file.DirectoryName + System.IO.Path.DirectorySeparatorChar).ToLower().StartsWith(itemToIgnore.Path.ToLower() + System.IO.Path.DirectorySeparatorChar))
                                {
                                    ignore = true;
                                }
                            }
                        }

                        if (_unclassifiedFilesToIngore.Exists(x => x.ToLower() == file.FullName.ToLower()))
                        {
                            ignore = true;
                        }

                        if (!ignore)
                        {
                            misc.Add(file);
                        }
                    }
                }
                if (misc.Count > 0)
                {
                    // add a FileGroup for this language
                    FileGroup miscGroup = new FileGroup(_xmlRootFilesClassiferFile.Element("RestOfFiles").Attribute("label").Value, FileGroupType.Miscellaneous, language);

                    // Add values
                    foreach (System.IO.FileInfo file in misc)
                    {
                        miscGroup.AddFiles(new FileEntry { FileName = file.Name, Path = file.FullName });
                    }
                    _fileGroupsByLanguage[language].Add(miscGroup);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.Write(ex);
                // This is the only classification step that rethrows. A missing "$userroot" key, a
                // missing RestOfFiles element or an I/O failure here aborts the whole
                // classification, and the constructor reports ClassificationError with
                // LocationDataInXML left null.
                throw;
            }
            return;
        }
        /// <summary>
        /// Gets all the sources and files that are instance names. For example: Ethnologue.dat belongs to Toolbox but does not have any type of naming convention
        /// applied to the structure of the instance name since it stands using its own return type.
        /// </summary>
        private bool ProcessSingleInstanceFiles(string language)
        {
            // The shared file is looked up again for each language. A missing file, or one whose
            // lookup throws, simply disables the duplicate check.
            System.IO.FileInfo sharedFile = null;
            // See if there is a Flexible shared file to check for.
            if (!String.IsNullOrEmpty(_flexibleWebSharedLocation))
            {
                try
                {
                    if (System.IO.File.Exists(_flexibleWebSharedLocation))
                    {
                        sharedFile = new System.IO.FileInfo(_flexibleWebSharedLocation);
                    }
                }
                catch (Exception)
                {
                    sharedFile = null;
                }
            }

            var classifiedFiles = _xmlRootFilesClassiferFile.Descendants("SingleInstanceFiles")
                .Descendants()
                .Select(e => new { fileName = e.Attribute("name").Value, label = e.Attribute("label").Value, location = ResolveLocation(e.Attribute("location").Value, language) });

            foreach (var values in classifiedFiles)
            {
                try
                {
                    // now iterate over the files in this folder location and find all the ones of type 'fileExension' and capture file name and path.
                    System.IO.DirectoryInfo directory = new System.IO.DirectoryInfo(values.location);
                    if (directory.Exists)
                    {
                        // The name may match several files, but only files[0] is used.
                        System.IO.FileInfo[] files = directory.GetFiles(values.fileName); // we are assuming that only file are located here.
                        // Add only if instance-file found.
                        if (files.Count() != 0)
                        {
                            if (sharedFile != null)
                            {
                                // Now make sure we don't add the Flexible application shared file if we have one
                                if (files[0].Name.ToLower() == sharedFile.Name.ToLower())
                                {
                                    // if they are equal - then this is a duplicate of what is being used by the compendum
                                    if (FileEquals(files[0].FullName, sharedFile.FullName))
                                    {
                                        // Recording the path keeps this copy out of both
                                        // miscellaneous passes, which also check this list.
                                        _unclassifiedFilesToIngore.Add(files[0].FullName);
                                        continue;
                                    }
                                }
                            }

                            // add a FileGroup for this language
                            FileGroup appFiles = new FileGroup(values.label, FileGroupType.SingleInstanceFiles, language);
                            appFiles.AddFiles(new FileEntry { FileName = files[0].Name, Path = files[0].FullName });
                            _fileGroupsByLanguage[language].Add(appFiles);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.Write(ex);
                }
            }
            return true;
        }

        private static bool FileEquals(string fileName1, string fileName2)
        {
            // Open file for reading.
            using (var file1Handle = new System.IO.FileStream(fileName1, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                using (var file2Handle = new System.IO.FileStream(fileName2, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    // Return true if all bytes are equal.
                    return FileStreamEquals(file1Handle, file2Handle);
            }
        }

        private static bool FileStreamEquals(System.IO.Stream stream1, System.IO.Stream stream2)
        {
            const int bufferSize = 2048;

            byte[] buffer1 = new byte[bufferSize];
            byte[] buffer2 = new byte[bufferSize];

            while (true)
            {
                // Counts are compared before content, so both streams must return the same
                // sequence of read sizes. A 5000-byte file reads as 2048, 2048, 904 and then 0.
                var count1 = stream1.Read(buffer1, 0, bufferSize);
                var count2 = stream2.Read(buffer2, 0, bufferSize);

                if (count1 != count2)
                {
                    return false;
                }

                // Both streams reached their end together with every block equal.
                if (count1 == 0)
                {
                    return true;
                }

                // Take(count) limits the comparison to the bytes just read, so leftover bytes from
                // an earlier, longer read are ignored.
                if (!buffer1.Take(count1).SequenceEqual(buffer2.Take(count2)))
                {
                    return false;
                }
            }
        }

        private void ProcessLanguageAgnosticSingleInstanceFiles()
        {
            var classifiedFiles = _xmlRootFilesClassiferFile.Descendants("LanguageAgnosticSingleInstanceFiles")
                .Descendants()
                .Select(e => new { fileName = e.Attribute("name").Value, label = e.Attribute("label").Value, location = ResolvePath(e.Attribute("location").Value) });

            foreach (var values in classifiedFiles)
            {
                try
                {
                    // now look for the single named file in this folder location and capture file name and path.
                    System.IO.FileInfo file = new System.IO.FileInfo(System.IO.Path.Combine(values.location, values.fileName));
                    if (file.Exists)
                    {

                        // add a FileGroup for this language
                        FileGroup appFiles = new FileGroup(values.label, FileGroupType.LanguageAgnosticMiscellaneous, _langNeutralLiteral);
                        appFiles.AddFiles(new FileEntry { FileName = file.Name, Path = file.FullName });
                        _fileGroupsByLanguage[_langNeutralLiteral].Add(appFiles);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.Write(ex);
                }
            }
        }
    }
}
