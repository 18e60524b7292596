/*
 * Holds one language's translated values of a collection item for the admin edit form. Records are
 * told apart by LanguageId, as the ILocalizedLocaleModel contract requires, and each field's label
 * comes from the locale resource named on it.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

/// <summary>
/// Represents a collection item localized model
/// </summary>
public record CollectionItemLocalizedModel : ILocalizedLocaleModel
{
    #region Properties

    /// <summary>
    /// Identifies the language these values belong to.
    /// </summary>
    public int LanguageId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.Name")]
    public string Name { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.ShortDescription")]
    public string ShortDescription { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.FullDescription")]
    public string FullDescription { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.MetaKeywords")]
    public string MetaKeywords { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.MetaDescription")]
    public string MetaDescription { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.MetaTitle")]
    public string MetaTitle { get; set; }

    /// <summary>
    /// Search engine friendly name for this language only.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.SeName")]
    public string SeName { get; set; }

    #endregion
}
