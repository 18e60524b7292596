/*
 * Admin settings page for the collection plugin, with actions for its log file and trial period.
 * Every action first checks the AccessManageCollection permission and returns the access-denied
 * view if it fails. The GET Configure action loads the stored CollectionSettings into a model,
 * adds the status values from TestDataPlugin, and fills the widget-zone pickers from the text
 * nodes of the plugin's PublicInfo view. The POST action writes the model back, saves it, drops
 * the cached settings dictionary, and then calls the GET action so the page is rebuilt from what
 * was stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SimpleCollection.Logger;
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;
using MelveVo.Plugin.Misc.SimpleCollection.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Media;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;
using System.Xml;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Logging;

namespace MelveVo.Plugin.Misc.SimpleCollection.Controllers.Admin
{
    public class CollectionSettingsController :  BaseAdminController
    {
        private readonly ISettingService _settingService;
        private readonly IPermissionService _permissionService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStaticCacheManager _staticCacheManager;
        /// <summary>
        /// Supplies the licence message, status, store URL and trial data shown on the page, and
        /// performs the trial renewal and registration refresh.
        /// </summary>
        private readonly TestDataPlugin _testDataPlugin;
        /// <summary>
        /// Gate for the string overload of AddDiagnosticInformation; while it is false, that
        /// overload writes nothing.
        /// </summary>
        private readonly bool DIAGNOSTIC_LOG = false;
        /// <summary>
        /// Plugin-specific log file that ClearLogFile and GetLogFile act on, and the target of
        /// diagnostic messages.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;

        public CollectionSettingsController(ISettingService settingService,
            IPermissionService permissionService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStaticCacheManager staticCacheManager,
            TestDataPlugin testDataPlugin,
            ZENDATRALogger zendatraLogger)
        {
            _settingService = settingService;
            _permissionService = permissionService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _staticCacheManager = staticCacheManager;
            _testDataPlugin = testDataPlugin;
            _zendatraLogger = zendatraLogger;
        }

        #region Utilities

        /// <summary>
        /// Returns each text node of the plugin's Views/PublicInfo.cshtml, read as XML, as a
        /// candidate zone name; element tags themselves add nothing.
        /// </summary>
        private async Task<IList<string>> GetAvailableWidgetZones()
        {
            IList<string> result = new List<string>();

            string zonesFilePath = EngineContext.Current.Resolve<INopFileProvider>().MapPath(PluginLog.Folder + "Views/PublicInfo.cshtml");
            try
            {
                using (XmlTextReader reader = new XmlTextReader(zonesFilePath))
                {
                    // With no resolver, external entities and DTDs in the file are not fetched
                    // while reading.
                    reader.XmlResolver = null;

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Text:
                                result.Add(reader.Value);
                                break;
                            case XmlNodeType.Element:
                                break;
                            case XmlNodeType.EndElement:
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On a read or parse error the list gathered so far is returned, which may be
                // partial or empty; the logger is resolved only here, and nothing is logged if it
                // resolves to null.
                var logger = EngineContext.Current.Resolve<Nop.Services.Logging.ILogger>();
                if (logger != null)
                {
                    await logger.ErrorAsync(ex.Message, ex);
                }
            }
            return result;
        }

        private void ErrorNotification(string message, bool encode = true)
        {
            _notificationService.ErrorNotification(message, encode);
        }

        private void SuccessNotification(string message, bool encode = true)
        {
            _notificationService.SuccessNotification(message, encode);
        }

        private string GetTemplateViewPath(string viewName)
        {
            return $"{Configurations.ViewPath}{viewName}.cshtml";
        }

        /// <summary>
        /// Shows the licence message from TestDataPlugin as an error notification, but only when it
        /// is not empty.
        /// </summary>
        private async Task AddDiagnosticInformation()
        {
            var message = await _testDataPlugin.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(message))
                ErrorNotification(message);
        }

        /// <summary>
        /// Overload for free-text diagnostics, written to the plugin log only when DIAGNOSTIC_LOG
        /// is set.
        /// </summary>
        private async Task AddDiagnosticInformation(string message)
        {
            if (DIAGNOSTIC_LOG)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        #endregion

        #region Methods
        public async Task<IActionResult> Configure()
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();
            // Locale resources are refreshed on each GET so the labels in the view exist before
            // rendering.
            await InstallLocaleResources.UpdateAsync();

            var collectionSettings = await _settingService.LoadSettingAsync<CollectionSettings>();
            var model = collectionSettings.ToSettingsModel<CollectionSettingsModel>();

            model.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
            model.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
            model.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();

            // Parsing available zone names.
            IList<string> zoneNames = await GetAvailableWidgetZones();

            // zone name for home page
            foreach (var zoneName in zoneNames.Where(s => s.StartsWith("home", StringComparison.InvariantCultureIgnoreCase)))
                model.AvailableWidgetZonesHomePage.Add(new SelectListItem { Text = zoneName, Value = zoneName, Selected = zoneName.Equals(model.WidgetZoneHomePage, StringComparison.InvariantCultureIgnoreCase) });

            // zone name for manufacturer page
            foreach (var zoneName in zoneNames.Where(s => s.StartsWith("manufacturer", StringComparison.InvariantCultureIgnoreCase)))
                model.AvailableWidgetZonesManufacturerPage.Add(new SelectListItem { Text = zoneName, Value = zoneName, Selected = zoneName.Equals(model.WidgetZoneManufacturerPage, StringComparison.InvariantCultureIgnoreCase) });

            // zone name for product page
            foreach (var zoneName in zoneNames.Where(s => s.StartsWith("product", StringComparison.InvariantCultureIgnoreCase)))
                model.AvailableWidgetZonesProductPage.Add(new SelectListItem { Text = zoneName, Value = zoneName, Selected = zoneName.Equals(model.WidgetZoneProductPage, StringComparison.InvariantCultureIgnoreCase) });

            // zone names for information on the main collection page.
            foreach (var zoneName in zoneNames.Where(s => s.StartsWith("body_start", StringComparison.InvariantCultureIgnoreCase) || s.Equals("header_menu_after", StringComparison.InvariantCultureIgnoreCase)))
            {
                model.AvailableWidgetZonesInfoMessage.Add(zoneName);
            }

            await AddDiagnosticInformation();
            return View(GetTemplateViewPath("Configure"), model);
        }


        [HttpPost]
        public async Task<IActionResult> Configure(CollectionSettingsModel model)
        {

            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            // An invalid post re-runs the GET action, so the page shows the stored settings rather
            // than the rejected input.
            if (!ModelState.IsValid)
                return await Configure();

            var collectionSettings = await _settingService.LoadSettingAsync<CollectionSettings>();
            collectionSettings = model.ToSettings(collectionSettings);

            // A size of zero or less falls back to the store's manufacturer thumbnail size from
            // MediaSettings.
            if (collectionSettings.CollectionThumbPictureSize <= 0)
            {
                collectionSettings.CollectionThumbPictureSize = EngineContext.Current.Resolve<MediaSettings>().ManufacturerThumbPictureSize;
            }

            // Checked zones are stored as a comma-joined list with a trailing comma, e.g.
            // ["body_start", "header_menu_after"] becomes "body_start,header_menu_after,"; a null
            // or empty selection stores "".
            string selectedZonesInfoMessage = "";
            if (model.CheckedWidgetZonesInfoMessage != null)
                selectedZonesInfoMessage = string.Join(",", model.CheckedWidgetZonesInfoMessage);
            collectionSettings.WidgetZoneInfoMessage = selectedZonesInfoMessage + (!string.IsNullOrWhiteSpace(selectedZonesInfoMessage) ? "," : "");

            await _settingService.SaveSettingAsync(collectionSettings);
            // Removing the all-settings cache entry makes later reads pick up the values just
            // saved instead of cached ones.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
            // Runs after the save so the refresh sees the new settings.
            await _testDataPlugin.RefreshRegisterAsync();

            SuccessNotification(await _localizationService.GetResourceAsync("Admin.Catalog.Attributes.ProductAttributes.Added"));
            // Rebuilds the page through the GET action, so the form reflects the saved settings
            // and the success message appears on it.
            return await Configure();
        }


        public async Task<IActionResult> ClearLogFile()
        {

            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            // After clearing, the admin is sent to the core admin log list.
            _zendatraLogger.ClearLogFile();
            return RedirectToAction("List", "Log", new { area = AreaNames.Admin });
        }

        public async Task<IActionResult> GetLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            // A null result redirects to the admin log list instead of returning a file; otherwise
            // the bytes download as plain text under the log file's own name.
            var bytes = await _zendatraLogger.ReadAllBytesAsync();
            if (bytes != null)
            {
                return File(bytes, MimeTypes.TextPlain, Path.GetFileName(_zendatraLogger.GetLogFilePath()));
            }
            else
            {
                return RedirectToAction("List", "Log", new { area = AreaNames.Admin });
            }
        }

        public async Task<IActionResult> ExtendTrial()
        {
            if (!await _permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            // When renewal fails, the plugin's debug text goes to the diagnostic log and each
            // reported error becomes a separate error notification; in both cases the action
            // redirects to Configure, so the page reloads with the current trial state.
            if (!await _testDataPlugin.RenewTrialPeriodAsync())
            {
                await AddDiagnosticInformation(_testDataPlugin.GetDebug());
                if (_testDataPlugin.HasErrors())
                {
                    foreach (var error in _testDataPlugin.GetErrors())
                    {
                        ErrorNotification(error);
                    }
                }
            }
            else
            {
                SuccessNotification("Trial period extended.");
            }
            return RedirectToAction("Configure");
        }

        #endregion
    }
}
