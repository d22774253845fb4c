using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

// The downloader is a process-wide singleton (speed limit, dispatcher): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KRDownloader.Tests;

/// <summary>
/// Kestrel on 127.0.0.1 (port 0) serving the files of a temp folder, with Range support. It logs
/// each request's path and Range header; requests under /slow/ wait 300 ms and are counted while
/// they run; requests under /stall/ get part of a body, then the connection drops.
/// </summary>
public sealed class KRTestServer : IDisposable
{
    private readonly WebApplication _app;
    private int _running;

    public string Root { get; } = Directory.CreateTempSubdirectory("krdl_srv_").FullName;
    public string BaseUrl { get; }
    public ConcurrentQueue<(string Path, string Range)> Requests { get; } = new();
    public int MaxRunning;
    public const int StallSize = 1024 * 1024;

    public KRTestServer()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.Use(async (context, next) =>
        {
            Requests.Enqueue((context.Request.Path.Value ?? "", context.Request.Headers.Range.ToString()));
            if (context.Request.Path.StartsWithSegments("/stall"))
            {
                // Sends the first 64 KiB of a ranged reply, stalls for two seconds, then drops the
                // connection.
                context.Response.StatusCode = StatusCodes.Status206PartialContent;
                context.Response.ContentLength = StallSize;
                context.Response.Headers.ContentRange = $"bytes 0-{StallSize - 1}/{StallSize}";
                await context.Response.Body.WriteAsync(new byte[64 * 1024]);
                await context.Response.Body.FlushAsync();
                await Task.Delay(TimeSpan.FromSeconds(2), context.RequestAborted).ContinueWith(_ => { });
                context.Abort();
                return;
            }

            if (!context.Request.Path.StartsWithSegments("/slow"))
            {
                await next();
                return;
            }

            var running = Interlocked.Increment(ref _running);
            InterlockedMax(ref MaxRunning, running);
            try
            {
                await Task.Delay(300);
                await next();
            }
            finally
            {
                Interlocked.Decrement(ref _running);
            }
        });
        _app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Root),
            ServeUnknownFileTypes = true
        });
        _app.StartAsync().GetAwaiter().GetResult();
        BaseUrl = _app.Urls.First();
    }

    /// <summary>
    /// Writes seeded random bytes to the served file and returns them.
    /// </summary>
    public byte[] AddFile(string relativePath, int size)
    {
        var data = new byte[size];
        new Random(size).NextBytes(data);
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return data;
    }

    private static void InterlockedMax(ref int target, int value)
    {
        int current;
        while (value > (current = Volatile.Read(ref target)) &&
               Interlocked.CompareExchange(ref target, value, current) != current)
        {
        }
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// Records the state and progress events a caller of a download task receives.
/// </summary>
public sealed class KREventRecorder
{
    private readonly TaskCompletionSource<KRDownloadStateChangedEventArgs> _done =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public List<KRDownloadState> States { get; } = new();
    public List<KRDownloadProgressChangedEventArgs> Progress { get; } = new();
    public Action<KRDownloadProgressChangedEventArgs>? OnProgress;
    public int FinalStateThreadId;

    public void OnState(object? sender, KRDownloadStateChangedEventArgs e)
    {
        lock (States)
        {
            States.Add(e.State);
        }

        if (e.State is KRDownloadState.COMPLETE or KRDownloadState.FAILED or KRDownloadState.CANCELED)
        {
            FinalStateThreadId = Environment.CurrentManagedThreadId;
            _done.TrySetResult(e);
        }
    }

    public void OnProgressChanged(object? sender, KRDownloadProgressChangedEventArgs e)
    {
        lock (Progress)
        {
            Progress.Add(e);
        }

        OnProgress?.Invoke(e);
    }

    public KRDownloadStateChangedEventArgs WaitFinal()
    {
        Assert.True(_done.Task.Wait(TimeSpan.FromSeconds(30)), "no final state");
        return _done.Task.Result;
    }
}
