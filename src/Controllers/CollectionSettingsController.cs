/*
 * Serves the admin configuration page for the collection plugin and two log-file actions, and
 * every action first checks the AccessManageCollection permission. The GET Configure action loads
 * CollectionSettings and maps them to a model. It then adds the registration state from the
 * injected TestDataPlugin and fills the widget-zone choice lists from the text nodes that
 * GetPublicWidgetZones reads out of the public view file. The POST Configure action maps the
 * posted model onto the stored settings, fills a default, saves them and calls RefreshRegister. It
 * then rebuilds the page through the GET action, so the form shows what was saved. Exsit adds
 * error notifications from the registration state just before the view renders.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;
using MelveVo.Plugin.Misc.SimpleCollection.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Media;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using MelveVo.Plugin.Misc.SimpleCollection.Logger;

namespace MelveVo.Plugin.Misc.SimpleCollection.Controllers
{

    [AuthorizeAdmin]
    [Area(AreaNames.Admin)]
    public class CollectionSettingsController : BasePluginController
    {

        private readonly ISettingService _settingService;
        private readonly IPermissionService _permissionService;
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Supplies IsExpired, IsRegisted and StoreUrl to the page and has RefreshRegister called
        /// after each save.
        /// </summary>
        private readonly TestDataPlugin _vsn;

        private readonly bool _debugMode;
        private readonly ZENDATRALogger zendatraLogger;

        public CollectionSettingsController(ISettingService settingService,
            IPermissionService permissionService,
            ILocalizationService localizationService,
            TestDataPlugin vsn)
        {
            _settingService = settingService;
            _permissionService = permissionService;
            _localizationService = localizationService;
            _vsn = vsn;

            // This is fixed to false, so the logger built on the next line has debug output off in
            // this controller.
            _debugMode = false;
            zendatraLogger = new ZENDATRALogger(_debugMode);
        }

        /// <summary>
        /// Collects the value of every text node in the public view file, read as XML in document
        /// order, and treats each value as a candidate widget zone name. Any exception, such as a
        /// missing file or markup that is not well-formed XML, is logged when a logger resolves.
        /// The method then returns whatever it collected before the failure, which may be an empty
        /// list.
        /// </summary>
        private IList<string> GetPublicWidgetZones()
        {
            IList<string> result = new List<string>();
            var filePath = EngineContext.Current.Resolve<INopFileProvider>().MapPath("~/Plugins/MelveVo.Collection/Views/PublicInfo.cshtml");
            try
            {
                using (var reader = new XmlTextReader(filePath))
                {
                    // With no resolver, external references such as DTDs are not fetched while
                    // reading.
                    reader.XmlResolver = null;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Text:
                                result.Add(reader.Value);
                                break;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                var logger = EngineContext.Current.Resolve<ILogger>();
                if (logger != null)
                {
                    logger.Error(ex.Message, ex);
                }
            }
            return result;
        }

        private string GetViewName(string viewname)
        {
            return "~/Plugins/MelveVo.Collection/Views/Admin/" + viewname + ".cshtml";
        }

        /// <summary>
        /// Shows at most one error notification. An expired state wins and returns early; otherwise
        /// an unregistered state adds its message. Both notifications are persisted, so they reach
        /// the view rendered afterwards.
        /// </summary>
        private void Exsit()
        {
            if (_vsn.IsExpired)
            {
                ErrorNotification(_localizationService.GetResource("Collection.Plugin.Misc.Expired"), true);
                return;
            }
            if (!_vsn.IsRegisted)
            {
                ErrorNotification(_localizationService.GetResource("ZENDATRACollection.Plugin.Misc.Expired"), true);
            }
        }

        #region Methods

        public IActionResult Configure()
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            // Runs on every load of the configuration page, before the settings are read.
            InstallLocaleResources langResource = new InstallLocaleResources("CollectionPlugin", fromRoot: false);
            langResource.Update();

            var settings = _settingService.LoadSetting<CollectionSettings>();
            var model = settings.ToSettingsModel<CollectionSettingsModel>();

            model.IsRegisted = _vsn.IsRegisted;
            model.StoreUrl = _vsn.StoreUrl;

            // Zones are sorted into lists by a case-insensitive prefix. For example,
            // "home_page_top" lands only in the home page list and is marked selected when it
            // equals the saved WidgetZoneHomePage, ignoring case.
            IList<string> publicWidgetZones = GetPublicWidgetZones();
            foreach (var s in publicWidgetZones.Where(s => s.StartsWith("home_page", System.StringComparison.InvariantCultureIgnoreCase)))
            {
                model.AvailableWidgetZonesHomePage.Add(new SelectListItem
                {
                    Text = s,
                    Value = s,
                    Selected = s.Equals(model.WidgetZoneHomePage, System.StringComparison.InvariantCultureIgnoreCase)
                });
            }
            foreach (var s in publicWidgetZones.Where(s => s.StartsWith("manufacturer", System.StringComparison.InvariantCultureIgnoreCase)))
            {
                model.AvailableWidgetZonesManufacturerPage.Add(new SelectListItem
                {
                    Text = s,
                    Value = s,
                    Selected = s.Equals(model.WidgetZoneManufacturerPage, System.StringComparison.InvariantCultureIgnoreCase)
                });
            }
            foreach (var s in publicWidgetZones.Where(s => s.StartsWith("product", System.StringComparison.InvariantCultureIgnoreCase)))
            {
                model.AvailableWidgetZonesProductPage.Add(new SelectListItem
                {
                    Text = s,
                    Value = s,
                    Selected = s.Equals(model.WidgetZoneProductPage, System.StringComparison.InvariantCultureIgnoreCase)
                });
            }
            // The info message list takes the footer zones plus the single zone game_top. It holds
            // plain strings because several zones can be checked, and the POST action receives
            // them as a collection.
            foreach (var s in publicWidgetZones.Where(s => s.StartsWith("footer", System.StringComparison.InvariantCultureIgnoreCase) || s.Equals("game_top", System.StringComparison.InvariantCultureIgnoreCase)))
            {
                model.AvailableWidgetZonesInfoMessage.Add(s);
            }

            Exsit();

            return View(GetViewName("Configure"), model);
        }

        [HttpPost]
        public IActionResult Configure(CollectionSettingsModel model)
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();

            // An invalid post re-renders from the stored settings through the GET action, so the
            // posted values are not shown back.
            if (!ModelState.IsValid)
                return Configure();

            CollectionSettings settings = _settingService.LoadSetting<CollectionSettings>();
            settings = model.ToSettings(settings);

            // A zero or negative thumbnail size falls back to the store-wide manufacturer
            // thumbnail size from MediaSettings.
            if (settings.CollectionThumbPictureSize <= 0)
            {
                var mediaSettings = EngineContext.Current.Resolve<MediaSettings>();
                settings.CollectionThumbPictureSize = mediaSettings.ManufacturerThumbPictureSize;
            }

            var zones = "";
            if (model.CheckedWidgetZonesInfoMessage != null)
            {
                zones = string.Join(",", model.CheckedWidgetZonesInfoMessage);
            }
            // Stored as a comma-joined list with a trailing comma. Checking footer and game_top
            // gives "footer,game_top,", while a null or empty selection gives an empty string with
            // no comma.
            settings.WidgetZoneInfoMessage = zones + (!string.IsNullOrWhiteSpace(zones) ? "," : "");

            _settingService.SaveSetting(settings);

            // Called after the save and before the GET action rebuilds the page, which reads
            // IsRegisted and StoreUrl again.
            _vsn.RefreshRegister();

            SuccessNotification(_localizationService.GetResource("Admin.SimpleCollection.SaveSuccess"), true);
            // The success message is persisted because the response comes from the rebuilt GET
            // page rather than a redirect.
            return Configure();
        }

        public IActionResult ClearLogFile()
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();
            // Afterwards the user is sent to the template list page.
            zendatraLogger.ClearLogFile();

            return RedirectToAction("List", "CollectionTemplate", new { area = AreaNames.Admin });
        }

        public IActionResult GetLogFile()
        {
            if (!_permissionService.Authorize(CollectionPermissionProvider.AccessManageCollection))
                return AccessDeniedView();
            string filePath = zendatraLogger.GetLogFilePath();
            if (System.IO.File.Exists(filePath))
            {
                // Reads the whole log into memory and sends it as a download named after the file.
                // When no log file exists, the user is redirected to the template list instead.
                byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);
                return File(fileBytes, "application/zip", Path.GetFileName(filePath));
            }
            else
                return RedirectToAction("List", "CollectionTemplate", new { area = AreaNames.Admin });
        }
        #endregion

    }
}
