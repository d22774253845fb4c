/*
 * Reads the launcher deeplink settings from a MineVanConfig and builds the protocol scheme by
 * joining the protocol name and the app id with a dot.
 */
using MineVan.KRConfig;

namespace MineVan.KRUtils
{
    internal static class MineVanDeeplinkHelper
    {
        public static bool IsEnabled(MineVanConfig launcherConfig)
        {
            // Only the exact string "1" enables deeplinks; "true", " 1" or null all count as
            // disabled.
            return launcherConfig.EnableLauncherDeeplink == "1";
        }

        public static string BuildProtocolScheme(MineVanConfig launcherConfig)
        {
            return BuildProtocolScheme(launcherConfig.LauncherDeeplinkProtocolName, launcherConfig.AppId);
        }

        public static string BuildProtocolScheme(string protocolName, string appId)
        {
            // For example, protocol name "p" and app id "7" give the scheme "p.7".
            return protocolName + "." + appId;
        }
    }
}
