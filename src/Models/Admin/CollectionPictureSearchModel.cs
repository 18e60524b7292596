using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

/// <summary>
/// Represents a collection picture search model
/// </summary>
public record CollectionPictureSearchModel : BaseSearchModel
{
    #region Properties

    public int CollectionItemId { get; set; }

    #endregion
}
