// Stand-in for the Quaririx patch server, written from the launcher's PatchClient: it serves one
// release folder, read when it starts, as a manifest, a zip bundle of its files and the files one by
// one. With --bundle false it answers like an older server, which has no bundle.
using System.IO.Compression;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var release = Path.GetFullPath(builder.Configuration["release"] ?? throw new ArgumentException("--release DIR is required"));
var version = builder.Configuration["version"] ?? "1.0.0";
var notes = builder.Configuration["notes"] ?? "";
var withBundle = !string.Equals(builder.Configuration["bundle"], "false", StringComparison.OrdinalIgnoreCase);

var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
using var zipped = new MemoryStream();
using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, true))
{
    foreach (var full in Directory.GetFiles(release, "*", SearchOption.AllDirectories).Order())
    {
        var relative = Path.GetRelativePath(release, full).Replace('\\', '/');
        files[relative] = full;
        zip.CreateEntryFromFile(full, relative);
    }
}
var bundle = zipped.ToArray();

var manifest = new Dictionary<string, object>
{
    ["version"] = version,
    ["notes"] = notes,
    ["files"] = files.Select(file => new
    {
        path = file.Key,
        size = new FileInfo(file.Value).Length,
        sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file.Value)))
    }).ToList()
};
if (withBundle)
{
    manifest["bundleSize"] = bundle.LongLength;
    manifest["bundleSha256"] = Convert.ToHexString(SHA256.HashData(bundle));
}

var app = builder.Build();
app.MapGet("/manifest", () => Results.Json(manifest));
if (withBundle)
{
    app.MapGet("/bundle", () => Results.File(bundle, "application/zip", enableRangeProcessing: true));
}
app.MapGet("/file/{**path}", (string path) => files.TryGetValue(path, out var full)
    ? Results.File(full, "application/octet-stream", enableRangeProcessing: true)
    : Results.NotFound());
app.Run();
