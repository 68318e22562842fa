using System.IO;

namespace BrideNex.Core;

/// <summary>Вариант шрифта игры: папка в _fonts, повторяющая kitserver\dat.</summary>
public class GameFont
{
    public string Name { get; set; } = "";
    public string? PreviewPath { get; set; }
}

/// <summary>
/// Шрифт подменяет afs2fs: он берёт файлы из kitserver\dat вместо содержимого архивов игры.
/// Выбор варианта — копия его файлов туда.
/// </summary>
public static class GameFonts
{
    public static List<GameFont> List(GamePaths game) =>
        AfsVariants.Folders(game.FontsDir)
            .Select(d => new GameFont { Name = Path.GetFileName(d), PreviewPath = AfsVariants.Preview(d) })
            .ToList();

    /// <summary>Имя варианта, который сейчас лежит в kitserver\dat; null — ни один.</summary>
    public static string? Current(GamePaths game, List<GameFont> fonts) =>
        fonts.FirstOrDefault(f => AfsVariants.IsApplied(Path.Combine(game.FontsDir, f.Name), game.KitserverDatDir))?.Name;

    /// <returns>true — что-то скопировано</returns>
    public static bool Apply(GamePaths game, GameFont font) =>
        AfsVariants.Apply(Path.Combine(game.FontsDir, font.Name), game.KitserverDatDir);
}

/// <summary>Папки вариантов для afs2fs (шрифты, иконки): список, сверка и копия в kitserver\dat.</summary>
internal static class AfsVariants
{
    private const string PreviewName = "preview.png";

    public static List<string> Folders(string root) =>
        Directory.Exists(root)
            ? Directory.GetDirectories(root).OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase).ToList()
            : new List<string>();

    public static string? Preview(string variantDir)
    {
        var path = Path.Combine(variantDir, PreviewName);
        return File.Exists(path) ? path : null;
    }

    public static bool IsApplied(string variantDir, string datDir) =>
        Files(variantDir, datDir).All(f => Same(f.Src, f.Dst));

    public static bool Apply(string variantDir, string datDir)
    {
        bool copied = false;
        foreach (var (src, dst) in Files(variantDir, datDir))
        {
            if (Same(src, dst)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(src, dst, true);
            copied = true;
        }
        return copied;
    }

    /// <summary>Файлы варианта и их места в kitserver\dat; preview.png не копируется.</summary>
    private static IEnumerable<(string Src, string Dst)> Files(string variantDir, string datDir) =>
        Directory.Exists(variantDir)
            ? Directory.EnumerateFiles(variantDir, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(variantDir, f))
                .Where(rel => !string.Equals(rel, PreviewName, StringComparison.OrdinalIgnoreCase))
                .Select(rel => (Path.Combine(variantDir, rel), Path.Combine(datDir, rel)))
            : Enumerable.Empty<(string, string)>();

    private static bool Same(string a, string b) =>
        File.Exists(b) && new FileInfo(a).Length == new FileInfo(b).Length
        && File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));
}
