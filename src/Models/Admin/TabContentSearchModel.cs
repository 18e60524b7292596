using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

/// <summary>
/// Represents a tab content search model
/// </summary>
public record TabContentSearchModel : BaseSearchModel
{
    #region Properties

    public string EntityGroup { get; set; }

    public int EntityId { get; set; }

    #endregion
}
