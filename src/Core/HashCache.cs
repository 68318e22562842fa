/*
 * Keeps SHA-256 sums of game files keyed by their manifest relative path and stores them as JSON.
 * The constructor loads the file once. Lookup returns a stored sum only while the file's length
 * and last write time in UTC ticks still match. Store and Forget change only the in-memory map,
 * and nothing reaches disk until Save. Every access to the map goes through one lock.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrideNex.Core;

/// <summary>
/// Суммы sha256 файлов игры по относительному пути манифеста (%LOCALAPPDATA%\BrideNex\hashes.json).
/// Запись верна, пока у файла те же размер и время изменения.
/// </summary>
public class HashCache
{
    /// <summary>
    /// One record per file; WriteTicks holds LastWriteTimeUtc.Ticks at the time the sum was taken.
    /// </summary>
    private sealed class Entry
    {
        public long Size { get; set; }
        public long WriteTicks { get; set; }
        public string? Hash { get; set; }
    }

    private readonly string _path;
    private readonly object _lock = new();
    /// <summary>
    /// Keys ignore case and pass through Key, so "Dat\\a.afs" and "dat/a.afs" refer to the same
    /// entry.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public HashCache(string path)
    {
        _path = path;
        try
        {
            // Loaded keys are normalized too, so a stored key with backslashes still matches later
            // lookups.
            if (File.Exists(path))
                foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path)) ?? new())
                    _entries[Key(kv.Key)] = kv.Value;
        }
        catch { _entries.Clear(); }   // битый файл — начинаем с пустого
    }

    public static HashCache Default() => new(Path.Combine(LocalSettings.Dir, "hashes.json"));

    private static string Key(string relPath) => relPath.Replace('\\', '/');

    /// <summary>Сумма из кэша, если файл с тех пор не менялся; иначе null.</summary>
    public string? Lookup(string relPath, FileInfo file)
    {
        // Example: stored Size 100 and WriteTicks T; a file of 100 bytes written at T returns the
        // hash, and one touched later returns null, so the caller rehashes.
        lock (_lock)
            return _entries.TryGetValue(Key(relPath), out var e)
                   && e.Size == file.Length && e.WriteTicks == file.LastWriteTimeUtc.Ticks ? e.Hash : null;
    }

    public void Store(string relPath, FileInfo file, string hash)
    {
        lock (_lock)
            _entries[Key(relPath)] = new Entry { Size = file.Length, WriteTicks = file.LastWriteTimeUtc.Ticks, Hash = hash };
    }

    public void Forget(string relPath)
    {
        lock (_lock) _entries.Remove(Key(relPath));
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string json;
            // Only serialization happens under the lock; the disk write runs outside it.
            lock (_lock) json = JsonSerializer.Serialize(_entries);
            // Write errors are swallowed, so a failed save only means the lost sums are computed
            // again next time.
            File.WriteAllText(_path, json);
        }
        catch { }
    }

    public static string ComputeFile(string path)
    {
        // Read with a 1 MiB buffer; FileShare.Read lets other readers open the file meanwhile.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        return Hex(SHA256.HashData(fs));
    }

    /// <summary>
    /// Lowercase hex, 64 characters for a SHA-256 sum.
    /// </summary>
    public static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
