/*
 * Builds a fresh launcher update package per instance and serves it from a loopback Kestrel server
 * whose responses a test can delay or hang. The constructor makes the files, their check list and
 * the zip, records the zip's MD5 and size, then starts the server. LauncherArgs turns those values
 * into the updater's argument set. DisposeAsync stops the server and removes the temp root, with
 * the unpacked launcher, and the updater's cache file for this package.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MineVanUpdater.Tests;

/// <summary>
/// A launcher package (version dir with jumper, uninstaller, a nested file and filechecklist.json,
/// zipped without directory entries) served with range support by Kestrel on 127.0.0.1.
/// </summary>
internal sealed class KRPackageServer : IAsyncDisposable
{
    public const string Version = "1.2.0";
    public const string PackagePath = "res/launcher_1.2.0.zip";

    private readonly WebApplication _app;

    public string Root { get; } = Directory.CreateTempSubdirectory("minevan-updater-").FullName;
    /// <summary>
    /// UnzipPath lies under Root, so disposing removes the updater's install as well.
    /// </summary>
    public string UnzipPath => Path.Combine(Root, "launcher");
    public string BaseUrl { get; }
    public Dictionary<string, byte[]> Files { get; } = new();
    public string Md5 { get; }
    public long Size { get; }
    public string FileCheckListMd5 { get; }

    /// <summary>Milliseconds each response waits before it starts; Timeout.Infinite hangs it.</summary>
    public int ResponseDelay { get; set; }
    /// <summary>
    /// Released once per request before its delay, so a test can wait until a request has reached
    /// the server even when ResponseDelay hangs it.
    /// </summary>
    public SemaphoreSlim RequestSeen { get; } = new(0);

    public KRPackageServer()
    {
        foreach (var name in new[] { "MineVanJumper.exe", "MineVanUninstall.exe", "data/config.txt" })
        {
            // Random content makes each instance's zip, and so its Md5 and the cache file named by
            // it, differ from any other run's.
            Files[name] = RandomNumberGenerator.GetBytes(200_000);
        }
        var checkList = new JsonObject();
        foreach (var (name, bytes) in Files)
        {
            checkList[name] = new JsonObject { ["size"] = bytes.Length, ["md5"] = Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant() };
        }
        var checkListBytes = Encoding.UTF8.GetBytes(checkList.ToJsonString());
        // Hashes the exact bytes zipped as filechecklist.json; this and Md5 are uppercase hex, the
        // check list entries lowercase.
        FileCheckListMd5 = Convert.ToHexString(MD5.HashData(checkListBytes));

        var wwwroot = Path.Combine(Root, "wwwroot");
        var package = Path.Combine(wwwroot, PackagePath);
        Directory.CreateDirectory(Path.GetDirectoryName(package)!);
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            // Each entry sits under a 1.2.0/ folder in the zip, which AssertInstalled expects
            // under UnzipPath; filechecklist.json is appended here only and is not in Files.
            foreach (var (name, bytes) in Files.Append(new("filechecklist.json", checkListBytes)))
            {
                using var entry = zip.CreateEntry($"{Version}/{name}").Open();
                entry.Write(bytes);
            }
        }
        Md5 = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(package)));
        Size = new FileInfo(package).Length;

        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free port, read back into BaseUrl once the server has
        // started.
        builder.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, 0));
        _app = builder.Build();
        _app.Use(async (context, next) =>
        {
            RequestSeen.Release();
            // Read per request, so a delay set after construction applies; with Timeout.Infinite
            // the wait only ends when the request is aborted.
            await Task.Delay(ResponseDelay, context.RequestAborted);
            await next(context);
        });
        _app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(wwwroot), ServeUnknownFileTypes = true });
        _app.StartAsync().GetAwaiter().GetResult();
        BaseUrl = _app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
    }

    /// <summary>A base URL on 127.0.0.1 that refuses connections.</summary>
    public static string DeadUrl()
    {
        // Binds a free port and closes it again, leaving a port that nothing listens on.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    /// <summary>
    /// The updater's arguments in the form the launcher's KRUpdaterProcessBuilder builds them.
    /// </summary>
    public Dictionary<string, string> LauncherArgs(IEnumerable<(string Url, int P)> cdnList, bool enableCdnSelect, long cdnTestDuration = 3000, string? md5 = null)
    {
        // md5 overrides the package checksum so a test can hand the updater one that will not
        // match.
        var data = new JsonObject
        {
            { "cdnList", new JsonArray(cdnList.Select(c => (JsonNode)new JsonObject { ["url"] = c.Url, ["K1"] = 1, ["K2"] = 1, ["P"] = c.P }).ToArray()) },
            { "resource", new JsonObject
                {
                    { "path", PackagePath },
                    { "md5", md5 ?? Md5 },
                    { "size", Size },
                    { "version", Version },
                    { "fileCheckListMd5", FileCheckListMd5 }
                }
            },
            { "unzipPath", UnzipPath }
        };
        var experiment = new JsonObject
        {
            ["enableForceRemoveOldVersionDirectory"] = false,
            ["enableCDNSelect"] = enableCdnSelect,
            ["CDNTestDuration"] = cdnTestDuration
        };
        return new Dictionary<string, string>
        {
            ["--lang"] = "en-US",
            ["--data"] = Base64(data),
            ["--updateFrom"] = "1.1.0",
            ["--skin"] = "Aki",
            ["--experiment"] = Base64(experiment)
        };
    }

    public static string Base64(JsonNode node) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(node)));

    public async ValueTask DisposeAsync()
    {
        // Zeroed before shutdown so requests arriving during it are not held.
        ResponseDelay = 0;
        await _app.DisposeAsync();
        // The updater's download cache beside its assembly, with the file named by the package
        // Md5.
        var cache = Path.Combine(Path.GetDirectoryName(typeof(KRUpdateWorker).Assembly.Location)!, "UpdaterCache", Md5);
        if (File.Exists(cache))
        {
            File.Delete(cache);
        }
        Directory.Delete(Root, true);
    }
}
