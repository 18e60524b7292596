/*
 * Pairs a template name with a view path; both are required and capped at 400 characters.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.SimpleCollection.Domain;

public class CollectionTemplate : BaseEntity
{
	public string Name { get; set; }

	public string ViewPath { get; set; }

	public int DisplayOrder { get; set; }
}
