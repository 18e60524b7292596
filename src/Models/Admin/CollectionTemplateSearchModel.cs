/*
 * Extends the base search parameters with a nested collection template model,
 * AddCollectionTemplate.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

/// <summary>
/// Represents a collection template search model
/// </summary>
public record CollectionTemplateSearchModel : BaseSearchModel
{
    #region Ctor

    public CollectionTemplateSearchModel()
    {
        // Initialized here so a new search model starts with an empty template instead of null.
        AddCollectionTemplate = new CollectionTemplateModel();
    }

    #endregion

    #region Properties

    public CollectionTemplateModel AddCollectionTemplate { get; set; }

    #endregion
}
