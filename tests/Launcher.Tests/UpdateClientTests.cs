/*
 * Runs UpdateClient against a local Kestrel listener to check three things: resuming a cut
 * download, treating a refused continuation as permanent, and the speed limit taken from saved
 * settings. The body is 64 KiB of counting bytes, so a gap or a repeated chunk shows up in the
 * final byte comparison.
 */
using LanriNor.Launcher.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;

namespace Launcher.Tests;

public class UpdateClientTests
{
    /// <summary>
    /// Byte i holds i mod 256, giving 65,536 bytes.
    /// </summary>
    private static readonly byte[] Body = Enumerable.Range(0, 64 * 1024).Select(i => (byte)i).ToArray();

    [Fact]
    public async Task A_cut_download_keeps_its_part_and_the_next_call_resumes_it_with_a_range()
    {
        var rangeRefused = false;
        var ranges = new List<string>();
        await using var server = await TestServer.StartAsync(app => app.MapGet("/file", (HttpContext c) =>
        {
            ranges.Add(c.Request.Headers.Range.ToString());
            // The first request gets only the first half with a plain 200, which the client must
            // report as incomplete against the expected length.
            if (ranges.Count == 1)
                return Results.Bytes(Body.AsSpan(0, Body.Length / 2).ToArray(), "application/octet-stream");
            // The next request gets a 503 once. Because the second call still succeeds, the client
            // is expected to retry inside that call.
            if (!rangeRefused)
            {
                rangeRefused = true;
                return Results.StatusCode(503);
            }

            return Results.File(Body, "application/octet-stream", enableRangeProcessing: true);
        }));
        using var dir = new TempDir();
        using var client = new UpdateClient(server.Url, NullLogger<UpdateClient>.Instance);
        var target = dir["file.bin"];

        var incomplete = await Assert.ThrowsAsync<DownloadIncompleteException>(
            () => client.DownloadFileAsync(server.Url + "/file", target, null, Body.Length));
        Assert.Equal(Body.Length, incomplete.ExpectedBytes);
        // The half already received stays on disk, and the second call must continue from it
        // rather than start over.
        var partial = new FileInfo(target).Length;
        Assert.Equal(Body.Length / 2, partial);

        await client.DownloadFileAsync(server.Url + "/file", target, null, Body.Length);

        Assert.Equal(Body, File.ReadAllBytes(target));
        // With 32,768 bytes kept, the last request must ask for "bytes=32768-".
        Assert.Equal($"bytes={partial}-", ranges[^1]);
    }

    [Fact]
    public async Task A_refused_continuation_range_is_a_permanent_failure()
    {
        // A request without Range gets half the body. The continuation, which carries Range, gets
        // 404, and the client must class that as permanent.
        await using var server = await TestServer.StartAsync(app => app.MapGet("/file", (HttpContext c) =>
            string.IsNullOrEmpty(c.Request.Headers.Range)
                ? Results.Bytes(Body.AsSpan(0, Body.Length / 2).ToArray(), "application/octet-stream")
                : Results.NotFound()));
        using var dir = new TempDir();
        using var client = new UpdateClient(server.Url, NullLogger<UpdateClient>.Instance);

        await Assert.ThrowsAsync<UpdateClientPermanentException>(
            () => client.DownloadFileAsync(server.Url + "/file", dir["file.bin"], null, Body.Length));
    }

    [Fact]
    public async Task The_download_limit_from_the_settings_holds()
    {
        await using var server = await TestServer.StartAsync(app => app.MapGet("/file", () => Results.Bytes(Body, "application/octet-stream")));
        using var harness = new Harness();
        await harness.Config.LoadConfigAsync();
        // 32 KB/s is saved through the config manager, and the client reads it because that
        // manager is passed to its constructor.
        await harness.Config.MutateAndSaveConfigAsync(c => c.UpdateSettings.MaxDownloadSpeedKbps = 32);
        using var client = new UpdateClient(server.Url, NullLogger<UpdateClient>.Instance, harness.Config);

        var watch = System.Diagnostics.Stopwatch.StartNew();
        await client.DownloadFileAsync(server.Url + "/file", harness.Dir["file.bin"], null, Body.Length);

        // 64 KiB at 32 KiB/s cannot arrive in much less than two seconds.
        Assert.InRange(watch.Elapsed.TotalSeconds, 1.5, 30);
        // The throttled download must still deliver the exact bytes.
        Assert.Equal(Body, File.ReadAllBytes(harness.Dir["file.bin"]));
    }
}
