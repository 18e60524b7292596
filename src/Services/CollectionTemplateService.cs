/*
 * Wraps the repository of collection templates with create, read, update and delete calls, each
 * handed straight to the one repository field set in the constructor. Write calls reject a null
 * template before touching the repository, and reads return either the templates sorted for
 * display or a single template by id.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace MelveVo.Plugin.Misc.SimpleCollection.Services
{
    public class CollectionTemplateService : ICollectionTemplateService
    {
        #region Fields

        private readonly IRepository<CollectionTemplate> _collectionTemplateRepository;

        #endregion

        #region Ctor

        public CollectionTemplateService(IRepository<CollectionTemplate> collectionTemplateRepository)
        {
            _collectionTemplateRepository = collectionTemplateRepository;
        }

        #endregion

        #region Methods

        public virtual async Task DeleteCollectionTemplateAsync(CollectionTemplate collectionTemplate)
        {
            if (collectionTemplate == null)
                throw new ArgumentNullException(nameof(collectionTemplate));

            await _collectionTemplateRepository.DeleteAsync(collectionTemplate);
        }

        public virtual async Task<IList<CollectionTemplate>> GetAllCollectionTemplatesAsync()
        {
            // The cache-key selector returns default, so no key is chosen here and the repository
            // applies its own handling for a missing key.
            return await _collectionTemplateRepository.GetAllAsync(query =>
            {
                // Sorts by DisplayOrder, then by Id to break ties; for example, templates with
                // DisplayOrder 1 and Ids 5 and 3 come out as 3, then 5.
                return query.OrderBy(collectionTemplate => collectionTemplate.DisplayOrder).ThenBy(collectionTemplate => collectionTemplate.Id);
            }, cache => default);

        }

        public virtual async Task<CollectionTemplate> GetCollectionTemplateByIdAsync(int collectionTemplateId)
        {
            // An id of 0 means no template, so null is returned without querying the repository.
            if (collectionTemplateId == 0)
                return null;

            return await _collectionTemplateRepository.GetByIdAsync(collectionTemplateId, cache => default);
        }

        public virtual async Task InsertCollectionTemplateAsync(CollectionTemplate collectionTemplate)
        {
            if (collectionTemplate == null)
                throw new ArgumentNullException(nameof(collectionTemplate));

            await _collectionTemplateRepository.InsertAsync(collectionTemplate);
        }

        public virtual async Task UpdateCollectionTemplateAsync(CollectionTemplate collectionTemplate)
        {
            if (collectionTemplate == null)
                throw new ArgumentNullException(nameof(collectionTemplate));

            await _collectionTemplateRepository.UpdateAsync(collectionTemplate);
        }
        #endregion
    }
}
