/*
 * Wraps the native crash reporting calls in a static facade that logs and guards each call. Init
 * must succeed once before the other methods do anything. It configures the library, calls
 * CS_InitWithAppId last and then sets s_isInit. Every public method sends its native call through
 * SafeCallAPI, which refuses calls made before init, logs and swallows ordinary exceptions, and
 * rethrows access violations. ReportException builds a flat JSON-like extras string before its
 * call, and SetCustomLogFiles builds a pipe-joined list of at most three log paths.
 */
using System.Runtime.CompilerServices;
using System.Text;

using KRLogModule;

namespace KRCrashReportModule;

public static class KRCrashReport
{
    /// <summary>
    /// Set to true only after CS_InitWithAppId returns without throwing; SafeCallAPI checks it to
    /// reject calls made before a successful Init.
    /// </summary>
    private static bool          s_isInit = false;
    /// <summary>
    /// Starts as the null logger and is never null, because SetLogger falls back to the null logger
    /// when given null.
    /// </summary>
    private static KRLogger      s_logger = KRNullLogger.Instance;

    /// <summary>
    /// 设置日志对象
    /// </summary>
    /// <param name="logger"></param>
    public static void SetLogger(KRLogger logger)
    {
        s_logger = logger ?? KRNullLogger.Instance;
    }

    /// <summary>
    /// 初始化CrashReport
    /// </summary>
    /// <param name="crashServerUrl">上报服务地址</param>
    /// <param name="appId"></param>
    /// <param name="version"></param>
    /// <param name="userId"></param>
    /// <param name="enableDebug"></param>
    /// <param name="workspace"></param>
    public static void Init(string crashServerUrl, string appId, string version, string? userId = null, bool enableDebug = false, string? workspace = null)
    {
        // A second Init after a success only logs a warning. If an earlier Init threw before
        // s_isInit was set, this check passes and Init can run again.
        if(s_isInit == true)
        {
            s_logger.LogWarning("Crash report is already init");
            return;
        }

        s_logger.LogTrace("method param: {params}", new object[]
        {
            (crashServerUrl,
            appId,
            version,
            userId,
            enableDebug,
            workspace)
        });

        // checkIsInit is false here because s_isInit stays false until this lambda finishes.
        SafeCallAPI(() =>
        {
            KRCrashSight.CS_ConfigDebugMode(enableDebug);

            // 存在临时目录命名是大写导致符号上传时也作为了文件路径并转化为了小写
            // 所以目前将目录格式化为绝对格式规避处理
            if(string.IsNullOrWhiteSpace(workspace) == false)
            {
                // Workspace errors are logged and swallowed, so initialization goes on without a
                // workspace.
                try
                {
                    if (Path.IsPathFullyQualified(workspace) == false)
                    {
                        // A relative workspace such as logs/crash is resolved against the current
                        // directory into an absolute path before it is created and passed on.
                        workspace = Path.GetFullPath(workspace);
                    }
                    if (Directory.Exists(workspace) == false)
                    {
                        Directory.CreateDirectory(workspace);
                    }
                    KRCrashSight.CS_SetWorkSpaceW(workspace);
                }
                catch (Exception ex)
                {
                    s_logger.LogError("crash sight set workspace failed: {workspace}", new object[] { workspace }, null, ex);
                }
            }

            KRCrashSight.CS_ConfigCrashServerUrl(crashServerUrl);
            KRCrashSight.CS_SetAppVersion(version);
            if (string.IsNullOrWhiteSpace(userId) == false)
            {
                KRCrashSight.CS_SetUserId(userId);
            }

            // Runs after the server URL, version and user id are set. If any earlier call throws,
            // SafeCallAPI catches it and s_isInit stays false.
            KRCrashSight.CS_InitWithAppId(appId);
            s_isInit = true;
            s_logger.LogInformation("crash sight initialized: version: {CrashSightVersion} userId: {CrashSightUserId} ", new object[] { version, userId });
        }, checkIsInit: false);
    }

    /// <summary>
    /// 设置用户ID
    /// </summary>
    /// <param name="userId"></param>
    public static void SetUserId(string userId)
    {
        s_logger.LogTrace("method param: {params}", new object[] { userId });

        SafeCallAPI(() =>
        {
            KRCrashSight.CS_SetUserId(userId);
        });
    }

    /// <summary>
    /// 上报异常
    /// </summary>
    /// <param name="name"></param>
    /// <param name="message"></param>
    /// <param name="stackTrace"></param>
    /// <param name="extraDict"></param>
    /// <param name="errorAttachPath"></param>
    public static void ReportException(string name, string message, string stackTrace, Dictionary<string, string>? extraDict = null, string errorAttachPath = "")
    {
        s_logger.LogTrace("method param: {params}", new object[]
        {
            (name,
            message,
            stackTrace,
            extraDict,
            errorAttachPath)
        });

        SafeCallAPI(() =>
        {
            var checkParams = new[] { (name, nameof(name)), (message, nameof(message)), (stackTrace, nameof(stackTrace)) };
            foreach(var p in checkParams)
            {
                if(string.IsNullOrWhiteSpace(p.Item1))
                {
                    s_logger.LogWarning("ReportException param {param} is empty", new object[] { p.Item2 });
                    // Returns from the lambda only, so nothing is reported when name, message or
                    // stack trace is null, empty or whitespace.
                    return;
                }
            }

            var extra = "";
            if(extraDict != null && extraDict.Count > 0)
            {
                var sb = new StringBuilder(128);
                foreach(var p in extraDict)
                {
                    // Keys and values are inserted as they are. For entries a=1 and b=2 the
                    // builder holds "a":"1","b":"2", with a trailing comma, and ends as
                    // {"a":"1","b":"2"} once that comma is cut.
                    sb.AppendFormat("\"{0}\":\"{1}\",", p.Key, p.Value);
                }
                // This is safe because the branch runs only when the dictionary has at least one
                // entry, so at least one comma was appended.
                sb.Length -= 1;
                extra = "{" + sb.ToString() + "}";
            }

            KRCrashSight.CS_ReportExceptionW(4, name, message, stackTrace, extra, true, errorAttachPath);
        });
    }

