/*
 * Turns a configured game profile path into an absolute path and deletes that directory tree as
 * far as it can, alongside the data types for uninstall results. TryResolve expands a leading
 * ${AppData} token under the user profile's AppData folder and rejects other tokens and relative
 * paths; TryDelete then walks the tree depth-first, removing files and then directories that ended
 * up empty. Failures are collected per path with their HResult instead of stopping the walk, so
 * the caller receives everything that could not be removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MineVan.KRConfig;
using KRSharedUtils;

namespace KRResources
{
    internal static class KRGameProfileCleaner
    {
        private const string APP_DATA_TOKEN = "${AppData}";

        /// <summary>
        /// Blank input counts as success with an empty resolvedPath, which TryDelete treats as
        /// nothing to delete. Example: "${AppData}\Game\Profile" resolves to "&lt;user
        /// profile&gt;\AppData\Game\Profile".
        /// </summary>
        internal static bool TryResolve(string configuredPath, out string resolvedPath, out string errorMessage)
        {
            resolvedPath = "";
            errorMessage = "";
            if (string.IsNullOrWhiteSpace(configuredPath))
            {
                return true;
            }

            try
            {
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (string.IsNullOrWhiteSpace(userProfile))
                {
                    errorMessage = "user profile path is empty";
                    return false;
                }

                var localAppData = Path.GetFullPath(Path.Combine(userProfile, "AppData"));
                string path;
                if (configuredPath.StartsWith(APP_DATA_TOKEN, StringComparison.OrdinalIgnoreCase))
                {
                    // Leading separators are stripped because Path.Combine would treat a rooted
                    // suffix as absolute and drop the AppData prefix.
                    var suffix = configuredPath[APP_DATA_TOKEN.Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    path = Path.Combine(localAppData, suffix);
                }
                else
                {
                    // Any other "${" token is refused instead of being left in the path literally.
                    if (configuredPath.Contains("${", StringComparison.Ordinal))
                    {
                        errorMessage = "unsupported path token: " + configuredPath;
                        return false;
                    }

                    if (!Path.IsPathRooted(configuredPath))
                    {
                        errorMessage = "game profile path must be absolute or start with ${AppData}: " + configuredPath;
                        return false;
                    }

                    path = configuredPath;
                }

                // GetFullPath collapses "." and ".." segments, so the returned path is canonical.
                resolvedPath = Path.GetFullPath(path);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A blank or missing directory yields an empty list, the same as a fully successful
        /// delete.
        /// </summary>
        internal static List<KRUninstallFailedFile> TryDelete(string resolvedPath)
        {
            var failedFiles = new List<KRUninstallFailedFile>();
            if (string.IsNullOrWhiteSpace(resolvedPath) || !Directory.Exists(resolvedPath))
            {
                return failedFiles;
            }

            DeleteDirectory(resolvedPath, failedFiles);
            return failedFiles;
        }

        /// <summary>
        /// Children are handled before the emptiness check, so a directory is removed only when
        /// every entry beneath it was deleted; one failed file keeps all its ancestors.
        /// </summary>
        private static void DeleteDirectory(string directoryPath, List<KRUninstallFailedFile> failedFiles)
        {
            try
            {
                foreach (var subDirectory in Directory.EnumerateDirectories(directoryPath))
                {
                    DeleteDirectory(subDirectory, failedFiles);
                }

                foreach (var file in Directory.EnumerateFiles(directoryPath))
                {
                    try
                    {
                        // The read-only attribute is cleared first, since it would otherwise make
                        // File.Delete fail.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        failedFiles.Add(new KRUninstallFailedFile
                        {
                            Code = ex.HResult,
                            Path = file,
                        });
                    }
                }

                if (!Directory.EnumerateFileSystemEntries(directoryPath).Any())
                {
                    Directory.Delete(directoryPath);
                }
            }
            catch (Exception ex)
            {
                // Enumeration or directory deletion errors are recorded against the directory path
                // itself.
                failedFiles.Add(new KRUninstallFailedFile
                {
                    Code = ex.HResult,
                    Path = directoryPath,
                });
            }
        }
    }

    public class KRUninstallFailedFile
    {
        public int Code { get; set; }
        public string Path { get; set; } = "";
    }

    public class KRUninstallResult
    {
        public KRUninstallErrorType ErrorType { get; set; }
        public bool IsLastBundle { get; set; }
        public string ErrorMessage { get; set; } = "";
        public List<KRUninstallFailedFile> FailedFiles { get; set; } = new List<KRUninstallFailedFile>();
        /// <summary>
        /// Derived from ErrorType, so setting ErrorType is the only way to mark success.
        /// </summary>
        public bool Success => ErrorType == KRUninstallErrorType.Success;
    }

    internal class KRReferrerBundle
    {
        public string BundleName = "";
        public string InstallDir = "";
        public List<string> Packs = new List<string>();
    }
}
