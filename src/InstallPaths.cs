/*
 * Fixed per-user install locations under local application data, plus a test of whether the
 * running executable is the installed copy.
 */
namespace Quaririx.Launcher;

internal static class InstallPaths
{
    public static string Dir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quaririx");

    public static string Exe => Path.Combine(Dir, "Quaririx.exe");

    public static string StagedExe => Path.Combine(Dir, "Quaririx.new.exe");

    public static string Client => Path.Combine(Dir, "Quaririx.Client.exe");

    public static bool IsInstalledCopy
    {
        get
        {
            var source = Application.ExecutablePath;
            if (string.IsNullOrEmpty(source))
            {
                return false;
            }
            // Full paths are compared case-insensitively, so a relative path or different casing
            // of the same file still counts as the installed copy.
            return string.Equals(Path.GetFullPath(source), Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase);
        }
    }
}
