/*
 * Holds the worksheet name used when exporting collection membership.
 */
namespace MelveVo.Plugin.Misc.SimpleCollection.Services;

public partial class CollectionImportExportService
{
    #region Constants

    private const string ExportSheetName = "Collections";

    #endregion
}
