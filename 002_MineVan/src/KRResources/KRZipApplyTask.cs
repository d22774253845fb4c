/*
 * Applies an update whose payload is packed in zip archives. ApplyFiles first plans moves for the
 * plain resource files. It then extracts every archive listed in the index into a fresh temporary
 * folder, reporting combined progress across archives, and checks the MD5 of every extracted
 * entry. Entries that also appear as plain resources are left out so the resource copy wins; the
 * rest form one move record from the temporary folder, and failing entries are returned
 * separately. Progress passes through a hiding override that records the last completed size,
 * which GetNeedDiskSize subtracts from the expected extracted size.
 */
using KRDownloader;
using KRLogModule;
using KRSharedUtils;
using System;
using System.Collections.Generic;
using System.IO;

namespace KRResources
{
    public class KRZipApplyTask : KRApplyTask
    {
        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRZipApplyTask>();
        /// <summary>
        /// Expected total extracted size, used for the disk check and for GetNeedDiskSize.
        /// </summary>
        private long _deCompressSize;
        /// <summary>
        /// Last completedSize passed to OnApplyProgressCallback, whether in the APPLY or the
        /// CHECK_MD5 phase.
        /// </summary>
        private long _currentDeCompressSize;

        public KRZipApplyTask(KRUpdateInfo updateInfo, string gameDirPath, string downloadResPath,
            KRIndexFile updateIndexFile, List<KRFileInfo> updateInfoFileList,
            ApplyProgressCallBack progressCallback,
            ApplyResultCallback resultCallback,
            long deCompressSize
            ) : base(updateInfo, gameDirPath, downloadResPath, updateIndexFile, updateInfoFileList, progressCallback, resultCallback)
        {
            _deCompressSize = deCompressSize;
        }

