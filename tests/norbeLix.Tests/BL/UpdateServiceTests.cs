/*
 * Exercises UpdateService's manifest check and installer download against a loopback server. Its
 * handler serves the stub manifest, a 300,000-byte installer sent in two parts, and 404 for any
 * other path. The update address reaches the service through the NORBELIX_UPDATE_URL environment
 * variable, which is set per test instance and cleared on dispose. A semaphore ties the download's
 * progress reports to the server, so a test can cancel between the two parts.
 */
using System.Net;
using norbeLix.Updater;
using norbeLix.Updater.Models;

namespace norbeLix.Tests.BL;

/// <summary>
/// The update check and download against a loopback server serving stubs/UpdateServer's files.
/// </summary>
public class UpdateServiceTests : IDisposable
{
    private readonly LoopbackServer _server;
    private readonly string _address;
    /// <summary>
    /// The bytes are all zero; only the length matters.
    /// </summary>
    private readonly byte[] _installer = new byte[300_000];
    /// <summary>
    /// Starts at zero, so the server blocks after the first part until a progress report or the
    /// test releases it.
    /// </summary>
    private readonly SemaphoreSlim _release = new(0);

    public UpdateServiceTests()
    {
        _server = new LoopbackServer(Serve);
        _address = _server.Address;
        // xUnit runs the constructor for each test, so each test starts with the variable pointing
        // at this server's manifest.
        Environment.SetEnvironmentVariable("NORBELIX_UPDATE_URL", _address + "latest.json");
    }

    private async Task Serve(HttpListenerContext context)
    {
        var response = context.Response;
        switch (context.Request.Url!.AbsolutePath)
        {
            case "/latest.json":
                var manifest = await File.ReadAllBytesAsync(Path.Combine(TestEnv.RepoRoot, "stubs", "UpdateServer", "latest.json"));
                await response.OutputStream.WriteAsync(manifest);
                break;
            case "/norbeLix-2.0.0-setup.exe":
                // The full length is declared up front, so the client knows the total size from
                // the first part onward.
                response.ContentLength64 = _installer.Length;
                await response.OutputStream.WriteAsync(_installer.AsMemory(0, 100_000));
                await response.OutputStream.FlushAsync();
                // The rest comes once the test lets it, so a cancel can land mid-download.
                await _release.WaitAsync(TimeSpan.FromSeconds(10));
                // If nothing releases within 10 seconds the wait gives up and the rest is sent
                // anyway.
                await response.OutputStream.WriteAsync(_installer.AsMemory(100_000));
                break;
            default:
                response.StatusCode = 404;
                break;
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("NORBELIX_UPDATE_URL", null);
        _server.Dispose();
    }

    [Fact]
    public async Task Check_ThenDownloadWithProgress()
    {
        var service = new UpdateService();
        var info = await service.CheckForUpdateAsync();
        Assert.NotNull(info);
        Assert.Equal(("2.0.0", false), (info.Version, info.Mandatory));
        Assert.Equal(_address + "norbeLix-2.0.0-setup.exe", info.DownloadUrl);

        var file = Path.Combine(TestEnv.TempDir(), info.InstallerName);
        var reports = new List<DownloadProgress>();
        // Each report releases the server, so the first report lets the remaining 200,000 bytes
        // out. That first report comes with only 100,000 of 300,000 bytes received, which is why
        // it is below 100.
        var progress = new SyncProgress(p => { reports.Add(p); _release.Release(); });
        Assert.True(await service.DownloadUpdateAsync(info.DownloadUrl, file, progress, CancellationToken.None));

        Assert.Equal(_installer.Length, new FileInfo(file).Length);
        Assert.Equal(100, reports[^1].ProgressPercentage);
        // 300,000 bytes is about 0.286 MiB, so the expected 0.29 is the size in 1,048,576-byte
        // units rounded to two places.
        Assert.Equal(0.29, reports[^1].TotalMB);
        Assert.True(reports[0].ProgressPercentage < 100);
    }

    [Fact]
    public async Task NoManifest_GivesNull_AndFailedDownloadGivesFalse()
    {
        // This path falls into the server's 404 case.
        Environment.SetEnvironmentVariable("NORBELIX_UPDATE_URL", _address + "missing/latest.json");
        var service = new UpdateService();

        Assert.Null(await service.CheckForUpdateAsync());
        var file = Path.Combine(TestEnv.TempDir(), "setup.exe");
        Assert.False(await service.DownloadUpdateAsync(_address + "missing.exe", file, new SyncProgress(_ => { }), CancellationToken.None));
        // A failed download leaves no file behind.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task CancelMidDownload_StopsAndReturnsFalse()
    {
        var service = new UpdateService();
        using var cancellation = new CancellationTokenSource();
        var file = Path.Combine(TestEnv.TempDir(), "setup.exe");
        var reports = 0;

        var result = await service.DownloadUpdateAsync(_address + "norbeLix-2.0.0-setup.exe", file,
            new SyncProgress(_ => { reports++; cancellation.Cancel(); }), cancellation.Token);

        // Releasing after the download returns frees the held server handler instead of leaving it
        // to its 10-second timeout.
        _release.Release();
        Assert.False(result);
        Assert.Equal(1, reports);
        Assert.False(File.Exists(file));
    }

    /// <summary>
    /// Reports on the downloading thread, unlike Progress&lt;T&gt;, so the test sees each report in order.
    /// </summary>
    private sealed class SyncProgress(Action<DownloadProgress> report) : IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => report(value);
    }
}
