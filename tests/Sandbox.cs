namespace Quaririx.Launcher.Tests;

/// <summary>
/// Points the per-user install folder at a scratch place before InstallPaths is first read: on Mono,
/// local app data follows XDG_DATA_HOME.
/// </summary>
internal static class Sandbox
{
    static Sandbox()
    {
        var data = Path.Combine(Path.GetTempPath(), "quaririx-tests");
        if (Directory.Exists(data))
        {
            Directory.Delete(data, true);
        }
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
    }

    public static string InstallDir => InstallPaths.Dir;
}
