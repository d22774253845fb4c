/*
 * Runs the downloader end to end against the shared KRTestServer fixture. Each test builds a task
 * with one of the builders, sets UseSyncContext to false, enqueues it with a KREventRecorder's
 * handlers and blocks on WaitFinal for the closing state. It then checks the bytes on disk, the
 * paths and Range headers the server logged, and the recorded progress and states. Each test gets
 * its own temp destination, while the server and its request log are shared by the whole class, so
 * requests are picked out by path.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using KRSharedUtils;

namespace KRDownloader.Tests;

public sealed class KRDownloaderTests : IClassFixture<KRTestServer>, IDisposable
{
    private readonly KRTestServer _server;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh temp folder, and
    /// Dispose deletes it with all its contents.
    /// </summary>
    private readonly string _dest = Directory.CreateTempSubdirectory("krdl_dst_").FullName;

    public KRDownloaderTests(KRTestServer server)
    {
        _server = server;
    }

    public void Dispose()
    {
        Directory.Delete(_dest, true);
    }

    /// <summary>
    /// Gives the MD5 as uppercase hex, the form these tests pass to WithMd5 and to KRChunkInfo.
    /// </summary>
    private static string Md5Of(byte[] data)
    {
        return Convert.ToHexString(MD5.HashData(data));
    }

    private string Url(string path)
    {
        return UrlUtils.AppendPath(_server.BaseUrl, path);
    }

    [Fact]
    public void SingleFile_ResumesPartialFileFromBackupUrl_WhenMainUrlFails()
    {
        var data = _server.AddFile("files/single.bin", 1024 * 1024);
        var filePath = Path.Combine(_dest, "single.bin");
        // The first 300,000 of the 1,048,576 bytes are already on disk, so a resumed download
        // needs only bytes 300,000 to 1,048,575.
        File.WriteAllBytes(filePath, data[..300_000]);
        var task = new KRDownloadTaskBuilder(Url("missing/single.bin"), filePath)
            .WithBackUpUrl(Url("files/single.bin"))
            .WithFileSize(data.Length)
            .WithMd5(Md5Of(data))
            .WithMaxRetryCount(3)
            .Build();
        task.UseSyncContext = false;
        var recorder = new KREventRecorder();

        task.Enqueue(recorder.OnProgressChanged, recorder.OnState);

        Assert.Equal(KRDownloadState.COMPLETE, recorder.WaitFinal().State);
        Assert.Equal(data, File.ReadAllBytes(filePath));
        var requests = _server.Requests.Where(r => r.Path.EndsWith("/single.bin")).ToList();
        // The main URL, which the server can't serve, must be the first one tried; the file name
        // is unique to this test, so no other test's requests are caught.
        Assert.Equal("/missing/single.bin", requests[0].Path);
        // Only the missing bytes are asked for, up to the last byte of the file.
        Assert.Contains(("/files/single.bin", $"bytes=300000-{data.Length - 1}"), requests);
        // The last progress event counts the whole file, including the 300,000 bytes that were on
        // disk before the download began.
        Assert.Equal(data.Length, recorder.Progress.Last().ReceivedBytesSize);
    }

    [Fact]
    public void RangeTask_WithTheWholeRangeAlreadyOnDisk_Completes()
    {
        var data = _server.AddFile("files/range.bin", 300);
        var filePath = Path.Combine(_dest, "range.bin");
        // The slice 100..200 is 100 bytes, exactly the inclusive range 100 to 199, so the whole
        // range is already on disk.
        File.WriteAllBytes(filePath, data[100..200]);
        var task = new KRDownloadTaskBuilder(Url("files/range.bin"), filePath)
            .WithRangeBegin(100)
            .WithRangeEnd(199)
            .WithMaxRetryCount(0)
            .Build();
        task.UseSyncContext = false;
        var recorder = new KREventRecorder();

        task.Enqueue(recorder.OnProgressChanged, recorder.OnState);

        Assert.Equal(KRDownloadState.COMPLETE, recorder.WaitFinal().State);
        Assert.Equal(data[100..200], File.ReadAllBytes(filePath));
    }

    [Fact]
    public void SingleFile_WrongMd5_FailsAndDeletesFile()
    {
        var data = _server.AddFile("files/md5.bin", 100_000);
        var filePath = Path.Combine(_dest, "md5.bin");
        var task = new KRDownloadTaskBuilder(Url("files/md5.bin"), filePath)
            .WithFileSize(data.Length)
            .WithMd5(Md5Of(new byte[] { 1 }))
            .WithMaxRetryCount(0)
            .Build();
        task.UseSyncContext = false;
        var recorder = new KREventRecorder();

        task.Enqueue(recorder.OnProgressChanged, recorder.OnState);

        var final = recorder.WaitFinal();
        Assert.Equal(KRDownloadState.FAILED, final.State);
        Assert.Equal(KRDownloadError.CHECK_MD5_FAILED, final.ErrorCode);
        Assert.False(File.Exists(filePath));
    }

    [Fact]
    public void ChunkFile_MergesChunks_AndDownloadsAgainTheChunkThatFailsItsMd5()
    {
        var data = _server.AddFile("files/chunked.bin", 300_000);
        var chunks = new List<KRChunkInfo>();
        // Splits 300,000 bytes into three chunks with inclusive ends: 0-99,999, 100,000-199,999
        // and 200,000-299,999. Each chunk's MD5 comes from the exclusive slice
        // start..start+100,000.
        for (var start = 0; start < data.Length; start += 100_000)
        {
            chunks.Add(new KRChunkInfo(start, start + 99_999, Md5Of(data[start..(start + 100_000)])));
        }

        var filePath = Path.Combine(_dest, "chunked.bin");
        var chunkDir = KRDownloader.GetChunkDownloadDirPath(filePath);
        // A chunk of the right size but wrong content passes the size shortcut; the merged file's
        // MD5 then fails and only that chunk is fetched again.
        Directory.CreateDirectory(chunkDir);
        File.WriteAllBytes(Path.Combine(chunkDir, "chunk_1"), new byte[100_000]);
        var task = new KRChunkDownloadTaskBuilder(Url("files/chunked.bin"), filePath, chunks)
            .WithFileSize(data.Length)
            .WithMd5(Md5Of(data))
            .WithMaxRetryCount(1)
            .Build();
        task.UseSyncContext = false;
        var recorder = new KREventRecorder();

        task.Enqueue(recorder.OnProgressChanged, recorder.OnState);

        Assert.Equal(KRDownloadState.COMPLETE, recorder.WaitFinal().State);
        Assert.Equal(data, File.ReadAllBytes(filePath));
        // After the merge, the test expects the chunk folder to be gone.
        Assert.False(Directory.Exists(chunkDir));
        Assert.Contains(("/files/chunked.bin", "bytes=100000-199999"), _server.Requests);
    }

    [Fact]
    public void Batch_DownloadsFromBackupBaseUrl_WhenBaseUrlFails_AndStaysCompleteWhenStoppedAfter()
    {
        var a = _server.AddFile("batch/pack/a.bin", 50_000);
        var b = _server.AddFile("batch/pack/sub/b.bin", 70_000);
        var infos = new List<KRDownloadInfo>
        {
            new("a.bin", "a.bin", a.Length, Md5Of(a)),
            new("sub/b.bin", "sub/b.bin", b.Length, Md5Of(b)),
        };
        var task = new KRMultiDownloadTaskBuilder(infos)
            .WithId("batch")
            .WithBaseUrl(Url("gone"))
            .WithBackUpBaseUrls(new List<string> { Url("batch") })
            .WithBasePath("pack")
            .WithBaseDestPath(_dest)
            .WithMaxRetryCount(2)
            .Build();
        task.UseSyncContext = false;
        var recorder = new KREventRecorder();

        task.Enqueue(recorder.OnProgressChanged, recorder.OnState);

        Assert.Equal(KRDownloadState.COMPLETE, recorder.WaitFinal().State);
        Assert.Equal(a, File.ReadAllBytes(Path.Combine(_dest, "a.bin")));
        Assert.Equal(b, File.ReadAllBytes(Path.Combine(_dest, "sub", "b.bin")));
        // Shows that the failing base URL was tried, with the same base path and relative path,
        // before the backup.
        Assert.Contains(_server.Requests, r => r.Path == "/gone/pack/sub/b.bin");
        // The batch's progress totals both files: 50,000 + 70,000 = 120,000 bytes.
        Assert.Equal(a.Length + b.Length, recorder.Progress.Last().ReceivedBytesSize);

        // a stop after the end calls back and leaves the batch COMPLETE
        var stopped = new ManualResetEventSlim();
        task.Stop(() => stopped.Set());
        Assert.True(stopped.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(KRDownloadState.COMPLETE, recorder.States.Last());
    }

    [Fact]
    public void PauseResume_ResumesOffTheCallerThread_AndStopAfterCompleteCallsBack()
    {
        var data = _server.AddFile("files/pause.bin", 4 * 1024 * 1024);
        var filePath = Path.Combine(_dest, "pause.bin");
        var task = new KRDownloadTaskBuilder(Url("files/pause.bin"), filePath)
            .WithFileSize(data.Length)
            .Build();
        task.UseSyncContext = false;
        var recorder = new KREventRecorder();
        var paused = new ManualResetEventSlim();
        // Pauses from inside the first progress callback, on the download's own thread, and only
        // once; paused lets the test thread wait for it.
        recorder.OnProgress = _ =>
        {
            if (!paused.IsSet)
            {
                task.Pause();
                paused.Set();
            }
        };

        task.Enqueue(recorder.OnProgressChanged, recorder.OnState);
        Assert.True(paused.Wait(TimeSpan.FromSeconds(10)));
        var progressCount = recorder.Progress.Count;
        // For 300 ms after the pause, no new progress events may arrive, and the file must still
        // be short of its full size.
        Thread.Sleep(300);
        Assert.Equal(progressCount, recorder.Progress.Count);
        Assert.True(new FileInfo(filePath).Length < data.Length);

        // A caller thread with no UI context: Resume only wakes the download, which goes on
        // elsewhere.
        var resumeThread = new Thread(task.Resume);
        resumeThread.Start();
        resumeThread.Join();

        Assert.Equal(KRDownloadState.COMPLETE, recorder.WaitFinal().State);
        // The final state must be raised on a thread other than the one that called Resume.
        Assert.NotEqual(resumeThread.ManagedThreadId, recorder.FinalStateThreadId);
        Assert.Equal(new[] { KRDownloadState.DOWNLOADING, KRDownloadState.PAUSED, KRDownloadState.DOWNLOADING, KRDownloadState.COMPLETE },
            recorder.States);
        Assert.Equal(data.Length, recorder.Progress.Last().ReceivedBytesSize);
        Assert.Equal(data, File.ReadAllBytes(filePath));
        // The flag is read right after Stop returns, without waiting, so once the task is COMPLETE
        // its callback has to run inside Stop.
        var stopped = false;
        task.Stop(() => stopped = true);
        Assert.True(stopped);
    }

    [Fact]
    public void Batch_StoppedDuringARead_WithNoRetriesLeft_ReportsCanceledOnly()
    {
        // The server sends 64 KiB of a 1 MiB ranged reply, then stalls; no MD5 is given.
        var task = new KRMultiDownloadTaskBuilder(new List<KRDownloadInfo> { new("stall.bin", "stall.bin", KRTestServer.StallSize, "") })
            .WithId("stop")
            .WithBaseUrl(Url("stall"))
            .WithBaseDestPath(_dest)
            .WithMaxRetryCount(0)
            .Build();
        task.UseSyncContext = false;
        var recorder = new KREventRecorder();
        var reading = new ManualResetEventSlim();
        recorder.OnProgress = _ => reading.Set();
        task.Enqueue(recorder.OnProgressChanged, recorder.OnState);
        Assert.True(reading.Wait(TimeSpan.FromSeconds(10)));
        // The server sends no more bytes: the download waits inside its next read, which fails
        // when the server drops the connection after the stop.
        Thread.Sleep(200);
        var stopped = new ManualResetEventSlim();

        task.Stop(() => stopped.Set());

        Assert.True(stopped.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(KRDownloadState.CANCELED, recorder.WaitFinal().State);
        // Waits out the server's two-second stall and dropped connection. Even after that, the
        // states must stay DOWNLOADING then CANCELED, with no FAILED state and no retry added.
        Thread.Sleep(2000);
        Assert.Equal(new[] { KRDownloadState.DOWNLOADING, KRDownloadState.CANCELED }, recorder.States);
    }

    [Fact]
    public void SpeedLimit_BelowTenKBPerSecond_SlowsTheDownloadButGetsTheWholeFile()
    {
        var data = _server.AddFile("files/limit.bin", 2048);
        var filePath = Path.Combine(_dest, "limit.bin");
        var task = new KRDownloadTaskBuilder(Url("files/limit.bin"), filePath)
            .WithFileSize(data.Length)
            .WithMaxRetryCount(0)
            .Build();
        task.UseSyncContext = false;
        var recorder = new KREventRecorder();
        // 0.005 MiB/s is about 5 KB/s: 524 bytes a 100 ms window.
        KRDownloader.GetInstance().SetLimitSpeed(0.005);
        try
        {
            var watch = Stopwatch.StartNew();
            task.Enqueue(recorder.OnProgressChanged, recorder.OnState);

            Assert.Equal(KRDownloadState.COMPLETE, recorder.WaitFinal().State);
            // At about 5,243 bytes a second, 2048 bytes would take about 390 ms; the 280 ms bound
            // leaves room for timing slack.
            Assert.True(watch.ElapsedMilliseconds >= 280, $"took {watch.ElapsedMilliseconds} ms");
        }
        finally
        {
            // Reset even when an assertion fails, so later tests don't run with this limit.
            KRDownloader.GetInstance().SetLimitSpeed(0);
        }

        Assert.Equal(data, File.ReadAllBytes(filePath));
    }

    [Fact]
    public void Dispatcher_RunsAtMostFourDownloadsAtOnce()
    {
        var dispatcher = new KRDownloadDispatcher();
        var recorders = new List<KREventRecorder>();
        // The server is shared by the class, so the peak count is cleared before these six
        // downloads start.
        _server.MaxRunning = 0;
        for (var i = 0; i < 6; i++)
        {
            // Sizes 10,000 to 10,005 differ, and AddFile seeds its random bytes with the size, so
            // each file has its own content.
            var data = _server.AddFile($"slow/{i}.bin", 10_000 + i);
            var task = new KRDownloadTaskBuilder(Url($"slow/{i}.bin"), Path.Combine(_dest, $"{i}.bin"))
                .WithFileSize(data.Length)
                .WithMaxRetryCount(0)
                .Build();
            task.UseSyncContext = false;
            task.SetDownloadDispatcher(dispatcher);
            var recorder = new KREventRecorder();
            recorders.Add(recorder);
            task.Enqueue(recorder.OnProgressChanged, recorder.OnState);
        }

        Assert.All(recorders, r => Assert.Equal(KRDownloadState.COMPLETE, r.WaitFinal().State));
        // Each /slow/ request holds for 300 ms, so six queued downloads overlap; a peak of exactly
        // 4 shows the dispatcher both reaches and keeps to its limit of four.
        Assert.Equal(4, _server.MaxRunning);
    }
}
