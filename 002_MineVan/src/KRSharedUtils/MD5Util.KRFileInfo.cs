// Kept out of the KRDownloader library build: these methods need the launcher's KRResources.KRFileInfo,
// and nothing calls them (KRResources.KRResourceHelper holds the versions in use).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KRResources;

namespace KRSharedUtils;

public partial class MD5Util
{
    /// <summary>
    /// Reports progress over the summed expected sizes of all files; missing or wrong-sized files
    /// count as done at once without hashing.
    /// </summary>
    public static void CheckFilesMd5WithProgress(string destDirPath, List<KRFileInfo> fileInfos,
        CheckFileMd5ProgressCallback progressCallback, CheckFileMd5ResultCallback completeCallback)
    {
        long totalSize = 0;
        for (var i = 0; i < fileInfos.Count; i++) totalSize += fileInfos[i].Size;

        long currentCheckSize = 0;
        var failFileInfos = new List<KRFileInfo>();
        for (var i = 0; i < fileInfos.Count; i++)
        {
            var fileInfo = fileInfos[i];
            var filePath = PathUtils.Combine(destDirPath, fileInfos[i].Path);
            var file = new FileInfo(filePath);
            if (!file.Exists || file.Length != fileInfo.Size)
            {
                currentCheckSize += fileInfo.Size;
                failFileInfos.Add(fileInfo);
                progressCallback(currentCheckSize, totalSize);
            }
            else
            {
                // Copy taken so the callback adds file progress to the total as it stood before
                // this file.
                var tempCurrentCheckSize = currentCheckSize;
                var md5 = CheckFileMd5WithProgress(filePath, (fileCompletedSize, fileTotalSize) =>
                {
                    progressCallback(tempCurrentCheckSize + fileCompletedSize, totalSize);
                });

                currentCheckSize += fileInfo.Size;
                progressCallback(currentCheckSize, totalSize);

                // Expected hashes may be in either case, so the comparison ignores case.
                if (!string.Equals(md5, fileInfo.Md5, StringComparison.OrdinalIgnoreCase)) failFileInfos.Add(fileInfo);
            }
        }

        if (failFileInfos.Count > 0)
            completeCallback(false, failFileInfos);
        else
            completeCallback(true, failFileInfos);
    }

    /// <summary>
    /// Accepts a file if its size and hash match any remote or local entry with the same path; with
    /// no local list it falls back to the single-list check.
    /// </summary>
    public static void CheckFilesMultiMd5WithProgress(string destDirPath, List<KRFileInfo> remoteFileInfos,
        List<KRFileInfo> localFileInfos, CheckFileMd5ProgressCallback progressCallback,
        CheckFileMd5ResultCallback completeCallback)
    {
        if (localFileInfos == null || localFileInfos.Count <= 0)
        {
            CheckFilesMd5WithProgress(destDirPath, remoteFileInfos, progressCallback, completeCallback);
            return;
        }

        long totalSize = 0;
        var fileInfosMap = new Dictionary<string, List<KRFileInfo>>();
        foreach (var fileInfo in remoteFileInfos)
        {
            if (string.IsNullOrWhiteSpace(fileInfo.Path)) continue;

            if (!fileInfosMap.ContainsKey(fileInfo.Path)) fileInfosMap[fileInfo.Path] = [];

            fileInfosMap[fileInfo.Path].Add(fileInfo);
            // Only remote entries count toward the total, because only remote entries are checked.
            totalSize += fileInfo.Size;
        }

        foreach (var copyFileInfo in localFileInfos)
        {
            if (string.IsNullOrWhiteSpace(copyFileInfo.Path)) continue;

            if (!fileInfosMap.ContainsKey(copyFileInfo.Path)) fileInfosMap[copyFileInfo.Path] = [];

            fileInfosMap[copyFileInfo.Path].Add(copyFileInfo);
        }

        long currentCheckSize = 0;
        var failFileInfos = new List<KRFileInfo>();
        foreach (var fileInfo in remoteFileInfos)
        {
            var filePath = PathUtils.Combine(destDirPath, fileInfo.Path);
            var file = new FileInfo(filePath);
            if (!file.Exists)
            {
                currentCheckSize += fileInfo.Size;
                failFileInfos.Add(fileInfo);
                progressCallback(currentCheckSize, totalSize);
            }
            else
            {
                // Lazy query; it is enumerated again at the hash comparison, which is fine since
                // the list does not change in between.
                var allPossibleFileInfos = fileInfosMap[fileInfo.Path].Where(one => one.Size == file.Length);
                if (!allPossibleFileInfos.Any())
                {
                    currentCheckSize += fileInfo.Size;
                    failFileInfos.Add(fileInfo);
                    progressCallback(currentCheckSize, totalSize);
                    continue;
                }

                var tempCurrentCheckSize = currentCheckSize;
                var md5 = CheckFileMd5WithProgress(filePath, (fileCompletedSize, fileTotalSize) =>
                {
                    progressCallback(tempCurrentCheckSize + fileCompletedSize, totalSize);
                });

                currentCheckSize += fileInfo.Size;
                progressCallback(currentCheckSize, totalSize);



                // Entry hashes are trimmed and lowercased so stray spaces or case in a list do not
                // cause false failures.
                if (!allPossibleFileInfos.Select(one => one.Md5.Trim().ToLower()).Contains(md5.ToLower()))
                    failFileInfos.Add(fileInfo);
            }
        }

        if (failFileInfos.Count > 0)
            completeCallback(false, failFileInfos);
        else
            completeCallback(true, failFileInfos);
    }

    public delegate void CheckFileMd5ResultCallback(bool success, List<KRFileInfo> failFileInfos);
}
