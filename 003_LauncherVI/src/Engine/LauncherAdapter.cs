namespace LauncherVI.Engine;

/// <summary>
/// 一个仓库的适配清单：列表上的展示信息，加上可选的发布、部署、启动、预编译、参数与源码克隆要求。
/// 由 <see cref="LauncherAdapterRegistry" /> 从仓库目录建立，用户的启动配置由
/// <see cref="LauncherProfile.EffectiveAdapter" /> 叠加在上面。
/// </summary>
internal sealed class LauncherAdapter
{
    internal string Id { get; init; } = string.Empty;
    internal string Repo { get; init; } = string.Empty;
    internal string Title { get; init; } = string.Empty;
    internal string Family { get; init; } = string.Empty;
    internal string FamilyLabel { get; init; } = string.Empty;
    internal bool Deployable { get; init; }
    internal bool Buildable { get; init; }
    internal string SkipReason { get; init; } = string.Empty;
    internal string Url { get; init; } = string.Empty;
    internal string Logo { get; init; } = string.Empty;
    internal string Status { get; init; } = string.Empty;
    internal string StatusLabel { get; init; } = string.Empty;
    internal int Stars { get; init; }
    internal string Summary { get; init; } = string.Empty;
    internal double Confidence { get; init; }
    internal List<string> Tags { get; init; } = new();
    internal AdapterRelease? Release { get; init; }
    internal AdapterDeploy? Deploy { get; init; }
    internal AdapterLaunch? Launch { get; init; }
    internal AdapterPreload? Preload { get; init; }
    internal List<AdapterParam> Params { get; init; } = new();
    internal Dictionary<string, string> Env { get; init; } = new(StringComparer.Ordinal);
    internal AdapterClone? Clone { get; init; }
    /// <summary>按构建 id 覆盖的设置；只随适配清单复制。</summary>
    internal Dictionary<string, string> BuildOverrides { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
