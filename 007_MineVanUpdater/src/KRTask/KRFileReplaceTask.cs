/*
 * Copies each source file (the dictionary key) onto its destination path (the value), overwriting
 * any existing file, as a task started through KRTaskBase.Run. Progress is reported once with zero
 * before the loop and again after every copy, so listeners see counts from 0 up to the entry
 * count. The first failure, cancellation or exception ends the loop and returns a KRResult
 * carrying the error; files copied before that point stay in place.
 */
using MineVanUpdater.KRCommon;
using MineVanUpdater.KREventArgs;
using KRLogModule;

namespace MineVanUpdater.KRTask
{
    internal class KRFileReplaceTask : KRTaskBase
    {
        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRFileReplaceTask>();
        
        
        private readonly Dictionary<string, string> _replaceFiles;
        public KRFileReplaceTask(Dictionary<string, string> replaceFiles) : base(KRTaskType.REPLACE_FILE_TASK)
        {
            _replaceFiles = replaceFiles;
        }

        protected override KRResult RunImpl()
        {
            long totalNum = _replaceFiles.LongCount();
            OnTaskProgressChanged(this, new KRProgressChangedEventArgs
            {
                Current = 0,
                Total = totalNum,
            });
            try
            {
                long currentNum = 0;
                foreach (var file in _replaceFiles)
                {
                    currentNum++;
                    string? dir = Path.GetDirectoryName(file.Value);
                    // A destination with no directory part, such as a bare file name or a root
                    // path, ends the task with REPLACE_FILE_ERROR.
                    if (string.IsNullOrEmpty(dir))
                    {
                        _logger.LogError($"Failed to get directory of [{file.Value}]");
                        return new KRResult
                        {
                            Error = KRError.REPLACE_FILE_ERROR,
                            Message = "Failed to get directory name",
                            
                        };
                    }
                    // The directory is created before the pause and cancel check, so a cancel at
                    // this point can leave an empty directory behind.
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    // Blocks while paused; Stop also resumes, so a paused copy wakes at once and
                    // sees the cancellation.
                    _pauseEvent.WaitOne();
                    if ((_cancellationTokenSource != null) && (_cancellationTokenSource.IsCancellationRequested))
                    {
                        _logger.LogWarning("User canceled the migration");
                        return new KRResult
                        {
                            Error = KRError.OPERATION_CANCELED,
                            
                        };
                    }
                    File.Copy(file.Key, file.Value, true);
                    OnTaskProgressChanged(this, new KRProgressChangedEventArgs
                    {
                        Current = currentNum,
                        Total = totalNum,
                    });
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Permission failures get their own error code; every other exception, including a
                // missing source file, falls through to REPLACE_FILE_ERROR below.
                _logger.LogError($"Failed to migrate file, result={ex.HResult}, msg: {ex.Message}");
                return new KRResult
                {
                    Error = KRError.UNAUTHORIZED_ACCESS,
                    Result = ex.HResult,
                    Message = ex.Message,
                    
                };
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to migrate file, result={ex.HResult}, msg: {ex.Message}");
                return new KRResult
                {
                    Error = KRError.REPLACE_FILE_ERROR,
                    Result = ex.HResult,
                    Message = ex.Message,
                };
            }
            return new KRResult();
        }
    }
}
