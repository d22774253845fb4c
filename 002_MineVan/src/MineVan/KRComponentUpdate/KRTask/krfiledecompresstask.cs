/*
 * Runs archive extraction as an update task. RunImpl builds a KRFileDecompressor, gives it the
 * base class's cancellation source and pause event, and turns its progress callbacks into task
 * progress events. On normal completion the extractor's own KRResult is returned. Any exception is
 * caught and turned into a KRResult carrying the exception's HResult and message, with the error
 * code chosen by exception type.
 */
using MineVan.KRComponentUpdate.KRCommon;
using MineVan.KRComponentUpdate.KRModel;
using MineVan.KRComponentUpdate.KREventArgs;

namespace MineVan.KRComponentUpdate.KRTask
{
    internal class KRFileDecompressTask : KRTaskBase
    {
        private readonly string _archiveFile;
        private readonly string _unzipPath;
        private readonly KRLogModule.KRLogger _logger = KRLogModule.KRLog.Factory.CreateLogger<KRFileDecompressTask>();

        public KRFileDecompressTask(string archiveFile, string unzipPath) : base(KRTaskType.DECOMPRESS_FILE_TASK)
        {
            _archiveFile = archiveFile;
            _unzipPath = unzipPath;
        }

        protected override KRResult RunImpl()
        {
            try
            {
                var decompressor = new KRFileDecompressor
                {
                    ProgressChanged = DecompressProgressChanged
                };

                // Cancellation and pausing are handled inside the extractor through the shared
                // token source and pause event.
                return decompressor.Start(_archiveFile, _unzipPath, _cancellationTokenSource, _pauseEvent);
            }
            catch (System.OperationCanceledException oe) {
                _logger.LogError("download canceled", null, null, oe);
                return new KRResult
                {
                    Error = KRError.OPERATION_CANCELED,
                    Result = oe.HResult,
                    Message = oe.Message,
                };
            }
            catch(System.IO.IOException ioEx) {
                KRError error = ioEx.HResult == unchecked((int)SysErr.DISK_NOT_SPACE) ? KRError.DISK_SPACE_INSUFFICIENT : KRError.DECOMPRESS_FILE_ERROR;
                // DISK_SPACE_INSUFFICIENT is picked by this HResult value and lets the caller tell a
                // full disk apart from a damaged archive.
                _logger.LogError("catch IOException", null, null, ioEx);
                return new KRResult
                {
                    Error = error,
                    Result = ioEx.HResult,
                    Message = ioEx.Message,
                };
            }
            catch(System.UnauthorizedAccessException uaex) {
                // The logged path is the extraction target, where access is most likely to be
                // refused.
                _logger.LogError($"catch UnauthorizedAccessException, file: {_unzipPath}", null, null, uaex);
                return new KRResult
                {
                    Error = KRError.UNAUTHORIZED_ACCESS,
                    Result = uaex.HResult,
                    Message = uaex.Message,
                };
            }
            catch (System.Exception e)
            {
                // Any other failure is reported as a generic decompression error.
                _logger.LogError("Catched a exception when decompress", null, null, e);
                return new KRResult
                {
                    Error = KRError.DECOMPRESS_FILE_ERROR,
                    Result = e.HResult,
                    Message = e.Message,
                };
            }
        }

        private void DecompressProgressChanged(long total, long current)
        {
            // Forwards the extractor's byte counts unchanged, so Total and Current are in the
            // extractor's units.
            OnTaskProgressChanged(this, new KRProgressChangedEventArgs
            {
                Total = total,
                Current = current,
            });
        }
    }
}
