/*
 * Defines the plugin's permission name and registers one permission config, granted to the
 * administrators role.
 */
using Nop.Core.Domain.Customers;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.SimpleCollection.Security;

public class CollectionPermission
{
    /// <summary>
    /// Checked by the menu consumer before it adds any plugin menu entries.
    /// </summary>
    public const string PLUGIN_MANAGE = "MelveVo.ImportManager";
}

public class PluginPermissionConfigManager : IPermissionConfigManager
{
    //configuration
    public IList<PermissionConfig> AllConfigs => new List<PermissionConfig>
    {
        new(Resources.CollectionPermission, Resources.CollectionPermissionDescription, Routes.Admin.ImportManager.Manage, new[]{ NopCustomerDefaults.AdministratorsRoleName }),
    };
}
