using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace BrideNex.Core;

/// <summary>
/// Первичная установка: качает архивы-паки, распаковывает, потом накатывает патч реестра.
/// Качает и распаковывает параллельно (по умолчанию 8 паков разом).
/// Докачка — на уровне паков: готовые паки помечаются в state.json.
/// </summary>
public partial class Installer
{
    public const string WorkDirName = ".pm5download";

    private readonly HttpClient _http;
    public Installer(HttpClient http) => _http = http;

    /// <summary>Сколько паков качать/распаковывать параллельно.</summary>
    public int Parallelism { get; set; } = 8;

    private static string WorkDir(string target) => Path.Combine(target, WorkDirName);
    private static string StatePath(string target) => Path.Combine(WorkDir(target), "state.json");

    /// <summary>Журнал уже установленных паков. Живёт в WorkDir; по готовности весь
    /// WorkDir удаляется. Сохраняется под блокировкой.</summary>
    private sealed class State
    {
        public string? SnapshotOf { get; set; }
        public List<string> DonePacks { get; set; } = new();
    }

    private static State LoadState(string target, string snapshotOf)
    {
        try
        {
            var p = StatePath(target);
            if (File.Exists(p))
            {
                var st = JsonSerializer.Deserialize<State>(File.ReadAllText(p));
                if (st != null && st.SnapshotOf == snapshotOf)
                    return st;                  // тот же снимок — докачиваем
            }
        }
        catch { }
        // An unreadable or corrupt journal, or one written for a different snapshot, is dropped
        // here and the install starts from zero.
        return new State { SnapshotOf = snapshotOf };   // другой снимок — начинаем заново
    }

    private static void SaveState(string target, State state)
    {
        try
        {
            Directory.CreateDirectory(WorkDir(target));
            File.WriteAllText(StatePath(target), JsonSerializer.Serialize(state));
        }
        catch { }
    }

    /// <summary>Есть ли в папке незавершённая установка (остался журнал state.json).</summary>
    public static bool HasUnfinishedInstall(string target) =>
        !string.IsNullOrWhiteSpace(target) && File.Exists(StatePath(target));

    /// <summary>Свободное место на диске папки/корня пути.</summary>
    public static long FreeSpace(string path) =>
        new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;

    /// <summary>Сколько места нужно на диске УСТАНОВКИ: всё распакованное плюс
    /// пик от параллельной распаковки — одновременно ещё лежат самые
    /// большие архивы (до Parallelism штук) до момента распаковки. Резервирует
    /// худший одновременный набор сверху снимка, чтобы установка не упала в середине.
    /// <paramref name="parallelism">— та же настройка, что у Installer.Parallelism.</paramref></summary>
    public static long RequiredSpace(InstallInfo info, int parallelism = 8)
    {
        if (info.Packs.Count == 0) return info.UnpackedBytes;
        // Reserves the largest archives that can sit on disk at once, not their average. Example:
        // packs of 5, 3, 2 and 1 GB with parallelism 2 reserve 8 GB on top of UnpackedBytes.
        long worstArchives = info.Packs.OrderByDescending(p => p.S).Take(Math.Max(1, parallelism))
            .Sum(p => p.S);
        return info.UnpackedBytes + worstArchives;
    }