        public override void ApplyFiles()
        {
            _currentDeCompressSize = 0;
            // Reset on each call so records from an earlier ApplyFiles are not reused.
            _moveFileRecords = new List<KRMoveFileRecord>();
            List<KRFileInfo> krResFileList = new List<KRFileInfo>();
            var resFileInfo = _updateIndexFile.Resource;
            if (resFileInfo != null && resFileInfo.Count > 0)
            {
                for (int i = 0; i < resFileInfo.Count; i++)
                {
                    var resInfo = resFileInfo[i];
                    // Archives themselves are kept out of the resource move list; only their
                    // extracted entries are moved, later.
                    if (resInfo.Path.EndsWith(".krzip"))
                    {
                        _logger.LogInformation("Skip KRZip File Move, Path: " + resInfo.Path);
                    }
                    else
                    {
                        krResFileList.Add(resInfo);
                    }
                }
            }

            if (krResFileList.Count > 0)
            {
                _moveFileRecords = BuildMoveFileRecordsForResources(krResFileList);
            }

            string decompressFileTempPath = PathUtils.Combine(_downloadResPath, _updateInfo.CacheDirName, "krzip_temp");
            // Deleting first removes output left by an earlier attempt, so the MD5 check sees only
            // this run's files.
            FileUtils.DeleteDirectory(decompressFileTempPath);
            FileUtils.EnsureDir(decompressFileTempPath);

            long diskAvaliableSize = GetDiskAvaliableSize();
            // Fails only when a positive reading is below the needed size; a zero or negative
            // reading skips the check.
            if(diskAvaliableSize > 0 && diskAvaliableSize < _deCompressSize)
            {
                OnApplyResultCallback(false, null, null, KRUpdateResult.ERROR_CODE_DISK_NOT_ENOUGH_SPACE,
                    "Disk Not Enough Space, AvaliableSize: " + diskAvaliableSize + ", DeCompressSize: " + _deCompressSize);
                return;
            }

            var zipInfos = _updateIndexFile.ZipInfos;
            long zipFileDeCompressTotalCount = 0;
            long zipFileDeCompressTotalSize = 0;
            List<KRFileInfo> deCompressFileInfoList = new List<KRFileInfo>();
            foreach (var zipFileInfo in zipInfos)
            {
                foreach (var file in zipFileInfo.Entries)
                {
                    // Blank pack names are filled from the owning archive; this changes the
                    // index's own entry objects.
                    if (string.IsNullOrEmpty(file.SourcePackName))
                    {
                        file.SourcePackName = zipFileInfo.SourcePackName;
                    }
                    // Totals span all archives, so progress runs across the whole set rather than
                    // restarting per archive.
                    zipFileDeCompressTotalCount++;
                    zipFileDeCompressTotalSize += file.Size;
                    deCompressFileInfoList.Add(file);
                }
            }

            long currentDeCompressCount = 0;
            long currentDeCompressSize = 0;
            bool hasFailed = false;
            foreach (var zipInfo in zipInfos)
            {
                // Cancellation and an earlier fatal failure are checked only between archives,
                // never during one.
                if (IsCancelled)
                {
                    return;
                }

                // 在进行当前文件解压缩时用到的变量
                long tempDeCompressCount = 0;
                long tempDeCompressSize = 0;
                string zipSourcePath = ResolveDiffFilePath(zipInfo.SourcePackName, zipInfo.Dest);
                if (hasFailed)
                {
                    return;
                }
                // Example: after a first archive whose entries total 300 bytes has finished, 50
                // extracted bytes of the second report 350 against the overall total.
                KRZipUtils.DeCompressFileWithProgressCallback(zipSourcePath,
                    decompressFileTempPath,
                    (long unCompressedCount, long totalCount, long unCompressedSize, long totalSize) =>
                {
                    tempDeCompressCount = unCompressedCount;
                    tempDeCompressSize = unCompressedSize;
                    OnApplyProgressCallback(KRUpdateState.APPLY, currentDeCompressSize + tempDeCompressSize,
                        zipFileDeCompressTotalSize, currentDeCompressCount + tempDeCompressCount, zipFileDeCompressTotalCount);
                },
                    (bool success, int errorCode, string errorMessage) =>
                {
                    // Only disk-full and permission errors stop the apply. Any other failure still
                    // counts the archive's entries as done, and the loop moves to the next
                    // archive.
                    if (!success && IsFatalApplyError(errorCode))
                    {
                        hasFailed = true;
                        OnApplyResultCallback(false, null, null, errorCode, errorMessage);
                        return;
                    }

                    // Adds the archive's listed entry count and size rather than the last callback
                    // values, so the running totals match the index.
                    currentDeCompressCount += zipInfo.Entries.Count;
                    currentDeCompressSize += zipInfo.GetEntriesSize();
                    OnApplyProgressCallback(KRUpdateState.APPLY, currentDeCompressSize,
                        zipFileDeCompressTotalSize, currentDeCompressCount, zipFileDeCompressTotalCount);

                }, _cts.Token);
            }
            // A fatal failure has already gone out through the result callback, so nothing more is
            // reported.
            if (hasFailed)
            {
                return;
            }
            OnApplyProgressCallback(KRUpdateState.APPLY,
                zipFileDeCompressTotalCount, zipFileDeCompressTotalCount, zipFileDeCompressTotalCount, zipFileDeCompressTotalCount);

            // 校验解压的文件MD5值
            KRResourceHelper.CheckFilesMd5WithProgress(decompressFileTempPath, deCompressFileInfoList, (long completedSize, long totalSize) => {
                OnApplyProgressCallback(KRUpdateState.CHECK_MD5, completedSize, totalSize, 0, 0);
            }, (bool success, List<KRFileInfo> failFileInfos)=>
            {

                OnApplyProgressCallback(KRUpdateState.CHECK_MD5,
                    zipFileDeCompressTotalCount, zipFileDeCompressTotalCount, 0, 0);

                if (success)
                {
                    // 被更新资源支出的文件以res为准
                    var resFileMap = KRResourceHelper.TransformFileInfoArrayToMap(_updateIndexFile.Resource);
                    // Resource entries take priority: an extracted file whose path is also a plain
                    // resource is not moved, because BuildMoveFileRecordsForResources already
                    // covers that path.
                    List<KRFileInfo> moveFileList = new List<KRFileInfo>();
                    foreach (var file in deCompressFileInfoList)
                    {
                        if(resFileMap.ContainsKey(file.Path))
                        {
                            _logger.LogWarning("BugFix File: " + file.Path + ", Use Resource File");
                            continue;
                        }
                        moveFileList.Add(file);
                    }
                    // All remaining entries go into one record rooted at the temporary folder,
                    // placed after the resource records.
                    var moveFileRecord = new KRMoveFileRecord(decompressFileTempPath, moveFileList);
                    _moveFileRecords.Add(moveFileRecord);
                    // Set on both outcomes; the failure branch still hands over move records for
                    // the entries that passed.
                    _isFinished = true;
                    OnApplyResultCallback(true, _moveFileRecords, null, 0, "");
                }
                else
                {
                    var resFileMap = KRResourceHelper.TransformFileInfoArrayToMap(_updateIndexFile.Resource);

                    Dictionary<string, KRFileInfo> failFileInfoMap = KRResourceHelper.TransformFileInfoArrayToMap(failFileInfos, false);
                    // Failing entries are reported separately and kept out of the move list.
                    // Resource paths are skipped before the fail check, so a failing entry
                    // shadowed by a resource is neither moved nor reported.
                    _applyFailFileInfos = new List<KRFileInfo>();
                    List<KRFileInfo> moveFileList = new List<KRFileInfo>();
                    foreach (var file in deCompressFileInfoList)
                    {
                        if(resFileMap.ContainsKey(file.Path))
                        {
                            _logger.LogWarning("BugFix File: " + file.Path + ", Use Resource File");
                            continue;
                        }
                        if(failFileInfoMap.ContainsKey(file.Path))
                        {
                            _applyFailFileInfos.Add(file);
                        }
                        else
                        {
                            moveFileList.Add(file);
                        }
                    }
                    var moveFileRecord = new KRMoveFileRecord(decompressFileTempPath, moveFileList);
                    _moveFileRecords.Add(moveFileRecord);
                    _isFinished = true;
                    OnApplyResultCallback(false, _moveFileRecords, _applyFailFileInfos, KRResourceError.APPLY_CHECK_MD5_NOT_MATCH, "UnZip File, Check Md5 Fail");
                }
            }, _cts.Token);
        }

