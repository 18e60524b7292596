namespace MelveVo.Plugin.Misc.SimpleCollection
{
    /// <summary>
    /// Represents paths of the plugin
    /// </summary>
    public static class Configurations
    {
        /// <summary>
        /// Gets the folder of the admin views
        /// </summary>
        public static string ViewPath => PluginLog.Folder + "Views/Admin/";
    }
}
