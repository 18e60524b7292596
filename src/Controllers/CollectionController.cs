/*
 * Serves the public storefront pages for a collection: the page reached by its SEO slug or by id,
 * a partial list of its products, and a form for emailing the collection to a friend. The slug
 * action first checks the license status, then resolves the slug, may switch the working language,
 * and redirects inactive slugs to the active one. It then hands off to the details action. The
 * details and products actions both check the settings flag and the shared accessibility check
 * before building a model through the collection model factory. The email-a-friend GET and POST
 * apply their own published, deleted and setting checks instead.
 */
using System;
using System.Threading.Tasks;
using ZENDATRALogger = MelveVo.Plugin.Misc.SimpleCollection.Logger.ZENDATRALogger;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Html;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Web.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Models.Catalog;
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using MelveVo.Plugin.Misc.SimpleCollection.Factories;
using MelveVo.Plugin.Misc.SimpleCollection.Models;
using MelveVo.Plugin.Misc.SimpleCollection.Services;
using MelveVo.Plugin.Misc.SimpleCollection.Helpers;
using MelveVo.Plugin.Misc.SimpleCollection.Security;

namespace MelveVo.Plugin.Misc.SimpleCollection.Controllers;

/// <summary>
/// Public controller; every action resolves its view through the theme path helper under the
/// Components/CollectionZENDATRA folder.
/// </summary>
public class CollectionController : BasePublicController
{
    #region Fields

    /// <summary>
    /// Builds the view models for the details page and the products partial.
    /// </summary>
    private readonly ICollectionModelFactory _collectionModelFactory;

    private readonly ILocalizationService _localizationService;
    private readonly IUrlRecordService _urlRecordService;
    private readonly ICollectionService _collectionService;
    private readonly ICustomerService _customerService;
    private readonly IAclService _aclService;
    private readonly IStoreMappingService _storeMappingService;
    private readonly IPermissionService _permissionService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly ICustomerActivityService _customerActivityService;
    private readonly ICollectionWorkflowMessageService _collectionWorkflowMessageService;
    private readonly IWebHelper _webHelper;
    private readonly IHtmlFormatter _htmlFormatter;
    /// <summary>
    /// Plugin settings; its Enabled flag gates the details and products actions, and showDebugInfo
    /// sets the debug flag.
    /// </summary>
    private readonly CollectionSettings _collectionSettings;
    private readonly CatalogSettings _catalogSettings;
    private readonly CaptchaSettings _captchaSettings;
    /// <summary>
    /// Consulted at the start of the slug action for a license status and a warning message.
    /// </summary>
    TestDataPlugin _vsn;
    #endregion

    #region Ctor
    public CollectionController(ICollectionModelFactory collectionModelFactory,

        ILocalizationService localizationService,
        IUrlRecordService urlRecordService,
        ICollectionService collectionService,
        ICustomerService customerService,
        IAclService aclService,
        IStoreMappingService storeMappingService,
        IPermissionService permissionService,
        IGenericAttributeService genericAttributeService,
        IWorkContext workContext,
        IStoreContext storeContext,
        ICustomerActivityService customerActivityService,
        ICollectionWorkflowMessageService collectionWorkflowMessageService,
        IWebHelper webHelper,
        IHtmlFormatter htmlFormatter,
        CollectionSettings collectionSettings,
        CatalogSettings catalogSettings,
        CaptchaSettings captchaSettings,
        TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger)
    {
        _collectionModelFactory = collectionModelFactory;

        _localizationService = localizationService;
        _urlRecordService = urlRecordService;
        _collectionService = collectionService;
        _customerService = customerService;
        _aclService = aclService;
        _htmlFormatter = htmlFormatter;
       _storeMappingService = storeMappingService;
        _permissionService = permissionService;
        _genericAttributeService = genericAttributeService;
        _workContext = workContext;
        _storeContext = storeContext;
        _customerActivityService = customerActivityService;
        _collectionWorkflowMessageService = collectionWorkflowMessageService;
        _webHelper = webHelper;
        _collectionSettings = collectionSettings;
        _catalogSettings = catalogSettings;
        _captchaSettings = captchaSettings;
        _vsn = vsn;
        // The debug flag is read once when the controller is constructed, so LogAsync follows the
        // setting's value at that moment.
        _debug = _collectionSettings.showDebugInfo;
        _zendatraLogger=zendatraLogger;
    }
    #endregion

