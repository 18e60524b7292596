using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

namespace MelveVo.Plugin.Misc.SimpleCollection.Areas.Admin.Factories;

/// <summary>
/// Represents the simple collection admin model factory
/// </summary>
public interface ICollectionAdminModelFactory
{
    /// <summary>
    /// Prepare collection search model
    /// </summary>
    Task<CollectionSearchModel> PrepareCollectionSearchModelAsync(CollectionSearchModel searchModel);

    /// <summary>
    /// Prepare paged collection list model
    /// </summary>
    Task<CollectionListModel> PrepareCollectionListModelAsync(CollectionSearchModel searchModel);

    /// <summary>
    /// Prepare collection item model
    /// </summary>
    Task<CollectionItemModel> PrepareCollectionItemModelAsync(CollectionItemModel model, CollectionItem collectionItem, bool excludeProperties);

    /// <summary>
    /// Prepare paged collection product list model
    /// </summary>
    Task<CollectionProductListModel> PrepareCollectionProductListModelAsync(CollectionProductSearchModel searchModel);

    /// <summary>
    /// Prepare paged collection picture list model
    /// </summary>
    Task<CollectionPictureListModel> PrepareCollectionPictureListModelAsync(CollectionPictureSearchModel searchModel);

    /// <summary>
    /// Prepare tab content search model
    /// </summary>
    Task<TabContentSearchModel> PrepareTabContentSearchModelAsync(TabContentSearchModel searchModel);

    /// <summary>
    /// Prepare paged list model of the collections of a product or manufacturer
    /// </summary>
    Task<CollectionListModel> PrepareCollectionListModelAsync(TabContentSearchModel searchModel);

    /// <summary>
    /// Prepare add collection model
    /// </summary>
    Task<AddCollectionModel> PrepareAddCollectionModelAsync(AddCollectionModel searchModel);
}
