using System.IO;

namespace BrideNex.Core;

/// <summary>
/// Строки конфигов модулей, которые задаёт удалённый конфиг:
/// ключи добавляются или заменяются, лишние снимаются.
/// </summary>
public static class ManagedKeys
{
    /// <summary>Ключи, которые ведёт сам лаунчер; удалённый конфиг их не меняет.</summary>
    public static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "network.server", "network.stun-server",
        // Разрешение экрана задаётся настройками лаунчера.
        "dx.fullscreen.width", "dx.fullscreen.height",
        "internal.resolution.width", "internal.resolution.height",
    };

    /// <summary>Применить keys. Ключи из Reserved игнорируются.</summary>
    public static Result Apply(string path, IDictionary<string, string> keys, IEnumerable<string>? remove = null)
    {
        var r = new Result();
        // Nothing to apply or no file gives an empty Result with Changed false. An empty but
        // non-null remove list still loads the file.
        if (((keys == null || keys.Count == 0) && remove == null) || !File.Exists(path)) return r;

        var cfg = CfgFile.Load(path);
        // Called before any edit.
        cfg.BackupOnce();

        var incoming = keys ?? new Dictionary<string, string>();

        // Сначала снять лишнее; ключ, который тут же задаётся заново, не трогаем.
        foreach (var k in remove ?? Array.Empty<string>())
        {
            // A key listed both for removal and in keys is not removed; it is set to the new value
            // below.
            if (string.IsNullOrWhiteSpace(k) || incoming.ContainsKey(k)) continue;
            // Reserved keys are reported in Skipped and never touched.
            if (Reserved.Contains(k)) { r.Skipped.Add(k); continue; }
            cfg.RemoveKey(k);
            r.Removed.Add(k);
        }

        foreach (var kv in incoming)
        {
            if (string.IsNullOrWhiteSpace(kv.Key)) continue;
            if (Reserved.Contains(kv.Key)) { r.Skipped.Add(kv.Key); continue; }
            // A null value is written as an empty string.
            cfg.SetValue(kv.Key, kv.Value ?? "");
            r.Applied.Add(kv.Key);
        }

        // The file is saved only if some edit actually changed it, and Changed reports exactly
        // that.
        if (cfg.Dirty) { cfg.Save(); r.Changed = true; }
        return r;
    }

    public class Result
    {
        public List<string> Applied { get; } = new();
        public List<string> Removed { get; } = new();
        public List<string> Skipped { get; } = new();
        public bool Changed { get; set; }
    }
}
