using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Nop.Services.Caching;

namespace MelveVo.Plugin.Misc.SimpleCollection.Services.Caching
{
    /// <summary>
    /// Represents a collection template event consumer (used to clear cached data when entities are updated)
    /// </summary>
    public class CollectionTemplateEventConsumer : CacheEventConsumer<CollectionTemplate>
    {
        /// <summary>
        /// Clear cache data
        /// </summary>
        protected override async Task ClearCacheAsync(CollectionTemplate entity)
        {
            await RemoveByPrefixAsync(SimpleCollectionDefaults.CollectionTemplatesPrefixCacheKey);
        }
    }
}
