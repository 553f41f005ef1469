/*
 * Lists archive extraction results; NoError is zero, the enum's default value.
 */
namespace DotNetImportExport.Import
{
  public enum AlnerelArchiveExtractorError
    {
      NoError = 0,

      /// <summary>
      /// Following values number implicitly from 1 upward.
      /// </summary>
      ArchiveDoesNotExist,

      ArchiveNotAValidArchive,

      ArchiveNotAlnerelArchive,
  }
}
