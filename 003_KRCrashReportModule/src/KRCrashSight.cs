/*
 * Declares the P/Invoke entry points of the native library named by LibName, which the runtime
 * loads on the first call to any of them. String parameters are marshalled as UTF-8, except
 * workspace, errorAttachPath and the path lists, which are passed as UTF-16 wide strings.
 * KRCrashReport wraps these calls.
 */
using System.Runtime.InteropServices;

namespace KRCrashReportModule;

internal class KRCrashSight
{
    const string LibName = "CrashSight64";

    /// <summary>
    /// Marked obsolete with error set to true, so any call to it fails to compile.
    /// </summary>
    [DllImport(LibName)]
    [Obsolete("This method is obsolete. Call instead: CS_InitWithAppId", true)]
    public static extern void CS_InitContext([MarshalAs(UnmanagedType.LPUTF8Str)] string userId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string version,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key);

    [DllImport(LibName)]
    public static extern void CS_ConfigCrashServerUrl([MarshalAs(UnmanagedType.LPUTF8Str)] string crashServerUrl);

    [DllImport(LibName)]
    public static extern void CS_InitWithAppId([MarshalAs(UnmanagedType.LPUTF8Str)] string appId);

    [DllImport(LibName)]
    public static extern void CS_SetUserId([MarshalAs(UnmanagedType.LPUTF8Str)] string userId);

    [DllImport(LibName)]
    public static extern void CS_SetAppVersion([MarshalAs(UnmanagedType.LPUTF8Str)] string appVersion);

    [DllImport(LibName)]
    public static extern void CS_SetWorkSpaceW([MarshalAs(UnmanagedType.LPWStr)] string workspace);

    [DllImport(LibName)]
    public static extern void CS_ConfigDebugMode(bool enable);

    /// <summary>
    /// type is a raw integer and extras a preformatted string; errorAttachPath is marshalled as a
    /// wide string, unlike the UTF-8 text fields.
    /// </summary>
    [DllImport(LibName)]
    public static extern void CS_ReportExceptionW(int type,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string message,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string stackTrace,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string extras,
        bool isAsync,
        [MarshalAs(UnmanagedType.LPWStr)] string errorAttachPath);

    [DllImport(LibName)]
    public static extern void CS_SetCustomLogDirW([MarshalAs(UnmanagedType.LPWStr)] string logPaths);

    [DllImport(LibName)]
    public static extern void CS_SetCustomAttachDirW([MarshalAs(UnmanagedType.LPWStr)] string attachPaths);

    [DllImport(LibName)]
    public static extern void CS_PrintLog(int level,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string tag,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string format, [MarshalAs(UnmanagedType.LPUTF8Str)] string arg);

    /// <summary>
    /// log_level receives the integer value of a LogSeverity member from
    /// KRCrashReport.ConfigLogSeverity.
    /// </summary>
    [DllImport(LibName)]
    public static extern void CS_ConfigCrashReporter(int log_level);
}
