/*
 * Tests Commentary against a temporary game folder. Packs are folders under _commentary that hold
 * K_SOUND.AFS, listed with display names and applied by copying into dat\K_SOUND.AFS with
 * progress. The current pack is recognised by size and then by content. A missing pack throws
 * FileNotFoundException and leaves the game archive alone.
 */
using BrideNex.Core;

namespace BrideNex.Tests;

public class CommentaryTests
{
    [Fact]
    public async Task Apply_ReplacesTheGameArchiveAndCurrentRecognisesIt()
    {
        using var dir = new TempDir();
        var game = new GamePaths(dir.Path);
        dir.File("_commentary/ENG/K_SOUND.AFS", "english!");
        dir.File("_commentary/DEF/K_SOUND.AFS", "korean!!");
        dir.File("_commentary/ITA/K_SOUND.AFS", "italian");
        // A folder without K_SOUND.AFS does not appear in the list.
        Directory.CreateDirectory(Path.Combine(dir.Path, "_commentary", "empty"));

        var packs = Commentary.List(game);
        Assert.Equal(new[] { "DEF", "ENG", "ITA" }, packs.Select(p => p.Id));
        Assert.Equal(new[] { "Корейские (как в игре)", "Английские", "Итальянские" }, packs.Select(p => p.Name));
        // dat\K_SOUND.AFS does not exist yet, so no pack is current.
        Assert.Null(Commentary.Current(game, packs));

        var reports = new List<double>();
        await Commentary.ApplyAsync(game, packs[1], new Progress(reports), CancellationToken.None);

        Assert.Equal("english!", File.ReadAllText(game.CommentaryAfs));
        // The copy leaves no .pm5part file behind.
        Assert.Empty(Directory.GetFiles(Path.Combine(dir.Path, "dat"), "*.pm5part"));
        // The last report, 1, marks completion.
        Assert.Equal(1, reports[^1]);
        // DEF and ENG have the same size: the content decides.
        Assert.Equal("ENG", Commentary.Current(game, packs));
        Assert.True(Commentary.AlreadyApplied(game, packs[1], packs));
        // DEF has the same size as the applied archive but different content.
        Assert.False(Commentary.AlreadyApplied(game, packs[0], packs));

        // A size that only one pack has is taken without reading the content.
        File.WriteAllText(game.CommentaryAfs, "Italian");
        // "Italian" differs from the pack's "italian" only in case, yet it is the only 7-byte
        // candidate.
        Assert.Equal("ITA", Commentary.Current(game, packs));
        File.WriteAllText(game.CommentaryAfs, "other!!!");
        // 8 bytes match both DEF and ENG by size, but neither by content.
        Assert.Null(Commentary.Current(game, packs));
    }

    [Fact]
    public async Task Apply_MissingPackFailsAndLeavesTheGameFile()
    {
        using var dir = new TempDir();
        var game = new GamePaths(dir.Path);
        dir.File("dat/K_SOUND.AFS", "stock");

        await Assert.ThrowsAsync<FileNotFoundException>(() => Commentary.ApplyAsync(game,
            new CommentaryPack { Id = "ENG", AfsPath = Path.Combine(dir.Path, "none.afs") }, null, CancellationToken.None));
        Assert.Equal("stock", File.ReadAllText(game.CommentaryAfs));
        // A root without a _commentary folder lists no packs.
        Assert.Empty(Commentary.List(new GamePaths(Path.Combine(dir.Path, "dat"))));
    }

    /// <summary>
    /// Collects every reported value in order.
    /// </summary>
    private sealed class Progress(List<double> sink) : IProgress<double>
    {
        public void Report(double value) => sink.Add(value);
    }
}
