using System.Globalization;

namespace BrideNex.Core;

/// <summary>Сверка папки игры с манифестом раздачи и докачка отличий.</summary>
public class UpdateService
{
    private static readonly string[] Units = { "Б", "КБ", "МБ", "ГБ" };

    /// <summary>812 Б, 1,5 КБ, 15,3 ГБ.</summary>
    public static string Human(long bytes)
    {
        double v = bytes;
        int u = 0;
        while (Math.Abs(v) >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
        return v.ToString("0.#", CultureInfo.CurrentCulture) + " " + Units[u];
    }

    /// <summary>Адрес файла раздачи: сегменты пути экранируются (в именах бывают пробелы).</summary>
    public static string CombineUrl(string baseUrl, string relPath) =>
        baseUrl.TrimEnd('/') + "/" + string.Join("/", relPath.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
}
