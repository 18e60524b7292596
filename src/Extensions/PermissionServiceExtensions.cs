/*
 * Removes the permission records that a permission provider declares from the database, together
 * with their localized names. For each declared permission it looks up the first stored record
 * with the same system name, taking the lowest Id first. Permissions with no stored record are
 * skipped, and any further records sharing that name stay in place.
 */
using Nop.Core.Domain.Security;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.SimpleCollection.Extensions;

public static class PermissionServiceExtensions
{
    public static async Task UninstallPermissionsAsync(this IPermissionService permissionService, IPermissionProvider permissionProvider)
    {
        foreach (var permission in permissionProvider.GetPermissions())
        {
            var permissionRecordRepository = EngineContext.Current.Resolve<IRepository<PermissionRecord>>();
            var permissionRecordBySystemName = permissionRecordRepository.Table
                .Where(pr => pr.SystemName == permission.SystemName)
                .OrderBy(pr => pr.Id)
                .FirstOrDefault();

            if (permissionRecordBySystemName != null)
            {
                await permissionRecordRepository.DeleteAsync(permissionRecordBySystemName, true);
                await EngineContext.Current.Resolve<ILocalizationService>().DeleteLocalizedPermissionNameAsync(permissionRecordBySystemName);
            }
        }
    }
}
