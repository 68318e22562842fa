using System.IO;

namespace BrideNex.Core;

/// <summary>Папка игры и её файлы.</summary>
public class GamePaths
{
    public string Root { get; }

    public GamePaths(string root) =>
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));

    public string Exe => Path.Combine(Root, "WE9LEK.exe");
    public string KitserverDir => Path.Combine(Root, "kitserver");
    public string KloadCfg => Path.Combine(KitserverDir, "kload.cfg");
    public string NetworkCfg => Path.Combine(KitserverDir, "network.cfg");
    public string LodmixerDat => Path.Combine(KitserverDir, "lodmixer.dat");
    public string GdbDir => Path.Combine(KitserverDir, "GDB");
    /// <summary>Отсюда afs2fs берёт файлы вместо содержимого архивов игры.</summary>
    public string KitserverDatDir => Path.Combine(KitserverDir, "dat");
    public string CommentaryAfs => Path.Combine(Root, "dat", "K_SOUND.AFS");
    /// <summary>Материалы только для лаунчера лежат в папках с подчёркиванием, как _default.</summary>
    public string CommentaryDir => Path.Combine(Root, "_commentary");
    public string FontsDir => Path.Combine(Root, "_fonts");
    public string IconsDir => Path.Combine(Root, "_icons");

    /// <summary>Есть WE9LEK.exe и kitserver.</summary>
    public bool LooksValid => File.Exists(Exe) && Directory.Exists(KitserverDir);

    public bool IsInsideRoot(string path) =>
        Path.GetFullPath(path).StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>Сохранённая папка, иначе папка самого лаунчера; null — игры нет ни там, ни там.</summary>
    public static GamePaths? Detect(string? savedPath)
    {
        foreach (var dir in new[] { savedPath, AppContext.BaseDirectory })
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
            var game = new GamePaths(dir);
            if (game.LooksValid) return game;
        }
        return null;
    }
}
