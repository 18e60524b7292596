/*
 * One picture attached to a collection item, as listed in the admin picture grid, with its display
 * order and optional alt and title overrides.
 */
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

/// <summary>
/// Represents a collection picture model
/// </summary>
public record CollectionPictureModel : BaseNopEntityModel
{
    #region Properties

    public int CollectionItemId { get; set; }

    /// <summary>
    /// The Picture UI hint makes the editor render a picture upload control for this id.
    /// </summary>
    [UIHint("Picture")]
    public int PictureId { get; set; }

    public string PictureUrl { get; set; }

    public int DisplayOrder { get; set; }

    public string OverrideAltAttribute { get; set; }

    public string OverrideTitleAttribute { get; set; }

    #endregion
}
