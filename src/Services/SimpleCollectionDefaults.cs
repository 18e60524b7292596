namespace MelveVo.Plugin.Misc.SimpleCollection.Services
{
    /// <summary>
    /// Represents default values of the simple collection plugin
    /// </summary>
    public static class SimpleCollectionDefaults
    {
        #region Caching defaults

        /// <summary>
        /// Gets a key pattern to clear the cached collection models
        /// </summary>
        public static string CollectionsPrefixCacheKey => "MelveVo.SimpleCollection.";

        /// <summary>
        /// Gets a key pattern to clear the cached pictures of a collection
        /// </summary>
        /// <remarks>
        /// {0} : collection item ID
        /// </remarks>
        public static string CollectionPicturesPrefixCacheKey => "MelveVo.SimpleCollection.pictures-{0}";

        /// <summary>
        /// Gets a key pattern to clear the cached default picture of a collection
        /// </summary>
        /// <remarks>
        /// {0} : collection item ID
        /// </remarks>
        public static string CollectionItemPicturesPrefixCacheKey => "MelveVo.SimpleCollection.picture-{0}";

        /// <summary>
        /// Gets a key pattern to clear the cached collections of products, manufacturers and the home page
        /// </summary>
        public static string ProductCollectionsPrefixCacheKey => "MelveVo.SimpleCollection.";

        /// <summary>
        /// Gets a key pattern to clear the cached collection templates
        /// </summary>
        public static string CollectionTemplatesPrefixCacheKey => "MelveVo.SimpleCollection.CollectionTemplate";

        #endregion

        #region Message templates

        /// <summary>
        /// Gets a name of the "email a friend" message template of a collection
        /// </summary>
        public const string CollectionEmailAFriendMessage = "CollectionEmailAFriendMessage";

        #endregion
    }
}
