/*
 * Decides whether a file is reconcilable using an XML settings file that is loaded once in the
 * constructor. Each File element with a name or extension attribute becomes a lookup entry, true
 * only when its filetype is "ini". Lookups try the file name before the extension.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DotNetImportExport
{
    internal class ReconcilliationTypeInformation
    {
        private Dictionary<string, bool> _fileNameReconcilable;
        private Dictionary<string, bool> _fileExtensionsReconcilable;

        public ReconcilliationTypeInformation(string fileClassifier)
        {
            XElement settingsList = XElement.Load(fileClassifier);

            // Keys are lowercased so matching ignores case; two File elements with the same name
            // make ToDictionary throw.
            _fileNameReconcilable = (from x in settingsList.Descendants("File")
                                         where x.Attribute("name") != null
                                         select new {
                                             Name = x.Attribute("name"),
                                             ReconcilliationType = x.Attribute("filetype")
                                         })
                                             .ToDictionary(x=> x.Name.Value.ToLower(), x => x.ReconcilliationType.Value == "ini");

            // The dot prefix matches FileInfo.Extension, which includes it: extension="txt" is
            // stored as ".txt" and matches notes.TXT.
            _fileExtensionsReconcilable = (from x in settingsList.Descendants("File")
                                           where x.Attribute("extension") != null
                                           select new
                                           {
                                               Extension = x.Attribute("extension"),
                                               ReconcilliationType = x.Attribute("filetype")
                                           })
                                             .ToDictionary(x => "."+x.Extension.Value.ToLower(), x => x.ReconcilliationType.Value == "ini");


        }

        public bool IsFileReconcilable(FileInfo userFile)
        {
            // A name entry wins even when false, overriding an "ini" extension entry; files
            // matching neither lookup yield false.
            if (_fileNameReconcilable.ContainsKey(userFile.Name.ToLower()))
            {
                return _fileNameReconcilable[userFile.Name.ToLower()];
            }
            return _fileExtensionsReconcilable.ContainsKey(userFile.Extension.ToLower()) ? _fileExtensionsReconcilable[userFile.Extension.ToLower()] : false;
        }
    }
}
