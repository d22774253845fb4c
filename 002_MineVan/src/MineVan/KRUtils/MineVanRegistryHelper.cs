/*
 * Registers a URL protocol under HKEY_CLASSES_ROOT so that opening a link with the launcher's
 * scheme starts the launcher jumper exe with the link as its argument. The public entry checks
 * that deeplinks are enabled and that an exe path exists, then builds the scheme from config. It
 * hands off to a worker that compares the existing keys with the wanted values and writes only
 * when they differ. Each method returns true only when registry values were written.
 */
using KRLogModule;
using KRSharedUtils;
using Microsoft.Win32;
using MineVan.KRConfig;

namespace MineVan.KRUtils
{
    internal static class MineVanRegistryHelper
    {
        private const string UrlProtocolValueName = "URL Protocol";

        /// <summary>
        /// Returns false without touching the registry when deeplinks are disabled in
        /// launcherConfig or the jumper exe path is blank.
        /// </summary>
        public static bool TryUpdateLauncherDeeplinkProtocol(
            MineVanConfig launcherConfig,
            MineVanAppInfo appInfo,
            KRLogger logger)
        {
            if (!MineVanDeeplinkHelper.IsEnabled(launcherConfig))
                return false;

            var launcherExePath = appInfo.LauncherJumperExePath;
            if (string.IsNullOrWhiteSpace(launcherExePath))
            {
                logger.LogWarning("Skip updating launcher deeplink protocol because launcher exe path is empty");
                return false;
            }

            var protocolScheme = MineVanDeeplinkHelper.BuildProtocolScheme(launcherConfig);
            return TryUpdateOneLauncherDeeplinkProtocol(protocolScheme, launcherExePath, logger);
        }

        private static bool TryUpdateOneLauncherDeeplinkProtocol(
            string protocolScheme,
            string launcherExePath,
            KRLogger logger)
        {
            // Builds the open command from the quoted exe path and "%1", which the shell replaces
            // with the full link. Example: C:\L\j.exe gives "C:\L\j.exe" "%1". The quotes keep
            // paths and links with spaces as single arguments.
            var command = "\"" + launcherExePath + "\" \"%1\"";

            try
            {
                using var classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default);

                // Returning early when everything matches avoids any write when nothing needs to
                // change.
                if (IsLauncherDeeplinkProtocolUpToDate(classesRoot, protocolScheme, launcherExePath, command))
                {
                    logger.LogInformation(
                        "Skip updating launcher deeplink protocol, protocol: {ProtocolScheme}, defaultIcon: {DefaultIcon}, command: {Command}",
                        new object[] { protocolScheme, launcherExePath, command });
                    return false;
                }

                // CreateSubKey opens each key if it exists and creates it otherwise, so a partly
                // present registration is completed. The empty-named values set below are each
                // key's default value.
                using var protocolKey = classesRoot.CreateSubKey(protocolScheme, true);
                using var defaultIconKey = classesRoot.CreateSubKey(protocolScheme + @"\DefaultIcon", true);
                using var commandKey = classesRoot.CreateSubKey(protocolScheme + @"\shell\open\command", true);

                if (protocolKey == null || defaultIconKey == null || commandKey == null)
                {
                    logger.LogWarning("Failed to create launcher deeplink protocol registry key: {ProtocolScheme}", new object[] { protocolScheme });
                    return false;
                }

                protocolKey.SetValue(string.Empty, "URL:" + protocolScheme, RegistryValueKind.String);
                // An empty URL Protocol value marks the key as a URL scheme handler for the shell.
                protocolKey.SetValue(UrlProtocolValueName, string.Empty, RegistryValueKind.String);
                defaultIconKey.SetValue(string.Empty, launcherExePath, RegistryValueKind.String);
                commandKey.SetValue(string.Empty, command, RegistryValueKind.String);

                logger.LogInformation(
                    "Updated launcher deeplink protocol, protocol: {ProtocolScheme}, command: {Command}",
                    new object[] { protocolScheme, command });

                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                logger.LogError("Unauthorized to update launcher deeplink protocol: {ProtocolScheme}", new object[] { protocolScheme }, null, ex);
            }
            catch (System.Security.SecurityException ex)
            {
                logger.LogError("Security error when updating launcher deeplink protocol: {ProtocolScheme}", new object[] { protocolScheme }, null, ex);
            }
            catch (Exception ex)
            {
                logger.LogError("Failed to update launcher deeplink protocol: {ProtocolScheme}", new object[] { protocolScheme }, null, ex);
            }

            return false;
        }

        /// <summary>
        /// Treats the registration as current only when all three keys exist and the DefaultIcon
        /// and command defaults match exactly, case included. The scheme key's own default value
        /// and its URL Protocol value are not checked.
        /// </summary>
        private static bool IsLauncherDeeplinkProtocolUpToDate(
            RegistryKey classesRoot,
            string protocolScheme,
            string expectedDefaultIcon,
            string expectedCommand)
        {
            using var protocolKey = classesRoot.OpenSubKey(protocolScheme, false);
            using var defaultIconKey = classesRoot.OpenSubKey(protocolScheme + @"\DefaultIcon", false);
            using var commandKey = classesRoot.OpenSubKey(protocolScheme + @"\shell\open\command", false);

            if (protocolKey == null || defaultIconKey == null || commandKey == null)
                return false;

            var defaultIcon = defaultIconKey.GetValue(string.Empty)?.ToString() ?? string.Empty;
            var command = commandKey.GetValue(string.Empty)?.ToString() ?? string.Empty;

            return string.Equals(defaultIcon, expectedDefaultIcon, StringComparison.Ordinal)
                && string.Equals(command, expectedCommand, StringComparison.Ordinal);
        }
    }
}
