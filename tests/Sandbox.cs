[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quaririx.Launcher.Tests;

/// <summary>
/// Points the per-user install folder at a scratch place before InstallPaths is first read (on Mono,
/// local app data follows XDG_DATA_HOME) and lays out folders there.
/// </summary>
internal static class Sandbox
{
    static Sandbox()
    {
        Root = Path.Combine(Path.GetTempPath(), "quaririx-tests");
        if (Directory.Exists(Root))
        {
            Directory.Delete(Root, true);
        }
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    public static string Root { get; }

    public static string Stubs
    {
        get
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!;
            }
            return Path.Combine(dir, "stubs");
        }
    }

    public static string InstallDir => InstallPaths.Dir;

    /// <summary>
    /// Empties the folder, then writes each file, its path relative with forward slashes.
    /// </summary>
    public static string Fill(string dir, params (string Path, string Text)[] files)
    {
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }
        foreach (var file in files)
        {
            var path = Path.Combine(dir, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, file.Text);
        }
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Read(string relative) => File.ReadAllText(Path.Combine(InstallDir, relative));
}
