/*
 * Tests how a repair download chooses among several CDNs. Mirror builds a request handler for the
 * local test server that acts as one CDN. It counts its own requests, and the supplied function
 * decides from that count whether a request fails with 503, is served in full, or trickles out and
 * is then cut off. The test registers three such handlers for the same file, with different
 * weights. It deletes the installed file, runs a repair, and checks the restored bytes and the
 * order in which the CDNs were asked.
 */
using System.Collections.Concurrent;
using System.Text;
using KRResources;
using Microsoft.AspNetCore.Http;

namespace MineVan.Tests;

public class KRCdnChoiceTests
{
    /// <summary>
    /// Answers a ranged GET of content: 503 while dead, else 206 with the range; while it stalls,
    /// it trickles the range out until the client hangs up (a CDN under speed test, which the test
    /// duration cuts short).
    /// </summary>
    internal static Func<HttpContext, Task> Mirror(string name, byte[] content, ConcurrentQueue<string> log, Func<int, (bool Dead, bool Stall)> nth)
    {
        // Captured by the returned lambda, so the count is shared by all requests to this one
        // mirror. Interlocked keeps it exact when requests overlap.
        int count = 0;
        return async context =>
        {
            log.Enqueue(name);
            var (dead, stall) = nth(Interlocked.Increment(ref count));
            if (dead)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                return;
            }
            // Parses a header such as "bytes=100-". An empty end means the last byte, so with 1000
            // bytes of content that gives 100–999 and a Content-Length of 900.
            var range = context.Request.Headers.Range.ToString()["bytes=".Length..].Split('-');
            int start = int.Parse(range[0]);
            int end = range[1] == "" ? content.Length - 1 : int.Parse(range[1]);
            context.Response.StatusCode = StatusCodes.Status206PartialContent;
            context.Response.Headers.ContentRange = $"bytes {start}-{end}/{content.Length}";
            context.Response.ContentLength = end - start + 1;
            if (!stall)
            {
                await context.Response.Body.WriteAsync(content.AsMemory(start, end - start + 1));
                return;
            }
            try
            {
                // Sends 256 bytes every 20 ms but stops while a full chunk still fits before end,
                // so a stalled response never finishes. For a range of 0–999, it writes 0–767 and
                // stops, because 768 + 256 = 1024 is not below 999.
                for (int at = start; at + 256 < end && !context.RequestAborted.IsCancellationRequested; at += 256)
                {
                    await context.Response.Body.WriteAsync(content.AsMemory(at, 256), context.RequestAborted);
                    await context.Response.Body.FlushAsync(context.RequestAborted);
                    await Task.Delay(20, context.RequestAborted);
                }
            }
            catch (Exception)
            {
            }
            // Resets the connection, so the client sees a failed transfer rather than a body that
            // simply ends early.
            context.Abort();
        };
    }

    [Fact]
    public void ThreeCdns_AreTriedInTheFormulasOrder_WithTheDeadOneLast()
    {
        var game = KRRepairGames.Cdn;
        // Mirror a comes from the game's configured CdnUrl. b and the dead one are local server
        // paths.
        string a = game.CdnUrl, b = KRTestServer.Url(game.ServerPath("cdn-b")), dead = KRTestServer.Url(game.ServerPath("cdn-dead"));
        // The dead CDN has the largest weight; a outweighs b.
        game.Serve((a, 30), (b, 20), (dead, 50));
        game.Install(game.DefaultInstallDir);
        // Removing the file forces the repair to download it again through the CDNs.
        File.Delete(Path.Combine(game.DefaultInstallDir, "big.pak"));
        var content = Encoding.UTF8.GetBytes(game.Bundles["default"].Files["big.pak"]);
        var log = new ConcurrentQueue<string>();
        // Each CDN's first request is its speed test. Afterwards a fails, b fails once then serves.
        KRTestServer.Handlers[game.ServerPath("cdn/main/1.0.0/files/big.pak").Insert(0, "/")] = Mirror("a", content, log, n => (n > 1, n == 1));
        KRTestServer.Handlers[game.ServerPath("cdn-b/main/1.0.0/files/big.pak").Insert(0, "/")] = Mirror("b", content, log, n => (n == 2, n == 1));
        KRTestServer.Handlers[game.ServerPath("cdn-dead/main/1.0.0/files/big.pak").Insert(0, "/")] = Mirror("dead", content, log, _ => (true, false));
        var module = game.CheckedModule(new KRResUpdateModuleManager());

        var (_, _, result) = KRRepairTests.RunRepair(module);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(game.DefaultInstallDir, "big.pak")));
        // The three speed tests may arrive in any order, so they are sorted before comparing.
        Assert.Equal(["a", "b", "dead"], log.Take(3).Order());
        // After the speed tests, the download goes through a, b and dead, which all fail. It then
        // tries a again, which fails, and b, whose third request succeeds. So the dead mirror
        // comes last despite its weight of 50, and a comes before b.
        Assert.Equal(["a", "b", "dead", "a", "b"], log.Skip(3));
    }
}
