/*
 * Checks Resolution's text form, which appends a known aspect ratio after two spaces, and its
 * equality by value.
 */
using BrideNex.Core;

namespace BrideNex.Tests;

public class ResolutionTests
{
    [Fact]
    public void ToString_AddsKnownAspectRatios()
    {
        Assert.Equal("1920 x 1080  (16:9)", new Resolution(1920, 1080).ToString());
        Assert.Equal("1024 x 768  (4:3)", new Resolution(1024, 768).ToString());
        Assert.Equal("1680 x 1050  (16:10)", new Resolution(1680, 1050).ToString());
        Assert.Equal("2560 x 1080  (21:9)", new Resolution(2560, 1080).ToString());
        // 1280 x 1024 matches none of the listed ratios, so no suffix is added; the same holds for
        // 0 x 0.
        Assert.Equal("1280 x 1024", new Resolution(1280, 1024).ToString());
        Assert.Equal("0 x 0", new Resolution(0, 0).ToString());
        Assert.Equal(new Resolution(800, 600), new Resolution(800, 600));
        Assert.NotEqual(new Resolution(800, 600), new Resolution(600, 800));
    }
}
