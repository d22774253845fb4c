/*
 * Serilog file-sink hooks that record the first and current log file paths and can wrap the output
 * stream in a CryptoStream. One instance lives in a static field, replaced atomically by
 * InitLogFileHooks before each sink is built.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Serilog.Sinks.File;

namespace KRLogModule.KRSerilogBackend;

internal class KRSerilogFileHooks : FileLifecycleHooks
{
    private static readonly KRLogger Logger = KRSelfLog.Factory.CreateLogger<KRSerilogFileHooks>(); 
    public static KRSerilogFileHooks? Instance { get => s_instance; }
    private static KRSerilogFileHooks? s_instance = null;
    
    private readonly ICryptoTransform? _cryptoTransform;
    
    public bool Enabled { get; set; }
    public string FirstLogFilePath { get; private set; } = "";
    public string CurrentLogFilePath { get; private set; } = "";
    
    public static void InitLogFileHooks(ICryptoTransform? cryptoTransform, bool enabled)
    {
        var oldHooks = Interlocked.Exchange(ref s_instance, new KRSerilogFileHooks(cryptoTransform, enabled));
        (oldHooks as IDisposable)?.Dispose();
    }

    private KRSerilogFileHooks(ICryptoTransform? cryptoTransform, bool enabled)
    {
        _cryptoTransform = cryptoTransform;
        Enabled = enabled;
    }

    public override Stream OnFileOpened(string path, Stream underlyingStream, Encoding encoding)
    {
        Logger.LogInformation("open log file: {logFilePath}", [path]);
        // FirstLogFilePath is set only on this instance's first open; later rolls update only
        // CurrentLogFilePath.
        if (string.IsNullOrEmpty(CurrentLogFilePath))
        {
            FirstLogFilePath = path;
        }
        CurrentLogFilePath = path;
        // 加密的hook
        if (!Enabled || _cryptoTransform is null)
        {
            return base.OnFileOpened(underlyingStream, encoding);
        }
        Logger.LogTrace("encrypt log file enabled");
        // leaveOpen true keeps the underlying file stream open when this stream is disposed; bytes
        // short of a full block stay buffered in the CryptoStream until it is finalized.
        return new CryptoStream(underlyingStream,
            _cryptoTransform,
            CryptoStreamMode.Write,
            true
        );
    }

    public override void OnFileDeleting(string path)
    {
        Logger.LogInformation("delete log file: {logFilePath}", [path]);
        base.OnFileDeleting(path);
    }
}
