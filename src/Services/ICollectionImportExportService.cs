using MelveVo.Plugin.Misc.SimpleCollection.Domain;

namespace MelveVo.Plugin.Misc.SimpleCollection.Services;

/// <summary>
/// Exports and imports product membership of collections
/// </summary>
public interface ICollectionImportExportService
{
    /// <summary>
    /// Exports the membership of the collections to xlsx format
    /// </summary>
    Task<byte[]> ExportProductsToXlsxAsync(IList<CollectionItem> collections);

    /// <summary>
    /// Exports the membership of the collections to csv format
    /// </summary>
    Task<byte[]> ExportProductsToCsvAsync(IList<CollectionItem> collections);

    /// <summary>
    /// Imports product membership from xlsx or csv format
    /// </summary>
    Task<CollectionImportResult> ImportProductsAsync(byte[] bytes, bool removeMissingProducts);
}
