/*
 * Serilog backend for KRLogger: the factory binds a SourceContext from a type or tag, and each Log
 * call attaches the caller's method, file name and line, plus the exception HResult, through
 * LogContext before writing.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Serilog;
using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;

namespace KRLogModule.KRSerilogBackend;

internal class KRLoggerFactorySerilogImpl : KRLoggerFactory
{
    /// <summary>
    /// Log.ForContext reads the static Log.Logger at creation time, so these loggers only write
    /// once KRSerilog has configured it.
    /// </summary>
    public override KRLogger CreateLogger<T>() => new KRLoggerSerilogImpl(Log.ForContext<T>());
    public override KRLogger CreateLogger(string tag) => new KRLoggerSerilogImpl(Log.ForContext(Constants.SourceContextPropertyName, tag));
}

internal class KRLoggerSerilogImpl : KRLogger
{
    private ILogger _logger;

    public KRLoggerSerilogImpl(ILogger logger)
    {
        _logger = logger;
    }
    
    public override bool IsEnabled(KRLogLevel logLevel)
    {
        return _logger.IsEnabled(LevelMap(logLevel));
    }

    public override void Log(KRLogLevel logLevel, string message, object[]? args = null, string? tag = null, System.Exception? ex = null, [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
    {
        var fileName = Path.GetFileName(filePath);
        var logEnrichers = new List<PropertyEnricher>
        {
            new ("Method", memberName),
            new ("File", fileName),
            new ("Line", lineNumber),
        };
        if (ex is not null)
        {
            // The trailing space separates this text from the exception that follows it in the
            // output template.
            logEnrichers.Add(new ("ExceptionHResult", $"[HResult: {ex.HResult}] "));
        }
        try
        {
            // A per-call tag overrides the logger's SourceContext for this one event only.
            var logger = tag == null ? null : _logger.ForContext(Constants.SourceContextPropertyName, tag);
            // Properties are popped when the scope ends; they reach the output only because
            // KRSerilog enables Enrich.FromLogContext.
            using var _ = LogContext.Push([.. logEnrichers]);
            (logger ?? _logger).Write(LevelMap(logLevel), ex, message, args);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Trace maps to Verbose and Critical to Fatal; any other value falls back to Debug.
    /// </summary>
    private static Serilog.Events.LogEventLevel LevelMap(KRLogLevel logLevel)
    {
        return logLevel switch
        {
            KRLogLevel.Trace => Serilog.Events.LogEventLevel.Verbose,
            KRLogLevel.Debug => Serilog.Events.LogEventLevel.Debug,
            KRLogLevel.Information => Serilog.Events.LogEventLevel.Information,
            KRLogLevel.Warning => Serilog.Events.LogEventLevel.Warning,
            KRLogLevel.Error => Serilog.Events.LogEventLevel.Error,
            KRLogLevel.Critical => Serilog.Events.LogEventLevel.Fatal,
            _ => Serilog.Events.LogEventLevel.Debug
        };
    }
}
