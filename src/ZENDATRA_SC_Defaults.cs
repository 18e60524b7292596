namespace MelveVo.Plugin.Misc.SimpleCollection
{
    /// <summary>
    /// Represents default values of the plugin
    /// </summary>
    public static class ZENDATRA_SC_Defaults
    {
        /// <summary>
        /// Activity log type of viewing a collection
        /// </summary>
        public const string C_Activity_Add = "PublicStore.ViewCollection";
    }
}
