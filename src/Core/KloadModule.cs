namespace BrideNex.Core;

/// <summary>Модуль-хук KLoad: строка каталога kload\modules.ini + состояние.</summary>
public class KloadModule
{
    /// <summary>
    /// All properties are plain settable values; strings stay null until assigned.
    /// </summary>
    public string Key { get; set; }
    public string Dll { get; set; }
    public string Title { get; set; }
    public string Hint { get; set; }
    public bool Hidden { get; set; }          // не показывать по умолчанию
    public bool Enabled { get; set; }
}
