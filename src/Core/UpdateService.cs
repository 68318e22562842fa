/*
 * Compares the game folder with a manifest from the server and brings the folder into line with
 * it. FetchConfigAsync and FetchManifestAsync read JSON. BuildPlan walks the manifest's files and
 * then its PruneDirs to produce an UpdatePlan of downloads and deletions with totals. ApplyAsync
 * carries out that plan item by item through DownloadToFileAsync. The shared HashCache is read
 * while planning and updated after each delete or verified download, but this class never calls
 * Save on it.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace BrideNex.Core;

/// <summary>Сверка папки игры с манифестом раздачи и докачка отличий.</summary>
public class UpdateService
{
    /// <summary>
    /// Temporary download files carry this suffix next to their targets; CleanupLegacyTrash deletes
    /// any that remain.
    /// </summary>
    private const string PartSuffix = ".pm5part";
    private static readonly string[] Units = { "Б", "КБ", "МБ", "ГБ" };
    /// <summary>
    /// Property names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly GamePaths _game;
    private readonly HttpClient _http;
    private readonly HashCache _cache;

    public UpdateService(GamePaths game, HttpClient http, HashCache cache)
    {
        _game = game;
        _http = http;
        _cache = cache;
    }

    /// <summary>812 Б, 1,5 КБ, 15,3 ГБ.</summary>
    public static string Human(long bytes)
    {
        // Example: 1536 gives 1.5 after one division, shown as "1,5 КБ" in a culture with a
        // decimal comma; units stop at ГБ, so 2 TiB shows as "2048 ГБ".
        double v = bytes;
        int u = 0;
        while (Math.Abs(v) >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
        return v.ToString("0.#", CultureInfo.CurrentCulture) + " " + Units[u];
    }

    /// <summary>Адрес файла раздачи: сегменты пути экранируются (в именах бывают пробелы).</summary>
    public static string CombineUrl(string baseUrl, string relPath) =>
        baseUrl.TrimEnd('/') + "/" + string.Join("/", relPath.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));

    public Task<RemoteConfig> FetchConfigAsync(string url, CancellationToken ct) => GetJsonAsync<RemoteConfig>(url, ct);

    public Task<Manifest> FetchManifestAsync(string url, CancellationToken ct) => GetJsonAsync<Manifest>(url, ct);

    private async Task<T> GetJsonAsync<T>(string url, CancellationToken ct)
    {
        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        // A non-success status throws before any parsing is attempted.
        resp.EnsureSuccessStatusCode();
        await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // A body that deserializes to null, such as the literal null, becomes
        // InvalidDataException.
        return await JsonSerializer.DeserializeAsync<T>(s, Json, ct).ConfigureAwait(false)
               ?? throw new InvalidDataException("пустой ответ сервера: " + url);
    }

    /// <summary>
    /// Что скачать (нет файла, другой размер или сумма) и что удалить (лишнее в PruneDirs, кроме Keep).
    /// deep — суммы считаются заново, без кэша.
    /// </summary>
    public UpdatePlan BuildPlan(Manifest manifest, bool deep, IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        var plan = new UpdatePlan { Manifest = manifest };
        // Normalized manifest paths, so the prune pass never deletes a file that the manifest
        // lists.
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var reporter = new ThrottledProgress(progress);
        // With an empty manifest the loop never runs, so the division in the progress report never
        // sees a zero count.
        int count = manifest.Files.Count, checkedFiles = 0;

        foreach (var f in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            checkedFiles++;
            // The lambda runs only when the throttle lets a report through, and it reads
            // checkedFiles at that moment.
            reporter.Report(() => new ProgressInfo
            {
                Text = $"Проверка файлов… {checkedFiles} из {count}",
                Value = (double)checkedFiles / count,
            });
            // An entry without a path still counts toward progress but is otherwise skipped.
            if (string.IsNullOrEmpty(f.P)) continue;
            listed.Add(Normalize(f.P));

            var fi = new FileInfo(FullPath(f.P));
            // Checks run from cheap to costly: existence, then size, then the sum; a 10-byte file
            // listed as 12 bytes gets "другой размер" without being read.
            string? reason = !fi.Exists ? "нет файла"
                : fi.Length != f.S ? "другой размер"
                : !string.Equals(HashOf(f.P, fi, deep), f.H, StringComparison.OrdinalIgnoreCase) ? "другая сумма"
                : null;
            if (reason is not null)
                plan.Items.Add(new PlanItem { Action = PlanAction.Download, RelPath = f.P, Size = f.S, Hash = f.H, Reason = reason });
        }

        // A Keep entry may name a file or a folder; the "/" added in the prefix test keeps
        // "maps/x" for "maps" but not "maps2/x".
        var keep = manifest.Keep.Select(Normalize).ToList();
        foreach (var dir in manifest.PruneDirs)
        {
            var full = FullPath(dir);
            if (!Directory.Exists(full)) continue;
            foreach (var file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                // Made relative to the game root so it compares with manifest paths.
                var rel = Normalize(Path.GetRelativePath(_game.Root, file));
                if (listed.Contains(rel)
                    || keep.Any(k => rel.Equals(k, StringComparison.OrdinalIgnoreCase)
                                     || rel.StartsWith(k + "/", StringComparison.OrdinalIgnoreCase)))
                    continue;
                // A deletion records the current length, which does not count toward
                // TotalDownloadBytes.
                plan.Items.Add(new PlanItem { Action = PlanAction.Delete, RelPath = rel, Size = new FileInfo(file).Length, Reason = "нет в раздаче" });
            }
        }

        var downloads = plan.Items.Where(i => i.Action == PlanAction.Download).ToList();
        plan.DownloadCount = downloads.Count;
        // Every item that is not a download is a delete.
        plan.DeleteCount = plan.Items.Count - downloads.Count;
        plan.TotalDownloadBytes = downloads.Sum(i => i.Size);
        return plan;
    }

    private string HashOf(string relPath, FileInfo file, bool deep)
    {
        // deep skips the lookup but still stores the fresh sum, which refreshes the cache.
        if (!deep && _cache.Lookup(relPath, file) is { } cached) return cached;
        var hash = HashCache.ComputeFile(file.FullName);
        _cache.Store(relPath, file, hash);
        return hash;
    }

    /// <summary>
    /// Выполняет план: файл качается в .pm5part рядом, проверяется по сумме и встаёт на место.
    /// Ошибки отдельных файлов собираются, остальные файлы обновляются; в конце — UpdateFailedException.
    /// </summary>
    public async Task ApplyAsync(UpdatePlan plan, string baseUrl, IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        var failures = new List<string>();
        var blocked = new List<string>();
        var reporter = new ThrottledProgress(progress);
        // done grows in the onBytes callback across all items, since items run one after another.
        long done = 0, total = plan.TotalDownloadBytes;

        foreach (var item in plan.Items)
        {
            // Cancellation propagates at once; any other error is recorded for this item and the
            // loop moves on.
            try
            {
                var file = FullPath(item.RelPath);
                if (item.Action == PlanAction.Delete)
                {
                    File.Delete(file);
                    // The entry is dropped so no stale sum outlives the file.
                    _cache.Forget(item.RelPath);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Downloading into a separate file leaves the existing file untouched until the
                // new one passes the sum check.
                var part = file + PartSuffix;
                try
                {
                    await DownloadToFileAsync(_http, CombineUrl(baseUrl, item.RelPath), part, n =>
                    {
                        // Math.Max guards a plan whose total is zero bytes.
                        done += n;
                        reporter.Report(() => new ProgressInfo
                        {
                            Text = $"Загрузка… {Human(done)} из {Human(total)}",
                            Value = (double)done / Math.Max(1, total),
                        });
                    }, ct).ConfigureAwait(false);
                    var hash = HashCache.ComputeFile(part);
                    if (!string.Equals(hash, item.Hash, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("контрольная сумма не сошлась");
                    // The target is replaced only after the sum matched.
                    File.Move(part, file, overwrite: true);
                    // The verified sum is stored with the new file's size and time, so the next
                    // plan need not reread it.
                    _cache.Store(item.RelPath, new FileInfo(file), hash);
                }
                finally
                {
                    // Removes the part file whether the download failed or the sum did not match;
                    // after a successful move it is already gone, and errors here are ignored.
                    try { if (File.Exists(part)) File.Delete(part); } catch { }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Recorded as "path: message" for UpdateFailedException.
                failures.Add(item.RelPath + ": " + ex.Message);
                // Windows: 0x800700E1 — найден вирус, 0x800700E2 — файл удалён антивирусом.
                if (ex is IOException && (uint)ex.HResult is 0x800700E1 or 0x800700E2)
                    blocked.Add(item.RelPath);
            }
        }

        // Thrown only after every item was tried, so the files that succeeded stay updated.
        if (failures.Count > 0) throw new UpdateFailedException(failures, blocked);
    }

    /// <summary>Скачивает адрес в файл, сообщая размер каждого полученного куска.</summary>
    internal static async Task DownloadToFileAsync(HttpClient http, string url, string dest,
                                                   Action<long> onBytes, CancellationToken ct)
    {
        // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
        // first.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        await using var net = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileMode.Create truncates any earlier file, and the stream uses asynchronous I/O.
        await using var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
        var buf = new byte[65536];
        int n;
        while ((n = await net.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            await fs.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            // Called after each chunk is written, with that chunk's byte count.
            onBytes(n);
        }
    }

    /// <summary>Удаляет .pm5part, оставшиеся от прерванной копии или загрузки.</summary>
    public void CleanupLegacyTrash()
    {
        try
        {
            // IgnoreInaccessible skips folders that cannot be read, and any failure of the whole
            // walk is swallowed.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            foreach (var file in Directory.EnumerateFiles(_game.Root, "*" + PartSuffix, options))
                try { File.Delete(file); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Splitting on both separators and dropping empty parts turns "/a//b\\c" into Root\a\b\c, and
    /// a leading slash cannot make the path rooted and discard Root.
    /// </summary>
    private string FullPath(string relPath) =>
        Path.Combine(_game.Root, Path.Combine(relPath.Split('/', '\\', StringSplitOptions.RemoveEmptyEntries)));

    /// <summary>
    /// Example: "\\dat\\x\\" becomes "dat/x".
    /// </summary>
    private static string Normalize(string relPath) => relPath.Replace('\\', '/').Trim('/');
}
