/*
 * Hosts a single WinUI window that shows either one notice received over a named pipe or a
 * star-scout progress display. Main picks the mode from the arguments. The star-scout flags skip
 * the session checks. Otherwise the first argument must name the pipe and the second a running
 * parent process. Inside Application.Start the UI thread gets a dispatcher synchronization
 * context, so awaits in InfoApplication resume there and can touch the window. OnLaunched builds
 * the window, starts a timer that ends the app once the window closes, then starts the pipe read,
 * the scripted demo or the stdin reader.
 */
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinRT;

namespace LauncherVI.InfoHost;

internal static class Program
{
    private const string SessionPrefix = "DordanixGo.Info.";
    private static InfoApplication? _application;

    [STAThread]
    private static void Main(string[] args)
    {
        var isStarScoutReport = args.Any(a => string.Equals(a, "--star-scout-report", StringComparison.OrdinalIgnoreCase));
        var isStarScoutDemo = args.Any(a => string.Equals(a, "--star-scout-demo", StringComparison.OrdinalIgnoreCase));
        // Star-scout flags are matched case-insensitively anywhere in the arguments and bypass the
        // session and parent checks; when both are given, demo mode wins.
        if (isStarScoutReport || isStarScoutDemo)
        {
            // Theme defaults to Dark here, while material, window style and accent are fixed
            // below.
            var sTheme = GetOption(args, "--theme=", "Dark");
            try
            {
                // WinRT interop has to be initialized before Application.Start creates any XAML
                // objects.
                ComWrappersSupport.InitializeComWrappers();
                Application.Start(_ =>
                {
                    var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
                    System.Threading.SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(dispatcherQueue));
                    // The session is empty because no pipe is read in the star-scout modes.
                    _application = new InfoApplication(string.Empty, sTheme, "Mica", "Windows11", "#D65BFF", isStarScoutDemo ? StarScoutHostMode.Demo : StarScoutHostMode.Stdin);
                });
            }
            catch (Exception)
            {
            }
            return;
        }
        // Without a valid session name and a live parent process the host exits without showing
        // anything.
        if (!HasLiveSession(args))
        {
            return;
        }

