/*
 * Checks the per-user uninstall entry that Installer.Register writes under HKCU, and checks that
 * running the launcher assembly with --uninstall removes both that entry and the install folder.
 * Both tests use Sandbox.InstallDir, so the install folder lives in a scratch tree instead of the
 * real per-user location.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace Quaririx.Launcher.Tests;

public sealed class InstallerTests
{
    private const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Quaririx";

    [Fact]
    public void RegisterWritesTheUninstallEntry()
    {
        // Reading this first runs Sandbox's static constructor, which redirects the data folder
        // before InstallPaths is read.
        var dir = Sandbox.InstallDir;
        try
        {
            Installer.Register("2.4.1");
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey)!;
            Assert.Equal("2.4.1", key.GetValue("DisplayVersion"));
            Assert.Equal(dir, key.GetValue("InstallLocation"));
            Assert.EndsWith("--uninstall", (string)key.GetValue("UninstallString")!);
        }
        finally
        {
            // Passing false keeps the cleanup from throwing when Register never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }
    }

    [Fact]
    public void UninstallRemovesTheEntryAndTheInstallFolder()
    {
        Sandbox.Fill(Sandbox.InstallDir, ("Quaririx.exe", "launcher"), ("data/map.dat", "map"));
        Installer.Register("2.0.0");
        var start = new ProcessStartInfo("mono", $"\"{typeof(Installer).Assembly.Location}\" --uninstall") { UseShellExecute = false };
        start.EnvironmentVariables["PATH"] = Sandbox.Stubs + Path.PathSeparator + start.EnvironmentVariables["PATH"];
        using var uninstall = Process.Start(start)!;
        try
        {
            var script = Path.Combine(Path.GetTempPath(), "quaririx-uninstall.cmd");
            // The test polls for up to 30 seconds instead of waiting for the process to exit, and
            // the temp script must be gone as well as the folder.
            Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(Sandbox.InstallDir) && !File.Exists(script), TimeSpan.FromSeconds(30)));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        }
        finally
        {
            if (!uninstall.HasExited)
            {
                uninstall.Kill();
            }
        }
    }
}
