/*
 * Defines six categories for grouping exported files; the enum is hidden from COM.
 */
namespace DotNetImportExport.Export
{
  using System.Runtime.InteropServices;

  [ComVisible(false)]
  internal enum FileGroupType
  {
    OnePerApplication,

    SingleInstanceFiles,

    SharedByApplications,

    Miscellaneous,

    LanguageAgnosticSettings,

    LanguageAgnosticMiscellaneous,
  }
}
