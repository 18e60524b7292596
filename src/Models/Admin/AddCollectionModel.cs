/*
 * Holds the state of an admin search-and-add form: text and dropdown filters with their option
 * lists, inherited paging from BaseSearchModel, and a product id with the selected collection ids
 * for adding.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

public record AddCollectionModel : BaseSearchModel
{
    #region Ctor


    /// <summary>
    /// The three option lists start empty so a view can enumerate them before any items are filled
    /// in.
    /// </summary>
    public AddCollectionModel()
    {
        AvailableManufacturers = new List<SelectListItem>();
        AvailableStores = new List<SelectListItem>();
        AvailableVendors = new List<SelectListItem>();
    }


    #endregion

    #region Search Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.List.SearchCollectionName")]
    public string SearchCollectionName { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.List.SearchManufacturer")]
    public int SearchManufacturerId { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.List.SearchStore")]
    public int SearchStoreId { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.List.SearchVendor")]
    public int SearchVendorId { get; set; }
    public IList<SelectListItem> AvailableManufacturers { get; set; }
    public IList<SelectListItem> AvailableStores { get; set; }
    /// <summary>
    /// This flag and HideVendorsList travel with the lists they name and let a view skip rendering
    /// them.
    /// </summary>
    public bool HideStoresList { get; set; }
    public IList<SelectListItem> AvailableVendors { get; set; }
    public bool HideVendorsList { get; set; }
    #endregion

    #region Add Properties

    public int ProductId { get; set; }
    /// <summary>
    /// Unlike the option lists, this array isn't initialized and stays null unless model binding
    /// fills it.
    /// </summary>
    public int[] SelectedCollectionIds { get; set; }

    #endregion
}
