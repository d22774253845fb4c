/*
 * Gives logging a small abstract core, IsEnabled and Log, that a backend overrides, and builds
 * every level helper on top of it as a one-line forward to Log with the level fixed. The helpers
 * come in several shapes: an args-array form with an optional key and exception, one- and
 * two-argument forms that wrap their arguments in a new array, exception-only or exception-first
 * forms, and params forms. None of the helpers consult IsEnabled, so any filtering by level is
 * left to the Log override. KRNullLogger is a shared instance whose Log does nothing.
 */
using System.Runtime.CompilerServices;

namespace KRLogModule;

/// <summary>
/// 日志对象: a backend implements IsEnabled and Log; the level helpers hand each call on to Log at their level.
/// </summary>
public abstract class KRLogger
{
    public abstract bool IsEnabled(KRLogLevel logLevel);

    /// <summary>
    /// When a caller omits the caller-info arguments, the compiler fills them in at that call site.
    /// The params helpers pass none on, so Log records the helper itself as the caller: memberName
    /// "LogTrace", for example, and this file's path, not the user's method. The tag parameter
    /// receives the helpers' logKey.
    /// </summary>
    public abstract void Log(KRLogLevel logLevel, string message, object[]? args = null, string? tag = null, Exception? ex = null,
        [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0);

    /// <summary>
    /// Priority 1 makes this array form win over the params overload when both fit, as in
    /// LogTrace("started") with no arguments. That call then keeps the real caller's member, file
    /// and line.
    /// </summary>
    [OverloadResolutionPriority(1)]
    public void LogTrace(string message, object?[]? args = null, string? logKey = null, Exception? ex = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Log(KRLogLevel.Trace, message, args!, logKey, ex, memberName, filePath, lineNumber);
    /// <summary>
    /// A single argument is wrapped as a one-element array, so a null arg0 still reaches Log as
    /// [null] rather than as null args.
    /// </summary>
    public void LogTrace(string message, object? arg0, Exception? exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Log(KRLogLevel.Trace, message, [arg0], null, exception, memberName, filePath, lineNumber);
    /// <summary>
    /// No caller info is passed here, so Log gets this line's own member, file and line.
    /// </summary>
    public void LogTrace(string message, params object?[] args)
        => Log(KRLogLevel.Trace, message, args!);

    /// <summary>
    /// LogDebug and LogCritical offer only this array form, so no params overload competes with it.
    /// </summary>
    public void LogDebug(string message, object?[]? args = null, string? logKey = null, Exception? ex = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Log(KRLogLevel.Debug, message, args!, logKey, ex, memberName, filePath, lineNumber);

    [OverloadResolutionPriority(1)]
    public void LogInformation(string message, object?[]? args = null, string? logKey = null, Exception? ex = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Log(KRLogLevel.Information, message, args!, logKey, ex, memberName, filePath, lineNumber);
    public void LogInformation(string message, object? arg0, Exception? exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Log(KRLogLevel.Information, message, [arg0], null, exception, memberName, filePath, lineNumber);
    public void LogInformation(string message, object? arg0, object? arg1, Exception? exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Log(KRLogLevel.Information, message, [arg0, arg1], null, exception, memberName, filePath, lineNumber);
    public void LogInformation(string message, params object?[] args)
        => Log(KRLogLevel.Information, message, args!);

    [OverloadResolutionPriority(1)]
    public void LogWarning(string message, object?[]? args = null, string? logKey = null, Exception? ex = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Log(KRLogLevel.Warning, message, args!, logKey, ex, memberName, filePath, lineNumber);
    /// <summary>
    /// LogWarning("failed", ex) with an Exception binds here rather than to the arg0 overload,
    /// because Exception to Exception beats Exception to object. Log then gets null args and the
    /// exception in ex.
    /// </summary>
    public void LogWarning(string message, Exception? exception, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Log(KRLogLevel.Warning, message, null, null, exception, memberName, filePath, lineNumber);
    public void LogWarning(string message, object? arg0, Exception? exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Log(KRLogLevel.Warning, message, [arg0], null, exception, memberName, filePath, lineNumber);
    public void LogWarning(string message, object? arg0, object? arg1, Exception? exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Log(KRLogLevel.Warning, message, [arg0, arg1], null, exception, memberName, filePath, lineNumber);
    public void LogWarning(string message, params object?[] args)
        => Log(KRLogLevel.Warning, message, args!);
    /// <summary>
    /// An exception-first form that, like the other params forms, passes no key or caller info.
    /// </summary>
    public void LogWarning(Exception? exception, string message, params object?[] args)
        => Log(KRLogLevel.Warning, message, args!, null, exception);

    [OverloadResolutionPriority(1)]
    public void LogError(string message, object?[]? args = null, string? logKey = null, Exception? ex = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Log(KRLogLevel.Error, message, args!, logKey, ex, memberName, filePath, lineNumber);
    public void LogError(string message, Exception? exception, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Log(KRLogLevel.Error, message, null, null, exception, memberName, filePath, lineNumber);
    public void LogError(string message, object? arg0, Exception? exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Log(KRLogLevel.Error, message, [arg0], null, exception, memberName, filePath, lineNumber);
    public void LogError(string message, object? arg0, object? arg1, Exception? exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Log(KRLogLevel.Error, message, [arg0, arg1], null, exception, memberName, filePath, lineNumber);

    public void LogCritical(string message, object?[]? args = null, string? logKey = null, Exception? ex = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Log(KRLogLevel.Critical, message, args!, logKey, ex, memberName, filePath, lineNumber);
}

/// <summary>
/// 空日志对象: writes nothing
/// </summary>
public sealed class KRNullLogger : KRLogger
{
    /// <summary>
    /// One shared instance serves every caller, since the logger keeps no state.
    /// </summary>
    public static readonly KRNullLogger Instance = new();

    public override bool IsEnabled(KRLogLevel logLevel) => false;

    /// <summary>
    /// Discards every call. Any argument array a helper built has already been allocated before it
    /// reaches here.
    /// </summary>
    public override void Log(KRLogLevel logLevel, string message, object[]? args = null, string? tag = null, Exception? ex = null,
        [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
    {
    }
}
