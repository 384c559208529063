/*
 * Decides whether an optional extra attached to a repository version still needs downloading. It
 * checks, in order: presence in the version, a profile setting that excludes it, a user skip flag,
 * then the file system. The skip flag is read under the StateKey form, so extra " Fsr2" is looked
 * up as "extra.fsr2".
 */
namespace LauncherVI.Engine;

/// <summary>仓库版本附加组件（FSR/DLSS 等）的就绪判断。</summary>
internal static class RepositoryExtras
{
    internal enum ExtraReadiness
    {
        Ready,
        NotApplicable,
        PendingDownload,
        Skipped
    }

    /// <summary>用户对某个附加组件的处理状态在启动配置里的键。</summary>
    internal static string StateKey(string extraId) => "extra." + (extraId ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>附加组件状态值：用户选择暂时跳过。</summary>
    internal const string SkippedState = "skipped";

    /// <summary>
    /// 版本里没有这个组件，或组件的设置项取值落在 SkipWhen 里时不适用；用户跳过过为 Skipped；
    /// 目标位置下有标记文件（没有标记时目标存在）为 Ready，否则等待下载。
    /// </summary>
    internal static ExtraReadiness CheckExtraReadiness(
        RepositoryVersion version,
        VersionContractContext context,
        IReadOnlyDictionary<string, string> profile,
        string extraId)
    {
        var extra = version.Extras.FirstOrDefault(item => string.Equals(item.Id, extraId, StringComparison.OrdinalIgnoreCase));
        if (extra is null)
        {
            return ExtraReadiness.NotApplicable;
        }
        if (extra.SettingKey.Length > 0 && extra.SkipWhen.Count > 0)
        {
            // The profile's value wins; otherwise the version's declared default for that setting
            // is used, and a setting the version does not declare counts as empty.
            var value = profile.TryGetValue(extra.SettingKey, out var set)
                ? set
                : version.Settings.FirstOrDefault(setting => string.Equals(setting.Key, extra.SettingKey, StringComparison.OrdinalIgnoreCase))?.DefaultValue ?? string.Empty;
            if (extra.SkipWhen.Contains(value ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            {
                return ExtraReadiness.NotApplicable;
            }
        }
        if (profile.TryGetValue(StateKey(extra.Id), out var state)
            && string.Equals(state, SkippedState, StringComparison.OrdinalIgnoreCase))
        {
            return ExtraReadiness.Skipped;
        }
        // The target is expanded against the context and profile, and a relative result is placed
        // under the install directory. The marker, when given, is the file or folder whose
        // presence means Ready.
        var target = LauncherVersionContract.Expand(extra.Target, context, profile);
        if (!Path.IsPathRooted(target))
        {
            target = Path.Combine(context.InstallDir, target);
        }
        var probe = extra.Marker.Length > 0 ? Path.Combine(target, extra.Marker) : target;
        return File.Exists(probe) || Directory.Exists(probe) ? ExtraReadiness.Ready : ExtraReadiness.PendingDownload;
    }
}
