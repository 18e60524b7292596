/*
 * One product's membership in a collection for the admin product grid: the collection and product
 * ids, the product's name, its display order and its published flag.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

/// <summary>
/// Represents a collection product model
/// </summary>
public record CollectionProductModel : BaseNopEntityModel
{
    #region Properties

    public int CollectionItemId { get; set; }

    public int ProductId { get; set; }

    public string ProductName { get; set; }

    public int DisplayOrder { get; set; }

    public bool Published { get; set; }

    #endregion
}
