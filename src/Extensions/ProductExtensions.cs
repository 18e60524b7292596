/*
 * Sorts collection items by a catalog product sorting choice.
 */
using Nop.Core.Domain.Catalog;
using MelveVo.Plugin.Misc.SimpleCollection.Domain;

namespace MelveVo.Plugin.Misc.SimpleCollection.Extensions;

public static class ProductExtensions
{
    public static IOrderedQueryable<CollectionItem> OrderBy(this IQueryable<CollectionItem> productsQuery, ProductSortingEnum orderBy)
    {
		// Names sort either way, CreatedOn puts the newest first, and any other choice uses
		// DisplayOrder with Id breaking ties. The lambda arguments bind the inner calls to LINQ's
		// OrderBy rather than back to this method.
		return orderBy switch
		{
			ProductSortingEnum.NameAsc => 
				productsQuery.OrderBy(p => p.Name),
			ProductSortingEnum.NameDesc => 
				productsQuery.OrderByDescending(p => p.Name),
			ProductSortingEnum.CreatedOn => 
				productsQuery.OrderByDescending(p => p.CreatedOnUtc),
			_ => productsQuery.OrderBy(item => item.DisplayOrder).ThenBy(item => item.Id),
		};
	}
}
