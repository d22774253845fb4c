/*
 * Launches a game executable built from a directory, file name and argument list, then watches it
 * until it stops running. Start builds and starts the process, reports success or failure through
 * a callback and a tracking event, and on success arms a repeating one-second timer. Each tick
 * asks KRProcessScan whether the stored path and pid are still alive and checks for a restarting
 * lock file. State changes are posted to the SynchronizationContext captured in Start, so the
 * running and restarting callbacks run there. A second Start on the same instance reports an
 * already-running error instead of launching again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using KRLogModule;
using System.Linq;
using System.Threading;
using KRTrackReportModule;
using MineVan.KRTrack;
using KRSharedUtils;

namespace MineVan.KRGameProcess {

public class KRGameProcess : IDisposable {
    /// <summary>
    /// Passed with every tracking report this instance sends; may be null.
    /// </summary>
    KRTrackGameContext? _trackGameContext;
	public readonly string GameDir;
	public readonly string GameExe;
	public readonly List<string> Arguments;
	private System.Diagnostics.Process? _process;
	/// <summary>
	/// Normalized full executable path, empty until Start; the timer scan matches the live process
	/// against this path together with _procPid.
	/// </summary>
	private string _procFilePath;
	/// <summary>
	/// Captured right after a successful start so each scan can check the process by pid without
	/// reading _process.
	/// </summary>
	private int _procPid;
	private DateTimeOffset? _startTime;
	private System.Timers.Timer? _timer;
	/// <summary>
	/// Counts timer ticks so the scan result is logged only on every fifth tick (counts 0, 5, 10,
	/// …), while failures are always logged.
	/// </summary>
	private int _scanCount;
	private readonly KRLogger _logger;
	/// <summary>
	/// Captured in Start. A default SynchronizationContext posts to the thread pool, so callbacks
	/// then run off the caller's thread.
	/// </summary>
	SynchronizationContext? _syncContext;
	GameProcessStatusChangedCallback? _runningCallback;
	GameProcessRestartingCallback? _restartingCallback;
	/// <summary>
	/// Number of trailing Arguments entries left out of the "no extend" command string sent in
	/// tracking reports.
	/// </summary>
	private readonly int _extendArgCount;
	/// <summary>
	/// Optional path; while a file exists there, each scan treats the game as restarting.
	/// </summary>
	private string? _restartingLockFilePath;
	/// <summary>
	/// Last restarting state passed to the callback, so it fires only on changes. It starts false,
	/// so a lock file present on the first tick is reported.
	/// </summary>
	private bool _lastRestartingFlag;

	public KRGameProcess(
		string gameDir, string gameExe, 
		string? restartingLockFilePath,
		List<string> arguments, 
		int extendArgCount,
		KRTrackGameContext? trackGameContext = null) {
        this._trackGameContext = trackGameContext;
		GameDir = gameDir;
		GameExe = gameExe;
		Arguments = arguments;
		_logger = KRLog.Factory.CreateLogger<KRGameProcess>();
		_procFilePath = "";
		_extendArgCount = extendArgCount;
		_restartingLockFilePath = restartingLockFilePath;
	}

	public void Start(
		StartGameProcessCallback startResultCallback, 
		GameProcessStatusChangedCallback runningCallback,
		GameProcessRestartingCallback restartingCallback
		) {
		// Taken before any callback is stored, so the posts from timer ticks return to the thread
		// that called Start when it has a context.
		_syncContext = SynchronizationContext.Current ?? new SynchronizationContext();
		_runningCallback = runningCallback;
		_restartingCallback = restartingCallback;

		int errorCode = 0;
		string errorMessage = "";
        List<string> argsNoExtend=new List<string>();
        List<string> argsWithExtend=new List<string>();
		if (_process != null) {
			errorCode = MineVanError.KR_START_GAME_PROCESS_ALREADY_RUN;
			errorMessage = "process already started";
			_logger.LogWarning("start process failed: {startProcessFailedReason}", errorMessage);
		} else {
			try {
				ProcessStartInfo processStartInfo = new ProcessStartInfo(
					PathUtils.Normalize(PathUtils.Combine(GameDir, GameExe)), Arguments);
				_procFilePath = processStartInfo.FileName;
				_logger.LogInformation("process start info: {gameProcessFileName} {gameProcessArgv}",
					processStartInfo.FileName, processStartInfo.ArgumentList);
                // Example: five arguments with _extendArgCount 2 keep the first three. A count
                // larger than the list makes Take's count negative and yields an empty list.
                argsNoExtend=Arguments.Take(Arguments.Count-_extendArgCount).ToList();
                argsWithExtend=Arguments;
				// EnableRaisingEvents must be true or the Exited handler below never fires.
				_process = new System.Diagnostics.Process {
					StartInfo = processStartInfo,
					EnableRaisingEvents = true
				};
				// Only logs and reports exit code and run time. The running callback is driven by
				// the timer scan, not by this event. A null _startTime reports a duration of 0.
				_process.Exited += (sender, e) => {
					TimeSpan? duration = DateTimeOffset.Now - _startTime;
                    double? duration_ms=duration?.TotalMilliseconds;
					_logger.LogInformation("receive process exited event, exitCode: {exitCode}, duration: {gameDuration}", _process.ExitCode, duration_ms);
					KRTrackReport.Report(new KRTrackReportEvent(
						40510, "starter_game_exit", new Dictionary<string, dynamic>(){
							{"exit_code", _process.ExitCode},
							{"duration",  duration_ms ?? 0.0d},
						}, _trackGameContext));
					return;
				};
				// A false result means no new process was started; this goes to the failure path
				// below.
				if (_process.Start()==false) {
					errorCode = MineVanError.KR_START_GAME_PROCESS_FAILED;
					errorMessage = "process start failed";
					_logger.LogWarning("start process failed: {startProcessFailedReason}", errorMessage);
				} else {
					_startTime = DateTimeOffset.Now;
					_procPid = _process.Id;
					// Ticks every 1000 ms on a thread-pool thread until stopped in ScanTimeout or
					// disposed.
					_timer = new System.Timers.Timer();
					_timer.Interval = 1000;
					_timer.AutoReset = true;
					_timer.Enabled = true;
					_timer.Elapsed += ScanTimeout;
					_scanCount = 0;
					// Called directly on the calling thread here, unlike the later state changes,
					// which are posted.
					_runningCallback?.Invoke(true);
					_logger.LogInformation("process start: {procName} {procId}", _process.StartInfo.FileName, _process.Id);
					startResultCallback(true, errorCode, errorMessage);
					KRTrackReport.Report(new KRTrackReportEvent(40508, "starter_game_open_succ", new Dictionary<string, dynamic>() {
						{"open_gameExe_cmd",string.Join(' ',argsNoExtend)},
						{"open_gameExe_cmd_list",string.Join(' ',argsWithExtend)}
					},_trackGameContext));
					// Returning here skips the failure callback and failure report below.
					return;
				}
			} catch (System.Exception e) {
				// The exception's HResult becomes the error code given to the callback and the
				// report.
				errorCode = e.HResult;
				errorMessage = e.Message;
				_logger.LogWarning(e, "process start throw exception");
			}
		}
		// Reached when already started, when Start returns false, or on an exception. The argument
		// strings are empty if the failure came before they were built.
		startResultCallback.Invoke(false, errorCode, errorMessage);
		KRTrackReport.Report(new KRTrackReportEvent(
			40509,"starter_game_open_fail", new Dictionary<string, dynamic>(){
			{"error_code",errorCode},
			{"error_msg",errorMessage},
			{"open_gameExe_cmd",string.Join(' ',argsNoExtend)},
			{"open_gameExe_cmd_list",string.Join(' ',argsWithExtend)},
			},_trackGameContext));
	}

	private void ScanTimeout(object? sender, System.Timers.ElapsedEventArgs e) {
		// A false return means the check itself failed; procAlive is then forced to false below,
		// ending the watch.
		bool containedWin32 = KRProcessScan.CheckGameAliveWithWin32(_procFilePath, (uint)_procPid, out bool procAlive, out uint procPPid);
		if (_scanCount % 5 == 0) {
			_logger.LogInformation("CheckGameAliveWithWin32 result: ({procFilePath}, contained: {procAlive}, pid: {procPid}, ppid: {procPPid})",
				_procFilePath, procAlive, _procPid, procPPid);
		}
		_scanCount++;
		if (!containedWin32) {
			_logger.LogWarning("CheckGameAliveWithWin32 failed ({procFilePath}, contained: {procAlive}, pid: {procPid}, ppid: {procPPid})",
				_procFilePath, procAlive, _procPid, procPPid);
			procAlive = false;
		}

		// An empty or null lock path always means not restarting.
		bool restarting = !string.IsNullOrEmpty(_restartingLockFilePath) && File.Exists(_restartingLockFilePath);
		if (restarting) {
			_logger.LogWarning("restarting lock file exist");
		}

		// The timer stops first so the exit is signalled once, and it is posted rather than called
		// on the timer thread. The restarting check below still runs in this tick.
		if (!procAlive) {
			_timer?.Stop();
			_logger.LogInformation("SignalGameExit");
			_syncContext?.Post((object? o) => {
				_runningCallback?.Invoke(false);
			}, null);
		}
		// Example: ticks seeing false, true, true, false post true once and then false once. The
		// tracking event is sent only when restarting begins.
		if (_lastRestartingFlag != restarting) {
			if (restarting) {
				KRTrackReport.Report(new KRTrackReportEvent(
					40513, "starter_game_keepRunning", new Dictionary<string, dynamic>(), _trackGameContext));
			}
			// The lambda captures this tick's local value, so a later tick cannot change what this
			// post delivers.
			_syncContext?.Post((object? o) => {
				_restartingCallback?.Invoke(restarting);
			}, null);
			_lastRestartingFlag = restarting;
		}
	}

	/// <summary>
	/// Disposing the Process object releases its handle but does not end the game; stopping the
	/// timer's ticks depends on disposing it here.
	/// </summary>
	public void Dispose() {
		_process?.Dispose();
		_timer?.Dispose();
	}

	/// <summary>
	/// Receives true when restarting begins and false when it ends, posted through the captured
	/// context.
	/// </summary>
	public delegate void GameProcessRestartingCallback(bool restarting);
	public delegate void GameProcessStatusChangedCallback(bool isRunning);
	/// <summary>
	/// On failure, errorCode is a MineVanError value or an exception HResult.
	/// </summary>
	public delegate void StartGameProcessCallback(bool succeed, int errorCode, string errorMessage);
}

}
