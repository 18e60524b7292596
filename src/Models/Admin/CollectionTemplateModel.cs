/*
 * Holds a collection template's name, view path and display order, with the entity id inherited
 * from BaseNopEntityModel. Each property's display label is taken from a localized resource key
 * through NopResourceDisplayName rather than from the property name.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

/// <summary>
/// Represents a collection template model
/// </summary>
public record CollectionTemplateModel : BaseNopEntityModel
{
    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionTemplate.Name")]
    public string Name { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionTemplate.ViewPath")]
    public string ViewPath { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionTemplate.DisplayOrder")]
    public int DisplayOrder { get; set; }

    #endregion
}
