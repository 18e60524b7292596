/*
 * Join row linking a collection item to a product, with its own DisplayOrder.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.SimpleCollection.Domain;

public class CollectionProduct : BaseEntity
{
    public int CollectionItemId { get; set; }

    public int ProductId { get; set; }

    public int DisplayOrder { get; set; }
}
