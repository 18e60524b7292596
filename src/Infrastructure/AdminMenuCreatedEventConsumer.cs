/*
 * Extends the admin menu each time it is built, but only for users holding the plugin's manage
 * permission. It finds or creates a shared "MelveVo Plugins" group under the root and hangs a
 * localized "Collection" entry with three child links beneath it. It then re-sorts that group by
 * title. When a top-level "Product attributes" node exists, it also adds a shortcut to the manage
 * page inside it. Titles come from localization resources, and link targets come from
 * Routes.Admin.ImportManager.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Security;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.SimpleCollection.Infrastructure;

/// <summary>
/// Receives the freshly built menu tree from the event publisher and changes that tree in place.
/// </summary>
public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
{
    #region Fields

    private readonly ILocalizationService _localizationService;
    private readonly IPermissionService _permissionService;

    #endregion

    #region Ctor

    public AdminMenuCreatedEventConsumer(ILocalizationService localizationService,
        IPermissionService permissionService
    )
    {
        _localizationService = localizationService;
        _permissionService = permissionService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Has two early exits: a missing tree, or a current user lacking
    /// CollectionPermission.PLUGIN_MANAGE, leaves the menu untouched.
    /// </summary>
    public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
    {
        //do nothing if the admin tree menu is null
        if (eventMessage.RootMenuItem == null)
            return;

        if (!await _permissionService.AuthorizeAsync(CollectionPermission.PLUGIN_MANAGE))
            return;

        var rootMenuItem = eventMessage.RootMenuItem;

        // The group is matched by SystemName rather than Title, so every consumer using this name
        // shares one group node instead of adding a second.
        var companyNode = rootMenuItem.ChildNodes.FirstOrDefault(x => x.SystemName == "MelveVo Plugins");

        if (companyNode == null)
        {
            // add any MelveVo plugin menu to the same "MelveVo Plugins" menu
            companyNode = new AdminMenuItem
            {
                Visible = true,
                SystemName = "MelveVo Plugins",
                Title = "MelveVo Plugins",
                IconClass = "fa fa-opencart"
            };
            // The group joins the root before the plugin entry is built, so a later lookup by this
            // name in the same tree finds it.
            rootMenuItem.ChildNodes.Add(companyNode);
        }

        // The parent entry has no Url and only groups the three child links added below.
        var pluginMenuItem = new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Misc.CollectionPlugin.Admin.Menu.PluginName"),
            Visible = true,
            SystemName = "Collection",
            IconClass = "far fa-dot-circle"
        };

        //child item
        var manageNode = new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Misc.CollectionPlugin.Admin.Menu.Manage"),
            Url = Routes.Admin.ImportManager.Manage,
            Visible = true,
            SystemName = "Collection-Manager",
            IconClass = "far fa-circle"
        };

        var supplierNode = new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Misc.CollectionPlugin.Admin.Menu.Supplier"),
            Url = Routes.Admin.ImportManager.Supplier,
            Visible = true,
            SystemName = "Collection-Supplier",
            IconClass = "far fa-circle"
        };

        //child item
        var configureNode = new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Misc.CollectionPlugin.Admin.Menu.Configure"),
            Url = Routes.Admin.ImportManager.Configure,
            Visible = true,
            SystemName = "Collection-Config",
            IconClass = "far fa-circle"
        };

        // The order of these three adds is the display order: manage, supplier, configure.
        pluginMenuItem.ChildNodes.Add(manageNode);
        pluginMenuItem.ChildNodes.Add(supplierNode);
        pluginMenuItem.ChildNodes.Add(configureNode);

        // After this add, the group's children are re-sorted by Title, so every entry in the
        // group, from this plugin or another, appears alphabetically.
        companyNode.ChildNodes.Add(pluginMenuItem);

        //sort the child list
        companyNode.ChildNodes = companyNode.ChildNodes.OrderBy(p => p.Title).ToList();

        //shortcut to the manage page under the product attributes menu
        var limitMenuItem = new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Misc.CollectionPlugin.Admin.Menu.PluginName"),
            Url = Routes.Admin.ImportManager.Manage,
            Visible = true,
            SystemName = "Collection-Manager",
            IconClass = "far fa-dot-circle"
        };

        //now insert limit menu to right position
        var limitetedType  = rootMenuItem.ChildNodes.FirstOrDefault(x => x.SystemName == "Product attributes");
        // Only direct children of the root are searched, and the shortcut is skipped when none is
        // named "Product attributes".
        if (limitetedType != null)
        {
            var limitMenuRootNode = limitetedType.ChildNodes;
            // Index 3 makes the shortcut the fourth child, so the node must already hold at least
            // three children for the insert to succeed.
            limitMenuRootNode.Insert(3, limitMenuItem);
        }

    }

    #endregion
}
