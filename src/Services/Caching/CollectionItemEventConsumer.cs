using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Nop.Services.Caching;

namespace MelveVo.Plugin.Misc.SimpleCollection.Services.Caching
{
    /// <summary>
    /// Represents a collection event consumer (used to clear cached data when entities are updated)
    /// </summary>
    public class CollectionItemEventConsumer : CacheEventConsumer<CollectionItem>
    {
        /// <summary>
        /// Clear cache data
        /// </summary>
        protected override async Task ClearCacheAsync(CollectionItem entity)
        {
            await RemoveByPrefixAsync(SimpleCollectionDefaults.CollectionsPrefixCacheKey);
        }
    }
}
