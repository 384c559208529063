/*
 * Reads the Windows integrity level of the current process and caches it for the lifetime of the
 * process. Current runs Probe once under Gate and returns the stored value after that, including
 * Unknown, so a failed probe is never retried. Probe opens the process token, reads its integrity
 * label and takes the last sub-authority of the label's SID as the level. Every failure path
 * yields Unknown instead of throwing.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace LauncherVI.Engine;

/// <summary>
/// 启动器进程完整性级别（进程令牌的 TokenIntegrityLevel）。
///
/// Protected View / AppContainer 等低权限宿主（Chrome 渲染沙箱、Office 保护视图）
/// 会把子进程降为 Low（S-1-16-4096）。Low 下写用户态的数据目录会被虚拟化，
/// 数据实际在场但常规路径观察不到。
/// 级别只采集一次（进程内不变），之后复用缓存。
/// </summary>
internal static class LauncherIntegrity
{
    /// <summary>
    /// Information class passed to GetTokenInformation to request the integrity label.
    /// </summary>
    private const int TokenIntegrityLevel = 25;
    /// <summary>
    /// Access right passed to OpenProcessToken; reading the token needs only query access.
    /// </summary>
    private const uint TokenQuery = 0x0008;
    private static readonly object Gate = new();
    private static bool _probed;
    private static LauncherIntegrityLevel _level;

    internal static LauncherIntegrityLevel Current
    {
        get
        {
            lock (Gate)
            {
                if (!_probed)
                {
                    _level = Probe();
                    _probed = true;
                }

                return _level;
            }
        }
    }

    internal static bool IsLow => Current == LauncherIntegrityLevel.Low;

    internal static string Describe()
    {
        var level = Current;
        return level == LauncherIntegrityLevel.Unknown
            ? "完整性级别读取失败"
            : $"完整性级别 {level}（S-1-16-{((int)level).ToString("X", CultureInfo.InvariantCulture)}）";
    }

    private static LauncherIntegrityLevel Probe()
    {
        var token = IntPtr.Zero;
        var report = IntPtr.Zero;
        try
        {
            if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out token))
            {
                return LauncherIntegrityLevel.Unknown;
            }

            // The first call uses an empty buffer only to learn the required size in needed, so
            // its return value is ignored.
            GetTokenInformation(token, TokenIntegrityLevel, IntPtr.Zero, 0, out var needed);
            if (needed == 0)
            {
                return LauncherIntegrityLevel.Unknown;
            }

            report = Marshal.AllocHGlobal((int)needed);
            if (!GetTokenInformation(token, TokenIntegrityLevel, report, needed, out _))
            {
                return LauncherIntegrityLevel.Unknown;
            }

            // The label begins with a pointer to the SID, which lives inside the same buffer, so
            // report must stay allocated until the reads below are done.
            var sid = Marshal.ReadIntPtr(report);
            if (sid == IntPtr.Zero)
            {
                return LauncherIntegrityLevel.Unknown;
            }

            var subCountPtr = GetSidSubAuthorityCount(sid);
            if (subCountPtr == IntPtr.Zero)
            {
                return LauncherIntegrityLevel.Unknown;
            }

            var subCount = Marshal.ReadByte(subCountPtr);
            if (subCount <= 0)
            {
                return LauncherIntegrityLevel.Unknown;
            }

            // The integrity value is the last sub-authority; for example, with one sub-authority
            // the index is 0. Its 32-bit value is cast straight to the enum.
            var rid = GetSidSubAuthority(sid, (uint)(subCount - 1));
            return rid == IntPtr.Zero
                ? LauncherIntegrityLevel.Unknown
                : (LauncherIntegrityLevel)Marshal.ReadInt32(rid);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or MarshalDirectiveException)
        {
            // Missing libraries or entry points, as on systems without these Windows APIs, give
            // Unknown instead of an exception.
            return LauncherIntegrityLevel.Unknown;
        }
        finally
        {
            // Runs on every return path, so the buffer and the token handle are released even when
            // Probe exits early.
            if (report != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(report);
            }

            if (token != IntPtr.Zero)
            {
                CloseHandle(token);
            }
        }
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
            IntPtr token,
            int informationClass,
            IntPtr information,
            uint length,
            out uint returned);

    [DllImport("advapi32.dll")]
    private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);

    [DllImport("advapi32.dll")]
    private static extern IntPtr GetSidSubAuthority(IntPtr sid, uint index);
}
