/*
 * Queues tracking events as UTF-8 JSON and hands them, through a native shared-memory queue
 * library, to a separately launched helper executable. Init validates the configuration, builds
 * the single static instance and starts the helper plus three workers: a send thread that drains
 * the queue, a 500 ms timer that queues heartbeats, and a receive thread that listens for the
 * helper's heartbeats. The _isRunning flag, set on a successful launch and cleared on exit or
 * Stop, gates both threads, and _exit ends their loops. When no heartbeat arrives for over 2
 * seconds the helper is relaunched on the captured synchronization context, at most three times,
 * after which everything stops.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Timers;
using KRLogModule;

namespace KRTrackReportModule;

internal class KRThinkingDataCppWrapper : IDisposable
{
    /// <summary>
    /// Pairs of message id and payload bytes; Track and the heartbeat timer produce them, and only
    /// the send thread consumes them.
    /// </summary>
    private readonly ConcurrentQueue<(ulong, byte[])> _msgQueue = new();

    private const string LIB_NAME = "KRShmq";
    private const string EXTERNAL_PROCESS_NAME = "KRInstallExternal.exe";

    private const int ERROR_MQ_OK = 0;
    private const int MSG_BASE = 1000;
    /// <summary>
    /// Message kinds travel as the id argument of the native send, and incoming heartbeats are
    /// recognised by comparing the received Id with the heartbeat value.
    /// </summary>
    private const int MSG_REPORT_DATA = MSG_BASE + 17;
    private const int MSG_EXTERNAL_HEARTBEAT_DATA = MSG_BASE + 18;

    private const int KEEP_ALIVE_CHECK_INTERVAL = 1000;
    /// <summary>
    /// Silence limit in milliseconds that is compared against the stopwatch's elapsed time.
    /// </summary>
    private const int KEEP_ALIVE_MAX_UNRESPONSE_TIME = 2000;
    private const int SEND_HEARTBEAT_INTERVAL = 500;
    private const int EXTERNAL_MAX_RESTART_COUNT = 3;

    private static KRThinkingDataCppWrapper? s_instance = null;
    /// <summary>
    /// Generated once per process and passed to the helper as "uuid"; both queue names carry it as
    /// a suffix, so each run uses its own pair of queues.
    /// </summary>
    private static readonly string s_uuid = Guid.NewGuid().ToString();
    /// <summary>
    /// Queue this side writes to.
    /// </summary>
    private static readonly string s_externalIpcName = $"KRIPCExternal{s_uuid}";
    /// <summary>
    /// Queue this side reads the helper's replies from.
    /// </summary>
    private static readonly string s_ipcName = $"KRIPCSDK{s_uuid}";

    private readonly string _appId;
    private readonly string _serverUrl;
    private readonly string _accountId;
    private readonly string _publicKey;
    private readonly string _databasePath;
    private readonly string _externalHelperPath;
    /// <summary>
    /// Set to 1 by Stop, which makes both worker loops end.
    /// </summary>
    private int _exit;
    /// <summary>
    /// 1 while a launched helper is believed alive; written with Interlocked and read by both
    /// worker threads.
    /// </summary>
    private int _isRunning;
    private Process? _process;
    /// <summary>
    /// Captured in InnerInit and used by KeepAliveCheck to post relaunches off the receive thread.
    /// </summary>
    private SynchronizationContext? _callContext;
    private readonly Thread _sendThread;
    private readonly System.Timers.Timer _heartBeatTimer;
    private readonly Thread _receiveThread;

    private static readonly TimeSpan keepAliveUnResponseTimeSpan =
        TimeSpan.FromMilliseconds(KEEP_ALIVE_MAX_UNRESPONSE_TIME);

    /// <summary>
    /// Measures time since launch or since the last heartbeat received; exceeding the limit
    /// triggers a relaunch.
    /// </summary>
    private readonly Stopwatch _keepAliveStopWatch;
    private int _restartCount = 0;

    /// <summary>
    /// The caller must keep lpData pinned for the duration of the call, because the native side
    /// reads nDataLen bytes from that address.
    /// </summary>
    [DllImport(LIB_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
    private static extern int KR_SHMQ_Send(string wzQueueName, ulong ulId, ulong ulType, IntPtr lpData,
        int nDataLen);

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern int KR_SHMQ_Recv(ref IPC_MSG msg, int timeout, string wzQueueName);

    /// <summary>
    /// Sequential layout with Pack = 1, a 256-character inline string and a 10240-byte inline
    /// buffer, so the native receiver writes each field at a fixed byte offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    private struct IPC_MSG
    {
        public uint Id;
        public uint Type;
        public uint SendTime;
        public uint RecvTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szFrom;
        public uint nDataLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10240)]
        public byte[] Data;
    }

    private static KRLogger Logger => KRTrackReport.Logger;

    /// <summary>
    /// Returns after logging, with no instance created, when already initialized, when any argument
    /// is blank, when the helper executable is missing, or when the database directory cannot be
    /// created.
    /// </summary>
    public static void Init(string appId, string serverUrl, string accountId, string publicKey, string databasePath,
        string externalHelperPath)
    {
        if (s_instance != null) return;

        if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(serverUrl) ||
            string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(publicKey) ||
            string.IsNullOrWhiteSpace(databasePath) || string.IsNullOrWhiteSpace(externalHelperPath))
        {
            Logger.LogError("shushu config error");
            return;
        }

        if (!File.Exists(Path.Combine(externalHelperPath, EXTERNAL_PROCESS_NAME)))
        {
            Logger.LogError("external helper not exist");
            return;
        }

        if (!Directory.Exists(databasePath))
        {
            try
            {
                Directory.CreateDirectory(databasePath);
            }
            catch (Exception e)
            {
                Logger.LogError("shushu create database directory throw exception", ex: e);
                return;
            }
        }

        // The helper gets the path with a trailing backslash, e.g. "C:\data" becomes "C:\data\".
        if (!databasePath.EndsWith('\\'))
        {
            databasePath += "\\";
        }

        s_instance = new KRThinkingDataCppWrapper(appId, serverUrl, accountId, publicKey, databasePath,
            externalHelperPath);
        s_instance.InnerInit();
    }

    /// <summary>
    /// Does nothing when Init never created an instance; afterwards Init can build a fresh one.
    /// </summary>
    public static void UnInit()
    {
        s_instance?.Stop();
        s_instance?.Dispose();
        s_instance = null;
    }

    /// <summary>
    /// Events are dropped without a log while uninitialized; serialization failures are logged as
    /// warnings and the event is discarded.
    /// </summary>
    public static void Track(string eventName, Dictionary<string, object> data)
    {
        if (s_instance == null) return;

        try
        {
            var payload = JsonSerializer.Serialize(data);
            s_instance?.PushMsg(MSG_REPORT_DATA, Encoding.UTF8.GetBytes(payload));
        }
        catch (Exception ex)
        {
            Logger.LogWarning("serialize track data exception", ex: ex);
        }
    }

    /// <summary>
    /// Only builds the threads, timer and stopwatch; nothing runs until InnerInit starts them.
    /// </summary>
    private KRThinkingDataCppWrapper(string appId, string serverUrl, string accountId, string publicKey,
        string databasePath, string externalHelperPath)
    {
        _appId = appId;
        _serverUrl = serverUrl;
        _accountId = accountId;
        _publicKey = publicKey;
        _databasePath = databasePath;
        _externalHelperPath = externalHelperPath;

        _sendThread = new Thread(SendThreadJob)
        {
            IsBackground = true
        };
        _heartBeatTimer = new()
        {
            Interval = SEND_HEARTBEAT_INTERVAL,
            AutoReset = true
        };
        _heartBeatTimer.Elapsed += SendHeartBeatMsg;
        _receiveThread = new Thread(ReceiveThreadJob)
        {
            IsBackground = true
        };
        _keepAliveStopWatch = new Stopwatch();
    }

    private bool InnerInit()
    {
        // Without a current context a plain SynchronizationContext is used, whose Post queues the
        // callback on the thread pool.
        _callContext = SynchronizationContext.Current ?? new SynchronizationContext();
        // The workers start even if this launch fails; _isRunning then stays 0 and both threads
        // idle.
        StartExternalProcess();

        _sendThread.Start();
        _heartBeatTimer.Start();
        _receiveThread.Start();

        return true;
    }

    private bool StartExternalProcess()
    {
        KillOtherExternalProcess();

        try
        {
            string argvJson = new JsonObject
            {
                ["uuid"] = s_uuid,
                ["report_url"] = _serverUrl,
                ["report_id"] = _appId,
                ["public_key"] = _publicKey,
                ["db_path"] = _databasePath,
                ["did"] = _accountId,
            }.ToJsonString();
            // Base64 turns the JSON, with its quotes and spaces, into one plain command-line
            // argument.
            var base64Argv = Convert.ToBase64String(Encoding.UTF8.GetBytes(argvJson));

            var cmd = Path.Combine(_externalHelperPath, EXTERNAL_PROCESS_NAME);
            Logger.LogTrace("external process param: {externalProcessParam}", argvJson);
            Logger.LogInformation("start process: {cmd} {argv}", cmd, base64Argv);

            var startInfo = new ProcessStartInfo(cmd, [base64Argv])
            {
                WindowStyle = ProcessWindowStyle.Hidden
            };
            _process?.Dispose();
            _process = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };
            // The reference check ignores a late exit from a replaced helper, so it cannot clear
            // _isRunning for the new one.
            _process.Exited += (sender, e) =>
            {
                var exitedProcess = sender as Process;
                if (exitedProcess == null || !ReferenceEquals(exitedProcess, _process)) return;
                Interlocked.Exchange(ref _isRunning, 0);
                Logger.LogInformation("external process exit with code: {exitCode}", exitedProcess.ExitCode);
            };

            if (!_process.Start())
            {
                Logger.LogError("start process return null");
                return false;
            }

            // The silence clock starts at launch, so a helper that never sends a heartbeat is
            // relaunched after 2 seconds.
            _keepAliveStopWatch.Start();
            Interlocked.Exchange(ref _isRunning, 1);
            return true;
        }
        catch (Exception e)
        {
            Logger.LogError("start external process throw exception", ex: e);
            return false;
        }
    }

    /// <summary>
    /// Kills the tracked helper, then every process of the same name whose main module path equals
    /// the expected path exactly. Returns false for an empty, relative or missing path or when
    /// nothing matches, and true only when each match was killed.
    /// </summary>
    private bool KillOtherExternalProcess()
    {
        // 预期被启动的进程路径
        var procPath = Path.Combine(_externalHelperPath, EXTERNAL_PROCESS_NAME);

        Logger.LogInformation("Try Kill Process: {killProcPath}", procPath);

        try
        {
            _process?.Kill();
            _process?.Dispose();

            if (string.IsNullOrWhiteSpace(procPath))
            {
                return false;
            }

            if (!Path.IsPathFullyQualified(procPath))
            {
                return false;
            }

            if (!File.Exists(procPath))
            {
                return false;
            }

            // 获取所有此名称进程
            var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(procPath));
            // 匹配路径
            procs = procs.Where(proc => proc.MainModule?.FileName == procPath).ToArray();
            // 如果不存在此类进程
            if (procs.Length == 0)
            {
                return false;
            }

            bool success = true;
            // 结束所有存在的进程
            foreach (var proc in procs)
            {
                try
                {
                    proc.Kill();

                    Logger.LogInformation("kill process, pid: {killPid}", proc.Id);
                }
                catch (Exception e)
                {
                    Logger.LogError("kill process throw exception, procObj: {procObj}", proc, exception: e);
                    success = false;
                }
            }

            return success;
        }
        catch (Exception e)
        {
            Logger.LogError("kill process failed, procPath: {killProcPath})", procPath, exception: e);
            return false;
        }
    }

    /// <summary>
    /// Once 1000 or more messages are waiting, new ones are discarded without a log.
    /// </summary>
    private void PushMsg(ulong msgId, byte[] payload)
    {
        if (string.IsNullOrWhiteSpace(s_externalIpcName))
        {
            return;
        }

        if (_msgQueue.Count < 1000)
        {
            _msgQueue.Enqueue((msgId, payload));
        }
    }

    /// <summary>
    /// Clearing _isRunning before setting _exit keeps the threads from making further native calls;
    /// they are background threads and are not joined. Kill errors, e.g. an already exited helper,
    /// are ignored.
    /// </summary>
    private void Stop()
    {
        Logger.LogInformation("stop KRThinkingDataCppWrapper, rest msg num: {_msgQueueCount}", _msgQueue.Count);
        Interlocked.Exchange(ref _isRunning, 0);
        Interlocked.Exchange(ref _exit, 1);
        _heartBeatTimer.Stop();
        _keepAliveStopWatch.Stop();
        try
        {
            _process?.Kill();
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// 资源释放
    /// </summary>
    public void Dispose()
    {
        _heartBeatTimer.Dispose();
        _process?.Dispose();
    }

    /// <summary>
    /// 异步发送信息的线程的任务
    /// </summary>
    private void SendThreadJob()
    {
        // Messages stay queued while the helper is down and are delivered after a relaunch; when
        // idle the loop polls every 10 ms.
        while (_exit != 1)
        {
            // 如果程序正在运行且数据队列中有数据
            if (_isRunning == 1 && _msgQueue.TryDequeue(out (ulong, byte[]) msg))
            {
                unsafe
                {
                    // 使用 fixed 块来 pin 字节数组并获取其指针
                    fixed (byte* ptr = msg.Item2)
                    {
                        // The type argument is always 0. A failed send is logged and the message
                        // is dropped, not requeued.
                        var error = KR_SHMQ_Send(s_externalIpcName, msg.Item1, 0, (nint)ptr, msg.Item2.Length);
                        if (error != ERROR_MQ_OK)
                        {
                            Logger.LogError("KR_SHMQ_Send error: {sendError}, data: {sendPayload}", error, msg.Item2);
                        }
                    }
                }
            }
            else
            {
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread every 500 ms and queues regardless of the helper state, so
    /// heartbeats pile up, up to the cap, while the helper is down.
    /// </summary>
    private void SendHeartBeatMsg(object? sender, ElapsedEventArgs e)
    {
        var payload = new JsonObject
        {
            ["msg"] = "heartbeat",
            ["code"] = 0,
        }.ToJsonString();

        PushMsg(MSG_EXTERNAL_HEARTBEAT_DATA, Encoding.UTF8.GetBytes(payload));
    }

    /// <summary>
    /// Each pass waits up to 100 ms for a message, then sleeps 20 ms. The keep-alive check runs
    /// even when not running, and an exit leaves the stopwatch running, so a dead helper is caught
    /// by the timeout.
    /// </summary>
    private void ReceiveThreadJob()
    {
        while (_exit != 1)
        {
            if (_isRunning == 1)
            {
                var msg = new IPC_MSG();
                var error = KR_SHMQ_Recv(ref msg, 100, s_ipcName);
                if (error == ERROR_MQ_OK)
                {
                    if (msg.Id == MSG_EXTERNAL_HEARTBEAT_DATA)
                    {
                        _keepAliveStopWatch.Restart();
                    }
                }
            }

            Thread.Sleep(20);
            KeepAliveCheck();
        }
    }

    /// <summary>
    /// Example: with the last heartbeat 2.1 s ago and _restartCount 0, 1 or 2, the stopwatch is
    /// stopped and zeroed so the check cannot fire again before the relaunch restarts it, and a
    /// relaunch is posted. The count only grows, so the fourth timeout calls Stop.
    /// </summary>
    private void KeepAliveCheck()
    {
        if (_keepAliveStopWatch.Elapsed > keepAliveUnResponseTimeSpan)
        {
            if (_restartCount >= EXTERNAL_MAX_RESTART_COUNT)
            {
                Logger.LogWarning("restart ExternalProcess reach max count {retryMaxCount}", _restartCount);
                Stop();
                return;
            }

            _keepAliveStopWatch.Stop();
            _keepAliveStopWatch.Reset();
            _callContext?.Post(_ =>
            {
                StartExternalProcess();

                Logger.LogWarning("restart ExternalProcess count {retryCount}", _restartCount);
                // Incremented inside the posted callback, after the relaunch attempt.
                _restartCount++;
            }, null);
        }
    }
}
