using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.SimpleCollection.Services
{
    /// <summary>
    /// Collection service interface
    /// </summary>
    public interface ICollectionService
    {
        /// <summary>
        /// Insert collection item
        /// </summary>
        Task InsertCollectionItemAsync(CollectionItem collectionItem);

        /// <summary>
        /// Gets a collection item
        /// </summary>
        Task<CollectionItem> GetCollectionItemByIdAsync(int collectionItemId);

        /// <summary>
        /// Gets collection items
        /// </summary>
        Task<IList<CollectionItem>> GetCollectionItemsByIdsAsync(int[] collectionItemIds);

        /// <summary>
        /// Search collections
        /// </summary>
        Task<IPagedList<CollectionItem>> SearchCollectionsAsync(string collectionName = "", int productId = 0,
            int manufacturerId = 0, int storeId = 0, int vendorId = 0, int pageIndex = 0, int pageSize = int.MaxValue,
            ProductSortingEnum orderBy = ProductSortingEnum.Position, bool showOnHomePage = false, bool showHidden = false,
            bool? overridePublished = null);

        /// <summary>
        /// Update collection item
        /// </summary>
        Task UpdateCollectionItemAsync(CollectionItem collectionItem);

        /// <summary>
        /// Delete collection item
        /// </summary>
        Task DeleteCollectionItemAsync(CollectionItem collectionItem);

        /// <summary>
        /// Gets a product collection mapping collection
        /// </summary>
        Task<IPagedList<CollectionProduct>> GetCollectionProductsByCollectionItemIdAsync(int collectionItemId,
            int pageIndex = 0, int pageSize = int.MaxValue - 1, bool showHidden = false);

        /// <summary>
        /// Search collection products
        /// </summary>
        Task<IPagedList<Product>> SearchCollectionProductsAsync(int collectionItemId, int storeId = 0, ProductSortingEnum orderBy = ProductSortingEnum.Position, int pageIndex = 0, int pageSize = int.MaxValue - 1);

        /// <summary>
        /// Gets a collection item combination
        /// </summary>
        Task<CollectionProduct> GetCollectionProductByIdAsync(int collectionProductId);

        /// <summary>
        /// Deletes a collection item combination
        /// </summary>
        Task DeleteCollectionProductAsync(CollectionProduct collectionProduct);

        /// <summary>
        /// Inserts a collection item combination
        /// </summary>
        Task InsertCollectionProductAsync(CollectionProduct collectionProduct);

        /// <summary>
        /// Updates the collection item combination
        /// </summary>
        Task UpdateCollectionProductAsync(CollectionProduct collectionProduct);

        /// <summary>
        /// Get collection products
        /// </summary>
        Task<IList<CollectionProduct>> GetCollectionProductsByCollectionItemIdsAsync(int[] collectionItemIds);

        /// <summary>
        /// Saves the collection item
        /// </summary>
        Task SaveCollectionProductsAsync(IList<CollectionProduct> toInsert, IList<CollectionProduct> toUpdate, IList<CollectionProduct> toDelete);

        /// <summary>
        /// Gets a collection item pictures
        /// </summary>
        Task<IList<CollectionPicture>> GetCollectionPicturesByCollectionItemIdAsync(int collectionItemId, bool showFirst = false);

        /// <summary>
        /// Gets a collection picture
        /// </summary>
        Task<CollectionPicture> GetCollectionPictureByIdAsync(int collectionPictureId);

        /// <summary>
        /// Deletes a collection picture
        /// </summary>
        Task DeleteCollectionPictureAsync(CollectionPicture collectionPicture);

        /// <summary>
        /// Inserts a collection picture
        /// </summary>
        Task InsertCollectionPictureAsync(CollectionPicture collectionPicture);

        /// <summary>
        /// Updates the collection picture
        /// </summary>
        Task UpdateCollectionPictureAsync(CollectionPicture collectionPicture);
    }
}
