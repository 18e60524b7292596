using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.SimpleCollection
{
    public class CollectionSettings : ISettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether to plugin is enabled.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether collections are shown on home page.
        /// </summary>
        public bool EnabledCollectionsOnHomePage { get; set; }

        /// <summary>
        /// Gets or sets a home page widget zone for Collections.
        /// </summary>
        public string WidgetZoneHomePage { get; set; }

        /// <summary>
        /// Gets or sets collection count on the home page.
        /// </summary>
        public int MaximumCollectionsOnHomePage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether collections are shown on manufacturer page.
        /// </summary>
        public bool EnabledCollectionsOnManufacturerPage { get; set; }

        /// <summary>
        /// Gets or sets a manufacturer widget zone for Collections.
        /// </summary>
        public string WidgetZoneManufacturerPage { get; set; }

        /// <summary>
        /// Gets or sets collection count on the manufacturer page.
        /// </summary>
        public int MaximumCollectionsOnManufacturerPage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether collections are shown on product page.
        /// </summary>
        public bool EnabledCollectionsOnProductPage { get; set; }

        /// <summary>
        /// Gets or sets a product widget zone for Collections.
        /// </summary>
        public string WidgetZoneProductPage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether collections display info message on product and home page.
        /// </summary>
        public bool EnabledInfoMessage { get; set; }

        /// <summary>
        /// Gets or sets product and home page widget zone for Collections.
        /// </summary>
        public string WidgetZoneInfoMessage { get; set; }

        /// <summary>
        /// Collections thumbnail size
        /// </summary>
        public int CollectionThumbPictureSize { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether collections can be sorted
        /// </summary>
        public bool AllowProductSorting { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether customers can change the collection view mode (grid or list)
        /// </summary>
        public bool AllowProductViewModeChanging { get; set; }

        /// <summary>
        /// Gets or sets a Collection page size
        /// </summary>
        public int PageSize { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether customers can select the page size
        /// </summary>
        public bool AllowCustomersToSelectPageSize { get; set; }

        /// <summary>
        /// Gets or sets the available Collection page size options
        /// </summary>
        public string PageSizeOptions { get; set; }

        /// <summary>
        ///  Used for debug purpose
        /// </summary>
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// Gets or sets a serial number
        /// </summary>
        public string SerialNumber { get; set; }


        /// <summary>
        /// Gets or sets a value of plugin version.
        /// </summary>
        public int Version { get; set; }


    }
}
