/*
 * Reads and writes the plugin's collections, the link rows that place products in a collection,
 * and the pictures attached to a collection, all through platform repositories. Search methods
 * build a LINQ query on a repository table and add a filter only for each parameter that is set.
 * They then apply store mapping and ACL for the current customer before ordering and paging in the
 * database. Single-entity insert, update and delete methods reject null and hand off to the
 * repository, while id lookups treat zero as absent and return null or an empty result. Bulk link
 * work is split into fixed-size batches and ends by clearing cached entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using MelveVo.Plugin.Misc.SimpleCollection.Extensions;
using MelveVo.Plugin.Misc.SimpleCollection.Logger;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.SimpleCollection.Services
{
    /// <summary>
    /// Collection service
    /// </summary>
    public class CollectionService : ICollectionService
    {
        #region Constants

        /// <summary>
        /// Upper bound on items per database call: the ids sent in one Contains filter and the
        /// entities passed to one bulk delete or insert. For example, 2,500 ids become three calls
        /// of 1,000, 1,000 and 500.
        /// </summary>
        private const int _maxProductsInQuery = 1000;

        #endregion

        #region Fields

        private readonly IRepository<CollectionItem> _collectionItemRepository;
        /// <summary>
        /// Link rows that tie products to collections; they are read directly, used in a subquery
        /// by collection search and joined against products by product search.
        /// </summary>
        private readonly IRepository<CollectionProduct> _collectionProductRepository;
        private readonly IRepository<CollectionPicture> _collectionPictureRepository;
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
        private readonly IAclService _aclService;
        private readonly IStoreMappingService _storeMappingService;
        private readonly ICustomerService _customerService;
        private readonly IWorkContext _workContext;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly CatalogSettings _catalogSettings;
        /// <summary>
        /// Copied once from the settings in the constructor, so a changed setting takes effect only
        /// in a newly built service instance.
        /// </summary>
        private bool _showDebugInfo;
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        /// <summary>
        /// Ctor
        /// </summary>
        public CollectionService(IRepository<CollectionItem> collectionItemRepository,
            IRepository<CollectionProduct> collectionProductRepository,
            IRepository<CollectionPicture> collectionPictureRepository,
            IRepository<Product> productRepository,
            IRepository<LocalizedProperty> localizedPropertyRepository,
            IAclService aclService, IStoreMappingService storeMappingService,
            ICustomerService customerService,
            IWorkContext workContext,
            IStaticCacheManager staticCacheManager,
            CollectionSettings collectionSettings,
            CatalogSettings catalogSettings,
            ZENDATRALogger zendatraLogger)
        {
            _collectionItemRepository = collectionItemRepository;
            _collectionProductRepository = collectionProductRepository;
            _collectionPictureRepository = collectionPictureRepository;
            _productRepository = productRepository;
            _localizedPropertyRepository = localizedPropertyRepository;
            _aclService = aclService;
            _storeMappingService = storeMappingService;
            _customerService = customerService;
            _workContext = workContext;
            _staticCacheManager = staticCacheManager;
            _catalogSettings = catalogSettings;
            // Only the debug flag is read from the collection settings and the settings object is
            // not kept, so the settings must be non-null when the service is built.
            _showDebugInfo = collectionSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Utilities
        /// <summary>
        /// Logger
        /// </summary>
        /// <param name="message"></param>
        private async Task LogAsync(string message)
        {
            // Messages are dropped unless debug output was switched on, so callers do not have to
            // check the flag themselves.
            if (_showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Insert collection item
        /// </summary>
        /// <param name="collectionItem">Collection item</param>
        public virtual async Task InsertCollectionItemAsync(CollectionItem collectionItem)
        {
            // Null is rejected before any repository call; no other validation of the entity
            // happens here.
            if (collectionItem == null)
                throw new ArgumentNullException(nameof(collectionItem));

            await _collectionItemRepository.InsertAsync(collectionItem);
        }

        /// <summary>
        /// Gets a collection item
        /// </summary>
        /// <param name="collectionItemId">Collection item identifier</param>
        /// <returns>collectionItem</returns>
        public virtual async Task<CollectionItem> GetCollectionItemByIdAsync(int collectionItemId)
        {
            // Zero is treated as no id and returns null without a database call; every other
            // value, negative ones included, goes to the repository.
            if (collectionItemId == 0)
                return null;

            return await _collectionItemRepository.GetByIdAsync(collectionItemId, cache => null);
        }


        /// <summary>
        /// Gets collection items
        /// </summary>
        /// <param name="collectionItemIds">Collection item identifiers</param>
        /// <returns>Collection items</returns>
        public virtual async Task<IList<CollectionItem>> GetCollectionItemsByIdsAsync(int[] collectionItemIds)
        {
            // The array is passed straight through, with no check here for null or empty input.
            return await _collectionItemRepository.GetByIdsAsync(collectionItemIds);
        }


        /// <summary>
        /// Search collections
        /// </summary>
        /// <param name="collectionName">Collection name</param>
        /// <param name="productId">Product identifier</param>
        /// <param name="manufacturerId">Manufacturer identifier</param>
        /// <param name="storeId">Store identifier</param>
        /// <param name="vendorId">Vendor identifier</param>
        /// <param name="pageIndex">Page index</param>
        /// <param name="pageSize">Page size</param>
        /// <param name="orderBy">Order by</param>
        /// <param name="showOnHomePage">Only collections shown on home page</param>
        /// <param name="showHidden">A value indicating whether to show hidden records</param>
        /// <param name="overridePublished">Published value to filter by; null to use showHidden</param>
        /// <returns>Collection items</returns>
        public virtual async Task<IPagedList<CollectionItem>> SearchCollectionsAsync(string collectionName = "", int productId = 0,
            int manufacturerId = 0, int storeId = 0, int vendorId = 0, int pageIndex = 0, int pageSize = int.MaxValue,
            ProductSortingEnum orderBy = ProductSortingEnum.Position, bool showOnHomePage = false, bool showHidden = false,
            bool? overridePublished = null)
        {
            // Soft-deleted collections are excluded in every case, whatever showHidden says; each
            // later filter narrows the query only when its parameter is set, and nothing runs
            // until the paging call at the end.
            var query = _collectionItemRepository.Table.Where(c => !c.Deleted);

            // Blank or whitespace-only names mean no name filter; any other value is a substring
            // match on Name.
            if (!string.IsNullOrWhiteSpace(collectionName))
                query = query.Where(c => c.Name.Contains(collectionName));

            // Keeps collections that have at least one link row to the product, using a subquery
            // on the link table rather than a join, so a collection linked twice to the same
            // product still appears once.
            if (productId > 0)
                query = query.Where(c => _collectionProductRepository.Table.Any(cp => cp.CollectionItemId == c.Id && cp.ProductId == productId));

            if (manufacturerId > 0)
                query = query.Where(c => c.ManufacturerId == manufacturerId);

            if (vendorId > 0)
                query = query.Where(c => c.VendorId == vendorId);

            // overridePublished wins over showHidden: true or false filters by that exact state,
            // while null falls back to hiding unpublished collections unless showHidden is set.
            if (overridePublished.HasValue)
                query = query.Where(c => c.Published == overridePublished.Value);
            else if (!showHidden)
                query = query.Where(c => c.Published);

            if (showOnHomePage)
                query = query.Where(c => c.ShowOnHomePage);

            // Store mapping runs for every query that excludes hidden records and also for queries
            // with hidden records that name a store; with showHidden and storeId 0 no store filter
            // is applied.
            if (!showHidden || storeId > 0)
                query = await _storeMappingService.ApplyStoreMapping(query, storeId);

            // ACL is checked against the current customer only when hidden records are excluded,
            // so searches with showHidden see collections regardless of customer roles.
            if (!showHidden)
                query = await _aclService.ApplyAcl(query, await _workContext.GetCurrentCustomerAsync());

            // Sorting by orderBy and paging both run in the database; the default pageSize of
            // int.MaxValue returns every match on one page.
            return await query.OrderBy(orderBy).ToPagedListAsync(pageIndex, pageSize);
        }


        /// <summary>
        /// Update collection item
        /// </summary>
        /// <param name="collectionItem">Collection item</param>
        public virtual async Task UpdateCollectionItemAsync(CollectionItem collectionItem)
        {
            if (collectionItem == null)
                throw new ArgumentNullException(nameof(collectionItem));


            await _collectionItemRepository.UpdateAsync(collectionItem);

        }


        /// <summary>
        /// Delete collection item
        /// </summary>
        /// <param name="collectionItem">Collection item</param>
        public virtual async Task DeleteCollectionItemAsync(CollectionItem collectionItem)
        {
            if (collectionItem == null)
                throw new ArgumentNullException(nameof(collectionItem));

            await _collectionItemRepository.DeleteAsync(collectionItem);
        }

        /// <summary>
        /// Gets a product collection mapping collection
        /// </summary>
        /// <param name="collectionItemId">Collection item identifier</param>
        /// <param name="pageIndex">Page index</param>
        /// <param name="pageSize">Page size</param>
        /// <param name="showHidden"> A value indicating whether to show hidden records</param>
        /// <returns>Product collection mapping collection</returns>
        public virtual async Task<IPagedList<CollectionProduct>> GetCollectionProductsByCollectionItemIdAsync(int collectionItemId,
            int pageIndex = 0, int pageSize = int.MaxValue - 1, bool showHidden = false)
        {
            // An id of zero short-circuits to an empty page that still carries the requested index
            // and size.
            if (collectionItemId == 0)
                return new PagedList<CollectionProduct>(new List<CollectionProduct>(), pageIndex, pageSize);

            // An explicit int.MaxValue is reduced to int.MaxValue - 1, so the default and the
            // maximum reach the repository as the same value.
            if (pageSize == int.MaxValue)
                pageSize = int.MaxValue - 1;

            return await _collectionProductRepository.GetAllPagedAsync(query =>
            {
                query = query.Where(pc => pc.CollectionItemId == collectionItemId);

                // Links are ordered by DisplayOrder, with Id breaking ties so that pages do not
                // overlap or skip rows between calls.
                query = query.OrderBy(pc => pc.DisplayOrder).ThenBy(pc => pc.Id);

                return query;
            }, pageIndex, pageSize);
        }


        /// <summary>
        /// Search collection products
        /// </summary>
        /// <param name="collectionItemId">Collection item identifier</param>
        /// <param name="storeId">Store identifier</param>
        /// <param name="orderBy">Order by</param>
        /// <param name="pageIndex">Page index</param>
        /// <param name="pageSize">Page size</param>
        /// <returns>product list</returns>
        public virtual async Task<IPagedList<Product>> SearchCollectionProductsAsync(int collectionItemId, int storeId = 0, ProductSortingEnum orderBy = ProductSortingEnum.Position, int pageIndex = 0, int pageSize = int.MaxValue - 1)
        {
            if (collectionItemId == 0)
                return new PagedList<Product>(new List<Product>(), pageIndex, pageSize);

            if (pageSize == int.MaxValue)
                pageSize = int.MaxValue - 1;

            // Rejects pages whose starting offset would not fit in an int. With pageSize
            // int.MaxValue - 1, pageIndex 1 gives 2,147,483,646, which is allowed, but pageIndex 2
            // gives 4,294,967,292, so an empty page is returned without querying.
            if ((long)pageIndex * pageSize > int.MaxValue)
                return new PagedList<Product>(new List<Product>(), pageIndex, pageSize);

            // Only published, non-deleted products are candidates; unlike collection search there
            // is no showHidden switch, so store mapping and ACL for the current customer run on
            // every call.
            var products = _productRepository.Table.Where(p => p.Published && !p.Deleted);

            products = await _storeMappingService.ApplyStoreMapping(products, storeId);

            var customer = await _workContext.GetCurrentCustomerAsync();

            products = await _aclService.ApplyAcl(products, customer);

            // The inner join keeps one row per link for this collection, so a product with two
            // link rows appears twice; rows are ordered by link DisplayOrder and then link Id
            // before being projected back to products.
            products = products.Join(_collectionProductRepository.Table, p => p.Id, pc => pc.ProductId, (p, pc) => new { p, pc }).Where(pc => pc.pc.CollectionItemId == collectionItemId).OrderBy(pc => pc.pc.DisplayOrder).ThenBy(pc => pc.pc.Id).Select(r => r.p);

            var lang = await _workContext.GetWorkingLanguageAsync();

            // The working language and the localized-property repository are handed to the OrderBy
            // extension together with orderBy, and that ordering is applied on top of the link
            // order before paging in the database.
            return await products.OrderBy(_localizedPropertyRepository, lang, orderBy).ToPagedListAsync(pageIndex, pageSize);
        }



        /// <summary>
        /// Gets a collection item combination
        /// </summary>
        /// <param name="collectionProductId">collection item combination identifier</param>
        /// <returns>collection item combination</returns>
        public virtual async Task<CollectionProduct> GetCollectionProductByIdAsync(int collectionProductId)
        {
            // Zero returns null without a database call.
            if (collectionProductId == 0)
                return null;

            // Unlike the collection lookup, no cache-key argument is passed here.
            return await _collectionProductRepository.GetByIdAsync(collectionProductId);
        }


        /// <summary>
        /// Deletes a collection item combination
        /// </summary>
        /// <param name="collectionProduct">collection item combination</param>
        public virtual async Task DeleteCollectionProductAsync(CollectionProduct collectionProduct)
        {
            if (collectionProduct == null)
                throw new ArgumentNullException(nameof(collectionProduct));

            await _collectionProductRepository.DeleteAsync(collectionProduct);
        }

        /// <summary>
        /// Inserts a collection item combination
        /// </summary>
        /// <param name="collectionProduct">collection item combination</param>
        public virtual async Task InsertCollectionProductAsync(CollectionProduct collectionProduct)
        {
            if (collectionProduct == null)
                throw new ArgumentNullException(nameof(collectionProduct));

            await _collectionProductRepository.InsertAsync(collectionProduct);
        }

        /// <summary>
        /// Updates the collection item combination
        /// </summary>
        /// <param name="collectionProduct">collection item combination</param>
        public virtual async Task UpdateCollectionProductAsync(CollectionProduct collectionProduct)
        {
            if (collectionProduct == null)
                throw new ArgumentNullException(nameof(collectionProduct));

            await _collectionProductRepository.UpdateAsync(collectionProduct);
        }


        /// <summary>
        /// Get collection products
        /// </summary>
        /// <param name="collectionItemIds">Collection item identifiers</param>
        /// <returns>reference list</returns>
        public virtual async Task<IList<CollectionProduct>> GetCollectionProductsByCollectionItemIdsAsync(int[] collectionItemIds)
        {
            var result = new List<CollectionProduct>();

            // Null or empty input returns an empty list without touching the database.
            if ((collectionItemIds == null) || (collectionItemIds.Length == 0))
                return result;

            // Duplicates are removed first so that no id is sent twice and no collection's links
            // are returned twice.
            var collectionItems = collectionItemIds.Distinct();

            foreach (var batch in collectionItems.Chunk(_maxProductsInQuery))
            {
                // Each batch is a separate database round trip, and batch.Contains becomes an IN
                // list of at most _maxProductsInQuery ids.
                var batchResult = await _collectionProductRepository.Table.Where(pc => batch.Contains(pc.CollectionItemId)).ToListAsync();

                result.AddRange(batchResult);
            }

            // The batch queries set no order, so the merged list is sorted in memory by
            // collection, then DisplayOrder, then Id; links (collection 5, order 2), (collection
            // 3, order 1) and (collection 5, order 1) end up as 3/1, 5/1, 5/2.
            result = result.OrderBy(pc => pc.CollectionItemId).ThenBy(pc => pc.DisplayOrder).ThenBy(pc => pc.Id).ToList();

            return result;
        }


        /// <summary>
        /// Saves the collection item
        /// </summary>
        /// <param name="toInsert">To insert collection item combination</param>
        /// <param name="toUpdate">To update collection item combination</param>
        /// <param name="toDelete">To delete collection item combination</param>
        public virtual async Task SaveCollectionProductsAsync(IList<CollectionProduct> toInsert, IList<CollectionProduct> toUpdate, IList<CollectionProduct> toDelete)
        {
            // Deletes run before updates and inserts, and a null list counts as empty. The false
            // argument asks each bulk repository call not to publish entity events, which is why
            // the cache is cleared by hand at the end.
            foreach (var batch in (toDelete ?? new List<CollectionProduct>()).Chunk(_maxProductsInQuery))
            {
                await _collectionProductRepository.DeleteAsync(batch.ToList(), false);
            }

            if (toUpdate?.Count > 0)
            {
                // Updates go to the repository in one call without batching, unlike deletes and
                // inserts; a null or empty list skips the call.
                await _collectionProductRepository.UpdateAsync(toUpdate, false);
            }

            foreach (var batch in (toInsert ?? new List<CollectionProduct>()).Chunk(_maxProductsInQuery))
            {
                await _collectionProductRepository.InsertAsync(batch.ToList(), false);
            }

            //clear cache
            await _staticCacheManager.RemoveByPrefixAsync(NopEntityCacheDefaults<CollectionProduct>.Prefix);
            // Both prefixes are cleared after all three steps, dropping cached link entities and
            // the plugin's product-to-collection entries so later reads go back to the database.
            await _staticCacheManager.RemoveByPrefixAsync(SimpleCollectionDefaults.ProductCollectionsPrefixCacheKey);
        }


        /// <summary>
        /// Gets a collection item pictures
        /// </summary>
        /// <param name="collectionItemId">Collection item identifier</param>
        /// <returns>Collection picture mapping collection</returns>
        public virtual async Task<IList<CollectionPicture>> GetCollectionPicturesByCollectionItemIdAsync(int collectionItemId, bool showFirst = false)
        {
            // Zero returns an empty list without a database call.
            if (collectionItemId == 0)
                return new List<CollectionPicture>();

            var query = _collectionPictureRepository.Table;

            query = query.Where(pc => pc.CollectionItemId == collectionItemId);
            query = query.OrderBy(pc => pc.DisplayOrder).ThenBy(pc => pc.Id);

            // With showFirst only the top picture by DisplayOrder and then Id is fetched, still
            // returned as a list of at most one item.
            if (showFirst)
                query = query.Take(1);

            return await query.ToListAsync();

        }


        /// <summary>
        /// Gets a collection picture
        /// </summary>
        /// <param name="collectionPictureId">collection picture identifier</param>
        /// <returns>collection picture</returns>
        public virtual async Task<CollectionPicture> GetCollectionPictureByIdAsync(int collectionPictureId)
        {
            // Zero returns null without a database call.
            if (collectionPictureId == 0)
                return null;

            return await _collectionPictureRepository.GetByIdAsync(collectionPictureId);
        }


        /// <summary>
        /// Deletes a collection picture
        /// </summary>
        /// <param name="collectionPicture">collection picture</param>
        public virtual async Task DeleteCollectionPictureAsync(CollectionPicture collectionPicture)
        {
            if (collectionPicture == null)
                throw new ArgumentNullException(nameof(collectionPicture));

            await _collectionPictureRepository.DeleteAsync(collectionPicture);

        }

        /// <summary>
        /// Inserts a collection picture
        /// </summary>
        /// <param name="collectionPicture">collection picture</param>
        public virtual async Task InsertCollectionPictureAsync(CollectionPicture collectionPicture)
        {
            if (collectionPicture == null)
                throw new ArgumentNullException(nameof(collectionPicture));

            await _collectionPictureRepository.InsertAsync(collectionPicture);

        }


        /// <summary>
        /// Updates the collection picture
        /// </summary>
        /// <param name="collectionPicture">collection picture</param>
        public virtual async Task UpdateCollectionPictureAsync(CollectionPicture collectionPicture)
        {
            if (collectionPicture == null)
                throw new ArgumentNullException(nameof(collectionPicture));

            await _collectionPictureRepository.UpdateAsync(collectionPicture);

        }

        #endregion
    }
}
