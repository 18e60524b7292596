/*
 * Backs the admin grid for collection templates. The GET List action renders the grid view, and
 * the POST actions answer its data, update, add and delete requests through
 * ICollectionTemplateService. Every action first checks the AccessManageCollection permission. A
 * write that succeeds returns an empty JSON result, a validation failure returns model-state
 * errors in a DataSourceResult, and an id with no template throws an ArgumentException.
 */
using System;
using System.Linq;
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;
using MelveVo.Plugin.Misc.SimpleCollection.Services;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework.Kendoui;
using Nop.Web.Framework.Mvc;
using Nop.Services.Security;
using Nop.Services.Localization;
using Microsoft.AspNetCore.Mvc;
using MelveVo.Plugin.Misc.SimpleCollection.Security;
using MelveVo.Plugin.Misc.SimpleCollection.Logger;

namespace MelveVo.Plugin.Misc.SimpleCollection.Controllers
{

    public class CollectionTemplateController : BaseAdminController
    {
        private readonly ICollectionTemplateService _collectionTemplateService;
        private readonly IPermissionService _permissionService;
        private readonly ILocalizationService _localizationService;

        /// <summary>
        /// Copied from showDebugInfo in the injected settings at construction, so a later change to
        /// that setting reaches this controller only when it is constructed again.
        /// </summary>
        private bool _debugMode;
        private bool _isRegisted;
        private string _storeUrl = "";
        private readonly CollectionSettings _collectionSettings;
        private readonly ZENDATRALogger zendatraLogger;

        public CollectionTemplateController(ICollectionTemplateService collectionTemplateService,
            IPermissionService permissionService, ILocalizationService localizationService,
            CollectionSettings collectionSettings, TestDataPlugin vsn)
        {
            this._collectionTemplateService = collectionTemplateService;
            this._permissionService = permissionService;
            this._localizationService = localizationService;
            this._collectionSettings = collectionSettings;

            // Registration state is copied once here from TestDataPlugin.
            this._isRegisted = vsn.IsRegisted;
            this._storeUrl = vsn.StoreUrl;

            this._debugMode = _collectionSettings.showDebugInfo;
            zendatraLogger = new ZENDATRALogger(_debugMode);
        }

        /// <summary>
        /// Writes to the plugin log only when debug mode was on at construction; otherwise the
        /// message is dropped.
        /// </summary>
        private void DebugMessage(string msg)
        {
            if (_debugMode)
            {
                zendatraLogger.LogMessage(msg);
            }
        }

        protected string GetViewName(string viewname)
        {
            return "~/Plugins/MelveVo.Collection/Views/Admin/" + viewname + ".cshtml";
        }

        #region Methods

        public IActionResult List()
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            return View(GetViewName("List"));
        }

        [HttpPost]
        public IActionResult List(DataSourceRequest command)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            // The command's paging and sorting values are not read here. All templates are mapped
            // and sent in one response, and Total is their count.
            var templates = _collectionTemplateService.GetAllCollectionTemplates()
                .Select(x => x.ToModel<CollectionTemplateModel>()).ToList();
            var result = new DataSourceResult
            {
                Data = templates,
                Total = templates.Count
            };
            return Json(result);
        }

        [HttpPost]
        public IActionResult TemplateUpdate(CollectionTemplateModel model)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            if (!ModelState.IsValid)
            {
                // Validation errors go back in the grid's own result format so it can show them
                // against the row.
                return Json(new DataSourceResult { Errors = ModelState.SerializeErrors() });
            }

            var template = _collectionTemplateService.GetCollectionTemplateById(model.Id);
            // An unknown id throws rather than returning a grid error.
            if (template == null)
                throw new ArgumentException("No template found with the specified id");

            // Posted values are mapped onto the loaded entity, and that same entity is passed to
            // the update.
            template = model.ToEntity(template);
            _collectionTemplateService.UpdateCollectionTemplate(template);

            return new NullJsonResult();
        }
        [HttpPost]
        public IActionResult TemplateAdd(CollectionTemplateModel model)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            if (!ModelState.IsValid)
            {
                return Json(new DataSourceResult { Errors = ModelState.SerializeErrors() });
            }

            var template = new CollectionTemplate();
            template = model.ToEntity(template);
            _collectionTemplateService.InsertCollectionTemplate(template);

            return new NullJsonResult();
        }
        [HttpPost]
        public IActionResult TemplateDelete(int id)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            var template = _collectionTemplateService.GetCollectionTemplateById(id);
            if (template == null)
                throw new ArgumentException("No template found with the specified id");

            // Runs only after the lookup succeeds, because a missing id has already thrown before
            // the service is called.
            _collectionTemplateService.DeleteCollectionTemplate(template);

            return new NullJsonResult();
        }

        #endregion

    }
}