    /// <summary>
    /// 上报异常
    /// </summary>
    /// <param name="ex"></param>
    /// <param name="extraDict"></param>
    /// <param name="errorAttachPath"></param>
    public static void ReportException(Exception ex, Dictionary<string, string>? extraDict = null, string errorAttachPath = "")
    {
        if(extraDict == null)
        {
            extraDict = new Dictionary<string, string>();
        }
        // Writes into the caller's dictionary and replaces any existing HResult entry; a new
        // dictionary is made only when none was passed.
        extraDict["HResult"] = ex.HResult.ToString();

        // The exception type's full name becomes the report name, and ex.ToString(), which
        // includes the stack trace, becomes the stack text.
        ReportException(ex.GetType().ToString(), ex.Message, ex.ToString(), extraDict, errorAttachPath);
    }

    /// <summary>
    /// 设置日志附件集合 最多3个
    /// </summary>
    /// <param name="files">日志附件集合 最多3个</param>
    public static void SetCustomLogFiles(string[] files)
    {
        s_logger.LogTrace("method param: {params}", new object[] { files });

        var logSet = new HashSet<string>();
        // Missing files are skipped and relative paths are made absolute. The HashSet drops
        // duplicate paths, so a file listed twice counts once.
        foreach(var logFile in files)
        {
            if(File.Exists(logFile) == false)
            {
                continue;
            }

            try
            {
                if (Path.IsPathFullyQualified(logFile))
                {
                    logSet.Add(logFile);
                }
                else
                {
                    logSet.Add(Path.GetFullPath(logFile));
                }

                // Stops after three distinct paths, so any later files in the array are ignored.
                if (logSet.Count >= 3)
                {
                    break;
                }
            }
            catch(Exception ex)
            {
                s_logger.LogWarning("process log file path exception", null, null, ex);
            }
        }

        // An empty input, or one where every file is missing, yields an empty string, which is
        // still passed to the native call.
        var parameter = string.Join('|', logSet);
        s_logger.LogInformation("call CS_SetCustomLogDirW with param: {param}", new object[] { parameter });
        SafeCallAPI(() =>
        {
            KRCrashSight.CS_SetCustomLogDirW(parameter);
        });
    }

    /// <summary>
    /// 日志级别
    /// </summary>
    public enum LogSeverity
    {
        Verbose = 0,
        Debug   = 1,
        Info    = 2,
        Warning = 3,
        Assert  = 4,
        Error   = 5,
        Exception = 6,  // 异常
    };

    /// <summary>
    /// 输出运行日志
    /// </summary>
    /// <param name="level">日志级别</param>
    /// <param name="tag">标签</param>
    /// <param name="message">日志消息</param>
    public static void PrintLog(LogSeverity level, string tag, string message)
    {
        s_logger.LogTrace("method param: {params}", new object[]
        {
            (level,
            tag, 
            message)
        });

        SafeCallAPI(() =>
        {
            // The message goes in as the argument to a fixed "%s" format, so any percent signs in
            // it are not read as format directives.
            KRCrashSight.CS_PrintLog((int)level, tag, "%s", message);
        });
    }

    /// <summary>
    /// 配置日志输出到文件的级别
    /// </summary>
    /// <param name="level">日志级别</param>
    public static void ConfigLogSeverity(LogSeverity level)
    {
        s_logger.LogTrace("method param: {params}", new object[] { level });
        SafeCallAPI(() =>
        {
            KRCrashSight.CS_ConfigCrashReporter((int)level);
        });
    }

    /// <summary>
    /// The caller attributes are filled at each public method's call site, so the logs name that
    /// method, file and line rather than the lambda.
    /// </summary>
    private static bool SafeCallAPI(Action callMethod, bool checkIsInit = true,
        [CallerMemberName] string caller = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        if(checkIsInit == true && s_isInit == false)
        {
            s_logger.LogWarning("call {ExceptMethod} without init", new object[] { caller }, null, null, caller, filePath, lineNumber);
            return false;
        }

        // AccessViolationException is logged as critical and rethrown to the caller; every other
        // exception is logged and turned into a false return.
        try
        {
            callMethod();
            return true;
        }
        catch(AccessViolationException ex)
        {
            s_logger.LogCritical("call {ExceptMethod} throw can not handled exception", new object[] { caller }, null, ex, caller, filePath, lineNumber);
            throw;
        }
        catch (Exception ex)
        {
            s_logger.LogError("call {ExceptMethod} throw exception", new object[] { caller }, null, ex, caller, filePath, lineNumber);
            return false;
        }
    }
}