    #region Methods
    
    // Logger start 
    private bool _debug;
	/// <summary>
	/// Plugin logger, only written to when the debug flag is set.
	/// </summary>
	ZENDATRALogger _zendatraLogger;
	
	/// <summary>
	/// Writes a diagnostic message only when debug output is enabled; otherwise it does nothing and
	/// completes at once.
	/// </summary>
	private async Task LogAsync(string message)
    {
        if (_debug)
        {
            await _zendatraLogger.LogMessageAsync(message);

        }
    }
	// Logger end 
	



	/// <summary>
	/// Checks whether the collection may be shown
	/// </summary>
	/// <param name="collection"></param>
	/// <returns></returns>
	private async Task<bool> CheckAccessibilityAsync(CollectionItem collection)
    {
        // guard clause
        if (collection is null || collection.Deleted)
            return false;

        // publish?
        if (!collection.Published)
        {
            // Unpublished collections stay visible only to users who hold the manage-collection
            // permission, so admins can preview them; everyone else gets false.
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return false;
        }

        //ACL (access control list)
        if (!await _aclService.AuthorizeAsync(collection))
            return false;

        //Store mapping
        if (!await _storeMappingService.AuthorizeAsync(collection))
            return false;

        // Reached only when the collection exists, is not deleted, and passes the publish, ACL and
        // store-mapping checks in that order.
        return true;
    }


