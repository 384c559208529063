using System.Collections.Generic;

namespace LauncherVI.Engine
{
    /// <summary>一次删除要动的本机目录。<paramref name="Folders" /> 已经去重并按路径从长到短排好；
    /// 这个对象不删除任何文件，只列出能删的目录和被拒绝的目录及原因。</summary>
    internal sealed record RepositoryRemovalPlan(
        string Repo,
        IReadOnlyList<string> Folders,
        IReadOnlyList<RefusedFolder> Refused);

    /// <summary>一条“本来要删、却没碰”的说明：路径 + 这次安全拒绝的那句话。</summary>
    internal sealed record RefusedFolder(string Path, string Reason);

    /// <summary>跑完一次删除之后的两笔账：真的删掉了什么 + 没删掉什么（连目录本身一起列）。</summary>
    internal sealed record RepositoryRemovalOutcome(
        bool Ok,
        string Error,
        IReadOnlyList<string> Deleted,
        IReadOnlyList<string> Leftover);

    /// <summary>删除时回调的进度包。
    ///
    /// 分母是各分库的文件 + 子目录 + 每个分库收尾一条；不存在或是重解析点的分库只算一条。
    ///
    /// Indeterminate 只在收集清单之前那一次为 true，之后始终为 false。</summary>
    internal sealed record RepositoryRemovalProgress(
        int CompletedItems,
        int TotalItems,
        string CurrentFolder,
        bool Indeterminate);
}
