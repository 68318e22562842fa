/*
 * Checks that KloadModules.Read turns the [DLL] block of kload.cfg into modules with file name,
 * title, enabled and hidden flags, and returns an empty list for a missing file.
 */
using BrideNex.Core;

namespace BrideNex.Tests;

public class KloadModulesTests
{
    [Fact]
    public void Read_ListsModulesOfTheDllBlock()
    {
        using var dir = new TempDir();
        var path = dir.File("kload.cfg",
            "[DLL]\nDLL.0 = \"kitserver\\kload.dll\"\nDLL.1 = \"kitserver\\kserv.dll\"\n#DLL.2 = \"C:\\Games\\WE9\\kitserver\\bserv.dll\"\n" +
            "DLL.3 = \"kitserver/network.dll\"\nDLL.4 = \"mymod.dll\"\n");

        var modules = KloadModules.Read(path);

        // kload.dll is left out, and each path is cut down to its file name, whatever its slashes
        // and whether or not it is absolute.
        Assert.Equal(new[] { "kserv.dll", "bserv.dll", "network.dll", "mymod.dll" }, modules.Select(m => m.Dll));
        Assert.Equal(new[] { "Формы команд", "Мячи", "Сетевая игра", "mymod.dll" }, modules.Select(m => m.Title));
        // The line starting with # is read as a disabled module.
        Assert.Equal(new[] { true, false, true, true }, modules.Select(m => m.Enabled));
        Assert.Equal(new[] { false, false, true, false }, modules.Select(m => m.Hidden));
        Assert.Equal("DLL.2", modules[1].Key);
        Assert.Empty(KloadModules.Read(Path.Combine(dir.Path, "none.cfg")));
    }
}
