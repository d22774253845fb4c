/*
 * Configures the static Serilog logger from a validated KRLogConfig and switches Factory from the
 * null factory to the Serilog one. Init routes Serilog's internal diagnostics to the module's self
 * logger and builds the file path and templates. InitLogger then creates the file hooks before the
 * file sink that uses them.
 */
using Serilog;

namespace KRLogModule.KRSerilogBackend;

internal static class KRSerilog
{
    private static readonly KRLogger SelfLogger = KRSelfLog.Factory.CreateLogger("KRSerilog");
    private static KRLogConfig s_logConfig;
    
    public static KRLoggerFactory Factory { get; internal set; } = KRNullLoggerFactory.Instance;

    public static string FirstLogFilePath => KRSerilogFileHooks.Instance?.FirstLogFilePath ?? "";
    public static string CurrentLogFilePath => KRSerilogFileHooks.Instance?.CurrentLogFilePath ?? "";
    
    public static bool Init(KRLogConfig logConfig)
    {
        // 配置库的日志对象， debug使用
        var internalLogger = KRSelfLog.Factory.CreateLogger("Serilog");
        Serilog.Debugging.SelfLog.Enable(msg =>
        {
            internalLogger.LogDebug(msg);
        });
        // 配置此日志对象
        s_logConfig = logConfig;
        // Example: LogDir "logs" and base name "app" give "logs/app.log" with the platform
        // separator; a null or empty LogDir gives a relative "app.log".
        var logFileName = System.IO.Path.Combine(s_logConfig.LogDir ?? "", s_logConfig.LogFileBaseName + ".log"); 
        // Method, File, Line and ExceptionHResult are filled by KRLoggerSerilogImpl through
        // LogContext.
        const string fileLogFormat = "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}][{ThreadId}][{Level:u4}][{SourceContext}][{Method}()][{File}:{Line}] {Message:lj}{NewLine}{ExceptionHResult}{Exception}";
        const string consoleLogFormat = "[{Timestamp:HH:mm:ss.fff}][{ThreadId}][{Level:u4}][{SourceContext}][{Method}()][{File}:{Line}] {Message:lj}{NewLine}{ExceptionHResult}{Exception}";
        var ret = InitLogger(s_logConfig, logFileName, fileLogFormat, consoleLogFormat);
        SelfLogger.LogInformation("logger create result: {ret}, LogConfig: {logConfig}", [ret, s_logConfig]);
        if (ret)
        {
            Factory = new KRLoggerFactorySerilogImpl();
        }
        return ret;
    }
    public static void Close()
    {
        Log.CloseAndFlush();
    }

    private static bool InitLogger(KRLogConfig logConfig, string logFileName, string fileFormat, string debugFormat)
    {
        KRSerilogFileHooks.InitLogFileHooks(logConfig.CryptoTransform, logConfig.EncryptEnabled);
        var configure = new LoggerConfiguration();
        configure.Enrich.FromLogContext();
        configure.Enrich.WithThreadId();
        // Information is the effective floor, so Debug and Trace events are dropped even though
        // the file sink accepts Verbose.
        configure.MinimumLevel.Information();
        // Writes run on a background worker, so Close must call CloseAndFlush to drain pending
        // events.
        configure.WriteTo.Async(conf =>
        {
            // Files roll at the size limit, and Serilog removes no rolled file because
            // retainedFileCountLimit is null.
            conf.File(logFileName,
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                outputTemplate: fileFormat,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: null,
                fileSizeLimitBytes: logConfig.LogFileSizeLimitBytes,
                hooks: KRSerilogFileHooks.Instance!,
                shared: false,
                flushToDiskInterval: null);
        });
        Log.Logger = configure.CreateLogger();
        return true;
    }
}
