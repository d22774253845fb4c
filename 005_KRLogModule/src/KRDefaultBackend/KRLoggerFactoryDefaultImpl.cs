/*
 * Default-backend factory: a type's logger is tagged with its full name, or with its short name
 * when FullName is null.
 */
using System.Runtime.CompilerServices;

namespace KRLogModule.KRDefaultBackend;

internal class KRLoggerFactoryDefaultImpl : KRLoggerFactory
{
    public override KRLogger CreateLogger<T>() => new KRLoggerDefaultImpl(typeof(T).FullName ?? typeof(T).Name);
    public override KRLogger CreateLogger(string tag) => new KRLoggerDefaultImpl(tag);
}
