// Stands for the strings the code hides (widget view names, debug texts):
// each one is returned as given; nothing is decoded.
namespace MelveVo.Plugin.Misc.SimpleCollection
{
    public static class Seed
    {
        public static string bol(string value, int key) => value;
    }
}
