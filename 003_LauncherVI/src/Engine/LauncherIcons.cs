/*
 * Turns an owner/repo name into a local image path for the launcher list. Resolve is the
 * synchronous, memoized lookup: it tries owner_repo with each known extension, first in the icon
 * cache and then in the bundled seed folder, and records the answer in Memo, even when the answer
 * is empty. EnsureAsync refreshes the cache from the site when the cached file is missing or older
 * than Ttl. After a successful download it clears Memo so the next Resolve sees the new file. When
 * no image is found, the UI falls back to Initials.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace LauncherVI.Engine;

/// <summary>
/// 仓库头像解析。网站的仓库项宣布 logo 与头像地址，头像即这两个确定性地址，
/// 不依赖任何外形/代码推断。
///
/// 优先级：
///   1. 解析缓存（默认 7 天），已存在任意扩展名即直接使用；
///   2. 网络下载，兼容网站真实图片外链（png/jpg/webp/svg）；
///   3. 内置种子图（打包在 Resources/seed/icons）——网络不可用时兜底；
///   4. 仍无，返回空串，由界面退回首字母。
/// </summary>
internal static class LauncherIcons
{
    /// <summary>
    /// Download cap passed to LauncherNet.DownloadAsync; 2097152 bytes is 2 MiB.
    /// </summary>
    private const long MaxBytes = 2097152L;
    /// <summary>
    /// Age limit for a cached icon in EnsureAsync only; Resolve uses a cached file of any age.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromDays(7);
    /// <summary>
    /// Probe order for both cache and seed lookups: the first existing file wins, so owner_repo.png
    /// shadows owner_repo.jpg in the same folder.
    /// </summary>
    private static readonly string[] Extensions = [".png", ".jpg", ".webp", ".svg"];

    /// <summary>网站合法图片路径（本仓库自有格式 + 历史 logo 兼容）。</summary>
    private static readonly System.Text.RegularExpressions.Regex LogoPath =
        new(@"^/assets/(?:logos|repo-icons)/[A-Za-z0-9_.-]+\.(?:png|jpe?g|webp)$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>owner/repo 形状。</summary>
    private static readonly System.Text.RegularExpressions.Regex RepoPattern =
        new(@"^[A-Za-z0-9](?:[A-Za-z0-9-]{0,37}[A-Za-z0-9])?/[A-Za-z0-9_.-]{1,100}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>列表内数百条仓库，缓存命中时不重复走磁盘探测。</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> Memo = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards Memo only; the disk probing in Resolve runs outside the lock, so two callers can
    /// probe the same repo at once, and the later write wins.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Read-only icons shipped next to the executable; nothing here writes to this folder.
    /// </summary>
    internal static string SeedDir => Path.Combine(AppContext.BaseDirectory, "Resources", "seed", "icons");

    /// <summary>同步解析缓存 + 种子（含网络失败兜底）。空串=尚无图，先显示首字母。</summary>
    internal static string Resolve(string repo, string logo = "")
    {
        // A null or blank repo returns an empty string and memoizes nothing.
        if (string.IsNullOrWhiteSpace(repo))
        {
            return string.Empty;
        }

        lock (Gate)
        {
            // A hit returns the earlier answer, including an empty one, until ResetMemo or the
            // size bound clears the map.
            if (Memo.TryGetValue(repo, out var memo))
            {
                return memo;
            }
        }

        // owner/repo → owner_repo.{ext}；与构建流水的 Get-Slug 对齐，按 slug 缓存。
        var slug = LauncherPaths.Slugify(repo.Replace('/', '_'));
        var resolved = string.Empty;
        // The cache is checked before the seed folder, so a downloaded icon takes over from the
        // bundled one as soon as it exists.
        foreach (var extension in Extensions)
        {
            var cached = Path.Combine(LauncherPaths.IconCacheDir, slug + extension);
            if (File.Exists(cached))
            {
                resolved = cached;
                break;
            }
        }

        // The seed folder is reached only when no cached file exists under any extension.
        if (resolved.Length == 0)
        {
            foreach (var extension in Extensions)
            {
                var seed = Path.Combine(SeedDir, slug + extension);
                if (File.Exists(seed))
                {
                    resolved = seed;
                    break;
                }
            }
        }

        lock (Gate)
        {
            // A coarse bound: once more than 600 repos are memoized, the whole map is dropped
            // rather than single entries being evicted, and the current answer is then stored in
            // the emptied map.
            if (Memo.Count > 600)
            {
                Memo.Clear();
            }

            Memo[repo] = resolved;
        }

        return resolved;
    }

    /// <summary>无图时的首字母：多词取前两词首字，否则取前两个字符。</summary>
    internal static string Initials(string title)
    {
        // A null title is treated as empty, and an empty or blank title gives "?".
        var value = (title ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return "?";
        }

        // Example: "my-cool_app" splits into three words and gives "MC"; "launcher" is one word
        // and gives "LA"; "x" gives "X".
        var words = value.Split([' ', '-', '_', '/'], StringSplitOptions.RemoveEmptyEntries);
        if (words.Length >= 2)
        {
            return $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[1][0])}".Trim();
        }

        return value.Length >= 2 ? value[..2].ToUpperInvariant() : value.ToUpperInvariant();
    }

    /// <summary>异步刷新：网站 logo → 仓库头像，兼容真实图片类型。</summary>
    internal static async Task<string> EnsureAsync(string repo, string logo, CancellationToken cancellation)
    {
        // Uses the same slug rule as Resolve, so both look at the same cache file names.
        var slug = LauncherPaths.Slugify(repo.Replace('/', '_'));
        var cached = Extensions
                .Select(extension => Path.Combine(LauncherPaths.IconCacheDir, slug + extension))
                .FirstOrDefault(File.Exists);
        // A fresh cached file is returned without touching the network; a stale one is kept as the
        // fallback for every failure path below.
        if (cached is not null && IsFresh(cached))
        {
            return cached;
        }

        // 只有 https 且无 UserInfo 的 dashboardUrl 才可作为图源。
        var url = IconUrl(repo, logo);
        // With no usable URL, the stale cached file, or an empty string, is returned.
        if (url is null)
        {
            return cached ?? string.Empty;
        }

        try
        {
            // The download goes to a unique temp file first, so a partial or failed transfer never
            // lands in the cache under the real name.
            var temp = Path.Combine(Path.GetTempPath(), $"launcherVI-icon-{Guid.NewGuid():N}");
            try
            {
                await LauncherNet.DownloadAsync(
                        url,
                        temp,
                        MaxBytes,
                        null,
                        cancellation).ConfigureAwait(false);

                // The stored extension comes from the downloaded bytes, not from the URL.
                var extension = SniffExtension(temp);
                var destination = Path.Combine(LauncherPaths.IconCacheDir, slug + extension);
                Directory.CreateDirectory(LauncherPaths.IconCacheDir);
                // overwrite replaces an older file with the same extension; a file under another
                // extension stays, and lookups take whichever comes first in Extensions.
                File.Move(temp, destination, overwrite: true);
                // Drops memoized answers so Resolve stops returning the previous path, or an empty
                // string, for this repo.
                ResetMemo();
                return destination;
            }
            finally
            {
                // After a successful Move the temp name no longer exists, and File.Delete on a
                // missing file does not throw, so this only cleans up after a failure.
                try { File.Delete(temp); } catch (IOException) { }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Cancellation, network, disk and format errors all fall back to the stale cached file
            // or an empty string; other exception types propagate.
            return cached ?? string.Empty;
        }
    }

    private static bool IsFresh(string file)
    {
        try
        {
            // Example: a file written 8 days ago is at least Ttl old, so it is treated as stale
            // and downloaded again.
            return DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < Ttl;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>嗅探 PNG / JPEG / WebP / SVG 魔数——网站/作者图片可能是除 PNG 外的格式，保原扩展名才能正确显示。</summary>
    private static string SniffExtension(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            Span<byte> header = stackalloc byte[12];
            var read = stream.Read(header);
            // Checks run in order on at most 12 header bytes; a file shorter than a check's
            // minimum length skips that check.
            if (read >= 8 && header[0] == 0x89 && header[1] == 0x50)
            {
                return ".png";
            }

            if (read >= 3 && header[0] == 0xFF && header[1] == 0xD8)
            {
                return ".jpg";
            }

            if (read >= 12 && header[0] == 0x52 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x46)
            {
                return ".webp";
            }

            if (read >= 5 && header[0] == 0x3C)
            {
                return ".svg";
            }
        }
        catch (IOException)
        {
        }

        // Anything unrecognised, including an empty or unreadable file, is saved as .png.
        return ".png";
    }

    /// <summary>头像源：优先 logo，其次 owner/repo 形状仓库（交由 avatar 端点解析）。</summary>
    private static string? IconUrl(string repo, string logo)
    {
        // Both URL shapes are rooted at the dashboard's origin, whatever host an absolute logo URL
        // named.
        var origin = SiteOrigin(LauncherSettingsStore.Current.Cloud.DashboardUrl);
        if (!string.IsNullOrWhiteSpace(logo))
        {
            var path = logo;
            // An absolute https logo contributes only its path; any other form keeps the whole
            // string, which must then itself start with /assets/ to pass LogoPath.
            if (Uri.TryCreate(logo, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps)
            {
                path = uri.AbsolutePath;
            }

            if (LogoPath.IsMatch(path))
            {
                return origin + path;
            }
        }

        // Example: repo "Some-Owner/tool" gives origin + "/assets/repository-avatars/some-owner";
        // only the owner part is used, so all repos of one owner share one avatar URL.
        if (RepoPattern.IsMatch(repo))
        {
            return origin + "/assets/repository-avatars/" + repo.Split('/')[0].ToLowerInvariant();
        }

        return null;
    }

    /// <summary>从 dashboardUrl 取 scheme+host（剥路径 / query / userinfo）。</summary>
    private static string SiteOrigin(string dashboardUrl)
    {
        // Only an absolute https URL without user info is used, and GetLeftPart(Authority) keeps
        // its scheme, host and any non-default port; otherwise a fixed default origin is returned.
        if (Uri.TryCreate(dashboardUrl, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(uri.UserInfo))
        {
            return uri.GetLeftPart(UriPartial.Authority);
        }

        return "https://vi.launcher-site.example";
    }

    internal static void ResetMemo()
    {
        lock (Gate)
        {
            Memo.Clear();
        }
    }

    internal static void ClearCache()
    {
        // Memo is cleared too, so no memoized path keeps pointing at a deleted file.
        ResetMemo();
        LauncherPaths.DeleteTree(LauncherPaths.IconCacheDir);
    }

    internal static (string Directory, int Count) Stats()
    {
        var directory = LauncherPaths.IconCacheDir;
        // Counts every file in the cache folder, whether or not it came from this class.
        var count = Directory.Exists(directory) ? Directory.GetFiles(directory).Length : 0;
        return (directory, count);
    }
}
