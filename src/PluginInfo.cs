/*
 * Fixed identity of the plug-in: its GUID, display name and version string.
 */
namespace ELNEVEX.ScrapBank
{
    internal static class PluginInfo
    {
        public const string PLUGIN_GUID = "ELNEVEX.ScrapBank";
        public const string PLUGIN_NAME = "ScrapBank";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
