/*
 * Writes each entry as one line prefixed with local timestamp, managed thread id, tag, calling
 * member and source file:line, adding the exception's HResult and text when one is given. Messages
 * with arguments first pass through Format, which renumbers placeholders to 0, 1, 2… in order of
 * appearance so string.Format can fill them. FindBraceIndex finds those placeholders and skips
 * doubled braces. The entry goes to System.Diagnostics.Trace by level and, when
 * KRDefaultLog.UseConsole is set, also to the console, with Error and Critical shown in red on
 * stderr.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using KRLogModule;

namespace KRLogModule.KRDefaultBackend;

internal class KRLoggerDefaultImpl : KRLogger
{
    private readonly string _tag;

    public KRLoggerDefaultImpl(string tag)
    {
        _tag = tag;
    }

    public override bool IsEnabled(KRLogLevel logLevel)
    {
        // Every level, None included, counts as enabled, so no filtering happens here.
        return true;
    }

    public override void Log(KRLogLevel logLevel, string message, object[] args = null, string tag = null,
        Exception ex = null, [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
    {
        // format message
        if (args is { Length: > 0 })
            message = Format(message, args);

        var fileName = Path.GetFileName(filePath);
        // A tag passed to the call takes precedence over the one given at construction.
        string logMessage =
            $"[{DateTime.Now:O}][{Environment.CurrentManagedThreadId}][{tag ?? _tag}]" +
            $"[{memberName}()][{fileName}:{lineNumber}] {message}";

        if (ex != null)
        {
            logMessage += $"\n[HResult: {ex.HResult}] {ex.ToString()}";
        }

        // None matches no case, so it reaches no Trace output, yet it still prints to the console
        // below.
        switch (logLevel)
        {
            case KRLogLevel.Trace:
            case KRLogLevel.Debug:
                Trace.WriteLine(logMessage);
                break;
            case KRLogLevel.Information:
                Trace.TraceInformation(logMessage);
                break;
            case KRLogLevel.Warning:
                Trace.TraceWarning(logMessage);
                break;
            case KRLogLevel.Error:
            case KRLogLevel.Critical:
                Trace.TraceError(logMessage);
                break;
        }

        if (KRDefaultLog.UseConsole)
        {
            switch (logLevel)
            {
                case KRLogLevel.Error:
                case KRLogLevel.Critical:
                    // The console color applies to the whole process, so it is reset right after
                    // the write.
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.Error.WriteLine($"[{logLevel}]{logMessage}");
                    Console.ResetColor();
                    break;
                default:
                    Console.WriteLine($"[{logLevel}]{logMessage}");
                    break;
            }
        }
    }

    /// <summary>
    /// Example: "User {name} has {count:D3}" becomes "User {0} has {1:D3}". Each placeholder takes
    /// the next index, so a name used twice needs two arguments.
    /// </summary>
    private static string Format(string format, object[] args)
    {
        if (string.IsNullOrEmpty(format))
            return format;

        var sb = new System.Text.StringBuilder(256); // Initial capacity
        int current = 0;
        int formatLen = format.Length;
        int argIndex = 0;

        while (current < formatLen)
        {
            int foundBraceIndex = FindBraceIndex(format, '{', current, formatLen);

            // With no placeholder at all, the text is returned as it is and string.Format is
            // skipped.
            if (current == 0 && foundBraceIndex == formatLen)
            {
                return format; // No format placeholders
            }

            int closingBraceIndex = FindBraceIndex(format, '}', foundBraceIndex, formatLen);

            // An unmatched opening brace makes the rest of the text be copied unchanged.
            if (closingBraceIndex == formatLen)
            {
                sb.Append(format.AsSpan(current, formatLen - current));
                current = formatLen;
            }
            else
            {
                int formatIndex = format.AsSpan(foundBraceIndex, closingBraceIndex - foundBraceIndex).IndexOfAny([',', ':']);
                formatIndex = formatIndex < 0 ? closingBraceIndex : formatIndex + foundBraceIndex;

                sb.Append(format.AsSpan(current, foundBraceIndex - current + 1));
                sb.Append(argIndex);
                argIndex++;
                // This keeps any ",alignment" or ":format" part along with the closing brace.
                sb.Append(format.AsSpan(formatIndex, closingBraceIndex - formatIndex + 1));
                current = closingBraceIndex + 1;
            }
        }

        return string.Format(sb.ToString(), args);
    }

    /// <summary>
    /// Returns the index of the next unescaped brace, or endIndex if none is found. A run with an
    /// even count is an escape and is skipped. For a run with an odd count, '{' gives the last
    /// brace and '}' gives the first, so "{{{a}" yields 2.
    /// </summary>
    private static int FindBraceIndex(string format, char brace, int startIndex, int endIndex)
    {
        int braceIndex = endIndex;
        int i = startIndex;
        int braceCount = 0;

        while (i < endIndex)
        {
            if (braceCount > 0 && format[i] != brace)
            {
                if (braceCount % 2 != 0)
                    break;

                braceCount = 0;
                braceIndex = endIndex;
                continue;
            }

            if (format[i] == brace)
            {
                if (brace == '}')
                {
                    if (braceCount == 0)
                        braceIndex = i;
                }
                else
                {
                    braceIndex = i;
                }

                braceCount++;
            }

            i++;
        }

        return braceIndex;
    }
}
