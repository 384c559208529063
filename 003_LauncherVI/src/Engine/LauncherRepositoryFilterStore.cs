/*
 * Persists which repository brands are selected, as a small JSON file in the data directory, with
 * one process-wide cached copy guarded by a lock. On first access Load reads the file. If the file
 * is missing, oversized, unreadable, uninitialized, or a gpu-sourced state with no brands, Load
 * seeds a fresh state from LauncherGpuVendors.Detect and writes it. SaveUserBrands replaces the
 * cache and the file with a user-sourced state that keeps the last detected vendor.
 */
using System.Text.Json;

namespace LauncherVI.Engine;

/// <summary>
/// Serialized filter state. This store writes Source as "user" or "gpu", and Detected keeps the
/// vendor tag from the last detection run. Public setters let System.Text.Json bind the properties.
/// </summary>
internal sealed class RepositoryBrandFilterState
{
    // Initialized 记录是否已经初始化 —— 含 gpu 空列表，因此不能从 Brands 是否为空推断。
    public bool Initialized { get; set; }
    public string Source { get; set; } = "user";
    public string Detected { get; set; } = string.Empty;
    public List<string> Brands { get; set; } = [];

    internal bool IsUserChoice() => string.Equals(Source, "user", StringComparison.OrdinalIgnoreCase);
}

internal static class LauncherRepositoryFilterStore
{
    /// <summary>
    /// A file larger than 64 KiB is ignored by Read and handled like a missing file.
    /// </summary>
    private const int MaxBytes = 64 * 1024;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. JSON nested deeper
    /// than 8 levels fails with a JsonException, which Read catches.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, MaxDepth = 8 };
    private static readonly object Gate = new();
    private static RepositoryBrandFilterState? _cached;

    internal static string FilePath => Path.Combine(LauncherPaths.DataDir, "repository-filter.json");

    internal static RepositoryBrandFilterState Current
    {
        get
        {
            lock (Gate)
            {
                // The first access may scan the registry and write the file while it holds the
                // lock.
                return _cached ??= Load();
            }
        }
    }

    /// <summary>
    /// Exposes the cached state's own Brands list.
    /// </summary>
    internal static IReadOnlyList<string> SelectedBrands => Current.Brands;

    internal static void SaveUserBrands(IEnumerable<string> brands)
    {
        lock (Gate)
        {
            // If nothing is cached yet, Load runs first and may detect and write a gpu state
            // before the user's choice overwrites it.
            var current = _cached ?? Load();
            var next = new RepositoryBrandFilterState
            {
                Initialized = true,
                Source = "user",
                Detected = current.Detected,
                Brands = LauncherRepositoryBrands.FromTags(brands),
            };
            // The cache is updated before the write. Write only logs failures, so a failed write
            // still leaves the new choice in effect for this process.
            _cached = next;
            Write(next);
        }
    }

    private static RepositoryBrandFilterState Load()
    {
        var value = Read();
        // A stored state is kept unless it is uninitialized, or came from detection with an empty
        // list. So a machine first seen with no recognized vendor is detected again on a later
        // load, while an empty list chosen by the user is kept.
        if (value is { Initialized: true } && !(string.Equals(value.Source, "gpu", StringComparison.OrdinalIgnoreCase) && value.Brands.Count == 0))
        {
            // A file with a blank source is treated as a user choice.
            if (string.IsNullOrWhiteSpace(value.Source))
            {
                value.Source = "user";
            }
            return value;
        }
        var detected = LauncherGpuVendors.Detect();
        // The state is marked Initialized even when nothing was detected, so an empty Brands list
        // here still counts as a finished setup.
        var gpuValue = new RepositoryBrandFilterState { Initialized = true, Source = "gpu", Detected = detected };
        if (detected.Length > 0)
        {
            gpuValue.Brands.Add(detected);
        }
        LauncherLog.Write("repository", $"仓库品牌筛选初始化：本机显卡 {(detected.Length > 0 ? detected : "未识别")}");
        Write(gpuValue);
        return gpuValue;
    }

    private static RepositoryBrandFilterState? Read()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }
            // An oversized file is skipped unread; Load then rebuilds from detection and
            // overwrites it.
            if (new FileInfo(FilePath).Length > MaxBytes)
            {
                return null;
            }
            var value = JsonSerializer.Deserialize<RepositoryBrandFilterState>(File.ReadAllText(FilePath), Json);
            if (value is null)
            {
                return null;
            }
            // Every read normalizes the stored brands through LauncherRepositoryBrands.FromTags.
            value.Brands = LauncherRepositoryBrands.FromTags(value.Brands);
            return value;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            LauncherLog.Write("repository", $"读取仓库品牌筛选失败：{ex.Message}");
            return null;
        }
    }

    private static void Write(RepositoryBrandFilterState state)
    {
        try
        {
            LauncherPaths.WriteAllTextAtomic(FilePath, JsonSerializer.Serialize(state, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            LauncherLog.Write("repository", $"写入仓库品牌筛选失败：{ex.Message}");
        }
    }
}
