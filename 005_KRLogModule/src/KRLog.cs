/*
 * Holds the module configuration and the static switch from the default backend to Serilog.
 * KRLog.Init validates the config without throwing, passes it to KRSerilog.Init and sets s_init
 * only if both succeed; from then on Factory returns KRSerilog.Factory instead of
 * KRDefaultLog.Factory. Reset closes Serilog and clears the flag, config and GlobalLogger; Close
 * only flushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using KRLogModule.KRDefaultBackend;
using KRLogModule.KRSerilogBackend;

namespace KRLogModule;

public readonly record struct KRLogConfig
{
    private static readonly KRLogger SelfLogger = KRSelfLog.Factory.CreateLogger<KRLogConfig>();

    public KRLogConfig() { }

    /// <summary>
    /// Required even with the parameterless constructor, so initializers must set it; an explicit
    /// null compiles but fails CheckValid.
    /// </summary>
    public required string? LogFileBaseName { get; init; }
    public string? LogDir { get; init; } = string.Empty;
    /// <summary>
    /// 10 * 1024 * 1024 = 10485760 bytes per file before rolling; null is accepted and passed on
    /// as-is.
    /// </summary>
    public long? LogFileSizeLimitBytes { get; init; } = 10 * 1024 * 1024;
    public bool UseConsole { get; init; } = false;
    public bool EncryptEnabled { get; init; } = false;
    public ICryptoTransform? CryptoTransform { get; init; } = null;
    
    /// <summary>
    /// With ignoreExcept false, throws ArgumentException at the first failing rule; with true,
    /// collects all failures, logs them in one error and returns false, e.g. a blank base name plus
    /// a zero size limit give two messages.
    /// </summary>
    public bool CheckValid(bool ignoreExcept)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(LogFileBaseName))
        {
            errors.Add("LogFileBaseName cannot be null or consist of only whitespace characters");
            if (!ignoreExcept)
            {
                throw new ArgumentException(errors.Last(), nameof(LogFileBaseName));
            }
        }
        // Null or empty LogDir passes; only a non-empty all-whitespace value such as "  " fails.
        if (!string.IsNullOrEmpty(LogDir))
        {
            if (string.IsNullOrWhiteSpace(LogDir))
            {
                errors.Add("LogDir cannot be consist of only whitespace characters");
                if (!ignoreExcept)
                {
                    throw new ArgumentException(errors.Last(), nameof(LogDir));
                }
            }
        }
        if (LogFileSizeLimitBytes is not null)
        {
            if (LogFileSizeLimitBytes <= 0)
            {
                errors.Add("LogFileSizeLimitBytes must be positive if it is not null");
                if (!ignoreExcept)
                {
                    throw new ArgumentException(errors.Last(), nameof(LogFileSizeLimitBytes));
                }
            }
        }
        if (EncryptEnabled)
        {
            if (CryptoTransform is null)
            {
                errors.Add("Enable encrypt but the CryptoTransform is null");
                if (!ignoreExcept)
                {
                    throw new ArgumentException(errors.Last(), nameof(CryptoTransform));
                }
            }
        }
        if (errors.Count > 0)
        {
            SelfLogger.LogError("LogConfig invalid error: {errors}", [errors]);
            return false;
        }
        return true;
    }
}

/// <summary>
/// 全局日志管理
/// </summary>
public static class KRLog
{
    private static readonly KRLogger SelfLogger = KRSelfLog.Factory.CreateLogger("KRLog");
    
    /// <summary>
    /// 全局日志
    /// </summary>
    public static KRLogger GlobalLogger { get; set; } = KRNullLogger.Instance;
    
    /// <summary>
    /// 全局日志工厂
    /// </summary>
    private static KRLoggerFactory DefaultFactory { get => KRDefaultLog.Factory; }
    
    /// <summary>
    /// 当前日志工厂
    /// </summary>
    public static KRLoggerFactory Factory { get => s_init ? KRSerilog.Factory : DefaultFactory; }
    
    /// <summary>
    /// 日志模块是否已经进行了初始化
    /// </summary>
    private static bool s_init = false;
    
    /// <summary>
    /// 第一个日志文件路径
    /// </summary>
    public static string FirstLogFilePath { get => KRSerilog.FirstLogFilePath; }
    
    /// <summary>
    /// 当前日志文件路径
    /// </summary>
    public static string CurrentLogFilePath { get => KRSerilog.CurrentLogFilePath; }
    
    private static KRLogConfig s_logConfig;
    
    /// <summary>
    /// 初始化
    /// </summary>
    public static void Init(KRLogConfig logConfig)
    {
        SelfLogger.LogInformation("init with config: {logConfig}", [logConfig]);
        if (s_init)
        {
            SelfLogger.LogError("LogModule is already init");
            return;
        }
        // 验证config有效性
        const bool ignoreExcept = true;
        // Never throws here; an invalid config just leaves the module uninitialized, with the
        // errors logged by CheckValid.
        var ret = logConfig.CheckValid(ignoreExcept);
        if (!ret)
        {
            return;
        }
        // Stored before Serilog setup, so a failed KRSerilog.Init leaves this config stored while
        // s_init stays false.
        s_logConfig = logConfig;
        // 配置serilog
        ret = KRSerilog.Init(s_logConfig);
        if (!ret)
        {
            return;
        }
        s_init = true;
    }
    
    /// <summary>
    /// Flushes and closes Serilog but leaves s_init set, so Factory still returns the Serilog
    /// factory; Reset is what allows a new Init.
    /// </summary>
    public static void Close()
    {
        KRSerilog.Close();
    }
    
    /// <summary>
    /// 重置模块状态
    /// </summary>
    public static void Reset()
    {
        if (!s_init)
        {
            return;
        }
        KRSerilog.Close();
        s_init = false;
        // default(KRLogConfig) skips the property initializers, so members are null or false here,
        // not the declared defaults.
        s_logConfig = default;
        GlobalLogger = KRNullLogger.Instance;
    }
}

/// <summary>
/// 模块自身日志
/// </summary>
internal static class KRSelfLog
{
    /// <summary>
    /// Each class reads this once into a static readonly field, so reassigning it only affects
    /// loggers created afterwards, such as the one KRSerilog.Init creates per call.
    /// </summary>
    public static KRLoggerFactory Factory { get; set; } = KRDefaultLog.Factory;
}

/// <summary>
/// 日志对象工厂接口
/// </summary>
public abstract class KRLoggerFactory
{
    /// <summary>
    /// 创建以类型区分的日志对象
    /// </summary>
    /// <typeparam name="T">类型</typeparam>
    /// <returns>日志对象</returns>
    public abstract KRLogger CreateLogger<T>();
    
    /// <summary>
    /// 创建以tag区分的日志对象
    /// </summary>
    /// <param name="tag">日志对象标志</param>
    /// <returns>日志对象</returns>
    public abstract KRLogger CreateLogger(string tag);
}
