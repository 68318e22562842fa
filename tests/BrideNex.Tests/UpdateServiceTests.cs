/*
 * Checks UpdateService against a FakeServer. BuildPlan compares the game folder with a manifest of
 * path, size and SHA-256: it plans downloads for missing or differing files and deletions for
 * unlisted files in pruned folders. ApplyAsync then carries the plan out and leaves no .pm5part
 * files. A HashCache lets the quick check skip rehashing while size and write time hold; the deep
 * check rehashes anyway. Failed files are gathered into one UpdateFailedException.
 */
using System.Security.Cryptography;
using System.Text;
using BrideNex.Core;

namespace BrideNex.Tests;

public class UpdateServiceTests : IDisposable
{
    private const string Base = "http://files.test/pm5/";

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, server and
    /// manifest.
    /// </summary>
    private readonly TempDir _dir = new();
    private readonly FakeServer _server = new();
    private readonly Manifest _manifest = new();

    /// <summary>Puts a file into the manifest and on the server.</summary>
    private void Serve(string relPath, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Size and hash come from the same bytes the server returns, so a served file matches
        // until a test swaps those bytes.
        _manifest.Files.Add(new ManifestFile { P = relPath, S = bytes.Length, H = HashCache.Hex(SHA256.HashData(bytes)) });
        _server.Files[UpdateService.CombineUrl(Base, relPath)] = bytes;
    }

    private UpdateService Service(HashCache? cache = null) =>
        new(new GamePaths(_dir.Path), _server.Client(), cache ?? new HashCache(Path.Combine(_dir.Path, "hashes.json")));

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Check_PlansMissingChangedAndUnlistedFiles_ThenApplyMakesTheFolderMatch()
    {
        Serve("WE9LEK.exe", "exe v2");
        Serve("kitserver/GDB/referee kits/kit.png", "kit");
        Serve("kitserver/kload.cfg", "cfg v2");
        // Files under kitserver/GDB that the manifest does not list are deleted, except those
        // under kitserver/GDB/mine, which Keep protects.
        _manifest.PruneDirs.Add("kitserver/GDB");
        _manifest.Keep.Add("kitserver/GDB/mine");
        _dir.File("WE9LEK.exe", "exe v1");                             // same size, other sum
        _dir.File("kitserver/kload.cfg", "cfg");                       // other size
        _dir.File("kitserver/GDB/old.png", "old");                     // not listed
        _dir.File("kitserver/GDB/mine/own.png", "player's own");       // kept
        var service = Service();

        var plan = service.BuildPlan(_manifest, false, null, CancellationToken.None);

        // WE9LEK.exe keeps its 6-byte size but differs in hash, kload.cfg has 3 bytes against 6,
        // kit.png is missing, and old.png is unlisted in a pruned folder; own.png gets no item.
        Assert.Equal(new[]
            {
                "Download WE9LEK.exe другая сумма",
                "Download kitserver/GDB/referee kits/kit.png нет файла",
                "Download kitserver/kload.cfg другой размер",
                "Delete kitserver/GDB/old.png нет в раздаче",
            },
            plan.Items.Select(i => $"{i.Action} {i.RelPath} {i.Reason}"));
        // Three downloads of 6, 3 and 6 bytes give 15 bytes in all.
        Assert.Equal((3, 1, 6 + 3 + 6), (plan.DownloadCount, plan.DeleteCount, plan.TotalDownloadBytes));

        var reports = new ProgressLog();
        await service.ApplyAsync(plan, Base, reports, CancellationToken.None);

        Assert.Equal("kit", File.ReadAllText(Path.Combine(_dir.Path, "kitserver", "GDB", "referee kits", "kit.png")));
        Assert.False(File.Exists(Path.Combine(_dir.Path, "kitserver", "GDB", "old.png")));
        Assert.True(File.Exists(Path.Combine(_dir.Path, "kitserver", "GDB", "mine", "own.png")));
        Assert.Empty(Directory.GetFiles(_dir.Path, "*.pm5part", SearchOption.AllDirectories));
        // A deep re-plan that finds nothing shows that the folder now matches the manifest.
        Assert.True(service.BuildPlan(_manifest, true, null, CancellationToken.None).IsEmpty);
        Assert.NotEmpty(reports.Reports);
    }