    /// <summary>Почему целевая папка — «не то место», или null. Сейчас: системный
    /// диск при наличии другого фиксированного диска.</summary>
    public static string? Advise(string target)
    {
        try
        {
            // The drive holding the system folder is treated as the system drive.
            string sysRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System))!;
            string tgtRoot = Path.GetPathRoot(Path.GetFullPath(target))!;
            if (string.Equals(sysRoot, tgtRoot, StringComparison.OrdinalIgnoreCase)
                && HasOtherFixedDrive(sysRoot))
            {
                return $"Вы выбрали системный диск {tgtRoot.TrimEnd('\\')} — на нём Windows. " +
                       "Игру лучше поставить на другой диск: там больше места и меньше помех от антивируса при обновлениях.";
            }
        }
        catch { }
        return null;
    }

    private static bool HasOtherFixedDrive(string systemRoot)
    {
        return DriveInfo.GetDrives().Any(d =>
            d.DriveType == DriveType.Fixed
            && d.IsReady
            && !string.Equals(d.Name, systemRoot, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Предлагаемая папка установки: <фиксированный диск,
    /// где свободно больше нужного>\WE9LE PM5; если таких нет — первый из фиксированных.
    /// Фиксированные диски упорядочены так: несистемные вперёд, затем по убыванию
    /// свободного места.</summary>
    public static string SuggestInstallDir(long needBytes)
    {
        string system = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? "C:\\";
        var candidates = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .OrderBy(d => string.Equals(d.Name, system, StringComparison.OrdinalIgnoreCase) ? 1 : 0) // несистемные вперёд
            .ThenByDescending(d => d.AvailableFreeSpace)                                              // больше места вперёд
            .ToList();
        // Сначала — диск со свободным местом под снимок, ...
        var pick = candidates.FirstOrDefault(d => d.AvailableFreeSpace > needBytes)
                   // ... потом — любой фиксированный (места может не хватить —
                   // шаг Папка предупредит), системный — только если других дисков нет вовсе.
                   ?? candidates.FirstOrDefault();
        // With no ready fixed drive at all, the system root is used.
        return Path.Combine(pick?.Name ?? system, "WE9LE PM5");
    }

    /// <summary>Проверка целевой папки перед установкой; null = годится, иначе причина.</summary>
    public static string? ValidateTarget(string target)
    {
        if (string.IsNullOrWhiteSpace(target)) return "Не выбрана папка.";
        try
        {
            string full = Path.GetFullPath(target);
            // A plain prefix test on the full path against both Program Files folders.
            if (full.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase))
                return "Не ставьте игру в Program Files — kitserver не сможет писать в свои файлы.";
            // A missing folder is accepted; InstallAsync creates it.
            if (!Directory.Exists(full)) return null;                 // создадим
            // подходящая для установки папка — пустая, с незавершённой установкой или с игрой
            bool unfinished = File.Exists(StatePath(full));
            // Accepted folders: empty, holding a journal from an unfinished install, or already
            // containing WE9LEK.exe.
            if (!unfinished && Directory.EnumerateFileSystemEntries(full).Any()
                && !File.Exists(Path.Combine(full, "WE9LEK.exe")))
                return "Папка не пуста. Выберите пустую или новую папку.";
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>Главный сценарий установки: пак за паком (докачиваются/распаковываются
    /// параллельно), затем реестр — патч реестра выполняется последним, иначе лаунчер
    /// тут же прочитает неверный путь.</summary>
    public async Task InstallAsync(string target, InstallInfo info, string packsBaseUrl,
                                   IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        if (info == null || info.Packs.Count == 0)
            throw new InvalidOperationException("В манифесте нет снимка для установки (install.packs).");
        if (string.IsNullOrWhiteSpace(packsBaseUrl))
            throw new InvalidOperationException("В config.json не задан packsBaseUrl.");

        Directory.CreateDirectory(target);
        Directory.CreateDirectory(WorkDir(target));

        var state = LoadState(target, info.SnapshotOf);
        // Saved right away so HasUnfinishedInstall sees the journal even if the very first pack
        // fails.
        SaveState(target, state);

        var todo = info.Packs.Where(p => !state.DonePacks.Contains(p.N)).ToList();

        long totalBytes = info.Packs.Sum(p => p.S);
        long doneBytes = totalBytes - todo.Sum(p => p.S);
        int donePacks = info.Packs.Count - todo.Count;
        var reporter = new ThrottledProgress(progress);
        var stateLock = new object();
        void Report(string what)
        {
            reporter.Report(() => new ProgressInfo
            {
                Text = $"{what}  —  пак {Volatile.Read(ref donePacks)} из {info.Packs.Count}, " +
                       $"{UpdateService.Human(Interlocked.Read(ref doneBytes))} из {UpdateService.Human(totalBytes)}",
                Value = (double)Interlocked.Read(ref doneBytes) / Math.Max(1, totalBytes)
            });
        }
        Report("Подготовка");

        using var gate = new SemaphoreSlim(Math.Max(1, Parallelism));
        await Task.WhenAll(todo.Select(async pack =>
        {
            // Acquired before try, so Release in finally runs only for a slot that was actually
            // taken, including when the wait is cancelled.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var archive = Path.Combine(WorkDir(target), pack.N);
                await DownloadPackAsync(pack, archive, UpdateService.CombineUrl(packsBaseUrl, pack.N),
                    got =>
                    {
                        // The callback fires from several download tasks at once, so the shared
                        // counter is updated atomically.
                        Interlocked.Add(ref doneBytes, got);
                        Report("Загрузка");
                    }, ct).ConfigureAwait(false);

                Report("Распаковка");
                // Extraction is blocking work, so it runs on the thread pool; cancellation is
                // checked between entries.
                await Task.Run(() => Extract(archive, target, ct), ct).ConfigureAwait(false);
                TryDelete(archive);

                // A pack counts as done only after extraction and deletion of its archive, so a
                // pack interrupted midway is downloaded again in full on resume.
                Interlocked.Increment(ref donePacks);
                // Pack tasks finish concurrently; the lock keeps the list and the state.json write
                // from interleaving.
                lock (stateLock)
                {
                    state.DonePacks.Add(pack.N);
                    SaveState(target, state);
                }
                Report("Загрузка");
            }
            finally { gate.Release(); }
        })).ConfigureAwait(false);

        // Реестр — после распаковки игровых файлов, последним
        progress?.Report(new ProgressInfo { Text = "Завершение установки…", Value = 1 });
        // Registry goes last so its install path points at files already in place.
        if (!string.IsNullOrWhiteSpace(info.RegistryFile))
            await ApplyRegistryAsync(target,
                UpdateService.CombineUrl(packsBaseUrl, info.RegistryFile), ct).ConfigureAwait(false);

        // Reached only after the registry step succeeds; if it throws, the journal stays and the
        // folder still counts as an unfinished install.
        TryDeleteDir(WorkDir(target));      // установка дошита — рабочие файлы больше не нужны
    }

    /// <summary>
    /// Hashes are compared case-insensitively; hashing runs off the calling thread.
    /// </summary>
    private static Task<bool> MatchesAsync(string path, string hash, CancellationToken ct) =>
        Task.Run(() => string.Equals(HashCache.ComputeFile(path), hash, StringComparison.OrdinalIgnoreCase), ct);

    private static void Extract(string archive, string target, CancellationToken ct)
    {
        // The trailing separator keeps a sibling folder like "Game2" from passing the prefix check
        // for "Game".
        string root = Path.GetFullPath(target).TrimEnd('\\') + "\\";
        using var zip = ZipFile.OpenRead(archive);
        foreach (var e in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // Directory entries are skipped; folders are created from each file path instead.
            if (e.FullName.EndsWith("/")) continue;
            string dest = Path.GetFullPath(Path.Combine(target, e.FullName.Replace('/', '\\')));
            // Entries that resolve outside the target folder are silently skipped, not extracted.
            if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;   // Zip Slip
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            e.ExtractToFile(dest, overwrite: true);
        }
    }

    /// <summary>Импорт .reg с подстановкой пути установки. Windows спросит подтверждение.</summary>
    private async Task ApplyRegistryAsync(string target, string url, CancellationToken ct)
    {
        string text = await _http.GetStringAsync(url, ct).ConfigureAwait(false);
        // Backslashes are doubled because .reg string values escape them. Example: D:\Games\PM5
        // becomes D:\\Games\\PM5.
        string esc = Path.GetFullPath(target).TrimEnd('\\').Replace("\\", "\\\\");
        text = text.Replace("{INSTALLDIR}", esc);
        // .reg стандартно в UTF-16LE с BOM
        string tmp = Path.Combine(Path.GetTempPath(), "pm5-install.reg");
        // Little-endian UTF-16 with a byte order mark.
        File.WriteAllText(tmp, text, new UnicodeEncoding(false, true));

        // The runas verb works only with UseShellExecute = true.
        var psi = new ProcessStartInfo
        {
            FileName = "reg.exe",
            Arguments = $"import \"{tmp}\"",
            UseShellExecute = true,
            Verb = "runas",          // повод для UAC; служебный процесс невидим
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        using var proc = Process.Start(psi)
            ?? throw new IOException("не удалось запустить reg.exe");
        // Cancellation only stops the wait; an already started reg.exe keeps running.
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        if (proc.ExitCode != 0)
            throw new IOException("reg import завершился с кодом " + proc.ExitCode);
        TryDelete(tmp);
    }

    /// <summary>Копия лаунчера в папку установки — чтобы было что запускать потом.</summary>
    public static string? CopySelfInto(string target)
    {
        string? src = Environment.ProcessPath;
        if (string.IsNullOrEmpty(src)) return null;
        string dst = Path.Combine(target, Path.GetFileName(src));
        // Already running from the target folder; a copy onto itself is not needed.
        if (string.Equals(src, dst, StringComparison.OrdinalIgnoreCase)) return dst;
        try
        {
            File.Copy(src, dst, overwrite: true);
            // рядом же и launcher.ini — иначе скопированному лаунчеру его настройки не подхватить
            string? iniSrc = Path.Combine(Path.GetDirectoryName(src) ?? ".", "launcher.ini");
            // launcher.ini is copied only when it sits next to the running exe, overwriting any
            // copy in the target.
            if (File.Exists(iniSrc)) File.Copy(iniSrc, Path.Combine(target, "launcher.ini"), true);
            return dst;
        }
        catch { return null; }
    }

    /// <summary>Удаляет exe этого лаунчера после его выхода. Windows не даёт удалить
    /// запущенный файл, поэтому батник-уборщик в %TEMP% повторяет удаление (до 30 раз),
    /// пока процесс не пропадёт, и затем удаляет сам себя.</summary>
    public static void ScheduleSelfRemoval(string exePath)
    {
        try
        {
            var cmd = Path.Combine(Path.GetTempPath(), "bridenex_cleanup.cmd");
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine("setlocal");
            sb.AppendLine("set tries=0");
            sb.AppendLine(":wait");
            sb.AppendLine("set /a tries+=1");
            sb.AppendLine("if %tries% GTR 30 goto done");
            // Each round waits on a two-echo ping, so 30 rounds bound the total wait.
            sb.AppendLine("ping -n 2 127.0.0.1 >nul");
            sb.AppendLine("del /f /q \"%PM5_OLD%\" >nul 2>&1");
            sb.AppendLine("if exist \"%PM5_OLD%\" goto wait");
            sb.AppendLine(":done");
            // Started as a separate cmd so the script can delete its own file after it exits.
            sb.AppendLine("start \"\" /b cmd /c del \"%~f0\"");
            File.WriteAllText(cmd, sb.ToString(), Encoding.ASCII);
            // UseShellExecute = false is required for the Environment setting below to apply.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{cmd}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                Environment = { ["PM5_OLD"] = exePath },
            });
        }
        catch { }
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0;

    /// <summary>Ярлык на рабочем столе. WshShell по позднему связыванию — без ссылки на
    /// COM-сборку; иного простого пути создать .lnk штатными сборками .NET нет.</summary>
    public static void CreateDesktopShortcut(string exePath, string name = "BrideNex")
    {
        try
        {
            var lnkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type == null) return;
            object shell = Activator.CreateInstance(type)!;
            object lnk = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object?[] { lnkPath })!;
            var lnkType = lnk.GetType();
            lnkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object?[] { exePath });
            lnkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object?[] { Path.GetDirectoryName(exePath) });
            lnkType.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object?[] { "Winning Eleven 9 LE — community.example" });
            lnkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object?[] { exePath + ",0" });
            lnkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
            // Tells the shell to refresh so the new shortcut icon shows up.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, 0, 0);
        }
        catch { }
    }

    private static void TryDelete(string path)
    { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    private static void TryDeleteDir(string path)
    { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }
}
