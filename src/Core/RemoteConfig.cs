using System.Text.Json.Serialization;

namespace BrideNex.Core;

/// <summary>
/// Удалённый конфиг лаунчера (config.json в раздаче PM5).
/// </summary>
public class RemoteConfig
{
    /// <summary>Сведения о свежей версии лаунчера — по ним решается, что пора обновиться.</summary>
    public LauncherInfo? Launcher { get; set; }
    /// <summary>URL манифеста раздачи.</summary>
    public string ManifestUrl { get; set; }
    /// <summary>Базовый адрес файлов раздачи.</summary>
    public string BaseUrl { get; set; }
    /// <summary>Базовый адрес архивов раздачи.</summary>
    public string PacksBaseUrl { get; set; }
    public string DefaultInstallDir { get; set; }
    public int DefaultCameraZoom { get; set; }
    public int InstallParallelism { get; set; }
    /// <summary>
    /// Null means the remote config gave no keys for that file. The *Remove lists are nullable in
    /// the same way.
    /// </summary>
    public Dictionary<string, string>? KloadKeys { get; set; }
    public Dictionary<string, string>? NetworkKeys { get; set; }
    public List<string>? KloadRemove { get; set; }
    public List<string>? NetworkRemove { get; set; }
    /// <summary>URL страницы регистрации.</summary>
    public string? RegisterUrl { get; set; }
    public string? ServerSerial { get; set; }

    /// <summary>Id сервера по умолчанию.</summary>
    public string? DefaultServerId { get; set; }
    public string? News { get; set; }
    /// <summary>Картинка новости; NewsLink — адрес, куда она ведёт.</summary>
    public string? NewsImage { get; set; }
    public string? NewsLink { get; set; }
    /// <summary>Серверы, к которым лаунчер умеет подключаться.</summary>
    public List<ServerEntry> Servers { get; set; } = new();
}

public class LauncherInfo
{
    /// <summary>
    /// Compared with System.Version by SelfUpdate.IsNewer. A value that does not parse never counts
    /// as newer. It also appears in the temp file name.
    /// </summary>
    public string? Version { get; set; }
    /// <summary>URL свежего файла лаунчера.</summary>
    public string? Url { get; set; }
    /// <summary>SHA-256 файла лаунчера; пусто — сумма не проверяется.</summary>
    public string? Sha256 { get; set; }
}

/// <summary>Одна строка выбора сервера в лаунчере.</summary>
public class ServerEntry
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    /// <summary>host:port игрового сервера.</summary>
    public string? Host { get; set; }
    /// <summary>host:port STUN-сервера.</summary>
    public string? Stun { get; set; }

    /// <summary>
    /// Falls back to Host when Name is null, and to null when both are null.
    /// </summary>
    public override string? ToString() => Name ?? Host;
}
