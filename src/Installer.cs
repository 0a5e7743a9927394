/*
 * Installs, updates and removes a per-user launcher copy. Bootstrap and FinishUpdate copy the
 * running executable over InstallPaths.Exe and, only if that copy succeeds, register the uninstall
 * entry, recreate shortcuts and start the copy. Uninstall drops the shortcuts and the registry
 * entry, then leaves deletion of the install directory to a delayed cmd script.
 */
using System.Diagnostics;

namespace Quaririx.Launcher;

internal static class Installer
{
    public static void Bootstrap()
    {
        Directory.CreateDirectory(InstallPaths.Dir);
        var source = Application.ExecutablePath;
        if (string.IsNullOrEmpty(source))
        {
            return;
        }
        try
        {
            // Overwrites an earlier installed copy; if that file is in use the copy throws, and
            // nothing is registered or started.
            File.Copy(source, InstallPaths.Exe, true);
        }
        catch (Exception error)
        {
            MessageBox.Show("Close Quaririx and run the setup again.\n\n" + error.Message, "Quaririx");
            return;
        }
        Register(VersionLabel());
        CreateShortcuts();
        Process.Start(new ProcessStartInfo(InstallPaths.Exe) { UseShellExecute = true });
    }

    public static void FinishUpdate(int previousProcessId)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, so it has
            // already exited; the empty catch then moves straight on to the copy.
            using var previous = Process.GetProcessById(previousProcessId);
            // SpinUntil polls HasExited for up to 30 seconds; on timeout the update stops here
            // with nothing copied.
            if (!SpinWait.SpinUntil(() => previous.HasExited, TimeSpan.FromSeconds(30)))
            {
                MessageBox.Show("The launcher could not finish updating. Close Quaririx and try again.", "Quaririx");
                return;
            }
        }
        catch (ArgumentException)
        {
        }
        var source = Application.ExecutablePath;
        if (string.IsNullOrEmpty(source))
        {
            return;
        }
        try
        {
            File.Copy(source, InstallPaths.Exe, true);
            Register(VersionLabel());
            CreateShortcuts();
            Process.Start(new ProcessStartInfo(InstallPaths.Exe) { UseShellExecute = true, WorkingDirectory = InstallPaths.Dir });
        }
        catch (Exception error)
        {
            MessageBox.Show("The launcher could not finish updating. Close Quaririx and try again.\n\n" + error.Message, "Quaririx");
        }
    }

    /// <summary>
    /// Writes the Add/Remove Programs entry under HKCU, which needs no administrator rights;
    /// CreateSubKey reuses an existing key, so each call overwrites the values.
    /// </summary>
    public static void Register(string version)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Quaririx")!;
        key.SetValue("DisplayName", "Quaririx");
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", "Quaririx");
        key.SetValue("InstallLocation", InstallPaths.Dir);
        key.SetValue("UninstallString", "\"" + InstallPaths.Exe + "\" --uninstall");
        key.SetValue("DisplayIcon", InstallPaths.Exe);
        key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
    }

    public static void Uninstall()
    {
        RemoveShortcuts();
        try
        {
            // Passing false means a missing key is not an error; other failures are ignored so the
            // files are still removed.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Quaririx", false);
        }
        catch (Exception)
        {
        }
        var script = Path.Combine(Path.GetTempPath(), "quaririx-uninstall.cmd");
        // Three localhost pings take about two seconds, which lets this process exit first; the
        // script then deletes the install directory recursively and deletes itself through %~f0.
        File.WriteAllText(script, "@echo off\r\nping 127.0.0.1 -n 3 >nul\r\nrd /s /q \"" + InstallPaths.Dir + "\"\r\ndel \"%~f0\"\r\n");
        Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c \"" + script + "\"", CreateNoWindow = true, UseShellExecute = false });
        MessageBox.Show("Quaririx has been removed.", "Quaririx");
    }

    public static void CreateShortcuts()
    {
        TryShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Quaririx.lnk"));
        var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
        Directory.CreateDirectory(programs);
        TryShortcut(Path.Combine(programs, "Quaririx.lnk"));
    }

    private static void RemoveShortcuts()
    {
        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Quaririx.lnk"));
        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Quaririx.lnk"));
    }

    /// <summary>
    /// Any failure, including a missing WScript.Shell registration, is swallowed, so a shortcut
    /// that cannot be made is silently skipped.
    /// </summary>
    private static void TryShortcut(string path)
    {
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null)
            {
                return;
            }
            var shell = Activator.CreateInstance(type);
            // Late binding to the WScript.Shell COM object; CreateShortcut returns a shortcut
            // object that is written to disk only by Save.
            dynamic link = shell!.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
            link.TargetPath = InstallPaths.Exe;
            link.WorkingDirectory = InstallPaths.Dir;
            link.IconLocation = InstallPaths.Exe + ",0";
            link.Description = "Quaririx";
            link.Save();
        }
        catch (Exception)
        {
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
    }

    public static string VersionLabel()
    {
        var version = typeof(Installer).Assembly.GetName().Version;
        return version is null ? "1.0.0" : version.Major + "." + version.Minor + "." + version.Build;
    }
}
