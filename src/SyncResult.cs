/*
 * The final sync outcome; LauncherForm treats Restart as a handover and empty strings as
 * unchanged.
 */
namespace Quaririx.Launcher;

internal sealed class SyncResult
{
    public bool Ready { get; set; }

    public bool Restart { get; set; }

    public string Message { get; set; } = "";

    public string Version { get; set; } = "";

    public string Notes { get; set; } = "";
}
