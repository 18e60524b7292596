/*
 * Holds the filter inputs for an admin collection search, building on BaseSearchModel. It pairs
 * each numeric id filter with a list of select options for a drop-down. It also carries a flag for
 * hiding the store list and a collection item id.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin
{
    public record CollectionSearchModel : BaseSearchModel
    {
        /// <summary>
        /// Each option list starts as an empty List, so a view can enumerate or add to it without
        /// null checks.
        /// </summary>
        public CollectionSearchModel()
        {
            AvailableManufacturers = new List<SelectListItem>();
            AvailableStores = new List<SelectListItem>();
            AvailableVendors = new List<SelectListItem>();
            AvailablePublishedOptions = new List<SelectListItem>();
        }

        /// <summary>
        /// Labels for these fields are looked up from the named locale resource keys rather than
        /// written here.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.List.SearchCollectionName")]
        public string SearchCollectionName { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.List.SearchManufacturer")]
        public int SearchManufacturerId { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.List.SearchStore")]
        public int SearchStoreId { get; set; }
        public bool HideStoresList { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.List.SearchVendor")]
        public int SearchVendorId { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.List.SearchPublished")]
        public int SearchPublishedId { get; set; }

        public IList<SelectListItem> AvailableManufacturers { get; set; }
        public IList<SelectListItem> AvailableStores { get; set; }
        public IList<SelectListItem> AvailableVendors { get; set; }
        public IList<SelectListItem> AvailablePublishedOptions { get; set; }

        public int CollectionItemId { get; set; }
    }
}
