using System;

namespace BrideNex.Core
{
    /// <summary>
    /// Постоянные настройки лаунчера: адрес манифеста и версия.
    /// ConfigUrl и ForceSoftwareRender читаются из launcher.ini — файла,
    /// который лежит рядом с лаунчером; без него берутся значения по умолчанию.
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// Версия сборки — первые три числа версии сборки лаунчера.
        /// </summary>
        public static string Version => typeof(AppConfig).Assembly
            .GetName().Version?.ToString(3) ?? "1.0.0";

        public const string DefaultConfigUrl = "https://launcher-config.example/config.json";

        /// <summary>
        /// Returns the first non-empty value of the key, matched ignoring case, or null when the
        /// file is missing, unreadable or lacks the key.
        /// </summary>
        private static string ReadIni(string wanted)
        {
            try
            {
                var file = System.IO.Path.Combine(AppContext.BaseDirectory, "launcher.ini");
                if (!System.IO.File.Exists(file)) return null;
                foreach (var raw in System.IO.File.ReadAllLines(file))
                {
                    var line = raw.Trim();
                    // Lines starting with '#' or ';' are comments.
                    if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var key = line[..eq].Trim();
                    // Surrounding quotes are dropped, so config_url = "x" and config_url = x read
                    // the same.
                    var value = line[(eq + 1)..].Trim().Trim('"');
                    if (string.Equals(key, wanted, System.StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                        return value;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Адрес манифеста: ключ config_url из launcher.ini, иначе зашитый.</summary>
        public static string ConfigUrl { get; } = ReadIni("config_url") ?? DefaultConfigUrl;

        /// <summary>
        /// Only the exact lowercase words 1, true or yes turn it on; "True" or "on" leave it off.
        /// </summary>
        public static bool ForceSoftwareRender { get; } =
            ReadIni("software_render") is ("1" or "true" or "yes");
    }
}
