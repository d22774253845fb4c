/*
 * Runs the external hpatchz program to apply a diff to an old file and relays its progress and
 * exit code to subscribers. StartAsync creates a uniquely named shared memory block, passes its
 * name to the child process, starts the process, and starts a timer that periodically reads six
 * progress counters from that block. Progress and completion callbacks are posted to the
 * SynchronizationContext captured at start, so subscribers run there and not on the timer or
 * process-event thread. On exit the timer is stopped, one last progress read is made, the shared
 * memory is released and PatchFinished receives the exit code.
 */
using System.Diagnostics;

using MineVan.KRConfig;
using MineVan.KRTrack;

using KRLogModule;

using KRResources;

namespace MineVan.KRResources.Patch
{
    public class KRResourcePatchExecutor: IDisposable
    {
        /// <summary>
        /// Slot order of the ulong counters in the shared memory block, each eight bytes wide,
        /// starting at offset 0; TotalFieldCount is the number of slots, 6.
        /// </summary>
        public enum DataFieldIdx
        {
            PatchedFileCount = 0,
            FileTotalCount = 1,
            PatchingFileCurrBytes = 2,
            PatchingFileTotalBytes = 3,
            PatchedCurrBytes = 4,
            PatchTotalBytes = 5,
            TotalFieldCount,
        }

        // 进度更新接口
        public delegate void PatchProgressChangedCallback(ulong patchedFileCount,
                                                         ulong fileTotalCount,
                                                         ulong patchingFileCurrSize,
                                                         ulong patchingFileTotalSize,
                                                         ulong patchedCurrBytes,
                                                         ulong patchTotalBytes);

        // 补丁执行完成
        public delegate void PatchFinishedCallback(int result);

		public PatchProgressChangedCallback? PatchProgressChanged { get; set; }

		public PatchFinishedCallback? PatchFinished { get; set; }

		private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRResourcePatchExecutor>();

        /// <summary>
        /// Child process of the latest run; it is kept after exit so StartAsync can check HasExited
        /// before starting another.
        /// </summary>
        private Process? _process = null;
        /// <summary>
        /// Progress block; created in StartAsync and released when the process exits, when a start
        /// fails, or in Dispose.
        /// </summary>
        private KRSharedMemory? _sharedMemory = null;
        private Timer? _timer = null;

        /// <summary>
        /// Context captured in StartAsync; every callback is posted to it.
        /// </summary>
        private SynchronizationContext? _synchronizationContext = null;

        /// <summary>
        /// Name of the current run's shared memory; regenerated on every StartAsync that gets past
        /// the running check.
        /// </summary>
        private string _sharedMemoryKey = string.Empty;

        public void Dispose()
        {
            // The timer is stopped first, so no progress read touches the shared memory after it
            // is disposed below.
            this.StopReportProgress();

            _process?.Dispose();
            _process = null;

            _sharedMemory?.Dispose();
            _sharedMemory = null;
        }

        /// <summary>
        /// Fire-and-forget form of StartAsync. Failures are sent as tracking event 50200 and turned
        /// into a posted PatchFinished call with START_PATCH_PROCESS_FAILED, so callers only need
        /// to listen to PatchFinished. A start refused because a run is still going is neither
        /// reported nor signalled.
        /// </summary>
        public void StartAsyncEx(string oldPath, string diffPath, string newPath, TimeSpan reportProgressInterval)
        {
            KRPatchStartResult result = StartAsync(oldPath, diffPath, newPath, reportProgressInterval);
            if (result.ErrorCode != 0 && result.ErrorCode != global::KRResources.KRResourceError.PATCH_PROCESS_IS_RUNNING)
            {
                Dictionary<string, dynamic> payload = new Dictionary<string, dynamic>()
                {
                    {"code", result.ErrorCode },
                    {"msg", result.ErrorMessage }
                };
                var errorEvent = new MineVan.KRTrack.KRTrackReportEvent(50200, "dev_start_hpatchz_failed",
                    payload, null);
                KRTrackReportModule.KRTrackReport.Report(errorEvent);

                _synchronizationContext?.Post(o =>
                {
                    PatchFinished?.Invoke(global::KRResources.KRResourceError.START_PATCH_PROCESS_FAILED);
                }, null);
            }
        }

