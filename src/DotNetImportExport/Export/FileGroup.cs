/*
 * Holds a named, typed, language-tagged list of FileEntry items; the constructor starts the list
 * empty and AddFiles appends to it.
 */
using System.Collections.Generic;

namespace DotNetImportExport.Export
{
    internal class FileGroup
    {
        public FileGroupType GroupType { get; }
        public string Name { get; }
        public string Language { get; }
        public List<FileEntry> Files;
        public FileGroup(string name, FileGroupType groupType, string language)
        {
            this.Name = name;
            this.GroupType = groupType;
            this.Language = language;
            Files = new List<FileEntry>();
        }

        /// <summary>
        /// Appends without checking for null or duplicates, so the same entry can appear twice.
        /// </summary>
        public void AddFiles(FileEntry newFile)
        {
            Files.Add(newFile);
        }

    }
}
