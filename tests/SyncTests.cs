/*
 * Runs PatchClient.Sync against the patch server over a release of launcher, client, data/map.dat
 * and settings.json. The tests cover a fresh install, a repeat sync, a server without a bundle, an
 * unreachable server and a changed launcher. Each test first lays out the install folder, then
 * starts the server, whose constructor sets QUARIRIX_PATCH_URL.
 */
namespace Quaririx.Launcher.Tests;

public sealed class SyncTests
{
    /// <summary>
    /// The same tuples fill both the release and the install folder, so a file built from them
    /// matches the server's copy.
    /// </summary>
    private static readonly (string Path, string Text) Launcher = ("Quaririx.exe", "launcher 2");
    private static readonly (string Path, string Text) Client = ("Quaririx.Client.exe", "client 2");

    private static string Release() =>
        Sandbox.Fill(Path.Combine(Sandbox.Root, "release"), Launcher, Client, ("data/map.dat", "map 2"), ("settings.json", "{\"volume\":10}"));

    [Fact]
    public async Task FreshInstallComesFromTheBundleAndKeepsThePlayersSettings()
    {
        // The launcher matches the release and the client is missing, and settings.json has volume
        // 3 against the release's 10.
        Sandbox.Fill(Sandbox.InstallDir, Launcher, ("settings.json", "{\"volume\":3}"));
        using var server = new StubServer(Release());
        var progress = new Recorder();

        var result = await PatchClient.Sync(progress, CancellationToken.None);

        Assert.True(result.Ready);
        Assert.Contains("Installing...", progress.Statuses);
        Assert.Equal("client 2", Sandbox.Read("Quaririx.Client.exe"));
        Assert.Equal("map 2", Sandbox.Read("data/map.dat"));
        Assert.Equal("{\"volume\":3}", Sandbox.Read("settings.json"));
    }

    [Fact]
    public async Task SecondSyncWithNothingNewDownloadsNothing()
    {
        Sandbox.Fill(Sandbox.InstallDir, Launcher);
        using var server = new StubServer(Release());
        // The first sync brings the folder in line with the release, so the second should find
        // nothing to fetch.
        await PatchClient.Sync(new Recorder(), CancellationToken.None);
        var progress = new Recorder();

        var result = await PatchClient.Sync(progress, CancellationToken.None);

        Assert.True(result.Ready);
        Assert.Equal("Up to date.", result.Message);
        Assert.DoesNotContain("Downloading the game...", progress.Statuses);
    }

    [Fact]
    public async Task OlderServerReplacesOnlyTheChangedFile()
    {
        Sandbox.Fill(Sandbox.InstallDir, Launcher, Client, ("data/map.dat", "map 1"));
        using var server = new StubServer(Release(), bundle: false);
        var progress = new Recorder();

        var result = await PatchClient.Sync(progress, CancellationToken.None);

        Assert.True(result.Ready);
        Assert.Equal("map 2", Sandbox.Read("data/map.dat"));
        // Only data/map.dat differs from the release ("map 1" against "map 2"), and Distinct
        // merges repeated statuses for the same file.
        Assert.Equal(new[] { "Downloading data/map.dat" }, progress.Statuses.Where(s => s.StartsWith("Downloading")).Distinct());
    }

    [Fact]
    public async Task UnreachableServerIsReadyOnlyWithAnInstalledClient()
    {
        // FreePort releases the port it finds, so nothing listens there and the connection is
        // refused.
        Environment.SetEnvironmentVariable("QUARIRIX_PATCH_URL", "http://127.0.0.1:" + StubServer.FreePort());
        // With no files, Fill leaves an empty install folder, so the first sync has no client to
        // fall back on.
        Sandbox.Fill(Sandbox.InstallDir);

        var without = await PatchClient.Sync(new Recorder(), CancellationToken.None);
        Sandbox.Fill(Sandbox.InstallDir, Client);
        var with = await PatchClient.Sync(new Recorder(), CancellationToken.None);

        Assert.False(without.Ready);
        Assert.StartsWith("Could not reach the update server (connection refused).", without.Message);
        Assert.True(with.Ready);
    }

    [Fact]
    public async Task NewLauncherIsStagedForARestart()
    {
        Sandbox.Fill(Sandbox.InstallDir, ("Quaririx.exe", "launcher 1"));
        using var server = new StubServer(Release());

        var result = await PatchClient.Sync(new Recorder(), CancellationToken.None);

        Assert.True(result.Restart);
        Assert.Equal("launcher 2", File.ReadAllText(InstallPaths.StagedExe));
        Assert.Equal("launcher 1", File.ReadAllText(InstallPaths.Exe));
    }

    /// <summary>
    /// Keeps every status that a sync reports, in order.
    /// </summary>
    private sealed class Recorder : IProgress<SyncProgress>
    {
        public List<string> Statuses { get; } = new();

        public void Report(SyncProgress value) => Statuses.Add(value.Status);
    }
}
