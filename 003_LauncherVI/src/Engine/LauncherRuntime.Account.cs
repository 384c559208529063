namespace LauncherVI.Engine
{
    internal static partial class LauncherRuntime
    {
        /// <summary>登录账户的访问令牌就是核心读到的令牌。</summary>
        static partial void ConnectAccountToken() =>
            LauncherAuth.TokenProvider = static () => LauncherAccountClient.CurrentAccessToken;
    }
}
