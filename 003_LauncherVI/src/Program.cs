using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using WinRT;

namespace LauncherVI;

public static class Program
{
    const string RuntimeDownloadUrl = "https://aka.ms/windowsappsdk/1.8/1.8.260710003/windowsappruntimeinstall-x64.exe";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBox(nint owner, string text, string caption, uint type);

    [STAThread]
    static int Main(string[] args)
    {
        if (ConsoleHostMode.IsRequest(args))
        {
            return ConsoleHostMode.Run(args);
        }
        return RunApp();
    }

    /// <summary>
    /// Kept out of Main so that compiling Main does not resolve the WinUI types used here, which
    /// the console-host path never needs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int RunApp()
    {
#if !MICROSOFT_WINDOWSAPPSDK_SELFCONTAINED
        // The framework-dependent build finds the Windows App Runtime 1.8 through the SDK's bootstrapper
        // before any WinUI type is used; when it is missing, the state is reported to the user. The
        // self-contained Windows build carries the runtime beside the exe and looks for no package.
        if (!Bootstrap.TryInitialize(
                Microsoft.WindowsAppSDK.Release.MajorMinor,
                Microsoft.WindowsAppSDK.Release.VersionTag,
                new PackageVersion(Microsoft.WindowsAppSDK.Runtime.Version.UInt64),
                Bootstrap.InitializeOptions.None,
                out var hresult))
        {
            return ReportMissingRuntime($"0x{hresult:X8}");
        }
#endif
        try
        {
            // COM wrappers must be set up before Application.Start creates any WinRT object.
            ComWrappersSupport.InitializeComWrappers(null);
            Microsoft.UI.Xaml.Application.Start(p =>
            {
                // Installed before App is constructed, so awaits in app code resume on this
                // thread's dispatcher queue.
                var context = new DispatcherQueueSynchronizationContext(
                    DispatcherQueue.GetForCurrentThread());
                SynchronizationContext.SetSynchronizationContext(context);
                new App();
            });
            return 0;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowMessage(
                "启动器启动失败：" + ex.Message +
                "\n\n若反复出现，可先安装/修复 Windows App Runtime 1.8。",
                "Launcher VI", 0x10);
            return 1;
        }
    }

    /// <summary>
    /// Always returns 2. The 0x41 box asks OK or Cancel, and only OK (result 1) tries to open the
    /// download page.
    /// </summary>
    static int ReportMissingRuntime(string state)
    {
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LauncherVI",
            "prereq.log");
        if (ShowMessage(
                "无法加载 Windows App Runtime 1.8（x64）。\n\nWindows App SDK 诊断：" + state +
                "\n\n请安装或修复微软提供的 Windows App Runtime，再重新启动。\n官方下载地址：\n\n" + RuntimeDownloadUrl +
                "\n\n补装记录：" + logPath +
                "\n\n现在就打开下载页吗？",
                "Launcher VI · 缺少运行时", 0x41) != 1)
        {
            return 2;
        }
        try
        {
            // Shell execute hands the address to the default browser. If that throws, the address
            // is shown for manual download instead.
            Process.Start(new ProcessStartInfo(RuntimeDownloadUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            ShowMessage(
                "打不开浏览器，请手动下载：\n" + RuntimeDownloadUrl,
                "Launcher VI", 0x40);
        }
        return 2;
    }

    /// <summary>
    /// No owner window, so a box can appear before any window exists.
    /// </summary>
    static int ShowMessage(string text, string caption, uint type)
    {
        return MessageBox(nint.Zero, text, caption, type);
    }
}
