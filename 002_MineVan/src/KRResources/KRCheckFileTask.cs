/*
 * Checks local files against expected hashes on a background task by handing the work to
 * KRResourceHelper.CheckFilesMultiMd5WithProgress, and forwards its progress and result reports to
 * the caller's synchronization context. A completed result is cached, so a second Run replays it
 * instead of rechecking. After Cancel, reports are dropped rather than forwarded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace KRResources
{
    public class KRCheckFileTask
    {
        private string _baseDestPath;
        private List<KRFileInfo> _checkFileList;
        private List<KRFileInfo> _localFileList;
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private bool _isFinished;
        private SynchronizationContext _syncContext;

        // 状态上报
        private CheckFileProgressCallback _checkProgressCallback;
        private CheckFileResultCallback _checkResultCallback;

        // 数据缓存
        private long _cacheTotalSize = 0;
        private bool _cacheResult = true;
        private List<KRFileInfo> _cacheFailFileInfos;

        // 资源目录排除规则
        private List<string> _resourcesExcludePathList;
        private List<string> _resourcesExcludeWhitePathList;

        public KRCheckFileTask(string baseDestPath, List<KRFileInfo> checkFileList, List<KRFileInfo> localFileList, List<string> resourcesExcludePathList, List<string> resourcesExcludeWhitePathList, CheckFileProgressCallback progressCallback, CheckFileResultCallback resultCallback)
        {
            _baseDestPath = baseDestPath;
            _checkFileList = checkFileList;
            _localFileList = localFileList;
            _checkProgressCallback = progressCallback;
            _checkResultCallback = resultCallback;
            _resourcesExcludePathList = resourcesExcludePathList;
            _resourcesExcludeWhitePathList = resourcesExcludeWhitePathList;
        }

        public void Run()
        {
            // Replay needs both a finished check and a cached fail list; these callbacks run
            // directly on the calling thread, not posted, and report the cached total as both
            // completed and total size.
            if (_isFinished && _cacheFailFileInfos != null)
            {
                // 如果之前检查结束并且之前的检查结果也进行了缓存，则直接返回之前的检查结果
                _checkProgressCallback.Invoke(_cacheTotalSize, _cacheTotalSize);
                _checkResultCallback.Invoke(_cacheResult, _cacheFailFileInfos, 0);
                return;
            }

            // Cleared so the replay shortcut can't fire until this run's own result has been
            // cached.
            _isFinished = false;

            _syncContext = SynchronizationContext.Current;
            if (_syncContext == null)
            {
                _syncContext = new SynchronizationContext();
            }

            // A fresh token per run, so a Cancel from an earlier run doesn't suppress this run's
            // reports.
            _cts = new CancellationTokenSource();

            Task.Run(() =>
            {
                try
                {
                    // 文件检查
                    KRResourceHelper.CheckFilesMultiMd5WithProgress(_baseDestPath, _checkFileList, _localFileList, _resourcesExcludePathList, _resourcesExcludeWhitePathList,
                        (completedSize, totalSize) =>
                        {
                            // 检查是否已取消
                            if (_cts.IsCancellationRequested)
                            {
                                return;
                            }
                            // Keeps the latest total so a replay can report full progress.
                            _cacheTotalSize = totalSize;
                            _syncContext?.Post(o =>
                            {
                                _checkProgressCallback.Invoke(completedSize, totalSize);
                            }, null);
                        },
                        (succ, failFileInfos) =>
                        {
                            // 检查是否已取消
                            if (_cts.IsCancellationRequested)
                            {
                                // A cancelled run never caches and never calls the result
                                // callback, so the next Run starts a full check again.
                                return;
                            }
                            _cacheResult = succ;
                            _cacheFailFileInfos = failFileInfos;
                            _isFinished = true;
                            _syncContext?.Post(o =>
                            {
                                _checkResultCallback.Invoke(succ, failFileInfos, 0);
                            }, null);
                        },
                        _cts.Token
                    );
                }
                catch (Exception e)
                {
                    _syncContext?.Post(o =>
                    {
                        // An exception reports failure with an empty list and its HResult; nothing
                        // is cached, so the next Run retries. This path doesn't check for
                        // cancellation.
                        _checkResultCallback.Invoke(false, new List<KRFileInfo>(), e.HResult);
                    }, null);
                }
            });
        }

        public void Cancel()
        {
            _cts.Cancel();
        }

        public delegate void CheckFileProgressCallback(long completedSize, long totalSize);
        /// <summary>
        /// cSharpErrorCode is 0 for every result the hash check delivers, and an exception's
        /// HResult when the check throws.
        /// </summary>
        public delegate void CheckFileResultCallback(bool success, List<KRFileInfo> failFileInfos, int cSharpErrorCode);
    }
}
