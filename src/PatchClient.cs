/*
 * Brings the local install in line with what the update server publishes. Sync finds a reachable
 * server root through ResolveRoot and Probe, reads the manifest, and, when the manifest describes
 * a bundle, either confirms the install from hashes and the stamp file or downloads and extracts
 * the whole zip. After a bundle install that needs no restart, or with no bundle at all, each
 * manifest file is compared by SHA-256 and any that differ are downloaded. DownloadRetry and
 * Download fetch into temporary files that resume with Range requests and are accepted only once
 * their hash matches. A new launcher executable goes to InstallPaths.StagedExe instead of over
 * itself, and Sync reports Restart so RestartIntoNewLauncher can hand over to it.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Quaririx.Launcher;

internal static class PatchClient
{
    /// <summary>
    /// Case-insensitive so manifest property names bind whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Ready means the client file exists and no launcher swap is pending; a failed download or
    /// move returns early with Ready false and a message, while cancellation surfaces as an
    /// exception.
    /// </summary>
    public static async Task<SyncResult> Sync(IProgress<SyncProgress> progress, CancellationToken token)
    {
        progress.Report(new SyncProgress { Status = "Checking for updates..." });

        // An empty root means neither address answered; reason then carries the primary probe's
        // failure.
        var (root, reason) = await ResolveRoot(token);
        if (root.Length == 0)
        {
            // Without a server the result is still Ready when a client is already installed, so
            // the player can launch the existing copy.
            var installed = File.Exists(InstallPaths.Client);
            var why = reason.Length == 0 ? "no reply" : reason;
            return new SyncResult
            {
                Ready = installed,
                Message = installed
                    ? $"Could not reach the update server ({why}). You can play the installed version."
                    : $"Could not reach the update server ({why}). Forward TCP 7780 to the server PC and allow it in Windows Firewall."
            };
        }

        // The fail-back address answered: this machine is host and client.
        if (root.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase))
            progress.Report(new SyncProgress { Status = "Update server is on this PC." });

        // No overall timeout, since a large file can take long to stream; stalls are caught
        // instead by the 90-second per-read timer in Download.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        var bytes = await http.GetByteArrayAsync(root + "/manifest", token);
        // A JSON null becomes a default manifest instead of a null reference.
        var manifest = JsonSerializer.Deserialize<PatchManifest>(bytes, Json) ?? new PatchManifest();
        progress.Report(new SyncProgress { Status = "Reading update notes...", Notes = manifest.Notes, Version = manifest.Version });

        // Both values are required because DownloadRetry stops reading at the size and accepts the
        // file only when the hash matches.
        if (manifest.BundleSize > 0 && manifest.BundleSha256.Length > 0)
        {
            // A launcher in place already carries the whole client, and a stamp
            // says which bundle built it. One server round trip settles re-syncs.
            if (File.Exists(InstallPaths.Client) && LauncherMatches(manifest)
                    && (StampMatches(manifest.BundleSha256) || GameFilesMatch(manifest)))
            {
                // Once the installed launcher matches the manifest, any staged launcher left from
                // an earlier attempt is stale.
                TryDelete(InstallPaths.StagedExe);
                // Writing the stamp after GameFilesMatch lets the next sync skip hashing every
                // file.
                RememberStamp(manifest.BundleSha256);

                progress.Report(new SyncProgress
                {
                    Status = "Up to date.",
                    Percent = 100,
                    Notes = manifest.Notes,
                    Version = manifest.Version
                });

                return new SyncResult
                {
                    Ready = true,
                    Version = manifest.Version,
                    Notes = manifest.Notes,
                    Message = "Up to date.",
                };
            }

            // A non-null result ends the sync (a failure or a pending launcher swap); null after a
            // clean install continues into the per-file pass.
            var bundle = await SyncBundle(http, root, manifest, progress, token);
            if (bundle != null)
                return bundle;
        }

        // Older servers, and anything the bundle missed, are corrected file by
        // file.
        var changed = new List<PatchFile>();
        foreach (var file in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            if (Skip(file.Path))
                continue;

            var local = LocalPath(file.Path);
            // A missing file fails SameHash and counts as changed; a path that resolves outside
            // the install folder comes back empty and is ignored.
            if (local.Length != 0 && !SameHash(local, file.Sha256))
                changed.Add(file);
        }

        // Each file weighs at least one byte so empty files still move progress, e.g. files of 0
        // and 500 bytes give a total of 501.
        var total = changed.Sum(f => Math.Max(1L, f.Size));
        long done = 0;
        var restart = false;

        foreach (var file in changed)
        {
            token.ThrowIfCancellationRequested();

            var name = file.Path.Replace('\\', '/');
            progress.Report(new SyncProgress
            {
                Status = "Downloading " + name,
                Percent = Percent(done, total),
                Notes = manifest.Notes,
                Version = manifest.Version
            });

            var dest = LocalPath(file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // The launcher's own executable cannot be written while it runs, so its download
            // targets the staged path.
            var self = Path.GetFileName(name).Equals("Quaririx.exe", StringComparison.OrdinalIgnoreCase);
            // Other files download beside their target, so a cut-off download resumes from that
            // partial file on the next run.
            var temp = self ? InstallPaths.StagedExe : dest + ".download";

            // Bytes of the current file are added to those already finished, so the percentage
            // rises across the whole set.
            if (!await DownloadRetry(http, FileUrl(root, name), temp, file.Size, file.Sha256, sent =>
            {
                progress.Report(new SyncProgress
                {
                    Status = "Downloading " + name,
                    Percent = Percent(done + sent, total),
                    Notes = manifest.Notes,
                    Version = manifest.Version
                });
            }, token))
            {
                return new SyncResult
                {
                    Message = $"The download for {name} kept getting cut off. Leave the launcher open and try again.",
                    Notes = manifest.Notes,
                    Version = manifest.Version
                };
            }

            if (self)
            {
                // A staged copy identical to the current launcher needs no restart and is
                // discarded.
                if (SameFile(temp, dest))
                {
                    TryDelete(temp);
                }
                else
                {
                    restart = true;
                }
            }
            else
            {
                try
                {
                    // Delete first because File.Move without overwrite fails on an existing
                    // destination; a file held open by the game throws here and is reported.
                    if (File.Exists(dest))
                        File.Delete(dest);
                    File.Move(temp, dest);
                }
                catch (Exception e)
                {
                    return new SyncResult
                    {
                        Message = $"Could not update {name}. Close the game and open the launcher again. {e.Message}",
                        Notes = manifest.Notes,
                        Version = manifest.Version
                    };
                }
            }

            done += Math.Max(1L, file.Size);
        }

        progress.Report(new SyncProgress
        {
            Status = restart ? "Updating the launcher..." : "Ready to play",
            Percent = 100,
            Notes = manifest.Notes,
            Version = manifest.Version
        });

        return new SyncResult
        {
            Ready = !restart && File.Exists(InstallPaths.Client),
            Restart = restart,
            Version = manifest.Version,
            Notes = manifest.Notes,
            Message = restart ? "Updating the launcher..." : "Ready to play"
        };
    }

    // The new copy finishes once this process is gone, since a running
    // launcher cannot copy over itself.
    public static void RestartIntoNewLauncher()
    {
        // Does nothing when nothing is staged; otherwise the staged executable gets this process
        // id after --finish-update, which Program.Main parses and passes to
        // Installer.FinishUpdate.
        var staged = InstallPaths.StagedExe;
        if (!File.Exists(staged))
            return;

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = staged,
            Arguments = "--finish-update " + Environment.ProcessId,
            UseShellExecute = true,
            WorkingDirectory = InstallPaths.Dir
        });
    }

    // Asking ourselves over the public address usually fails, so fall back to
    // the loopback address on the same port.
    private static async Task<(string Root, string Reason)> ResolveRoot(CancellationToken token)
    {
        // Trimming the trailing slash keeps appended paths such as "/manifest" to a single slash.
        var primary = PatchUrl.Value.TrimEnd('/');
        var (primaryOk, primaryWhy) = await Probe(primary, token);
        if (primaryOk)
            return (primary, "");

        if (Uri.TryCreate(primary, UriKind.Absolute, out var uri) &&
            uri.Host is not "127.0.0.1" and not "localhost")
        {
            var local = "http://127.0.0.1:" + uri.Port;
            if ((await Probe(local, token)).Ok)
                return (local, "");
        }

        // The loopback probe's reason is dropped; only the primary's is reported.
        return ("", primaryWhy);
    }

    // Failures come back as a short reason instead of an exception.
    private static async Task<(bool Ok, string Reason)> Probe(string root, CancellationToken token)
    {
        try
        {
            // The 8-second limit keeps the startup check short, and ResponseHeadersRead waits only
            // for the status, not the manifest body.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var response = await http.GetAsync(root + "/manifest", HttpCompletionOption.ResponseHeadersRead, token);
            return response.IsSuccessStatusCode
                ? (true, "")
                : (false, "the server answered " + (int)response.StatusCode);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only the caller's cancellation is rethrown; HttpClient's own timeout also arrives as
            // TaskCanceledException and becomes "timed out" below.
            throw;
        }
        catch (TaskCanceledException)
        {
            return (false, "timed out");
        }
        catch (HttpRequestException e)
        {
            // The inner exception's message is preferred when present and matched for common
            // wording to give a short reason.
            var why = e.InnerException?.Message ?? e.Message;
            if (why.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
                why.Contains("timeout", StringComparison.OrdinalIgnoreCase))
            {
                return (false, "timed out");
            }

            if (why.Contains("refused", StringComparison.OrdinalIgnoreCase))
                return (false, "connection refused");

            // Other messages are cut to 80 characters to fit in the status text.
            return (false, why.Length > 80 ? why[..80] : why);
        }
        catch (Exception e)
        {
            return (false, e.Message.Length > 80 ? e.Message[..80] : e.Message);
        }
    }

    // Every byte comes out of one zip, checked before it is kept.
    private static async Task<SyncResult?> SyncBundle(HttpClient http, string root, PatchManifest manifest, IProgress<SyncProgress> progress, CancellationToken token)
    {
        // A fixed name in the install folder lets a cut-off bundle download resume on the next
        // sync.
        var temp = Path.Combine(InstallPaths.Dir, "update.zip.download");
        Directory.CreateDirectory(InstallPaths.Dir);

        if (!await DownloadRetry(http, root + "/bundle", temp, manifest.BundleSize, manifest.BundleSha256, sent =>
        {
            progress.Report(new SyncProgress
            {
                Status = "Downloading the game...",
                Percent = Percent(sent, manifest.BundleSize),
                Notes = manifest.Notes,
                Version = manifest.Version
            });
        }, token))
        {
            return new SyncResult
            {
                Message = "The download kept getting cut off. Leave the launcher open and try again.",
                Notes = manifest.Notes,
                Version = manifest.Version
            };
        }

        progress.Report(new SyncProgress { Status = "Installing...", Percent = 100, Notes = manifest.Notes, Version = manifest.Version });

        bool restart;
        bool incomplete;
        try
        {
            // Any extraction exception becomes a message; the zip is deleted only after extraction
            // returns.
            restart = ExtractBundle(temp, out incomplete);
        }
        catch (Exception e)
        {
            return new SyncResult
            {
                Message = "Could not finish installing. Close the game and open the launcher again. " + e.Message,
                Notes = manifest.Notes,
                Version = manifest.Version
            };
        }

        TryDelete(temp);

        // The stamp is not written when files were skipped, so the next sync does not trust it and
        // checks again.
        if (incomplete)
        {
            return new SyncResult
            {
                Message = "Some game files were in use. Close the game and open the launcher again.",
                Notes = manifest.Notes,
                Version = manifest.Version
            };
        }

        RememberStamp(manifest.BundleSha256);

        // Null signals an install with no launcher swap, letting Sync continue with the per-file
        // pass.
        return restart
            ? new SyncResult { Restart = true, Version = manifest.Version, Notes = manifest.Notes, Message = "Updating the launcher..." }
            : null;
    }

    // A launcher found while it is running is staged and swapped in by its next
    // start. Files that are in use are left and reported as incomplete.
    private static bool ExtractBundle(string zipPath, out bool incomplete)
    {
        // Returns true when the staged launcher differs from the installed one.
        var restart = false;
        incomplete = false;

        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            // Directory entries end in a separator and hold no content.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                continue;

            var relative = entry.FullName.Replace('\\', '/');
            if (Skip(relative))
                continue;

            var dest = LocalPath(relative);
            // Entries whose paths leave the install folder are dropped.
            if (dest.Length == 0)
                continue;

            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

            if (Path.GetFileName(relative).Equals("Quaririx.exe", StringComparison.OrdinalIgnoreCase))
            {
                var staged = InstallPaths.StagedExe;
                entry.ExtractToFile(staged, overwrite: true);
                // An identical staged copy is removed so no restart is requested.
                if (SameFile(staged, dest))
                    TryDelete(staged);
                else
                    restart = true;
                continue;
            }

            // Deleting first isolates the in-use case: an IOException marks the run incomplete and
            // keeps the old file instead of failing the whole extraction.
            if (File.Exists(dest))
            {
                try
                {
                    File.Delete(dest);
                }
                catch (IOException)
                {
                    incomplete = true;
                    continue;
                }
            }

            entry.ExtractToFile(dest, overwrite: true);
        }

        return restart;
    }

    // A connection cut mid download resumes from the bytes already here.
    private static async Task<bool> DownloadRetry(HttpClient http, string url, string dest, long expected, string hash, Action<long> sent, CancellationToken token)
    {
        // Pauses between attempts grow 2, 4, 6 seconds and then stay at 8.
        const int attempts = 8;

        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            token.ThrowIfCancellationRequested();

            try
            {
                await Download(http, url, dest, expected, sent, token);
                // A finished download with the wrong hash counts as a failed attempt without any
                // exception.
                if (SameHash(dest, hash))
                    return true;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                if (attempt == attempts)
                    return false;
            }

            // A partial file longer than expected cannot be resumed and is removed; Download
            // itself removes one at full length.
            if (File.Exists(dest) && new FileInfo(dest).Length > expected)
                TryDelete(dest);

            await Task.Delay(TimeSpan.FromSeconds(Math.Min(8, attempt * 2)), token);
        }

        return false;
    }

    private static async Task Download(HttpClient http, string url, string dest, long expected, Action<long> sent, CancellationToken token)
    {
        // A file at or past the expected size already failed the hash check, so it restarts from
        // zero; e.g. expected 1000 and 400 present sends Range bytes=400-.
        var have = File.Exists(dest) ? new FileInfo(dest).Length : 0L;
        if (have >= expected)
        {
            TryDelete(dest);
            have = 0;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (have > 0)
            request.Headers.Range = new RangeHeaderValue(have, null);

        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // 416 means the server cannot serve from this offset, so the partial is deleted and the
        // next attempt starts fresh.
        if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            TryDelete(dest);
            throw new IOException("The server could not resume that file.");
        }

        response.EnsureSuccessStatusCode();

        // A 200 reply to a Range request carries the whole file, so writing restarts from the
        // beginning.
        var append = response.StatusCode == System.Net.HttpStatusCode.PartialContent && have > 0;
        if (!append)
            have = 0;

        using var input = await response.Content.ReadAsStreamAsync(token);
        using var output = new FileStream(dest, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[64 * 1024];
        var count = have;
        // Reading stops at the expected size, so extra bytes from the server are not written.
        while (count < expected)
        {
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Each read gets its own 90-second window linked to the caller's token; a timeout
            // becomes an IOException that DownloadRetry retries, while caller cancellation passes
            // through.
            stall.CancelAfter(TimeSpan.FromSeconds(90));

            int read;
            try
            {
                read = await input.ReadAsync(buffer, stall.Token);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                throw new IOException("The download stalled.");
            }

            if (read <= 0)
                break;

            await output.WriteAsync(buffer.AsMemory(0, read), token);
            count += read;
            // The reported count is capped at the expected size, and at least 1, to keep progress
            // within range.
            sent(Math.Min(count, Math.Max(1L, expected)));
        }

        // A stream that ends early throws so DownloadRetry can resume from the bytes kept.
        if (count < expected)
            throw new IOException("The download was cut off.");
    }

    // A crash mid swap can leave the old client missing while this bundle still
    // matches the stamp, so the player's own launcher is checked as well.
    private static string BundleStamp => Path.Combine(InstallPaths.Dir, "bundle.sha256");

    /// <summary>
    /// Compares the trimmed stamp text with the manifest hash ignoring case; an unreadable stamp
    /// counts as no match.
    /// </summary>
    private static bool StampMatches(string hash)
    {
        try
        {
            return File.Exists(BundleStamp) && File.ReadAllText(BundleStamp).Trim().Equals(hash, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static void RememberStamp(string hash)
    {
        try
        {
            // A failed write is ignored; the next sync falls back to hashing the files.
            File.WriteAllText(BundleStamp, hash);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Every non-skipped file must lie inside the install folder and match its hash; a manifest
    /// with no files counts as a match.
    /// </summary>
    private static bool GameFilesMatch(PatchManifest manifest)
    {
        foreach (var file in manifest.Files)
        {
            if (Skip(file.Path))
                continue;

            var local = LocalPath(file.Path);
            if (local.Length == 0 || !SameHash(local, file.Sha256))
                return false;
        }

        return true;
    }

    /// <summary>
    /// False when the manifest lists no Quaririx.exe, which forces the bundle download.
    /// </summary>
    private static bool LauncherMatches(PatchManifest manifest)
    {
        var entry = manifest.Files.FirstOrDefault(file =>
            Path.GetFileName(file.Path).Equals("Quaririx.exe", StringComparison.OrdinalIgnoreCase));

        return entry != null && SameHash(InstallPaths.Exe, entry.Sha256);
    }

    /// <summary>
    /// False unless both files exist; their SHA-256 hashes are compared.
    /// </summary>
    private static bool SameFile(string left, string right)
    {
        if (!File.Exists(left) || !File.Exists(right))
            return false;

        using var a = File.OpenRead(left);
        using var b = File.OpenRead(right);
        return Convert.ToHexString(SHA256.HashData(a)).Equals(Convert.ToHexString(SHA256.HashData(b)), StringComparison.OrdinalIgnoreCase);
    }

    // The player's settings are never overwritten.
    private static bool Skip(string relative) =>
        Path.GetFileName(relative.Replace('/', Path.DirectorySeparatorChar))
            .Equals("settings.json", StringComparison.OrdinalIgnoreCase);

    // Paths that leave the install folder come back empty.
    private static string LocalPath(string relative)
    {
        // Full-path normalization resolves ".." before the prefix check, so "../x.dll" returns
        // empty; the appended separator stops a sibling such as "Game2" from matching a root
        // "Game".
        var root = Path.GetFullPath(InstallPaths.Dir);
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));

        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
               full.Equals(root, StringComparison.OrdinalIgnoreCase)
            ? full
            : "";
    }

    private static string FileUrl(string root, string name)
    {
        // Escaping each segment separately keeps slashes as separators, e.g. "data/my file.pak"
        // becomes "/file/data/my%20file.pak".
        var parts = name.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.EscapeDataString);

        return root + "/file/" + string.Join('/', parts);
    }

    /// <summary>
    /// A missing file or an empty expected hash is false; case is ignored because ToHexString
    /// yields uppercase hex.
    /// </summary>
    private static bool SameHash(string path, string expected)
    {
        if (!File.Exists(path) || expected.Length == 0)
            return false;

        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    private static int Percent(long done, long total)
    {
        // E.g. 250 of 1000 gives 25; a total of 0 gives 0.
        return total <= 0 ? 0 : (int)Math.Clamp(done * 100 / total, 0, 100);
    }

    /// <summary>
    /// Only IOException is swallowed; a file still in use simply stays.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException)
        {
        }
    }
}