    /// <summary>
    /// 	Plugin new Collection Page
    /// </summary>
    /// <param name="SeName"></param>
    /// <param name="Command"></param>
    /// <returns></returns>
    [HttpsRequirement]
    public async Task<IActionResult> CollectionSlug(string SeName, CatalogProductsCommand command)
    {
		// Expired and trial-expired licenses block the page before any slug lookup; any other
		// status lets the request continue.
		LicenseStatus licenseStatus = await _vsn.GetLicenseStatusAsync();
		if (licenseStatus==LicenseStatus.Expired || licenseStatus==LicenseStatus.TrialExpired)
		{
			// The logger is resolved from the engine container, and the warning is skipped if none
			// is returned; the redirect happens either way.
			var log  = EngineContext.Current.Resolve<ILogger>(); 
			if (log != null)
			{
				var  logger = log;
				await logger.WarningAsync(await _vsn.GetMessageAboutLicenceAsync());
			}
			// With a blocked license the visitor lands on the home page, not on an error page.
			return RedirectToAction("Index", "Home");
		}		

        if (_debug) await LogAsync("CollectionSlug=" + SeName);
        var urlRecordService= EngineContext.Current.Resolve<IUrlRecordService>();  
        // A slug with no URL record sends the visitor home rather than returning a 404.
        var urlRecord = await urlRecordService.GetBySlugAsync(SeName);
        if (urlRecord == null)
        {
            return RedirectToAction("Index", "Home");
        }
		if (_debug) await LogAsync($"urlRecord.EntityName={urlRecord.EntityName} | urlRecord.EntityId={urlRecord.EntityId}");
        // The entity name is compared ordinally and case-sensitively, so a slug that belongs to
        // any other entity type also redirects home.
        if (urlRecord.EntityName.Equals("CollectionItem"))
        {
            var workContext = EngineContext.Current.Resolve<IWorkContext>();
            var currentLanguage = await workContext.GetWorkingLanguageAsync();
            // If the slug belongs to another language, the working language switches to it, but
            // only when that language exists and is published. For example, with working language
            // 1 and a record for language 2, language 2 becomes current only if it is published.
            if (currentLanguage.Id != urlRecord.LanguageId)
            {
                var urlLanguage = await EngineContext.Current.Resolve<ILanguageService>().GetLanguageByIdAsync(urlRecord.LanguageId);
                if (urlLanguage != null)
                {
                    if (urlLanguage.Published)
                    {
                        await workContext.SetWorkingLanguageAsync(urlLanguage);
                    }
                }
            }
            // Inactive (old) slugs are resolved to the active slug for the same entity and
            // language before the page is rendered.
            if (!urlRecord.IsActive)
            {
                var activeSlug = await urlRecordService.GetActiveSlugAsync(urlRecord.EntityId, urlRecord.EntityName, urlRecord.LanguageId);
                if (!string.IsNullOrWhiteSpace(activeSlug))
                {
                    // Example: requesting "old-name" when "new-name" is active redirects to the
                    // CollectionPost route with "new-name". If the active slug differs only in
                    // case, such as "Summer" against "summer", there is no redirect and the page
                    // renders.
                    if (!activeSlug.Equals(SeName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        //redirect to active slug if found
                        return RedirectToRoute("CollectionPost", new
                        {
                            SeName = activeSlug
                        });
                    }
                }
                else
                {
                    return RedirectToAction("Index", "Home");
                }
            }
            // Delegates to CollectionDetails, which performs the enabled-setting and accessibility
            // checks that this action does not do itself.
            return await CollectionDetails(urlRecord.EntityId, command);
        }
        // Reached when the URL record belongs to some entity other than a collection item.
        return RedirectToAction("Index", "Home");
    }

    /// <summary>
    ///  	New Collection Page
    /// </summary>
    /// <param name="collectionId"></param>
    /// <returns></returns>
    [HttpsRequirement]
    public async Task<IActionResult> CollectionDetails(int collectionId, CatalogProductsCommand command)
	{
		if (_debug) await LogAsync($"CollectionDetails={collectionId}");
		//Collection is not enabled 
        if (!_collectionSettings.Enabled)
            return RedirectToRoute("Homepage");

        //Collection Item
        var collection = await _collectionService.GetCollectionItemByIdAsync(collectionId);

        // A missing, deleted, hidden or unauthorized collection all produce the same 404 response.
        if (!await CheckAccessibilityAsync(collection))
            return InvokeHttp404();

        //display "edit" (manage) link
        if (await _permissionService.AuthorizeAsync(StandardPermissionProvider.AccessAdminPanel) &&
            await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
            DisplayEditLink(Url.Action("Edit", "CollectionAdmin", new { id = collection.Id, area = AreaNames.Admin }));

        //save as recently viewed
        await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.LastContinueShoppingPageAttribute,
            _webHelper.GetThisPageUrl(false), (await _storeContext.GetCurrentStoreAsync()).Id);

        //prepare model
        var model = await _collectionModelFactory.PrepareSimpleCollectionModelAsync(collection, true, command ?? new CatalogProductsCommand());

        //activity log
		await _customerActivityService.InsertActivityAsync(ZENDATRA_SC_Defaults.C_Activity_Add, string.Format(await  _localizationService.GetResourceAsync("ActivityLog.PublicStore.ViewCollection"), collection.Name), collection);

        // The template path from the model names both the folder and the file. For example, "Grid"
        // becomes Components/CollectionZENDATRA/Grid/Grid.cshtml before theme resolution.
        return View(await ResolveViewPathHelper.GetThemesPathAsync($"Components/CollectionZENDATRA/{model.ProductTemplateViewPath}/{model.ProductTemplateViewPath}.cshtml"), model);
    }

    /// <summary>
    /// Collection Get Product
    /// </summary>
    /// <param name="collectionId"></param>
    /// <param name="command"></param>
    /// <returns></returns>
    [CheckLanguageSeoCode(ignore: true)]
    public async Task<IActionResult> GetCollectionProducts(int collectionId, CatalogProductsCommand command)
    {
        //Collection is not enabled 
        if (!_collectionSettings.Enabled)
            return NotFound();

        //Collection Item
        var collection = await _collectionService.GetCollectionItemByIdAsync(collectionId);

        // This action returns a plain 404 rather than the themed page used by the details action,
        // so the products partial responds with a bare status.
        if (!await CheckAccessibilityAsync(collection))
            return NotFound();

        //prepare model
        var model = await _collectionModelFactory.PrepareCollectionProductsModelAsync(collection, command ?? new CatalogProductsCommand());

        // Returns a partial view, so only the product list markup is rendered, without the page
        // layout.
        return PartialView(await ResolveViewPathHelper.GetThemesPathAsync("Components/CollectionZENDATRA/_CollectionProducts.cshtml"), model);
    }

    /// <summary>
    /// CollectionEmailAFriend page
    /// </summary>
    /// <param name="collectionId">Collection identifier</param>
    /// <returns></returns>
    public async Task<IActionResult> CollectionEmailAFriend(int collectionId)
    {
        var collection = await _collectionService.GetCollectionItemByIdAsync(collectionId);
        // Unlike the details page, this check does not use CheckAccessibilityAsync, so ACL, store
        // mapping and the manage permission do not apply. Any unpublished collection redirects
        // home, as does a disabled email-a-friend setting.
        if (collection == null || collection.Deleted || !collection.Published || !_catalogSettings.EmailAFriendEnabled)
            return RedirectToRoute("Homepage");
        var model = new CollectionEmailAFriendModel
        {
            CollectionId = collection.Id,
            CollectionName = await _localizationService.GetLocalizedAsync(collection, x => x.Name),
            CollectionSeName = await _urlRecordService.GetSeNameAsync(collection),
            YourEmailAddress = (await _workContext.GetCurrentCustomerAsync()).Email,
            DisplayCaptcha = _captchaSettings.Enabled && _captchaSettings.ShowOnEmailProductToFriendPage,
            PluginPath=PluginLog.Folder,
        };

        return View(await ResolveViewPathHelper.GetThemesPathAsync("Components/CollectionZENDATRA/_CollectionEmailAFriend.cshtml"), model);
    }

    /// <summary>
    /// EmailFriend page
    /// </summary>
    /// <param name="collectionId">Collection identifier</param>
    /// <returns></returns>
    [HttpPost, ActionName("CollectionEmailAFriend")]
    [FormValueRequired("send-email")]
    [ValidateCaptcha]
    public async Task<IActionResult> CollectionEmailAFriend(CollectionEmailAFriendModel model, bool captchaValid)
    {
        var collection = await _collectionService.GetCollectionItemByIdAsync(model.CollectionId);
        if (collection == null || collection.Deleted || !collection.Published || !_catalogSettings.EmailAFriendEnabled)
            return RedirectToRoute("Homepage");

        //validate CAPTCHA
        if (_captchaSettings.Enabled && _captchaSettings.ShowOnEmailProductToFriendPage && !captchaValid)
        {
            // CAPTCHA failure only records a model error; processing continues, so the guest check
            // below can add a second error before validity is tested.
            ModelState.AddModelError("", await _localizationService.GetResourceAsync("Common.WrongCaptchaMessage"));
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        // Guests are refused only when the catalog setting disallows anonymous senders; registered
        // customers always pass this check.
        if (await _customerService.IsGuestAsync(customer) && !_catalogSettings.AllowAnonymousUsersToEmailAFriend)
        {
            ModelState.AddModelError("", await _localizationService.GetResourceAsync("Products.EmailAFriend.OnlyRegisteredUsers"));
        }

        //email
        if (ModelState.IsValid)
        {
			
            //email
            await _collectionWorkflowMessageService.SendCollectionEmailAFriendMessageAsync(
                customer, (await _workContext.GetWorkingLanguageAsync()).Id, collection,
                model.YourEmailAddress, model.FriendEmail, 
                _htmlFormatter.FormatText(model.PersonalMessage, false, true, false, false, false, false));

            // After sending, the collection fields are refilled from the stored collection rather
            // than trusted from the posted form, and the success message is set for the view.
            model.CollectionId = collection.Id;
            model.CollectionName = await _localizationService.GetLocalizedAsync(collection, x => x.Name);
            model.CollectionSeName = await _urlRecordService.GetSeNameAsync(collection);
            model.PluginPath = PluginLog.Folder;
            model.SuccessfullySent = true;
            model.Result = await _localizationService.GetResourceAsync("Collections.EmailAFriend.SuccessfullySent");
            return View(await ResolveViewPathHelper.GetThemesPathAsync("Components/CollectionZENDATRA/_CollectionEmailAFriend.cshtml"), model);
        }

        //If we got this far, something failed, redisplay form
        model.CollectionId = collection.Id;
        // The form is redisplayed with the collection details and the CAPTCHA flag recomputed,
        // since these are not taken from the posted values.
        model.CollectionName = await _localizationService.GetLocalizedAsync(collection, x => x.Name);
        model.CollectionSeName = await _urlRecordService.GetSeNameAsync(collection);
        // DisplayCaptcha is recomputed from current settings, so the redisplayed form shows the
        // CAPTCHA whenever the settings require it.
        model.DisplayCaptcha = _captchaSettings.Enabled && _captchaSettings.ShowOnEmailProductToFriendPage;
        model.PluginPath = PluginLog.Folder;
        return View(await ResolveViewPathHelper.GetThemesPathAsync("Components/CollectionZENDATRA/_CollectionEmailAFriend.cshtml"), model);
    }

    #endregion
}
