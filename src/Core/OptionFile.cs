using System.IO;

namespace BrideNex.Core;

/// <summary>
/// Файл настроек игры KONAMI-WIN32WE9KOPT.
///
/// Эталон лежит в раздаче (_default). Игроку он копируется в папки сохранений
/// в «Документах», только если своего файла у него ещё нет.
/// </summary>
public static class OptionFile
{
    public const string FileName = "KONAMI-WIN32WE9KOPT";

    private const string SaveRelative = "KONAMI\\Winning Eleven 9 LIVEWARE EVOLUTION\\save";

    /// <summary>Эталонный файл внутри папки раздачи.</summary>
    public const string SourceRelative = "_default\\" + FileName;

    /// <summary>Папка сохранений игры в «Документах».</summary>
    public static string SaveRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), SaveRelative);

    /// <summary>Разложить эталонный файл по папкам сохранений, если у игрока его нет.</summary>
    public static Result Ensure(GamePaths game, string? saveRootOverride = null)
    {
        var r = new Result();
        try
        {
            var reference = Path.Combine(game.Root, SourceRelative);
            if (!File.Exists(reference)) { r.Skipped = "в раздаче нет эталонного файла"; return r; }

            var saveRoot = saveRootOverride ?? SaveRoot;
            // If any save subfolder already has the file, nothing is copied anywhere, even into
            // subfolders that lack it.
            if (Directory.Exists(saveRoot) &&
                Directory.EnumerateDirectories(saveRoot).Any(d => File.Exists(Path.Combine(d, FileName))))
            { r.Skipped = "у игрока уже есть свой option-файл"; return r; }

            // Targets are existing subfolders plus folder1 and folder2. Paths are compared
            // ignoring case, so an existing "Folder1" is not added twice.
            var targets = new List<string>();
            if (Directory.Exists(saveRoot))
                targets.AddRange(Directory.EnumerateDirectories(saveRoot));
            foreach (var d in DefaultFolders)
            {
                var path = Path.Combine(saveRoot, d);
                if (!targets.Any(t => string.Equals(t, path, StringComparison.OrdinalIgnoreCase)))
                    targets.Add(path);
            }

            foreach (var dir in targets)
            {
                Directory.CreateDirectory(dir);
                var dst = Path.Combine(dir, FileName);
                if (!File.Exists(dst))
                {
                    // Never overwrites an existing file; an existing one is left alone and not
                    // listed in Targets.
                    File.Copy(reference, dst, false);
                    r.Targets.Add(dst);
                }
            }
            // True only when at least one copy was made.
            r.Installed = r.Targets.Count > 0;
        }
        catch (Exception ex) { r.Skipped = ex.Message; }
        return r;
    }

    private static readonly string[] DefaultFolders = { "folder1", "folder2" };

    public class Result
    {
        public bool Installed { get; set; }
        public string? Skipped { get; set; }
        public List<string> Targets { get; } = new();
    }
}
