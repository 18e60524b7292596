/*
 * Adds, refreshes and removes the plugin's locale resources, reading them from an XML file in the
 * plugin folder. Install and update add or update every name/value pair in the file. Uninstall
 * deletes by the given prefix and then by each name the file lists.
 */
using System.Xml.Linq;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.SimpleCollection.Logger
{
    /// <summary>
    /// Installs the plugin's locale resources from its resource file
    /// </summary>
    public static class InstallLocaleResources
    {
        #region Utilities

        private static IDictionary<string, string> ReadResources()
        {
            var path = EngineContext.Current.Resolve<INopFileProvider>().MapPath(PluginLog.Folder + "Localization/ResourceStrings.xml");

            // Each LocaleResource element supplies a Name attribute and a Value child. A repeated
            // or missing name makes ToDictionary throw, and a missing file makes Load throw.
            return XDocument.Load(path).Root.Elements("LocaleResource")
                .ToDictionary(resource => (string)resource.Attribute("Name"), resource => (string)resource.Element("Value"));
        }

        #endregion

        #region Methods

        public static async Task InstallAsync()
        {
            await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(ReadResources());
        }

        public static async Task UnInstallAsync(string prefix)
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            await localizationService.DeleteLocaleResourcesAsync(prefix);
            // Deleting by each listed name also removes resources whose names do not start with
            // the prefix.
            foreach (var name in ReadResources().Keys)
                await localizationService.DeleteLocaleResourcesAsync(name);
        }

        public static async Task UpdateAsync()
        {
            await InstallAsync();
        }

        #endregion
    }
}