    [Fact]
    public void QuickCheck_TrustsTheCacheWhileSizeAndTimeHold_DeepCheckRehashes()
    {
        Serve("dat/0_TEXT.AFS", "original");
        var file = _dir.File("dat/0_TEXT.AFS", "original");
        var cache = new HashCache(Path.Combine(_dir.Path, "hashes.json"));
        // The first plan hashes the file and fills the cache; Save writes the cache to hashes.json
        // for the reload below.
        Assert.True(Service(cache).BuildPlan(_manifest, false, null, CancellationToken.None).IsEmpty);
        cache.Save();

        var stamp = File.GetLastWriteTimeUtc(file);
        File.WriteAllText(file, "tampered");
        // "tampered" has the same 8 bytes as "original" and the old write time is restored, so
        // size and time still match the cache entry.
        File.SetLastWriteTimeUtc(file, stamp);

        var reloaded = new HashCache(Path.Combine(_dir.Path, "hashes.json"));
        // The quick check trusts the stale cached hash and plans nothing.
        Assert.True(Service(reloaded).BuildPlan(_manifest, false, null, CancellationToken.None).IsEmpty);
        Assert.Equal("другая сумма", Assert.Single(Service(reloaded).BuildPlan(_manifest, true, null, CancellationToken.None).Items).Reason);

        // Once the time moves the cache entry no longer holds, and the quick check rehashes too.
        File.SetLastWriteTimeUtc(file, stamp.AddMinutes(1));
        Assert.Single(Service(reloaded).BuildPlan(_manifest, false, null, CancellationToken.None).Items);
    }

    [Fact]
    public async Task Apply_FailedFilesAreNamedWhileTheOthersUpdate()
    {
        Serve("a.txt", "good");
        Serve("b.txt", "expected");
        Serve("kitserver/network.dll", "module");
        // The server now returns bytes that differ from the manifest hash of b.txt.
        _server.Files[Base + "b.txt"] = Encoding.UTF8.GetBytes("corrupt!");
        // What Windows reports when the antivirus removes a file it has just found a virus in.
        _server.Respond = r => r.RequestUri!.AbsolutePath.EndsWith(".dll")
            ? throw new IOException("virus", unchecked((int)0x800700E2)) : null;
        _dir.File("b.txt", "old");
        var service = Service();
        var plan = service.BuildPlan(_manifest, false, null, CancellationToken.None);

        // Failures do not stop the other files; they end in a single UpdateFailedException.
        var ex = await Assert.ThrowsAsync<UpdateFailedException>(() => service.ApplyAsync(plan, Base, null, CancellationToken.None));

        // Each failure text begins with its relative path and ": ", and only that prefix is
        // compared.
        Assert.Equal(new[] { "b.txt: ", "kitserver/network.dll: " }, ex.Failures.Select(f => f[..(f.IndexOf(':') + 2)]));
        // Only the dll, which failed with the antivirus HResult, is listed as blocked; the hash
        // failure of b.txt is not.
        Assert.Equal("kitserver/network.dll", Assert.Single(ex.AntivirusBlocked));
        Assert.Equal("good", File.ReadAllText(Path.Combine(_dir.Path, "a.txt")));
        // A failed download leaves the old file in place and removes its part file.
        Assert.Equal("old", File.ReadAllText(Path.Combine(_dir.Path, "b.txt")));
        Assert.False(File.Exists(Path.Combine(_dir.Path, "b.txt.pm5part")));
    }

    [Fact]
    public async Task FetchConfig_ReadsCamelCase()
    {
        // The keys are camelCase in the JSON and are bound to the PascalCase properties.
        _server.Files["http://cfg.test/config.json"] = Encoding.UTF8.GetBytes("""
            {"manifestUrl":"http://m.test/manifest.json","packsBaseUrl":"http://p.test/",
             "launcher":{"version":"1.2.3","url":"http://l.test/BrideNex.exe"},
             "servers":[{"id":"main","name":"PM5","host":"game.test:5739","stun":"stun.test:3478"}],
             "kloadKeys":{"DLL.20":"lodmixer.dll"}}
            """);

        var config = await Service().FetchConfigAsync("http://cfg.test/config.json", CancellationToken.None);

        Assert.Equal("http://p.test/", config.PacksBaseUrl);
        Assert.Equal("http://l.test/BrideNex.exe", config.Launcher!.Url);
        Assert.Equal("game.test:5739", Assert.Single(config.Servers).Host);
        Assert.Equal("lodmixer.dll", config.KloadKeys!["DLL.20"]);
        // A 404 from the server surfaces as an HttpRequestException from FetchManifestAsync.
        await Assert.ThrowsAsync<HttpRequestException>(() => Service().FetchManifestAsync("http://cfg.test/none.json", CancellationToken.None));
    }

    [Fact]
    public void CleanupLegacyTrash_RemovesOnlyPartFiles()
    {
        var part = _dir.File("dat/K_SOUND.AFS.pm5part", "half");
        var kept = _dir.File("dat/K_SOUND.AFS", "whole");

        Service().CleanupLegacyTrash();

        Assert.False(File.Exists(part));
        Assert.True(File.Exists(kept));
    }
}
