namespace Quaririx.Launcher;

/// <summary>
/// Fixed where the launcher looks for updates, so a copy someone else received
/// still reaches the patch server.
/// </summary>
internal static class PatchUrl
{
    // Public IPv4, reachable on the host's own port forward.
    public const string Value = "http://203.0.113.10:7780";
}
