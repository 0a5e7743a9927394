/*
 * One progress report; LauncherForm ignores empty strings and clamps Percent to 0–100.
 */
namespace Quaririx.Launcher;

internal sealed class SyncProgress
{
    public int Percent { get; set; }

    public string Status { get; set; } = "";

    public string Notes { get; set; } = "";

    public string Version { get; set; } = "";
}
