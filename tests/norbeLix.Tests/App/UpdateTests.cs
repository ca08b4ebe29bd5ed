/*
 * Starts the app with its update address pointed at a loopback server, which serves a private copy
 * of the update stub files, and checks what the updater shows and stores. Tests that need a
 * different manifest rewrite the copied latest.json before Start, since the check reads it at
 * startup. The server is disposed along with each test class instance.
 */
using norbeLix.BL.Utils;

namespace norbeLix.Tests.App;

/// <summary>
/// Job 8: the start's update check against a loopback server serving stubs/UpdateServer.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    private readonly string _folder = TestEnv.TempDir();
    private readonly LoopbackServer _server;

    public UpdateTests()
    {
        // Each test instance copies the files into its own temp folder, so rewriting latest.json
        // touches neither the repository nor other tests.
        foreach (var file in Directory.GetFiles(Path.Combine(TestEnv.RepoRoot, "stubs", "UpdateServer")))
            File.Copy(file, Path.Combine(_folder, Path.GetFileName(file)));
        _server = LoopbackServer.ForFolder(_folder);
    }

    private AppSession Start(bool mandatory = false)
    {
        // The replace relies on the manifest's exact "mandatory": false spelling, spacing
        // included; any other spelling leaves the file unchanged.
        if (mandatory)
            File.WriteAllText(Path.Combine(_folder, "latest.json"),
                File.ReadAllText(Path.Combine(_folder, "latest.json")).Replace("\"mandatory\": false", "\"mandatory\": true"));
        return new AppSession(updateUrl: _server.Address + "latest.json");
    }

    [Fact]
    public void NewerVersion_OpensUpdater_IgnoreStoresTheVersion()
    {
        using var session = Start();
        // The check runs while the app starts, so the test waits up to 20 seconds for the updater
        // to appear.
        session.WaitFor("New Version: 2.0.0", 20);
        Assert.Contains("Current Version: 1.0.0", session.Show());

        session.Do("click Ignore This Version");

        Assert.Equal("2.0.0", RegistryUtil.GetIgnoredUpdateVersion());
        Assert.Contains("== window:", session.Show());
    }

    [Fact]
    public void UpdateNow_DownloadsTheInstaller_ManualDownloadOpensItsAddress()
    {
        using var session = Start();
        session.WaitFor("New Version: 2.0.0", 20);
        var installer = Path.Combine(Path.GetTempPath(), "norbeLix-2.0.0-setup.exe");
        // Deleting the file first keeps one left from an earlier run from passing the size check.
        File.Delete(installer);

        session.Do("click Manual Download");
        Assert.Equal([_server.Address + "norbeLix-2.0.0-setup.exe"], session.Platform.OpenedUris);

        session.Do("click Update Now");
        // Starting the installer ends the app; where nothing here can start it, the popup says why.
        var until = DateTime.UtcNow.AddSeconds(20);
        // Polls every 100 ms, for up to 20 seconds, until the app asks to quit or the popup shows
        // an error.
        while (!session.Platform.QuitRequested && !session.Show().Contains("Error:") && DateTime.UtcNow < until)
            Thread.Sleep(100);
        Assert.True(session.Platform.QuitRequested || session.Show().Contains("Error:"));
        Assert.Equal(new FileInfo(Path.Combine(_folder, "norbeLix-2.0.0-setup.exe")).Length, new FileInfo(installer).Length);
    }

    [Fact]
    public void MandatoryUpdate_OffersNoSkipOrIgnore()
    {
        using var session = Start(mandatory: true);
        session.WaitFor("Mandatory Update Required", 20);

        Assert.DoesNotContain("Remind Me Later", session.Show());
        Assert.DoesNotContain("Ignore This Version", session.Show());
    }

    [Fact]
    public void OlderVersion_IsNotOffered()
    {
        // Replacing every 2.0.0 makes the served version 0.9.0, older than the current 1.0.0.
        File.WriteAllText(Path.Combine(_folder, "latest.json"),
            File.ReadAllText(Path.Combine(_folder, "latest.json")).Replace("2.0.0", "0.9.0"));
        using var older = Start();
        // Waits a fixed second for the check, then expects the same window view the ignore test
        // ends on.
        Thread.Sleep(1000);
        Assert.Contains("== window:", older.Show());
    }

    public void Dispose() => _server.Dispose();
}