        // oldPath: 被打补丁的老版本文件路径
        // diffPath: 补丁文件路径
        // newPath: 打完补丁后的新版本文件路径
        public KRPatchStartResult StartAsync(string oldPath, string diffPath, string newPath, TimeSpan reportProgressInterval)
        {
            // 检查上一个 process 是否还在执行
            if (_process != null)
            {
                // A previous process that has finished is simply replaced below; only one that is
                // still running blocks a new start.
                if (_process.HasExited == false)
                {
                    _logger.LogWarning("KRResourcePatchExecutor is running");
                    return new KRPatchStartResult()
                    {
                        ErrorCode = global::KRResources.KRResourceError.PATCH_PROCESS_IS_RUNNING,
                        ErrorMessage = "KRResourcePatchExecutor is running"
                    };
                }
            }

            // The current process id plus a 32-digit GUID gives each run its own name, so
            // concurrent executors and other launcher instances do not collide.
            _sharedMemoryKey = $"launcher_shared_memory_{Process.GetCurrentProcess().Id}_{Guid.NewGuid().ToString("N")}";

            // 创建共享内存
            int errorCode = InitSharedMemory();
            if (errorCode != 0)
            {
                return new KRPatchStartResult()
                {
                    ErrorCode = errorCode,
                    ErrorMessage = "Failed to create shared memory"
                };
            }

            // Taken from the thread calling StartAsync. When that thread has none, for example a
            // thread-pool thread, a default context is used, which posts callbacks to the thread
            // pool.
            _synchronizationContext = SynchronizationContext.Current;
            if (_synchronizationContext == null)
            {
                _synchronizationContext = new SynchronizationContext();
            }

            // 创建进程执行参数
            ProcessStartInfo processStartInfo = new ProcessStartInfo(MineVanAppInfo.Get().HPatchZExePath,
                new string[] { oldPath, diffPath, newPath, "-f", "-d",  "-k-" + _sharedMemoryKey })
            {
                // Redirection requires UseShellExecute to be false; the redirected lines are only
                // logged by the data handlers below. The shared-memory name reaches the child
                // through the final -k- argument.
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            _logger.LogInformation($"hpatchz arguments: oldPath: {oldPath}, diffPath: {diffPath}, newPath: {newPath}");

            // 创建进程
            _process = new Process
            {
                StartInfo = processStartInfo,
                EnableRaisingEvents = true
            };
            // The Exited handler fires only because EnableRaisingEvents is set above.
            _process.OutputDataReceived += PatchProgressOutputDataHandler;
            _process.ErrorDataReceived += PatchProgressErrDataHandler;
            _process.Exited += PatchProgressExitedEventHandler;

            // 启动进程
            try
            {
                // Whether Start returns false or throws, the setup is undone by disposing the
                // process and the shared memory, so the next StartAsync begins from scratch.
                if (!_process.Start())
                {
                    _process.Dispose();
                    _process = null;
                    _sharedMemory.Dispose();
                    _sharedMemory = null;
                    _logger.LogError("Failed to start hpatchz");
                    return new KRPatchStartResult()
                    {
                        ErrorCode = global::KRResources.KRResourceError.UNKNOWN_ERROR,
                        ErrorMessage = "Unknown"
                    };
                }

                // 开始进度汇报
                this.StartReportProgress(reportProgressInterval);
            }
            catch (Exception e)
            {
                _process.Dispose();
                _process = null;
                _sharedMemory.Dispose();
                _sharedMemory = null;
                _logger.LogError("Failed to start hpatchz process", exception: e);
                return new KRPatchStartResult()
                {
                    ErrorCode = e.HResult,
                    ErrorMessage = e.Message
                };
            }

            try
            {
                // Asynchronous reading can only begin after Start. A failure here only loses log
                // output, so the run is still reported as started.
                _process.BeginOutputReadLine();
				_process.BeginErrorReadLine();
			}
			catch ( Exception e ) 
            {
                _logger.LogWarning("Failed to begin read subprocess output", exception: e);
            }

            // The default result, with ErrorCode 0, signals a successful start.
            return new KRPatchStartResult();
        }

        public void Kill()
        {
            try
            {
                // Does nothing when no process was started or it has already finished. Kill
                // errors, such as the process exiting in between, are logged and swallowed.
                if (_process == null || _process.HasExited)
                {
                    return;
                }
                _process.Kill();

            }catch( Exception e)
            {
                _logger.LogWarning("Failed to kill process", exception: e);
            }
        }

        private void PatchProgressOutputDataHandler(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                _logger.LogInformation("hpatchz output: " + e.Data);
            }
        }

