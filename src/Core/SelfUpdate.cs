using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace BrideNex.Core;

/// <summary>
/// Самообновление лаунчера.
///
/// Лаунчер — не часть манифеста. Версия и ссылка на
/// новый exe лежат в удалённом конфиге (config.json), так что правка доезжает
/// до всех без выпуска новой версии лаунчера.
///
/// Работающий exe нельзя перезаписать, поэтому подмену делает
/// маленький cmd-скрипт: он ждёт, пока файл освободится, подменяет его и запускает заново.
/// </summary>
public static class SelfUpdate
{
    /// <summary>
    /// 1 МБ — меньше реального лаунчера, но больше любой страницы ошибки с CDN.
    /// </summary>
    private const int MinReasonableSize = 1024 * 1024;
    /// <summary>true — удалённая версия строго новее локальной.</summary>
    public static bool IsNewer(string remote, string local)
    {
        if (string.IsNullOrWhiteSpace(remote)) return false;
        // Both strings must parse. "1.2.10" is newer than "1.2.9" because parts compare as
        // numbers, not text. Anything unparsable means no update.
        return Version.TryParse(remote, out var r) && Version.TryParse(local, out var l) && r > l;
    }

    public static async Task DownloadAndRestartAsync(
        HttpClient http, LauncherInfo info, IProgress<ProgressInfo> progress, CancellationToken ct)
    {
        if (info == null || string.IsNullOrWhiteSpace(info.Url))
            throw new InvalidOperationException("в config.json не задан launcher.url");

        var current = Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "BrideNex.exe");
        // Temp: если обновление прервать, мусор не останется в папке игры.
        var tmpExe = Path.Combine(Path.GetTempPath(), "BrideNex." + info.Version + ".tmp");

        // Download and Verify throw on failure before any script exists, so the current exe is
        // never touched.
        await DownloadAsync(http, info.Url, tmpExe, progress, ct).ConfigureAwait(false);
        Verify(tmpExe, info);

        var script = Path.Combine(Path.GetTempPath(), "bridenex_update.cmd");
        // The script text is pure ASCII. Paths reach it through environment variables, so
        // non-ASCII paths never have to be encoded in the file.
        File.WriteAllText(script, BuildScript(), Encoding.ASCII);

        // This returns right after starting cmd. The script can move the file into place only once
        // this process has exited and released the exe.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c \"" + script + "\"",
            WorkingDirectory = Path.GetDirectoryName(current) ?? Environment.CurrentDirectory,
            CreateNoWindow = true,
            UseShellExecute = false,
            Environment =
            {
                ["PM5_SRC"] = tmpExe,
                ["PM5_DST"] = current,
                ["PM5_DIR"] = Path.GetDirectoryName(current) ?? ".",
                ["PM5_LOG"] = Path.Combine(Path.GetTempPath(), "bridenex_update.log"),
            },
        });
    }

    private static async Task DownloadAsync(
        HttpClient http, string url, string dest, IProgress<ProgressInfo> progress, CancellationToken ct)
    {
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // Without Content-Length, total is 0 and progress reports Value -1 with no "of" part.
        long total = resp.Content.Headers.ContentLength ?? 0;
        await using var net = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
        var buf = new byte[65536];
        long got = 0;
        var last = DateTime.UtcNow;
        int n;
        while ((n = await net.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            await fs.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            got += n;
            // Progress is reported at most about five times a second. The last chunk may never be
            // reported.
            if ((DateTime.UtcNow - last).TotalMilliseconds > 200)
            {
                last = DateTime.UtcNow;
                progress?.Report(new ProgressInfo
                {
                    Text = total > 0 ? $"Загрузка нового лаунчера… {UpdateService.Human(got)} из {UpdateService.Human(total)}" : $"Загрузка нового лаунчера… {UpdateService.Human(got)}",
                    Value = total > 0 ? (double)got / total : -1,
                });
            }
        }
    }

    private static void Verify(string path, LauncherInfo info)
    {
        // Слишком маленький файл — не лаунчер.
        var fi = new FileInfo(path);
        // Any file under 1 MB is deleted and rejected, whatever its content.
        if (fi.Length < MinReasonableSize)
        {
            TryDelete(path);
            throw new IOException($"скачано всего {fi.Length} байт — это не лаунчер");
        }

        // MZ-сигнатура исполняемого файла Windows.
        using (var fs = File.OpenRead(path))
        {
            // An executable must start with bytes 0x4D 0x5A.
            if (fs.ReadByte() != 0x4D || fs.ReadByte() != 0x5A) // 'MZ'
            {
                TryDelete(path);
                throw new IOException("скачанный файл не является программой Windows");
            }
        }

        // With no Sha256 in the config, only the size and MZ checks apply.
        if (string.IsNullOrWhiteSpace(info.Sha256)) return;
        using var sha = SHA256.Create();
        using var fs2 = File.OpenRead(path);
        var hex = HashCache.Hex(sha.ComputeHash(fs2));
        if (!string.Equals(hex, info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The read handle is closed first; an open handle would make the delete fail.
            fs2.Dispose();
            TryDelete(path);
            throw new IOException("контрольная сумма нового лаунчера не сошлась");
        }
    }

    /// <summary>
    /// Скрипт ждёт, пока текущий лаунчер завершится и освободит exe,
    /// подменяет его новым и запускает. Если файл так и не освободился — оставляет старую версию.
    /// </summary>
    private static string BuildScript()
    {
        var s = new StringBuilder();
        s.AppendLine("@echo off");
        s.AppendLine("setlocal");
        s.AppendLine("echo [%date% %time%] update started>>\"%PM5_LOG%\"");
        s.AppendLine("set tries=0");
        s.AppendLine(":wait");
        s.AppendLine("set /a tries+=1");
        // Gives up after 90 attempts.
        s.AppendLine("if %tries% GTR 90 goto giveup");
        s.AppendLine("ping -n 2 127.0.0.1 >nul"); // ~2 с, без консольного sleep.exe
        s.AppendLine("move /y \"%PM5_SRC%\" \"%PM5_DST%\" >>\"%PM5_LOG%\" 2>&1");
        // move fails while the old exe is still locked, so the script waits and retries.
        s.AppendLine("if errorlevel 1 goto wait");
        s.AppendLine("echo [%date% %time%] replaced after %tries% tries>>\"%PM5_LOG%\"");
        // Запуск отвязан от cmd, иначе консоль осталась бы висеть до конца игровой сессии.
        s.AppendLine("start \"\" /d \"%PM5_DIR%\" \"%PM5_DST%\"");
        s.AppendLine("goto done");
        s.AppendLine(":giveup");
        s.AppendLine("echo [%date% %time%] gave up, keeping old version>>\"%PM5_LOG%\"");
        // On giving up, the downloaded copy is removed and the old version is started again.
        s.AppendLine("del \"%PM5_SRC%\" >nul 2>&1");
        s.AppendLine("start \"\" /d \"%PM5_DIR%\" \"%PM5_DST%\"");
        s.AppendLine(":done");
        // Deletes the script itself from a separate cmd, so the deletion runs outside this script.
        s.AppendLine("start \"\" /b cmd /c del \"%~f0\"");
        return s.ToString();
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
