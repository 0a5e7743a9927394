/*
 * Chooses what this run does from its arguments: uninstall, finish a staged update for the given
 * old process id, bootstrap an install when this is not the installed copy, or open the launcher
 * window.
 */
namespace Quaririx.Launcher;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Any(arg => arg.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            Installer.Uninstall();
            return;
        }

        if (args.Length > 1 &&
            args[0].Equals("--finish-update", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(args[1], out var old))
        {
            Installer.FinishUpdate(old);
            return;
        }

        if (!InstallPaths.IsInstalledCopy)
        {
            Installer.Bootstrap();
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new LauncherForm());
    }
}
