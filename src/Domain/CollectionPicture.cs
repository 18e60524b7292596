/*
 * Join row linking a collection item to a picture, with its own DisplayOrder.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.SimpleCollection.Domain;

public class CollectionPicture : BaseEntity
{
	public int CollectionItemId { get; set; }

	public int PictureId { get; set; }

	public int DisplayOrder { get; set; }
}
