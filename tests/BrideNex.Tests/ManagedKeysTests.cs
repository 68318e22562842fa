/*
 * Checks that ManagedKeys.Apply sets and removes keys in a key = value config file and skips
 * reserved server keys. It keeps a backup of the file as it was before the first change and leaves
 * the file untouched when nothing would change.
 */
using BrideNex.Core;

namespace BrideNex.Tests;

public class ManagedKeysTests
{
    [Fact]
    public void Apply_SetsServerKeysSkipsReservedAndRemoves()
    {
        using var dir = new TempDir();
        var path = dir.File("network.cfg", "network.server = \"mine.test:5739\"\nold.key = 1\nkeep = 2\n");
        var keys = new Dictionary<string, string> { ["network.server"] = "theirs.test", ["new.key"] = "on", ["keep"] = "3" };

        // The third argument lists keys to remove; keep is also being set, so it is applied rather
        // than removed.
        var r = ManagedKeys.Apply(path, keys, new List<string> { "old.key", "keep", "network.stun-server" });

        Assert.True(r.Changed);
        Assert.Equal(new[] { "new.key", "keep" }, r.Applied);
        Assert.Equal(new[] { "old.key" }, r.Removed);
        // Reserved keys are skipped both from the removal list and from the keys to set, and
        // removals are listed first.
        Assert.Equal(new[] { "network.stun-server", "network.server" }, r.Skipped);
        // An existing key is changed in place, a removed key's line disappears, and a new key is
        // appended after a blank line.
        Assert.Equal("network.server = \"mine.test:5739\"\nkeep = 3\n\nnew.key = on", File.ReadAllText(path));

        // The same keys again change nothing, and the backup still holds the file from before.
        var stamp = File.GetLastWriteTimeUtc(path);
        Assert.False(ManagedKeys.Apply(path, keys, null).Changed);
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(path));
        Assert.Equal("network.server = \"mine.test:5739\"\nold.key = 1\nkeep = 2\n", File.ReadAllText(path + ".launcher.bak"));
    }

    [Fact]
    public void Apply_WithoutFileOrKeysDoesNothing()
    {
        using var dir = new TempDir();
        var missing = Path.Combine(dir.Path, "kload.cfg");
        Assert.False(ManagedKeys.Apply(missing, new Dictionary<string, string> { ["a"] = "1" }).Changed);
        Assert.False(File.Exists(missing));

        var path = dir.File("kload.cfg", "a = 1\n");
        Assert.False(ManagedKeys.Apply(path, new Dictionary<string, string>()).Changed);
        Assert.False(File.Exists(path + ".launcher.bak"));
    }
}
