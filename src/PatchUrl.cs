namespace Quaririx.Launcher;

/// <summary>
/// Fixed where the launcher looks for updates, so a copy someone else received
/// still reaches the patch server.
/// </summary>
internal static class PatchUrl
{
    // Public IPv4, reachable on the host's own port forward; QUARIRIX_PATCH_URL, when set, replaces it.
    public static string Value => Environment.GetEnvironmentVariable("QUARIRIX_PATCH_URL") ?? "http://203.0.113.10:7780";
}
