/*
 * Builds and reads spreadsheets that list which products belong to which collections. Export
 * gathers the memberships of the given collections, loads their products in batches, and hands a
 * header row plus one row per non-deleted product to CollectionMappingFile for xlsx or CSV output.
 * Import reads an xlsx or CSV file, maps its header to known columns, finds each row's collection
 * among the current vendor's collections and its products by SKU, then compares the wanted
 * memberships with the stored ones. Inserts, order updates and, on request, removals are saved in
 * one call, and row errors and counts go into the returned result.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.SimpleCollection.Services;

/// <summary>
/// Exports and imports product membership of vendor collections.
/// </summary>
public partial class CollectionImportExportService : ICollectionImportExportService
{
    #region Constants

    /// <summary>
    /// Header names written on export; on import, headers are matched to these through
    /// NormalizeColumnName, and ProductName is ignored there.
    /// </summary>
    public const string COLUMN_COLLECTION_ID = "CollectionId";
    public const string COLUMN_COLLECTION_NAME = "CollectionName";
    public const string COLUMN_PRODUCT_SKU = "ProductSku";
    public const string COLUMN_PRODUCT_NAME = "ProductName";
    public const string COLUMN_DISPLAY_ORDER = "DisplayOrder";

    /// <summary>
    /// Largest number of ids or SKUs sent to the product service in one query, both when exporting
    /// and when importing.
    /// </summary>
    private const int batchSize = 1000;

    #endregion

    #region Fields

    private readonly ICollectionService _collectionService;
    private readonly IProductService _productService;
    private readonly ILocalizationService _localizationService;
    private readonly IWorkContext _workContext;

    #endregion

    #region Ctor

    public CollectionImportExportService(ICollectionService collectionService,
        IProductService productService,
        ILocalizationService localizationService,
        IWorkContext workContext)
    {
        _collectionService = collectionService;
        _productService = productService;
        _localizationService = localizationService;
        _workContext = workContext;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets a locale resource of the collection import plugin.
    /// </summary>
    private async Task<string> PrepareMessageAsync(string name, params object[] args)
    {
        var resource = await _localizationService.GetResourceAsync(name);
        // string.Format runs only when arguments are given, so a resource used without arguments
        // is returned as is, even if it contains braces.
        return args.Length == 0 ? resource : string.Format(resource, args);
    }

    /// <summary>
    /// Normalizes a header name: lower-case, without spaces or punctuation.
    /// </summary>
    private static string NormalizeColumnName(string column)
    {
        // Only letters and digits are kept before lower-casing, so "Product SKU", "product_sku"
        // and "PRODUCTSKU" all become "productsku".
        var normalized = new string((column ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        // Unknown headers map to null and are skipped by the caller, so extra columns in a file do
        // no harm.
        return normalized switch
        {
            "collectionid" => COLUMN_COLLECTION_ID,
            "collectionname" => COLUMN_COLLECTION_NAME,
            "productsku" or "sku" => COLUMN_PRODUCT_SKU,
            "displayorder" => COLUMN_DISPLAY_ORDER,
            _ => null
        };
    }

    /// <summary>
    /// Tries to parse the specified cell value as an integer (e.g. "12" or "12.0").
    /// </summary>
    private static bool TryParseInt(string value, out int result)
    {
        // NumberStyles.Integer accepts plain whole numbers with an optional sign and surrounding
        // spaces, but no decimal point or group separator.
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            return true;

        //Excel may return whole numbers as decimals
        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var numeric)
            && numeric == Math.Truncate(numeric) && numeric is >= int.MinValue and <= int.MaxValue)
        {
            // Reached only for whole values in int range: "12.0" gives 12 and "1,000" gives 1000,
            // while "12.5" fails the truncation check and returns false.
            result = (int)numeric;
            return true;
        }

        return false;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Prepares the rows for exporting the membership of the collections.
    /// </summary>
    /// <param name="collections">The collections to export.</param>
    /// <returns>The header row followed by one row per product of a collection.</returns>
    private async Task<IList<object[]>> PrepareExportDataAsync(IList<CollectionItem> collections)
    {
        // The header row is always present, so an empty or null input still exports a file with
        // only the header.
        IList<object[]> returnData = new List<object[]>
        {
            new object[] { COLUMN_COLLECTION_ID, COLUMN_COLLECTION_NAME, COLUMN_PRODUCT_SKU, COLUMN_PRODUCT_NAME, COLUMN_DISPLAY_ORDER }
        };

        if (collections == null || !collections.Any())
            return returnData;

        var collectionProducts = await _collectionService
            .GetCollectionProductsByCollectionItemIdsAsync(collections.Select(c => c.Id).ToArray());

        //Products are loaded in batches
        var products = new Dictionary<int, Product>();
        // Distinct product ids are loaded in groups of batchSize; 2,500 ids, for example, take
        // three queries of 1000, 1000 and 500.
        foreach (var chunk in collectionProducts.Select(cp => cp.ProductId).Distinct().Chunk(batchSize))
        {
            foreach (var product in await _productService.GetProductsByIdsAsync(chunk))
                products[product.Id] = product;
        }

        // The lookup keeps the service's order within each collection, and the loop below walks
        // collections in the caller's order, which sets the row order of the output.
        var productsByCollection = collectionProducts.ToLookup(cp => cp.CollectionItemId);

        // Memberships whose product was not returned, or is marked deleted, are left out of the
        // export.
        foreach (var collection in collections)
            foreach (var collectionProduct in productsByCollection[collection.Id])
                if (products.TryGetValue(collectionProduct.ProductId, out var product) && !product.Deleted)
                    returnData.Add(new object[]
                    {
                        collection.Id,
                        collection.Name,
                        product.Sku ?? string.Empty,
                        product.Name,
                        collectionProduct.DisplayOrder
                    });

        return returnData;
    }

    /// <summary>
    /// Exports the membership of the collections to xlsx format.
    /// </summary>
    /// <param name="collections">The collections to export.</param>
    /// <returns>The result in xlsx format.</returns>
    public virtual async Task<byte[]> ExportProductsToXlsxAsync(IList<CollectionItem> collections)
    {
        var data = await PrepareExportDataAsync(collections);

        // One width per column, in the same order as the header row.
        return CollectionMappingFile.WriteXlsx(ExportSheetName, data, new double[] { 14, 40, 24, 50, 14 });
    }

    /// <summary>
    /// Exports the membership of the collections to csv format.
    /// </summary>
    /// <param name="collections">The collections to export.</param>
    /// <returns>The result in csv format.</returns>
    public virtual async Task<byte[]> ExportProductsToCsvAsync(IList<CollectionItem> collections)
    {
        return CollectionMappingFile.WriteCsv(await PrepareExportDataAsync(collections));
    }

    /// <summary>
    /// Imports product membership from xlsx or csv format.
    /// </summary>
    /// <param name="bytes">The contents of the file.</param>
    /// <param name="removeMissingProducts">
    ///     if false, products missing from the file keep their position in the collections;
    ///     otherwise they are removed from the collections.
    /// </param>
    /// <returns>A task that represents the result of the import.</returns>
    public virtual async Task<CollectionImportResult> ImportProductsAsync(byte[] bytes, bool removeMissingProducts)
    {
        var result = new CollectionImportResult();

        //Validate the file
        if (bytes == null || bytes.Length == 0)
        {
            result.Failed = true;
            result.Errors.Add(await PrepareMessageAsync("Admin.Catalog.ImportCollectionMapping.InvalidFile"));
            return result;
        }

        // Old .xls files are rejected before any parsing is attempted.
        if (CollectionMappingFile.IsXls(bytes))
        {
            result.Failed = true;
            result.Errors.Add(await PrepareMessageAsync("Admin.Catalog.ImportCollectionMapping.XlsNotSupported"));
            return result;
        }

        IList<string[]> fileRows;
        try
        {
            // Any file not detected as xlsx is read as CSV; a read failure becomes an error that
            // carries the exception message.
            fileRows = CollectionMappingFile.IsXlsx(bytes)
                ? CollectionMappingFile.ReadXlsx(new MemoryStream(bytes))
                : CollectionMappingFile.ReadCsv(bytes);
        }
        catch (Exception exception)
        {
            result.Failed = true;
            result.Errors.Add(await PrepareMessageAsync("Admin.Catalog.ImportCollectionMapping.CannotReadFile", exception.Message));
            return result;
        }

        // Row numbers are taken before empty rows are filtered out, so errors refer to each row's
        // 1-based position in the file even when blank rows come in between.
        var rows = fileRows
            .Select((cells, index) => (Cells: cells, Row: index + 1))
            .Where(row => row.Cells.Any(cell => !string.IsNullOrWhiteSpace(cell)))
            .ToList();

        if (!rows.Any())
        {
            result.Failed = true;
            result.Errors.Add(await PrepareMessageAsync("Admin.Catalog.ImportCollectionMapping.InvalidFile"));
            return result;
        }

        //Map the columns of the first non-empty row by their normalized names
        var columnIndexes = new Dictionary<string, int>();
        // The first non-empty row is the header; TryAdd keeps the first of two headers that
        // normalize to the same column.
        for (var index = 0; index < rows[0].Cells.Length; index++)
        {
            var column = NormalizeColumnName(rows[0].Cells[index]);
            if (column != null)
                columnIndexes.TryAdd(column, index);
        }

        // A SKU column plus either a collection id column or a collection name column is needed;
        // the display order column is optional.
        if (!columnIndexes.ContainsKey(COLUMN_PRODUCT_SKU) || (!columnIndexes.ContainsKey(COLUMN_COLLECTION_ID) && !columnIndexes.ContainsKey(COLUMN_COLLECTION_NAME)))
        {
            result.Failed = true;
            result.Errors.Add(await PrepareMessageAsync("Admin.Catalog.ImportCollectionMapping.InvalidHeader"));
            return result;
        }

        string GetCell(string[] cells, string column)
        {
            // A missing column or a row shorter than the header gives an empty string, and values
            // are trimmed.
            return columnIndexes.TryGetValue(column, out var index) && index < cells.Length
                ? (cells[index] ?? string.Empty).Trim()
                : string.Empty;
        }

        //Only the collections of the current vendor may be changed
        var vendor = await _workContext.GetCurrentVendorAsync();
        // Without a current vendor, 0 is passed both to the collection search and to the SKU
        // lookup.
        var vendorId = vendor?.Id ?? 0;
        var collections = await _collectionService.SearchCollectionsAsync(string.Empty, 0, 0, 0, vendorId, 0, int.MaxValue - 1, ProductSortingEnum.Position, false, true, null);
        
        var collectionsById = collections.ToDictionary(c => c.Id);
        // Names are trimmed and compared without case, and a lookup is used because several
        // collections may share a name, which is reported as not unique.
        var collectionsByName = collections.ToLookup(c => (c.Name ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase);

        var rowErrors = new List<(int Row, string Error)>();
        // Collections named by a row that failed; with removeMissingProducts they get no removals,
        // so a product whose row failed is not dropped as if it were missing from the file.
        var failedCollectionIds = new HashSet<int>();
        var parsedRows = new List<(int Row, CollectionItem Collection, string Sku, int? Order)>();

        foreach (var row in rows.Skip(1))
        {
            var collectionId = GetCell(row.Cells, COLUMN_COLLECTION_ID);
            var collectionName = GetCell(row.Cells, COLUMN_COLLECTION_NAME);
            var sku = GetCell(row.Cells, COLUMN_PRODUCT_SKU);
            var displayOrderText = GetCell(row.Cells, COLUMN_DISPLAY_ORDER);

            CollectionItem collection = null;
            int? displayOrder = null;
            string rowError = null;

            // A non-empty collection id takes precedence; the name cell is only consulted when the
            // id cell is empty.
            if (!string.IsNullOrEmpty(collectionId))
            {
                if (!TryParseInt(collectionId, out var id) || id <= 0)
                    rowError = await PrepareMessageAsync("Admin.MelveVo.Plugin.Misc.SimpleCollection.ImportProducts.InvalidCollectionId", collectionId);
                else if (!collectionsById.TryGetValue(id, out collection))
                    rowError = await PrepareMessageAsync("Admin.MelveVo.Plugin.Misc.SimpleCollection.ImportProducts.CollectionNotFound", collectionId);
            }
            else if (!string.IsNullOrEmpty(collectionName))
            {
                var matching = collectionsByName[collectionName].ToList();
                if (matching.Count == 0)
                    rowError = await PrepareMessageAsync("Admin.MelveVo.Plugin.Misc.SimpleCollection.ImportProducts.CollectionNotFound", collectionName);
                else if (matching.Count > 1)
                    rowError = await PrepareMessageAsync("Admin.MelveVo.Plugin.Misc.SimpleCollection.ImportProducts.CollectionNotUnique", matching.Count, collectionName);
                else
                    collection = matching[0];
            }
            else
            {
                rowError = await PrepareMessageAsync("Admin.MelveVo.Plugin.Misc.SimpleCollection.ImportProducts.CollectionMissing");
            }

            if (rowError == null && string.IsNullOrEmpty(sku))
                rowError = await PrepareMessageAsync("Admin.MelveVo.Plugin.Misc.SimpleCollection.ImportProducts.ProductSkuMissing");

            // An empty order cell leaves displayOrder null, which later means keep the stored
            // order, or 0 for a new membership.
            if (rowError == null && !string.IsNullOrEmpty(displayOrderText))
            {
                if (TryParseInt(displayOrderText, out var order))
                    displayOrder = order;
                else
                    rowError = await PrepareMessageAsync("Admin.MelveVo.Plugin.Misc.SimpleCollection.ImportProducts.InvalidDisplayOrder", displayOrderText);
            }

            if (rowError != null)
            {
                rowErrors.Add((row.Row, rowError));
                // A collection is marked as failed only when the row could be tied to one; rows
                // with an unknown collection cannot block removals anywhere.
                if (collection != null)
                    failedCollectionIds.Add(collection.Id);

                continue;
            }

            parsedRows.Add((row.Row, collection, sku, displayOrder));
        }

        //Product lookup by SKU is done in batches, so it does not depend on the number of products in the file
        var productsBySku = new Dictionary<string, List<Product>>(StringComparer.OrdinalIgnoreCase);
        // SKUs are deduplicated without regard to case and queried in batches of batchSize;
        // results are grouped by trimmed SKU, so one SKU can match several products.
        foreach (var chunk in parsedRows.Select(row => row.Sku).Distinct(StringComparer.OrdinalIgnoreCase).Chunk(batchSize))
        {
            foreach (var product in await _productService.GetProductsBySkuAsync(chunk, vendorId))
            {
                var sku = (product.Sku ?? string.Empty).Trim();
                if (!productsBySku.TryGetValue(sku, out var productsBySameSku))
                    productsBySku[sku] = productsBySameSku = new List<Product>();

                productsBySameSku.Add(product);
            }
        }

        // Collection id to product id to wanted order, where null means no order was given in the
        // file.
        var wanted = new Dictionary<int, Dictionary<int, int?>>();
        foreach (var row in parsedRows)
        {
            if (!productsBySku.TryGetValue(row.Sku, out var products))
            {
                // A SKU with no matching product fails its row and marks the collection, and a
                // collection whose rows all fail here gets no entry in wanted, so it is neither
                // changed nor cleaned.
                rowErrors.Add((row.Row, await PrepareMessageAsync("Admin.MelveVo.Plugin.Misc.SimpleCollection.ImportProducts.ProductNotFound", row.Sku)));
                failedCollectionIds.Add(row.Collection.Id);
                continue;
            }

            if (!wanted.TryGetValue(row.Collection.Id, out var wantedProducts))
                wanted[row.Collection.Id] = wantedProducts = new Dictionary<int, int?>();

            //If the SKU is used by several products all of them are added to the collection
            foreach (var product in products)
            {
                //The rows of the file are processed one by one, so the direct product order has to be carried over to all the products with the same SKU
                if (row.Order.HasValue || !wantedProducts.ContainsKey(product.Id))
                    wantedProducts[product.Id] = row.Order;
            }
        }

        //The existing membership is read as a whole, once
        var currentProducts = (await _collectionService.GetCollectionProductsByCollectionItemIdsAsync(wanted.Keys.ToArray()))
            .ToLookup(cp => cp.CollectionItemId);

        var toInsert = new List<CollectionProduct>();
        var toUpdate = new List<CollectionProduct>();
        var toDelete = new List<CollectionProduct>();

        foreach (var (collectionId, products) in wanted)
        {
            // Only collections with at least one matched row are compared against stored
            // memberships.
            var current = currentProducts[collectionId].ToList();
            // If a product is stored more than once in a collection, the first record is the one
            // that gets updated.
            var currentByProduct = current
                .GroupBy(cp => cp.ProductId)
                .ToDictionary(group => group.Key, group => group.First());

            foreach (var (productId, order) in products)
            {
                if (!currentByProduct.TryGetValue(productId, out var collectionProduct))
                {
                    toInsert.Add(new CollectionProduct
                    {
                        CollectionItemId = collectionId,
                        ProductId = productId,
                        DisplayOrder = order ?? 0
                    });

                    continue;
                }

                // A null order or an equal stored order leaves the record alone and counts it as
                // unchanged.
                if (order.HasValue && collectionProduct.DisplayOrder != order.Value)
                {
                    collectionProduct.DisplayOrder = order.Value;
                    toUpdate.Add(collectionProduct);
                }
                else
                    result.Unchanged++;
            }

            // The deletions cover products not named in the file for this collection and the extra
            // duplicate records left out by currentByProduct.
            if (removeMissingProducts && !failedCollectionIds.Contains(collectionId))
                toDelete.AddRange(current.Where(cp => !products.ContainsKey(cp.ProductId) || currentByProduct[cp.ProductId] != cp));
        }

        var rowErrorFormat = await PrepareMessageAsync("Admin.MelveVo.Plugin.Misc.SimpleCollection.ImportProducts.RowError");
        // Errors come from two passes, parsing then product lookup, so they are sorted by row
        // before being formatted with the RowError resource.
        foreach (var rowError in rowErrors.OrderBy(rowError => rowError.Row))
            result.Errors.Add(string.Format(rowErrorFormat, rowError.Row, rowError.Error));

        // Failed collections are only reported as not cleaned when removal was requested, since
        // otherwise nothing would have been removed.
        if (removeMissingProducts)
            foreach (var collectionId in failedCollectionIds)
                result.NotCleanedCollections.Add(collectionsById[collectionId].Name);

        //Save the changes, if any
        if (toInsert.Any() || toUpdate.Any() || toDelete.Any())
            await _collectionService.SaveCollectionProductsAsync(toInsert, toUpdate, toDelete);

        // The counts reflect the planned changes and are set whether or not a save was needed.
        result.Inserted = toInsert.Count;
        result.Updated = toUpdate.Count;
        result.Removed = toDelete.Count;

        return result;
    }

    #endregion
}
