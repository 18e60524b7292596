using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

/// <summary>
/// Represents a collection picture list model
/// </summary>
public record CollectionPictureListModel : BasePagedListModel<CollectionPictureModel>
{
}
