using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

/// <summary>
/// Represents a collection product list model
/// </summary>
public record CollectionProductListModel : BasePagedListModel<CollectionProductModel>
{
}
