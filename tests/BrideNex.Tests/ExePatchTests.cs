/*
 * Checks that ExePatch reads and writes zoom, clipping and roof values in a synthetic WE9LEK.exe,
 * and refuses files it does not recognise. StockExe writes a zero-filled file of the patched
 * length with the stock floats at fixed offsets. Each test then runs Detect and Apply on that file
 * in turn, so every assertion depends on the state the earlier calls left.
 */
using BrideNex.Core;

namespace BrideNex.Tests;

public class ExePatchTests
{
    /// <summary>
    /// Writes the float's four bytes, in the machine's byte order, at the given offset.
    /// </summary>
    private static void Put(byte[] exe, long offset, float value) =>
        BitConverter.GetBytes(value).CopyTo(exe, offset);

    /// <summary>A file as long as WE9LEK.exe's patched area, holding the stock values.</summary>
    private static string StockExe(TempDir dir)
    {
        // The length ends right after the last value: 0x6E737C plus four bytes is 0x6E7380.
        var exe = new byte[0x6E7380];
        Put(exe, ExePatch.ZoomOffset, ExePatch.ZoomDefault);
        foreach (var (off, broken) in new (long, float)[]
                 {
                     (0x6E72EC, 3000), (0x6E7320, -2000), (0x6E7334, 8600), (0x6E7338, 11000),
                     (0x6E733C, -8600), (0x6E7340, -11000), (0x6E736C, -7000), (0x6E737C, 2500),
                 })
            Put(exe, off, broken);
        Put(exe, 0x6E72F4, -0.10471976f);
        var path = dir.File("WE9LEK.exe");
        File.WriteAllBytes(path, exe);
        return path;
    }

    [Fact]
    public void Apply_WritesZoomClippingAndRoof_DetectReadsThemBack()
    {
        using var dir = new TempDir();
        var exe = StockExe(dir);

        var stock = ExePatch.Detect(exe);
        Assert.True(stock.Known, stock.Problem);
        Assert.Equal((1430, false, false), (stock.Zoom, stock.ClippingFixed, stock.RoofAdded));

        Assert.True(ExePatch.Apply(exe, 5000, true, true));
        var patched = ExePatch.Detect(exe);
        // A request for 5000 reads back as 2400, so the stored zoom is capped there.
        Assert.Equal((2400, true, true), (patched.Zoom, patched.ClippingFixed, patched.RoofAdded));

        // Apply returns false when the file already holds every requested value.
        Assert.False(ExePatch.Apply(exe, 2400, true, true));
        // A request for 100 reads back as 600; clipping is undone while the roof stays.
        Assert.True(ExePatch.Apply(exe, 100, false, true));
        patched = ExePatch.Detect(exe);
        Assert.Equal((600, false, true), (patched.Zoom, patched.ClippingFixed, patched.RoofAdded));
    }

    [Fact]
    public void UnknownFiles_AreRefused()
    {
        using var dir = new TempDir();
        var exe = StockExe(dir);
        using (var fs = File.OpenWrite(exe)) { fs.Position = 0x6E7320; fs.Write(BitConverter.GetBytes(5632f)); }
        Assert.False(ExePatch.Detect(exe).Known);                          // half-patched clipping
        // Apply throws instead of writing into a file that Detect does not know.
        Assert.Throws<InvalidOperationException>(() => ExePatch.Apply(exe, 1430, true, false));

        File.WriteAllBytes(exe, new byte[0x6E7380]);
        Assert.Contains("дальность", ExePatch.Detect(exe).Problem);        // zero zoom
        File.WriteAllBytes(exe, new byte[100]);
        Assert.False(ExePatch.Detect(exe).Known);                          // too short
    }
}
