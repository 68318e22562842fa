/*
 * Checks LodMixer on 41-byte lodmixer.dat files. Read matches the detail levels to a preset and
 * reads the crowd flag; Apply rewrites them and keeps one backup of the first content.
 */
using BrideNex.Core;

namespace BrideNex.Tests;

public class LodMixerTests
{
    private static byte[] File41(byte crowd, params byte[] levels)
    {
        var b = new byte[41];
        // Bytes 0 to 31 hold 7 to 38, byte 32 holds the crowd flag and the levels start at byte
        // 33; the filler lets whole-file comparisons show that the head stays untouched.
        for (int i = 0; i < 32; i++) b[i] = (byte)(i + 7);
        b[32] = crowd;
        levels.CopyTo(b, 33);
        return b;
    }

    [Fact]
    public void Apply_WritesLevelsAndCrowdAndBacksUpOnce()
    {
        using var dir = new TempDir();
        var path = dir.File("lodmixer.dat");
        var original = File41(0, 0, 1, 2, 3, 4);
        File.WriteAllBytes(path, original);

        // Levels 0 to 4 with the crowd flag clear read as the preset named «Как в игре».
        var state = LodMixer.Read(path)!;
        Assert.Equal("Как в игре", state.Preset!.Name);
        Assert.False(state.CrowdOnAllCameras);

        var max = LodMixer.Presets[0];
        Assert.True(LodMixer.Apply(path, state, max, true));
        Assert.Equal(File41(1, 0, 0, 0, 0, 0), File.ReadAllBytes(path));
        Assert.Same(max, LodMixer.Read(path)!.Preset);

        Assert.False(LodMixer.Apply(path, state, max, true));        // nothing to change
        // A null preset leaves the levels as they are, and only the crowd flag is written.
        Assert.True(LodMixer.Apply(path, state, null, false));       // crowd only, levels stay
        Assert.Equal(File41(0, 0, 0, 0, 0, 0), File.ReadAllBytes(path));
        // The backup still holds the first content, so later calls to Apply do not overwrite it.
        Assert.Equal(original, File.ReadAllBytes(path + ".launcher.bak"));
    }

    [Fact]
    public void Read_RefusesForeignFiles()
    {
        using var dir = new TempDir();
        var path = dir.File("lodmixer.dat");

        File.WriteAllBytes(path, File41(0, 0, 0, 5, 0, 0));
        // A level of 5 makes Read refuse the file, and so does a 40-byte file; uniform 2s read as
        // a custom state.
        Assert.Null(LodMixer.Read(path));
        File.WriteAllBytes(path, new byte[40]);
        Assert.Null(LodMixer.Read(path));

        File.WriteAllBytes(path, File41(1, 2, 2, 2, 2, 2));
        var custom = LodMixer.Read(path)!;
        Assert.Null(custom.Preset);
        Assert.True(custom.CrowdOnAllCameras);
    }
}
