/*
 * Hands out the shared KRNullLogger.Instance for every type and tag; KRSerilog uses it as its
 * factory until initialization succeeds.
 */
using System.Runtime.CompilerServices;

namespace KRLogModule;

/// <summary>
/// 空日志输出工厂
/// </summary>
public class KRNullLoggerFactory : KRLoggerFactory
{
    public static readonly KRNullLoggerFactory Instance = new();
    public override KRLogger CreateLogger<T>() => KRNullLogger.Instance;
    public override KRLogger CreateLogger(string tag) => KRNullLogger.Instance;
}
