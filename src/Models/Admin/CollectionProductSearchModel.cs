using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

/// <summary>
/// Represents a collection product search model
/// </summary>
public record CollectionProductSearchModel : BaseSearchModel
{
    #region Properties

    public int CollectionItemId { get; set; }

    #endregion
}
