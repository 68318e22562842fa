/*
 * Tests CfgFile, an editor for kitserver-style key = value files, on a temporary kload.cfg. They
 * cover in-place edits that keep line endings, comments and order; placing numbered keys such as
 * DLL.N by number; commenting entries out and back in; keeping old values as commented variants;
 * key removal; and a one-time backup. Each test loads text, edits it, saves, and compares the
 * whole file.
 */
using BrideNex.Core;

namespace BrideNex.Tests;

public class CfgFileTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh folder, removed in Dispose.
    /// </summary>
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    private CfgFile Load(string text) => CfgFile.Load(_dir.File("kload.cfg", text));

    private string SaveAndRead(CfgFile cfg)
    {
        cfg.Save();
        return File.ReadAllText(cfg.Path);
    }

    [Fact]
    public void Resolution_IsWrittenInPlaceKeepingLineEndingsCommentsAndOrder()
    {
        var cfg = Load("# kitserver\r\ndx.fullscreen.width = 800\r\n  #dx.fullscreen.width = 1920\r\ndx.fullscreen.height = 600\r\n\r\n[DLL]\r\n");

        cfg.SetValue("dx.fullscreen.width", "1920");
        cfg.SetValue("dx.fullscreen.height", "1080");
        cfg.SetValue("internal.resolution.width", "1920");

        Assert.Equal("1920", cfg.GetActive("dx.fullscreen.width"));
        // The active width line is commented out and the commented one is revived with the new
        // value and its "  " indent, while the unknown key is appended after a blank line, with
        // CRLF and no final newline.
        Assert.Equal("# kitserver\r\n#dx.fullscreen.width = 800\r\n  dx.fullscreen.width = 1920\r\ndx.fullscreen.height = 1080\r\n\r\n[DLL]\r\n\r\ninternal.resolution.width = 1920",
            SaveAndRead(cfg));
        // Saving clears Dirty.
        Assert.False(cfg.Dirty);
    }

    [Fact]
    public void NumberedKey_LandsBesideItsNeighbours()
    {
        var cfg = Load("[DLL]\nDLL.1 = \"kserv.dll\"\nDLL.5 = \"afs2fs.dll\"\n\nother = 1\n");

        cfg.SetValue("DLL.3", "\"bserv.dll\"");
        cfg.SetValue("DLL.0", "\"kload.dll\"");

        // DLL.3 lands between DLL.1 and DLL.5, and DLL.0 lands before DLL.1, all above the
        // section's blank line.
        Assert.Equal("[DLL]\nDLL.0 = \"kload.dll\"\nDLL.1 = \"kserv.dll\"\nDLL.3 = \"bserv.dll\"\nDLL.5 = \"afs2fs.dll\"\n\nother = 1\n",
            SaveAndRead(cfg));
        Assert.Equal(new[] { 0, 1, 3, 5 }, cfg.GetNumbered("DLL").Select(e => e.Number));
    }

    [Fact]
    public void SetEnabled_CommentsOutAndBringsBack()
    {
        var cfg = Load("DLL.2 = \"stadium.dll\"\n# DLL.3 = \"old.dll\"\n#DLL.3 = \"referees.dll\"\n");

        cfg.SetEnabled("DLL.2", false);
        cfg.SetEnabled("DLL.3", true);

        // Disabling adds "#" with no space; enabling DLL.3 revives the first commented line and
        // drops its "# ", leaving the second as it was.
        Assert.Equal("#DLL.2 = \"stadium.dll\"\nDLL.3 = \"old.dll\"\n#DLL.3 = \"referees.dll\"\n", SaveAndRead(cfg));
        var entries = cfg.GetNumbered("DLL");
        Assert.Equal(new[] { false, true }, entries.Select(e => e.Enabled));
        // The listed value comes without its quotes.
        Assert.Equal("old.dll", entries[1].Value);

        cfg.SetEnabled("DLL.3", true);                       // already on: nothing changes
        Assert.False(cfg.Dirty);
    }

    [Fact]
    public void PreserveVariants_KeepsOldValuesCommentedAndReusesAKnownOne()
    {
        var cfg = Load("network.server = \"a.test:5739\"\n");

        // With both flags set, the old value stays as a commented line above, and the new value is
        // written in quotes.
        cfg.SetValue("network.server", "b.test:5739", true, true);
        Assert.Equal("#network.server = \"a.test:5739\"\nnetwork.server = \"b.test:5739\"\n", SaveAndRead(cfg));
        Assert.Equal(new[] { "a.test:5739", "b.test:5739" }, cfg.GetAllVariants("network.server"));

        // A value already present is revived in place instead of being added again, and the
        // current line becomes commented.
        cfg.SetValue("network.server", "a.test:5739", true, true);
        Assert.Equal("network.server = \"a.test:5739\"\n#network.server = \"b.test:5739\"\n", SaveAndRead(cfg));
    }

    [Fact]
    public void RemoveKey_AndBackupOnceKeepsTheFirstCopy()
    {
        var cfg = Load("a = 1\n#a = 2\nb = 3\n");
        cfg.BackupOnce();
        // "A" removes both the active and the commented "a" lines, so key matching ignores case.
        cfg.RemoveKey("A");
        Assert.Equal("b = 3\n", SaveAndRead(cfg));

        cfg.BackupOnce();
        // The second BackupOnce does not overwrite the backup, which still holds the original
        // text.
        Assert.Equal("a = 1\n#a = 2\nb = 3\n", File.ReadAllText(cfg.Path + ".launcher.bak"));
    }
}
