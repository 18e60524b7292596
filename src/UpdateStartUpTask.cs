/*
 * Runs at application start and, when the plugin is installed, moves its database schema up to
 * version 101 once. Installation is checked through the plugin finder. If the stored
 * CollectionSettings version is below 101, the version is raised, the installation script for that
 * version is run through CollectionObjectContext, and the settings are saved so later starts skip
 * the upgrade.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Core.Plugins;
using Nop.Services.Plugins;
using MelveVo.Plugin.Misc.SimpleCollection.Data;
using MelveVo.Plugin.Misc.SimpleCollection.Logger;

namespace MelveVo.Plugin.Misc.SimpleCollection
{
    /// <summary>
    /// UpdateStartUpTask
    /// </summary>
    public class UpdateStartUpTask : IStartupTask
    {
        /// <summary>
        /// Executes
        /// </summary>
        public void Execute()
        {
            var pluginDescriptor = EngineContext.Current.Resolve<IPluginFinder>()
               .GetPluginDescriptorBySystemName(PluginLog.SystemName, LoadPluginsMode.InstalledOnly);

            // A missing or uninstalled plugin skips the upgrade, because its settings and tables
            // may not exist yet.
            if (pluginDescriptor == null || !pluginDescriptor.Installed)
            {
                return;
            }

            ISettingService _settingService = EngineContext.Current.Resolve<ISettingService>();
            CollectionObjectContext _collectionObjectContext = EngineContext.Current.Resolve<CollectionObjectContext>();
            CollectionSettings collectionSettings = EngineContext.Current.Resolve<CollectionSettings>();
            // For example, a stored version of 100 becomes 101, the script runs and the setting is
            // saved; a stored version of 101 or more does nothing.
            if (collectionSettings.Version < 101)
            {
                collectionSettings.Version = 101;
                _collectionObjectContext.UpdateInstallationScript(collectionSettings.Version);
                // The setting is saved only after the script returns, so if the script throws,
                // version 101 is not stored and the upgrade runs again on the next start.
                _settingService.SaveSetting(collectionSettings);
            }
        }

        /// <summary>
        /// Order
        /// </summary>
        public int Order => 100;
    }
}
