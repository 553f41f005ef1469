/*
 * Holds a file's path and file name as two sequentially laid-out string fields.
 */
namespace DotNetImportExport.Export
{
  using System.Runtime.InteropServices;

  [StructLayout(LayoutKind.Sequential)]
  internal struct FileEntry
  {
    public string Path;
    public string FileName;
  }
}
