namespace MelveVo.Plugin.Misc.SimpleCollection
{
    /// <summary>
    /// Represents the licence status of the plugin
    /// </summary>
    public enum LicenseStatus
    {
        Trial,
        TrialExpired,
        Registered,
        Expired
    }
}
