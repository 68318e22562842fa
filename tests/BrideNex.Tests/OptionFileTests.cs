/*
 * Checks that OptionFile.Ensure copies the reference option file from the game folder into folder1
 * and folder2 under the save root, and only when the player has no option file yet.
 */
using BrideNex.Core;

namespace BrideNex.Tests;

public class OptionFileTests
{
    [Fact]
    public void Ensure_CopiesTheReferenceIntoBothFoldersOnlyWhenThePlayerHasNone()
    {
        using var dir = new TempDir();
        // Called without text, dir.File only creates the game folder, so the reference is still
        // absent at the first call to Ensure.
        var game = new GamePaths(dir.File("game/WE9LEK.exe") is var exe ? Path.GetDirectoryName(exe)! : "");
        var saveRoot = Path.Combine(dir.Path, "save");

        Assert.Equal("в раздаче нет эталонного файла", OptionFile.Ensure(game, saveRoot).Skipped);

        File.WriteAllText(Path.Combine(game.Root, OptionFile.SourceRelative), "reference");
        var r = OptionFile.Ensure(game, saveRoot);
        Assert.True(r.Installed);
        foreach (var folder in new[] { "folder1", "folder2" })
            Assert.Equal("reference", File.ReadAllText(Path.Combine(saveRoot, folder, OptionFile.FileName)));

        var again = OptionFile.Ensure(game, saveRoot);
        Assert.False(again.Installed);
        Assert.Equal("у игрока уже есть свой option-файл", again.Skipped);
    }
}
