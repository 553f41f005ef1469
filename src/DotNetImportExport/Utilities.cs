using FSLogging;
using IniParser;
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace DotNetImportExport
{
    class Utilities
    {
        /// <summary>
        /// Builds &lt;result success message code&gt;, where success is "yes" only for an errorCode
        /// of exactly "Success". ReturnResult("X", "m") gives &lt;result success="no" message="m"
        /// code="X" /&gt;. With an exception, an ErrorException child holds its message and stack
        /// trace.
        /// </summary>
        public static string ReturnResult(string errorCode, string message = "Archive created successfully", Exception e = null)
        {

            XElement resultElements = new XElement("result");
            string success = "yes";
            if (errorCode != "Success")
            {
                success = "no";
            }

            XAttribute resultSuccess = new XAttribute("success", success);
            XAttribute resultMessage = new XAttribute("message", message);
            XAttribute resultCode = new XAttribute("code", errorCode);
            if (e != null)
            {
                // There was an exception
                string stackTrace = e.Message + Environment.NewLine;
                stackTrace += e.StackTrace;
                XElement resultMessageDetails = new XElement("ErrorException", stackTrace);
                resultElements.Add(resultMessageDetails);
            }
            resultElements.Add(resultSuccess);
            resultElements.Add(resultMessage);
            resultElements.Add(resultCode);

            return resultElements.ToString();
        }
        
        public static string RemoveUTF16BOMIfPresent(string xmlString)
        {
            
            // some strings have a BOM marking character at the start that stops ALNEREL processing the file
            string result = xmlString;
            int start = xmlString.IndexOf('<');
            if (start > 0)
            {
                // there is some data before the <, remove it
                result = xmlString.Remove(0, start);    //remove everything before <
            }
            return result;

        }

        /// <summary>
        /// Checks if the string provided is a valid XML.
        /// This validation checks if the XML is properly formed, not if it meets a particular schema
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static bool IsValidXML(string xml)
        {
            using (XmlReader xmlreader = XmlReader.Create(new StringReader(xml)))   //called using to force dispose of unmanaged resources after the try-catch statement is completed 
            {
                try
                {
                    // Reading to the end checks the whole document, and the first malformed node
                    // throws.
                    while (xmlreader.Read()) { }
                    return true;

                }
                catch (Exception)
                {
                    return false;
                }

            }
        }

        public static FileIniDataParser GetIniFileParser()
        {
            // Lenient settings: bad lines are skipped, duplicate keys and sections are allowed,
            // and keys before any section are accepted.
            FileIniDataParser parser = new FileIniDataParser();
            parser.Parser.Configuration.SkipInvalidLines = true;
            parser.Parser.Configuration.AllowDuplicateKeys = true;
            parser.Parser.Configuration.AllowDuplicateSections = true;
            parser.Parser.Configuration.AllowKeysWithoutSection = true;
            return parser;
        }

        public static Encoding GetFileEncoding(string filename)
        {
            // Null is returned both for a missing file and for one that cannot be read.
            if (!File.Exists(filename))
                return null;

            try
            {
                using (var reader = new System.IO.StreamReader(filename, true))
                {
                    // CurrentEncoding reflects a detected byte order mark only after the first
                    // Read. Without one it stays UTF-8.
                    reader.Read();
                    return reader.CurrentEncoding;
                }
            }
            catch (Exception e)
            {
                Logging.FSLogError(Logger.General, "Error getting file encoding for file: [" + filename + "] Exception: " + e.Message);
                return null;
            }
        }
    }
}
