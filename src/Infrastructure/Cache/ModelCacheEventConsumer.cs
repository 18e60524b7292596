using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.SimpleCollection.Infrastructure.Cache
{
    public class ModelCacheEventConsumer
    {
        #region Models
        /// <summary>
        /// key for caching
        /// </summary>
        /// <remarks>
        /// {0} : current theme name
        /// {1} : file path
        /// </remarks>
        public static CacheKey THEMES_PATH_CacheKey => new CacheKey("Samplecraft.Misc.Addresskit.ThemesPath.{0}-{1}");
        /// <summary>
        /// Key for collection Pictures caching
        /// </summary>
        /// <remarks>
        /// {0} : Collection Id
        /// {1} : picture size
        /// {2} : language ID
        /// {3} : is connection secured
        /// {4} : current store ID
        /// </remarks>
        public static CacheKey CollectionPicturesModelKey => new CacheKey("MelveVo.SimpleCollection.pictures-{0}-{1}-{2}-{3}-{4}",
            SimpleCollectionPictures_Pattern_PrefixCacheKey,
            SimpleCollection_Pattern_PrefixCacheKey);

        /// <summary>
        /// Key for collection default picture caching
        /// </summary>
        /// <remarks>
        /// {0} : picture size
        /// {1} : current collection type ("Small" and "Large")
        /// </remarks>
        public static CacheKey CollectionDefaultPictureModelKey => new CacheKey("MelveVo.SimpleCollection.picture-{0}-{1}-{2}",
            SimpleCollectionDefaultPicture_Pattern_PrefixCacheKey,
            SimpleCollection_Pattern_PrefixCacheKey);

        /// <summary>
        /// Key for Collections by product identifier
        /// </summary>
        /// <remarks>
        /// {0}  : product ID   
        /// {1}  : current store ID   
        /// {2}  : customer roles   
        /// </remarks>
        public static CacheKey CollectionsByProductKey => new CacheKey("MelveVo.SimpleCollection.byproduct-{0}-{1}-{2}", "MelveVo.SimpleCollection.byproduct");

        /// <summary>
        /// Key for Collections by manufacturer identifier
        /// </summary>
        /// <remarks>
        /// {0}  : manufacturer ID
        ///  {1}   : current store ID
        ///  {2}  : customer roles
        /// </remarks>
        public static CacheKey CollectionsByManufacturerKey => new CacheKey("MelveVo.SimpleCollection.bymanufacturer-{0}-{1}-{2}", "MelveVo.SimpleCollection.bymanufacturer");

        /// <summary>
        /// Key for Collections displayed on home page
        /// </summary>
        /// <remarks>
        /// {0} : CollectionTypeId
        /// {1} : store ID
        /// </remarks>
        public static CacheKey CollectionsOnHomePageKey => new CacheKey("MelveVo.SimpleCollection.homepage-{0}-{1}", "MelveVo.SimpleCollection.homepage");

        /// <summary>
        /// Key for Collections template  caching
        /// </summary>
        /// <remarks>
        /// {0} : id
        /// </remarks>
        public static CacheKey CollectionTemplateKey => new CacheKey("MelveVo.SimpleCollection.CollectionTemplate-{0}", CollectionTemplate_Pattern_PrefixCacheKey);

        /// <summary>
        /// Key for Collections template all entries cache
        /// </summary>
        public static CacheKey CollectionTemplatesAllCacheKey => new CacheKey("CollectionTemplatesAll", CollectionTemplate_Pattern_PrefixCacheKey);

        #endregion

        #region Pattern keys

        public const string SimpleCollection_Pattern_PrefixCacheKey = "MelveVo.SimpleCollection.";

        public const string SimpleCollectionPictures_Pattern_PrefixCacheKey = "MelveVo.SimpleCollection.pictures-{0}";
        
        public const string SimpleCollectionDefaultPicture_Pattern_PrefixCacheKey = "MelveVo.SimpleCollection.picture-{0}";
     
        public const string CollectionTemplate_Pattern_PrefixCacheKey = "MelveVo.SimpleCollection.CollectionTemplate";
        #endregion
    }

}
