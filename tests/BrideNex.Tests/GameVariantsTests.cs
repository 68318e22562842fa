/*
 * Checks listing, applying and recognising the icon and font sets kept under the game's _icons and
 * _fonts folders. The constructor builds two sets of each kind, and each set's one file holds its
 * kind plus its name. The text copied into the kitserver dat folder therefore shows which set
 * Apply installed, and Current can match it back.
 */
using BrideNex.Core;

namespace BrideNex.Tests;

public class GameVariantsTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly GamePaths _game;

    public GameVariantsTests()
    {
        _game = new GamePaths(_dir.Path);
        foreach (var (kind, name) in new[] { ("_icons", "modern"), ("_icons", "classic"), ("_fonts", "pixel"), ("_fonts", "bold") })
            _dir.File($"{kind}/{name}/k_text.afs/icons_00000.txs", kind + name);
        _dir.File("_icons/classic/preview.png", "png");
        _dir.File("_fonts/bold/preview.png", "png");
    }

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Path of a file inside the dat folder that Apply copies set contents into.
    /// </summary>
    private string Dat(string rel) => Path.Combine(_game.KitserverDatDir, rel);

    [Fact]
    public void Icons_ApplyThenCurrentNamesTheSet()
    {
        var icons = GameIcons.List(_game);
        // List returns the sets sorted by name, so classic comes first; a set without preview.png
        // gets a null PreviewPath.
        Assert.Equal(new[] { "classic", "modern" }, icons.Select(s => s.Id));
        Assert.Equal(Path.Combine(_game.IconsDir, "classic", "preview.png"), icons[0].PreviewPath);
        Assert.Null(icons[1].PreviewPath);
        Assert.Null(GameIcons.Current(_game, icons));

        Assert.True(GameIcons.Apply(_game, icons[0]));
        Assert.Equal("_iconsclassic", File.ReadAllText(Dat("k_text.afs/icons_00000.txs")));
        // The preview stays in the set folder and is not copied.
        Assert.False(File.Exists(Dat("preview.png")));
        Assert.Same(icons[0], GameIcons.Current(_game, icons));
        // Applying the set that is already in place returns false.
        Assert.False(GameIcons.Apply(_game, icons[0]));

        Assert.True(GameIcons.Apply(_game, icons[1]));
        Assert.Same(icons[1], GameIcons.Current(_game, icons));

        // Current compares file contents, so a foreign file in that place matches no set.
        File.WriteAllText(Dat("k_text.afs/icons_00000.txs"), "someone else's");
        Assert.Null(GameIcons.Current(_game, icons));
    }

    [Fact]
    public void Fonts_ApplySwitchesCurrent()
    {
        var fonts = GameFonts.List(_game);
        Assert.Equal(new[] { "bold", "pixel" }, fonts.Select(f => f.Name));
        Assert.NotNull(fonts[0].PreviewPath);

        Assert.True(GameFonts.Apply(_game, fonts[1]));
        Assert.Equal("pixel", GameFonts.Current(_game, fonts));
        Assert.True(GameFonts.Apply(_game, fonts[0]));
        Assert.Equal("bold", GameFonts.Current(_game, fonts));
    }

    [Fact]
    public void List_WithoutVariantsFolderIsEmpty()
    {
        // A root whose folder holds no _icons or _fonts gives empty lists rather than an error.
        var bare = new GamePaths(Path.Combine(_dir.Path, "kitserver"));
        Assert.Empty(GameFonts.List(bare));
        Assert.Empty(GameIcons.List(bare));
    }
}
