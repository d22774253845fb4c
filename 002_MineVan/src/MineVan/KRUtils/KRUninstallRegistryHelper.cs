/*
 * Rewrites the DisplayVersion value of one existing entry under the 32-bit view of the
 * machine-wide uninstall registry key. The registry is left alone when the entry or the value is
 * missing or already equal. Failures are logged through the supplied logger and give a false
 * result.
 */
using KRLogModule;
using Microsoft.Win32;

namespace MineVan.KRUtils
{
    internal static class KRUninstallRegistryHelper
    {
        private const string UninstallRegBasePath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string DisplayVersionValueName = "DisplayVersion";

        public static bool TryUpdateDisplayVersionIfNewer(string uninstallRegName, string currentVersion, KRLogger logger)
        {
            if (string.IsNullOrWhiteSpace(uninstallRegName))
            {
                logger.LogWarning("Skip updating uninstall DisplayVersion because uninstallRegName is empty");
                return false;
            }

            if (!System.Version.TryParse(currentVersion, out _))
            {
                logger.LogWarning("Skip updating uninstall DisplayVersion because currentVersion is invalid: {CurrentVersion}", new object[] { currentVersion });
                return false;
            }

            var subKeyPath = $"{UninstallRegBasePath}\\{uninstallRegName}";

            try
            {
                // Registry32 selects the 32-bit view, so on 64-bit Windows the key comes from the
                // WOW6432Node branch. The subkey is opened writable, so missing rights under HKLM
                // end in the catch blocks below.
                using var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using var uninstallKey = localMachineKey.OpenSubKey(subKeyPath, true);
                if (uninstallKey == null)
                {
                    logger.LogWarning("Uninstall registry key not found: {SubKeyPath}", new object[] { subKeyPath });
                    return false;
                }

                var rawDisplayVersion = uninstallKey.GetValue(DisplayVersionValueName);
                // A missing value is not created; only an existing DisplayVersion is replaced.
                if (rawDisplayVersion == null)
                {
                    logger.LogInformation(
                        "Skip updating uninstall DisplayVersion because value does not exist, subKeyPath: {SubKeyPath}",
                        new object[] { subKeyPath });
                    return false;
                }

                var displayVersion = rawDisplayVersion.ToString() ?? string.Empty;
                if (string.Equals(displayVersion, currentVersion, StringComparison.Ordinal))
                {
                    logger.LogInformation(
                        "Skip updating uninstall DisplayVersion, currentVersion: {CurrentVersion}, displayVersion: {DisplayVersion}",
                        new object[] { currentVersion, displayVersion });
                    return false;
                }

                uninstallKey.SetValue(DisplayVersionValueName, currentVersion, RegistryValueKind.String);

                logger.LogInformation(
                    "Updated uninstall DisplayVersion, subKeyPath: {SubKeyPath}, oldVersion: {OldVersion}, newVersion: {NewVersion}",
                    new object[] { subKeyPath, displayVersion, currentVersion });

                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                logger.LogError("Unauthorized to update uninstall DisplayVersion: {SubKeyPath}", new object[] { subKeyPath }, null, ex);
            }
            catch (System.Security.SecurityException ex)
            {
                logger.LogError("Security error when updating uninstall DisplayVersion: {SubKeyPath}", new object[] { subKeyPath }, null, ex);
            }
            catch (Exception ex)
            {
                logger.LogError("Failed to update uninstall DisplayVersion: {SubKeyPath}", new object[] { subKeyPath }, null, ex);
            }

            return false;
        }
    }
}
