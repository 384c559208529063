/*
 * Starts the WinUI application by sending three sources of unhandled exceptions to the launcher
 * log. On launch it either hands the activation to an instance that is already running and exits,
 * or becomes the single owner and opens the main window. A protocol request parsed from the launch
 * arguments goes either to the owner or to the new window.
 */
using System.Globalization;
using System.IO.Pipes;
using System.Threading.Tasks;
using LauncherVI.Engine;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Windows.AppNotifications;
using WinRT.Interop;

namespace LauncherVI;

public partial class App : Application
{
    Window? _window;
    /// <summary>
    /// Returns zero before the main window is created, or when Current is not an App.
    /// </summary>
    internal static nint MainWindowHandle() => Current is App app && app._window is not null ? WindowNative.GetWindowHandle(app._window) : nint.Zero;

    public App()
    {
        InitializeComponent();
        UnhandledException += (_, args) => LogCrash("xaml", args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) => LogCrash("domain", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) => LogCrash("task", args.Exception);
    }

    /// <summary>
    /// Swallows any exception from logging, so a failing log never throws from inside a crash
    /// handler.
    /// </summary>
    static void LogCrash(string source, Exception? error)
    {
        try
        {
            var thread = Environment.CurrentManagedThreadId.ToString(CultureInfo.InvariantCulture);
            LauncherLog.Error("crash:" + source, $"thread={thread} {error}");
        }
        catch
        {
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        LauncherRuntime.Start();
        var hasProtocolRequest = LauncherProtocol.TryGetRequest(
            args.Arguments,
            Environment.GetCommandLineArgs(),
            out var request);
        // When another instance owns the app, this one sends the protocol request, or Open if
        // there is none, with a 6000 ms limit. It then exits whether or not the send succeeds.
        if (!LauncherSingleInstance.TryBecomeOwner())
        {
            if (!LauncherSingleInstance.TrySendRequest(
                    hasProtocolRequest ? request : LauncherProtocolRequest.Open,
                    6000))
            {
                LauncherLog.Write("protocol", "已有实例在运行，但激活投递超时。");
            }
            else
            {
                LauncherProtocol.TryReturnToRunningWindow();
            }
            Exit();
            return;
        }

        LauncherProtocol.EnsureCurrentUserRegistration();
        var window = new MainWindow();
        _window = window;
        var iconPath = Path.Combine(AppContext.BaseDirectory, "assets", "launcher-vi.ico");
        if (File.Exists(iconPath)) window.AppWindow.SetIcon(iconPath);
        // The request is handled before Activate, and the tray icon is set up only after the
        // window is shown.
        if (hasProtocolRequest) window.HandleProtocolRequest(request);
        window.Activate();
        window.InitializeTrayIcon();
    }
}
