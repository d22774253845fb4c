/*
 * Applies an incremental patch update. Plain resource files get move records, while the .krdiff
 * package goes to a patch executor that writes its output into a krdiff_temp directory under the
 * download cache. Executor progress is forwarded as APPLY progress. When the executor finishes,
 * its result code either becomes an error, or starts an MD5 check on a background task that
 * reports CHECK_MD5 progress. After the check, patched entries that are also in the resource index
 * are dropped, failed entries are deleted and returned for re-download, and the rest join the move
 * records sent to the result callback.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MineVan.KRResources.Patch;
using KRLogModule;
using KRSharedUtils;

namespace KRResources;

/// <summary>
/// 资源应用任务
/// </summary>
public class KRPatchApplyTask : KRApplyTask
{
    private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRPatchApplyTask>();

    /// <summary>
    /// 增量差异解压后占用的磁盘空间
    /// </summary>
    private long _deCompressSize;

    /// <summary>
    /// 当前解压耗磁盘空间（也就是patch的累计大小）
    /// </summary>
    private long _currentDeCompressSize;

    /// <summary>
    /// 补丁包执行
    /// </summary>
    private KRResourcePatchExecutor _patchExecutor;

    /// <summary>
    /// 更新文件初始化
    /// </summary>
    /// <param name="updateInfo">更新信息</param>
    /// <param name="gameDirPath">游戏执行目录</param>
    /// <param name="downloadResPath">补丁包存储目录</param>
    /// <param name="updateIndexFile">更新索引文件</param>
    /// <param name="updateInfoFileList">待解压更新文件列表</param>
    /// <param name="progressCallback">更新进度回调</param>
    /// <param name="resultCallback">更新结果回调</param>
    /// <param name="deCompressSize">增量差异解压后占用的磁盘空间</param>
    public KRPatchApplyTask(KRUpdateInfo updateInfo, string gameDirPath, string downloadResPath,
        KRIndexFile updateIndexFile, List<KRFileInfo> updateInfoFileList, ApplyProgressCallBack progressCallback, ApplyResultCallback resultCallback, long deCompressSize) :
        base(updateInfo, gameDirPath, downloadResPath, updateIndexFile, updateInfoFileList, progressCallback, resultCallback)
    {
        // The expected decompressed size is fixed for the task's life; it is both the disk-space
        // threshold checked before patching and the base of GetNeedDiskSize.
        _deCompressSize = deCompressSize;
    }

    public override void ApplyFiles()
    {
        // Reset so that each ApplyFiles run starts GetNeedDiskSize from the full expected size.
        _currentDeCompressSize = 0;

        // Starts as an empty list so the MD5 callbacks can Add to it even when no plain resource
        // records are built.
        _moveFileRecords = new List<KRMoveFileRecord>();

        // patch只处理资源文件，其它文件在prepare阶段会处理，所以不用在 patch 任务中处理.
        // patch 把资源文件提出来，并对 krdiff 相关的文件做特殊操作
        var updateFileList = new List<KRFileInfo>();
        var resourceList = _updateIndexFile.Resource;
        // The property pattern skips the loop for both a null and an empty resource list.
        if (resourceList is { Count: > 0 })
        {
            for (var i = 0; i < resourceList.Count; i++)
            {
                var fileInfo = resourceList[i];
                // 跳过 krdiff 的文件移动操作, 因为 krdiff 是一个ZIP 增量包, 里面的文件会被解压并移动.
                // 如果此处移动 krdiff 的话, 会导致移动两次, 第一次移动的文件是 krdiff 文件, 第二次由于 gameDir 被移动过去了, 所以移动会失败
                if (fileInfo.Path.EndsWith(".krdiff"))
                {
                    _logger.LogInformation($"Skip KRDiff File Move, Path: {fileInfo.Path}");
                }
                else
                {
                    updateFileList.Add(fileInfo);
                }
            }
        }

        if (updateFileList.Count > 0)
        {
            // Only non-.krdiff resources get records here; the patched files are added later as
            // one record for the temp directory.
            _moveFileRecords = BuildMoveFileRecordsForResources(updateFileList);
        }

        // Only the first patch info is read, so the index must carry at least one.
        var diffFileInfo = _updateIndexFile.PatchInfos[0];       // 增量包中只有1个的增量信息
        foreach (var info in diffFileInfo.Entries)
        {
            // Entries without their own source pack inherit the patch info's value, so an entry
            // with an empty SourcePackName takes the parent's name.
            if (string.IsNullOrEmpty(info.SourcePackName))
            {
                info.SourcePackName = diffFileInfo.SourcePackName;
            }
        }

        var diffFilePath = ResolveDiffFilePath(diffFileInfo.SourcePackName, diffFileInfo.Dest);

        var patchDirFilePath = PathUtils.Combine(_downloadResPath, _updateInfo.CacheDirName, "krdiff_temp");
        _logger.LogInformation($"Delete Patch Temp Dir Path: {patchDirFilePath}");
        // Deleting and then recreating the temp directory keeps leftovers from an earlier run out
        // of this patch output and its MD5 check.
        FileUtils.DeleteDirectory(patchDirFilePath);

        _logger.LogInformation($"Create Patch Temp Dir Path: {patchDirFilePath}");
        FileUtils.EnsureDir(patchDirFilePath);

        // A non-positive available size skips the check, so patching is not blocked by it. With
        // 500 bytes available and 800 needed, the task fails with ERROR_CODE_DISK_NOT_ENOUGH_SPACE
        // before any executor is created.
        var avaliableSize = GetDiskAvaliableSize();
        if (avaliableSize > 0 && avaliableSize < _deCompressSize)
        {
            // 磁盘空间不足，无法继续解压
            OnApplyResultCallback(false, null, null, KRUpdateResult.ERROR_CODE_DISK_NOT_ENOUGH_SPACE, $"Disk Not Enough Space, AvaliableSize: {avaliableSize}, DeCompressSize: {_deCompressSize}");
            return;
        }

        var executor = KRPatchExecutorFactory.Create();
        // Kept in a field so Cancel can hand it back to the factory.
        _patchExecutor = executor;
        executor.PatchProgressChanged = (patchedFileCount, fileTotalCount, patchingFileCurrSize, patchingFileTotalSize, patchedCurrBytes, patchTotalBytes) =>
        {
            // Totals are stored on every event so PatchFinished can report a full APPLY step with
            // the last known values.
            _totalSize = (long)patchTotalBytes;
            _totalCount = (long)fileTotalCount;

            // 增量包 0 - 50%
            _logger.LogInformation($"currentBytes: {patchedCurrBytes}, totalBytes: {patchTotalBytes}");
            // Patched bytes passed as completedSize also update _currentDeCompressSize through the
            // override below.
            OnApplyProgressCallback(KRUpdateState.APPLY, (long)patchedCurrBytes, (long)patchTotalBytes, (long)patchedFileCount, (long)fileTotalCount);
        };

        executor.PatchFinished = (result) =>
        {
            _logger.LogInformation($"Patch File Complete, Result Code: {result}");

            // Once cancelled, the finished handler raises no result callback.
            if (IsCancelled)
            {
                return;
            }

            // Result codes 27 and 30 map to file occupancy, 24 to disk space, and 25 and 28 to
            // permission denial. Any other code falls through to the MD5 check.
            if (result == 27 || result == 30)
            {
                // 文件占用 文件读取失败
                OnApplyResultCallback(false, null, null, KRUpdateResult.ERROR_CODE_FILE_OCCUPANCY, $"DIR_PATCH FAIL, Because File OCCUPANCY");
                return;
            }

            if (result == 24)
            {
                // 磁盘空间不足，无法继续解压
                OnApplyResultCallback(false, null, null, KRUpdateResult.ERROR_CODE_DISK_NOT_ENOUGH_SPACE, "DIR_PATCH FAIL, Because Disk Not Enough Space");
                return;
            }

            if (result == 25 || result == 28)
            {
                // 无文件读写权限
                OnApplyResultCallback(false, null, null, KRUpdateResult.ERROR_CODE_FILE_PERMISSION_DENY, "DIR_PATCH FAIL, Because File Permission Deny");
                return;
            }

            // Marks APPLY as complete with the stored totals before the CHECK_MD5 phase begins
            // reporting its own sizes.
            OnApplyProgressCallback(KRUpdateState.APPLY, _totalSize, _totalSize, _totalCount, _totalCount);
            // The MD5 check runs on a thread-pool task, so the executor's handler returns without
            // waiting. The check is given the task's cancellation token.
            Task.Run(() =>
            {
                // 增量包 大于 50%
                KRResourceHelper.CheckFilesMd5WithProgress(patchDirFilePath, diffFileInfo.Entries, (completedSize, totalSize) =>
                {
                    // 第三步 MD5校验 50% - 100% 没有回退进度
                    OnApplyProgressCallback(KRUpdateState.CHECK_MD5, completedSize, totalSize, 0, 0);
                }, (success, failFileInfos) =>
                {
                    if (success)
                    {
                        // MD5校验成功 从资源索引文件的md5表中查找 bugfix 文件，并移到 bugfix 资源文件所在的pack目录
                        // 这些 bugfix 文件在资源包中也存在，为了解决资源包中的临时文件bug问题，直接 move 对应 pack 中的同名文件
                        var resourceFileMap = KRResourceHelper.TransformFileInfoArrayToMap(_updateIndexFile.Resource, true);
                        var tempEntries = new List<KRFileInfo>();
                        foreach (var info in diffFileInfo.Entries)
                        {
                            if (resourceFileMap.ContainsKey(info.Path))
                            {
                                // 资源索引中已存在该文件，使用资源版
                                _logger.LogWarning($"BugFix File: {info.Path}, Use Resource File");
                                continue;
                            }

                            tempEntries.Add(info);
                        }

                        // 创建bugfix后的文件的移动记录
                        _moveFileRecords.Add(new KRMoveFileRecord(patchDirFilePath, tempEntries));
                        // The finished flag is set just before the success callback.
                        _isFinished = true;
                        OnApplyResultCallback(true, _moveFileRecords, null, 0, "");
                    }
                    else
                    {
                        // MD5校验失败 区分 bugfix文件和失败文件
                        var resourceFileMap = KRResourceHelper.TransformFileInfoArrayToMap(_updateIndexFile.Resource, true);
                        // Each patch entry is sorted one of three ways: present in the resource
                        // index (skipped), present in the fail map (sent for re-download), or
                        // otherwise kept for moving.
                        var failFileMap = KRResourceHelper.TransformFileInfoArrayToMap(failFileInfos, false);
                        _applyFailFileInfos = new List<KRFileInfo>();

                        // 资源索引中已存在的文件，使用资源版 (排除bugfix和失败文件)
                        var tempEntries = new List<KRFileInfo>();
                        long failFilesSize = 0;
                        foreach (var info in diffFileInfo.Entries)
                        {
                            if (resourceFileMap.ContainsKey(info.Path))
                            {
                                _logger.LogWarning($"BugFix File: {info.Path}, Use Resource File");
                                continue;
                            }

                            if (failFileMap.ContainsKey(info.Path))
                            {
                                _applyFailFileInfos.Add(info);
                                // Sizes of failed entries are summed for the log only. For
                                // example, failures of 10 and 30 bytes give 40.
                                failFilesSize += info.Size;
                            }
                            else
                            {
                                tempEntries.Add(info);
                            }
                        }

                        // 将Bug-Fixed文件返回给下载模块重新完整下载
                        foreach (var info in _applyFailFileInfos)
                        {
                            // Deletion errors are logged and swallowed, so one stuck file neither
                            // stops the remaining deletes nor the result callback.
                            try
                            {
                                // 清理掉中间态的有问题文件, 避免 .move 出去的时候导致异常
                                FileUtils.DeleteFile(PathUtils.Combine(patchDirFilePath, info.Path));
                            }
                            catch (System.Exception ex)
                            {
                                _logger.LogError($"Delete Apply Fail Temp File Fail, ErrorCode: {ex.HResult}, ErrorMessage: {ex.Message}");
                            }
                        }

                        // 将不需要重新下载的资源文件加入 移动文件记录
                        _moveFileRecords.Add(new KRMoveFileRecord(patchDirFilePath, tempEntries));
                        _logger.LogWarning($"Patch File Finished, Succ Count: {tempEntries.Count}, Fail Count: {_applyFailFileInfos.Count}, Fail File Total Size: {failFilesSize}");
                        // The result is a failure with APPLY_CHECK_MD5_NOT_MATCH, yet it still
                        // carries the move records, so verified files can be moved while failed
                        // ones are downloaded again.
                        _isFinished = true;
                        // 解压 且 移动阶段 文件 MD5 发送不匹配需要重新下载时，上报提示错误为 “解压失败”
                        OnApplyResultCallback(false, _moveFileRecords, _applyFailFileInfos, KRResourceError.APPLY_CHECK_MD5_NOT_MATCH,
                            "UnZip File, Check Md5 Fail");
                    }
                }, _cts.Token);
            });
        };

        _logger.LogInformation("Start Patch File");
        // The executor reads the game directory and diff file and writes into the temp directory.
        // All later work happens in the two handlers, which are assigned before this start call.
        executor.StartAsyncEx(_gameDirPath, diffFilePath, patchDirFilePath, System.TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// 应用取消
    /// </summary>
    public override void Cancel()
    {
        // Base cancellation runs before the executor is released.
        base.Cancel();

        // 销毁补丁执行器实例
        if (_patchExecutor != null)
        {
            // The executor is destroyed through the same factory that created it, and the field is
            // cleared so a second Cancel skips this step.
            KRPatchExecutorFactory.Destroy(_patchExecutor);
            _patchExecutor = null;
        }
    }

    protected override void OnApplyProgressCallback(int state, long completedSize, long totalSize, long completedCount,
        long totalCount)
    {
        // Every report, APPLY or CHECK_MD5, overwrites the consumed size with completedSize, so
        // during the MD5 phase it holds checked bytes.
        _currentDeCompressSize = completedSize;
        base.OnApplyProgressCallback(state, completedSize, totalSize, completedCount, totalCount);
    }

    public override long GetNeedDiskSize()
    {
        // With 800 expected and 300 reported, 500 is returned. When reported bytes reach or exceed
        // the expected size, the result is 0.
        var needDiskSize = _deCompressSize - _currentDeCompressSize;
        if (needDiskSize > 0)
        {
            return needDiskSize;
        }

        return 0;
    }
}
