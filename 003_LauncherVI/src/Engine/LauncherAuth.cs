using System;

namespace LauncherVI.Engine;

/// <summary>
/// 玩家档案：只表达「有没有已登录的账户」和「它的访问令牌」。登录流程（网页、弹层或其它）
/// 由门面注入 <see cref="TokenProvider"/> 提供，核心永远不直接认识任何一种具体登录界面。
/// </summary>
internal static class LauncherAuth
{
    /// <summary>当前玩家档案的访问令牌；未登录或门面尚未注入时为 null。绝不记日志、不进版本 JSON。</summary>
    internal static string? AccessToken
    {
        get
        {
            try
            {
                // The provider runs on every read, including each IsSignedIn check. A blank token
                // counts as signed out.
                string? token = TokenProvider();
                return string.IsNullOrWhiteSpace(token) ? null : token;
            }
            catch (InvalidOperationException)
            {
                // 门面用 InvalidOperationException 表示「当前不能取令牌」（未登录等）；把它视作未登录。
                // 任何其它异常会继续向上抛，不在这里被吞掉。
                return null;
            }
        }
    }

    /// <summary>是否已经选定要用来启动的玩家档案。</summary>
    internal static bool IsSignedIn => AccessToken is not null;

    /// <summary>返回当前玩家档案的访问令牌；没有登录态或门面未注入时返回 null。</summary>
    /// <remarks>
    /// 令牌值本身是敏感的——绝不能做日志或错误详情的内容。
    /// </remarks>
    internal static Func<string?> TokenProvider { get; set; } = static () => null;
}
