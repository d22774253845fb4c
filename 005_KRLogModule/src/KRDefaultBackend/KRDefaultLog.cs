/*
 * Keeps the config given to Init, which UseConsole reads, and one shared logger factory; Close
 * does nothing and both log file paths stay empty.
 */
using System.Security.Cryptography;

namespace KRLogModule.KRDefaultBackend;

internal static class KRDefaultLog
{
    public static bool UseConsole => s_logConfig.UseConsole;

    private static KRLogConfig s_logConfig;

    public static bool Init(KRLogConfig logConfig)
    {
        s_logConfig = logConfig;
        return true;
    }

    public static void Close()
    {
    }

    public static KRLoggerFactory Factory { get; } = new KRLoggerFactoryDefaultImpl();
    public static string FirstLogFilePath { get; } = "";
    public static string CurrentLogFilePath { get; } = "";
}
