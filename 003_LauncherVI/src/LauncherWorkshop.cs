/*
 * Defines the data shapes used for workshop installs. These are a target build descriptor, a
 * JSON-persisted record of an installed item, and result records for operations on one item or on
 * one repo. The installed record tracks the item's files, per-file hashes, enabled and disabled
 * files, and proxy layout. Its JsonPropertyName attributes fix the camelCase keys it is written
 * and read under, and property initializers supply values for keys absent from stored JSON.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LauncherVI;

internal sealed record ModTargetBuild(
    string Repo,
    string Version,
    string BuildId,
    string Directory,
    string FileName = "");

internal sealed class WorkshopInstalledRecord
{
    /// <summary>
    /// Falls back to Id when DisplayName is null, empty or whitespace. JsonIgnore keeps this
    /// computed value out of the serialized record.
    /// </summary>
    [JsonIgnore]
    internal string EffectiveDisplayName =>
        string.IsNullOrWhiteSpace(DisplayName) ? Id : DisplayName;

    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "plugin";

    [JsonPropertyName("sourceType")]
    public string SourceType { get; set; } = "workshop";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("targetRepo")]
    public string TargetRepo { get; set; } = string.Empty;

    [JsonPropertyName("targetVersion")]
    public string TargetVersion { get; set; } = string.Empty;

    [JsonPropertyName("targetBuildId")]
    public string TargetBuildId { get; set; } = string.Empty;

    [JsonPropertyName("installedPath")]
    public string InstalledPath { get; set; } = string.Empty;

    [JsonPropertyName("files")]
    public List<string> Files { get; set; } = new();

    [JsonPropertyName("fileHashes")]
    public Dictionary<string, string> FileHashes { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("disabledFiles")]
    public List<string> DisabledFiles { get; set; } = new();

    [JsonPropertyName("installLayout")]
    public string InstallLayout { get; set; } = "mods-dir";

    [JsonPropertyName("proxyFiles")]
    public List<string> ProxyFiles { get; set; } = new();

    [JsonPropertyName("proxyMarker")]
    public string ProxyMarker { get; set; } = string.Empty;

    [JsonPropertyName("configPath")]
    public string ConfigPath { get; set; } = string.Empty;

    [JsonPropertyName("installedAt")]
    public string InstalledAt { get; set; } = string.Empty;
}

/// <summary>
/// Only Ok and Message are required. The path, record and the two flags default to null or false,
/// so callers set only those that apply.
/// </summary>
internal sealed record WorkshopOperationResult(
    bool Ok,
    string Message,
    string? InstalledPath = null,
    WorkshopInstalledRecord? Record = null,
    bool ProxyConflict = false,
    bool ProcessLocked = false);

/// <summary>
/// Carries the same two flags as WorkshopOperationResult, but per repo and directory with an Action
/// label.
/// </summary>
internal sealed record ModRepoOperationDetail(
    string Repo,
    string Directory,
    bool Ok,
    string Action,
    string Message,
    bool ProxyConflict = false,
    bool ProcessLocked = false);
