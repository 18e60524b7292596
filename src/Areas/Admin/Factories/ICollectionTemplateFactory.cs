using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

namespace MelveVo.Plugin.Misc.SimpleCollection.Areas.Admin.Factories;

/// <summary>
/// Represents the collection template model factory
/// </summary>
public interface ICollectionTemplateFactory
{
    /// <summary>
    /// Prepare collection template search model
    /// </summary>
    Task<CollectionTemplateSearchModel> PrepareCollectionTemplateSearchModelAsync(CollectionTemplateSearchModel searchModel);

    /// <summary>
    /// Prepare paged collection template list model
    /// </summary>
    Task<CollectionTemplateListModel> PrepareCollectionTemplateListModelAsync(CollectionTemplateSearchModel searchModel);
}
