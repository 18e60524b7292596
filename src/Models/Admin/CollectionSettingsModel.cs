/*
 * Carries the plugin's admin settings between the settings form and the code that reads and writes
 * them: per-page on/off switches, the chosen widget zones with the zone lists offered for them,
 * collection display and paging options, and license fields. The constructor sets each
 * offered-zone list to an empty list instead of null, so a view can enumerate them before anything
 * fills them. Most labels come from localized resource keys through NopResourceDisplayName.
 * Because this is a record, equality compares property values, and the list properties are
 * compared by reference.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin
{
    public record CollectionSettingsModel : BaseNopModel, ISettingsModel
    {
        #region Ctor

        /// <summary>
        /// Only the four Available lists are created here; CheckedWidgetZonesInfoMessage stays null
        /// until a value is bound or assigned.
        /// </summary>
        public CollectionSettingsModel()
        {
            AvailableWidgetZonesHomePage = new List<SelectListItem>();
            AvailableWidgetZonesManufacturerPage = new List<SelectListItem>();
            AvailableWidgetZonesProductPage = new List<SelectListItem>();
            AvailableWidgetZonesInfoMessage = new List<string>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Required by ISettingsModel; holds the store scope the settings are being edited for.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.Enabled")]
        public bool Enabled { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.EnabledCollectionsOnHomePage")]
        public bool EnabledCollectionsOnHomePage { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.WidgetZoneHomePage")]
        public string WidgetZoneHomePage { get; set; }
        public IList<SelectListItem> AvailableWidgetZonesHomePage { get; set; }

        /// <summary>
        /// No range is checked in this model, so zero or negative values bind as given; the same
        /// holds for the other int settings below.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.MaximumCollectionsOnHomePage")]
        public int MaximumCollectionsOnHomePage { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.EnabledCollectionsOnManufacturerPage")]
        public bool EnabledCollectionsOnManufacturerPage { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.WidgetZoneManufacturerPage")]
        public string WidgetZoneManufacturerPage { get; set; }
        public IList<SelectListItem> AvailableWidgetZonesManufacturerPage { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.MaximumCollectionsOnManufacturerPage")]
        public int MaximumCollectionsOnManufacturerPage { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.EnabledCollectionsOnProductPage")]
        public bool EnabledCollectionsOnProductPage { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.WidgetZoneProductPage")]
        public string WidgetZoneProductPage { get; set; }
        public IList<SelectListItem> AvailableWidgetZonesProductPage { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.EnabledInfoMessage")]
        public bool EnabledInfoMessage { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.WidgetZoneInfoMessage")]
        public string WidgetZoneInfoMessage { get; set; }
        /// <summary>
        /// Unlike the three page lists, the info-message options are plain strings, and the checked
        /// array below can hold any number of selected zones, so the info message can target
        /// several zones while each page takes one.
        /// </summary>
        public IList<string> AvailableWidgetZonesInfoMessage { get; set; }
        public string[] CheckedWidgetZonesInfoMessage { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.CollectionThumbPictureSize")]
        public int CollectionThumbPictureSize { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.AllowProductSorting")]
        public bool AllowProductSorting { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.AllowProductViewModeChanging")]
        public bool AllowProductViewModeChanging { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.PageSize")]
        public int PageSize { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.AllowCustomersToSelectPageSize")]
        public bool AllowCustomersToSelectPageSize { get; set; }

        /// <summary>
        /// Kept as a single free-form string; nothing in this model splits or validates it.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.PageSizeOptions")]
        public string PageSizeOptions { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        //license options
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.SerialNumber")]
        public string SerialNumber { get; set; }

       [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.CollectionSettings.StoreUrl")]
        public string StoreUrl { get; set; }

        /// <summary>
        /// This property and TrialPeriodEnd have no display attribute, so they carry no localized
        /// label. TrialPeriodEnd is held as text, not as a date value.
        /// </summary>
        public LicenseStatus LicenseStatus { get; set; }

        public string TrialPeriodEnd { get; set; }
        #endregion
    }
}
