using BrideNex.Core;

namespace BrideNex.Tests;

/// <summary>
/// Checks SelfUpdate's version comparison. It also checks that DownloadAndRestartAsync refuses a
/// download that is too small, lacks the MZ signature or has the wrong checksum, and leaves no temp
/// file behind.
/// </summary>
public class SelfUpdateTests
{
    [Fact]
    public void IsNewer_OnlyWhenTheRemoteVersionIsHigher()
    {
        // Parts compare as numbers, so 10 is higher than 9.
        Assert.True(SelfUpdate.IsNewer("1.2.10", "1.2.9"));
        Assert.False(SelfUpdate.IsNewer("1.2.9", "1.2.9"));
        Assert.False(SelfUpdate.IsNewer("1.2.8", "1.2.9"));
        // An empty or non-numeric remote version never counts as newer.
        Assert.False(SelfUpdate.IsNewer("", "1.0.0"));
        Assert.False(SelfUpdate.IsNewer("next", "1.0.0"));
    }

    [Theory]
    [InlineData(1000, true, "байт")]                       // an error page, not a launcher
    [InlineData(2 * 1024 * 1024, false, "программой")]    // no MZ signature
    [InlineData(2 * 1024 * 1024, true, "сумма")]           // checksum differs from config.json
    public async Task Download_RefusesWhatIsNotTheLauncherBeforeStartingAnything(int size, bool mz, string reason)
    {
        var body = new byte[size];
        if (mz) { body[0] = (byte)'M'; body[1] = (byte)'Z'; }
        var server = new FakeServer();
        server.Files["http://launcher.test/BrideNex.exe"] = body;
        // A fresh version per run gives the temp file a name that no other run shares.
        var version = "9.9." + Guid.NewGuid().ToString("N");
        var info = new LauncherInfo { Version = version, Url = "http://launcher.test/BrideNex.exe", Sha256 = new string('0', 64) };

        var ex = await Assert.ThrowsAsync<IOException>(() =>
            SelfUpdate.DownloadAndRestartAsync(server.Client(), info, null!, CancellationToken.None));

        Assert.Contains(reason, ex.Message);
        // The temp file named after the version must not be left behind.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "BrideNex." + version + ".tmp")));
        // An empty LauncherInfo is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            SelfUpdate.DownloadAndRestartAsync(server.Client(), new LauncherInfo(), null!, CancellationToken.None));
    }
}
