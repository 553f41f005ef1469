/*
 * Pairs an ignore kind (file or folder) with the item's name and path.
 */
namespace DotNetImportExport.Export
{
  using System.Runtime.InteropServices;

  [StructLayout(LayoutKind.Sequential)]
  internal struct ItemToIgnore
  {
    public ItemToIgnoreType IgnoreType;

    public string Name;

    public string Path;
  }
}
