/*
 * Merges a user INI file into an archive INI file and writes the result back over the archive
 * file. Sections and keys missing from the archive are added. For keys present in both files, the
 * reconciliation type decides which value survives. Leading and trailing section comments from the
 * user file are appended when the archive section lacks them. Any exception is logged and reported
 * as false, and the archive file is written only after reading and merging both succeed.
 */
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
                IniData userIni = Utilities.GetIniFileParser().ReadFile(_fileToReconcile.FullName);

                // The archive's parser instance is kept because the same instance writes the
                // merged data at the end.
                IniParser.FileIniDataParser parser = Utilities.GetIniFileParser();
                IniData archiveIni = parser.ReadFile(_archiveFile.FullName);


                foreach (var section in userIni.Sections)
                {
                    if (!archiveIni.Sections.ContainsSection(section.SectionName))
                    {
                        // A section absent from the archive is added whole, with its keys and
                        // comments, so its keys need no per-key check.
                        archiveIni.Sections.Add(section);
                    }
                    else
                    {
                        SectionData archiveSection = archiveIni.Sections.GetSectionData(section.SectionName);
                        foreach (var keyData in section.Keys)
                        {
                            if (!archiveSection.Keys.ContainsKey(keyData.KeyName))
                            {
                                archiveSection.Keys.AddKey(keyData);
                            }
                            else
                            {
                                // Example: the user has Volume=5 and the archive has Volume=3;
                                // with KeepUserSetting the archive gets 5, and with any other type
                                // it keeps 3.
                                if (_reconcilliationType == SettingsReconciler.ReconcilliationType.KeepUserSetting)
                                {
                                    archiveSection.Keys.SetKeyData(keyData);
                                }
                            }

                        }
                        foreach (string comment in section.LeadingComments)
                        {
                            // Contains compares exact strings, so a comment that differs only in
                            // spacing is added a second time.
                            if (!archiveSection.LeadingComments.Contains(comment))
                            {
                                archiveSection.LeadingComments.Add(comment);
                            }
                        }

                        foreach (string comment in section.TrailingComments)
                        {
                            if (!archiveSection.TrailingComments.Contains(comment))
                            {
                                archiveSection.TrailingComments.Add(comment);
                            }
                        }
                    }
                }

                // The merged archive is written with the user file's encoding, not with the
                // encoding the archive file had.
                parser.WriteFile(_archiveFile.FullName, archiveIni, Utilities.GetFileEncoding(_fileToReconcile.FullName));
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
