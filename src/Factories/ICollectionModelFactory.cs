using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using MelveVo.Plugin.Misc.SimpleCollection.Models;
using Nop.Web.Models.Catalog;

namespace MelveVo.Plugin.Misc.SimpleCollection.Factories;

/// <summary>
/// Represents the collection model factory
/// </summary>
public interface ICollectionModelFactory
{
    /// <summary>
    /// Prepare the collection products model
    /// </summary>
    Task<CatalogProductsModel> PrepareCollectionProductsModelAsync(CollectionItem collection, CatalogProductsCommand command);

    /// <summary>
    /// Prepare the collection model
    /// </summary>
    Task<SimpleCollectionModel> PrepareSimpleCollectionModelAsync(CollectionItem collection, bool prepareFull = false, CatalogProductsCommand command = null);
}
