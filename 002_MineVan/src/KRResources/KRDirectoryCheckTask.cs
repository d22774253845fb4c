/*
 * Deletes files inside configured game subfolders that the index file doesn't list. Run moves the
 * work to a pool task: findRedundantFiles builds the set of full paths that the index lists,
 * gathers candidate files from each check entry, and keeps those missing from the set. It then
 * deletes them and posts exactly one CheckState to the captured context. An exception while
 * gathering or deleting ends the run with CheckFailed and the exception's HResult.
 */
using KRLogModule;
using KRSharedUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace KRResources
{
    public class KRDirectoryCheckTask
    {
        public delegate void CheckDirectoryResultCallback(CheckState checkState, int cSharpErrorCode);

        private string _baseDestPath;
        private KRIndexFile _indexFile;
        private List<KRDirectoryCheckEntry> _directoryCheckEntries;
        private CheckDirectoryResultCallback _checkResultCallback;
        private System.Threading.SynchronizationContext _syncContext;

        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRDirectoryCheckTask>();

        public KRDirectoryCheckTask(string baseDestPath, KRIndexFile indexFile, List<KRDirectoryCheckEntry> checkEntries,
            CheckDirectoryResultCallback checkResultCallback)
        {
            _baseDestPath = baseDestPath;
            _indexFile = indexFile;
            _directoryCheckEntries = checkEntries;
            _checkResultCallback = checkResultCallback;
        }

        public void Run()
        {
            _syncContext = System.Threading.SynchronizationContext.Current;
            if (_syncContext == null)
            {
                _syncContext = new System.Threading.SynchronizationContext();
            }

            Task.Run(() =>
            {
                List<string> needDeleteFileList = new List<string>();
                try
                {
                    needDeleteFileList = findRedundantFiles();
                }
                catch (Exception e)
                {
                    _logger.LogError("Failed to calc redundant files", null, null, e);
                    _syncContext?.Post(o => { _checkResultCallback.Invoke(CheckState.CheckFailed, e.HResult); }, null);
                    return;
                }

                // This also covers an index with no resources: calcVersionedFileSet returns null,
                // so nothing is deleted rather than every candidate file.
                if (needDeleteFileList.Count == 0)
                {
                    _syncContext?.Post(o => { _checkResultCallback.Invoke(CheckState.NotNeedCheck, 0); }, null);
                    return;
                }

                try
                {
                    // The first failed delete stops the loop, and files deleted before it stay
                    // deleted. Exists skips paths already removed, such as the same file matched
                    // by two entries or by two patterns.
                    foreach (var filePath in needDeleteFileList)
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError("Failed to delete redundant files", null, null, e);
                    _syncContext?.Post(o => { _checkResultCallback.Invoke(CheckState.CheckFailed, e.HResult); }, null);
                    return;
                }

                _syncContext?.Post(o => { _checkResultCallback.Invoke(CheckState.CheckSuccess, 0); }, null);
            });
        }

        private List<string> searchEligibleFiles()
        {
            List<string> eligibleFiles = new List<string>();

            foreach (var entry in _directoryCheckEntries)
            {
                if (string.IsNullOrEmpty(entry.Directory) || string.IsNullOrWhiteSpace(entry.Directory))
                    continue;

                string checkPath = PathUtils.Normalize(PathUtils.Combine(_baseDestPath, entry.Directory));

                // Each extension becomes the pattern "*." + ext, so extensions are written without
                // a dot; for example, ["pak","sig"] gives "*.pak" and "*.sig", and an empty list
                // gives "*.*".
                var searchExtList = entry.Extensions.Count > 0 ? entry.Extensions : new List<string> { "*" };
                foreach (var ext in searchExtList)
                {
                    try
                    {
                        // A missing folder is only logged, once per extension, and doesn't fail
                        // the check.
                        if (!Directory.Exists(checkPath))
                        {
                            _logger.LogInformation("Path checkPath:" + checkPath + " does not exist in the game directory");
                            continue;
                        }

                        var files = Directory.GetFiles(checkPath, "*." + ext,
                            entry.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                        eligibleFiles.AddRange(files);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError("Failed to enumerate all files in checkPath:" + checkPath + " with the extension ext:" + ext, null, null, e);
                        // Rethrowing aborts the whole search, so the run reports CheckFailed and
                        // deletes nothing.
                        throw;
                    }
                }
            }

            return eligibleFiles;
        }

        private HashSet<string> calcVersionedFileSet()
        {
            // Null means no index data; findRedundantFiles turns it into an empty delete list.
            if (_indexFile.Resource == null || _indexFile.Resource.Count == 0)
            {
                _logger.LogError("_indexFile.Resource is invalid");
                return null;
            }

            var versionedFileSet = new HashSet<string>();
            foreach (KRFileInfo fileInfo in _indexFile.Resource)
            {
                string versionedFilePath = PathUtils.Normalize(PathUtils.Combine(_baseDestPath, fileInfo.Path));
                try
                {
                    // FullName makes index paths absolute so they can be matched against the
                    // enumerated paths; the FileInfo constructor throws on a malformed path, which
                    // fails the whole check.
                    var info = new FileInfo(versionedFilePath);
                    versionedFileSet.Add(info.FullName);
                }
                catch (Exception e)
                {
                    _logger.LogWarning("Failed to access versionedFilePath:" + versionedFilePath, null, null, e);
                    throw;
                }
            }

            return versionedFileSet;
        }

        private List<string> findRedundantFiles()
        {
            List<string> filteredFiles = new List<string>();

            var versionedFileSet = calcVersionedFileSet();
            if (versionedFileSet == null)
            {
                return filteredFiles;
            }

            var eligibleFiles = searchEligibleFiles();
            foreach (var file in eligibleFiles)
            {
                // This is LINQ's Contains with a comparer, so each lookup scans the whole set and
                // ignores case; for example, Data\A.pak on disk matches data\a.pak in the index
                // and is kept.
                if (!versionedFileSet.Contains(file, StringComparer.OrdinalIgnoreCase))
                {
                    filteredFiles.Add(file);
                }
            }

            return filteredFiles;
        }

        /// <summary>
        /// NotNeedCheck means nothing needed deleting, CheckFailed means an exception occurred, and
        /// CheckSuccess means every file on the delete list was processed.
        /// </summary>
        public enum CheckState
        {
            NotNeedCheck,
            CheckFailed,
            CheckSuccess,
        }
    }

    /// <summary>
    /// One folder of the repair's directory check: files with these extensions (all when empty)
    /// that the index doesn't list are deleted.
    /// </summary>
    public class KRDirectoryCheckEntry
    {
        [System.Text.Json.Serialization.JsonPropertyName("directory")] public string Directory { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("extensions")] public List<string> Extensions { get; set; } = new List<string>();
        [System.Text.Json.Serialization.JsonPropertyName("recursive")] public bool Recursive { get; set; }
    }
}
