/*
 * Holds the launcher's per-user settings as a plain object that System.Text.Json writes to
 * settings.json in a BrideNex folder under local application data. Load and Save both swallow
 * every error. A missing, unreadable or malformed file gives default settings, and a failed write
 * is lost without notice. Property names serve as JSON keys, so renaming a property drops its
 * stored value on the next load.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrideNex.Core;

/// <summary>Локальные настройки лаунчера (%LOCALAPPDATA%\BrideNex\settings.json).</summary>
public class LocalSettings
{
    public string? GamePath { get; set; }
    public string? ServerId { get; set; }
    public string? RosterId { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool ManualResolution { get; set; }
    public int InternalWidth { get; set; }
    public int InternalHeight { get; set; }
    /// <summary>
    /// The nullable types tell "never set" apart from a stored value, so callers can fall back to
    /// their own default.
    /// </summary>
    public int? CameraZoom { get; set; }
    public bool? StadiumClipping { get; set; }
    public bool? StadiumRoof { get; set; }
    /// <summary>Выбранный вариант шрифта.</summary>
    public string? Font { get; set; }
    /// <summary>Выбранный вариант иконок стадиона.</summary>
    public string? Icons { get; set; }
    /// <summary>Выбранный вариант комментария.</summary>
    public string? Commentary { get; set; }

    public string? AccountLogin { get; set; }
    public string? AccountSecret { get; set; }
    /// <summary>Версия раздачи, установленная последней.</summary>
    public string? LastManifestVersion { get; set; }
    public List<string> DisabledModules { get; set; } = new();
    /// <summary>Закрыть лаунчер после старта игры.</summary>
    public bool CloseOnLaunch { get; set; } = true;

    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrideNex");
    private static string FilePath => Path.Combine(Dir, "settings.json");

    public static LocalSettings Load()
    {
        try
        {
            // An empty file or a literal null deserializes to null, which the ?? turns into fresh
            // defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(FilePath)) ?? new LocalSettings();
        }
        catch { }
        return new LocalSettings();
    }

    public void Save()
    {
        try
        {
            // The folder may not exist on the first save. CreateDirectory is a no-op when it does
            // exist.
            Directory.CreateDirectory(Dir);
            // Rewrites the whole file with every property on each save.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
