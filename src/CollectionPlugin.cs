/*
 * Registers the SimpleCollection plugin with the nopCommerce host as a miscellaneous plugin, an
 * admin-menu plugin and a widget plugin. GetWidgetZonesAsync builds the list of zones from the
 * injected CollectionSettings, and GetWidgetViewComponent then picks the admin or public view
 * component for each zone the host renders. ManageSiteMapAsync adds the plugin's admin menu
 * entries, but only for users who hold the collection-management permission. InstallAsync seeds
 * locale resources, permissions, default settings, widget activation, a list template and an email
 * template. UninstallAsync removes part of that setup, and UpdateAsync migrates stored settings by
 * comparing their Version number with PluginLog.ReleaseVersion.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using MelveVo.Plugin.Misc.SimpleCollection.Extensions;
using MelveVo.Plugin.Misc.SimpleCollection.Logger;
using MelveVo.Plugin.Misc.SimpleCollection.Security;
using MelveVo.Plugin.Misc.SimpleCollection.Services;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.SimpleCollection
{
    public class CollectionPlugin : BasePlugin, IMiscPlugin, IAdminMenuPlugin, IWidgetPlugin
    {
        #region Fields

        /// <summary>
        /// Builds the configuration URL and the sibling admin links in this file.
        /// </summary>
        private readonly IWebHelper _webHelper;
        /// <summary>
        /// Injected settings instance; GetWidgetZonesAsync reads its flags and zone names on every
        /// call, so the zone list follows the values of the instance the host supplies.
        /// </summary>
        private readonly CollectionSettings _CollectionSettings;

        #endregion Fields

        #region Ctor

        /// <summary>
        /// Both dependencies come from the host's dependency injection; the install and update
        /// paths below resolve their other services through EngineContext instead.
        /// </summary>
        public CollectionPlugin(IWebHelper webHelper, CollectionSettings collectionSettings)
        {
            _webHelper = webHelper;
            _CollectionSettings = collectionSettings;
        }

        #endregion Ctor

        #region Methods

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            // The relative admin path is appended with no separator, so the result depends on
            // GetStoreLocation returning a location that ends with a slash.
            return _webHelper.GetStoreLocation() + "Admin/CollectionSettings/Configure";
        }

        #region Widget

        /// <summary>
        /// Gets widget zones where this widget should be rendered
        /// </summary>
        public Task<IList<string>> GetWidgetZonesAsync()
        {
            // The two admin zones are always included, even when the plugin is disabled, so the
            // admin product and manufacturer editors keep their collection block.
            var list = new List<string>
            {                
                //admin zones                
                AdminWidgetZones.ProductDetailsBlock,
                AdminWidgetZones.ManufacturerDetailsBlock,
            };

            // When Enabled is false, only the two admin zones are returned and the per-page flags
            // are ignored.
            if (_CollectionSettings.Enabled)
            {
                // Each public zone needs both its flag and a non-blank zone name; a flag that is
                // set with an empty zone name adds nothing.
                if (_CollectionSettings.EnabledCollectionsOnHomePage && !string.IsNullOrWhiteSpace(_CollectionSettings.WidgetZoneHomePage))
                    list.Add(_CollectionSettings.WidgetZoneHomePage);

                if (_CollectionSettings.EnabledCollectionsOnManufacturerPage && !string.IsNullOrWhiteSpace(_CollectionSettings.WidgetZoneManufacturerPage))
                    list.Add(_CollectionSettings.WidgetZoneManufacturerPage);

                if (_CollectionSettings.EnabledCollectionsOnProductPage && !string.IsNullOrWhiteSpace(_CollectionSettings.WidgetZoneProductPage))
                    list.Add(_CollectionSettings.WidgetZoneProductPage);

                if (_CollectionSettings.EnabledInfoMessage && !string.IsNullOrWhiteSpace(_CollectionSettings.WidgetZoneInfoMessage))
                {
                    // The info-message setting holds a comma-separated list. For example, "a, ,b"
                    // splits into "a" and "b", because entries are trimmed and blank ones are
                    // dropped. Duplicates are not removed: with the install defaults,
                    // ManufacturerDetailsTop appears both as the manufacturer page zone and as an
                    // info-message zone.
                    var widgetZonesInfoMessage = _CollectionSettings.WidgetZoneInfoMessage.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                    list.AddRange(widgetZonesInfoMessage);
                }

            }

            // The list is built synchronously and returned as an already completed task.
            return Task.FromResult<IList<string>>(list);
        }

        /// <summary>
        /// Gets a type of a view component for displaying widget
        /// </summary>
        /// <param name="widgetZone">Name of the widget zone</param>        
        public Type GetWidgetViewComponent(string widgetZone)
        {
            // A null or blank zone name falls back to the public component rather than throwing.
            if (string.IsNullOrWhiteSpace(widgetZone))
            {
                return typeof(Components.SimpleCollectionViewComponent);
            }

            // The comparison ignores case, so an admin zone name in any letter case selects the
            // admin component; every other zone gets the public one.
            if (widgetZone.Equals(AdminWidgetZones.ProductDetailsBlock, StringComparison.InvariantCultureIgnoreCase) ||
                widgetZone.Equals(AdminWidgetZones.ManufacturerDetailsBlock, StringComparison.InvariantCultureIgnoreCase))
            {
                return typeof(Components.Admin.SimpleCollectionAdminViewComponent);
            }

            return typeof(Components.SimpleCollectionViewComponent);
        }

        /// <summary>
        /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
        /// </summary>
        public bool HideInWidgetList => false;

        #endregion Widget

        #region Admin Menu

        /// <summary>
        /// Manage site map
        /// </summary>
        /// <param name="rootNode">Root node</param>
        public async Task ManageSiteMapAsync(SiteMapNode rootNode)
        {
            // The permission service is resolved from the engine at call time; users without
            // AccessManageCollection get no menu changes at all.
            var permissionService = EngineContext.Current.Resolve<IPermissionService>();
            if (!await permissionService.AuthorizeAsync(CollectionPermissionProvider.AccessManageCollection))
                return;

            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            // The Catalog node is looked up before any nodes are added; if it is absent, the
            // shortcut at the end of this method is skipped.
            var rootPluginNodeCatalog = rootNode.ChildNodes.FirstOrDefault(x => x.SystemName == "Catalog");

            // A shared "CompanyName" group node is reused when it already exists and created only
            // when missing, so other plugins' children under it are kept.
            var companyNode = rootNode.ChildNodes.FirstOrDefault(x => x.SystemName == "CompanyName");

            if (companyNode == null)
            {
                companyNode = new SiteMapNode()
                {
                    Title = "Company Name",
                    ControllerName = "",
                    ActionName = "",
                    Visible = true,
                    RouteValues = new RouteValueDictionary() { { "area", null } },
                    SystemName = "CompanyName",
                    IconClass = "fa-sitemap",
                };
                // The new group is appended to the end of the root's children.
                rootNode.ChildNodes.Add(companyNode);
            }

            // The title is a localized resource, so the sort below orders by the text in the
            // current language.
            var pluginNode = new SiteMapNode
            {
                Title = await localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Misc.SimpleCollection"),
                ControllerName = "",
                ActionName = "",
                Visible = true,
                RouteValues = new RouteValueDictionary() { { "area", null } },
                SystemName = "MelveVo.Plugin.Misc.SimpleCollection",
                IconClass = "fa-hand-paper-o"
            };
            companyNode.ChildNodes.Add(pluginNode);
            // Re-sorting after the add places this plugin alphabetically among the group's
            // children; OrderBy is stable, so equal titles keep their earlier order.
            companyNode.ChildNodes = companyNode.ChildNodes.OrderBy(p => p.Title).ToList();

            var listNode = new SiteMapNode
            {
                Title = await localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Misc.SimpleCollection.Collections.Manage"),
                ControllerName = "",
                ActionName = "",
                Url = "Admin/CollectionAdmin/List",
                Visible = true,
                RouteValues = new RouteValueDictionary() { { "area", null } },
                SystemName = "MelveVo.Plugin.Misc.SimpleCollection.Manage",
                IconClass = "fa-dot-circle-o"
            };
            // The child entries are added in a fixed order: list, import/export, then
            // configuration.
            pluginNode.ChildNodes.Add(listNode);

            var importCollection = new SiteMapNode
            {
                Title = await localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Misc.SimpleCollection.Collections.Import/Export"),
                ControllerName = "",
                ActionName = "",
                Url = "Admin/CollectionAdmin/List",
                Visible = true,
                RouteValues = new RouteValueDictionary() { { "area", null } },
                SystemName = "MelveVo.Plugin.Misc.SimpleCollection.ImportCollection",
                IconClass = "fa-dot-circle-o"
            };
            pluginNode.ChildNodes.Add(importCollection);

            var configNode = new SiteMapNode
            {
                Title = await localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Misc.SimpleCollection.Config"),
                ControllerName = "",
                ActionName = "",
                Url = "Admin/CollectionSettings/Configure",
                Visible = true,
                RouteValues = new RouteValueDictionary() { { "area", null } },
                SystemName = "MelveVo.Plugin.Misc.SimpleCollection.Config",
                IconClass = "fa-dot-circle-o"
            };
            // This Url matches the path GetConfigurationPageUrl builds.
            pluginNode.ChildNodes.Add(configNode);

            if (rootPluginNodeCatalog != null)
            {
                var catalogChildNodes = rootPluginNodeCatalog.ChildNodes;

                var plugin = new SiteMapNode
                {
                    Title = await localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Misc.SimpleCollection"),
                    ControllerName = "",
                    ActionName = "",
                    Visible = true,
                    Url = "Admin/CollectionAdmin/List",
                    RouteValues = new RouteValueDictionary() { { "area", null } },
                    SystemName = "MelveVo.Plugin.Misc.SimpleCollection.Manage",
                    IconClass = "fa-dot-circle-o"
                };
                // Inserting at index 3 puts the shortcut fourth in the Catalog menu. It needs at
                // least three existing Catalog children, because List.Insert throws when the index
                // is greater than the count.
                catalogChildNodes.Insert(3, plugin);

            }


        }



        #endregion

        #region Install / Uninstall / Update

        /// <summary>
        /// Setup steps run in sequence, and base.InstallAsync runs only after all of them succeed.
        /// </summary>
        public override async Task InstallAsync()
        {


            // Locale resources are installed first so that the localized names used later are
            // available.
            await InstallLocaleResources.InstallAsync();
            // permissions
            var permissionService = EngineContext.Current.Resolve<IPermissionService>();
            // Registers the plugin's permission records; ManageSiteMapAsync checks one of them.
            await permissionService.InstallPermissionsAsync(new CollectionPermissionProvider());

            // Read only so that the collection thumbnail size defaults to the store's manufacturer
            // thumbnail size.
            var mediaSettings = EngineContext.Current.Resolve<MediaSettings>();

            var settingService = EngineContext.Current.Resolve<ISettingService>();
            // The defaults enable every public zone. Version is stamped with the current release
            // so that UpdateAsync skips migrations on a fresh install.
            await settingService.SaveSettingAsync(new CollectionSettings
            {
                Enabled = true,
                EnabledCollectionsOnHomePage = true,
                WidgetZoneHomePage = PublicWidgetZones.HomepageBottom,
                MaximumCollectionsOnHomePage = 18,
                EnabledCollectionsOnManufacturerPage = true,
                WidgetZoneManufacturerPage = PublicWidgetZones.ManufacturerDetailsTop,
                MaximumCollectionsOnManufacturerPage = 9999,
                EnabledCollectionsOnProductPage = true,
                WidgetZoneProductPage = PublicWidgetZones.ProductDetailsTop,
                EnabledInfoMessage = true,
                WidgetZoneInfoMessage = PublicWidgetZones.ManufacturerDetailsTop + "," + PublicWidgetZones.HomepageTop,
                CollectionThumbPictureSize = mediaSettings.ManufacturerThumbPictureSize,
                AllowProductSorting = true,
                AllowProductViewModeChanging = true,
                PageSize = 12,
                AllowCustomersToSelectPageSize = true,
                PageSizeOptions = "8, 4, 12, 16, 32, 64",
                SerialNumber = "",
                showDebugInfo = false,
                Version = PluginLog.ReleaseVersion,
            });

            //widget
            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            // The Contains check keeps the system name from being added twice on a reinstall.
            if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                // The widget settings are saved only when the list actually changed.
                await settingService.SaveSettingAsync(widgetSettings);
            }

            //data
            var collectionTemplateRepository = EngineContext.Current.Resolve<Nop.Data.IRepository<CollectionTemplate>>();
            // Seeds a single "List" template with DisplayOrder 1.
            if (collectionTemplateRepository != null)
            {
                var collectionTemplates = new List<CollectionTemplate>()
                {
                    new CollectionTemplate { Name = "List", ViewPath = "CollectionTemplate.List", DisplayOrder = 1 },
                };

                foreach (var collectionTemplate in collectionTemplates)
                {
                    // Each template is inserted one at a time, awaiting each insert.
                    await collectionTemplateRepository.InsertAsync(collectionTemplate, true);
                }
            }

            //message template
            await EngineContext.Current.Resolve<IMessageTemplateService>().InsertMessageTemplateAsync(new MessageTemplate
            {
                Name = SimpleCollectionDefaults.CollectionEmailAFriendMessage,
                Subject = "%Store.Name%. Referred collection",
                Body = "<p><a href=\"%Store.URL%\">%Store.Name%</a><br /><br />%Simple.CustomerEmail% was shopping on %Store.Name% and wanted to share the following collection with you.<br /><br /><b><a target=\"_blank\" href=\"%Simple.Collection.URL%\">%Simple.Collection.Name%</a></b><br />%Simple.Collection.ShortDescription%<br /><br />%Simple.GoodsEmailAFriendMessage%<br /><br />%Store.Name%</p>",
                IsActive = true,
                EmailAccountId = EngineContext.Current.Resolve<EmailAccountSettings>().DefaultEmailAccountId
            });

            // The default account id is read from EmailAccountSettings at install time.
            await base.InstallAsync();
        }

        /// <summary>
        /// Undoes the locale, permission, settings and widget-activation steps of InstallAsync, in
        /// the same order.
        /// </summary>
        public override async Task UninstallAsync()
        {

            // locale
            await InstallLocaleResources.UnInstallAsync("MelveVo.Plugin.Misc.SimpleCollection");

            // permissions
            var permissionService = EngineContext.Current.Resolve<IPermissionService>();
            // Uses a new provider instance of the same type as in InstallAsync, so the same
            // permission records are targeted.
            await permissionService.UninstallPermissionsAsync(new CollectionPermissionProvider());

            //settings
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            // Deletes every stored CollectionSettings value, including Version, so a later install
            // starts again from the defaults.
            await settingService.DeleteSettingAsync<CollectionSettings>();

            //widget
            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            // Saves the widget settings only when the system name was present.
            if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await settingService.SaveSettingAsync(widgetSettings);
            }

            // The base uninstall runs last, after the plugin's own data is removed.
            await base.UninstallAsync();
        }

        /// <summary>
        /// The migration is driven by the stored settings Version, not by the currentVersion and
        /// targetVersion arguments.
        /// </summary>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            var collectionSettings = EngineContext.Current.Resolve<CollectionSettings>();

            // Runs only when the stored Version is below the release. If they are equal, nothing
            // is saved and locale resources are not refreshed.
            if (collectionSettings.Version < PluginLog.ReleaseVersion)
            {
                // Stored versions below 104 get the sorting, view-mode and paging defaults. For
                // example, stored 103 takes this branch, while stored 104 with a later release
                // only has Version bumped.
                if (collectionSettings.Version < 104)
                {
                    collectionSettings.AllowProductSorting = true;
                    collectionSettings.AllowProductViewModeChanging = true;
                    collectionSettings.PageSize = 12;
                    collectionSettings.AllowCustomersToSelectPageSize = true;
                    // These page size options differ from the ones InstallAsync writes, so
                    // upgraded and fresh installs end up with different option lists.
                    collectionSettings.PageSizeOptions = "2, 6, 9, 18, 36, 72";
                }
                // Version is stamped before saving, so the next UpdateAsync call with the same
                // release takes no action.
                collectionSettings.Version = PluginLog.ReleaseVersion;
                await settingService.SaveSettingAsync(collectionSettings);


                // Locale resources are refreshed only on a real version change, after the settings
                // are saved.
                await InstallLocaleResources.UpdateAsync();
            }

        }

        #endregion

        #endregion Methods
    }

}
