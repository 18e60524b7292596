/*
 * Serves the admin pages and grid endpoints for collection items: listing and searching them,
 * creating, editing and deleting them, exporting and importing them as XLSX or CSV, and managing
 * each item's linked products and pictures, plus the collection tabs shown on category,
 * manufacturer and product edit pages. Most actions first check the AccessManageCollection
 * permission, and most changing actions then compare the current vendor with the item's VendorId,
 * so a vendor account only changes its own items. Create and Edit share one save sequence: map the
 * model onto the entity and persist it, write the slug, localized values, ACL records and store
 * mappings, then persist again so the SubjectToAcl and LimitedToStores flags set by those helpers
 * are stored. All views are resolved through GetViewName.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;
using Newtonsoft.Json.Linq;
using System.Net;
using System.IO;
using System.Collections.Generic;
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;
using MelveVo.Plugin.Misc.SimpleCollection.Services;
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using MelveVo.Plugin.Misc.SimpleCollection.Security;
using MelveVo.Plugin.Misc.SimpleCollection.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using MelveVo.Plugin.Misc.SimpleCollection.Logger;

namespace MelveVo.Plugin.Misc.SimpleCollection.Controllers.Admin
{
    /// <summary>
    /// Inherits AccessDeniedView and AccessDeniedDataTablesJson from BaseAdminController. Full-page
    /// actions return the first when the permission check fails, and grid endpoints return the
    /// second so the data table receives JSON instead of an HTML page.
    /// </summary>
    public class CollectionAdminController : BaseAdminController
    {
        #region Fields

        private readonly ICollectionAdminModelFactory _collectionAdminModelFactory;
        private readonly ICategoryModelFactory _categoryModelFactory;
        /// <summary>
        /// Read only in the constructor, to take the debug-log switch.
        /// </summary>
        private readonly CollectionSettings _collectionSettings;
        private readonly ICollectionService _collectionService;
        private readonly ICollectionImportExportService _collectionImportExportService;
        private readonly ILocalizationService _localizationService;
        private readonly ICustomerActivityService _customerActivityService;
        private readonly ICustomerService _customerService;
        private readonly IProductService _productService;
        private readonly IPictureService _pictureService;

        private readonly IUrlRecordService _urlRecordService;
        private readonly IPermissionService _permissionService;
        private readonly IStoreService _storeService;
        private readonly ILocalizedEntityService _localizedEntityService;
        private readonly INotificationService _notificationService;
        private readonly IStoreMappingService _storeMappingService;
        private readonly IAclService _aclService;
        private readonly IWorkContext _workContext;
        private readonly ILogger _logger;
        /// <summary>
        /// Supplies the licence message shown on the list page and the licence status that decides
        /// whether Create caps the number of items.
        /// </summary>
        private readonly TestDataPlugin _testDataPlugin;

        #endregion

        /// <summary>
        /// Copied from the showDebugInfo setting once, when the controller is constructed. While it
        /// is false, LogAsync writes nothing.
        /// </summary>
        private bool _enableDebugLog;
        /// <summary>
        /// Used only through LogAsync, which the import action calls for its summary line.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;

        #region Ctor

        /// <summary>
        /// Receives every dependency by injection and only stores it. The one exception is the
        /// debug flag, which is taken from the settings here, so later reads of _enableDebugLog
        /// never consult the settings again for this instance.
        /// </summary>
        public CollectionAdminController(ICollectionAdminModelFactory collectionAdminModelFactory,
            ICategoryModelFactory categoryModelFactory,
            CollectionSettings collectionSettings,
            ICollectionService collectionService,
            ICollectionImportExportService collectionImportExportService,
            ILocalizationService localizationService,
            ICustomerActivityService customerActivityService,
            ICustomerService customerService,
            IProductService productService,
            IPictureService pictureService,
            IUrlRecordService urlRecordService,
            IPermissionService permissionService,
            IStoreService storeService,
            ILocalizedEntityService localizedEntityService,
            INotificationService notificationService,
            IStoreMappingService storeMappingService,
            IAclService aclService,
            IWorkContext workContext,
            ILogger logger,
            TestDataPlugin testDataPlugin,
            ZENDATRALogger zendatraLogger)
        {
            _collectionAdminModelFactory = collectionAdminModelFactory;
            _categoryModelFactory = categoryModelFactory;
            _collectionSettings = collectionSettings;
            _collectionService = collectionService;
            _collectionImportExportService = collectionImportExportService;
            _localizationService = localizationService;
            _customerActivityService = customerActivityService;
            _productService = productService;
            _customerService = customerService;
            _pictureService = pictureService;

            _urlRecordService = urlRecordService;
            _permissionService = permissionService;
            _storeService = storeService;
            _localizedEntityService = localizedEntityService;
            _notificationService = notificationService;
            _storeMappingService = storeMappingService;
            _aclService = aclService;
            _workContext = workContext;
            _logger = logger;
            _testDataPlugin = testDataPlugin;
            _enableDebugLog = _collectionSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Writes to the plugin logger only when debug logging was enabled at construction. When it
        /// is disabled the call completes without awaiting anything.
        /// </summary>
        private async Task LogAsync(string message)
        {
            if (_enableDebugLog)
                await _zendatraLogger.LogMessageAsync(message);
        }
        /// <summary>
        /// Forwards to the notification service. The encode flag defaults to true, so the message
        /// is HTML-encoded when shown. Callers pass false only for text they have already encoded
        /// themselves, as the import warning does.
        /// </summary>
        private void ErrorNotification(string message, bool encode = true)
        {
            _notificationService.ErrorNotification(message, encode);
        }
        private void SuccessNotification(string message, bool encode = true)
        {
            _notificationService.SuccessNotification(message, encode);
        }
        /// <summary>
        /// Makes the item's ACL records match the posted role selection by walking every customer
        /// role once. A selected role without a record gets one, and an unselected role with a
        /// record loses it. For example, with roles {1,2,3}, existing records {1,2} and selection
        /// {1,3}, role 3 is inserted, role 2 is deleted and role 1 is left alone. Records for roles
        /// not returned by the role query are never touched.
        /// </summary>
        private async Task SaveCollectionAclAsync(CollectionItem collectionItem, CollectionItemModel model)
        {
            // An empty selection clears the flag. The flag is only set on the entity here, so the
            // caller must update the item afterwards to store it, which is why Create and Edit
            // call UpdateCollectionItemAsync after this helper.
            collectionItem.SubjectToAcl = model.SelectedCustomerRoleIds.Any();
            var existingAclRecords = await _aclService.GetAclRecordsAsync(collectionItem);
            // The true argument includes roles that are not active, so such a role can still be
            // selected and kept.
            var allCustomerRoles = await _customerService.GetAllCustomerRolesAsync(true);
            foreach (var customerRole in allCustomerRoles)
            {
                if (model.SelectedCustomerRoleIds.Contains(customerRole.Id))
                {
                    //new role
                    if (existingAclRecords.Count(acl => acl.CustomerRoleId == customerRole.Id) == 0)
                        await _aclService.InsertAclRecordAsync<CollectionItem>(collectionItem, customerRole.Id);
                }
                else
                {
                    //remove role
                    var aclRecordToDelete = existingAclRecords.FirstOrDefault(acl => acl.CustomerRoleId == customerRole.Id);
                    if (aclRecordToDelete != null)
                        await _aclService.DeleteAclRecordAsync(aclRecordToDelete);
                }
            }
        }
        /// <summary>
        /// Applies the same diff as the ACL helper, but to store mappings: each store is visited
        /// once, missing mappings for selected stores are inserted and mappings for unselected
        /// stores are deleted. LimitedToStores becomes true exactly when at least one store is
        /// selected, and it is stored only by the caller's following update.
        /// </summary>
        protected async Task SaveStoreMappingsAsync(CollectionItem collectionItem, CollectionItemModel model)
        {
            //Store mapping
            collectionItem.LimitedToStores = model.SelectedStoreIds.Any();
            var existingStoreMappings = await _storeMappingService.GetStoreMappingsAsync(collectionItem);
            var allStores = await _storeService.GetAllStoresAsync();
            foreach (var store in allStores)
            {
                if (model.SelectedStoreIds.Contains(store.Id))
                {
                    //new store
                    if (existingStoreMappings.Count(sm => sm.StoreId == store.Id) == 0)
                        await _storeMappingService.InsertStoreMappingAsync<CollectionItem>(collectionItem, store.Id);
                }
                else
                {
                    //remove store
                    var storeMappingToDelete = existingStoreMappings.FirstOrDefault(sm => sm.StoreId == store.Id);
                    if (storeMappingToDelete != null)
                        await _storeMappingService.DeleteStoreMappingAsync(storeMappingToDelete);
                }
            }
        }
        /// <summary>
        /// Saves the six translatable text fields and a slug for each locale block posted with the
        /// model. The item must already have an Id, because localized values and slugs are keyed by
        /// the entity, so callers run this after the insert or update.
        /// </summary>
        private async Task SaveLocalizedCollectionItemAsync(CollectionItem collectionItem, CollectionItemModel model)
        {
            foreach (var localized in model.Locales)
            {
                await _localizedEntityService.SaveLocalizedValueAsync(collectionItem,
                    x => x.Name,
                    localized.Name,
                    localized.LanguageId);

                await _localizedEntityService.SaveLocalizedValueAsync(collectionItem,
                    x => x.ShortDescription,
                    localized.ShortDescription,
                    localized.LanguageId);

                await _localizedEntityService.SaveLocalizedValueAsync(collectionItem,
                    x => x.FullDescription,
                    localized.FullDescription,
                    localized.LanguageId);

                await _localizedEntityService.SaveLocalizedValueAsync(collectionItem,
                    x => x.MetaKeywords,
                    localized.MetaKeywords,
                    localized.LanguageId);

                await _localizedEntityService.SaveLocalizedValueAsync(collectionItem,
                    x => x.MetaDescription,
                    localized.MetaDescription,
                    localized.LanguageId);

                await _localizedEntityService.SaveLocalizedValueAsync(collectionItem,
                    x => x.MetaTitle,
                    localized.MetaTitle,
                    localized.LanguageId);

                //search engine name
                var localizedSeName = await _urlRecordService.ValidateSeNameAsync(collectionItem, localized.SeName, localized.Name, false);
                // The validated slug is stored under the locale's language id. The validation
                // above receives the localized name as its fallback source and false as its last
                // argument, whereas Create and Edit pass true when saving the language-neutral
                // slug with language id 0.
                await _urlRecordService.SaveSlugAsync(collectionItem, localizedSeName, localized.LanguageId);
            }
        }
        /// <summary>
        /// Renames the SEO filename of every picture linked to the item so that it follows the
        /// item's name. Edit calls it after mapping the posted model onto the entity, so a renamed
        /// item renames its pictures as well.
        /// </summary>
        private async Task UpdatePictureSeoNamesAsync(CollectionItem collectionItem)
        {
            var collectionPictures = await _collectionService.GetCollectionPicturesByCollectionItemIdAsync(collectionItem.Id, false);
            foreach (var collectionPicture in collectionPictures)
            {
                // The SEO name is derived from collectionItem.Name on every iteration, so all
                // pictures of the item receive the same derived name.
                await _pictureService.SetSeoFilenameAsync(collectionPicture.PictureId, await _pictureService.GetPictureSeNameAsync(collectionItem.Name));
            }
        }
        /// <summary>
        /// Shows the licence message as an error notification when the plugin returns one. A null
        /// or empty message adds nothing.
        /// </summary>
        private async Task CheckLicenceAsync()
        {
            string message = await _testDataPlugin.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(message))
                ErrorNotification(message);
        }
        /// <summary>
        /// Builds the full view path from the configured prefix, so GetViewName("List") returns
        /// Configurations.ViewPath followed by "List.cshtml".
        /// </summary>
        protected string GetViewName(string viewname)
        {
            return $"{Configurations.ViewPath}{viewname}.cshtml";
        }
        /// <summary>
        /// Runs the collection search used by both exports, with the same filters as the list page.
        /// For a vendor account the vendor filter is forced to the current vendor, whatever the
        /// form posted.
        /// </summary>
        private async Task<IList<CollectionItem>> GetCollectionItems(CollectionSearchModel searchModel)
        {
            var vendor = await _workContext.GetCurrentVendorAsync();
            if (vendor != null)
            {
                searchModel.SearchVendorId = vendor.Id;
            }
            // Maps the published filter to the tri-state argument: Active gives true, NonActive
            // gives false, and any other value leaves it null, so the search applies no published
            // override.
            bool? overridePublished = null;
            switch (searchModel.SearchPublishedId)
            {
                case (int)CollectionNavigationEnum.Active:
                    overridePublished = true;
                    break;
                case (int)CollectionNavigationEnum.NonActive:
                    overridePublished = false;
                    break;
            }
            // The search passes showHidden true and a page size of int.MaxValue - 1, and its first
            // page is returned.
            return await _collectionService.SearchCollectionsAsync(searchModel.SearchCollectionName,
                                                                            storeId: searchModel.SearchStoreId,
                                                                            manufacturerId: searchModel.SearchManufacturerId,
                                                                            vendorId: searchModel.SearchVendorId,
                                                                            pageSize: int.MaxValue - 1,
                                                                            showHidden: true,
                                                                            overridePublished: overridePublished);
        }
        /// <summary>
        /// Returns a name such as carteissimple_ followed by twelve digits for year, month, day,
        /// hour and minute, then the given extension. The time comes from the server's local clock,
        /// so two exports within the same minute get the same name.
        /// </summary>
        private static string GetExportFileName(string extension)
        {
            return $"carteissimple_{DateTime.Now:yyyyMMddHHmm}.{extension}";
        }

        #endregion

        #region Collections

        /// <summary>
        /// Renders the list page with an empty search model prepared by the factory. Rows are
        /// loaded separately by the POST overload.
        /// </summary>
        public async Task<IActionResult> List()
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            var model = await _collectionAdminModelFactory.PrepareCollectionSearchModelAsync(new CollectionSearchModel());

            // Runs after the model is built, so a licence message is queued as a notification and
            // appears on the rendered list page.
            await CheckLicenceAsync();

            return View(GetViewName("List"), model);
        }

        /// <summary>
        /// Grid endpoint for the list page. The factory applies the posted filters and paging, and
        /// the result is returned as JSON.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> List(CollectionSearchModel searchModel)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return await AccessDeniedDataTablesJson();

            var model = await _collectionAdminModelFactory.PrepareCollectionListModelAsync(searchModel);

            return Json(model);
        }

        /// <summary>
        /// Shows the empty create form.
        /// </summary>
        public async Task<IActionResult> Create()
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            var model = new CollectionItemModel();
            //ACL for vendors
            if (await _workContext.GetCurrentVendorAsync() == null)
            {
                // Only non-vendor accounts get this preset on. Vendor accounts start with it off,
                // and Create POST forces it off for them anyway.
                model.ShowOnManufactrurerPage = true;
            }
            // A null entity tells the factory to prepare the model for a new item. The last
            // argument is false on every call to this method in this controller.
            model = await _collectionAdminModelFactory.PrepareCollectionItemModelAsync(model, null, false);

            return View(GetViewName("Create"), model);
        }

        /// <summary>
        /// Saves a new item. The ParameterBasedOnFormName attribute sets continueEditing to true
        /// when the "save-continue" button submitted the form, which decides whether to redirect to
        /// Edit or to List.
        /// </summary>
        [HttpPost]
        [ParameterBasedOnFormName("save-continue", "continueEditing")]
        public async Task<IActionResult> Create(CollectionItemModel model, bool continueEditing)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            // When validation fails, everything up to the final redisplay is skipped and nothing
            // is saved.
            if (ModelState.IsValid)
            {
                var vendor = await _workContext.GetCurrentVendorAsync();
                if (vendor != null)
                {
                    // Vendor accounts always own what they create and cannot set the home-page or
                    // manufacturer-page flags, whatever the form posted.
                    model.VendorId = vendor.Id;
                    //clear admin-only and vendor-related CollectionItem properties
                    model.ShowOnHomePage = false;
                    model.ShowOnManufactrurerPage = false;
                }

                // Unregistered installs may create items only while fewer than 15 exist. For
                // example, with 14 existing items the save proceeds, and with 15 the LimitError
                // notification is shown and the form is redisplayed. Registered installs skip the
                // count entirely.
                var countCollections = 0;
                var ls = await _testDataPlugin.GetLicenseStatusAsync();
                var isRegisted = ls == LicenseStatus.Registered;
                if (!isRegisted)
                {
                    // The count comes from a search with no filters and a page size of
                    // int.MaxValue.
                    var collectionsItems = await _collectionService.SearchCollectionsAsync(pageSize: int.MaxValue);
                    countCollections = collectionsItems.Count();
                }

                if (isRegisted || countCollections < 15)
                {
                    // The mapping creates a new entity from the posted model. Both timestamps are
                    // set explicitly in UTC right after.
                    var collectionItem = model.ToEntity<CollectionItem>();

                    collectionItem.CreatedOnUtc = DateTime.UtcNow;
                    collectionItem.UpdatedOnUtc = DateTime.UtcNow;

                    // Inserted first because the slug, localized values, ACL records and store
                    // mappings below all need the new item's Id.
                    await _collectionService.InsertCollectionItemAsync(collectionItem);

                    //search engine name
                    model.SeName = await _urlRecordService.ValidateSeNameAsync(collectionItem, model.SeName, collectionItem.Name, true);
                    // Language id 0 stores the slug that is not tied to any language. The
                    // validation above received true as its last argument.
                    await _urlRecordService.SaveSlugAsync(collectionItem, model.SeName, 0);

                    await SaveLocalizedCollectionItemAsync(collectionItem, model);

                    //acl (customer roles)
                    await SaveCollectionAclAsync(collectionItem, model);

                    //stores
                    await SaveStoreMappingsAsync(collectionItem, model);

                    // The second update stores the SubjectToAcl and LimitedToStores flags that the
                    // ACL and store helpers set on the entity after the insert.
                    await _collectionService.UpdateCollectionItemAsync(collectionItem);

                    //activity log
                    await _customerActivityService.InsertActivityAsync("AddNewSimpleCollection",
                        string.Format(await _localizationService.GetResourceAsync("ActivityLog.AddNewSimpleCollection"), collectionItem.Name), collectionItem);

                    SuccessNotification(await _localizationService.GetResourceAsync("Admin.Catalog.Collections.Added"));

                    return continueEditing
                            ? RedirectToAction("Edit", new { id = collectionItem.Id })
                            : RedirectToAction("List");
                }
                else
                {
                    // No redirect follows. Execution falls through to the redisplay below, so the
                    // posted values stay in the form.
                    ErrorNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.SimpleCollection.Controller.CollectionAdminController.LimitError"));
                }
            }

            // Reached on invalid input or when the limit blocks the save. The factory reloads the
            // form's lists around the posted model.
            model = await _collectionAdminModelFactory.PrepareCollectionItemModelAsync(model, null, false);

            return View(GetViewName("Create"), model);
        }

        /// <summary>
        /// Shows the edit form for an existing item.
        /// </summary>
        public async Task<IActionResult> Edit(int id)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            var collectionItem = await _collectionService.GetCollectionItemByIdAsync(id);
            // Items flagged as Deleted are treated like missing ones and send the user back to the
            // list.
            if (collectionItem == null || collectionItem.Deleted)
                return RedirectToAction("List");

            var vendor = await _workContext.GetCurrentVendorAsync();
            // A vendor account opening another vendor's item is redirected to the list without any
            // message.
            if (vendor != null && collectionItem.VendorId != vendor.Id)
            {
                return RedirectToAction("List");
            }

            // A null model with the stored entity makes the factory build the form from the saved
            // item.
            var model = await _collectionAdminModelFactory.PrepareCollectionItemModelAsync(null, collectionItem, false);

            return View(GetViewName("Edit"), model);
        }

        /// <summary>
        /// Saves changes to an existing item. The lookup, Deleted check and vendor check repeat
        /// those of the GET action because the posted Id comes from the form.
        /// </summary>
        [HttpPost]
        [ParameterBasedOnFormName("save-continue", "continueEditing")]
        public async Task<IActionResult> Edit(CollectionItemModel model, bool continueEditing)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            var collectionItem = await _collectionService.GetCollectionItemByIdAsync(model.Id);
            if (collectionItem == null || collectionItem.Deleted)
                return RedirectToAction("List");


            var vendor = await _workContext.GetCurrentVendorAsync();
            if (vendor != null && collectionItem.VendorId != vendor.Id)
            {
                return RedirectToAction("List");
            }

            if (ModelState.IsValid)
            {
                // For vendor accounts the owner is pinned to the current vendor, and the two
                // display flags are copied from the stored item so that posted values for them are
                // ignored.
                if (vendor != null)
                {
                    model.VendorId = vendor.Id;
                    //do not allow vendors to edit these properties
                    model.ShowOnHomePage = collectionItem.ShowOnHomePage;
                    model.ShowOnManufactrurerPage = collectionItem.ShowOnManufactrurerPage;
                }

                // Maps the posted values onto the tracked entity instead of creating a new one, so
                // fields the model does not carry keep their stored values.
                collectionItem = model.ToEntity(collectionItem);
                collectionItem.UpdatedOnUtc = DateTime.UtcNow;
                // Persisted before the slug and the helpers run, so their work is based on the
                // updated name and fields.
                await _collectionService.UpdateCollectionItemAsync(collectionItem);

                //search engine name
                model.SeName = await _urlRecordService.ValidateSeNameAsync(collectionItem, model.SeName, collectionItem.Name, true);
                await _urlRecordService.SaveSlugAsync(collectionItem, model.SeName, 0);

                await SaveLocalizedCollectionItemAsync(collectionItem, model);

                //acl (customer roles)
                await SaveCollectionAclAsync(collectionItem, model);

                //stores
                await SaveStoreMappingsAsync(collectionItem, model);

                //picture seo names
                await UpdatePictureSeoNamesAsync(collectionItem);

                // The second update stores the SubjectToAcl and LimitedToStores flags changed by
                // the ACL and store helpers above.
                await _collectionService.UpdateCollectionItemAsync(collectionItem);

                //activity log
                await _customerActivityService.InsertActivityAsync("EditCollection",
                    string.Format(await _localizationService.GetResourceAsync("ActivityLog.EditCollection"), collectionItem.Name), collectionItem);

                SuccessNotification(await _localizationService.GetResourceAsync("Admin.Catalog.Collections.Updated"));

                // The same "save-continue" switch as in Create picks between staying on the edit
                // page and going back to the list.
                return continueEditing ? RedirectToAction("Edit", new { id = collectionItem.Id }) : RedirectToAction("List");
            }

            // On invalid input both the posted model and the stored entity are passed, so the form
            // keeps what the user typed while the factory fills in the rest.
            model = await _collectionAdminModelFactory.PrepareCollectionItemModelAsync(model, collectionItem, false);

            return View(GetViewName("Edit"), model);
        }

        /// <summary>
        /// Deletes one item from the edit page and returns to the list. A missing item, or another
        /// vendor's item, redirects without any message.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Delete(int id)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            var collectionItem = await _collectionService.GetCollectionItemByIdAsync(id);
            if (collectionItem == null)
                return RedirectToAction("List");

            var vendor = await _workContext.GetCurrentVendorAsync();
            if (vendor != null && collectionItem.VendorId != vendor.Id)
            {
                return RedirectToAction("List");
            }

            // The entity object remains in memory after this call, so its Name is still available
            // for the activity log entry below.
            await _collectionService.DeleteCollectionItemAsync(collectionItem);

            //activity log
            await _customerActivityService.InsertActivityAsync("DeleteCollection",
                string.Format(await _localizationService.GetResourceAsync("ActivityLog.DeleteCollection"), collectionItem.Name), collectionItem);

            SuccessNotification(await _localizationService.GetResourceAsync("Admin.Catalog.Collections.Deleted"));

            return RedirectToAction("List");
        }

        /// <summary>
        /// Bulk delete from the list grid. Ids that match no item are simply absent from the loaded
        /// list.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            var collectionItems = new List<CollectionItem>();
            // A null selection deletes nothing. The action still returns Result true, as it does
            // when items are skipped.
            if (selectedIds != null)
            {
                collectionItems.AddRange(await _collectionService.GetCollectionItemsByIdsAsync(selectedIds.ToArray()));
                var vendor = await _workContext.GetCurrentVendorAsync();

                for (var i = 0; i < collectionItems.Count; i++)
                {
                    var collectionItem = collectionItems[i];
                    // A vendor account silently skips items owned by other vendors, while a
                    // non-vendor account deletes every loaded item.
                    if (vendor == null || collectionItem.VendorId == vendor.Id)
                    {
                        await _collectionService.DeleteCollectionItemAsync(collectionItem);
                    }
                }
            }

            return Json(new { Result = true });
        }

        /// <summary>
        /// Streams the items matching the current list filters as an XLSX file named by
        /// GetExportFileName.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ExportProductsToExcel(CollectionSearchModel searchModel)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            try
            {
                var bytes = await _collectionImportExportService.ExportProductsToXlsxAsync(await GetCollectionItems(searchModel));
                return File(bytes, Nop.Core.MimeTypes.TextXlsx, GetExportFileName("xlsx"));
            }
            catch (Exception exc)
            {
                await _notificationService.ErrorNotificationAsync(exc);
                return RedirectToAction("List");
            }
        }

        /// <summary>
        /// CSV counterpart of the Excel export, with the same filters, file naming and error
        /// handling.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ExportProductsToCsv(CollectionSearchModel searchModel)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            try
            {
                var bytes = await _collectionImportExportService.ExportProductsToCsvAsync(await GetCollectionItems(searchModel));
                return File(bytes, Nop.Core.MimeTypes.TextCsv, GetExportFileName("csv"));
            }
            catch (Exception exc)
            {
                await _notificationService.ErrorNotificationAsync(exc);
                return RedirectToAction("List");
            }
        }

        /// <summary>
        /// Imports items from an uploaded file. The removeMissingProducts checkbox is passed
        /// straight to the import service. A missing or zero-length upload is rejected with a
        /// notification before anything is read.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ImportProducts(IFormFile importFile, bool removeMissingProducts)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            if (importFile is null || importFile.Length == 0)
            {
                ErrorNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.SimpleCollection.Admin.ImportExcel.UploadFile"));
                return RedirectToAction(nameof(List));
            }

            try
            {
                // The whole upload is copied into memory, and the service receives a byte array
                // rather than the request stream.
                using (var stream = new MemoryStream())
                {
                    await importFile.CopyToAsync(stream);
                    var bytes = stream.ToArray();
                    var result = await _collectionImportExportService.ImportProductsAsync(bytes, removeMissingProducts);

                    // A failed result shows all of its errors, joined by line breaks, as one
                    // encoded error notification, and skips the success message and the log line.
                    if (result.Failed)
                    {
                        ErrorNotification(string.Join(Environment.NewLine, result.Errors), true);
                        return RedirectToAction(nameof(List));
                    }

                    // Written only when debug logging is on, and only for imports that did not
                    // fail.
                    await LogAsync($"Import completed: file '{importFile.FileName}', inserted={result.Inserted}, updated={result.Updated}, unchanged={result.Unchanged}, removed={result.Removed}, errors={result.Errors.Count}");

                    // The resource string receives the inserted, updated, unchanged and removed
                    // counts as its placeholders 0 to 3, in that order.
                    SuccessNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.SimpleCollection.Admin.ImportExcel.Point"), result.Inserted, result.Updated, result.Unchanged, result.Removed));

                    if (result.Errors.Any())
                    {
                        var lines = new List<string>
                        {
                            string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.SimpleCollection.Admin.ImportExcel.ErrorsCount"), result.Errors.Count)
                        };

                        // At most 20 error lines are shown. For example, with 27 errors the
                        // warning contains the count line, the first 20 errors and a line
                        // reporting the remaining 7.
                        lines.AddRange(result.Errors.Take(20));

                        if (result.Errors.Count > 20)
                        {
                            lines.Add(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.SimpleCollection.Admin.ImportExcel.ErrorsRest"), result.Errors.Count - 20));
                        }

                        // This check sits inside the errors branch, so the list of collections
                        // that were not cleaned is shown only when the import also reported
                        // errors.
                        if (result.NotCleanedCollections.Any())
                        {
                            lines.Add(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.SimpleCollection.Admin.ImportExcel.NotCleanedCollections"), string.Join(", ", result.NotCleanedCollections)));
                        }

                        // Each line is HTML-encoded here, and encode is set to false so the
                        // service does not encode the text a second time.
                        _notificationService.WarningNotification(string.Join(Environment.NewLine, lines.Select(WebUtility.HtmlEncode)), false);
                    }
                }
            }
            catch (Exception exc)
            {
                // Exceptions thrown while reading or importing are turned into an error
                // notification, and the flow still ends with the redirect below.
                await _notificationService.ErrorNotificationAsync(exc);
            }

            return RedirectToAction(nameof(List));
        }

        #endregion

        #region CollectionItem

        #region CollectionProducts

        /// <summary>
        /// Grid endpoint listing the products linked to one item, prepared by the factory from the
        /// posted search model.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ProductList(CollectionProductSearchModel searchModel)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return await AccessDeniedDataTablesJson();

            var model = await _collectionAdminModelFactory.PrepareCollectionProductListModelAsync(searchModel);

            return Json(model);
        }

        /// <summary>
        /// Removes one product link from an item's product grid. An unknown link id throws instead
        /// of returning an error result.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ProductDelete(int id)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return await AccessDeniedDataTablesJson();

            var collectionProduct = await _collectionService.GetCollectionProductByIdAsync(id);
            if (collectionProduct == null)
                throw new ArgumentException("No collection product found with the specified id");

            var vendor = await _workContext.GetCurrentVendorAsync();
            // Only vendor accounts are checked. On a mismatch the grid receives the plain text
            // "This is not your collection" instead of JSON.
            if (vendor != null)
            {
                var collectionItem = await _collectionService.GetCollectionItemByIdAsync(collectionProduct.CollectionItemId);
                if (collectionItem != null && collectionItem.VendorId != vendor.Id)
                {
                    return Content("This is not your collection");
                }
            }

            await _collectionService.DeleteCollectionProductAsync(collectionProduct);

            // An empty JSON result tells the grid that the operation finished.
            return new NullJsonResult();
        }

        /// <summary>
        /// Updates a product link from the item's product grid. Only DisplayOrder is copied from
        /// the posted model; every other field of the link keeps its stored value.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ProductUpdate(CollectionProductModel model)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return await AccessDeniedDataTablesJson();

            var collectionProduct = await _collectionService.GetCollectionProductByIdAsync(model.Id);
            if (collectionProduct == null)
                throw new ArgumentException("No collection product found with the specified id");

            var vendor = await _workContext.GetCurrentVendorAsync();
            if (vendor != null)
            {
                var collectionItem = await _collectionService.GetCollectionItemByIdAsync(collectionProduct.CollectionItemId);
                if (collectionItem != null && collectionItem.VendorId != vendor.Id)
                {
                    return Content("This is not your collection");
                }
            }

            collectionProduct.DisplayOrder = model.DisplayOrder;
            await _collectionService.UpdateCollectionProductAsync(collectionProduct);

            return new NullJsonResult();
        }

        /// <summary>
        /// Opens the add-product popup using the category module's add-product search model and
        /// factory, so the popup offers the same product search as categories do.
        /// </summary>
        public async Task<IActionResult> ProductAddPopup(int collectionItemId)
        {
            var model = await _categoryModelFactory.PrepareAddProductToCategorySearchModelAsync(new AddProductToCategorySearchModel());
            return View(GetViewName("ProductAddPopup"), model);
        }

        /// <summary>
        /// Links the checked products to the item. The FormValueRequired attribute limits this
        /// action to posts that include the "save" field.
        /// </summary>
        [HttpPost]
        [FormValueRequired("save")]
        public async Task<IActionResult> ProductAddPopup(AddProductToCategoryModel model, int collectionItemId)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            var vendor = await _workContext.GetCurrentVendorAsync();
            if (vendor != null)
            {
                var collectionItem = await _collectionService.GetCollectionItemByIdAsync(collectionItemId);
                if (collectionItem != null && collectionItem.VendorId != vendor.Id)
                {
                    return RedirectToAction("List");
                }
            }

            // A null selection adds nothing, but the popup is still returned with the refresh flag
            // set.
            if (model.SelectedProductIds != null)
            {
                foreach (var id in model.SelectedProductIds)
                {
                    // Ids that match no product are skipped without notice.
                    var product = await _productService.GetProductByIdAsync(id);
                    if (product != null)
                    {
                        // The item's product links are loaded again for every selected product,
                        // using showHidden true.
                        var collectionProducts = await _collectionService.GetCollectionProductsByCollectionItemIdAsync(collectionItemId, showHidden: true);

                        // A product already linked to this item is not inserted again, so posting
                        // the same selection twice creates no duplicate links.
                        if (collectionProducts.FindCollectionProduct(id, collectionItemId) == null)
                        {
                            //CollectionProduct does not exist => add it
                            var collectionProduct = new CollectionProduct
                            {
                                CollectionItemId = collectionItemId,
                                ProductId = id,
                            };

                            await _collectionService.InsertCollectionProductAsync(collectionProduct);
                        }
                    }
                }
            }

            // Sets the RefreshPage flag for the popup view and returns an empty search model
            // instead of the posted one.
            ViewBag.RefreshPage = true;
            return View(GetViewName("ProductAddPopup"), new AddProductToCategorySearchModel());
        }

        #endregion

        #region CollectionPictures

        /// <summary>
        /// Links an already uploaded picture to an item, then updates that picture's alt and title
        /// and its SEO filename. A zero pictureId, an unknown item or an unknown picture throws
        /// ArgumentException.
        /// </summary>
        public async Task<IActionResult> CollectionPictureAdd(int pictureId, int displayOrder,
            string overrideAltAttribute, string overrideTitleAttribute, int collectionItemId)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            if (pictureId == 0)
                throw new ArgumentException();

            // This null check runs before the vendor check, so a missing item throws even for
            // vendor accounts rather than redirecting.
            var collectionItem = await _collectionService.GetCollectionItemByIdAsync(collectionItemId)
                ?? throw new ArgumentException("No collection item found with the specified id");

            var vendor = await _workContext.GetCurrentVendorAsync();
            if (vendor != null && collectionItem.VendorId != vendor.Id)
            {
                return RedirectToAction("List");
            }

            var picture = await _pictureService.GetPictureByIdAsync(pictureId)
                ?? throw new ArgumentException("No picture found with the specified id");

            // The link is inserted before the picture itself is updated, so if an update below
            // throws, the link remains.
            await _collectionService.InsertCollectionPictureAsync(new CollectionPicture
            {
                PictureId = pictureId,
                CollectionItemId = collectionItemId,
                DisplayOrder = displayOrder
            });

            // The existing binary, MIME type and SEO filename are passed back unchanged, so this
            // call changes only the alt and title overrides.
            await _pictureService.UpdatePictureAsync(picture.Id, await _pictureService.LoadPictureBinaryAsync(picture), picture.MimeType, picture.SeoFilename,
                overrideAltAttribute, overrideTitleAttribute, true);

            // The SEO filename is then replaced with one derived from the item's name, the same
            // derivation that UpdatePictureSeoNamesAsync applies during Edit.
            await _pictureService.SetSeoFilenameAsync(pictureId, await _pictureService.GetPictureSeNameAsync(collectionItem.Name));

            return Json(new { Result = true });
        }

        /// <summary>
        /// Grid endpoint listing an item's pictures. Vendor accounts asking for another vendor's
        /// item receive plain text instead of JSON.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CollectionPictureList(CollectionPictureSearchModel searchModel)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return await AccessDeniedDataTablesJson();

            var vendor = await _workContext.GetCurrentVendorAsync();
            if (vendor != null)
            {
                var collectionItem = await _collectionService.GetCollectionItemByIdAsync(searchModel.CollectionItemId);
                if (collectionItem != null && collectionItem.VendorId != vendor.Id)
                {
                    return Content("This is not your collection");
                }
            }
            var model = await _collectionAdminModelFactory.PrepareCollectionPictureListModelAsync(searchModel);

            return Json(model);
        }

        /// <summary>
        /// Updates a picture link from the grid: the link's DisplayOrder is saved first, then the
        /// alt and title overrides are written to the picture itself.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CollectionPictureUpdate(CollectionPictureModel model)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return await AccessDeniedDataTablesJson();

            var collectionPicture = await _collectionService.GetCollectionPictureByIdAsync(model.Id)
                ?? throw new ArgumentException("No collection picture found with the specified id");

            var vendor = await _workContext.GetCurrentVendorAsync();
            if (vendor != null)
            {
                var collectionItem = await _collectionService.GetCollectionItemByIdAsync(collectionPicture.CollectionItemId);
                if (collectionItem != null && collectionItem.VendorId != vendor.Id)
                {
                    return Content("This is not your collection");
                }
            }
            collectionPicture.DisplayOrder = model.DisplayOrder;
            await _collectionService.UpdateCollectionPictureAsync(collectionPicture);

            var picture = await _pictureService.GetPictureByIdAsync(collectionPicture.PictureId)
                ?? throw new ArgumentException("No picture found with the specified id");

            // The binary, MIME type and SEO filename are passed back unchanged, so only the two
            // override attributes change.
            await _pictureService.UpdatePictureAsync(picture.Id, await _pictureService.LoadPictureBinaryAsync(picture), picture.MimeType, picture.SeoFilename,
                model.OverrideAltAttribute, model.OverrideTitleAttribute, true);

            return new NullJsonResult();
        }

        /// <summary>
        /// Removes a picture from an item. Both the link and the picture record are deleted, so the
        /// picture is gone entirely and not just detached.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CollectionPictureDelete(int id)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return await AccessDeniedDataTablesJson();

            var collectionPicture = await _collectionService.GetCollectionPictureByIdAsync(id)
                ?? throw new ArgumentException("No collection picture found with the specified id");

            var collectionItemId = collectionPicture.CollectionItemId;
            var vendor = await _workContext.GetCurrentVendorAsync();
            if (vendor != null)
            {
                var collectionItem = await _collectionService.GetCollectionItemByIdAsync(collectionItemId);
                if (collectionItem != null && collectionItem.VendorId != vendor.Id)
                {
                    return Content("This is not your collection");
                }
            }
            // The picture id is read before the link is deleted, because it is needed to find the
            // picture afterwards.
            var pictureId = collectionPicture.PictureId;
            await _collectionService.DeleteCollectionPictureAsync(collectionPicture);

            // The link is already gone at this point, so a missing picture throws only after the
            // link has been removed.
            var picture = await _pictureService.GetPictureByIdAsync(pictureId)
                ?? throw new ArgumentException("No picture found with the specified id");

            await _pictureService.DeletePictureAsync(picture);

            return new NullJsonResult();
        }

        #endregion


        #endregion

        #region TabStrip. Collections on page edit category/manufacturer

        /// <summary>
        /// Renders the collection tab on a category or manufacturer edit page. Both query
        /// parameters default to empty and 0, so a request that lacks either one renders nothing.
        /// </summary>
        public async Task<IActionResult> AdminTabStripContent(string entitygroup = "", int entityid = 0)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();
            if (string.IsNullOrWhiteSpace(entitygroup) || entityid == 0)
            {
                return new EmptyResult();
            }

            var searchModel = new TabContentSearchModel
            {
                EntityGroup = entitygroup,
                EntityId = entityid
            };
            // The factory completes the search model for the given entity group and id before the
            // view is rendered.
            searchModel = await _collectionAdminModelFactory.PrepareTabContentSearchModelAsync(searchModel);

            return View(GetViewName("AdminTabStripContent"), searchModel);
        }

        /// <summary>
        /// Grid endpoint for that tab. An empty group or a zero id returns an empty JSON result
        /// instead of running a search.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> AdminTabStripContentList(TabContentSearchModel searchModel)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return await AccessDeniedDataTablesJson();

            if (string.IsNullOrWhiteSpace(searchModel.EntityGroup) || searchModel.EntityId == 0)
            {
                return new NullJsonResult();
            }

            // Calls the list factory overload that takes a TabContentSearchModel, which lists the
            // items related to the given entity.
            var model = await _collectionAdminModelFactory.PrepareCollectionListModelAsync(searchModel);

            return Json(model);
        }

        /// <summary>
        /// Removes a product from an item when the tab lists products. Here id is the collection
        /// item id and entityid is the product id, and the matching product link is what gets
        /// deleted.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> AdminTabStripContentDelete(string entitygroup, int entityid, int id)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return await AccessDeniedDataTablesJson();

            var vendor = await _workContext.GetCurrentVendorAsync();
            if (vendor != null)
            {
                var collectionItem = await _collectionService.GetCollectionItemByIdAsync(id);
                if (collectionItem != null && collectionItem.VendorId != vendor.Id)
                {
                    return Content("This is not your collection");
                }
            }

            // Loads every product link of the item, starting at page 0 with page size int.MaxValue
            // - 1, then picks the first link whose ProductId equals entityid.
            var collectionProducts = await _collectionService.GetCollectionProductsByCollectionItemIdAsync(id, 0, int.MaxValue - 1, false);
            var collectionProductToDelete = collectionProducts.Where(p => p.ProductId == entityid).FirstOrDefault();
            // The lookup comes back empty both when the product is not linked and when the item
            // has no links, and either case throws.
            if (collectionProductToDelete == null)
                throw new ArgumentException("No collection product found with the specified id");

            await _collectionService.DeleteCollectionProductAsync(collectionProductToDelete);

            return new NullJsonResult();
        }

        #endregion

        #region TabStrip. Collections on product edit page

        /// <summary>
        /// Opens the popup on a product edit page for choosing collections. The factory fills the
        /// choices around the given product id.
        /// </summary>
        public async Task<IActionResult> CollectionAddPopup(int productId)
        {
            var model = new AddCollectionModel
            {
                ProductId = productId
            };
            model = await _collectionAdminModelFactory.PrepareAddCollectionModelAsync(model);
            return View(GetViewName("CollectionAddPopup"), model);
        }

        /// <summary>
        /// Adds the product to each selected collection. Like the product popup, it runs only for
        /// posts that include the "save" field.
        /// </summary>
        [HttpPost]
        [FormValueRequired("save")]
        public async Task<IActionResult> CollectionAddPopup(AddCollectionModel model)
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            if (model.SelectedCollectionIds != null)
            {
                var vendor = await _workContext.GetCurrentVendorAsync();
                foreach (var id in model.SelectedCollectionIds)
                {
                    var collection = await _collectionService.GetCollectionItemByIdAsync(id);
                    // Unknown ids and collections owned by other vendors are skipped silently.
                    // Non-vendor accounts may add the product to any existing collection.
                    if (collection != null && (vendor == null || collection.VendorId == vendor.Id))
                    {
                        var collectionProducts = await _collectionService.GetCollectionProductsByCollectionItemIdAsync(collection.Id, showHidden: true);

                        // The arguments are passed in the order product id, then collection id,
                        // the same order ProductAddPopup uses, so an existing link is never
                        // duplicated.
                        if (collectionProducts.FindCollectionProduct(model.ProductId, id) == null)
                        {
                            //CollectionProduct does not exist => add it
                            var collectionProduct = new CollectionProduct
                            {
                                CollectionItemId = collection.Id,
                                ProductId = model.ProductId,
                            };
                            await _collectionService.InsertCollectionProductAsync(collectionProduct);
                        }
                    }
                }
            }
            // The popup is returned with the posted model and the RefreshPage flag set, including
            // when nothing was selected.
            ViewBag.RefreshPage = true;
            return View(GetViewName("CollectionAddPopup"), model);
        }

        #endregion
    }
}
