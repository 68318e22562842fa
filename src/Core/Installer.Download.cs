using System.IO;
using System.Net.Http;

namespace BrideNex.Core;

public partial class Installer
{
    /// <summary>Пак, уже лежащий в рабочей папке с верной суммой, второй раз не качается.</summary>
    private async Task DownloadPackAsync(PackInfo pack, string archive, string url,
                                         Action<long> onBytes, CancellationToken ct)
    {
        if (File.Exists(archive) && await MatchesAsync(archive, pack.H, ct).ConfigureAwait(false))
        {
            onBytes(pack.S);
            return;
        }

        using (var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            await using var net = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var fs = new FileStream(archive, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
            var buf = new byte[65536];
            int n;
            while ((n = await net.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                await fs.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                onBytes(n);
            }
        }

        if (!await MatchesAsync(archive, pack.H, ct).ConfigureAwait(false))
        {
            TryDelete(archive);
            throw new IOException($"Пак {pack.N} скачан с ошибкой: контрольная сумма не сошлась.");
        }
    }
}
