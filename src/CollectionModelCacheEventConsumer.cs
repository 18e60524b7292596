/*
 * Clears cached collection data from the static cache whenever a CollectionProduct,
 * CollectionPicture or CollectionTemplate row is inserted, updated or deleted. Each of the nine
 * handlers removes entries matching one or two pattern keys defined on PluginConfigurator. The
 * keys differ by entity and event: inserting a product clears COLLECTIONITEM_PATTERN_KEY, while
 * updating or deleting one clears COLLECTIONITEMPRODUCT_PATTERN_KEY. All handlers share one cache
 * manager resolved when the consumer is constructed.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Nop.Core.Caching;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Services.Events;

namespace MelveVo.Plugin.Misc.SimpleCollection
{
    /// <summary>
    /// Represents CollectionModel cache event consumer
    /// </summary>
    public class CollectionModelCacheEventConsumer :
        IConsumer<EntityInsertedEvent<CollectionProduct>>,
        IConsumer<EntityUpdatedEvent<CollectionProduct>>,
        IConsumer<EntityDeletedEvent<CollectionProduct>>,
        IConsumer<EntityInsertedEvent<CollectionPicture>>,
        IConsumer<EntityUpdatedEvent<CollectionPicture>>,
        IConsumer<EntityDeletedEvent<CollectionPicture>>,
        IConsumer<EntityInsertedEvent<Domain.CollectionTemplate>>,
        IConsumer<EntityUpdatedEvent<Domain.CollectionTemplate>>,
        IConsumer<EntityDeletedEvent<Domain.CollectionTemplate>>
    {
        /// <summary>
        /// This is resolved from the engine container, not passed in, and every handler uses this
        /// single instance.
        /// </summary>
        private readonly IStaticCacheManager _staticCacheManager;

        /// <summary>
        /// The engine must be initialised before this consumer is created, because the constructor
        /// resolves from EngineContext.Current.
        /// </summary>
        public CollectionModelCacheEventConsumer()
        {
            this._staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
        }

        public void HandleEvent(EntityInsertedEvent<CollectionProduct> eventMessage)
        {
            // A product insert clears entries under the collection item pattern.
            _staticCacheManager.RemoveByPattern(PluginConfigurator.COLLECTIONITEM_PATTERN_KEY);
        }

        public void HandleEvent(EntityUpdatedEvent<CollectionProduct> eventMessage)
        {
            _staticCacheManager.RemoveByPattern(PluginConfigurator.COLLECTIONITEMPRODUCT_PATTERN_KEY);
        }

        public void HandleEvent(EntityDeletedEvent<CollectionProduct> eventMessage)
        {
            _staticCacheManager.RemoveByPattern(PluginConfigurator.COLLECTIONITEMPRODUCT_PATTERN_KEY);
        }

        public void HandleEvent(EntityInsertedEvent<CollectionPicture> eventMessage)
        {
            // A picture insert clears two patterns: collection item picture entries and collection
            // picture entries.
            _staticCacheManager.RemoveByPattern(PluginConfigurator.COLLECTIONITEMPICTURE_PATTERN_KEY);
            _staticCacheManager.RemoveByPattern(PluginConfigurator.COLLECTIONPICTURE_PATTERN_KEY);
        }

        public void HandleEvent(EntityUpdatedEvent<CollectionPicture> eventMessage)
        {
            // A picture update clears picture-by entries and collection item thumbnail entries.
            _staticCacheManager.RemoveByPattern(PluginConfigurator.COLLECTIONPICTURE_BY_PATTERN_KEY);
            _staticCacheManager.RemoveByPattern(PluginConfigurator.COLLECTIONITEMTHUMB_PATTERN_KEY);
        }

        public void HandleEvent(EntityDeletedEvent<CollectionPicture> eventMessage)
        {
            // A picture delete clears picture thumbnail entries and product picture entries.
            _staticCacheManager.RemoveByPattern(PluginConfigurator.COLLECTIONPICTURE_THUMB_PATTERN_KEY);
            _staticCacheManager.RemoveByPattern(PluginConfigurator.COLLECTIONPRODUCTPICTURE_PATTERN_KEY);
        }
        public void HandleEvent(EntityInsertedEvent<Domain.CollectionTemplate> eventMessage)
        {
            // Inserts, updates and deletes of a template all clear the same template pattern.
            _staticCacheManager.RemoveByPattern(PluginConfigurator.COLLECTIONTEMPLATE_PATTERN_KEY);
        }

        public void HandleEvent(EntityUpdatedEvent<Domain.CollectionTemplate> eventMessage)
        {
            _staticCacheManager.RemoveByPattern(PluginConfigurator.COLLECTIONTEMPLATE_PATTERN_KEY);
        }

        public void HandleEvent(EntityDeletedEvent<Domain.CollectionTemplate> eventMessage)
        {
            _staticCacheManager.RemoveByPattern(PluginConfigurator.COLLECTIONTEMPLATE_PATTERN_KEY);
        }
    }
}
