/*
 * Runs archive extraction as a task and turns each failure into a KRResult instead of letting the
 * exception escape. The decompressor receives the base class's cancellation source and pause
 * event, so Stop and Pause reach it. Its progress is re-raised as task progress. Exceptions are
 * sorted into four cases: cancellation, I/O (split into full disk versus any other error), access
 * denied, and anything else. For the I/O and catch-all cases, the archive's MD5 and the stack
 * trace are appended to the result message.
 */
using System;
using System.IO;
using KRLogModule;

namespace MineVanUpdater.KRTask;

using KRCommon;
using KREventArgs;

internal class KRFileDecompressTask : KRTaskBase
{
    private readonly string _archiveFile;
    private readonly string _unzipPath;

    private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRFileDecompressTask>()!;

    public KRFileDecompressTask(string archiveFile, string unzipPath) : base(KRTaskType.DECOMPRESS_FILE_TASK)
    {
        _archiveFile = archiveFile;
        _unzipPath = unzipPath;
    }

    protected override KRResult RunImpl()
    {
        try
        {
            var decompressor = new KRFileDecompressor() { ProgressChanged = DecompressProgressChanged };
            // The decompressor's own result is returned unchanged when no exception is thrown.
            return decompressor.Start(_archiveFile, _unzipPath, _cancellationTokenSource, _pauseEvent);
        }
        catch (OperationCanceledException e)
        {
            _logger.LogError("download canceled", exception: e);
            return new KRResult
            {
                Error = KRError.OPERATION_CANCELED,
                Result = e.HResult,
                Message = e.Message
            };
        }
        catch (IOException ioe)
        {
            // The unchecked cast reinterprets the constant's bits as a signed int, so it can be
            // compared with the signed HResult even if its value lies above int.MaxValue.
            var error = ioe.HResult == (unchecked((int)SysErr.DISK_NOT_SPACE))
                ? KRError.DISK_SPACE_INSUFFICIENT
                : KRError.DECOMPRESS_FILE_ERROR;
            _logger.LogError("catch IOException", exception: ioe);
            // md5 starts empty so the message can still be built when hashing fails. The nested
            // try keeps a hashing error from replacing the original IOException result.
            var md5 = "";
            try
            {
                md5 = KRUtils.GetFileMD5(_archiveFile);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to get file md5, file: {_archiveFile}", exception: ex);
            }

            var stack = ioe.StackTrace ?? string.Empty;
            var msg = $"catch IOException, message: {ioe.Message}, file md5: {md5}, stack: {stack}";
            return new KRResult
            {
                Error = error,
                Result = ioe.HResult,
                Message = msg
            };
        }
        catch (UnauthorizedAccessException uae)
        {
            // Access failures are logged against the extraction directory, not against the
            // archive.
            _logger.LogError($"catch UnauthorizedAccessException, file: {_unzipPath}", exception: uae);
            return new KRResult
            {
                Error = KRError.UNAUTHORIZED_ACCESS,
                Result = uae.HResult,
                Message = uae.Message
            };
        }
        catch (Exception e)
        {
            // This handler must stay last, because C# rejects a catch for a derived exception type
            // placed after a catch for Exception.
            _logger.LogError("Catched a exception when decompress", exception: e);
            var md5 = "";
            try
            {
                md5 = KRUtils.GetFileMD5(_archiveFile);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to get file md5, file: {_archiveFile}", exception: ex);
            }

            var stack = e.StackTrace ?? string.Empty;
            var msg = $"catch Exception, message: {e.Message}, file md5: {md5}, stack: {stack}";
            return new KRResult
            {
                Error = KRError.DECOMPRESS_FILE_ERROR,
                Result = e.HResult,
                Message = msg
            };
        }
    }

    private void DecompressProgressChanged(long total, long current)
    {
        OnTaskProgressChanged(this, new KRProgressChangedEventArgs
        {
            Total = total,
            Current = current
        });
    }
}
