/*
 * Describes manifest.json as read with System.Text.Json, plus the plan of downloads and deletions
 * built from it. UpdatePlan's totals and counts are plain settable properties, not computed from
 * Items. Whoever fills Items must keep them consistent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrideNex.Core;

/// <summary>manifest.json — описание текущей версии раздачи на сервере.</summary>
public class Manifest
{
    public string? Version { get; set; }
    public string? Generated { get; set; }
    public InstallInfo? Install { get; set; }
    public List<ManifestFile> Files { get; set; } = new();
    public List<string> PruneDirs { get; set; } = new();

    public List<string> Keep { get; set; } = new();
}

public class ManifestFile
{
    public string? P { get; set; }      // относительный путь
    public long S { get; set; }         // размер
    public string? H { get; set; }      // sha256, hex в нижнем регистре
}

public class InstallInfo
{
    public string? SnapshotOf { get; set; }
    public long UnpackedBytes { get; set; }
    public int FileCount { get; set; }
    public string? RegistryFile { get; set; }
    public List<PackInfo> Packs { get; set; } = new();
}

public class PackInfo
{
    public string? N { get; set; }      // имя архива
    public long S { get; set; }         // размер
    public string? H { get; set; }      // sha256
    public int F { get; set; }
}

public enum PlanAction { Download, Delete }

public class PlanItem
{
    public PlanAction Action { get; set; }
    public string RelPath { get; set; }
    public long Size { get; set; }
    public string? Hash { get; set; }

    /// <summary>Почему нужно действие.</summary>
    public string? Reason { get; set; }
}

/// <summary>План обновления: что скачать и что удалить.</summary>
public class UpdatePlan
{
    public Manifest? Manifest { get; set; }
    public long TotalDownloadBytes { get; set; }
    public int DownloadCount { get; set; }
    public int DeleteCount { get; set; }
    public List<PlanItem> Items { get; set; } = new();

    /// <summary>
    /// Looks only at Items, so a plan whose counts are nonzero but which has no items still counts
    /// as empty.
    /// </summary>
    public bool IsEmpty => Items.Count == 0;
}