        private void PatchProgressErrDataHandler(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                _logger.LogInformation("hpatchz error: " + e.Data);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when hpatchz exits. Stopping the timer waits out any read
        /// in progress. The final ReportProgress then publishes the counters as the child left
        /// them, and only after that is the shared memory disposed.
        /// </summary>
        private void PatchProgressExitedEventHandler(object sender, EventArgs e)
        {
            StopReportProgress();

            this.ReportProgress();

            _logger.LogInformation( $"hpatchz exit, code: {_process.ExitCode}");

            _sharedMemory.Dispose();
            _sharedMemory = null;

            // The exit code is read inside the posted callback, from the process object still held
            // in _process.
            _synchronizationContext?.Post(o =>
            {
                PatchFinished?.Invoke(_process.ExitCode);
            }, null);
        }


        /// <summary>
        /// A due time of zero makes the first read happen immediately, then once per interval on
        /// thread-pool threads. A second call while a timer exists is ignored.
        /// </summary>
        private void StartReportProgress(TimeSpan interval)
        {
            if (_timer == null)
            {
                _timer = new Timer(e =>
                {
                    this.ReportProgress();
                }, null, TimeSpan.Zero, interval);
            }
        }

        private void StopReportProgress()
        {
            // Detaching _timer before disposing it makes repeated calls harmless.
            // Dispose(WaitHandle) signals once queued callbacks have finished, and waiting for
            // that signal ensures no ReportProgress is still running when this method returns.
            Timer? timer = _timer;
            _timer = null;
            if (timer != null)
            {
                using ManualResetEvent stopped = new ManualResetEvent(false);
                if (timer.Dispose(stopped))
                {
                    stopped.WaitOne();
                }
            }
        }

        /// <summary>
        /// Returns the six counters in DataFieldIdx order, or null when there is no shared memory
        /// or the lock or the read fails. A null timeout waits for the lock indefinitely.
        /// </summary>
        public ulong[]? GetProgress(TimeSpan? timeout = null)
        {
            if(_sharedMemory == null)
            {
                return null;
            }

            int dataFieldCount = (int)DataFieldIdx.TotalFieldCount;
            ulong[] data;
            bool result = _sharedMemory.ReadUlong(0, dataFieldCount, out data, timeout);
            if (!result)
            {
                return null;
            }

            return data;
        }

        private void ReportProgress()
        {
            // Waits at most 500 microseconds for the lock so the timer thread is not held up by
            // the child; a missed read just skips this tick.
            ulong[]? ret = GetProgress(TimeSpan.FromMicroseconds(500));
            if (ret == null)
            {
                return;
            }

            OnPatchProgressChanged(ret[(int)DataFieldIdx.PatchedFileCount],
                                   ret[(int)DataFieldIdx.FileTotalCount],
                                   ret[(int)DataFieldIdx.PatchingFileCurrBytes],
                                   ret[(int)DataFieldIdx.PatchingFileTotalBytes],
                                   ret[(int)DataFieldIdx.PatchedCurrBytes],
                                   ret[(int)DataFieldIdx.PatchTotalBytes]);
        }

        /// <summary>
        /// Logs at trace level, then posts the values to PatchProgressChanged on the captured
        /// context. The ulong arguments are captured by value, so later reads do not change what
        /// subscribers receive.
        /// </summary>
        private void OnPatchProgressChanged(ulong patchedFileCount,
                                            ulong fileTotalCount,
                                            ulong patchingFileCurrSize,
                                            ulong patchingFileTotalSize,
                                            ulong patchedCurrBytes,
                                            ulong patchTotalBytes)
        {
            _logger.LogTrace($"OnPatchProgressChanged, files: ({patchedFileCount}/{fileTotalCount}), " +
                $"patchingFileCurrSize: {patchingFileCurrSize}, patchingFileTotalSize: {patchingFileTotalSize}, " +
                $"patchedCurrBytes: {patchedCurrBytes}, patchTotalBytes: {patchTotalBytes}");

            _synchronizationContext?.Post(o =>
            {
                PatchProgressChanged?.Invoke(patchedFileCount, fileTotalCount, patchingFileCurrSize,
                                             patchingFileTotalSize, patchedCurrBytes, patchTotalBytes);
            }, null);
        }

        /// <summary>
        /// Returns 0 without doing anything if a block already exists. Otherwise it creates a
        /// 4096-byte block under _sharedMemoryKey and returns the error code from Create if that
        /// fails.
        /// </summary>
        private int InitSharedMemory()
        {
            if(_sharedMemory != null) {
                return 0;
            }

            _sharedMemory = new KRSharedMemory();
            int result = _sharedMemory.Create(_sharedMemoryKey, 1024 * 4);
            if (result != 0)
            {
                _logger.LogError("Failed to create shared memory");
                return result;
            }

            return 0;
        }

    }
}