        /// <summary>
        /// Hides the base method so every progress report made inside this class also records
        /// completedSize for GetNeedDiskSize. Calls made through a base-typed reference go straight
        /// to the base and skip this.
        /// </summary>
        private new void OnApplyProgressCallback(int state, long completedSize, long totalSize, long completedCount, long totalCount)
        {
            _currentDeCompressSize = completedSize;
            base.OnApplyProgressCallback(state, completedSize, totalSize, completedCount, totalCount);
        }

        private bool IsFatalApplyError(int exceptionCode)
        {
            // The code is logged under the KRRetryHelper tag whatever the outcome.
            KRDownloadLogger.I("KRRetryHelper", "code: " + exceptionCode);
            if (exceptionCode == KRUpdateResult.ERROR_CODE_DISK_NOT_ENOUGH_SPACE || exceptionCode == KRUpdateResult.ERROR_CODE_FILE_PERMISSION_DENY)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Example: with 1,000 bytes expected and 400 last reported, 600 remain. A completedSize at
        /// or above 1,000 gives 0, never a negative size.
        /// </summary>
        public override long GetNeedDiskSize()
        {
            var remainSize = _deCompressSize - _currentDeCompressSize;
            if (remainSize > 0)
            {
                return remainSize;
            }
            return 0;
        }
    }


}
