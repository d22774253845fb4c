/*
 * Log severities in ascending order, with None last.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using Serilog.Events;
using Serilog.Parsing;

namespace KRLogModule;

public enum KRLogLevel { Trace, Debug, Information, Warning, Error, Critical, None }
