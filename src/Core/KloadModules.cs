/*
 * Reads the numbered entries of the DLL section of a kitserver loader config through CfgFile and
 * turns each into a KloadModule for display. Read reduces each entry's value to a bare file name
 * with DllName, skips the loader itself, and looks the name up in the catalog to get title, hint
 * and hidden flag. Names not in the catalog fall back to the file name and the raw value. A
 * missing file, or any failure while loading the config, gives an empty list instead of an
 * exception.
 */
using System.IO;

namespace BrideNex.Core;

/// <summary>
/// Список модулей kitserver — того, что написано в блоке [DLL] файла kload.cfg.
/// </summary>
public static class KloadModules
{
    /// <summary>
    /// Подписи для известных модулей. Остальные показываются по имени файла.
    ///
    /// Hidden — служебные библиотеки и общие компоненты.
    /// </summary>
    private sealed class Meta
    {
        public string Title;
        public string Hint;
        public bool Hidden;
    }

    /// <summary>
    /// Keys are bare file names compared without regard to case, because lookups use DllName's
    /// output. For example, a config line ending in KSERV.DLL still finds the kserv.dll entry.
    /// </summary>
    private static readonly Dictionary<string, Meta> Catalog = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zlib1.dll"]           = new Meta { Title = "zlib", Hint = "Служебная библиотека сжатия — на ней держатся остальные модули.", Hidden = true },
        ["libpng13.dll"]        = new Meta { Title = "libpng", Hint = "Служебная библиотека: чтение PNG — формы, лица, флаги.", Hidden = true },
        ["bzip2.dll"]           = new Meta { Title = "bzip2", Hint = "Служебная библиотека сжатия для архивов GDB.", Hidden = true },
        ["libarchive2.dll"]     = new Meta { Title = "libarchive", Hint = "Служебная библиотека: распаковка архивов GDB.", Hidden = true },
        ["libcurl.dll"]         = new Meta { Title = "libcurl", Hint = "Служебная библиотека: сетевые запросы модулей.", Hidden = true },

        ["dxtools.dll"]         = new Meta { Title = "Слой Direct3D", Hint = "Общий графический хук: через него рисуют часы, флаги и прочие накладки.", Hidden = true },
        ["network.dll"]         = new Meta { Title = "Сетевая игра", Hint = "Подключение к серверу PM5 и сами онлайн-матчи.", Hidden = true },
        ["pes5stat_module.dll"] = new Meta { Title = "Сбор статистики матчей", Hint = "Пишет протокол матча для сайта — по нему оформляются результаты.", Hidden = true },
        ["afs2fs.dll"]          = new Meta { Title = "Подмена файлов AFS", Hint = "Подкладывает файлы вместо содержимого архивов игры. На нём держится выбор шрифта выше.", Hidden = true },
        ["clock.dll"]           = new Meta { Title = "Часы и счёт", Hint = "Свой таймер и счёт поверх матча.", Hidden = true },
        ["speeder.dll"]         = new Meta { Title = "Скорость игры", Hint = "Правит игровой темп — настраивается в kitserver\\speeder.cfg.", Hidden = true },
        ["flags.dll"]           = new Meta { Title = "Флаги и баннеры", Hint = "Флаги команд на трибунах из GDB\\flags." , Hidden = true},
        ["callnames.dll"]       = new Meta { Title = "Фамилии от комментатора", Hint = "Комментатор произносит фамилии игроков.", Hidden = true },
        ["netlog.dll"]          = new Meta { Title = "Журнал сети", Hint = "Пишет лог сетевых событий.", Hidden = true },

        ["kserv.dll"]           = new Meta { Title = "Формы команд", Hint = "Комплекты формы из GDB\\uni вместо игровых." },
        ["bserv.dll"]           = new Meta { Title = "Мячи", Hint = "Мячи из GDB\\balls." },
        ["fserv.dll"]           = new Meta { Title = "Лица и причёски", Hint = "Внешность игроков из GDB\\faces." },
        ["bootserv.dll"]        = new Meta { Title = "Бутсы", Hint = "Бутсы из GDB\\boots." },
        ["stadium.dll"]         = new Meta { Title = "Стадионы", Hint = "Стадионы из GDB\\stadiums." },
        ["referees.dll"]        = new Meta { Title = "Судьи", Hint = "Внешность судьи из GDB\\referees." },
        ["refksrv.dll"]         = new Meta { Title = "Форма судей", Hint = "Комплекты судейской формы из GDB\\referee kits." },

        ["lodmixer.dll"]        = new Meta { Title = "Качество картинки", Hint = "Детализация моделей и зрители на дальних камерах — настраивается ниже." },
        ["pm5lobby.dll"]        = new Meta { Title = "Лобби PM5", Hint = "Внутриигровое лобби. Ещё в разработке." },
    };

    /// <summary>
    /// Модули из блока [DLL].
    /// Неизвестные подписываются именем файла.
    /// </summary>
    public static List<KloadModule> Read(string kloadCfgPath)
    {
        var list = new List<KloadModule>();
        // Returns an empty list, never null, so callers can iterate the result without a check.
        if (string.IsNullOrEmpty(kloadCfgPath) || !File.Exists(kloadCfgPath)) return list;

        List<CfgFile.Entry> dll;
        // Any exception from CfgFile.Load or GetNumbered is swallowed and produces the same empty
        // list as a missing file.
        try { dll = CfgFile.Load(kloadCfgPath).GetNumbered("DLL"); }
        catch { return list; }

        foreach (var e in dll)
        {
            // DllName gives null for a blank value, and a path ending in a separator gives an
            // empty string. The check below skips both.
            var name = DllName(e.Value);
            // Сам загрузчик kload.dll в список не попадает.
            if (string.IsNullOrEmpty(name) || string.Equals(name, "kload.dll", StringComparison.OrdinalIgnoreCase))
                continue;

            // For an unknown name TryGetValue leaves meta null, and each null-conditional fallback
            // below then supplies the file name, a generic hint built from the full value, or
            // Hidden = false.
            Catalog.TryGetValue(name, out var meta);
            // Key keeps the config's own numbered key and Enabled keeps the entry's state, so the
            // list maps back onto the exact cfg lines.
            list.Add(new KloadModule
            {
                Key = e.Key,
                Dll = name,
                Title = meta?.Title ?? name,
                Hint = meta?.Hint ?? ("Модуль kitserver: " + e.Value),
                Enabled = e.Enabled,
                Hidden = meta?.Hidden ?? false,
            });
        }
        return list;
    }

    /// <summary>DLL1="C:\\Users\\...\\pes5stat_module.dll" → pes5stat_module.dll.</summary>
    public static string? DllName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Outer whitespace is trimmed first and the quotes after it, so whitespace inside the
        // quotes stays. For example, `  "C:\Games\kitserver\clock.dll" ` becomes
        // C:\Games\kitserver\clock.dll.
        var v = value.Trim().Trim('"');
        // Takes whichever separator comes last, so mixed backslash and slash paths work. For
        // C:\Games\kitserver\clock.dll, i points at the final backslash and the result is
        // clock.dll.
        int i = v.LastIndexOfAny(new[] { '\\', '/' });
        return i < 0 ? v : v[(i + 1)..];
    }
}
