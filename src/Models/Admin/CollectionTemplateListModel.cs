using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

/// <summary>
/// Represents a collection template list model
/// </summary>
public record CollectionTemplateListModel : BasePagedListModel<CollectionTemplateModel>
{
}
