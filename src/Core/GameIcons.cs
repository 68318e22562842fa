using System.IO;

namespace BrideNex.Core;

/// <summary>Набор иконок позиций: папка в _icons, повторяющая kitserver\dat.</summary>
public class IconSet
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? PreviewPath { get; set; }
}

/// <summary>Иконки позиций подменяет afs2fs (kitserver\dat\k_text.afs\icons_00000.txs).</summary>
public static class GameIcons
{
    public static List<IconSet> List(GamePaths game) =>
        AfsVariants.Folders(game.IconsDir)
            .Select(d => new IconSet { Id = Path.GetFileName(d), Name = Path.GetFileName(d), PreviewPath = AfsVariants.Preview(d) })
            .ToList();

    /// <summary>Набор, который сейчас лежит в kitserver\dat; null — ни один.</summary>
    public static IconSet? Current(GamePaths game, List<IconSet> icons) =>
        icons.FirstOrDefault(s => AfsVariants.IsApplied(Path.Combine(game.IconsDir, s.Id), game.KitserverDatDir));

    /// <returns>true — что-то скопировано</returns>
    public static bool Apply(GamePaths game, IconSet icons) =>
        AfsVariants.Apply(Path.Combine(game.IconsDir, icons.Id), game.KitserverDatDir);
}
