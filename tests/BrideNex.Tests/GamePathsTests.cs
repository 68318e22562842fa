/*
 * Checks that GamePaths.Detect accepts a folder only once it holds both WE9LEK.exe and a kitserver
 * folder, and returns null before that or for null.
 */
using BrideNex.Core;

namespace BrideNex.Tests;

public class GamePathsTests
{
    [Fact]
    public void Detect_TakesAValidSavedFolderElseNull()
    {
        using var dir = new TempDir();
        Assert.Null(GamePaths.Detect(dir.Path));            // no WE9LEK.exe, no kitserver
        Assert.Null(GamePaths.Detect(null));

        dir.File("WE9LEK.exe", "MZ");
        Assert.Null(GamePaths.Detect(dir.Path));            // kitserver still missing
        Directory.CreateDirectory(Path.Combine(dir.Path, "kitserver"));

        // Given a trailing separator, Detect still reports Root without it.
        var game = GamePaths.Detect(dir.Path + Path.DirectorySeparatorChar);
        Assert.NotNull(game);
        Assert.Equal(dir.Path, game.Root);
        Assert.Equal(Path.Combine(dir.Path, "kitserver", "kload.cfg"), game.KloadCfg);
    }
}
