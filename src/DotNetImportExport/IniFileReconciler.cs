using FSLogging;

using IniParser.Model;

using System;
using System.IO;


namespace DotNetImportExport
{
    internal class IniFileReconciler
    {
        private FileInfo _fileToReconcile;
        private FileInfo _archiveFile;

        private SettingsReconciler.ReconcilliationType _reconcilliationType;

        public IniFileReconciler(FileInfo fileToReconcile, FileInfo archiveFile, SettingsReconciler.ReconcilliationType reconcilliationType)
        {
            _fileToReconcile= fileToReconcile;
            _archiveFile= archiveFile;
            _reconcilliationType= reconcilliationType;
        }

        public bool Reconcile()
        {
            try
            {
                IniData ini1 = Utilities.GetIniFileParser().ReadFile(_fileToReconcile.FullName);

                IniParser.FileIniDataParser parser = Utilities.GetIniFileParser();
                IniData ini2 = parser.ReadFile(_archiveFile.FullName);


                foreach (var section in ini1.Sections)
                {
                    if (!ini2.Sections.ContainsSection(section.SectionName))
                    {
                        ini2.Sections.Add(section);
                    }
                    else
                    {
                        SectionData file2Section = ini2.Sections.GetSectionData(section.SectionName);
                        foreach (var keyData in section.Keys)
                        {
                            if (!file2Section.Keys.ContainsKey(keyData.KeyName))
                            {
                                file2Section.Keys.AddKey(keyData);
                            }
                            else
                            {
                                if (_reconcilliationType == SettingsReconciler.ReconcilliationType.KeepUserSetting)
                                {
                                    file2Section.Keys.SetKeyData(keyData);
                                }
                            }

                        }
                        foreach (string comment in section.LeadingComments)
                        {
                            if (!file2Section.LeadingComments.Contains(comment))
                            {
                                file2Section.LeadingComments.Add(comment);
                            }
                        }

                        foreach (string comment in section.TrailingComments)
                        {
                            if (!file2Section.TrailingComments.Contains(comment))
                            {
                                file2Section.TrailingComments.Add(comment);
                            }
                        }
                    }
                }

                parser.WriteFile(_archiveFile.FullName, ini2, Utilities.GetFileEncoding(_fileToReconcile.FullName));
            }
            catch (Exception ex)
            {
                Logging.FSLogError(Logger.General, "Unable to Reconcile the .ini files." + ex.Message);
                return false;
            }

            return true;
        }
    }
}
