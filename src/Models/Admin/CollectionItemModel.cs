/*
 * Holds what an admin form shows and posts back for one collection item: its texts, SEO fields,
 * vendor, manufacturer and template choices, publishing flags, role and store limits, pictures and
 * per-language values. Each Available list holds the choices a select control offers, while the
 * matching Id or Selected Ids property holds what was picked. The constructor gives every list and
 * nested model an empty instance, so code that fills or reads the model can add to it or loop over
 * it without null checks. Field labels are looked up by resource key through
 * NopResourceDisplayName.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin
{
    /// <summary>
    /// Represents a collection item model.
    /// </summary>
    public record CollectionItemModel : BaseNopEntityModel, ILocalizedModel<CollectionItemLocalizedModel>, IAclSupportedModel, IStoreMappingSupportedModel
    {
        public CollectionItemModel()
        {
            // Locales starts empty, so an item with no per-language values has an empty list
            // rather than null.
            Locales = new List<CollectionItemLocalizedModel>();
            AvailableManufacturers = new List<SelectListItem>();
            CollectionPictureModels = new List<CollectionPictureModel>();
            AvailableCollectionTemplates = new List<SelectListItem>();
            AvailableVendors = new List<SelectListItem>();
            // AddPictureModel is created up front so the add-picture part of the form always has
            // an object to read from and bind into.
            AddPictureModel = new CollectionPictureModel();
            SelectedCustomerRoleIds = new List<int>();
            AvailableCustomerRoles = new List<SelectListItem>();
            SelectedStoreIds = new List<int>();
            AvailableStores = new List<SelectListItem>();
            // The nested search model is also created here, so it is never null when the item
            // model is first built.
            CollectionSearchModel = new CollectionSearchModel();
        }

        #region Properties

        /// <summary>
        /// Id is overridden only so a display label can be attached to it.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.ID")]
        public override int Id { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.PictureThumbnailUrl")]
        public string PictureThumbnailUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.Name")]
        public string Name { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.ShortDescription")]
        public string ShortDescription { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.FullDescription")]
        public string FullDescription { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.AdminComment")]
        public string AdminComment { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.Vendor")]
        public int VendorId { get; set; }

        /// <summary>
        /// Supplies the options for VendorId; only the chosen id is stored on the item itself.
        /// </summary>
        public IList<SelectListItem> AvailableVendors { get; set; }

        public bool HideVendorsList { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.Manufacturer")]
        public int ManufacturerId { get; set; }

        /// <summary>
        /// ManufacturerName uses the same resource key as ManufacturerId, so both show the same
        /// label text.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.Manufacturer")]
        public string ManufacturerName { get; set; }

        public IList<SelectListItem> AvailableManufacturers { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.CollectionTemplate")]
        public int CollectionTemplateId { get; set; }

        public IList<SelectListItem> AvailableCollectionTemplates { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.ShowOnHomePage")]
        public bool ShowOnHomePage { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.ShowOnManufacturerPage")]
        public bool ShowOnManufactrurerPage { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.MetaKeywords")]
        public string MetaKeywords { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.MetaDescription")]
        public string MetaDescription { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.MetaTitle")]
        public string MetaTitle { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.SeName")]
        public string SeName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.Published")]
        public bool Published { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.DisplayOrder")]
        public int DisplayOrder { get; set; }

        /// <summary>
        /// Both dates are nullable, so they can be left unset.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.CreatedOn")]
        public DateTime? CreatedOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.UpdatedOn")]
        public DateTime? UpdatedOn { get; set; }

        public bool IsLoggedInAsVendor { get; set; }

        /// <summary>
        /// UIHint picks the MultiSelect editor template; AvailableCustomerRoles supplies its
        /// options and this list holds the chosen role ids, empty when none are picked.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.AclCustomerRoles")]
        [UIHint("MultiSelect")]
        public IList<int> SelectedCustomerRoleIds { get; set; }

        public IList<SelectListItem> AvailableCustomerRoles { get; set; }

        /// <summary>
        /// Works like the role selection above, with AvailableStores as the options and the chosen
        /// store ids kept here.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SimpleCollection.Fields.LimitedToStores")]
        [UIHint("MultiSelect")]
        public IList<int> SelectedStoreIds { get; set; }

        public IList<SelectListItem> AvailableStores { get; set; }

        public CollectionPictureModel AddPictureModel { get; set; }

        /// <summary>
        /// Holds a list of picture models, kept apart from the single AddPictureModel above.
        /// </summary>
        public IList<CollectionPictureModel> CollectionPictureModels {  get; set; }
       
        /// <summary>
        /// Locales is the member that ILocalizedModel of CollectionItemLocalizedModel requires,
        /// with one entry for each language's values.
        /// </summary>
        public IList<CollectionItemLocalizedModel> Locales { get; set; }
      
        public CollectionSearchModel CollectionSearchModel { get; set; }
        #endregion
    }
}
