/*
 * Serves the admin endpoints for listing, adding, updating and deleting collection templates. Each
 * action first checks the AccessManageCollection permission and stops with an access-denied result
 * if it fails. GET List renders the page, and POST List returns grid data built by the template
 * factory. Add and Update validate the posted model, map it onto an entity with ToEntity, and pass
 * that entity to the template service. Update and Delete first load the stored template by id.
 * Debug logging is switched by a setting that is read once, at construction.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SimpleCollection.Areas.Admin.Factories;
using MelveVo.Plugin.Misc.SimpleCollection.Logger;
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

using MelveVo.Plugin.Misc.SimpleCollection.Security;

using MelveVo.Plugin.Misc.SimpleCollection.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;

using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SimpleCollection.Controllers.Admin;

public class CollectionTemplateController : BaseAdminController
{
    private readonly ICollectionTemplateFactory _collectionTemplateFactory;

    private readonly ICollectionTemplateService _collectionTemplateService;

    private readonly IPermissionService _permissionService;

    private readonly ILocalizationService _localizationService;

    private readonly INotificationService _notificationService;
    private readonly CollectionSettings _settings;
    /// <summary>
    /// Copied from showDebugInfo in the constructor, so a later change to the setting reaches only
    /// controller instances created after it.
    /// </summary>
    private bool _debug;
    private readonly ZENDATRALogger _logger;

    public CollectionTemplateController(
        ICollectionTemplateFactory collectionTemplateFactory,
        ICollectionTemplateService collectionTemplateService,
        IPermissionService permissionService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        CollectionSettings collectionSettings,
        ZENDATRALogger zendatraLogger
        )
    {
        _collectionTemplateFactory = collectionTemplateFactory;
        _collectionTemplateService = collectionTemplateService;
        _permissionService = permissionService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _settings = collectionSettings;
        _debug = _settings.showDebugInfo;
        _logger = zendatraLogger;
    }

    /// <summary>
    /// Writes to the logger only when _debug is true; otherwise it completes without logging
    /// anything.
    /// </summary>
    private async Task LogDebugMessage(string message)
    {
        if (_debug) await _logger.LogMessageAsync(message);
    }

    private void ErrorNotification(string message, bool encode = true)
    {
        _notificationService.ErrorNotification(message, encode);
    }

    private void SuccessNotification(string message, bool encode = true)
    {
        _notificationService.SuccessNotification(message, encode);
    }

    /// <summary>
    /// Puts Configurations.ViewPath in front and ".cshtml" at the end, so "Templates/List" becomes
    /// ViewPath followed by "Templates/List.cshtml".
    /// </summary>
    protected string GetViewName(string viewname)
    {
        return $"{Configurations.ViewPath}{viewname}.cshtml";
    }

 
    /// <summary>
    /// The factory fills a fresh, empty search model for the page, and the grid then asks POST List
    /// for its rows.
    /// </summary>
    public async Task<IActionResult> List()
    {
        if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
            return AccessDeniedView();

        //prepare template model
        var model = await _collectionTemplateFactory.PrepareCollectionTemplateSearchModelAsync(new CollectionTemplateSearchModel());

        return View(GetViewName("Templates/List"), model);
    }

    [HttpPost]
    public async Task<IActionResult> List(CollectionTemplateSearchModel searchModel)
    { 
        // This action answers a grid data request, so a denial returns the DataTables-style
        // access-denied JSON instead of a view.
        if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
            return await AccessDeniedDataTablesJson();

        //prepare model
        var model = await _collectionTemplateFactory.PrepareCollectionTemplateListModelAsync(searchModel);

        return Json(model);
    }

    [HttpPost]
    public async Task<IActionResult> TemplateUpdate(CollectionTemplateModel model)
    {
      if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
            return await AccessDeniedDataTablesJson();

      // Validation errors are returned as error JSON before any lookup or write.
      if (!ModelState.IsValid)
        return ErrorJson(ModelState.SerializeErrors());

      // An id with no stored template throws here, so the request ends in an exception rather than
      // an error JSON reply.
      var template = (await _collectionTemplateService.GetCollectionTemplateByIdAsync(model.Id))
    ?? throw new ArgumentException("No key found with the specified id");

      // Posted values are copied onto the loaded entity, and that entity is what goes to the
      // update call.
      template = model.ToEntity(template);

      await _collectionTemplateService.UpdateCollectionTemplateAsync(template);

      // The empty NullJsonResult tells the grid that the change succeeded.
      return new NullJsonResult();
    }

    [HttpPost]
    public async Task<IActionResult> TemplateAdd(CollectionTemplateModel model)
    {
      if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
            return await AccessDeniedDataTablesJson();

      if (!ModelState.IsValid)
        return ErrorJson(ModelState.SerializeErrors());

      // The fresh entity is the mapping target, and the mapped result is the record that gets
      // inserted.
      var template = new Domain.CollectionTemplate();

      template = model.ToEntity(template);

      await _collectionTemplateService.InsertCollectionTemplateAsync(template);
      // Add replies with an explicit success flag, while Update and Delete reply with
      // NullJsonResult.
      return Json(new { success = true });
    }

    [HttpPost]
    public async Task<IActionResult> TemplateDelete(int id)
    {
      if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
            return await AccessDeniedDataTablesJson();

      // Same lookup as in the update action: an unknown id throws before any delete is tried.
      var template = (await _collectionTemplateService.GetCollectionTemplateByIdAsync(id))
        ?? throw new ArgumentException("No key found with the specified id");

      await _collectionTemplateService.DeleteCollectionTemplateAsync(template);

      return new NullJsonResult();
    }

}
