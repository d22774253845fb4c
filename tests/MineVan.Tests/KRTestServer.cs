using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

// The launcher's config, preferences and downloader are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MineVan.Tests;

/// <summary>
/// One Kestrel server for the test process on 127.0.0.1 (port 0), serving the files under Root
/// with Range support. The launcher config's URLs point at it (KRTestLauncher). A test may answer
/// a path itself through Handlers (e.g. an error status), and Requests records each path asked for.
/// </summary>
internal static class KRTestServer
{
    private static readonly WebApplication s_app;

    public static string Root { get; } = Directory.CreateTempSubdirectory("minevan-www-").FullName;
    public static string BaseUrl { get; }
    public static ConcurrentDictionary<string, Func<HttpContext, Task>> Handlers { get; } = new();
    public static ConcurrentQueue<string> Requests { get; } = new();

    static KRTestServer()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        s_app = builder.Build();
        s_app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? "";
            Requests.Enqueue(path);
            if (Handlers.TryGetValue(path, out var handler))
            {
                await handler(context);
                return;
            }
            await next();
        });
        s_app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Root),
            ServeUnknownFileTypes = true
        });
        s_app.StartAsync().GetAwaiter().GetResult();
        BaseUrl = s_app.Urls.First().TrimEnd('/');
    }

    public static string Url(string path) => BaseUrl + "/" + path.TrimStart('/');

    /// <summary>
    /// Writes a file under Root and returns its full path.
    /// </summary>
    public static string Put(string path, byte[] content)
    {
        var fullPath = Path.Combine(Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllBytes(fullPath, content);
        return fullPath;
    }

    public static string Put(string path, string content) => Put(path, System.Text.Encoding.UTF8.GetBytes(content));
}
