/*
 * Reads the header of a compiled script file into read-only properties. The constructor checks the
 * size and signature, reads the version and the sizes of the description, uses and code sections,
 * and skips an optional security block. It then decodes the description and the list of used
 * files. ChainsToSharedFile is true when that list names the file itself, compared
 * case-insensitively.
 */
using System;
using System.IO;
using System.Text;

namespace DotNetImportExport
{
    internal class BinaryScriptFileInfo
    {
        private const string _expectedSignature = "JFW Script File";
        private int _codeSize;

        public bool IsValid { get; private set; }
        public string Name { get; private set; }
        public string[] Uses { get; private set; }
        public long Length { get; private set; }
        public string Description { get; private set; }
        public int Version { get; private set; }
        public bool ChainsToSharedFile { get; private set; }

        public BinaryScriptFileInfo(string fileName)
        {
            this.Name = Path.GetFileName(fileName);
            using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
            {
                this.Length = reader.BaseStream.Length;
                // Files under 100 bytes are rejected before any field is read.
                if (this.Length < 100)
                {
                    FSLogging.Logging.FSLogError(Logger.General, "The binary script file {0} is corrupt " + fileName);
                throw new EndOfStreamException(string.Format("The binary script file {0} is corrupt", fileName));
                }
                // The first 60 bytes hold the signature, cut at the first '\x001A' character; the
                // text before it must equal _expectedSignature exactly.
                string signature = ReadTextField(reader, 60).Split('\x001A')[0];
                if (signature != _expectedSignature)
                {
                    FSLogging.Logging.FSLogError(Logger.General, "The binary script file >0} has a bad header " + fileName);
                    throw new Exception(string.Format("The binary script file {0} has a bad header", fileName));
                }
                // This first integer is read only to move past it.
                reader.ReadInt32();
                this.Version = reader.ReadInt32();
                int descriptionSize = reader.ReadInt32();
                int usesSize = reader.ReadInt32();
                this._codeSize = reader.ReadInt32();
                SkipPastOptionalSecurityData(reader);
                if(descriptionSize > 0)
                {
                    this.Description = this.ReadTextField(reader, descriptionSize);
                }
                else
                {
                    this.Description = "";
                }
                if(usesSize > 0)
                {
                    // Entries are NUL-separated, e.g. a field a.jsb\0b.jsb\0 gives a.jsb, b.jsb
                    // and a trailing empty string.
                    this.Uses = this.ReadTextField(reader, usesSize).Split('\0');
                    this.ChainsToSharedFile = Array.Exists(this.Uses, delegate (string element)
                    {
                        return string.Compare(element, this.Name, true) == 0;
                    });
                }
                else
                {
                    this.Uses = new string[]{};
                }
            }
        }

        void SkipPastOptionalSecurityData(BinaryReader reader)
        {
            // Peeks at the next four bytes and moves back, so when the marker is present the 32
            // skipped bytes start at the marker itself, and otherwise the position is unchanged.
            bool hasOptionalData = reader.ReadUInt32() == 0xfedcba98;
            reader.BaseStream.Seek(-4, SeekOrigin.Current);
            if (hasOptionalData)
            {
                reader.ReadBytes(32);
            }
        }

        string ReadTextField(BinaryReader reader, int byteCount)
        {
            byte[] bytes = reader.ReadBytes(byteCount);
            // A short read means the stated field size runs past the end of the file.
            if (bytes.Length < byteCount)
            {
                throw new EndOfStreamException(string.Format("The binary script file {0} is corrupt", this.Name));
            }
            return Encoding.ASCII.GetString(bytes, 0, byteCount);
        }
    }
}
