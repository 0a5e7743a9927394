/*
 * Holds a version, notes, a bundle size and SHA-256 value, and a file list; none starts null.
 */
namespace Quaririx.Launcher;

internal sealed class PatchManifest
{
    public string Version { get; set; } = "";

    public string Notes { get; set; } = "";

    public long BundleSize { get; set; }

    public string BundleSha256 { get; set; } = "";

    public List<PatchFile> Files { get; set; } = new();
}
