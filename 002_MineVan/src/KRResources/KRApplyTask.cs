/*
 * Applies downloaded update resources on a background task and reports progress and the final
 * result back through the synchronization context that was current when Run was called. A subclass
 * does the work in ApplyFiles and reports through OnApplyProgressCallback and
 * OnApplyResultCallback. The result method also stores the outcome in fields, so a later Run on a
 * task whose _isFinished flag is set replays that outcome instead of working again. Cancel only
 * raises a flag that subclass code reads through IsCancelled. The two path helpers map each
 * resource to the download folder it lives in, which is either a pack's cache folder or the
 * download root.
 */
using KRLogModule;
using KRSharedUtils;
using KRUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace KRResources
{
    public abstract class KRApplyTask
    {
        public delegate void ApplyProgressCallBack(int state, long completedSize, long totalSize, long completedCount, long totalCount);
        public delegate void ApplyResultCallback(bool succ, List<KRMoveFileRecord> moveFileRecords, List<KRFileInfo> applyFailFileInfoList, int errorCode, string errorMessage);

        protected bool _isFinished;
        protected string _gameDirPath;
        protected KRIndexFile _updateIndexFile;
        protected readonly KRUpdateInfo _updateInfo;
        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRApplyTask>();
        private ApplyProgressCallBack _progressCallback;
        private ApplyResultCallback _resultCallback;
        private string _errorMessage = "";

        // 参与 Hash 校验成功后，要移动（或替换）资源到下载目录的文件集合
        protected List<KRMoveFileRecord> _moveFileRecords;

        // Hash 计算失败的文件集合
        protected List<KRFileInfo> _applyFailFileInfos;

        // 取消控制
        protected CancellationTokenSource _cts = new CancellationTokenSource();

        // 参与 Hash 校验的文件集合（检查更新阶段提取的完整资源列表）
        protected List<KRFileInfo> _updateInfoFileList;
        private bool _success;
        private int _errorCode;
        private SynchronizationContext _syncContext;

        protected string _downloadResPath;
        protected long _totalSize;
        protected long _totalCount;

        public KRApplyTask(KRUpdateInfo updateInfo, string gameDirPath, string downloadResPath, KRIndexFile updateIndexFile, List<KRFileInfo> updateInfoFileList, ApplyProgressCallBack progressCallback, ApplyResultCallback resultCallback)
        {
            _updateInfo = updateInfo;
            _gameDirPath = gameDirPath;
            _downloadResPath = downloadResPath;
            _updateIndexFile = updateIndexFile;
            _progressCallback = progressCallback;
            _resultCallback = resultCallback;
            _updateInfoFileList = updateInfoFileList;
        }

        public void Run()
        {
            // Without a current context, a plain SynchronizationContext is used; its Post queues
            // work to the thread pool, so the callbacks then run on pool threads.
            _syncContext = SynchronizationContext.Current;
            if (_syncContext == null)
            {
                _syncContext = new SynchronizationContext();
            }
            // Each run gets a fresh token source, so a Cancel from an earlier run doesn't stop
            // this one; a Cancel issued before Run is lost for the same reason.
            _cts = new CancellationTokenSource();
            // Replay path: it reports full progress from the stored totals and then the stored
            // result, without starting a task.
            if (_isFinished)
            {
                OnApplyProgressCallback(KRUpdateState.APPLY, _totalSize, _totalSize, _totalCount, _totalCount);
                OnApplyResultCallback(_success, _moveFileRecords, _applyFailFileInfos, _errorCode, _errorMessage);
                return;
            }

            Task.Run(() =>
            {
                // Clears the previous outcome before new work starts; OnApplyResultCallback fills
                // these fields again.
                _success = false;
                _moveFileRecords = null;
                _applyFailFileInfos = null;

                try
                {
                    ApplyFiles();
                }
                catch (Exception e)
                {
                    // Only exceptions that escape ApplyFiles land here; they become a failed
                    // result with the exception's HResult as the error code and both lists null.
                    OnApplyResultCallback(false, null, null, e.HResult, e.Message);
                }
            });
        }

        public virtual void Cancel()
        {
            // Only signals the token; nothing stops and no result is reported unless ApplyFiles
            // checks IsCancelled.
            _cts.Cancel();
        }

        // 应用可用磁盘
        protected long GetDiskAvaliableSize()
        {
            // A failed or null disk query reads as 0 bytes available and is logged as a warning
            // rather than thrown.
            long diskAvaliableSize = 0;
            try
            {
                diskAvaliableSize = KRDiskUtils.DiskAvailableSize(_downloadResPath) ?? 0;
            }
            catch (Exception e)
            {
                _logger.LogWarning($"Check Disk Size Fail, ErrorCode: {e.HResult}, ErrorMessage: {e.Message}");
            }
            return diskAvaliableSize;
        }

        public abstract void ApplyFiles();

        public abstract long GetNeedDiskSize();

        protected bool IsCancelled => _cts.IsCancellationRequested;

        protected virtual void OnApplyProgressCallback(int state, long completedSize, long totalSize, long completedCount, long totalCount)
        {
            _syncContext?.Post(o =>
            {
                _progressCallback.Invoke(state, completedSize, totalSize, completedCount, totalCount);
            }, null);
        }

        protected void OnApplyResultCallback(bool succ, List<KRMoveFileRecord> moveFileRecords, List<KRFileInfo> applyFailFileInfoList, int errorCode, string errorMessage)
        {
            // The outcome is stored before posting, which is what the replay path in Run reads
            // back.
            _moveFileRecords = moveFileRecords;
            _applyFailFileInfos = applyFailFileInfoList;
            _success = succ;
            _errorCode = errorCode;
            _errorMessage = errorMessage;

            // Post is asynchronous, so the result callback runs after this method returns, on the
            // captured context.
            _syncContext?.Post(o =>
            {
                _resultCallback.Invoke(succ, moveFileRecords, applyFailFileInfoList, errorCode, errorMessage);
            }, null);
        }

        protected List<KRMoveFileRecord> BuildMoveFileRecordsForResources(List<KRFileInfo> moveResourceList)
        {
            List<KRMoveFileRecord> fileRecordList = new List<KRMoveFileRecord>();

            // Per-pack routing applies only when the update info lists packs; otherwise every file
            // moves from the download root.
            if (_updateInfo?.PackUpdateInfos != null && _updateInfo.PackUpdateInfos.Count > 0)
            {
                var finalizedPacks = new HashSet<string>();
                var packCacheDirMap = new Dictionary<string, string>();
                foreach (var packInfo in _updateInfo.PackUpdateInfos)
                {
                    packCacheDirMap[packInfo.PackName] = packInfo.CacheDirName;
                    // A pack without a new update counts as finalized, and its files get no move
                    // record at all.
                    if (!packInfo.HasNewUpdate)
                        finalizedPacks.Add(packInfo.PackName);
                }

                // For example, with pack A (cache folder c1, new update) and pack B (no new
                // update): A's files move from downloadRes/A/c1, B's files are dropped, and files
                // with no pack name move from downloadRes. A pack name missing from
                // PackUpdateInfos is not finalized, so its files move from the root.
                foreach (var group in moveResourceList.GroupBy(f => f.SourcePackName))
                {
                    if (string.IsNullOrEmpty(group.Key) || !finalizedPacks.Contains(group.Key))
                    {
                        string sourceRootPath;
                        if (!string.IsNullOrEmpty(group.Key) && packCacheDirMap.ContainsKey(group.Key))
                        {
                            sourceRootPath = PathUtils.Combine(_downloadResPath, group.Key, packCacheDirMap[group.Key]);
                        }
                        else
                        {
                            sourceRootPath = _downloadResPath;
                        }
                        fileRecordList.Add(new KRMoveFileRecord(sourceRootPath, group.ToList()));
                    }
                }
            }
            else
            {
                fileRecordList.Add(new KRMoveFileRecord(_downloadResPath, moveResourceList));
            }

            return fileRecordList;
        }

        protected string ResolveDiffFilePath(string sourcePackName, string relativePath)
        {
            if (_updateInfo?.PackUpdateInfos != null && _updateInfo.PackUpdateInfos.Count > 0 &&
                !string.IsNullOrEmpty(sourcePackName))
            {
                // Find returns the first pack with this name; an unknown pack or an empty name
                // falls back to the download root. For example, pack A with cache folder c1 and
                // path x/y gives downloadRes/A/c1/x/y.
                var packInfo = _updateInfo.PackUpdateInfos.Find(p => p.PackName == sourcePackName);
                if (packInfo != null)
                {
                    return PathUtils.Combine(PathUtils.Combine(_downloadResPath, sourcePackName, packInfo.CacheDirName), relativePath);
                }
            }
            return PathUtils.Combine(_downloadResPath, relativePath);
        }
    }
}
