/*
 * Forwards tracking data to a separately launched helper executable through a native shared-memory
 * queue library. The static Init checks the configuration, creates both database directories and
 * builds the single instance. Its InnerInit starts the helper with a base64 JSON argument, then
 * starts a send thread, a heartbeat timer and a receive thread. Track and the timer put (message
 * id, payload) pairs on a bounded concurrent queue, which the send thread drains into KR_SHMQ_Send
 * while _isRunning is 1. The receive thread restarts a stopwatch on each heartbeat reply and
 * restarts the helper up to three times when replies stop, after which it stops everything.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using KRLogModule;

namespace KRTrackReportModule;

/// <summary>
/// Only one instance exists at a time; it is held in s_instance and created only through Init.
/// </summary>
internal class KRReportDataCppWrapper : IDisposable
{
    /// <summary>
    /// Pack = 1 and Unicode marshalling fix the layout: four 32-bit fields, 256 UTF-16 chars for
    /// szFrom, a length, then a 10240-byte buffer, which KR_SHMQ_Recv fills in place through ref.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    struct IPC_MSG
    {
        public UInt32 Id;
        public UInt32 Type;
        public UInt32 SendTime;
        public UInt32 RecvTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szFrom;
        public UInt32 nDataLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10240)]
        public Byte[] Data;
    }
    
    const string LIB_NAME = "KRShmq";
    private const string EXTERNAL_PROCESS_NAME = "KRInstallExternal.exe";
    
    private static KRReportDataCppWrapper? s_instance = null;
    
    /// <summary>
    /// One GUID per process run feeds both queue names and is passed to the helper as "uuid", so
    /// separate runs use separate queue names.
    /// </summary>
    private static readonly string s_uuid = Guid.NewGuid().ToString();
    private static readonly string s_externalIpcName = "KRIPCExternal" + s_uuid;
    private static readonly string s_ipcName = "KRIPCSDK" + s_uuid;
    
    [DllImport(LIB_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
    static extern int KR_SHMQ_Create(string wzQueueName);
    
    /// <summary>
    /// The payload travels as a raw pointer plus length, so the send thread pins the managed array
    /// for the duration of the call; the type argument is always 0 there.
    /// </summary>
    [DllImport(LIB_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
    static extern int KR_SHMQ_Send(string wzQueueName, ulong ulId, ulong ulType, IntPtr lpData, int nDataLen);
    
    [DllImport(LIB_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    static extern int KR_SHMQ_Recv(ref IPC_MSG msg, int timeout);

    private const int ERROR_MQ_OK = 0; // 消息队列操作成功

    #region Message
    
    private const int MSG_BASE = 1000;
    
    private const int MSG_REPORT_SHUSHU_DATA = MSG_BASE + 17;
    private const int MSG_REPORT_IXVETO_DATA = MSG_BASE + 35;
    private const int MSG_REPORT_ALL_DATA = MSG_BASE + 36;
    /// <summary>
    /// The same id marks outgoing heartbeats and is matched on incoming messages to reset the
    /// keep-alive stopwatch.
    /// </summary>
    private const int MSG_EXTERNAL_HEARTBEAT_DATA = MSG_BASE + 18;
    
    #endregion

    private const int KEEP_ALIVE_CHECK_INTERVAL = 1000;
    /// <summary>
    /// With a 500 ms heartbeat and a 2000 ms limit, about four heartbeats in a row can go
    /// unanswered before a restart is triggered.
    /// </summary>
    private const int SEND_HEARTBEAT_INTERVAL = 500;
    
    private readonly string _appId;
    private readonly string _serverUrl;
    private readonly string _accountId;
    private readonly string _publicKey;
    private readonly string _databasePath;
    private readonly string _ixvetoDataAppId;
    private readonly string _ixvetoDataServerUrl;
    private readonly string _ixvetoDataAccountId;
    private readonly string _ixvetoDataPublicKey;
    private readonly string _ixvetoDataDatabasePath;
    private readonly string _externalHelperPath;
    
    /// <summary>
    /// Set to 1 only by Stop; both worker loops test it and end once it is set.
    /// </summary>
    private int _exit = 0;

    /// <summary>
    /// 1 from a successful helper start until Stop or that helper's Exited event. While it is 0,
    /// the send thread leaves messages queued and the receive thread skips polling.
    /// </summary>
    private int _isRunning = 0;

    /// <summary>
    /// The helper started by this instance; it is replaced on every restart.
    /// </summary>
    private Process? _process;

    private static KRLogger Logger => KRTrackReport.Logger;

    /// <summary>
    /// Any failed check is logged and ends the call silently, leaving s_instance null so Track does
    /// nothing. Every argument except ixvetoDataPublicKey must be non-blank, and a second call
    /// after success is ignored.
    /// </summary>
    public static void Init(string appId, string serverUrl, string accountId, string publicKey, string databasePath,
        string ixvetoDataAppId, string ixvetoDataServerUrl, string ixvetoDataAccountId, string ixvetoDataPublicKey, string ixvetoDataDatabasePath,
        string externalHelperPath)
    {
        if (s_instance != null) return;

        if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(serverUrl)
            || string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(publicKey)
            || string.IsNullOrWhiteSpace(databasePath)
            
            || string.IsNullOrWhiteSpace(ixvetoDataAppId) || string.IsNullOrWhiteSpace(ixvetoDataServerUrl)
            || string.IsNullOrWhiteSpace(ixvetoDataAccountId)
            || string.IsNullOrWhiteSpace(ixvetoDataDatabasePath)
            
            || string.IsNullOrWhiteSpace(externalHelperPath)
        )
        {
            Logger.LogError("shushu config error");
            return;
        }

        // The helper must be present under externalHelperPath with the fixed executable name.
        if (!File.Exists(Path.Combine(externalHelperPath, EXTERNAL_PROCESS_NAME)))
        {
            Logger.LogError("external helper not exist");
            return;
        }
        
        // A directory that cannot be created aborts Init, so no instance is built.
        if (!Directory.Exists(databasePath))
        {
            try
            {
                Directory.CreateDirectory(databasePath);
            }
            catch (Exception e)
            {
                Logger.LogError("shushu create database directory throw exception", exception: e);
                return;
            }
        }
        
        // The helper receives the database paths with a trailing directory separator added when one is
        // missing.
        if (!databasePath.EndsWith(Path.DirectorySeparatorChar))
        {
            databasePath += Path.DirectorySeparatorChar;
        }
        
        if (!Directory.Exists(ixvetoDataDatabasePath))
        {
            try
            {
                Directory.CreateDirectory(ixvetoDataDatabasePath);
            }
            catch (Exception e)
            {
                Logger.LogError("IxvetoData create database directory throw exception", exception: e);
                return;
            }
        }

        if (!ixvetoDataDatabasePath.EndsWith(Path.DirectorySeparatorChar))
        {
            ixvetoDataDatabasePath += Path.DirectorySeparatorChar;
        }

        // The constructor only creates the threads and the timer. InnerInit starts them, so
        // s_instance is already set before any work runs.
        s_instance = new KRReportDataCppWrapper(appId, serverUrl, accountId, publicKey, databasePath,
            ixvetoDataAppId, ixvetoDataServerUrl, ixvetoDataAccountId, ixvetoDataPublicKey, ixvetoDataDatabasePath,
            externalHelperPath);
        s_instance.InnerInit();
    }

    /// <summary>
    /// Stop signals the threads and kills the helper before Dispose releases the timer and process.
    /// Clearing s_instance lets a later Init build a new instance.
    /// </summary>
    public static void UnInit()
    {
        s_instance?.Stop();
        s_instance?.Dispose();
        s_instance = null;
    }

    /// <summary>
    /// eventName is not sent. Only the dictionary is serialized to JSON and queued as UTF-8 under
    /// MSG_REPORT_ALL_DATA. A serialization error is logged as a warning and the event is dropped.
    /// </summary>
    public static void Track(string eventName, Dictionary<string, object> data)
    {
        if (s_instance == null)
        {
            return;
        }
        
        try
        {
            var msg = JsonSerializer.Serialize(data);
            s_instance?.PushMsg(MSG_REPORT_ALL_DATA, Encoding.UTF8.GetBytes(msg));
        }
        catch (Exception ex)
        {
            Logger.LogWarning("serialize track data exception", exception: ex);
        }
    }

    /// <summary>
    /// Shared without locks by callers of Track, the heartbeat timer's thread-pool thread and the
    /// send thread.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<(ulong, byte[])> _msgQueue =
        new System.Collections.Concurrent.ConcurrentQueue<(ulong, byte[])>();
    /// <summary>
    /// Once this many messages are waiting, PushMsg drops new ones, heartbeats included.
    /// </summary>
    private const int MSG_WAIT_QUEUE_MAX_COUNT = 1000;
    
    private KRReportDataCppWrapper(string appId, string serverUrl, string accountId, string publicKey, string databasePath,
        string ixvetoDataAppId, string ixvetoDataServerUrl, string ixvetoDataAccountId, string ixvetoDataPublicKey, string ixvetoDataDatabasePath,
        string externalHelperPath)
    {
        _appId = appId;
        _serverUrl = serverUrl;
        _accountId = accountId;
        _publicKey = publicKey;
        _databasePath = databasePath;

        _ixvetoDataAppId = ixvetoDataAppId;
        _ixvetoDataServerUrl = ixvetoDataServerUrl;
        _ixvetoDataAccountId = ixvetoDataAccountId;
        _ixvetoDataPublicKey = ixvetoDataPublicKey;
        _ixvetoDataDatabasePath = ixvetoDataDatabasePath;
        
        _externalHelperPath = externalHelperPath;

        // Both worker threads are background threads, so they do not keep the process alive at
        // exit.
        _sendThread = new Thread(SendThreadJob)
        {
            IsBackground = true
        };
        
        // AutoReset makes the timer fire every 500 ms on a thread-pool thread until Stop.
        _heartBeatTimer = new System.Timers.Timer(SEND_HEARTBEAT_INTERVAL)
        {
            AutoReset = true,
        };
        _heartBeatTimer.Elapsed += SendHeartBeatMsg;
        
        _receiveThread = new Thread(ReceiveThreadJob)
        {
            IsBackground = true
        };
        
        // The stopwatch is not started here; StartExternalProcess starts it once the helper is
        // running.
        _keepAliveStopWatch = new Stopwatch();
    }

    private Thread _sendThread;
    
    /// <summary>
    /// 与外部 KR_SHMQ 通讯的线程，负责推送心跳和监控外部程序运行状态
    /// </summary>
    private System.Timers.Timer _heartBeatTimer;
    private Thread _receiveThread;

    /// <summary>
    /// Restarts are posted to the caller's SynchronizationContext, or to a default one that posts
    /// to the thread pool, so they never run on the receive thread. If the first helper start
    /// fails, _isRunning stays 0 and the stopwatch never starts. Both threads then idle and no
    /// restart is attempted.
    /// </summary>
    private bool InnerInit()
    {
        _callContext = SynchronizationContext.Current ?? new SynchronizationContext();

        StartExternalProcess();
        
        _sendThread.Start();

        _heartBeatTimer.Start();

        _receiveThread.Start();

        return true;
    }

    SynchronizationContext? _callContext;

    /// <summary>
    /// 2000 ms; a longer gap since the last heartbeat reply or helper start counts as unresponsive.
    /// </summary>
    private static readonly TimeSpan keepAliveUnResponseTimeSpan = TimeSpan.FromMilliseconds(KEEP_ALIVE_MAX_UNRESPONSE_TIME);
    
    private readonly Stopwatch _keepAliveStopWatch;

    /// <summary>
    /// Counts posted restarts. Once it reaches EXTERNAL_MAX_RESTART_COUNT, the next timeout calls
    /// Stop instead of restarting.
    /// </summary>
    private int _restartCount;
    
    /// <summary>
    /// Earlier helpers are killed first, then the configuration JSON is UTF-8 encoded and base64
    /// encoded so it passes as one argument without quoting. Returns false on any failure, in which
    /// case the queue is not created.
    /// </summary>
    private bool StartExternalProcess()
    {
        KillOtherExternalProcess();
        
        try
        {
            var jsonText = (new JsonObject
            {
                ["uuid"] = s_uuid,
                ["report_url"] = _serverUrl,
                ["report_id"] = _appId,
                ["public_key"] = _publicKey,
                ["db_path"] = _databasePath,
                ["did"] = _accountId,
                ["kurodata_report_url"] = _ixvetoDataServerUrl,
                ["kurodata_report_id"] = _ixvetoDataAppId,
                ["kurodata_public_key"] = _ixvetoDataPublicKey,
                ["kurodata_db_path"] = _ixvetoDataDatabasePath,
                ["kurodata_did"] = _ixvetoDataAccountId,
            }).ToJsonString();

            var base64EncodedParams = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonText));
            var processPath = Path.Combine(_externalHelperPath, EXTERNAL_PROCESS_NAME);
            
            Logger.LogTrace("external process param: {externalProcessParam}", jsonText);
            Logger.LogInformation("start process: {cmd} {argv}", processPath, base64EncodedParams);

            var processStartInfo = new ProcessStartInfo(processPath, [base64EncodedParams])
            {
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // The previous Process object is released before it is replaced, so its Exited handler
            // no longer matches _process.
            _process?.Dispose();
            _process = new Process()
            {
                StartInfo = processStartInfo,
                EnableRaisingEvents = true,
            };
            // Events from an older Process object are ignored, so a helper killed during a restart
            // cannot clear _isRunning for its replacement.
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
            
            // Start rather than Restart: after KeepAliveCheck has reset the stopwatch, timing
            // begins from zero at this start.
            _keepAliveStopWatch.Start();
            
            Interlocked.Exchange(ref _isRunning, 1);
        }
        catch (Exception e)
        {
            Logger.LogError("start external process throw exception", exception: e);
            return false;
        }
        
        // The queue is created under s_ipcName, while the send thread addresses s_externalIpcName;
        // both names derive from s_uuid, which the helper receives.
        KR_SHMQ_Create(s_ipcName);
        
        return true;
    }

    /// <summary>
    /// First kills this instance's own helper, then any running process whose main module path
    /// equals the full helper path. Returns true only when matches were found and all were killed.
    /// </summary>
    private bool KillOtherExternalProcess()
    {
        var procPath = Path.Combine(_externalHelperPath, EXTERNAL_PROCESS_NAME);
        Logger.LogInformation("Try Kill Process: {killProcPath}", procPath);
        try
        {
            // 杀掉来自本程序的外部程序实例
            _process?.Kill();
            _process?.Dispose();
            
            // 老版本未使用 ParentProcess，此时需查询所有外部程序实例并都杀掉
            if (string.IsNullOrWhiteSpace(procPath)) return false;
            if (!Path.IsPathFullyQualified(procPath)) return false;
            if (!File.Exists(procPath)) return false;

            var matchProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(procPath));
            // 比较 ModuleName 而非 ProcessName，处理类似 C:/abc/sdk_helper.exe 与 C:/abc/aaa/sdk_helper.exe 时会导致一起被杀掉的问题
            matchProcesses = matchProcesses.Where(proc => proc.MainModule?.FileName == procPath).ToArray();
            if (matchProcesses.Length == 0)
            {
                return false;
            }

            bool isAllSuccess = true;
            foreach (var proc in matchProcesses)
            {
                try
                {
                    proc.Kill();
                    Logger.LogInformation("kill process, pid: {killPid}", proc.Id);
                }
                catch (Exception e)
                {
                    Logger.LogError("kill process throw exception, procObj: {procObj}", proc, exception: e);
                    isAllSuccess = false;
                }
            }

            return isAllSuccess;
        }
        catch (Exception e)
        {
            Logger.LogError("kill process failed, procPath: {killProcPath})", procPath, exception: e);
            return false;
        }
    }

    /// <summary>
    /// Only enqueues; the native send happens later on the send thread.
    /// </summary>
    private void PushMsg(
        ulong msgId,
        Byte[] payload
    )
    {
        if (string.IsNullOrWhiteSpace(s_externalIpcName)) return;

        if (_msgQueue.Count < MSG_WAIT_QUEUE_MAX_COUNT)
        {
            _msgQueue.Enqueue((msgId, payload));
        }
    }

    /// <summary>
    /// _isRunning is cleared before _exit is set, so both loops stop touching the queue and the
    /// native receive before they end. Stop can run on the receive thread from KeepAliveCheck and
    /// does not wait for either thread. Kill errors, such as an already exited helper, are ignored.
    /// </summary>
    private void Stop()
    {
        Logger.LogInformation("stop KRReportDataCppWrapper, rest msg num: {_msgQueueCount}", _msgQueue.Count);
        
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
    /// Does not stop the threads; UnInit calls Stop first.
    /// </summary>
    public void Dispose()
    {
        _heartBeatTimer.Dispose();
        _process?.Dispose();
    }

    /// <summary>
    /// Sleeps 10 ms whenever the helper is not running or the queue is empty. While the helper is
    /// down, messages keep piling up to the queue cap.
    /// </summary>
    private unsafe void SendThreadJob()
    {
        while (_exit != 1)
        {
            if (_isRunning == 1 && _msgQueue.TryDequeue(out var msg))
            {
                fixed (byte *payload = msg.Item2)
                {
                    var sendError = KR_SHMQ_Send(s_externalIpcName, msg.Item1, 0, (nint)payload, msg.Item2.Length);
                    if (sendError != ERROR_MQ_OK)
                    {
                        // The raw payload bytes are logged alongside the error code.
                        Logger.LogError("KR_SHMQ_Send error: {sendError}, data: {sendPayload}", sendError, msg.Item2);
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
    /// Builds {"msg":"heartbeat","code":0} and queues it like any event, so it only reaches the
    /// helper while the send thread is active.
    /// </summary>
    private void SendHeartBeatMsg(object? sender, System.Timers.ElapsedEventArgs e)
    {
        var heartBeatRequestMsg = new JsonObject
        {
            ["msg"] = "heartbeat",
            ["code"] = 0
        }.ToJsonString();
        PushMsg(MSG_EXTERNAL_HEARTBEAT_DATA, Encoding.UTF8.GetBytes(heartBeatRequestMsg)); // 小概率失败，直接跳过
    }

    private const int KEEP_ALIVE_MAX_UNRESPONSE_TIME = 2000; // sdk_helper 最晚回包超过该时值视为未回包
    private const int EXTERNAL_MAX_RESTART_COUNT = 3; // sdk_helper 最大重启次数
    
    /// <summary>
    /// Each pass waits up to 100 ms for a message plus a 20 ms sleep, and every message other than
    /// a heartbeat reply is discarded. KeepAliveCheck runs even while _isRunning is 0. As a result,
    /// a helper that exits keeps the stopwatch running and is restarted once 2000 ms pass.
    /// </summary>
    private void ReceiveThreadJob()
    {
        while (_exit != 1)
        {
            if (_isRunning == 1)
            {
                var msg = new IPC_MSG();
                if (KR_SHMQ_Recv(ref msg, 100) == ERROR_MQ_OK)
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
    /// Example: replies stop and Elapsed passes 2000 ms with _restartCount 0. The stopwatch is
    /// stopped and reset to 0, so the check stays quiet until StartExternalProcess starts it again.
    /// The posted restart runs and the count becomes 1. Counts 0, 1 and 2 give three restarts, and
    /// the fourth timeout calls Stop. If a restart fails, the stopwatch stays at 0 and no further
    /// check fires.
    /// </summary>
    private void KeepAliveCheck()
    {
        if (_keepAliveStopWatch.Elapsed > keepAliveUnResponseTimeSpan)
        {
            if (_restartCount >= EXTERNAL_MAX_RESTART_COUNT)
            {
                Logger.LogWarning("restart ExternalProcess reach max count {retryMaxCount}", _restartCount);
                
                Stop();
            }
            else
            {
                _keepAliveStopWatch.Stop();
                _keepAliveStopWatch.Reset();
                _callContext?.Post(o =>
                {
                    StartExternalProcess();
                    Logger.LogWarning("restart ExternalProcess count {retryCount}", _restartCount);
                    _restartCount++;
                }, null);
            }
        }
    }
}
