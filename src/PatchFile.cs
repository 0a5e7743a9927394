/*
 * Holds one file entry: a path, a size and a SHA-256 value.
 */
namespace Quaririx.Launcher;

internal sealed class PatchFile
{
    public string Path { get; set; } = "";

    public long Size { get; set; }

    public string Sha256 { get; set; } = "";
}
