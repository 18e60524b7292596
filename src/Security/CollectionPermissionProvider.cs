/*
 * Declares the single permission that guards the collection admin pages and grants it by default
 * to the administrators role. The permission system reads GetPermissions to register the record
 * and GetDefaultPermissions to map it to roles. AccessManageCollection is also checked directly,
 * for example by the admin view component before rendering the collection tab.
 */
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.SimpleCollection.Security;

/// <summary>
/// Represents the permissions of the collection plugin
/// </summary>
public class CollectionPermissionProvider : IPermissionProvider
{
    public static readonly PermissionRecord AccessManageCollection = new PermissionRecord { Name = "Admin area. Manage collections", SystemName = "MelveVo.SimpleCollection.AccessManageCollection", Category = "Catalog" };

    /// <summary>
    /// Get permissions
    /// </summary>
    public virtual IEnumerable<PermissionRecord> GetPermissions()
    {
        return new[]
        {
            AccessManageCollection
        };
    }

    /// <summary>
    /// Get default permissions
    /// </summary>
    public virtual HashSet<(string systemRoleName, PermissionRecord[] permissions)> GetDefaultPermissions()
    {
        return new HashSet<(string, PermissionRecord[])>
        {
            (
                NopCustomerDefaults.AdministratorsRoleName,
                new[]
                {
                    AccessManageCollection
                }
            )
        };
    }
}
