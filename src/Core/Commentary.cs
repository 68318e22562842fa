/*
 * Finds the commentary packs available to the game, works out which one is installed and installs
 * another by copying its archive over the game's file. List scans the commentary folder for
 * subfolders holding the archive and records each one's size. Current uses that list to identify
 * the installed file, first by size and then by content when sizes tie. ApplyAsync streams the
 * chosen pack to a temporary file and then swaps it in. Every path comes from GamePaths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrideNex.Core
{
    /// <summary>
    /// Комментаторы — файл K_SOUND.AFS игры. Каждый пакет лежит в своей папке
    /// внутри папки комментаторов, папка называется кодом пакета. Замену делаем
    /// копией файла пакета на место файла игры.
    /// </summary>
    public class CommentaryPack
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string AfsPath { get; set; }
        /// <summary>
        /// Taken once when List runs; Current compares against this stored size, not the pack
        /// file's current length.
        /// </summary>
        public long Size { get; set; }
        public override string ToString() => Name;
    }

    public static class Commentary
    {
        private const string AfsName = "K_SOUND.AFS";
        public const string DefaultId = "DEF";

        public static List<CommentaryPack> List(GamePaths game)
        {
            var dir = game.CommentaryDir;
            var res = new List<CommentaryPack>();
            if (!Directory.Exists(dir)) return res;

            // Subfolders without the archive are skipped; the folder name becomes Id and, through
            // Names, the display name.
            foreach (var d in Directory.EnumerateDirectories(dir))
            {
                var afs = Path.Combine(d, AfsName);
                if (!File.Exists(afs)) continue;
                var id = Path.GetFileName(d);
                res.Add(new CommentaryPack
                {
                    Id = id,
                    Name = Names.TryGetValue(id, out var nm) ? nm : id,
                    AfsPath = afs,
                    Size = new FileInfo(afs).Length,
                });
            }
            // The default pack comes first, since true sorts above false in descending order; the
            // rest follow by display name in the current culture, ignoring case.
            return res.OrderByDescending(p => string.Equals(p.Id, DefaultId, StringComparison.OrdinalIgnoreCase))
                      .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                      .ToList();
        }

        /// <summary>
        /// Какой из пакетов сейчас стоит на диске? Замена всегда копия, распознаётся
        /// по размеру. Совпало несколько — сравниваем побайтно.
        /// </summary>
        public static string? Current(GamePaths game, List<CommentaryPack> known)
        {
            var targetFile = game.CommentaryAfs;
            // null when the game file is missing, the list is null, or no pack matches.
            if (!File.Exists(targetFile) || known is null) return null;

            long size = new FileInfo(targetFile).Length;
            var sized = known.Where(p => p.Size == size).ToList();
            if (sized.Count == 0) return null;
            // A single size match is accepted without reading the files; only ties are compared
            // byte by byte, and the first equal one wins.
            if (sized.Count == 1) return sized[0].Id;
            foreach (var p in sized)
                if (SameContent(targetFile, p.AfsPath)) return p.Id;
            return null;
        }

        /// <summary>
        /// False for a null pack; ids compare ignoring case.
        /// </summary>
        public static bool AlreadyApplied(GamePaths game, CommentaryPack pack, List<CommentaryPack> known)
            => pack is not null && string.Equals(Current(game, known), pack.Id, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Копия потоком во временный файл рядом с целевым; по окончании старый
        /// файл удаляется, а временный встаёт на его место.
        /// </summary>
        public static async Task ApplyAsync(GamePaths game, CommentaryPack pack,
                                            IProgress<double>? progress, CancellationToken ct)
        {
            if (pack is null) throw new ArgumentNullException(nameof(pack));
            if (!File.Exists(pack.AfsPath))
                throw new FileNotFoundException("Нет файла комментаторов: " + pack.AfsPath);

            var target = game.CommentaryAfs;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The temporary file lives beside the target, so the final move stays within one
            // folder.
            var tmp = target + ".pm5part";

            try
            {
                using (var src = new FileStream(pack.AfsPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true))
                using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true))
                {
                    var buf = new byte[1 << 20];
                    long done = 0;
                    int read;
                    while ((read = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                    {
                        await dst.WriteAsync(buf, 0, read, ct);
                        done += read;
                        // Progress is the fraction copied, reported after each block of up to 1
                        // MiB: a 3.5 MiB pack reports about 0.29, 0.57, 0.86 and 1.
                        progress?.Report(src.Length == 0 ? 1 : (double)done / src.Length);
                    }
                }

                // Both streams are closed at this point, so the copy is complete before the old
                // file is deleted; a cancel or error during copying throws earlier and leaves the
                // old file in place.
                if (File.Exists(target)) File.Delete(target);
                File.Move(tmp, target);
            }
            finally
            {
                // Removes a partial copy after a cancel or failure; errors here are swallowed so
                // they cannot replace the exception already thrown.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// Reads both files in 1 MiB blocks; differing lengths, differing read counts or any
        /// differing byte mean a mismatch, and reaching the end of both together means equal. Any
        /// I/O error counts as different.
        /// </summary>
        private static bool SameContent(string a, string b)
        {
            try
            {
                using var fa = File.OpenRead(a);
                using var fb = File.OpenRead(b);
                if (fa.Length != fb.Length) return false;
                var ba = new byte[1 << 20];
                var bb = new byte[1 << 20];
                while (true)
                {
                    int ra = fa.Read(ba, 0, ba.Length);
                    int rb = fb.Read(bb, 0, bb.Length);
                    if (ra != rb) return false;
                    if (ra == 0) return true;
                    for (int i = 0; i < ra; i++) if (ba[i] != bb[i]) return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Папки пакетов идут под своими кодами; для известных кодов показываем
        /// понятное название, для остальных — сам код.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
        {
            ["000"] = "Без комментаторов",
            ["DEF"] = "Корейские (как в игре)",
            ["ENG"] = "Английские",
            ["ESP"] = "Испанские",
            ["FRA"] = "Французские",
            ["ITA"] = "Итальянские",
        };
    }
}
