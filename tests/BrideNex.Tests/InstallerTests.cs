/*
 * Checks Installer.InstallAsync against a FakeServer that serves zipped packs. Each pack is
 * fetched once and checked against its SHA-256. The work folder's state.json records the finished
 * packs, so an interrupted install resumes only under the same SnapshotOf. The work folder is
 * removed on success and kept on failure. RequiredSpace is checked on its own with plain numbers.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using BrideNex.Core;

namespace BrideNex.Tests;

public class InstallerTests
{
    private const string Base = "http://packs.test/snap/";

    private static byte[] Zip(string name, string text)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
            w.Write(text);
        return ms.ToArray();
    }

    private static (InstallInfo Info, FakeServer Server) Snapshot(string snapshotOf = "v1")
    {
        var server = new FakeServer();
        var info = new InstallInfo { SnapshotOf = snapshotOf, UnpackedBytes = 100 };
        foreach (var (n, text) in new[] { ("pack01.zip", "first"), ("pack02.zip", "second") })
        {
            var bytes = Zip(n + ".txt", text);
            server.Files[Base + n] = bytes;
            // S is the archive's byte length and H the hex SHA-256 of exactly the bytes the server
            // returns, so any change to the served bytes fails the check.
            info.Packs.Add(new PackInfo { N = n, S = bytes.Length, H = HashCache.Hex(SHA256.HashData(bytes)), F = 1 });
        }
        return (info, server);
    }

    /// <summary>
    /// state.json lives in the work folder and holds SnapshotOf and the DonePacks list.
    /// </summary>
    private static string StatePath(string target) => Path.Combine(target, Installer.WorkDirName, "state.json");

    [Fact]
    public async Task Install_FetchesEachPackOnceAndClearsTheWorkFolder()
    {
        using var dir = new TempDir();
        var (info, server) = Snapshot();
        var reports = new ProgressLog();

        await new Installer(server.Client()).InstallAsync(dir.Path, info, Base, reports, CancellationToken.None);

        // Requests are sorted before the comparison, so the check holds whatever order the
        // downloads run in.
        Assert.Equal(new[] { Base + "pack01.zip", Base + "pack02.zip" }, server.Requested.Order());
        Assert.False(Directory.Exists(Path.Combine(dir.Path, Installer.WorkDirName)));
        Assert.Equal(1, reports.Reports[^1].Value);
    }

    [Fact]
    public async Task Install_ResumesOnlyUnderTheSameSnapshot()
    {
        using var dir = new TempDir();
        var (info, server) = Snapshot("v1");
        // State left by an interrupted run of the same snapshot marks pack01 as done.
        dir.File(Path.Combine(Installer.WorkDirName, "state.json"),
            JsonSerializer.Serialize(new { SnapshotOf = "v1", DonePacks = new[] { "pack01.zip" } }));
        // pack02 was downloaded whole before the stop: its archive is taken as it is.
        File.WriteAllBytes(Path.Combine(dir.Path, Installer.WorkDirName, "pack02.zip"), server.Files[Base + "pack02.zip"]);

        await new Installer(server.Client()).InstallAsync(dir.Path, info, Base, null, CancellationToken.None);
        // pack01 is done and pack02 is taken from disk, so the server sees no request.
        Assert.Empty(server.Requested);

        // Another snapshot starts over.
        dir.File(Path.Combine(Installer.WorkDirName, "state.json"),
            JsonSerializer.Serialize(new { SnapshotOf = "v0", DonePacks = new[] { "pack01.zip", "pack02.zip" } }));
        // A state from another snapshot is discarded, so both packs are requested even though it
        // lists them as done.
        await new Installer(server.Client()).InstallAsync(dir.Path, info, Base, null, CancellationToken.None);
        Assert.Equal(2, server.Requested.Count);
    }

    [Fact]
    public async Task Install_PackWithWrongHashFailsAndIsNotMarkedDone()
    {
        using var dir = new TempDir();
        var (info, server) = Snapshot();
        // The served bytes no longer match H, so pack02 fails its check.
        server.Files[Base + "pack02.zip"] = Zip("pack02.zip.txt", "tampered");

        var ex = await Assert.ThrowsAsync<IOException>(() =>
            new Installer(server.Client()).InstallAsync(dir.Path, info, Base, null, CancellationToken.None));

        Assert.Contains("pack02.zip", ex.Message);
        // The work folder outlives the failure and leaves an unfinished install to resume.
        Assert.True(Installer.HasUnfinishedInstall(dir.Path));
        var state = JsonDocument.Parse(File.ReadAllText(StatePath(dir.Path))).RootElement;
        Assert.Equal(new[] { "pack01.zip" }, state.GetProperty("DonePacks").EnumerateArray().Select(e => e.GetString()));
        // The bad archive is deleted rather than kept for a resume.
        Assert.False(File.Exists(Path.Combine(dir.Path, Installer.WorkDirName, "pack02.zip")));
    }

    [Fact]
    public void RequiredSpace_AddsTheLargestArchivesThatMayLieUnpackedAtOnce()
    {
        var info = new InstallInfo { UnpackedBytes = 1000 };
        // With no packs, only UnpackedBytes counts: 1000.
        Assert.Equal(1000, Installer.RequiredSpace(info, 2));

        info.Packs.AddRange(new[] { 10L, 40L, 30L }.Select(s => new PackInfo { S = s }));
        // Sizes 10, 40 and 30 with a count of 2 add the two largest, 40 + 30, which gives 1070.
        Assert.Equal(1070, Installer.RequiredSpace(info, 2));
        // A count of 0 still adds the largest archive, 40, which gives 1040.
        Assert.Equal(1040, Installer.RequiredSpace(info, 0));
    }
}
