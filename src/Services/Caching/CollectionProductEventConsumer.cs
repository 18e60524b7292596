using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Nop.Services.Caching;

namespace MelveVo.Plugin.Misc.SimpleCollection.Services.Caching
{
    /// <summary>
    /// Represents a product collection mapping event consumer (used to clear cached data when entities are updated)
    /// </summary>
    public class CollectionProductEventConsumer : CacheEventConsumer<CollectionProduct>
    {
        /// <summary>
        /// Clear cache data
        /// </summary>
        protected override async Task ClearCacheAsync(CollectionProduct entity)
        {
            await RemoveByPrefixAsync(SimpleCollectionDefaults.ProductCollectionsPrefixCacheKey);
        }
    }
}
