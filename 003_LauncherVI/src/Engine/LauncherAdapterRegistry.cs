namespace LauncherVI.Engine;

/// <summary>
/// 仓库适配清单的台账。清单来自站点仓库目录（<see cref="LauncherRuntime.RepositoryCatalog" />）：
/// 目录里的每个仓库都有可安装的构建，是一个可部署的适配；目录还没取到时台账为空。
/// </summary>
internal sealed class LauncherAdapterRegistry
{
    private readonly object _gate = new();
    private RepositoryCatalog? _source;
    private IReadOnlyList<LauncherAdapter> _adapters = Array.Empty<LauncherAdapter>();

    internal IReadOnlyList<LauncherAdapter> List()
    {
        var catalog = LauncherRuntime.RepositoryCatalog;
        lock (_gate)
        {
            // 目录对象换了才重建。
            if (!ReferenceEquals(catalog, _source))
            {
                _source = catalog;
                _adapters = catalog is null
                    ? Array.Empty<LauncherAdapter>()
                    : catalog.Repositories.Select(FromRecord).ToList();
            }
            return _adapters;
        }
    }

    /// <summary>按仓库名（忽略大小写）找适配；没有返回 null。</summary>
    internal LauncherAdapter? Get(string repo)
    {
        if (string.IsNullOrWhiteSpace(repo))
        {
            return null;
        }
        return List().LastOrDefault(adapter => string.Equals(adapter.Repo, repo, StringComparison.OrdinalIgnoreCase));
    }

    private static LauncherAdapter FromRecord(RepositoryRecord record) => new()
    {
        Id = record.Repo,
        Repo = record.Repo,
        Title = record.Title("zh-CN"),
        Summary = record.Description("zh-CN"),
        Family = record.Category,
        FamilyLabel = record.Category,
        Logo = record.Icon,
        Url = "https://github.com/" + record.Repo,
        Tags = record.Categories.ToList(),
        Deployable = record.Versions.Count > 0,
        SkipReason = record.Versions.Count > 0 ? string.Empty : "仓库目录里没有可安装的版本",
    };
}
