/*
 * Keeps the DisplayVersion shown in the Windows installed-apps list equal to the version of the
 * running build. SyncDisplayVersion resolves the target version and app directory, then tries the
 * per-user hive before the machine hive. TrySyncHive reads InstallLocation and DisplayVersion from
 * the fixed uninstall key and writes only when ShouldUpdateDisplayVersion agrees. A write requires
 * the registered location to name the directory the launcher runs from and the version to differ.
 */
using Microsoft.Win32;
using LauncherVI.Engine;

namespace LauncherVI;

/// <summary>把系统“应用和功能”里的用户可见版本与当前运行文件对齐。</summary>
internal static class LauncherUninstallRegistry
{
    /// <summary>稳定应用/AppUserModelID 使用的 Inno AppId；不可更换。</summary>
    internal const string UninstallSubKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{8E4A1D2C-5F3B-4C7E-9A16-2B0D7C41E5A9}_is1";

    internal static bool ShouldUpdateDisplayVersion(
        string? registeredInstallLocation,
        string? currentAppDir,
        string? registeredDisplayVersion,
        string? targetDisplayVersion)
    {
        if (string.IsNullOrWhiteSpace(targetDisplayVersion) ||
            string.IsNullOrWhiteSpace(registeredInstallLocation) ||
            string.IsNullOrWhiteSpace(currentAppDir))
        {
            return false;
        }

        var target = targetDisplayVersion.Trim();
        // Versions compare ordinally after trimming, so " 1.2.0 " against 1.2.0 is no change, but
        // 1.2 against 1.2.0 is.
        if (string.Equals(
                registeredDisplayVersion?.Trim(),
                target,
                StringComparison.Ordinal))
        {
            return false;
        }

        var installed = NormalizeDirectory(registeredInstallLocation);
        var current = NormalizeDirectory(currentAppDir);
        // Directories compare case-insensitively after normalization, so a quoted "C:\Apps\L\"
        // matches C:\apps\l.
        return installed is not null
            && current is not null
            && string.Equals(
                installed,
                current,
                StringComparison.OrdinalIgnoreCase);
    }

    internal static void SyncDisplayVersion(
        string? displayVersion = null,
        string? currentAppDir = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var target = string.IsNullOrWhiteSpace(displayVersion)
            ? LauncherBuildInfo.DisplayVersion
            : displayVersion.Trim();
        // AppContext.BaseDirectory usually ends with a separator, which NormalizeDirectory strips
        // before comparing.
        var appDir = string.IsNullOrWhiteSpace(currentAppDir)
            ? AppContext.BaseDirectory
            : currentAppDir;
        if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(appDir))
        {
            return;
        }

        // 当前用户安装位于 HKCU；机器级安装位于 HKLM。只重写匹配当前目录的
        // 即时版本值，不碰 Inno 管理的其他字段，也不做发布后的联网探测。
        if (TrySyncHive(Registry.CurrentUser, appDir, target))
        {
            return;
        }

        // The machine hive is tried whenever the user hive wrote nothing, including when the user
        // key is absent or its version already matched.
        TrySyncHive(Registry.LocalMachine, appDir, target);
    }

    private static bool TrySyncHive(
        RegistryKey hive,
        string currentAppDir,
        string targetDisplayVersion)
    {
        try
        {
            string? installLocation;
            string? displayVersion;
            // The values are read through a read-only handle, so a writable handle, which may be
            // denied for the machine hive, is requested only when an update is due.
            using (var readKey = hive.OpenSubKey(UninstallSubKey, writable: false))
            {
                if (readKey is null)
                {
                    return false;
                }

                installLocation = readKey.GetValue("InstallLocation") as string;
                displayVersion = readKey.GetValue("DisplayVersion") as string;
            }

            if (!ShouldUpdateDisplayVersion(
                    installLocation,
                    currentAppDir,
                    displayVersion,
                    targetDisplayVersion))
            {
                return false;
            }

            using var writeKey = hive.OpenSubKey(UninstallSubKey, writable: true);
            if (writeKey is null)
            {
                return false;
            }

            // Only DisplayVersion is written, as a REG_SZ string; other values under the key are
            // left untouched.
            writeKey.SetValue(
                "DisplayVersion",
                targetDisplayVersion,
                RegistryValueKind.String);
            LauncherLog.Write(
                "startup",
                "已同步系统卸载列表版本号："
                + (string.IsNullOrWhiteSpace(displayVersion)
                    ? "（空）"
                    : displayVersion.Trim())
                + " → " + targetDisplayVersion);
            return true;
        }
        catch (Exception error) when (
            error is UnauthorizedAccessException or System.Security.SecurityException
                or IOException or ArgumentException)
        {
            // Access, I/O and argument failures return false, which lets SyncDisplayVersion go on
            // to the machine hive.
            return false;
        }
    }

    private static string? NormalizeDirectory(string path)
    {
        try
        {
            // Surrounding whitespace and double quotes are removed so that a quoted
            // InstallLocation still compares as a plain path.
            var trimmed = path.Trim().Trim('"');
            if (trimmed.Length == 0)
            {
                return null;
            }

            // GetFullPath resolves a relative value against the process working directory.
            // Trailing separators are removed so that C:\Apps\L\ and C:\Apps\L compare equal.
            return Path.GetFullPath(trimmed).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        }
        catch (Exception error) when (
            error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
