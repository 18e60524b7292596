/*
 * Holds fixed naming strings and release constants, built with nameof so they follow the
 * identifiers; SystemName2All and SystemName3 add the Misc and SimpleCollection segments to
 * SystemName2's prefix.
 */
using System;

namespace MelveVo.Plugin.Misc.SimpleCollection
{
    public static class PluginLog
    {
        public static string SystemName => nameof(PluginLog);
        public static string SystemName2 => nameof(MelveVo) + "_Plugin";
        public static string SystemName2All => SystemName2 + "(.Misc." + nameof(SimpleCollection) + ")";
        public static string SystemName3 => nameof(MelveVo) + "_Plugin.Misc." + nameof(SimpleCollection);
        /// <summary>
        /// The virtual path ends in a slash, so file names can be appended directly.
        /// </summary>
        public static string Folder => "~/Plugins/" + nameof(MelveVo) + ".Plugin/" + nameof(MelveVo) + "_Plugin." + nameof(SimpleCollection) + "/";

        public const string MessageSeparator = ": ";
        public const int ReleaseVersion = 104;
        public static DateTime NopCommerceReleaseDate => new DateTime(2022, 12, 20);
    }
}
