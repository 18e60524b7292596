using MelveVo.Plugin.Misc.SimpleCollection.Domain;

namespace MelveVo.Plugin.Misc.SimpleCollection.Services
{
    /// <summary>
    /// Collection template service interface
    /// </summary>
    public interface ICollectionTemplateService
    {
        /// <summary>
        /// Delete collection template
        /// </summary>
        Task DeleteCollectionTemplateAsync(CollectionTemplate collectionTemplate);

        /// <summary>
        /// Gets all collection templates
        /// </summary>
        Task<IList<CollectionTemplate>> GetAllCollectionTemplatesAsync();

        /// <summary>
        /// Gets a collection template
        /// </summary>
        Task<CollectionTemplate> GetCollectionTemplateByIdAsync(int collectionTemplateId);

        /// <summary>
        /// Inserts collection template
        /// </summary>
        Task InsertCollectionTemplateAsync(CollectionTemplate collectionTemplate);

        /// <summary>
        /// Updates the collection template
        /// </summary>
        Task UpdateCollectionTemplateAsync(CollectionTemplate collectionTemplate);
    }
}
