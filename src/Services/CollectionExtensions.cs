/*
 * Adds a lookup on a list of collection products that matches on both product id and collection
 * item id.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Misc.SimpleCollection.Domain;

namespace MelveVo.Plugin.Misc.SimpleCollection.Services
{
    public static class CollectionExtensions
    {
        public static CollectionProduct FindCollectionProduct(this IList<CollectionProduct> source,
            int productId, int collectionItemId)
        {
            // The search is linear and returns the first match in list order, or null for an empty
            // list or no match.
            foreach (var product in source)
                if (product.ProductId == productId && product.CollectionItemId == collectionItemId)
                    return product;

            return null;
        }
    }
}
