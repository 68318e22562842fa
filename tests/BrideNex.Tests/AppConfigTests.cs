/*
 * Checks that a launcher.ini next to the test binaries sets ConfigUrl and ForceSoftwareRender: key
 * names match regardless of case, lines starting with # or ; are skipped, quotes around a value
 * are removed, and "yes" counts as true.
 */
using System.Runtime.CompilerServices;
using BrideNex.Core;

namespace BrideNex.Tests;

public class AppConfigTests
{
    [Fact]
    public void LauncherIni_BesideTheExeSetsConfigUrlAndSoftwareRender()
    {
        var ini = Path.Combine(AppContext.BaseDirectory, "launcher.ini");
        File.WriteAllText(ini, "# comment\n; config_url = http://commented.test/\nCONFIG_URL = \"http://cfg.test/config.json\"\nsoftware_render = yes\n");
        try
        {
            // AppConfig reads the file once, the first time it is used.
            var (url, software) = Read();
            Assert.Equal("http://cfg.test/config.json", url);
            Assert.True(software);
        }
        finally { File.Delete(ini); }
    }

    /// <summary>
    /// The AppConfig reads live in their own non-inlined method, which runs only after the ini file
    /// has been written.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static (string, bool) Read() => (AppConfig.ConfigUrl, AppConfig.ForceSoftwareRender);
}
