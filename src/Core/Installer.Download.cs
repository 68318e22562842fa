/*
 * Downloads one pack archive for the Installer and checks it against the pack's expected sum. A
 * file already on disk with a matching sum is reused. A fresh download that fails the check is
 * deleted before an IOException is thrown.
 */
using System.IO;

namespace BrideNex.Core;

public partial class Installer
{
    /// <summary>Пак, уже лежащий в рабочей папке с верной суммой, второй раз не качается.</summary>
    private async Task DownloadPackAsync(PackInfo pack, string archive, string url,
                                         Action<long> onBytes, CancellationToken ct)
    {
        if (File.Exists(archive) && await MatchesAsync(archive, pack.H, ct).ConfigureAwait(false))
        {
            // The whole pack size is reported at once, so byte progress still adds up when the
            // download is skipped.
            onBytes(pack.S);
            return;
        }

        await UpdateService.DownloadToFileAsync(_http, url, archive, onBytes, ct).ConfigureAwait(false);
        if (!await MatchesAsync(archive, pack.H, ct).ConfigureAwait(false))
        {
            TryDelete(archive);
            throw new IOException($"Пак {pack.N} скачан с ошибкой: контрольная сумма не сошлась.");
        }
    }
}
