/*
 * Tells the data layer to name each of the four collection entity tables exactly after its class,
 * so CollectionItem is stored in a table called CollectionItem.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.SimpleCollection.Data;

public class BaseNameCompatibility : INameCompatibility
{
	public Dictionary<Type, string> TableNames => new()
	{
		{ typeof (CollectionItem), nameof (CollectionItem) },
		{ typeof (CollectionProduct), nameof (CollectionProduct) },
		{ typeof (CollectionPicture), nameof (CollectionPicture) },
		{ typeof (CollectionTemplate), nameof (CollectionTemplate) }
	};

	/// <summary>
	/// Empty, so no column is renamed.
	/// </summary>
	public Dictionary<(Type type, string name), string> ColumnName => new();
}
