/*
 * Turns a repository name and an optional version into a downloaded, recorded build. InstallAsync
 * looks the repository up in the catalog and takes the named version or the newest installable one
 * from PickVersion. It then picks a build for this machine with PickBuild and gets the target
 * folder from settings. Finally it downloads through the downloader and records the result in the
 * installed-build list. Lookup, selection and the listed download errors come back as a result
 * with a failure category; cancellation and other exceptions propagate.
 */
namespace LauncherVI.Engine;

/// <summary>安装失败的类别；None 表示没有失败或是其它错误（看 Message）。</summary>
internal enum RepositoryInstallFailure
{
    None,
    Quota,
    Authorization,
    NoBuild,
    Other
}

/// <summary>一次从仓库目录安装的结果。</summary>
internal sealed class RepositoryInstallResult
{
    internal bool Ok { get; init; }
    internal InstalledBuild? Build { get; init; }
    internal string Message { get; init; } = string.Empty;
    internal RepositoryInstallFailure Failure { get; init; }
    /// <summary>
    /// Seconds to wait before retrying. It is set only for quota failures and is 0 otherwise.
    /// </summary>
    internal int RetryAfterSeconds { get; init; }

    /// <summary>
    /// Results built here keep Ok false and Build null.
    /// </summary>
    internal static RepositoryInstallResult Fail(RepositoryInstallFailure failure, string message, int retryAfterSeconds = 0) =>
        new() { Failure = failure, Message = message, RetryAfterSeconds = retryAfterSeconds };
}

/// <summary>从本站仓库目录挑版本、挑构建、下载并记下已部署的构建。</summary>
internal static class LauncherRepositoryInstall
{
    /// <summary>仓库名、版本名、构建 id 的比较：忽略大小写与首尾空白。</summary>
    internal static bool Same(string? a, string? b) =>
        string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>最新的可安装版本（有可用构建）；当前有正式版时不选测试版。没有返回 null。</summary>
    internal static RepositoryVersion? PickVersion(RepositoryRecord record)
    {
        // Versions without any usable build are dropped before sorting newest first.
        var installable = record.Versions
            .Where(version => version.Builds.Any(build => build.Asset.IsUsable))
            .OrderBy(version => version, LauncherVersionOrder.NewestFirst)
            .ToList();
        // Prefers the newest non-test version, and returns the newest test version only when every
        // installable version is a test version. Example: [2.0 test, 1.9] gives 1.9. An empty list
        // gives null.
        return installable.FirstOrDefault(version => !LauncherUpdates.IsTestVersion(version)) ?? installable.FirstOrDefault();
    }

    /// <summary>
    /// 版本里给本机的构建：先按检测到的显卡匹配（最具体的优先），没有匹配时按用户选的品牌，
    /// 最后是不限显卡的构建。只考虑资产可用的构建。
    /// </summary>
    internal static (RepositoryBuild? Build, string Reason) PickBuild(RepositoryVersion version)
    {
        var usable = version.Builds.Where(build => build.Asset.IsUsable).ToList();
        if (usable.Count == 0)
        {
            return (null, "版本里没有可下载的构建");
        }
        // Matching on the detected graphics hardware comes first. Its reason string is passed back
        // unchanged and ends up in the log and in the result's Message.
        var match = RepositoryBuildMatcher.Select(usable, LauncherGpuInventory.Detect());
        if (match is not null)
        {
            return (match.Build, match.Reason);
        }
        // Falls back to the stored brand selection. When that also finds nothing, null is returned
        // with a reason.
        var byBrand = RepositoryBuildMatcher.SelectByVendors(usable, LauncherRepositoryFilterStore.SelectedBrands);
        return byBrand is not null
            ? (byBrand, "按所选品牌")
            : (null, "没有适合本机显卡的构建");
    }

    /// <summary>
    /// 安装仓库的某个版本（version 为空时取最新的可安装版本）：挑构建，下载到 <see cref="LauncherSettings.RepoDirFor" />，
    /// 记入 <see cref="LauncherInstalledBuilds" />。取消会抛出 OperationCanceledException。
    /// </summary>
    internal static async Task<RepositoryInstallResult> InstallAsync(
        RepositoryCatalog catalog,
        LauncherSettings settings,
        RepositoryDownloader downloader,
        string repo,
        string? version,
        string? accessToken,
        IProgress<(long Received, long Total)>? progress,
        CancellationToken cancellation)
    {
        var record = catalog.Find(repo);
        if (record is null)
        {
            return RepositoryInstallResult.Fail(RepositoryInstallFailure.Other, $"本站仓库目录中没有 {repo}");
        }
        // A named version is matched with Same, so case and surrounding spaces do not matter. It
        // is taken even if it has no usable build, and PickBuild then reports that.
        var picked = string.IsNullOrWhiteSpace(version)
            ? PickVersion(record)
            : record.Versions.FirstOrDefault(entry => Same(entry.Name, version));
        if (picked is null)
        {
            return RepositoryInstallResult.Fail(RepositoryInstallFailure.NoBuild,
                string.IsNullOrWhiteSpace(version) ? $"{repo} 没有可安装的版本" : $"{repo} 没有版本 {version}");
        }
        var (build, reason) = PickBuild(picked);
        if (build is null)
        {
            return RepositoryInstallResult.Fail(RepositoryInstallFailure.NoBuild, $"{repo} {picked.Name}：{reason}");
        }
        // The folder depends on repo, version and build id. An empty string means no game folder
        // has been chosen yet.
        var directory = settings.RepoDirFor(record.Repo, picked.Name, build.Id);
        if (directory.Length == 0)
        {
            return RepositoryInstallResult.Fail(RepositoryInstallFailure.Other, "没有可用的仓库目录（尚未选择游戏目录）");
        }

        RepositoryDownloadOutcome outcome;
        try
        {
            // Because of ConfigureAwait(false), the rest of the method, including recording the
            // build, may run off the caller's context.
            outcome = await downloader.DownloadAsync(
                    build.Asset, directory, accessToken, progress, cancellation, settings.EffectivePortsDir)
                .ConfigureAwait(false);
        }
        catch (RepositoryQuotaException quota)
        {
            // The exception's retry delay is carried through to the result.
            return RepositoryInstallResult.Fail(RepositoryInstallFailure.Quota, quota.Message, quota.RetryAfterSeconds);
        }
        catch (RepositoryAuthorizationException denied)
        {
            return RepositoryInstallResult.Fail(RepositoryInstallFailure.Authorization, denied.Message);
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only these generic failures are logged here; quota and authorization results return
            // without a log line.
            LauncherLog.Write("repository", $"安装 {repo} {picked.Name} 失败：{error.Message}");
            return RepositoryInstallResult.Fail(RepositoryInstallFailure.Other, error.Message);
        }

        // Directory and file name come from the path the downloader reported, using the planned
        // folder when that path has no directory part. The stored hash is the catalog's value.
        var installed = LauncherInstalledBuilds.Record(new InstalledBuild
        {
            Repo = record.Repo,
            Version = picked.Name,
            BuildId = build.Id,
            Directory = Path.GetDirectoryName(outcome.File) ?? directory,
            FileName = Path.GetFileName(outcome.File),
            SizeBytes = outcome.Bytes,
            Sha256 = build.Asset.Sha256,
            InstalledAt = DateTime.UtcNow.ToString("o")
        });
        LauncherLog.Write("repository", $"已安装 {record.Repo} {picked.Name}（{build.Id}，{reason}）");
        // On success Message holds the reason the build was chosen.
        return new RepositoryInstallResult { Ok = true, Build = installed, Message = reason };
    }
}
