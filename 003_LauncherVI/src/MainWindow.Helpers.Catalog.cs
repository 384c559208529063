/*
 * Reduces a pasted GitHub URL to its path and keeps the result only if GithubApi.IsValidRepo
 * accepts it; otherwise it returns an empty string.
 */
using Microsoft.UI.Xaml;
using Windows.Storage;
using WinRT.Interop;
using LauncherVI.Engine;

namespace LauncherVI;

public sealed partial class MainWindow
{
    // ---- 本地仓库 / 自定义可执行 ----

    private static bool IsCustomExecutable(string path)
        => LauncherLocalRepository.IsExecutable(path);

    private static string NormalizeOfficialRepository(string input)
    {
        input = input.Trim();
        if (Uri.TryCreate(input, UriKind.Absolute, out var webUri)
            && webUri.Scheme == Uri.UriSchemeHttps
            && webUri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase)
            && webUri.IsDefaultPort
            && webUri.UserInfo.Length == 0
            && webUri.Query.Length == 0
            && webUri.Fragment.Length == 0)
        {
            input = webUri.AbsolutePath.Trim('/');
            if (input.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            {
                input = input[..^4];
            }
        }
        return GithubApi.IsValidRepo(input) ? input : string.Empty;
    }
}
