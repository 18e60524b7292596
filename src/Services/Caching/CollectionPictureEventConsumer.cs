using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Nop.Services.Caching;

namespace MelveVo.Plugin.Misc.SimpleCollection.Services.Caching
{
    /// <summary>
    /// Represents a collection picture event consumer (used to clear cached data when entities are updated)
    /// </summary>
    public class CollectionPictureEventConsumer : CacheEventConsumer<CollectionPicture>
    {
        /// <summary>
        /// Clear cache data
        /// </summary>
        protected override async Task ClearCacheAsync(CollectionPicture entity)
        {
            await RemoveByPrefixAsync(string.Format(SimpleCollectionDefaults.CollectionPicturesPrefixCacheKey, entity.CollectionItemId));
            await RemoveByPrefixAsync(string.Format(SimpleCollectionDefaults.CollectionItemPicturesPrefixCacheKey, entity.CollectionItemId));
        }
    }
}
