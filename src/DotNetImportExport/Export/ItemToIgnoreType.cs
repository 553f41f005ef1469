/*
 * Distinguishes whether an item to ignore is a file or a folder.
 */
namespace DotNetImportExport.Export
{
  internal enum ItemToIgnoreType
  {
    File,

    Folder,
  }
}
