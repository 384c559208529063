using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LauncherVI.Engine;

namespace LauncherVI;

/// <summary>每个仓库最近一次被用户打开时的内容指纹。</summary>
internal sealed class RepositorySeenEntry
{
    public string Fingerprint { get; set; } = string.Empty;

    public string SeenAt { get; set; } = string.Empty;
}

/// <summary>`repository-seen.json` 的反序列化结构。</summary>
internal sealed class RepositorySeenState
{
    public int Version { get; set; } = 1;

    public Dictionary<string, RepositorySeenEntry> Repos { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// 仓库「未读推送」的本地已读快照：按仓库记录最近一次写入的内容指纹与时间。
/// </summary>
internal static class LauncherRepositorySeenStore
{
    private const int MaxBytes = 262_144;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        MaxDepth = 8
    };

    private static readonly object Gate = new();
    private static RepositorySeenState? _cached;

    internal static string FilePath => Path.Combine(LauncherPaths.DataDir, "repository-seen.json");

    /// <summary>
    /// 把仓库的当前内容压成一串字符串来比较。
    /// 按版本名排序，每个版本拼入版本名、显示名、构建时间与可用构建数（按 IsUsable 计数）。
    /// </summary>
    internal static string Fingerprint(RepositoryRecord repository)
    {
        var builder = new StringBuilder(64);
        foreach (var version in repository.Versions.OrderBy(version => version.Name, StringComparer.Ordinal))
        {
            builder.Append(version.Name)
                .Append('@').Append(version.DisplayName)
                .Append('@').Append(version.BuiltAt)
                .Append('@').Append(version.Builds.Count(build => build.Asset.IsUsable).ToString(CultureInfo.InvariantCulture))
                .Append('|');
        }
        return builder.ToString();
    }

    /// <summary>读取某个仓库已读快照里的指纹。</summary>
    internal static bool TryGet(string repo, out string fingerprint)
    {
        fingerprint = string.Empty;
        if (string.IsNullOrWhiteSpace(repo))
        {
            return false;
        }

        lock (Gate)
        {
            if (!Current().Repos.TryGetValue(repo, out var entry) || entry is null)
            {
                return false;
            }

            fingerprint = entry.Fingerprint;
            return fingerprint.Length > 0;
        }
    }

    /// <summary>把一个仓库的当前内容收进已读快照。</summary>
    internal static void Remember(string repo, string fingerprint)
    {
        if (string.IsNullOrWhiteSpace(repo) || fingerprint.Length == 0)
        {
            return;
        }

        lock (Gate)
        {
            var state = Current();
            state.Repos[repo] = new RepositorySeenEntry
            {
                Fingerprint = fingerprint,
                SeenAt = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            };
            Write(state);
        }
    }

    /// <summary>
    /// 把多个仓库的指纹一次写进已读快照；只落盘一次，而不是每个仓库各写一遍。
    /// </summary>
    internal static void Remember(IReadOnlyList<(string repo, string fingerprint)> entries)
    {
        if (entries.Count == 0)
        {
            return;
        }

        lock (Gate)
        {
            var state = Current();
            var seenAt = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            foreach (var (repo, fingerprint) in entries)
            {
                if (string.IsNullOrWhiteSpace(repo) || fingerprint.Length == 0)
                {
                    continue;
                }
                state.Repos[repo] = new RepositorySeenEntry
                {
                    Fingerprint = fingerprint,
                    SeenAt = seenAt
                };
            }
            Write(state);
        }
    }

    private static RepositorySeenState Current()
    {
        lock (Gate)
        {
            return _cached ??= Load();
        }
    }

    private static RepositorySeenState Load()
    {
        var state = Read();
        var repos = new Dictionary<string, RepositorySeenEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var (repo, entry) in state?.Repos ?? [])
        {
            if (repo.Length == 0 || entry is null || entry.Fingerprint.Length == 0)
            {
                continue;
            }
            repos[repo] = entry;
        }
        return new RepositorySeenState { Version = 1, Repos = repos };
    }

    private static RepositorySeenState? Read()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }
            if (new FileInfo(FilePath).Length > MaxBytes)
            {
                LauncherLog.Write("repository", $"仓库未读快照过大（>{MaxBytes} 字节），本次当作没有快照处理：{FilePath}");
                return null;
            }
            return JsonSerializer.Deserialize<RepositorySeenState>(File.ReadAllText(FilePath), Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            LauncherLog.Write("repository", "读取仓库未读快照失败：" + ex.Message);
            return null;
        }
    }

    private static void Write(RepositorySeenState state)
    {
        try
        {
            LauncherPaths.WriteAllTextAtomic(FilePath, JsonSerializer.Serialize(state, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            LauncherLog.Write("repository", "写入仓库未读快照失败：" + ex.Message);
        }
    }
}
