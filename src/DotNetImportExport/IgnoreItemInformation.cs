/*
 * Loads an XML list of ini settings, whole files and one script-binary rule once, in the
 * constructor, and answers lookups against it. IniEntry and File elements become IgnoreIniSetting
 * and IgnoreIniFile records, and only the first IgnoreJSBFiles element is read. Each lookup
 * compares just the file name part of the given path, ignoring folder and letter case, and returns
 * the first matching record or null.
 */
using System.Xml.Linq;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace DotNetImportExport
{
    internal class IgnoreItemInformation
    {
        public struct IgnoreIniFile
        {
            public string Filename;
            public bool ShouldDisplayMessage;
            public string Message;
        }

        public struct IgnoreIniSetting
        {
            public string Section;
            public string Option;
            public string Filename;
            public bool ShouldDisplayMessage;
            /// <summary>
            /// Kept as text and parsed only when a setting matches; empty means the setting is
            /// ignored for every archive version.
            /// </summary>
            public string MaxMajorVersionToIgnore;
            public string Message;
        }

        public struct IgnoreJSBFiles
        {
            public string Extension;
            public bool ShouldDisplayMessage;
            public string Message;
            public bool FormatNeeded;
        }

        private string _ignoreInformationFile;
        private List<IgnoreIniSetting> _ignoreIniSettings = new();
        private List<IgnoreIniFile> _ignoreIniFiles = new();
        private IgnoreJSBFiles _ignoreJSBFiles;

        public IgnoreItemInformation(string ignoreInformationFile)
        {
            _ignoreInformationFile = ignoreInformationFile;
            LoadIgnoreInformation();
        }

        /// <summary>
        /// Every attribute read through .Value, except MaxMajorVersionToIgnore, is required; if one
        /// is absent, the null attribute makes loading throw.
        /// </summary>
        private void LoadIgnoreInformation()
        {
            XDocument xDoc = XDocument.Load(_ignoreInformationFile);
            
            foreach (XElement el in xDoc.Descendants("IniEntry"))
            {
                // display_message counts as set only when it reads yes in any letter case; any
                // other value gives false.
                IgnoreIniSetting iniSetting = new IgnoreIniSetting
                {
                    Option = el.Attribute("name").Value,
                    Section = el.Attribute("section").Value,
                    Filename = el.Attribute("file").Value,
                    Message = el.Attribute("message").Value,
                    MaxMajorVersionToIgnore = el.Attribute("MaxMajorVersionToIgnore") != null ? el.Attribute("MaxMajorVersionToIgnore").Value : "",
                    ShouldDisplayMessage = (el.Attribute("display_message").Value.ToLower() == "yes"),
                };            
                _ignoreIniSettings.Add(iniSetting);
            }

            foreach (XElement el in xDoc.Descendants("File"))
            {
                IgnoreIniFile iniFile = new IgnoreIniFile
                {
                    Message = el.Attribute("message").Value,
                    ShouldDisplayMessage = (el.Attribute("display_message").Value.ToLower() == "yes"),
                    Filename = el.Attribute("name").Value
                };
                _ignoreIniFiles.Add(iniFile);
            }

            // A missing node leaves _ignoreJSBFiles at its default with a null Message, which
            // IsJSBFileToBeIgnored treats as no rule.
            XElement ignoreJSBFilesnode = xDoc.Descendants("IgnoreJSBFiles").FirstOrDefault();
            if (ignoreJSBFilesnode != null)
            {
                _ignoreJSBFiles.Message = ignoreJSBFilesnode.Attribute("message").Value;
                _ignoreJSBFiles.ShouldDisplayMessage = (ignoreJSBFilesnode.Attribute("display_message").Value.ToLower() == "yes");
                _ignoreJSBFiles.Extension = ignoreJSBFilesnode.Attribute("extension").Value;
                _ignoreJSBFiles.FormatNeeded = (ignoreJSBFilesnode.Attribute("format_needed").Value.ToLower() == "yes");
            }
        }

        /// <summary>
        /// True when the file name appears in either list, regardless of section, option or
        /// version.
        /// </summary>
        public bool IsFileAffected(string fileName)
        {
            FileInfo fi = new FileInfo(fileName);

            foreach (IgnoreIniSetting iniSetting in _ignoreIniSettings)
            {
                if (iniSetting.Filename.ToLower() == fi.Name.ToLower())
                    return true;
            }

            foreach(IgnoreIniFile iniFile in _ignoreIniFiles)
            {
                if (iniFile.Filename.ToLower() == fi.Name.ToLower())
                    return true;
            }
            return false;
        }

        public IgnoreIniSetting? IsIniSettingToBeIgnored(string section, string option, string fileName, string archiveMajorVersion)
        {
            FileInfo fi = new FileInfo(fileName);
            foreach (IgnoreIniSetting iniSetting in _ignoreIniSettings)
            {
                if (iniSetting.Filename.ToLower() == fi.Name.ToLower() &&
                    iniSetting.Section.ToLower() == section.ToLower() &&
                    iniSetting.Option.ToLower() == option.ToLower())
                {
                    // Version gate, e.g. MaxMajorVersionToIgnore 20 ignores the setting for
                    // archive version 19 or 20 but not 21; non-numeric text makes int.Parse throw,
                    // and an empty limit skips parsing archiveMajorVersion altogether.
                    if(string.IsNullOrEmpty(iniSetting.MaxMajorVersionToIgnore) || int.Parse(iniSetting.MaxMajorVersionToIgnore) >= int.Parse(archiveMajorVersion))
                        return iniSetting;
                }
            }
            return null;
        }

        public IgnoreIniFile? IsIniFileToBeIgnored(string fileName)
        {
            FileInfo fi = new FileInfo(fileName);

            foreach (IgnoreIniFile iniFile in _ignoreIniFiles)
            {
                if (iniFile.Filename.ToLower() == fi.Name.ToLower())
                    return iniFile;
            }
            return null;
        }

        public IgnoreJSBFiles? IsJSBFileToBeIgnored()
        {
            // A rule whose message attribute is empty is treated the same as no rule.
            if (!string.IsNullOrEmpty(_ignoreJSBFiles.Message))
                return _ignoreJSBFiles;
            return null;
        }
    }
}
