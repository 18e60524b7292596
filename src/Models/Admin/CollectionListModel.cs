using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

/// <summary>
/// Represents a collection list model
/// </summary>
public record CollectionListModel : BasePagedListModel<CollectionItemModel>
{
}
