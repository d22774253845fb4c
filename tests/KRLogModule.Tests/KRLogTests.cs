/*
 * Checks three things about KRLog. First, an Init with blank names leaves the default backend in
 * place, and that backend writes through System.Diagnostics.Trace. Second, a real Init writes a
 * .log file in a fixed bracketed layout. Third, LogEncryption is its own inverse and keeps
 * newlines. Finally, ClearOutdatedLog prunes .log files by age and then by total size. Because
 * KRLog state is process-wide, the first test does its invalid Init before its real one, and the
 * pruning test calls Reset to get the default backend back.
 */
using System.Diagnostics;
using System.Text;
using KRLogModule;

namespace KRLogModule.Tests;

/// <summary>
/// KRLog is process-wide: the invalid config runs first, then one real Init.
/// </summary>
public class KRLogTests
{
    /// <summary>
    /// Gathers everything written to Trace. Both overrides lock the builder because trace output
    /// can arrive from more than one thread.
    /// </summary>
    private sealed class CollectingListener : TraceListener
    {
        public readonly StringBuilder Text = new();
        public override void Write(string? message) { lock (Text) Text.Append(message); }
        public override void WriteLine(string? message) { lock (Text) Text.AppendLine(message); }
    }

    [Fact]
    public void InvalidConfigKeepsDefaultBackendThenInitWritesFile()
    {
        var listener = new CollectingListener();
        Trace.Listeners.Add(listener);
        try
        {
            // Both names are whitespace only. The test expects Init to reject this config and keep
            // the default backend, whose output reaches the listener added above.
            KRLog.Init(new KRLogConfig { LogFileBaseName = " ", LogDir = "   " });
            var fallback = KRLog.Factory.CreateLogger("fallback");
            Assert.True(fallback.IsEnabled(KRLogLevel.Debug));
            // The argument array fills the {value} placeholder, so the text the listener collects
            // reads "still logging 42".
            fallback.LogWarning("still logging {value}", [42]);
            Assert.Contains("still logging 42", listener.Text.ToString());
        }
        finally
        {
            // Trace.Listeners is global, so the listener is removed even when an assertion fails.
            Trace.Listeners.Remove(listener);
        }

        // A fresh directory per run means the single *.log file found below can only be this run's
        // file.
        var dir = Path.Combine(Path.GetTempPath(), "krlog-" + Guid.NewGuid().ToString("N"));
        KRLog.Init(new KRLogConfig { LogFileBaseName = "app", LogDir = dir });
        var logger = KRLog.Factory.CreateLogger<KRLogTests>();
        logger.LogInformation("first line {number}", [1]);
        logger.LogError("second line", exception: new InvalidOperationException("boom"));
        // Close must come before the file is read, so that everything logged has been written.
        KRLog.Close();

        var text = File.ReadAllText(Directory.GetFiles(dir, "*.log").Single());
        Assert.Matches(@"\[INFO\]\[KRLogModule\.Tests\.KRLogTests\]\[InvalidConfigKeepsDefaultBackendThenInitWritesFile\(\)\]\[KRLogTests\.cs:\d+\] first line 1", text);
        // Error level is written with the four-letter tag EROR. The exception's message is
        // expected somewhere in the file too.
        Assert.Matches(@"\[EROR\].*\] second line", text);
        Assert.Contains("boom", text);
    }

    [Fact]
    public void LogEncryptionRoundTrips()
    {
        // In the plain text, "[INFO]" takes indices 0–5, " secret line" takes 6–17, and the
        // newline sits at index 18.
        var plain = Encoding.UTF8.GetBytes("[INFO] secret line\nnext line");
        var crypt = new KRLogUtility.LogEncryption();
        var encrypted = crypt.TransformFinalBlock(plain, 0, plain.Length);
        Assert.DoesNotContain("secret", Encoding.UTF8.GetString(encrypted));
        // The byte at index 18 is still a newline after encryption, so an encrypted log keeps its
        // line breaks.
        Assert.Equal((byte)'\n', encrypted[18]);
        // Running the same transform a second time restores the input exactly.
        Assert.Equal(plain, crypt.TransformFinalBlock(encrypted, 0, encrypted.Length));
    }

    [Fact]
    public void ClearOutdatedLogRemovesOldAndOversizedFiles()
    {
        // Five files are made, all 10 bytes, with last-write times pushed back by the given age.
        // Only four of them have the .log extension.
        var dir = Directory.CreateTempSubdirectory("krprune").FullName;
        string Make(string name, int size, TimeSpan age)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, new byte[size]);
            File.SetLastWriteTime(path, DateTime.Now - age);
            return path;
        }
        var expired = Make("expired.log", 10, TimeSpan.FromDays(8));
        var oldest = Make("oldest.log", 10, TimeSpan.FromHours(3));
        var middle = Make("middle.log", 10, TimeSpan.FromHours(2));
        var newest = Make("newest.log", 10, TimeSpan.FromHours(1));
        var other = Make("keep.txt", 10, TimeSpan.FromDays(30));

        // the default backend formats the message itself, so a bad template would throw here
        KRLog.Reset();
        KRLogUtility.Logger = KRLog.Factory.CreateLogger("prune");
        // With a 7-day limit, expired.log (8 days old) is removed by age. The three logs left
        // total 30 bytes, which is over the 25 limit, so the oldest goes and 20 bytes remain.
        // keep.txt survives at 30 days old because it is not a .log file.
        KRLogUtility.ClearOutdatedLog(dir, TimeSpan.FromDays(7), 25);

        Assert.False(File.Exists(expired));
        Assert.False(File.Exists(oldest));
        Assert.True(File.Exists(middle));
        Assert.True(File.Exists(newest));
        Assert.True(File.Exists(other));
    }
}
