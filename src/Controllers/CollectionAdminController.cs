/*
 * Serves the admin pages for collection items: listing and filtering them, creating, editing and
 * deleting them, and managing the products and pictures linked to each item. Every action first
 * checks the AccessManageCollection permission. Vendor accounts are then confined to items whose
 * VendorId matches their own. Create and Edit both save the entity first and then write its slug,
 * its localized values, its ACL and its store mappings, and then save it a second time. Grid
 * actions return Kendo DataSourceResult JSON and use one-based page numbers. The popup actions add
 * product-to-collection links and skip any link that already exists.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using MelveVo.Plugin.Misc.SimpleCollection.Logger;
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;
using MelveVo.Plugin.Misc.SimpleCollection.Security;
using MelveVo.Plugin.Misc.SimpleCollection.Services;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Vendors;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Kendoui;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace MelveVo.Plugin.Misc.SimpleCollection.Controllers
{
    /// <summary>
    /// Represents a Collection item controller
    /// </summary>
    public class CollectionAdminController : BaseAdminController
    {
        #region Fields

        /// <summary>
        /// Plugin settings, read once in the constructor to pick up the showDebugInfo flag.
        /// </summary>
        private readonly CollectionSettings _CollectionSettings;
        private readonly ICollectionService _CollectionService;
        private readonly ICollectionTemplateService _CollectionTemplateService;
        private readonly AdminAreaSettings _adminAreaSettings;
        private readonly ILocalizationService _localizationService;
        private readonly ICustomerActivityService _customerActivityService;
        private readonly ICustomerService _customerService;
        private readonly IProductService _productService;
        private readonly ICategoryService _categoryService;
        private readonly IManufacturerService _manufacturerService;
        private readonly IVendorService _vendorService;
        private readonly IPictureService _pictureService;
        private readonly IUrlRecordService _urlRecordService;
        private readonly IPermissionService _permissionService;
        private readonly IStoreService _storeService;
        private readonly ILocalizedEntityService _localizedEntityService;
        private readonly ILanguageService _languageService;
        private readonly IStoreMappingService _storeMappingService;
        private readonly IAclService _aclService;
        private readonly IDateTimeHelper _dateTimeHelper;
        private readonly IWorkContext _workContext;
        private readonly ILogger _logger;
        /// <summary>
        /// Copied from the settings at construction. It gates LogMessage and is also handed to the
        /// ZENDATRALogger instance.
        /// </summary>
        private readonly bool _showDebugInfo;
        private string _viewname = "";
        /// <summary>
        /// Set from vsn.IsExpired. ShowVersionInfo checks it before the registration flag, so an
        /// expired state takes precedence.
        /// </summary>
        private bool _IsExpiredLicense;
        /// <summary>
        /// Set from vsn.IsRegisted. It is copied into view models, and it decides whether Create
        /// enforces the 15-item cap.
        /// </summary>
        private bool _IsRegisted;
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        /// <summary>
        /// All services arrive by dependency injection. The license flags and the debug flag are
        /// captured once here, so each controller instance keeps the values it saw when it was
        /// built.
        /// </summary>
        public CollectionAdminController(
            CollectionSettings collectionSettings,
            ICollectionService collectionService,
            ICollectionTemplateService collectionTemplateService,
            AdminAreaSettings adminAreaSettings,
            ILocalizationService localizationService,
            ICustomerActivityService customerActivityService,
            ICustomerService customerService,
            IProductService productService,
            ICategoryService categoryService,
            IManufacturerService manufacturerService,
            IVendorService vendorService,
            IPictureService pictureService,
            IUrlRecordService urlRecordService,
            IPermissionService permissionService,
            IStoreService storeService,
            ILocalizedEntityService localizedEntityService,
            ILanguageService languageService,
            IStoreMappingService storeMappingService,
            IAclService aclService,
            IDateTimeHelper dateTimeHelper,
            IWorkContext workContext,
            ILogger logger,
            TestDataPlugin vsn)
        {
            this._CollectionSettings = collectionSettings;
            this._CollectionService = collectionService;
            this._CollectionTemplateService = collectionTemplateService;
            this._adminAreaSettings = adminAreaSettings;
            this._localizationService = localizationService;
            this._customerActivityService = customerActivityService;
            this._customerService = customerService;
            this._productService = productService;
            this._categoryService = categoryService;
            this._manufacturerService = manufacturerService;
            this._vendorService = vendorService;
            this._pictureService = pictureService;
            this._urlRecordService = urlRecordService;
            this._permissionService = permissionService;
            this._storeService = storeService;
            this._localizedEntityService = localizedEntityService;
            this._languageService = languageService;
            this._storeMappingService = storeMappingService;
            this._aclService = aclService;
            this._dateTimeHelper = dateTimeHelper;
            this._workContext = workContext;
            this._logger = logger;
            this._IsExpiredLicense = vsn.IsExpired;
            this._IsRegisted = vsn.IsRegisted;
            this._viewname = vsn.StoreUrl;
            this._showDebugInfo = _CollectionSettings.showDebugInfo;
            // The logger gets the same debug flag, so it and LogMessage share one switch.
            this._zendatraLogger = new ZENDATRALogger(_showDebugInfo);

        }

        #endregion

        #region Utilities

        #region Debug Info

        /// <summary>
        /// Forwards the text to the plugin logger only while debug output is enabled. Otherwise the
        /// call does nothing.
        /// </summary>
        private void LogMessage(string v)
        {
            if (_showDebugInfo)
            {
                _zendatraLogger.LogMessage(v);
            }
        }

        #endregion
        /// <summary>
        /// Renames the SEO filename of every picture linked to the item, using the item's current
        /// name. Edit calls it after saving, so a renamed collection also renames its pictures. It
        /// walks the entity's CollectionPictures collection, so any picture missing from that
        /// collection is left untouched.
        /// </summary>
        private void UpdatePictureSeoNames(CollectionItem Collection)
        {
            foreach (var cp in Collection.CollectionPictures)
            {
                _pictureService.SetSeoFilename(cp.PictureId, _pictureService.GetPictureSeName(Collection.Name));
            }
        }

        /// <summary>
        /// Writes one set of translations per locale row posted with the form. For each language it
        /// saves six text properties and a language-specific URL slug. The entity must already have
        /// an Id, which is why Create calls this only after the insert.
        /// </summary>
        private void UpdateLocales(CollectionItem Collection, CollectionItemModel model)
        {
            foreach (var localized in model.Locales)
            {
                _localizedEntityService.SaveLocalizedValue(Collection,
                                                               x => x.Name,
                                                               localized.Name,
                                                               localized.LanguageId);

                _localizedEntityService.SaveLocalizedValue(Collection,
                                                               x => x.ShortDescription,
                                                               localized.ShortDescription,
                                                               localized.LanguageId);

                _localizedEntityService.SaveLocalizedValue(Collection,
                                                               x => x.FullDescription,
                                                               localized.FullDescription,
                                                               localized.LanguageId);
                _localizedEntityService.SaveLocalizedValue(Collection,
                                                x => x.MetaKeywords,
                                                localized.MetaKeywords,
                                                localized.LanguageId);

                _localizedEntityService.SaveLocalizedValue(Collection,
                                                               x => x.MetaDescription,
                                                               localized.MetaDescription,
                                                               localized.LanguageId);

                _localizedEntityService.SaveLocalizedValue(Collection,
                                                               x => x.MetaTitle,
                                                               localized.MetaTitle,
                                                               localized.LanguageId);

                //search engine name
                var seName = _urlRecordService.ValidateSeName(Collection, localized.SeName, localized.Name, false);
                // The false flag lets the localized slug stay empty when both the localized SeName
                // and the localized Name are blank. The main slug in Create and Edit passes true
                // so that it is never empty.
                _urlRecordService.SaveSlug(Collection, seName, localized.LanguageId);
            }
        }

        /// <summary>
        /// Fills the customer-role checkbox list. When excludeProperties is false and an entity is
        /// given, the selection is loaded from the stored ACL. When excludeProperties is true, the
        /// posted SelectedCustomerRoleIds are kept, which is what a failed POST needs in order to
        /// redisplay the user's choices. A null model throws ArgumentNullException.
        /// </summary>
        private void PrepareAclModel(CollectionItemModel model, CollectionItem Collection, bool excludeProperties)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            if (!excludeProperties && Collection != null)
            {
                model.SelectedCustomerRoleIds = _aclService.GetCustomerRoleIdsWithAccess(Collection).ToList();
            }


            // Passing true includes hidden roles, so every role can be ticked. Each entry is
            // marked selected when its Id is in SelectedCustomerRoleIds.
            foreach (var customerRole in _customerService.GetAllCustomerRoles(true))
            {
                model.AvailableCustomerRoles.Add(new SelectListItem
                {
                    Text = customerRole.Name,
                    Value = customerRole.Id.ToString(),
                    Selected = model.SelectedCustomerRoleIds.Contains(customerRole.Id)
                });
            }
        }

        /// <summary>
        /// Brings the stored ACL records in line with the posted selection by walking all roles. It
        /// inserts records for newly ticked roles, deletes records for roles that are no longer
        /// ticked, and leaves the rest alone. For example, with stored {1,3} and selected {1,2},
        /// role 2 is inserted, role 3 is deleted and role 1 is kept.
        /// </summary>
        private void SaveAclMappings(CollectionItem Collection, CollectionItemModel model)
        {
            // The flag is set only on the in-memory entity. The caller must save the entity
            // afterwards, which Create and Edit do with their second UpdateCollectionItem call.
            Collection.SubjectToAcl = model.SelectedCustomerRoleIds.Any();
            var existingAclRecords = _aclService.GetAclRecords(Collection);
            var allCustomerRoles = _customerService.GetAllCustomerRoles(true);
            foreach (var customerRole in allCustomerRoles)
            {
                if (model.SelectedCustomerRoleIds.Contains(customerRole.Id))
                {
                    //new role
                    if (existingAclRecords.Count(acl => acl.CustomerRoleId == customerRole.Id) == 0)
                    {
                        // Inserts a record only when none exists for this role, so a role that is
                        // already mapped never gets a duplicate row.
                        _aclService.InsertAclRecord(Collection, customerRole.Id);
                    }
                }
                else
                {
                    //remove role
                    var aclRecordToDelete = existingAclRecords.FirstOrDefault(acl => acl.CustomerRoleId == customerRole.Id);
                    if (aclRecordToDelete != null)
                    {
                        _aclService.DeleteAclRecord(aclRecordToDelete);
                    }
                }
            }
        }

        /// <summary>
        /// Works like PrepareAclModel, for stores. With excludeProperties false and an entity
        /// present, the selection comes from the stored mappings. Otherwise the posted
        /// SelectedStoreIds are kept. Hidden stores are included.
        /// </summary>
        private void PrepareStoresMappingModel(CollectionItemModel model, CollectionItem Collection, bool excludeProperties)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            if (!excludeProperties && Collection != null)
            {
                model.SelectedStoreIds = _storeMappingService.GetStoresIdsWithAccess(Collection).ToList();
            }

            foreach (var store in _storeService.GetAllStores(true))
            {
                model.AvailableStores.Add(new SelectListItem
                {
                    Text = store.Name,
                    Value = store.Id.ToString(),
                    Selected = model.SelectedStoreIds.Contains(store.Id)
                });
            }
        }

        /// <summary>
        /// Syncs store mappings the same way SaveAclMappings syncs roles. For example, with stored
        /// {1} and selected {2}, store 2 is added and store 1 is removed. LimitedToStores becomes
        /// true only if at least one store is selected, and it is persisted by the caller's later
        /// update.
        /// </summary>
        protected void SaveStoreMappings(CollectionItem collectionItem, CollectionItemModel model)
        {
            collectionItem.LimitedToStores = model.SelectedStoreIds.Any();
            var existingStoreMappings = _storeMappingService.GetStoreMappings(collectionItem);
            var allStores = _storeService.GetAllStores(true);
            foreach (var store in allStores)
            {
                if (model.SelectedStoreIds.Contains(store.Id))
                {
                    //new store
                    if (existingStoreMappings.Count(sm => sm.StoreId == store.Id) == 0)
                    {
                        _storeMappingService.InsertStoreMapping(collectionItem, store.Id);
                    }
                }
                else
                {
                    //remove store
                    var storeMappingToDelete = existingStoreMappings.FirstOrDefault(sm => sm.StoreId == store.Id);
                    if (storeMappingToDelete != null)
                    {
                        _storeMappingService.DeleteStoreMapping(storeMappingToDelete);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the shared parts of the item form: license state, view path, local timestamps, and
        /// the manufacturer, template and vendor dropdowns. It throws on a null model. With a null
        /// entity the dates are left unset. setPredefinedValues is true only on the first Create
        /// GET, where it turns Published on.
        /// </summary>
        protected virtual void PrepareCollectionItemModel(CollectionItemModel model, CollectionItem collectionItem, bool setPredefinedValues, bool excludeProperties)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }
            model.IsRegisted = _IsRegisted;
            // Stores the full Razor path of the CollectionItem view so the page can reference it.
            model.ViewPath = GetViewName("CollectionItem");
            if (collectionItem != null)
            {
                // Stored times are UTC and are converted to the current user's time zone for
                // display only.
                model.CreatedOn = _dateTimeHelper.ConvertToUserTime(collectionItem.CreatedOnUtc, DateTimeKind.Utc);
                model.UpdatedOn = _dateTimeHelper.ConvertToUserTime(collectionItem.UpdatedOnUtc, DateTimeKind.Utc);
            }

            //manufacturers
            model.AvailableManufacturers.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Catalog.Products.Fields.Manufacturer.None"), Value = "0" });
            // The localized "None" entry with value 0 is added before the real manufacturers, so a
            // ManufacturerId of 0 stands for no manufacturer. The vendor list below follows the
            // same pattern.
            var manufacturers = _manufacturerService.GetAllManufacturers(showHidden: true);
            foreach (var m in manufacturers)
            {
                model.AvailableManufacturers.Add(new SelectListItem { Text = m.Name, Value = m.Id.ToString() });
            }

            var templates = _CollectionTemplateService.GetAllCollectionTemplates();
            foreach (var template in templates)
            {
                model.AvailableCollectionTemplates.Add(new SelectListItem
                {
                    Text = template.Name,
                    Value = template.Id.ToString()
                });
            }

            // True when the signed-in customer acts as a vendor, so the view can tell vendor
            // sessions from admin sessions.
            model.IsLoggedInAsVendor = _workContext.CurrentVendor != null;

            model.AvailableVendors.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Catalog.Products.Fields.Vendor.None"), Value = "0" });
            var vendors = _vendorService.GetAllVendors(showHidden: true);
            foreach (var v in vendors)
            {
                model.AvailableVendors.Add(new SelectListItem { Text = v.Name, Value = v.Id.ToString() });
            }

            //default values
            if (setPredefinedValues)
            {
                model.Published = true;
            }

        }


        /// <summary>
        /// Builds the plugin-relative Razor path from a bare view name. For example,
        /// "CollectionList" becomes
        /// "~/Plugins/MelveVo.SimpleCollection/Views/CollectionList.cshtml".
        /// </summary>
        protected string GetViewName(string viewname)
        {
            return "~/Plugins/MelveVo.SimpleCollection/Views/" + viewname + ".cshtml";
        }

        /// <summary>
        /// Shows at most one notice. The expired message returns early, so the unregistered message
        /// appears only when the license is not expired and the install is not registered.
        /// </summary>
        private void ShowVersionInfo()
        {
            if (_IsExpiredLicense)
            {
                ErrorNotification(_localizationService.GetResource("ZENDATRA.Collection.TrialVersionFooter"), true);
                return;
            }
            if (!_IsRegisted)
            {
                ErrorNotification(_localizationService.GetResource("ZENDATRA.Collection.NonRegisterVersionFooter"), true);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// The admin menu entry point, which simply forwards to the list page.
        /// </summary>
        public IActionResult Index()
        {
            return RedirectToAction("List");
        }

        /// <summary>
        /// Builds the search form for the grid. Each filter list starts with an "All" entry with
        /// value 0, which the POST List passes through as its no-filter value. It also shows the
        /// license notice.
        /// </summary>
        public IActionResult List()
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            var model = new CollectionListModel();

            //manufacturers
            model.AvailableManufacturers.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });
            var manufacturers = _manufacturerService.GetAllManufacturers(showHidden: true);
            foreach (var m in manufacturers)
            {
                model.AvailableManufacturers.Add(new SelectListItem { Text = m.Name, Value = m.Id.ToString() });
            }

            //stores
            model.AvailableStores.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });
            foreach (var s in _storeService.GetAllStores(true))
            {
                model.AvailableStores.Add(new SelectListItem { Text = s.Name, Value = s.Id.ToString() });
            }

            //vendors
            model.AvailableVendors.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });
            var vendors = _vendorService.GetAllVendors(showHidden: true);
            foreach (var v in vendors)
            {
                model.AvailableVendors.Add(new SelectListItem { Text = v.Name, Value = v.Id.ToString() });
            }

            //"Published" property
            //0 - all (according to "ShowHidden" parameter)
            //1 - published only
            //2 - unpublished only
            model.AvailablePublishedOptions.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });
            model.AvailablePublishedOptions.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.Published"), Value = "1" });
            model.AvailablePublishedOptions.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.Unpublished"), Value = "2" });
            model.IsRegisted = _IsRegisted;
            ShowVersionInfo();
            return View(GetViewName("CollectionList"), model);
        }

        /// <summary>
        /// Grid data source for the list page. The filters come from the posted
        /// CollectionListModel, and paging comes from the Kendo DataSourceRequest.
        /// </summary>
        [HttpPost]
        public IActionResult List(DataSourceRequest command, CollectionListModel model)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedKendoGridJson();

            // Turns the three-way dropdown into a nullable flag. 1 becomes true, 2 becomes false,
            // and 0 or any other value stays null, meaning no published filter.
            bool? overridePublished = null;

            if (model.SearchPublishedId == 1)
                overridePublished = true;
            else if (model.SearchPublishedId == 2)
                overridePublished = false;

            // The literal 0 sits in the position that AdminTabStripContentList fills with a
            // product id, so no product filter applies here. Kendo pages start at 1, hence Page -
            // 1. Hidden items are included.
            var collections = _CollectionService.SearchCollections(
                model.SearchCollectionName,
                0,
                manufacturerId: model.SearchManufacturerId,
                collectionStoreId: model.SearchStoreId,
                vendorId: model.SearchVendorId,
                pageIndex: command.Page - 1,
                pageSize: command.PageSize,
                showHidden: true,
                overridePublished: overridePublished
            );

            // Data is a deferred Select. Rows are projected while Json serializes the result, and
            // each row costs one manufacturer lookup and one or two picture lookups. The page size
            // limits how many rows run.
            var gridModel = new DataSourceResult
            {
                Data = collections.Select(x =>
                {
                    var collectionModel = x.ToModel<CollectionItemModel>();

                    var manuf = _manufacturerService.GetManufacturerById(x.ManufacturerId);
                    if (manuf != null)
                    {
                        collectionModel.ManufacturerName = manuf.Name;
                    }

                    // The grid never shows the full description, so it is blanked to keep the JSON
                    // response small.
                    collectionModel.FullDescription = "";

                    // The picture with the lowest DisplayOrder becomes the thumbnail. For example,
                    // with orders 5, 1 and 3, the picture ordered 1 is used.
                    var pic = _CollectionService.GetCollectionPicturesByCollectionItemId(x.Id)
                        .OrderBy(c => c.DisplayOrder)
                        .FirstOrDefault();

                    Picture picture = null;
                    if (pic != null)
                    {
                        picture = _pictureService.GetPictureById(pic.PictureId);
                    }

                    // The picture may be null here when the item has no linked picture or the
                    // picture record is gone. 75 is the target thumbnail size passed to the
                    // picture service.
                    collectionModel.PictureThumbnailUrl = _pictureService.GetPictureUrl(picture, 75);

                    return collectionModel;

                }),
                Total = collections.TotalCount
            };

            return Json(gridModel);
        }

        /// <summary>
        /// Renders an empty form. Non-vendor users start with ShowOnManufactrurerPage ticked, and
        /// PrepareCollectionItemModel also sets Published.
        /// </summary>
        public IActionResult Create()
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            var model = new CollectionItemModel();
            //default value
            if (_workContext.CurrentVendor == null)
            {
                model.ShowOnManufactrurerPage = true;
            }
            PrepareCollectionItemModel(model, null, true, true);
            //locales
            AddLocales(_languageService, model.Locales);

            // excludeProperties is false but there is no entity yet, so nothing is loaded and
            // every role and store starts unticked.
            PrepareAclModel(model, null, false);
            PrepareStoresMappingModel(model, null, false);

            return View(GetViewName("CollectionItemCreate"), model);
        }

        /// <summary>
        /// ParameterBasedOnFormName sets continueEditing to true when the "save-continue" button
        /// posted the form, which decides whether the user returns to Edit or to List.
        /// </summary>
        [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
        public IActionResult Create(CollectionItemModel model, bool continueEditing)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            // An invalid model skips all saving and falls through to the redisplay at the bottom.
            if (ModelState.IsValid)
            {
                //a vendor's collection belongs to that vendor
                if (_workContext.CurrentVendor != null)
                {
                    // Whatever vendor was posted is overwritten, so a vendor can only create items
                    // owned by itself.
                    model.VendorId = _workContext.CurrentVendor.Id;
                }
                //vendors cannot edit "Show on home page" property
                if (_workContext.CurrentVendor != null)
                {
                    // Vendors always create items with both visibility flags off, whatever the
                    // form sent.
                    model.ShowOnHomePage = false;
                    model.ShowOnManufactrurerPage = false;
                }

                // The count is taken only for unregistered installs, using SearchCollections with
                // its default arguments. For example, with 14 items the insert proceeds, and with
                // 15 it falls through to the "Limited" error and the form is shown again.
                int cntCollection = 0;
                if (!_IsRegisted)
                {
                    cntCollection = _CollectionService.SearchCollections().Count();
                }
                if (_IsRegisted || cntCollection < 15)
                {
                    // Both timestamps are set from the same moment in UTC.
                    var Collection = model.ToEntity<CollectionItem>();
                    Collection.CreatedOnUtc = DateTime.UtcNow;
                    Collection.UpdatedOnUtc = DateTime.UtcNow;
                    // The insert must come first, because the slug, locales, ACL records and store
                    // mappings below all need the new entity's Id.
                    _CollectionService.InsertCollectionItem(Collection);

                    // search engine name
                    model.SeName = _urlRecordService.ValidateSeName(Collection, model.SeName, Collection.Name, true);
                    // Language 0 stores the standard slug. ValidateSeName was called with true, so
                    // when the posted SeName is empty it falls back to the item name and the slug
                    // is never blank.
                    _urlRecordService.SaveSlug(Collection, model.SeName, 0);

                    //locales
                    UpdateLocales(Collection, model);

                    //Customer roles
                    SaveAclMappings(Collection, model);

                    //Stores
                    SaveStoreMappings(Collection, model);

                    // The second update saves the SubjectToAcl and LimitedToStores flags that the
                    // mapping helpers changed on the entity.
                    _CollectionService.UpdateCollectionItem(Collection);

                    // Logs the activity with the localized template, filled with the item name and
                    // tied to the entity.
                    _customerActivityService.InsertActivity("AddNewCollectionItem", string.Format(_localizationService.GetResource("ZENDATRA.Collection.ActivityLog.AddNewCollectionItem"), Collection.Name), Collection);

                    SuccessNotification(_localizationService.GetResource("ZENDATRA.Collection.Added"), true);

                    // A save-and-continue goes to Edit for the new Id. A plain save goes back to
                    // List.
                    return continueEditing ? RedirectToAction("Edit", new { id = Collection.Id }) : RedirectToAction("List");
                }
                // Reached only when the 15-item cap blocked the insert. The code then continues to
                // redisplay the form with the posted values.
                ErrorNotification(_localizationService.GetResource("ZENDATRA.Collection.Limited"), true);
            }

            // Redisplays the form after a validation failure or a blocked insert.
            // excludeProperties true keeps the user's ticked roles and stores instead of reloading
            // stored ones.
            PrepareCollectionItemModel(model, null, false, true);
            PrepareAclModel(model, null, true);
            PrepareStoresMappingModel(model, null, true);

            return View(GetViewName("CollectionItemCreate"), model);
        }

        /// <summary>
        /// Loads one item for editing. A missing or Deleted item, or an item owned by another
        /// vendor, sends the user back to the list instead of showing the form.
        /// </summary>
        public IActionResult Edit(int id)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            var CollectionItem = _CollectionService.GetCollectionItemById(id);
            if (CollectionItem == null || CollectionItem.Deleted)
                return RedirectToAction("List");

            if (_workContext.CurrentVendor != null && CollectionItem.VendorId != _workContext.CurrentVendor.Id)
            {
                return RedirectToAction("List");
            }

            // Mapping the entity to the model fills the main fields. PrepareCollectionItemModel
            // then adds the dropdowns and converts the timestamps.
            var model = CollectionItem.ToModel<CollectionItemModel>();
            PrepareCollectionItemModel(model, CollectionItem, false, false);
            //locales
            AddLocales(_languageService, model.Locales, (locale, languageId) =>
            {
                // With both flags false, each field holds only the stored translation for that
                // language. It does not fall back to the default value, so untranslated fields
                // stay empty in the form.
                locale.Name = _localizationService.GetLocalized(CollectionItem, x => x.Name, languageId, false, false);
                locale.ShortDescription = _localizationService.GetLocalized(CollectionItem, x => x.ShortDescription, languageId, false, false);
                locale.FullDescription = _localizationService.GetLocalized(CollectionItem, x => x.FullDescription, languageId, false, false);
                locale.MetaKeywords = _localizationService.GetLocalized(CollectionItem, x => x.MetaKeywords, languageId, false, false);
                locale.MetaDescription = _localizationService.GetLocalized(CollectionItem, x => x.MetaDescription, languageId, false, false);
                locale.MetaTitle = _localizationService.GetLocalized(CollectionItem, x => x.MetaTitle, languageId, false, false);
                // The slug is read per language with the same no-fallback flags, so it matches
                // what UpdateLocales saved.
                locale.SeName = _urlRecordService.GetSeName(CollectionItem, languageId, false, false);
            });
            //ACL
            PrepareAclModel(model, CollectionItem, false);
            //Stores
            PrepareStoresMappingModel(model, CollectionItem, false);

            return View(GetViewName("CollectionItemEdit"), model);
        }

        /// <summary>
        /// Saves an edited item. It reloads the entity from storage and checks the deleted state
        /// and vendor ownership before looking at ModelState, so a failed validation never
        /// redisplays an item the user may not see.
        /// </summary>
        [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
        public IActionResult Edit(CollectionItemModel model, bool continueEditing)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            var Collection = _CollectionService.GetCollectionItemById(model.Id);
            if (Collection == null || Collection.Deleted)
                return RedirectToAction("List");

            if (_workContext.CurrentVendor != null && Collection.VendorId != _workContext.CurrentVendor.Id)
            {
                return RedirectToAction("List");
            }

            if (ModelState.IsValid)
            {
                //a vendor's collection belongs to that vendor
                if (_workContext.CurrentVendor != null)
                {
                    // Forces the item to stay with the signed-in vendor.
                    model.VendorId = _workContext.CurrentVendor.Id;
                }

                //vendors cannot edit "Show on home page" property
                if (_workContext.CurrentVendor != null)
                {
                    // Unlike Create, a vendor's edit keeps the stored visibility flags rather than
                    // clearing them, so the vendor cannot change them in either direction.
                    model.ShowOnHomePage = Collection.ShowOnHomePage;
                    model.ShowOnManufactrurerPage = Collection.ShowOnManufactrurerPage;
                }

                // Copies the posted fields onto the loaded entity instead of building a new one,
                // so values the model does not carry are preserved.
                Collection = model.ToEntity(Collection);
                Collection.UpdatedOnUtc = DateTime.UtcNow;
                _CollectionService.UpdateCollectionItem(Collection);
                //search engine name
                model.SeName = _urlRecordService.ValidateSeName(Collection, model.SeName, Collection.Name, true);
                _urlRecordService.SaveSlug(Collection, model.SeName, 0);
                //locales
                UpdateLocales(Collection, model);

                //Customer roles
                SaveAclMappings(Collection, model);

                //Stores
                SaveStoreMappings(Collection, model);

                // pictures
                UpdatePictureSeoNames(Collection);
                // The second update saves the ACL and store flags set by SaveAclMappings and
                // SaveStoreMappings.
                _CollectionService.UpdateCollectionItem(Collection);

                _customerActivityService.InsertActivity("EditCollectionItem", string.Format(_localizationService.GetResource("ZENDATRA.Collection.ActivityLog.EditCollectionItem"), Collection.Name), Collection);

                SuccessNotification(_localizationService.GetResource("ZENDATRA.Collection.Updated"), true);

                return continueEditing ? RedirectToAction("Edit", new { id = Collection.Id }) : RedirectToAction("List");
            }

            // Redisplays the form after a validation failure. ACL and store lists keep the posted
            // selections, and the dates come from the stored entity.
            PrepareCollectionItemModel(model, Collection, false, true);
            PrepareAclModel(model, Collection, true);
            PrepareStoresMappingModel(model, Collection, true);

            return View(GetViewName("CollectionItemEdit"), model);
        }


        /// <summary>
        /// Deletes one item and redirects to List. A missing item, or one owned by another vendor,
        /// just redirects without deleting anything.
        /// </summary>
        [HttpPost]
        public IActionResult Delete(int id)
        {

            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            var Collection = _CollectionService.GetCollectionItemById(id);
            if (Collection == null)
                return RedirectToAction("List");

            if (_workContext.CurrentVendor != null && Collection.VendorId != _workContext.CurrentVendor.Id)
            {
                return RedirectToAction("List");
            }

            _CollectionService.DeleteCollectionItem(Collection);

            _customerActivityService.InsertActivity("DeleteCollectionItem", string.Format(_localizationService.GetResource("ZENDATRA.Collection.ActivityLog.DeleteCollectionItem"), Collection.Name), Collection);

            SuccessNotification(_localizationService.GetResource("ZENDATRA.Collection.Deleted"), true);

            return RedirectToAction("List");
        }

        /// <summary>
        /// Bulk delete from the grid. A null id list deletes nothing. For a vendor, items owned by
        /// others are skipped without notice. The response is always Result = true, whatever was
        /// deleted.
        /// </summary>
        [HttpPost]
        public IActionResult DeleteSelected(ICollection<int> selectedIds)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            var Collections = new List<CollectionItem>();
            if (selectedIds != null)
            {
                Collections.AddRange(_CollectionService.GetCollectionItemsByIds(selectedIds.ToArray()));
                for (var i = 0; i < Collections.Count; i++)
                {
                    var Collection = Collections[i];
                    if (_workContext.CurrentVendor == null || Collection.VendorId == _workContext.CurrentVendor.Id)
                    {
                        _CollectionService.DeleteCollectionItem(Collection);
                    }
                }
            }

            return Json(new { Result = true });
        }

        #region Collection Product Info

        #region Products

        /// <summary>
        /// Grid of products linked to one collection item, paged and including hidden links. A link
        /// whose product no longer exists is shown with an empty name and as unpublished instead of
        /// being dropped.
        /// </summary>
        [HttpPost]
        public IActionResult ProductList(DataSourceRequest command, int collectionItemId)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedKendoGridJson();

            var Collections = _CollectionService.GetCollectionProductsByCollectionItemId(collectionItemId,
                command.Page - 1, command.PageSize, showHidden: true);
            var gridModel = new DataSourceResult
            {
                Data = Collections.Select(x =>
                {
                    string productName;
                    bool published;
                    var product = _productService.GetProductById(x.ProductId);
                    if (product != null)
                    {
                        productName = product.Name;
                        published = product.Published;
                    }
                    else
                    {
                        productName = string.Empty;
                        published = false;
                    }

                    return new CollectionItemModel.CollectionProductModel
                    {
                        Id = Convert.ToInt32(x.Id),
                        CollectionItemId = Convert.ToInt32(x.CollectionItemId),
                        ProductId = Convert.ToInt32(x.ProductId),
                        DisplayOrder = x.DisplayOrder,
                        ProductName = productName,
                        Published = published
                    };
                }
                ).ToList(),
                Total = Collections.TotalCount
            };

            return Json(gridModel);
        }

        /// <summary>
        /// Removes one product link, looked up by its own Id. A missing link throws
        /// ArgumentException. A vendor gets a plain text refusal when the parent item belongs to
        /// another vendor.
        /// </summary>
        [HttpPost]
        public IActionResult ProductDelete(int id)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedKendoGridJson();

            var Collection = _CollectionService.GetCollectionProductById(id);
            if (Collection == null)
                throw new ArgumentException("No Collection Collection mapping found with the specified id");

            if (_workContext.CurrentVendor != null)
            {
                var collectionItem = _CollectionService.GetCollectionItemById(Collection.CollectionItemId);
                if (collectionItem != null && collectionItem.VendorId != _workContext.CurrentVendor.Id)
                {
                    return Content("This is not your CollectionItem");
                }
            }

            _CollectionService.DeleteCollectionProduct(Collection);

            // NullJsonResult is an empty JSON reply, which the grid accepts as a successful
            // delete.
            return new NullJsonResult();
        }

        /// <summary>
        /// The grid's inline edit can change only DisplayOrder. The other posted fields are
        /// ignored, and the link is looked up by model.Id.
        /// </summary>
        [HttpPost]
        public IActionResult ProductUpdate(CollectionItemModel.CollectionProductModel model)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedKendoGridJson();

            var CollectionProduct = _CollectionService.GetCollectionProductById(model.Id);
            if (CollectionProduct == null)
                throw new ArgumentException("No Collection Collection mapping found with the specified id");

            if (_workContext.CurrentVendor != null)
            {
                var collectionItem = _CollectionService.GetCollectionItemById(CollectionProduct.CollectionItemId);
                if (collectionItem != null && collectionItem.VendorId != _workContext.CurrentVendor.Id)
                {
                    return Content("This is not your CollectionItem");
                }
            }

            CollectionProduct.DisplayOrder = model.DisplayOrder;
            _CollectionService.UpdateCollectionProduct(CollectionProduct);

            return new NullJsonResult();
        }

        /// <summary>
        /// Builds the product search popup for one collection item. Each filter starts with "All"
        /// (value 0). The popup carries the target CollectionItemId through to the save POST.
        /// </summary>
        public IActionResult ProductAddPopup(int collectionItemId)
        {
            var model = new CollectionItemModel.AddProductModel();
            model.CollectionItemId = collectionItemId;
            //categories
            model.AvailableCategories.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });
            foreach (var c in _categoryService.GetAllCategories(showHidden: true))
                model.AvailableCategories.Add(new SelectListItem { Text = _categoryService.GetFormattedBreadCrumb(c), Value = c.Id.ToString() });

            //manufacturers
            model.AvailableManufacturers.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });
            foreach (var m in _manufacturerService.GetAllManufacturers(showHidden: true))
                model.AvailableManufacturers.Add(new SelectListItem { Text = m.Name, Value = m.Id.ToString() });

            //stores
            model.AvailableStores.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });
            foreach (var s in _storeService.GetAllStores(true))
                model.AvailableStores.Add(new SelectListItem { Text = s.Name, Value = s.Id.ToString() });

            //vendors
            model.AvailableVendors.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });
            foreach (var v in _vendorService.GetAllVendors(showHidden: true))
                model.AvailableVendors.Add(new SelectListItem { Text = v.Name, Value = v.Id.ToString() });

            //product types
            model.AvailableProductTypes = ProductType.SimpleProduct.ToSelectList(false).ToList();
            // The enum list is built first and "All" is then inserted at index 0, so it appears at
            // the top of the list.
            model.AvailableProductTypes.Insert(0, new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });

            return View(GetViewName("CollectionProductAddPopup"), model);
        }

        [HttpPost]
        public IActionResult ProductAddPopupList(DataSourceRequest command, CollectionItemModel.AddProductModel model)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedKendoGridJson();

            var gridModel = new DataSourceResult();
            // The category list holds a single id, and a product type of 0 becomes null, meaning
            // no type filter. Paging uses the same Page - 1 conversion as the other grids, and
            // hidden products are included.
            var products = _productService.SearchProducts(
                categoryIds: new List<int> { model.SearchCategoryId },
                manufacturerId: model.SearchManufacturerId,
                storeId: model.SearchStoreId,
                vendorId: model.SearchVendorId,
                productType: model.SearchProductTypeId > 0 ? (ProductType?)model.SearchProductTypeId : null,
                keywords: model.SearchProductName,
                pageIndex: command.Page - 1,
                pageSize: command.PageSize,
                showHidden: true
            );
            gridModel.Data = products.Select(x =>
            {
                return x.ToModel<ProductModel>();
            });
            gridModel.Total = products.TotalCount;

            return Json(gridModel);
        }

        /// <summary>
        /// FormValueRequired restricts this overload to posts that include the "save" button, which
        /// tells it apart from the GET with the same name.
        /// </summary>
        [HttpPost]
        [FormValueRequired("save")]
        public IActionResult ProductAddPopup(string btnId, string formId, CollectionItemModel.AddProductModel model)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            // A vendor adding products to another vendor's item is redirected before anything is
            // inserted.
            if (_workContext.CurrentVendor != null)
            {
                var collectionItem = _CollectionService.GetCollectionItemById(model.CollectionItemId);
                if (collectionItem != null && collectionItem.VendorId != _workContext.CurrentVendor.Id)
                    return RedirectToAction("List");
            }

            if (model.SelectedProductIds != null)
            {
                foreach (var id in model.SelectedProductIds)
                {
                    var product = _productService.GetProductById(id);
                    if (product != null)
                    {
                        // The links are reloaded for every selected id, so a link inserted earlier
                        // in the same loop is seen. For example, the selection [7, 7] inserts
                        // product 7 once and skips the second 7. Ids with no product are skipped.
                        var CollectionCollections = _CollectionService.GetCollectionProductsByCollectionItemId(model.CollectionItemId, 0, int.MaxValue, true);
                        if (CollectionCollections.FindCollectionProduct(id, model.CollectionItemId) == null)
                        {
                            var CollectionCollection = new CollectionProduct();
                            CollectionCollection.CollectionItemId = model.CollectionItemId;
                            CollectionCollection.ProductId = id;

                            // DisplayOrder is not set, so a new link keeps the entity's default
                            // order.
                            _CollectionService.InsertCollectionProduct(CollectionCollection);
                        }
                    }
                }
            }

            // These ViewBag values are passed back to the popup view along with the posted btnId
            // and formId, and RefreshPage is set to true.
            ViewBag.RefreshPage = true;
            ViewBag.btnId = btnId;
            ViewBag.formId = formId;

            return View(GetViewName("CollectionProductAddPopup"), model);
        }

        /// <summary>
        /// Links an existing picture to an item. A pictureId of 0, a missing item or a missing
        /// picture throws ArgumentException. The picture is then saved again with its own binary,
        /// MIME type and filename but the posted alt and title, and finally it is renamed after the
        /// item.
        /// </summary>
        public IActionResult CollectionPictureAdd(int pictureId, int displayOrder,
           string overrideAltAttribute, string overrideTitleAttribute, int collectionItemId)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            if (pictureId == 0)
                throw new ArgumentException();

            var Collection = _CollectionService.GetCollectionItemById(collectionItemId);
            if (Collection == null)
                throw new ArgumentException("No Collection found with the specified id");

            if (_workContext.CurrentVendor != null && Collection.VendorId != _workContext.CurrentVendor.Id)
            {
                return RedirectToAction("List");
            }

            var picture = _pictureService.GetPictureById(pictureId);
            if (picture == null)
                throw new ArgumentException("No picture found with the specified id");

            _CollectionService.InsertCollectionPicture(new CollectionPicture
            {
                PictureId = pictureId,
                CollectionItemId = collectionItemId,
                DisplayOrder = displayOrder,
            });

            // The binary is loaded and written back unchanged. The only new data here is the pair
            // of alt and title attribute overrides.
            _pictureService.UpdatePicture(picture.Id, _pictureService.LoadPictureBinary(picture), picture.MimeType,
                picture.SeoFilename, overrideAltAttribute, overrideTitleAttribute, isNew: true);

            // Gives the picture an SEO filename based on the collection name, the same rule
            // UpdatePictureSeoNames applies after an edit.
            _pictureService.SetSeoFilename(pictureId, _pictureService.GetPictureSeName(Collection.Name));

            return Json(new { Result = true });
        }

        /// <summary>
        /// Lists an item's pictures in a single unpaged grid. The vendor check returns a text
        /// refusal for items owned by another vendor.
        /// </summary>
        [HttpPost]
        public IActionResult CollectionPictureList(DataSourceRequest command, int collectionItemId)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedKendoGridJson();
            //check 
            if (_workContext.CurrentVendor != null)
            {
                var Collection = _CollectionService.GetCollectionItemById(collectionItemId);
                if (Collection != null && Collection.VendorId != _workContext.CurrentVendor.Id)
                {
                    return Content("This is not your CollectionItem");
                }
            }


            // A link whose picture record is missing is deleted during projection and filtered out
            // as null. ToList runs the Select right away, so the cleanup happens once, before the
            // count is taken.
            var CollectionPictures = _CollectionService.GetCollectionPicturesByCollectionItemId(collectionItemId)
                .Select(x =>
                {
                    var picture = _pictureService.GetPictureById(x.PictureId);
                    if (picture == null)
                    {
                        _CollectionService.DeleteCollectionPicture(x);
                        return null;
                    }

                    return new CollectionItemModel.CollectionPictureModel
                    {
                        Id = x.Id,
                        CollectionItemId = x.CollectionItemId,
                        PictureId = x.PictureId,
                        PictureUrl = _pictureService.GetPictureUrl(picture),
                        OverrideAltAttribute = picture.AltAttribute,
                        OverrideTitleAttribute = picture.TitleAttribute,
                        DisplayOrder = x.DisplayOrder
                    };
                })
                .Where(p => p != null)
                .ToList();

            // Total equals the number of rows actually returned, because this grid is not paged.
            var gridModel = new DataSourceResult
            {
                Data = CollectionPictures,
                Total = CollectionPictures.Count
            };
            return Json(gridModel);
        }

        /// <summary>
        /// Saves a picture row edited in the grid. DisplayOrder is written to the link. The alt and
        /// title overrides are written to the picture itself by re-saving it with its existing
        /// binary. A missing link or picture throws ArgumentException.
        /// </summary>
        [HttpPost]
        public IActionResult CollectionPictureUpdate(CollectionItemModel.CollectionPictureModel model)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedKendoGridJson();

            var CollectionPicture = _CollectionService.GetCollectionPictureById(model.Id);
            if (CollectionPicture == null)
                throw new ArgumentException("No Collection picture found with the specified id");

            if (_workContext.CurrentVendor != null)
            {
                var Collection = _CollectionService.GetCollectionItemById(CollectionPicture.CollectionItemId);
                if (Collection != null && Collection.VendorId != _workContext.CurrentVendor.Id)
                {
                    return Content("This is not your CollectionItem");
                }
            }

            CollectionPicture.DisplayOrder = model.DisplayOrder;
            _CollectionService.UpdateCollectionPicture(CollectionPicture);

            var picture = _pictureService.GetPictureById(CollectionPicture.PictureId);
            if (picture == null)
                throw new ArgumentException("No picture found with the specified id");
            _pictureService.UpdatePicture(picture.Id, _pictureService.LoadPictureBinary(picture), picture.MimeType,
                picture.SeoFilename, model.OverrideAltAttribute, model.OverrideTitleAttribute, isNew: true);

            return new NullJsonResult();
        }

        /// <summary>
        /// Removes a picture from an item. The link is deleted first, and the picture record itself
        /// is deleted afterwards, so the picture does not survive in the media store. A missing
        /// link throws before anything changes.
        /// </summary>
        [HttpPost]
        public IActionResult CollectionPictureDelete(int id)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedKendoGridJson();

            var CollectionPicture = _CollectionService.GetCollectionPictureById(id);
            if (CollectionPicture == null)
                throw new ArgumentException("No Collection picture found with the specified id");

            var CollectionId = CollectionPicture.CollectionItemId;

            if (_workContext.CurrentVendor != null)
            {
                var Collection = _CollectionService.GetCollectionItemById(CollectionId);
                if (Collection != null && Collection.VendorId != _workContext.CurrentVendor.Id)
                {
                    return Content("This is not your CollectionItem");
                }
            }

            // The picture id is saved before the link is deleted, because it is needed afterwards
            // to load and delete the picture.
            var pictureId = CollectionPicture.PictureId;
            _CollectionService.DeleteCollectionPicture(CollectionPicture);

            var picture = _pictureService.GetPictureById(pictureId);
            if (picture == null)
                throw new ArgumentException("No picture found with the specified id");
            _pictureService.DeletePicture(picture);


            return new NullJsonResult();
        }

        #endregion

        #region Admin Tab

        /// <summary>
        /// Renders the collection tab for another entity's admin page. When entitygroup is blank or
        /// entityid is 0, it returns an empty result so nothing is drawn.
        /// </summary>
        public IActionResult AdminTabStripContent(string entitygroup = "", int entityid = 0)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            if (string.IsNullOrWhiteSpace(entitygroup) || entityid == 0)
            {
                return new EmptyResult();
            }

            var model = new TabContentModel();
            model.IsRegisted = _IsRegisted;
            model.EntityGroup = entitygroup;
            model.EntityId = entityid;
            return View(GetViewName("CollectionTabStripContentForm"), model);
        }

        /// <summary>
        /// Grid for that tab. entitygroup is matched case-insensitively. For example, "Product"
        /// with entityid 12 searches with productId 12, and "manufacturer" with 5 uses
        /// manufacturerId 5. Any other group leaves both ids at 0 and returns the text message
        /// instead of grid data.
        /// </summary>
        [HttpPost]
        public IActionResult AdminTabStripContentList(DataSourceRequest command, string entitygroup = "", int entityid = 0)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedKendoGridJson();

            if (string.IsNullOrWhiteSpace(entitygroup) || entityid == 0)
            {
                return Content(string.Format("Parameters not invalid.entitygroup={0},entityid={1}.", entitygroup, entityid));
            }

            int productId = 0;//处理产品编号
            if (entitygroup.Equals("product", StringComparison.InvariantCultureIgnoreCase))
            {
                productId = entityid;
            }
            int manufacturerId = 0;//处理厂家编号
            if (entitygroup.Equals("manufacturer", StringComparison.InvariantCultureIgnoreCase))
            {
                manufacturerId = entityid;
            }

            if (productId == 0 && manufacturerId == 0)
            {
                return Content(string.Format("Parameters not invalid.pid={0},mid={1}.", productId, manufacturerId));
            }

            // The product and manufacturer ids are passed positionally here. Unlike the main list,
            // no showHidden argument is passed, so the service default applies.
            var items = _CollectionService.SearchCollections(
                "",
                productId,
                manufacturerId,
                pageIndex: command.Page - 1,
                pageSize: command.PageSize
            );
            var gridModel = new DataSourceResult
            {
                Data = items.Select(x =>
                {
                    var collectionModel = x.ToModel<CollectionItemModel>();


                    var manuf = _manufacturerService.GetManufacturerById(x.ManufacturerId);
                    if (manuf != null)
                    {
                        collectionModel.ManufacturerName = manuf.Name;
                    }

                    //require for grid perfermance 
                    //not good load full description of collection
                    collectionModel.FullDescription = "";

                    //load thumb
                    var pic = _CollectionService.GetCollectionPicturesByCollectionItemId(x.Id)
                        .OrderBy(c => c.DisplayOrder)
                        .FirstOrDefault();

                    Picture picture = null;
                    if (pic != null)
                    {
                        picture = _pictureService.GetPictureById(pic.PictureId);
                    }

                    collectionModel.PictureThumbnailUrl = _pictureService.GetPictureUrl(picture, 75);
                    //load thumb

                    return collectionModel;

                }),
                Total = items.TotalCount
            };

            return Json(gridModel);
        }

        /// <summary>
        /// Unlinks one product from the tab grid. id is the collection item and entityid is the
        /// product, and the matching link is found among that item's links. Because showHidden is
        /// false here, a link hidden from that query is reported as not found and throws.
        /// </summary>
        [HttpPost]
        public IActionResult AdminTabStripContentDelete(DataSourceRequest command, string entitygroup = "", int entityid = 0, int id = 0)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedKendoGridJson();

            var product = _CollectionService.GetCollectionProductsByCollectionItemId(id, pageIndex: 0, pageSize: int.MaxValue - 1, showHidden: false)
                .Where(p => p.ProductId == entityid).FirstOrDefault();

            if (product == null)
                throw new ArgumentException("No Collection Collection mapping found");

            if (_workContext.CurrentVendor != null)
            {
                var collectionItem = _CollectionService.GetCollectionItemById(product.CollectionItemId);
                if (collectionItem != null && collectionItem.VendorId != _workContext.CurrentVendor.Id)
                {
                    return Content("This is not your CollectionItem");
                }
            }

            _CollectionService.DeleteCollectionProduct(product);

            return new NullJsonResult();
        }
        #endregion

        #region Collection

        /// <summary>
        /// Builds the popup for adding one product to collections. It offers manufacturer, store
        /// and vendor filters, each headed by "All" (value 0), and keeps the ProductId for the save
        /// POST.
        /// </summary>
        public IActionResult CollectionAddPopup(int productId)
        {
            var model = new CollectionItemModel.AddCollectionModel();
            model.ProductId = productId;
            //manufacturers
            model.AvailableManufacturers.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });
            foreach (var manufacturer in _manufacturerService.GetAllManufacturers(showHidden: true))
                model.AvailableManufacturers.Add(new SelectListItem { Text = manufacturer.Name, Value = manufacturer.Id.ToString() });

            //stores
            model.AvailableStores.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });
            foreach (var s in _storeService.GetAllStores(true))
                model.AvailableStores.Add(new SelectListItem { Text = s.Name, Value = s.Id.ToString() });

            //vendors
            model.AvailableVendors.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });
            foreach (var v in _vendorService.GetAllVendors(showHidden: true))
                model.AvailableVendors.Add(new SelectListItem { Text = v.Name, Value = v.Id.ToString() });

            return View(GetViewName("CollectionCollectionAddPopup"), model);
        }

        [HttpPost]
        public IActionResult CollectionAddPopupList(DataSourceRequest command, CollectionItemModel.AddCollectionModel model)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            var gridModel = new DataSourceResult();
            // Searches collection items with the popup filters, including hidden ones. Page - 1
            // converts Kendo's one-based page to the service's zero-based index.
            var Collections = _CollectionService.SearchCollections(showHidden: true,
                    collectionName: model.SearchCollectionName,
                    manufacturerId: model.SearchManufacturerId,
                    collectionStoreId: model.SearchStoreId,
                    vendorId: model.SearchVendorId,
                pageIndex: command.Page - 1,
                pageSize: command.PageSize);
            gridModel.Data = Collections.Select(x =>
            {
                return x.ToModel<CollectionItemModel>();
            });
            gridModel.Total = Collections.TotalCount;

            return Json(gridModel);
        }

        /// <summary>
        /// The reverse of the product popup: it links the one ProductId to every selected
        /// collection. Ids that match no item are skipped, and items that already hold the link are
        /// left alone.
        /// </summary>
        [HttpPost]
        [FormValueRequired("save")]
        public IActionResult CollectionAddPopup(string btnId, string formId, CollectionItemModel.AddCollectionModel model)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            if (model.SelectedCollectionIds != null)
            {
                foreach (var id in model.SelectedCollectionIds)
                {
                    var Collection = _CollectionService.GetCollectionItemById(id);
                    if (Collection != null)
                    {
                        // The target item's links are reloaded for each selected id before the
                        // duplicate check, so every item is checked against its current stored
                        // links.
                        var CollectionCollections = _CollectionService.GetCollectionProductsByCollectionItemId(Collection.Id, 0, int.MaxValue, true);
                        if (CollectionCollections.FindCollectionProduct(model.ProductId, id) == null)
                        {
                            var CollectionCollection = new CollectionProduct();
                            CollectionCollection.CollectionItemId = Collection.Id;
                            CollectionCollection.ProductId = model.ProductId;

                            _CollectionService.InsertCollectionProduct(CollectionCollection);
                        }
                    }
                }
            }

            // Same ViewBag values as the product popup: RefreshPage is set to true, and the posted
            // btnId and formId are passed back to the popup view.
            ViewBag.RefreshPage = true;
            ViewBag.btnId = btnId;
            ViewBag.formId = formId;

            return View(GetViewName("CollectionCollectionAddPopup"), model);
        }
        #endregion

        #endregion
        #endregion
    }
}
