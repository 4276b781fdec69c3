/*
 * Finds, deletes and installs model folders under a models root derived from the configured model
 * directory. Scan takes the folders ModelCatalog reports and totals each one's files and bytes on
 * disk. It marks as active the one whose path matches the configured directory. DownloadAsync
 * fetches an archive into the temp folder, unpacks it with the system tar.exe into a staging
 * folder, then copies the first extracted directory into the root under the spec's folder name.
 * The fetch probes the server with HEAD and uses parallel ranged GETs into a preallocated file
 * when it can, otherwise one plain stream.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using Lorbeza.Core;

namespace Lorbeza.App;

/// Scans the models directory and downloads published models into it.
public sealed class ModelLibrary
{
    /// <summary>
    /// One static instance is reused by HEAD probes, segment GETs and single-stream downloads.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Number of parallel ranged requests; the last one also takes the remainder of total divided
    /// by this value.
    /// </summary>
    private const int DownloadSegments = 8;

    /// Parent of the configured model directory, or "Models" under the data directory.
    public static string ModelsRoot(AppConfig config) =>
        Directory.GetParent(config.ModelDirectory.TrimEnd(Path.DirectorySeparatorChar))?.FullName
        ?? Path.Combine(AppConfig.DataDirectory, "Models");

    /// Installed models found under the models root.
    public static IReadOnlyList<InstalledModel> Scan(AppConfig config)
    {
        var root = ModelsRoot(config);
        var models = new List<InstalledModel>();
        // ModelCatalog decides which subfolders count as models; each is then measured here by
        // walking all its files recursively.
        foreach (var m in ModelCatalog.Scan(root))
        {
            long size = 0;
            int files = 0;
            // An IOException while enumerating stops the count for that model but keeps what was
            // tallied so far, and the model is still listed; one unreadable file only drops its
            // own length from the size.
            try
            {
                foreach (var file in Directory.EnumerateFiles(m.Directory, "*", SearchOption.AllDirectories))
                {
                    files++;
                    try { size += new FileInfo(file).Length; } catch (IOException) { }
                }
            }
            catch (IOException) { }

            // Active is a case-insensitive string comparison with the configured model directory,
            // with no path normalisation.
            models.Add(new InstalledModel(m.Name, m.Directory, m.Type, size, files,
                string.Equals(m.Directory, config.ModelDirectory, StringComparison.OrdinalIgnoreCase)));
        }
        return models;
    }

    /// True when the model's published folder is already on disk.
    public static bool IsInstalled(AppConfig config, ModelDownloadSpec spec) =>
        Scan(config).Any(m => string.Equals(m.Name, spec.FolderName, StringComparison.OrdinalIgnoreCase));

    /// Deletes a model. Refuses the active one and anything outside the models directory.
    public static void Delete(AppConfig config, InstalledModel model)
    {
        // Checked first, so the model in use is refused whatever its location.
        if (model.Active) { throw new IOException("Нельзя удалить активную модель — сначала выберите другую."); }
        // Both paths are made absolute so segments such as ".." are resolved before the prefix
        // check.
        var root = Path.GetFullPath(ModelsRoot(config));
        var target = Path.GetFullPath(model.Directory);
        // Rejects paths not beginning with the root and also the root itself, so a record pointing
        // at the models root cannot wipe every model.
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || string.Equals(target, root, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException($"Отказано: каталог «{model.Directory}» вне каталога моделей.");
        }
        // A folder that is already gone is not an error; deletion is recursive.
        if (Directory.Exists(target)) { Directory.Delete(target, true); }
    }

    /// Downloads a model archive and unpacks it into the models directory. Maps onto the explicit
    /// segmented-download flow: parallel ranged GETs into a preallocated file, falling back to a
    /// single stream when the server won't do ranges.
    public static async Task<InstalledModel> DownloadAsync(AppConfig config, ModelDownloadSpec spec, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        var root = ModelsRoot(config);
        Directory.CreateDirectory(root);
        // Archive and staging names depend only on spec.Id, so a repeated download of the same
        // model reuses and overwrites them.
        var tempArchive = Path.Combine(Path.GetTempPath(), $"lorbeza-model-{spec.Id}.tar.bz2");
        var staging = Path.Combine(Path.GetTempPath(), $"lorbeza-model-{spec.Id}-extract");

        try
        {
            await DownloadArchiveAsync(spec, tempArchive, progress, cancellationToken);

            // Leftovers from an earlier run are cleared so only this archive's contents end up in
            // staging.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }
            Directory.CreateDirectory(staging);
            // Uses tar.exe from the Windows system folder; extraction lands in staging through
            // WorkingDirectory, and the archive path goes in as an ArgumentList item so spaces
            // need no quoting.
            var tar = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
            var tarInfo = new ProcessStartInfo
            {
                FileName = tar,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = staging,
            };
            tarInfo.ArgumentList.Add("-xf");
            tarInfo.ArgumentList.Add(tempArchive);
            using (var process = Process.Start(tarInfo) ?? throw new IOException("tar.exe не запустился"))
            {
                // Cancelling throws out of this wait; the tar process itself is not killed here.
                await process.WaitForExitAsync(cancellationToken);
                if (process.ExitCode != 0)
                {
                    // stderr is read only on failure, to carry tar's message in the exception.
                    var err = await process.StandardError.ReadToEndAsync(cancellationToken);
                    throw new IOException($"tar вернул код {process.ExitCode}: {err}");
                }
            }

            // Only the first top-level directory of the archive is used; an archive with no
            // directory at its top fails here.
            var extracted = Directory.EnumerateDirectories(staging).FirstOrDefault()
                            ?? throw new IOException("в архиве нет каталога модели");
            var target = Path.Combine(root, spec.FolderName);
            // An existing install under the same folder name is deleted first, so old files don't
            // mix with new ones.
            if (Directory.Exists(target)) { Directory.Delete(target, true); }
            // Copying works even when the temp folder and the models root are on different
            // volumes, where Directory.Move would throw.
            CopyDirectory(extracted, target);
            try { Directory.Delete(extracted, true); } catch (IOException) { }

            // Download progress is capped at 0.99, so 1.0 is reported only here, after extraction
            // and copy.
            progress?.Report(1.0);
            // Size comes from the spec, not the disk: SizeMb 200 gives 209,715,200 bytes. The file
            // count is fixed at 1 and the model is not marked active.
            return new InstalledModel(spec.FolderName, target, spec.Type, spec.SizeMb * 1024L * 1024L, 1, false);
        }
        finally
        {
            // Runs on success, failure and cancellation; IOExceptions are swallowed so cleanup
            // cannot replace the original exception.
            try { if (File.Exists(tempArchive)) { File.Delete(tempArchive); } } catch (IOException) { }
            try { if (Directory.Exists(staging)) { Directory.Delete(staging, true); } } catch (IOException) { }
        }
    }

    /// <summary>
    /// Recursive copy that creates missing folders at each level and overwrites files of the same
    /// name.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        }
        foreach (var dir in Directory.EnumerateDirectories(source))
        {
            CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
        }
    }

    /// Tries the segmented ranged download, then single-stream. Used internally by DownloadAsync.
    internal static async Task DownloadArchiveAsync(ModelDownloadSpec spec, string destination, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // Both keep these defaults when the HEAD probe fails, errors or times out, which forces
        // the single-stream path.
        long total = 0;
        bool ranges = false;

        try
        {
            using var probe = new HttpRequestMessage(HttpMethod.Head, spec.Url);
            using var head = await Http.SendAsync(probe, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (head.IsSuccessStatusCode)
            {
                // A missing Content-Length yields 0, which also rules out segmenting.
                total = head.Content.Headers.ContentLength ?? 0;
                ranges = head.Headers.AcceptRanges.Any(value => string.Equals(value, "bytes", StringComparison.OrdinalIgnoreCase));
            }
        }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) { }

        // Segmenting needs a known size over 8 MiB and an Accept-Ranges value of "bytes"; above
        // that size each of the eight parts is at least 1 MiB.
        if (total > 8L * 1024 * 1024 && ranges)
        {
            try
            {
                await SegmentedDownloadAsync(spec.Url, destination, total, progress, cancellationToken);
                return;
            }
            catch (Exception)
            {
                // Any failure of the segmented attempt discards the partial file and falls through
                // to a full single-stream download from byte 0.
                try { if (File.Exists(destination)) { File.Delete(destination); } } catch (IOException) { }
            }
        }

        await SingleStreamDownloadAsync(spec, destination, progress, cancellationToken);
    }

    private static async Task SegmentedDownloadAsync(string url, string destination, long total,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // The file is sized to the full length up front so each segment can write at its own
        // offset through the shared handle. The file stays open until every segment finishes.
        await using var file = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.Write);
        file.SetLength(total);
        var handle = file.SafeFileHandle;
        // One byte counter per segment, summed for progress.
        var segments = new long[DownloadSegments];

        var partSize = total / DownloadSegments;
        var parts = new Task[DownloadSegments];
        for (var i = 0; i < DownloadSegments; i++)
        {
            // Example: a total of 10,000,003 gives partSize 1,250,000. Segment 0 covers bytes 0 to
            // 1,249,999, and the last covers 8,750,000 to 10,000,002, taking the 3 leftover bytes;
            // ranges are inclusive.
            var start = i * partSize;
            var end = i == DownloadSegments - 1 ? total - 1 : start + partSize - 1;
            parts[i] = DownloadSegmentAsync(url, handle, start, end, i, segments, total, progress, cancellationToken);
        }
        // WhenAll waits for every segment and then rethrows a failure, which sends the caller to
        // the single-stream fallback.
        await Task.WhenAll(parts);
    }

    private static async Task DownloadSegmentAsync(string url, SafeFileHandle handle, long start, long end, int index,
        long[] counters, long total, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Range = new RangeHeaderValue(start, end);
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // Only 206 is accepted; a 200 response would carry the whole file from byte 0 into this
        // segment's offset range.
        if (response.StatusCode != System.Net.HttpStatusCode.PartialContent)
        {
            throw new IOException($"сервер не поддерживает докачку сегмента (код {(int)response.StatusCode})");
        }

        var buffer = new byte[81920];
        var position = start;
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
        {
            // Positional writes need no seek, so segments write concurrently without sharing a
            // stream position.
            await RandomAccess.WriteAsync(handle, buffer.AsMemory(0, read), position, cancellationToken);
            position += read;
            counters[index] += read;
            if (progress is not null)
            {
                // Progress is the sum of all segment counters over the total, held at 0.99 at most
                // until the caller reports completion.
                progress.Report(Math.Min(0.99, (double)counters.Sum() / total));
            }
        }
    }

    private static async Task SingleStreamDownloadAsync(ModelDownloadSpec spec, string destination,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        await using var source = await Http.GetStreamAsync(spec.Url, cancellationToken);
        await using var target = File.Create(destination);
        var buffer = new byte[81920];
        // The expected size comes from the spec, since this path may run without a known
        // Content-Length.
        var total = spec.SizeMb * 1024 * 1024;
        long copied = 0;
        int read;
        while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            copied += read;
            if (progress is not null)
            {
                // If the archive is larger than the spec says, the ratio passes 1 and the cap
                // holds it at 0.99.
                progress.Report(Math.Min(0.99, (double)copied / total));
            }
        }
    }
}
