using System.Diagnostics;
using LauncherVI.Engine;
using Microsoft.Win32;

namespace LauncherVI;

/// <summary>
/// What a solvovikvi:// link asks for, from its host part: solvovikvi://open, solvovikvi://select
/// (the repository and version it names), solvovikvi://launch (start what it names). A bare
/// solvovikvi:// opens the launcher; an unknown action is None, which does nothing.
/// </summary>
internal enum LauncherProtocolActivation
{
    None = 0,
    Open = 1,
    Select = 2,
    Launch = 3,
}

/// <summary>The solvovikvi:// URI scheme: reading a link from the start arguments and registering the scheme for this user.</summary>
internal static class LauncherProtocol
{
    internal const string Scheme = "solvovikvi";

    /// <summary>
    /// Finds the first solvovikvi: link in the activation arguments, then in the command line
    /// (where Windows puts it for a registered scheme). False when there is none.
    /// </summary>
    internal static bool TryGetRequest(string? launchArguments, string[] commandLine, out LauncherProtocolRequest request)
    {
        foreach (var candidate in commandLine.Prepend(launchArguments))
        {
            if (TryParse(candidate, out request)) return true;
        }
        request = LauncherProtocolRequest.Open;
        return false;
    }

    /// <summary>
    /// Reads solvovikvi://action?target=..&amp;version=..&amp;build=..&amp;repo=.. ; unknown query
    /// keys are ignored and empty values count as absent.
    /// </summary>
    internal static bool TryParse(string? value, out LauncherProtocolRequest request)
    {
        request = LauncherProtocolRequest.Open;
        var text = value?.Trim().Trim('"');
        if (string.IsNullOrEmpty(text)
            || !text.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase)
            || !Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var action = uri.Host.Length > 0 ? uri.Host : uri.AbsolutePath.Trim('/');
        var activation = action.Length == 0
            ? LauncherProtocolActivation.Open
            : Enum.TryParse<LauncherProtocolActivation>(action, ignoreCase: true, out var parsed)
                && Enum.IsDefined(parsed) && !char.IsDigit(action[0])
                ? parsed
                : LauncherProtocolActivation.None;

        string? target = null, version = null, build = null, repo = null;
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            if (separator <= 0) continue;
            var key = pair[..separator];
            var item = Uri.UnescapeDataString(pair[(separator + 1)..].Replace('+', ' ')).Trim();
            if (item.Length == 0) continue;
            switch (key.ToLowerInvariant())
            {
                case "target": target = item; break;
                case "version": version = item; break;
                case "build": build = item; break;
                case "repo": repo = item; break;
            }
        }
        request = new LauncherProtocolRequest(activation, target, version, build, repo);
        return true;
    }

    /// <summary>
    /// Run by a second copy after it handed its request over: this process was started by the
    /// user, so it may give the foreground to the running launcher's window.
    /// </summary>
    internal static void TryReturnToRunningWindow()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var current = Process.GetCurrentProcess();
        foreach (var other in Process.GetProcessesByName(current.ProcessName))
        {
            using (other)
            {
                if (other.Id == current.Id) continue;
                try
                {
                    TrayForegroundNative.AllowSetForegroundWindow(other.Id);
                    var hwnd = other.MainWindowHandle;
                    if (hwnd == 0) continue;
                    if (TrayForegroundNative.IsIconic(hwnd)) TrayForegroundNative.ShowWindow(hwnd, 9); // SW_RESTORE
                    TrayForegroundNative.SetForegroundWindow(hwnd);
                }
                catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // The other process exited or cannot be inspected.
                }
            }
        }
    }

    /// <summary>
    /// Registers solvovikvi: under HKCU\Software\Classes so links open this executable; values
    /// already pointing here are left as they are.
    /// </summary>
    internal static void EnsureCurrentUserRegistration()
    {
        if (!OperatingSystem.IsWindows()) return;
        var executable = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executable)) return;
        var command = "\"" + executable + "\" \"%1\"";
        try
        {
            using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            using var commandKey = root.CreateSubKey(@"shell\open\command");
            if (string.Equals(commandKey.GetValue(null) as string, command, StringComparison.OrdinalIgnoreCase)) return;
            root.SetValue(null, "URL:Launcher VI");
            root.SetValue("URL Protocol", string.Empty);
            using (var icon = root.CreateSubKey("DefaultIcon"))
            {
                icon.SetValue(null, "\"" + executable + "\",0");
            }
            commandKey.SetValue(null, command);
            LauncherLog.Write("protocol", "已注册 " + Scheme + ":// 协议：" + executable);
        }
        catch (Exception error) when (error is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            LauncherLog.Write("protocol", "注册协议失败：" + error.Message);
        }
    }
}
