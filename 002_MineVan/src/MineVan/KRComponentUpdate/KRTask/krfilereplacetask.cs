/*
 * Copies files to their destinations as one update task. The dictionary maps source paths (keys)
 * to destination paths (values). A 0/total progress event is raised first, then one event after
 * each copy. Before each copy the destination folder is created if needed, then the task waits on
 * the pause event and checks for cancellation. A missing parent folder, a cancellation or an
 * exception stops the loop and returns an error KRResult. Files already copied stay in place.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MineVan.KRComponentUpdate.KRCommon;
using MineVan.KRComponentUpdate.KRModel;
using MineVan.KRComponentUpdate.KREventArgs;

namespace MineVan.KRComponentUpdate.KRTask
{
    internal class KRFileReplaceTask : KRTaskBase
    {
        private readonly Dictionary<string, string> _replaceFiles;
        private readonly KRLogModule.KRLogger _logger = KRLogModule.KRLog.Factory.CreateLogger<KRFileReplaceTask>();

        public KRFileReplaceTask(Dictionary<string, string> replaceFiles) : base(KRTaskType.REPLACE_FILE_TASK)
        {
            _replaceFiles = replaceFiles;
        }

        protected override KRResult RunImpl()
        {
            // With an empty dictionary, total is 0: only the 0/0 event is raised and the task
            // succeeds.
            long total = _replaceFiles.LongCount();
            OnTaskProgressChanged(this, new KRProgressChangedEventArgs
            {
                Current = 0,
                Total = total
            });
            // 先移动文件
            try
            {
                long current = 0;
                foreach (var keyPair in _replaceFiles)
                {
                    // The count is raised before the copy so the event after it includes this
                    // file. With 3 files the events are 0/3, 1/3, 2/3 and 3/3.
                    current += 1;
                    var parentDir = Path.GetDirectoryName(keyPair.Value);
                    // A bare file name such as "a.dll" yields an empty directory, and a root path
                    // yields null. Both stop the task, because no target folder can be created.
                    if(string.IsNullOrEmpty(parentDir)) {
                        _logger.LogError($"Failed to get directory of [{keyPair.Value}]");
                        return new KRResult
                        {
                            Error = KRError.REPLACE_FILE_ERROR,
                            Message = "Failed to get directory name",
                        };
                    }
                    if(!Directory.Exists(parentDir)) {
                        // CreateDirectory also creates any missing intermediate folders.
                        Directory.CreateDirectory(parentDir);
                    }

                    // Pausing happens after the folder is created but before the copy, so a
                    // resumed task continues with this file.
                    _pauseEvent.WaitOne();
                    // 是否取消迁移
                    if(_cancellationTokenSource != null && _cancellationTokenSource.IsCancellationRequested)
                    {
                        _logger.LogWarning("User canceled the migration");
                        return new KRResult
                        {
                            Error = KRError.OPERATION_CANCELED,
                        };
                    }
                    // Passing true overwrites an existing destination file.
                    File.Copy(keyPair.Key, keyPair.Value, true);
                    OnTaskProgressChanged(this, new KRProgressChangedEventArgs
                    {
                        Current = current,
                        Total = total
                    });
                }
            }
            catch (System.UnauthorizedAccessException uaex) {
                // Access errors get their own code. Every other exception, including a missing
                // source file, maps to REPLACE_FILE_ERROR.
                _logger.LogError($"Failed to migrate file, result={uaex.HResult}, msg: {uaex.Message}");
                return new KRResult
                {
					Error = KRError.UNAUTHORIZED_ACCESS,
					Result = uaex.HResult,
                    Message = uaex.Message
                };
			}
            catch (System.Exception e)
            {
                _logger.LogError($"Failed to migrate file, result={e.HResult}, msg: {e.Message}");
                return new KRResult
                {
                    Error = KRError.REPLACE_FILE_ERROR,
                    Result = e.HResult,
                    Message = e.Message
                };
            }

            return new KRResult();
        }
    }
}
