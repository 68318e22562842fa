/*
 * Reads and edits the 41-byte lodmixer.dat: byte 32 holds the crowd flag and bytes 33 to 37 hold
 * five detail levels from 0 to 4. Read checks the size and the level range, matches the levels
 * against the presets, and returns a State that keeps the raw bytes. Apply patches a copy of those
 * bytes and writes only when something changed, making a one-time backup before the write. It then
 * updates the same State in place, so later Apply calls compare against what is on disk. All bytes
 * outside those six are carried through unchanged.
 */
using System.IO;

namespace BrideNex.Core;

/// <summary>
/// Детализация моделей и зрители на дальних камерах — lodmixer.dat.
///
/// Файл ровно 41 байт: флаг зрителей на всех камерах по смещению 32,
/// пять уровней детализации со смещения 33.
/// Значение 0 — самая высокая детализация, 4 — самая низкая.
/// </summary>
public class LodPreset
{
    public string Name { get; set; }
    public string Hint { get; set; }
    /// <summary>Пять уровней детализации, каждый от 0 до 4.</summary>
    public byte[] Levels { get; set; }

    public override string ToString() => Name;
}

public static class LodMixer
{
    public class State
    {
        public byte[] Raw { get; set; }
        /// <summary>null — уровни в файле не совпали ни с одним профилем.</summary>
        public LodPreset? Preset { get; set; }
        public bool CrowdOnAllCameras { get; set; }
    }

    private const int FileSize = 41;
    private const int OffCrowd = 32;
    /// <summary>
    /// 33 + 5 = 38, so levels end at byte 37 and bytes 38 to 40 are never touched.
    /// </summary>
    private const int OffLod = 33;
    private const int LodCount = 5;

    /// <summary>
    /// Matching needs all five levels to be equal. For example, a file with {0,0,0,1,1} maps to the
    /// second preset, while {0,0,1,1,1} matches none and leaves Preset null.
    /// </summary>
    public static readonly List<LodPreset> Presets = new()
    {
        new LodPreset
        {
            Name = "Максимальная",
            Hint = "Подробные модели и большие текстуры на всех планах. Так собрана раздача.",
            Levels = new byte[] { 0, 0, 0, 0, 0 }
        },
        new LodPreset
        {
            Name = "Высокая",
            Hint = "Подробные модели вблизи, попроще — на дальних камерах.",
            Levels = new byte[] { 0, 0, 0, 1, 1 }
        },
        new LodPreset
        {
            Name = "Как в игре",
            Hint = "Исходная логика движка. Модели упрощаются рано — отсюда лысины и мыло на форме.",
            Levels = new byte[] { 0, 1, 2, 3, 4 }
        },
        new LodPreset
        {
            Name = "Минимальная",
            Hint = "Самые простые модели везде. Для слабых машин, если не хватает кадров.",
            Levels = new byte[] { 4, 4, 4, 4, 4 }
        },
    };

    /// <summary>Возвращает null — файла нет, размер не тот или уровни вне 0..4.</summary>
    public static State? Read(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        byte[] b;
        try { b = File.ReadAllBytes(path); } catch { return null; }
        if (b.Length != FileSize) return null;

        var levels = new byte[LodCount];
        Array.Copy(b, OffLod, levels, 0, LodCount);
        // A single level above 4 rejects the whole file, so Read returns null rather than a
        // partial state.
        foreach (var v in levels)
            if (v > 4) return null;

        return new State
        {
            Raw = b,
            Preset = Presets.Find(p => Same(p.Levels, levels)),
            CrowdOnAllCameras = b[OffCrowd] != 0,
        };
    }

    /// <returns>true — файл записан</returns>
    public static bool Apply(string path, State state, LodPreset? preset, bool crowd)
    {
        // Needs a State from Read. Without its 41 raw bytes there is nothing to patch.
        if (state?.Raw == null || state.Raw.Length != FileSize) return false;

        var b = (byte[])state.Raw.Clone();
        // A null preset keeps the levels already in the file, so only the crowd flag can change.
        if (preset != null)
            Array.Copy(preset.Levels, 0, b, OffLod, LodCount);
        b[OffCrowd] = (byte)(crowd ? 1 : 0);

        // If nothing differs across all 41 bytes, Apply returns false without making a backup or a
        // write.
        if (Same(b, state.Raw)) return false;

        // The backup runs before the first write and is never overwritten, so it keeps the
        // earliest contents of the file.
        BackupOnce(path);
        // A write failure is not caught. It propagates before the state is updated, so the state
        // still matches the old file.
        File.WriteAllBytes(path, b);
        state.Raw = b;
        // With a null preset the previous match stays, since the levels did not change.
        state.Preset = preset ?? state.Preset;
        state.CrowdOnAllCameras = crowd;
        return true;
    }

    private static void BackupOnce(string path)
    {
        try
        {
            var bak = path + ".launcher.bak";
            // A failed copy is swallowed, and the write goes ahead without a backup.
            if (!File.Exists(bak)) File.Copy(path, bak);
        }
        catch { }
    }

    private static bool Same(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }
}
