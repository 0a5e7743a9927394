using Microsoft.Win32;

namespace Quaririx.Launcher.Tests;

public sealed class InstallerTests
{
    private const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Quaririx";

    [Fact]
    public void RegisterWritesTheUninstallEntry()
    {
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
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }
    }
}
