/*
 * Decides whether installed launcher content has newer versions and applies those updates. Version
 * strings are split into digit runs, classified as date, build or semver, and compared segment by
 * segment; DiffRelease uses this against a remote release, with a publish-versus-deploy time
 * fallback. CheckAsync fetches the repository catalog, groups installed builds and recorded
 * installs by repo, asks FindCatalogUpdate for a newer version of each, sorts the candidates by
 * publish time and saves them with the check time. ShouldCheck reads that saved time to throttle
 * checks, and ApplyAsync takes its version hint from the saved result before installing, clearing
 * shader cache and recording the deployment.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace LauncherVI.Engine;

/// <summary>
/// 比较本地已安装的版本与远端最新版本，整理可更新列表并执行更新。
/// </summary>
internal static class LauncherUpdates
{
    /// <summary>
    /// A first number at or above this marks a date-style version; any lower first number can only
    /// be a semver part.
    /// </summary>
    private const int DateMinYear = 1900;
    /// <summary>
    /// ShouldCheck uses this when IntervalMinutes is zero or negative, then raises any interval to
    /// at least MinIntervalMinutes, so a setting of 2 becomes 5.
    /// </summary>
    private const int DefaultIntervalMinutes = 60;
    private const int MinIntervalMinutes = 5;

    /// <summary>
    /// With equal version numbers but different tags, DiffRelease reports an update only if
    /// publishing came more than this long after deployment.
    /// </summary>
    private static readonly TimeSpan FallbackMinDelta = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Each run of ASCII digits is one segment and everything else is a separator, so "v1.10.2-rc3"
    /// yields 1, 10, 2, 3.
    /// </summary>
    private static readonly Regex Digits = new("[0-9]+", RegexOptions.Compiled);

    internal static ParsedVersion ParseVersion(string text)
    {
        var raw = text ?? string.Empty;
        // A digit run too large for int fails TryParse and becomes 0 rather than throwing.
        var numbers = Digits.Matches(raw)
            .Select(match => int.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0)
            .ToList();
        var kind = VersionKind.Unknown;
        if (numbers.Count >= 4 && numbers[0] >= DateMinYear)
        {
            kind = VersionKind.Date;
        }
        else if (Regex.IsMatch(raw, "build", RegexOptions.IgnoreCase))
        {
            kind = VersionKind.Build;
        }
        else if (numbers.Count is >= 1 and <= 3 && numbers.All(number => number < DateMinYear))
        {
            kind = VersionKind.Semver;
        }

        // Date is filled whenever the first three numbers form a real day, regardless of Kind, so
        // Build or Unknown versions can carry a date too.
        return new ParsedVersion
        {
            Raw = raw,
            Numbers = numbers,
            Date = ParseDateFromNumbers(numbers),
            Kind = kind,
        };
    }

    private static DateTime? ParseDateFromNumbers(IReadOnlyList<int> numbers)
    {
        // Only the first three numbers are read as year, month and day; any further numbers are
        // ignored here.
        if (numbers.Count < 3)
        {
            return null;
        }

        var year = numbers[0];
        var month = numbers[1];
        var day = numbers[2];
        // This range check lets day 31 through for every month, so a case such as month 2, day 30
        // reaches the constructor and is caught below.
        if (year is < 1900 or > 9999 || month is < 1 or > 12 || day is < 1 or > 31)
        {
            return null;
        }

        try
        {
            // 月份天数不符时构造函数抛出异常，此时返回 null。
            var date = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);
            return date.Year == year && date.Month == month && date.Day == day ? date : null;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Missing trailing segments count as 0, so [1,2] equals [1,2,0] and [1,2,1] beats [1,2]; the
    /// first differing segment decides with 1 or -1.
    /// </summary>
    private static int CompareNumbers(IReadOnlyList<int> left, IReadOnlyList<int> right)
    {
        var length = Math.Max(left.Count, right.Count);
        for (var index = 0; index < length; index++)
        {
            var leftValue = index < left.Count ? left[index] : 0;
            var rightValue = index < right.Count ? right[index] : 0;
            if (leftValue == rightValue)
            {
                continue;
            }

            return leftValue > rightValue ? 1 : -1;
        }

        return 0;
    }

    /// <summary>
    /// 比较两个版本：日期版本（yyyy.M.d.n）始终比语义化版本（1.0.3）新，
    /// 其余情况逐段比较数字。没有数字的版本返回 0（相同）。
    /// </summary>
    internal static int CompareVersions(string left, string right)
    {
        var leftVersion = ParseVersion(left);
        var rightVersion = ParseVersion(right);
        // A side with no digits, such as "local", makes the result 0, which callers treat as no
        // update.
        if (leftVersion.Numbers.Count == 0 || rightVersion.Numbers.Count == 0)
        {
            return 0;
        }

        // A date version ranks newer than a semver version without looking at the remaining
        // numbers.
        if (leftVersion.Kind == VersionKind.Date &&
            rightVersion.Kind == VersionKind.Semver &&
            rightVersion.Numbers[0] < DateMinYear)
        {
            return 1;
        }

        if (rightVersion.Kind == VersionKind.Date &&
            leftVersion.Kind == VersionKind.Semver &&
            leftVersion.Numbers[0] < DateMinYear)
        {
            return -1;
        }

        // Every other pairing, including two dates, two semvers, Build or Unknown, falls back to
        // plain segment comparison.
        return CompareNumbers(leftVersion.Numbers, rightVersion.Numbers);
    }

    /// <summary>没有任何版本号的来源（空或 local）。</summary>
    internal static bool IsUnversioned(string version)
    {
        // Null and whitespace-only strings trim to empty, and "local" matches in any letter case.
        var normalized = (version ?? string.Empty).Trim();
        return normalized.Length == 0 ||
               string.Equals(normalized, "local", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 把“本地端口”记录的版本与“远端发布”对比。
    /// 版本号相同但标签不同、且发布时间比部署时间晚超过 <see cref="FallbackMinDelta"/> 时也视为有更新。
    /// </summary>
    internal static UpdateDiff DiffRelease(InstalledPort? entry, IReadOnlyList<AdapterRelease>? releases)
    {
        // A missing entry gives an empty current version, which IsUnversioned catches below.
        var current = entry?.Version ?? string.Empty;
        var release = releases is null ? null : LauncherDeploy.PickRelease(releases);
        // A null list or no release picked returns a diff with no Latest, no Release and HasUpdate
        // false.
        if (release is null)
        {
            return new UpdateDiff { Current = current, Reason = "没有可用的发布版本" };
        }

        var latest = release.Tag ?? string.Empty;
        // With no recorded version the release is returned but HasUpdate stays false, so the first
        // sight records the tag without offering an update.
        if (IsUnversioned(current))
        {
            return new UpdateDiff { Current = current, Latest = latest, Reason = "首次记录版本", Release = release };
        }

        // latest is the left argument, so a positive result means the remote tag is newer.
        var compare = CompareVersions(latest, current);
        if (compare > 0)
        {
            return new UpdateDiff { HasUpdate = true, Current = current, Latest = latest, Reason = "有新版本", Release = release };
        }

        if (compare < 0)
        {
            return new UpdateDiff { Current = current, Latest = latest, Reason = "本地版本更新", Release = release };
        }

        // Reached when the numbers compare equal, including when either side has no digits. Tags
        // must differ exactly and both times must parse as UTC; published 10:05 against deployed
        // 10:00 is five minutes, above the one-minute threshold, so it counts as an update.
        if (!string.Equals(latest, current, StringComparison.Ordinal) &&
            DateTime.TryParse(release.PublishedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var publishedAt) &&
            DateTime.TryParse(entry?.DeployedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var deployedAt) &&
            publishedAt - deployedAt > FallbackMinDelta)
        {
            return new UpdateDiff { HasUpdate = true, Current = current, Latest = latest, Reason = "发布页有更新的构建", Release = release };
        }

        return new UpdateDiff { Current = current, Latest = latest, Reason = "已是最新", Release = release };
    }

    internal static long ReleaseSize(AdapterRelease release)
    {
        // A null release or an empty asset list reports size 0.
        var assets = release?.Assets ?? new List<AdapterAsset>();
        if (assets.Count == 0)
        {
            return 0;
        }

        var hardware = new LauncherAdapter();
        // Uses the size of the asset PickAsset chooses; if none is chosen or its size is not
        // positive, all asset sizes are summed, so assets of 10 and 20 give 30.
        return LauncherDeploy.PickAsset(assets, hardware)?.Size is > 0 and var size ? size : assets.Sum(asset => asset.Size);
    }

    /// <summary>
    /// Pairs the newest installed catalog version with the newer catalog version chosen to replace
    /// it.
    /// </summary>
    internal sealed record CatalogUpdateTarget(RepositoryVersion Current, RepositoryVersion Latest);

    /// <summary>到时间了才检查，避免频繁请求发布页。</summary>
    internal static bool ShouldCheck(LauncherSettings settings, DateTime? now = null)
    {
        if (!settings.Updates.AutoCheck)
        {
            return false;
        }

        // An empty or unparseable LastCheckAt means no usable previous check, so a check is due
        // now.
        if (settings.Updates.LastCheckAt.Length == 0)
        {
            return true;
        }

        if (!DateTime.TryParse(settings.Updates.LastCheckAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var last))
        {
            return true;
        }

        var interval = settings.Updates.IntervalMinutes > 0 ? settings.Updates.IntervalMinutes : DefaultIntervalMinutes;
        interval = Math.Max(MinIntervalMinutes, interval);
        // now lets a caller supply a fixed clock; with interval 60 and the last check 50 minutes
        // ago the result is false.
        var delta = (now ?? DateTime.UtcNow) - last;
        return delta >= TimeSpan.FromMinutes(interval);
    }

    /// <summary>拿每个已安装仓库的最新版本与已安装的构建对比，整理成“可更新”列表。</summary>
    internal static async Task<UpdateCheckResult> CheckAsync(
        CancellationToken cancellation,
        Action<string>? log = null,
        bool includeSourceBuilds = true)
    {
        var settings = LauncherSettingsStore.Current;
        // Round-trip "o" format, so ShouldCheck can parse it back once it is saved as LastCheckAt.
        var result = new UpdateCheckResult { CheckedAt = DateTime.UtcNow.ToString("o") };
        var skipped = 0;
        var downloader = new RepositoryDownloader(
            LauncherHttpAccess.Client,
            "https://console.launcher.example",
            "https://api.launcher.example/repos");
        // The catalog is fetched once and every repo below is matched against this single copy.
        var catalog = await downloader.FetchCatalogAsync(cancellation).ConfigureAwait(false);
        log?.Invoke($"仓库目录已载入：{catalog.Repositories.Count} 个仓库（本站目录）");

        // Case-insensitive keys merge repo names that differ only in letter case.
        var repositories = new Dictionary<string, List<InstalledBuild>>(StringComparer.OrdinalIgnoreCase);
        foreach (var build in LauncherInstalledBuilds.Load())
        {
            // A build is kept only with a repo, a version, and a record that Find still locates by
            // repo, version and build id.
            if (string.IsNullOrWhiteSpace(build.Repo) ||
                string.IsNullOrWhiteSpace(build.Version) ||
                LauncherInstalledBuilds.Find(build.Repo, build.Version, build.BuildId) is null)
            {
                continue;
            }

            if (!repositories.TryGetValue(build.Repo, out var installedBuilds))
            {
                repositories[build.Repo] = installedBuilds = [];
            }

            installedBuilds.Add(build);
        }

        // Recorded installs that are not adopted or built and have a version add a single build
        // with no BuildId, but only for repos not already grouped from real builds.
        foreach (var (repo, entry) in settings.Installed.ToArray())
        {
            if (!entry.IsAdopted &&
                !entry.IsBuilt &&
                !string.IsNullOrWhiteSpace(entry.Version) &&
                !repositories.ContainsKey(repo))
            {
                repositories[repo] =
                [
                    new InstalledBuild { Repo = repo, Version = entry.Version }
                ];
            }
        }

        // Adapters are detected once; FindCatalogUpdate uses them only when the current build
        // carries no vendor list.
        var adapters = LauncherGpuInventory.Detect();
        foreach (var (repo, installedBuilds) in repositories)
        {
            cancellation.ThrowIfCancellationRequested();
            // CheckedCount includes repos that are later skipped or found up to date.
            result.CheckedCount++;
            var repository = catalog.Repositories.FirstOrDefault(item => LauncherRepositoryInstall.Same(item.Repo, repo));
            if (repository is null)
            {
                skipped++;
                log?.Invoke($"{repo} 跳过：本站仓库目录中未收录");
                continue;
            }

            // No target means nothing newer or no installed version matched the catalog; this is
            // not counted as skipped.
            var target = FindCatalogUpdate(repository, installedBuilds, adapters);
            if (target is null)
            {
                continue;
            }

            var build = LauncherRepositoryInstall.PickBuild(target.Latest).Item1;
            // A latest version whose picked build is missing or has an unusable asset is counted
            // as skipped and offered to no one.
            if (build is null || !build.Asset.IsUsable)
            {
                skipped++;
                continue;
            }

            // Takes the last path segment, so "a/b" gives "b", which starts the title.
            var owner = repository.Repo.Contains('/') ? repository.Repo.Split('/')[^1] : repository.Repo;
            result.Updates.Add(new UpdateCandidate
            {
                Repo = repository.Repo,
                Title = owner + " " + target.Latest.DisplayName,
                CurrentVersion = target.Current.Name,
                LatestVersion = target.Latest.Name,
                CurrentLabel = target.Current.DisplayName,
                LatestLabel = target.Latest.DisplayName,
                PublishedAt = target.Latest.BuiltAt,
                AssetName = build.Asset.FileName,
                AssetUrl = string.Empty,
                AssetSize = build.Asset.SizeBytes,
            });
        }

        // Newest publish time first; values that fail to parse become DateTime.MinValue and sort
        // last.
        result.Updates = result.Updates.OrderByDescending(update => ParseDate(update.PublishedAt)).ToList();
        // These are saved only after the loop finishes, so a cancellation thrown above leaves the
        // previous check time and result in place.
        settings.Updates.LastCheckAt = result.CheckedAt;
        settings.Updates.LastResult = result;
        LauncherSettingsStore.Save(settings);
        log?.Invoke(FormatSummary(result.Updates));
        if (skipped > 0)
        {
            // The count covers repos missing from the catalog and repos whose newest build is
            // unusable.
            log?.Invoke($"{skipped} 个仓库在目录中暂无可用更新，已跳过");
        }

        return result;
    }

    /// <summary>名称或显示名中含 test 的版本视为测试版。</summary>
    internal static bool IsTestVersion(RepositoryVersion version)
        => version.DisplayName.Contains("test", StringComparison.OrdinalIgnoreCase) ||
           version.Name.Contains("test", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 在仓库目录中找到已安装的最新版本，再按同一厂商（或兼容的显卡）挑选更新的可用版本。
    /// 当前不是测试版时忽略测试版。
    /// </summary>
    internal static CatalogUpdateTarget? FindCatalogUpdate(
        RepositoryRecord repository,
        IReadOnlyList<InstalledBuild> installedBuilds,
        IReadOnlyList<GpuAdapter>? adapters)
    {
        // Each installed build is paired with the first catalog version whose name Same accepts;
        // builds with no catalog match are dropped.
        var matches = new List<(RepositoryVersion Version, InstalledBuild Build)>();
        foreach (var installed in installedBuilds)
        {
            var matched = repository.Versions.FirstOrDefault(entry =>
                LauncherRepositoryInstall.Same(entry.Name, installed.Version));
            if (matched is not null)
            {
                matches.Add((matched, installed));
            }
        }

        if (matches.Count == 0)
        {
            return null;
        }

        // The newest installed version by the NewestFirst order becomes current; First cannot fail
        // because matches is non-empty here.
        var currentMatch = matches.OrderBy(entry => entry.Version, LauncherVersionOrder.NewestFirst).First();
        var current = currentMatch.Version;
        // Vendors come from the catalog build whose id matches the installed build; if none
        // matches, the list is empty.
        var vendors = current.Builds.FirstOrDefault(entry =>
            LauncherRepositoryInstall.Same(entry.Id, currentMatch.Build.BuildId))?.Vendors ?? [];
        // With vendors, candidates need a usable build for those vendors; otherwise candidates are
        // versions compatible with the detected adapters that have any usable build.
        var candidates = vendors.Count > 0
            ? repository.Versions.Where(version => version.Builds.Any(build =>
                build.Asset.IsUsable && RepositoryBuildMatcher.MatchesSelectedVendors(build, vendors)))
            : RepositoryBuildMatcher.FilterCompatibleVersions(repository.Versions, adapters)
                .Where(version => version.Builds.Any(build => build.Asset.IsUsable));

        // When current is itself a test version, test versions stay eligible.
        if (!IsTestVersion(current))
        {
            candidates = candidates.Where(version => !IsTestVersion(version));
        }

        // The same ordering used to pick current puts the newest candidate first.
        var latest = candidates.OrderBy(version => version, LauncherVersionOrder.NewestFirst).FirstOrDefault();
        if (latest is null || LauncherRepositoryInstall.Same(latest.Name, current.Name))
        {
            return null;
        }

        // An update exists only when latest sorts strictly ahead of current in that ordering;
        // equal or later positions give null.
        return LauncherVersionOrder.CompareNewestFirst(latest, current) >= 0
            ? null
            : new CatalogUpdateTarget(current, latest);
    }

    /// <summary>
    /// 版本名称优先按日期与序号比较（日期较新即更新，序号仅为日内兜底）。
    /// 名称解析失败时按数字语义比较，仍相同时参考构建时间。
    /// </summary>
    internal static bool IsCatalogVersionNewer(string? currentVersion, string? latestVersion, string? latestBuiltAt = null)
    {
        var current = (currentVersion ?? string.Empty).Trim();
        var latest = (latestVersion ?? string.Empty).Trim();
        // Blank inputs on either side, or names equal ignoring case, never count as newer.
        if (current.Length == 0 || latest.Length == 0)
        {
            return false;
        }

        if (string.Equals(current, latest, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var hasCurrent = LauncherVersionNames.TryParse(current, out var currentStamp);
        var hasLatest = LauncherVersionNames.TryParse(latest, out var latestStamp);
        // When both names parse, the date decides and the ordinal only breaks ties within the same
        // date.
        if (hasCurrent && hasLatest)
        {
            if (latestStamp.Date != currentStamp.Date)
            {
                return latestStamp.Date > currentStamp.Date;
            }

            return latestStamp.Ordinal > currentStamp.Ordinal;
        }

        // Otherwise CompareVersions is called with current on the left, so a negative result means
        // latest is newer.
        var comparison = CompareVersions(current, latest);
        if (comparison != 0)
        {
            return comparison < 0;
        }

        // Still tied: the build time is consulted only if current parsed, comparing its day with
        // current's date; a MinValue parse result is ignored.
        if (!string.IsNullOrWhiteSpace(latestBuiltAt) && hasCurrent)
        {
            var built = LauncherVersionNames.ParseTime(latestBuiltAt);
            if (built != DateTime.MinValue)
            {
                return built.Date > currentStamp.Date;
            }
        }

        return false;
    }

    /// <summary>
    /// Failed parses map to DateTime.MinValue so the sort in CheckAsync still has a value for every
    /// candidate.
    /// </summary>
    private static DateTime ParseDate(string? value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed
            : DateTime.MinValue;

    internal static string FormatSummary(IReadOnlyList<UpdateCandidate> updates)
    {
        if (updates.Count == 0)
        {
            return "所有仓库都是最新版本";
        }

        // At most three names are listed, each repo plus its latest version or the repo alone;
        // with five updates the count is 5 and a trailing marker follows the three names.
        var names = updates.Take(3).Select(update => update.LatestVersion.Length > 0
            ? update.Repo + " " + update.LatestVersion
            : update.Repo);
        return $"{updates.Count} 个仓库有新版本：{string.Join('、', names)}{(updates.Count > 3 ? " 等" : string.Empty)}";
    }

    /// <summary>
    /// 从本站仓库目录拉取目标仓库最新构建并安装，记录为已部署的端口。
    /// <paramref name="downloader" /> 为空时走共用下载通道。
    /// </summary>
    internal static async Task<DeployOutcome> ApplyAsync(
        LauncherJob job,
        string repo,
        LauncherAdapterRegistry registry,
        LauncherCatalog catalog,
        CancellationToken cancellation,
        RepositoryDownloader? downloader = null)
    {
        var settings = LauncherSettingsStore.Current;
        downloader ??= new RepositoryDownloader(
            LauncherHttpAccess.Client,
            "https://console.launcher.example",
            "https://api.launcher.example/repos");
        // The hint comes from the last saved check result for this repo; a blank value is passed
        // as null.
        var knownVersion = settings.Updates.LastResult?.Updates
            .FirstOrDefault(entry => LauncherRepositoryInstall.Same(entry.Repo, repo))?.LatestVersion;
        RepositoryInstallResult result;
        try
        {
            result = await LauncherRepositoryInstall.InstallAsync(
                    await downloader.FetchCatalogAsync(cancellation).ConfigureAwait(false),
                    settings,
                    downloader,
                    repo,
                    string.IsNullOrWhiteSpace(knownVersion) ? null : knownVersion,
                    LauncherAuth.AccessToken,
                    null,
                    cancellation)
                .ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // A catalog that cannot be fetched, or a cancel, ends the job as well; the caller
            // still gets the exception.
            job.Finish(LauncherJobState.Failed, null, error.Message);
            throw;
        }
        // Install failures that do not throw end the job as failed and come back as Error, with a
        // fallback message when none was given.
        var build = result.Build;
        if (!result.Ok || build is null)
        {
            var failure = string.IsNullOrWhiteSpace(result.Message) ? "从本站仓库目录下载失败" : result.Message;
            job.Finish(LauncherJobState.Failed, null, failure);
            return new DeployOutcome { Error = failure };
        }

        // DeployedAt is taken from the install time, which DiffRelease later compares against a
        // release's publish time.
        var deployment = new InstalledPort
        {
            Repo = build.Repo,
            Version = build.Version,
            PortDir = build.Directory,
            Exe = build.FileName,
            SizeBytes = build.SizeBytes,
            DeployedAt = build.InstalledAt,
        };
        // The cache is cleared only when the option is on and a non-empty seen version differs
        // exactly from the new one. A repo never seen keeps its cache. This runs before the
        // deployment record is replaced, so a per-version cache folder is still the old version's.
        if (settings.Precompile.ClearOnVersionChange &&
            settings.SeenVersions.TryGetValue(build.Repo, out var seenVersion) &&
            seenVersion.Length > 0 &&
            !string.Equals(seenVersion, build.Version, StringComparison.Ordinal))
        {
            job.Log($"版本 {seenVersion} → {build.Version}，清理旧着色器缓存", "warn");
            LauncherPrecompile.ClearCache(settings, build.Repo);
        }
        // Replaces any previous deployment record for the repo and records its version as seen.
        settings.MarkInstalled(deployment);
        // Saving after MarkInstalled persists the new record and seen version before the job is
        // marked done.
        LauncherSettingsStore.Save(settings);

        job.Log($"已从本站仓库目录更新到 {build.Version}", "info");
        job.Finish(LauncherJobState.Done);
        return new DeployOutcome { Port = deployment };
    }
}