        var theme = GetOption(args, "--theme=", "System");
        var material = GetOption(args, "--material=", "Mica");
        var windowStyle = GetOption(args, "--window-style=", "Windows11");
        var accent = GetOption(args, "--accent=", "#0078D7");
        try
        {
            ComWrappersSupport.InitializeComWrappers();
            Application.Start(_ =>
            {
                var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
                System.Threading.SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(dispatcherQueue));
                // args[0] is the pipe name that ReceiveAsync connects to.
                _application = new InfoApplication(args[0], theme, material, windowStyle, accent);
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Requires args[0] to be SessionPrefix followed by a GUID in 32-hex-digit "N" form with no
    /// dashes, and args[1] to parse as the id of a process that has not exited; a missing,
    /// malformed or dead parent all yield false.
    /// </summary>
    internal static bool HasLiveSession(string[] args)
    {
        return args.Length >= 2
            && args[0].StartsWith(SessionPrefix, StringComparison.Ordinal)
            && Guid.TryParseExact(args[0][SessionPrefix.Length..], "N", out _)
            && int.TryParse(args[1], out var parentId)
            && IsParentRunning(parentId);
    }

    private static bool IsParentRunning(int parentId)
    {
        // A process id that matches no process, or whose state can't be read, counts as not
        // running.
        try { return !System.Diagnostics.Process.GetProcessById(parentId).HasExited; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    private static string GetOption(string[] args, string prefix, string fallback)
    {
        // Takes the first argument that starts with the prefix, case-insensitively, and returns
        // the rest: "--theme=Dark" gives "Dark", while "--theme=" gives an empty string rather
        // than the fallback.
        return args.FirstOrDefault(value => value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?[prefix.Length..] ?? fallback;
    }
}

/// <summary>星探上报进度消息（stdin 管道模式共用）。</summary>
internal sealed record StarScoutProgressMessage(double Percent = 0, string Text = "", bool Done = false, bool Ok = true);

public sealed partial class InfoApplication : Microsoft.UI.Xaml.Application
{
    /// <summary>
    /// Minimum gap between shown stdin progress steps, with a longer gap before the final result,
    /// so each change of the bar has time to animate.
    /// </summary>
    private const int StarScoutMinStepMilliseconds = 180;
    private const int StarScoutMinFinalStepMilliseconds = 240;
    private readonly string _session;
    private readonly string _theme;
    private readonly string _material;
    private readonly string _windowStyle;
    private readonly string _accent;
    private readonly StarScoutHostMode _starScoutMode;
    /// <summary>
    /// Set in OnLaunched; the timer polls this window so the app exits once it is closed.
    /// </summary>
    private InfoWindow? _window;
    private DispatcherQueueTimer? _closeMonitor;

    internal InfoApplication(string session, string theme, string material, string windowStyle, string accent, StarScoutHostMode starScoutMode = StarScoutHostMode.None)
    {
        InitializeComponent();
        _session = session;
        _theme = theme;
        _material = material;
        _windowStyle = windowStyle;
        _accent = accent;
        _starScoutMode = starScoutMode;
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        ApplyAppearance(_theme, _material, _windowStyle, _accent);
        var window = new InfoWindow(DispatcherQueue.GetForCurrentThread());
        _window = window;
        // Any notice action closes the window; the close monitor then turns that into Exit.
        window.NoticeAction += (_, _) => window.Close();
        _closeMonitor = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _closeMonitor.Interval = TimeSpan.FromMilliseconds(100);
        // Polling every 100 ms, the tick stops itself and exits the application once the window
        // reports closed, whichever path closed it.
        _closeMonitor.Tick += (_, _) => { if (_window?.IsClosed == true) { _closeMonitor.Stop(); Exit(); } };
        _closeMonitor.Start();
        // Star-scout modes show the window at once with an initial percentage (16 for the demo, 5
        // for stdin) and run their update loop without awaiting it.
        if (_starScoutMode == StarScoutHostMode.Demo)
        {
            window.ShowStarScout("星探飞船收集中", "收集零碎的帧数碎片...", 16);
            window.Show();
            _ = RunStarScoutDemoAsync(window);
            return;
        }
        if (_starScoutMode == StarScoutHostMode.Stdin)
        {
            window.ShowStarScout("星探飞船收集中", "收集零碎的帧数碎片...", 5);
            window.Show();
            _ = ReadStarScoutStdinAsync(window);
            return;
        }
        // In notice mode the window stays hidden until a valid message arrives.
        _ = ReceiveAsync();
    }

    private async Task ReceiveAsync()
    {
        try
        {
            // One 8-second budget covers both connecting to the pipe and reading its first line.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var pipe = new NamedPipeClientStream(".", _session, PipeDirection.In, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(timeout.Token);
            using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8);
            // Only the first line is read; a line over 8192 characters, or a pipe that closes
            // before sending a line, counts as invalid.
            var payload = await reader.ReadLineAsync(timeout.Token);
            if (payload is null || payload.Length > 8192)
            {
                throw new InvalidDataException("Invalid notification payload.");
            }
            var message = ParseNotice(payload);
            // Appearance from the message replaces the command-line appearance before the window
            // is shown.
            ApplyAppearance(message.Theme, message.Material, message.WindowStyle, message.Accent);
            _window!.Show();
            _window.ShowNotice(message.NoticeId, message.Title, message.Detail, message.PublishedAt, message.Buttons ?? [], message.IsLocal, message.AutoDismiss);
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or JsonException or InvalidDataException)
        {
            // On pipe, timeout, JSON or validation failures the window is closed and the app exits
            // without the window ever being shown.
            _window?.Close();
            Exit();
        }
    }

    /// <summary>
    /// Deserializes with default options, so property names must match exactly and missing ones
    /// take the record defaults. It then rejects anything but Command "Notice" with a non-blank
    /// NoticeId and Title, a non-null Detail, lengths within 128/256/4096, a seven-character Accent
    /// and at most two buttons; the Accent format itself is checked only later by TryParseAccent.
    /// </summary>
    internal static InfoMessage ParseNotice(string payload)
    {
        var message = JsonSerializer.Deserialize<InfoMessage>(payload);
        if (message is null
            || message.Command != "Notice"
            || string.IsNullOrWhiteSpace(message.NoticeId)
            || string.IsNullOrWhiteSpace(message.Title)
            || message.Detail is null
            || message.Title.Length > 256
            || message.Detail.Length > 4096
            || message.NoticeId.Length > 128
            || message.Accent is null
            || message.Accent.Length != 7
            || (message.Buttons?.Length ?? 0) > 2)
        {
            throw new InvalidDataException("Invalid notification message.");
        }
        return message;
    }

    /// <summary>
    /// Scripted progress for demo mode: about 4.6 s of steps through 35, 70 and 94 percent, then a
    /// successful completion; any failure ends the script silently.
    /// </summary>
    private static async Task RunStarScoutDemoAsync(InfoWindow window)
    {
        try
        {
            await Task.Delay(1100);
            window.ShowStarScout("星探飞船收集中", "收集零碎的帧数碎片...", 35);
            await Task.Delay(1200);
            window.ShowStarScout("星探飞船收集中", "翻日志查字典中...", 70);
            await Task.Delay(1200);
            window.ShowStarScout("星探飞船收集中", "向星探总部发报中...", 94);
            await Task.Delay(1100);
            window.CompleteStarScout(true, "星探数据已送达总部", "已送达总部，感谢星探贡献！");
        }
        catch { }
    }

    /// <summary>
    /// Reads JSON progress lines from standard input until end of input, a Done message or a closed
    /// window. Names match case-insensitively and missing fields take the record defaults (0
    /// percent, empty text, not done, ok).
    /// </summary>
    private static async Task ReadStarScoutStdinAsync(InfoWindow window)
    {
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var completed = false;
        var lastStepTick = Environment.TickCount64;
        try
        {
            using var reader = new StreamReader(Console.OpenStandardInput(), System.Text.Encoding.UTF8);
            while (!window.IsClosed)
            {
                string? line;
                line = await reader.ReadLineAsync();
                if (line is null) break;
                // Blank and over-long lines are skipped rather than ending the loop.
                if (string.IsNullOrWhiteSpace(line) || line.Length > 4096) continue;
                var msg = JsonSerializer.Deserialize<StarScoutProgressMessage>(line, opts);
                if (msg is null) continue;
                // 这里留出时间让进度条动画播完。
                var elapsed = Environment.TickCount64 - lastStepTick;
                var minStep = msg.Done ? StarScoutMinFinalStepMilliseconds : StarScoutMinStepMilliseconds;
                // If a step arrives 50 ms after the previous one was shown, it waits 130 ms more
                // (180 - 50); a Done message waits for up to 240 ms instead. The first step is
                // measured from when reading began.
                if (elapsed < minStep)
                {
                    await Task.Delay((int)(minStep - elapsed));
                }
                // The window may have closed during the wait, so it is checked again before
                // drawing.
                if (window.IsClosed) break;
                lastStepTick = Environment.TickCount64;
                if (msg.Done)
                {
                    completed = true;
                    // Ok picks the title, and Text is shown unchanged as the detail.
                    window.CompleteStarScout(msg.Ok, msg.Ok ? "星探数据已送达总部" : "总部信号微弱", msg.Text);
                    break;
                }
                // Empty text falls back to the default status line; otherwise it is trimmed.
                window.ShowStarScout("星探飞船收集中", string.IsNullOrWhiteSpace(msg.Text) ? "收集零碎的帧数碎片..." : msg.Text.Trim(), msg.Percent);
            }
        }
        catch { }
        // Reaching end of input without Done, or leaving the loop through malformed JSON or
        // another failure, still ends in a successful completion unless the window is already
        // closed.
        if (!completed && !window.IsClosed)
        {
            window.CompleteStarScout(true, "星探数据已送达总部", "已送达总部，感谢星探贡献！");
        }
    }
    /// <summary>
    /// Applies the window style, theme, material and accent globally. Theme names match exactly, so
    /// "dark" falls back to the system default. Material matches case-insensitively, and unknown
    /// names become Mica.
    /// </summary>
    private static void ApplyAppearance(string theme, string material, string windowStyle, string accent)
    {
        CornerRadiusHelper.SetWindowStyle(windowStyle);
        LauncherAppearance.SetTheme(theme switch
        {
            "Dark" => Microsoft.UI.Xaml.ElementTheme.Dark,
            "Light" => Microsoft.UI.Xaml.ElementTheme.Light,
            _ => Microsoft.UI.Xaml.ElementTheme.Default
        });
        LauncherAppearance.SetMaterial(Enum.TryParse<LauncherMaterialKind>(material, true, out var kind) ? kind : LauncherMaterialKind.Mica);
        // An accent that doesn't parse leaves the existing brush resource unchanged.
        if (TryParseAccent(accent, out var color))
        {
            Current.Resources["LauncherInfoAccentBrush"] = new Microsoft.UI.Xaml.Media.SolidColorBrush(color);
        }
    }

    private static bool TryParseAccent(string? value, out Windows.UI.Color color)
    {
        // Requires '#' followed by six hex digits; anything else, including null, returns false
        // with a default color.
        if (value?.Length == 7 && value[0] == '#' && uint.TryParse(value.AsSpan(1), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out var rgb))
        {
            // "#0078D7" parses to 0x0078D7, giving R 0x00, G 0x78 and B 0xD7 at full opacity; each
            // byte cast keeps only the low eight bits of its shift.
            color = Microsoft.UI.ColorHelper.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
            return true;
        }
        color = default;
        return false;
    }
}
