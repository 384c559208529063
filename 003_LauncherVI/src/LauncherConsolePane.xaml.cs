/*
 * Shows the launcher's log file in a slide-in overlay with two sections: the previous session and
 * the current one. While the pane is open, the current section keeps growing. Open resets the
 * animation state, starts a 700 ms UI-thread timer and begins a background read. ApplySessions
 * then fills the line lists and text blocks and records the file length as the byte offset from
 * which Pump continues. Pump appends only complete new lines, caps the current section at 400
 * lines, and reloads everything when the file shrinks. A load token and an animation generation
 * counter make late reads and superseded animation completions do nothing. Filtering, clearing,
 * copying and exporting all work on the in-memory lines and leave the log file untouched.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Text;
using Windows.Foundation;
using Windows.System;
using LauncherVI.Engine;
using Launcher = LauncherVI.Engine.LauncherRuntime;
using WUI = Windows.UI;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace LauncherVI;

/// <summary>启动器日志控制台：覆盖层面板，显示上次与本次会话的日志。第一行「返回」回到
/// 原启动器界面。</summary>
public sealed partial class LauncherConsolePane : UserControl
{
    /// <summary>
    /// Maps a localization key to display text; until ApplyLocalization runs, it returns the key
    /// itself.
    /// </summary>
    private Func<string, string> _text = key => key;
    /// <summary>
    /// Horizontal offset of the pane: 660 means slid fully off to the right, 0 means in place;
    /// every animation end state uses one of these two values.
    /// </summary>
    private const double PaneWidthValue = 660d;
    /// <summary>
    /// Stopwatch ticks taken at Open; ApplySessions turns them into the load time it writes to the
    /// log.
    /// </summary>
    private long _openTimestamp;

    /// <summary>单次载入上限（对齐 PCL2：每会话最多承载 400 行 / 256 KB）。</summary>
    private const int MaxLinesPerSession = 400;
    /// <summary>
    /// 262144 = 256 × 1024 bytes, which is why the load message divides by 1024 and reports 256 KB.
    /// </summary>
    private const int MaxBytesPerSession = 262144;
    /// <summary>
    /// Caps one timer tick's read; a larger backlog drains over several ticks, e.g. 150,000 new
    /// bytes take three ticks of 65,536, 65,536 and 18,928 (as long as each chunk ends with a
    /// newline).
    /// </summary>
    private const int MaxBytesPerPump = 65536;

    // 上次与本次会话的日志行；本次会话随文件增长续读。
    private readonly List<string> _currentLines = [];
    /// <summary>
    /// Text blocks of the visible current lines, in the same order as CurrentBody's children, so
    /// TrimCurrent can drop from the front of both together; lines hidden by the level filter have
    /// no block here.
    /// </summary>
    private readonly List<TextBlock> _currentBlocks = [];
    private readonly List<string> _previousLines = [];
    /// <summary>
    /// Created lazily in StartPump and reused across opens.
    /// </summary>
    private DispatcherQueueTimer _pumpTimer;
    private Storyboard _activeStoryboard;
    /// <summary>
    /// True from Open until the close animation completes; _isClosing marks the exit animation, and
    /// _loaded stays false while a read is in flight so Pump waits.
    /// </summary>
    private bool _isOpen;
    private bool _isClosing;
    private bool _loaded;

    // 续读的字节偏移：只向前读到最后一个换行处，残行留给下一拍。
    private long _currentOffset;
    /// <summary>
    /// Bumped by each BeginLoad; ApplySessions ignores any result whose token is no longer the
    /// latest.
    /// </summary>
    private int _loadToken;
    private DateTime _previousAt;
    private DateTime _currentAt;
    private bool _previousTruncated;
    private bool _currentTruncated;
    /// <summary>
    /// Which status line HintText shows; Cleared survives later pumps until the next load.
    /// </summary>
    private HintState _hint = HintState.None;
    private bool _reduceMotion;
    private AppearanceMotionEffects _motionEffects;
    /// <summary>
    /// Stored by ApplyPalette so ApplySurfaceEffects can pick opaque tints.
    /// </summary>
    private bool _highContrast;
    /// <summary>
    /// Reused solid brushes that are only recolored, so background swaps compare by reference
    /// instead of allocating.
    /// </summary>
    private SolidColorBrush _backdropSpeedTint;
    private SolidColorBrush _paneSpeedTint;
    /// <summary>
    /// Increased on every open and close; an animation completion carrying an older number is
    /// ignored.
    /// </summary>
    private int _animationGeneration;
    /// <summary>
    /// Control that receives keyboard focus once the pane has fully closed.
    /// </summary>
    private Control _returnFocus;

    /// <summary>
    /// Level colors copied into each block's foreground at creation; ApplyPalette sets them, and
    /// existing blocks change only when rebuilt.
    /// </summary>
    private WUI.Color _levelInfo;
    private WUI.Color _levelWarn;
    private WUI.Color _levelError;
    private WUI.Color _levelDebug;
    /// <summary>
    /// Replaced by the palette's log text brush in ApplyPalette; its color also becomes the Info
    /// level color.
    /// </summary>
    private Brush _logTextBrush = new SolidColorBrush(Microsoft.UI.Colors.White);

    /// <summary>
    /// Raised after the close animation finishes and the pane is collapsed.
    /// </summary>
    internal event EventHandler Dismissed;
    /// <summary>
    /// Carries a sound name; this pane only ever raises "back".
    /// </summary>
    internal event EventHandler<string> SoundRequested;

    /// <summary>面板是否正在显示／动画中。</summary>
    internal bool IsOpen => _isOpen;

    public LauncherConsolePane()
    {
        // Named controls exist only after InitializeComponent, so every setup line below depends
        // on it running first.
        InitializeComponent();
        // Set before the Checked handler is attached, so construction does not scroll.
        FollowCheck.IsChecked = true;
        // 「简易日志模式」开关：改动即写入设置。
        LogModeCheck.IsChecked = Launcher.Settings.Ui.LogMode;
        // Attached after loading the saved value, so setting IsChecked above does not write
        // settings back.
        LogModeCheck.Checked += (_, _) => SetLogMode(true);
        LogModeCheck.Unchecked += (_, _) => SetLogMode(false);
        // 跟随新内容恢复时先到底一次，与 PCL2 等价。
        FollowCheck.Checked += (_, _) => ScrollToEnd();
        // Starts off-screen so the first Open slides in from the right.
        PaneTranslation.X = PaneWidthValue;
        // Loaded can fire before or after Open; the timer only resumes if the pane is already
        // open, and Unloaded always stops it.
        Loaded += (_, _) => { if (_isOpen) StartPump(); };
        Unloaded += (_, _) => StopPump();
    }

    private string Text(string key) => _text(key);

    /// <summary>更换界面语言，立即刷新面板文本。</summary>
    internal void ApplyLocalization(LauncherText text)
    {
        // Every later Text call goes through this delegate, including the headers and hint
        // refreshed below.
        _text = text.Get;
        PaneHeading.Text = Text("consoleHeading");
        PaneSubtitle.Text = Text("consoleSubtitle");
        ClearButton.Content = Text("consoleClear");
        CopyButton.Content = Text("consoleCopy");
        ExportButton.Content = Text("consoleExport");
        CancelAllButton.Content = Text("moreCancelAll");
        FollowCheck.Content = Text("consoleFollow");
        LogModeCheck.Content = Text("consoleLogMode");
        // CheckBox 没有 Header 节点可绑：控件自身就是标签，靠 AutomationProperties 保障读屏可达。
        AutomationProperties.SetName(BackButton, Text("back"));
        AutomationProperties.SetName(CloseButton, Text("consoleClose"));
        ToolTipService.SetToolTip(BackButton, Text("back"));
        AutomationProperties.SetName(ClearButton, Text("consoleClear"));
        AutomationProperties.SetName(CopyButton, Text("consoleCopy"));
        AutomationProperties.SetName(CancelAllButton, Text("moreCancelAll"));
        AutomationProperties.SetName(FollowCheck, Text("consoleFollow"));
        AutomationProperties.SetName(LogModeCheck, Text("consoleLogMode"));
        ToolTipService.SetToolTip(LogModeCheck, Text("consoleLogModeHint"));
        ToolTipService.SetToolTip(CloseButton, Text("consoleClose"));
        // Section headers and the hint embed localized words, so they are regenerated here.
        UpdateSectionHeaders();
        ApplyHint();
    }

    /// <summary>与其余面板一样统一下发配色；面板打开时用新配色 <see cref="RebuildBlocks"/>。
    /// 日志区是终端语义，用独立的深色配对。</summary>
    internal void ApplyPalette(
        Brush surface,
        Brush line,
        Brush title,
        Brush text,
        Brush muted,
        Brush accent,
        Brush accentSoft,
        Brush logSurface,
        Brush logText,
        Brush backdrop = null,
        bool isDark = true,
        bool highContrast = false)
    {
        // Recolors the existing resource brushes in place, so XAML elements bound to them update
        // without being re-templated.
        SetBrushColor("ConsoleSurfaceBrush", surface);
        SetBrushColor("ConsoleLineBrush", line);
        SetBrushColor("ConsoleTitleBrush", title);
        SetBrushColor("ConsoleTextBrush", text);
        SetBrushColor("ConsoleMutedBrush", muted);
        SetBrushColor("ConsoleAccentBrush", accent);
        SetBrushColor("ConsoleAccentSoftBrush", accentSoft);
        SetBrushColor("ConsoleLogBrush", logSurface);
        SetBrushColor("ConsoleLogTextBrush", logText);
        // 勾选框：未选描边用弱色，勾选态用选色。
        SetBrushColor("ConsoleCheckStrokeBrush", muted);
        SetBrushColor("ConsoleCheckFillBrush", accentSoft);
        SetBrushColor("ConsoleCheckAccentBrush", accent);
        // 勾选态的符号取面板底色，与选色形成对比。
        SetBrushColor("ConsoleCheckGlyphBrush", surface);
        // Reads back the resource brushes so element properties share those same objects.
        Brush surfaceBrush = (Brush)Resources["ConsoleSurfaceBrush"];
        Brush lineBrush = (Brush)Resources["ConsoleLineBrush"];
        Brush titleBrush = (Brush)Resources["ConsoleTitleBrush"];
        Brush textBrush = (Brush)Resources["ConsoleTextBrush"];
        Brush mutedBrush = (Brush)Resources["ConsoleMutedBrush"];
        Brush accentBrush = (Brush)Resources["ConsoleAccentBrush"];
        Brush accentSoftBrush = (Brush)Resources["ConsoleAccentSoftBrush"];
        _logTextBrush = (Brush)Resources["ConsoleLogTextBrush"];
        // Assumes the log text resource is a SolidColorBrush; the cast throws otherwise.
        WUI.Color logForeground = ((SolidColorBrush)_logTextBrush).Color;
        _levelInfo = logForeground;
        // Warn and error colors are fixed and do not follow the palette.
        _levelWarn = WUI.Color.FromArgb(255, 255, 199, 107);
        _levelError = WUI.Color.FromArgb(255, 255, 143, 143);
        // Debug lines are dimmed by blending the log foreground toward the log surface with a 0.35
        // weight; logSurface must be a SolidColorBrush here.
        _levelDebug = LauncherPalette.Mix(
            logForeground,
            ((SolidColorBrush)logSurface).Color,
            0.35);

        PaneSurface.BorderBrush = lineBrush;
        var paneSurface = ((SolidColorBrush)surfaceBrush).Color;
        // Falls back to the pane surface when no backdrop brush is given or it is not solid.
        var backdropSurface = (backdrop as SolidColorBrush)?.Color ?? paneSurface;
        // High contrast and dark themes keep the backdrop color as is; the light theme blends pane
        // and backdrop colors with a 0.30 weight.
        var backdropTint = highContrast
            ? backdropSurface
            : isDark
                ? backdropSurface
                : LauncherPalette.Mix(paneSurface, backdropSurface, 0.30d);
        PaneAcrylic.TintColor = paneSurface;
        // High contrast forces fully opaque tints; otherwise the two themes differ only in
        // luminosity opacity.
        PaneAcrylic.TintOpacity = highContrast ? 1d : isDark ? 0.88d : 0.88d;
        PaneAcrylic.TintLuminosityOpacity = highContrast ? 1d : isDark ? 0.90d : 0.95d;
        PaneAcrylic.FallbackColor = paneSurface;
        BackdropAcrylic.TintColor = backdropTint;
        BackdropAcrylic.TintOpacity = highContrast ? 1d : isDark ? 0.48d : 0.50d;
        BackdropAcrylic.TintLuminosityOpacity = highContrast ? 1d : isDark ? 0.62d : 0.82d;
        // When the acrylic cannot render, the fallback is the backdrop color in high contrast,
        // else a 0.18 blend with alpha 214 (dark) or 222 (light) out of 255.
        BackdropAcrylic.FallbackColor = highContrast
            ? backdropSurface
            : LauncherPalette.WithAlpha(LauncherPalette.Mix(
                backdropTint,
                paneSurface,
                0.18d), isDark ? (byte)214 : (byte)222);
        // Must be stored before ApplySurfaceEffects, which reads it.
        _highContrast = highContrast;
        ApplySurfaceEffects();
        PaneHeading.Foreground = titleBrush;
        PaneSubtitle.Foreground = mutedBrush;
        HintText.Foreground = mutedBrush;
        PreviousHeader.Foreground = mutedBrush;
        CurrentHeader.Foreground = mutedBrush;
        FollowCheck.Foreground = mutedBrush;
        LogModeCheck.Foreground = mutedBrush;

        // 次级按钮具备背景与描边，焦点指示选用选色而非系统默认白色。
        foreach (Button action in new[]
        {
            CopyButton, ClearButton, CancelAllButton
        })
        {
            action.Background = accentSoftBrush;
            action.Foreground = textBrush;
            action.FocusVisualPrimaryBrush = accentBrush;
            action.FocusVisualSecondaryBrush = accentSoftBrush;
        }

        // 头栏只承载纯标识（返回／关闭），无框体。
        foreach (Button action in new[]
        {
            BackButton, CloseButton
        })
        {
            action.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            action.Foreground = mutedBrush;
            action.FocusVisualPrimaryBrush = accentBrush;
            action.FocusVisualSecondaryBrush = accentSoftBrush;
        }

        // 打开中重建日志行，使级别配色即时生效。
        if (_isOpen && _loaded)
        {
            RebuildBlocks();
        }
    }

    /// <summary>只改写已有画刷资源的颜色，不另起一套控制台样式。</summary>
    private void SetBrushColor(string key, Brush source)
    {
        // Does nothing when the resource is missing or either side is not a SolidColorBrush.
        if (Resources[key] is SolidColorBrush target && source is SolidColorBrush sourceBrush)
        {
            target.Color = sourceBrush.Color;
        }
    }

    /// <summary>
    /// Only stored; it takes effect at the next Animate.
    /// </summary>
    internal void SetReduceMotion(bool reduceMotion) => _reduceMotion = reduceMotion;
    internal void SetMotionEffects(AppearanceMotionEffects effects)
    {
        _motionEffects = effects;
        ApplySurfaceEffects();
    }

    /// <summary>
    /// The backdrop always gets a solid tint derived from BackdropAcrylic. The pane keeps real
    /// acrylic only with Full motion effects and no high contrast, otherwise an opaque tint.
    /// Reference checks avoid reassigning the same brush.
    /// </summary>
    private void ApplySurfaceEffects()
    {
        _backdropSpeedTint ??= new SolidColorBrush();
        var backdropColor = _highContrast
            ? LauncherPalette.OpaqueSpeedTint(BackdropAcrylic)
            : LauncherPalette.SpeedTint(BackdropAcrylic);
        if (_backdropSpeedTint.Color != backdropColor)
        {
            _backdropSpeedTint.Color = backdropColor;
        }
        Brush backdropBrush = _backdropSpeedTint;
        if (!ReferenceEquals(Backdrop.Background, backdropBrush)) Backdrop.Background = backdropBrush;

        if (!_highContrast && _motionEffects == AppearanceMotionEffects.Full)
        {
            if (!ReferenceEquals(PaneSurface.Background, PaneAcrylic)) PaneSurface.Background = PaneAcrylic;
            return;
        }
        _paneSpeedTint ??= new SolidColorBrush();
        var paneColor = LauncherPalette.OpaqueSpeedTint(PaneAcrylic);
        if (_paneSpeedTint.Color != paneColor) _paneSpeedTint.Color = paneColor;
        if (!ReferenceEquals(PaneSurface.Background, _paneSpeedTint)) PaneSurface.Background = _paneSpeedTint;
    }

    /// <summary>打开面板、开始跟踪日志。首屏只读尾部，之后文件只增不减时按字节偏移续读。</summary>
    internal void Open(Control returnFocus, bool reduceMotion)
    {
        // Updated even when already open, so a repeated Open only changes where focus returns.
        _returnFocus = returnFocus;
        _reduceMotion = reduceMotion;
        // An Open during the close animation falls through and reopens instead of waiting.
        if (_isOpen && !_isClosing)
        {
            return;
        }

        _isClosing = false;
        _isOpen = true;
        _openTimestamp = Stopwatch.GetTimestamp();
        // Makes any pending close completion stale, so a reversed close never collapses the pane.
        _animationGeneration++;
        Visibility = Visibility.Visible;
        // 幕布底色缺失时先补回，再从透明度 0 开始淡入。
        RestoreBackdropBrush();
        // Every open restarts from a clear scrim and an off-screen pane.
        OverlayRoot.Opacity = 1d;
        Backdrop.Opacity = 0d;
        PaneTranslation.X = PaneWidthValue;
        // The timer starts before the load, but Pump returns early until ApplySessions sets
        // _loaded.
        StartPump();
        BeginLoad();
        Animate(true, _animationGeneration);
        // Puts keyboard focus inside the overlay so Escape and Tab work immediately.
        BackButton.Focus(FocusState.Keyboard);
    }

    private void RequestBack()
    {
        // Guards so the back sound plays only once per close.
        if (!_isOpen || _isClosing)
        {
            return;
        }

        SoundRequested?.Invoke(this, "back");
        Dismiss();
    }

    /// <summary>关闭面板、回到启动器主界面。</summary>
    internal void Dismiss()
    {
        if (!_isOpen || _isClosing)
        {
            return;
        }

        _isClosing = true;
        // Pre-increment so this close gets a fresh generation, distinct from the open's.
        Animate(false, ++_animationGeneration);
    }

    private void Animate(bool opening, int generation)
    {
        // Any replaced run's completion is discarded by the generation check in CompleteAnimation.
        _activeStoryboard?.Stop();
        _activeStoryboard = null;
        LogBackdropState(opening ? "打开动画开始" : "返回主界面动画开始", opening, generation);
        // Reduced motion jumps straight to the end state and completes synchronously.
        if (_reduceMotion)
        {
            OverlayRoot.Opacity = 1d;
            Backdrop.Opacity = opening ? 1d : 0d;
            PaneTranslation.X = opening ? 0d : PaneWidthValue;
            CompleteAnimation(opening, generation);
            return;
        }

        // Opening takes 300 ms easing out; closing takes 220 ms easing in.
        var duration = TimeSpan.FromMilliseconds(opening ? 300d : 220d);
        var easing = new CubicEase { EasingMode = opening ? EasingMode.EaseOut : EasingMode.EaseIn };
        var storyboard = new Storyboard();
        // Starts from the current values, so an interrupted animation continues from where it
        // stopped.
        var pane = new DoubleAnimation
        {
            From = PaneTranslation.X,
            To = opening ? 0d : PaneWidthValue,
            Duration = duration,
            EasingFunction = easing
        };
        Storyboard.SetTarget(pane, PaneTranslation);
        Storyboard.SetTargetProperty(pane, nameof(TranslateTransform.X));
        storyboard.Children.Add(pane);
        var scrim = new DoubleAnimation { From = Backdrop.Opacity, To = opening ? 1d : 0d, Duration = duration, EasingFunction = easing };
        Storyboard.SetTarget(scrim, Backdrop);
        Storyboard.SetTargetProperty(scrim, nameof(UIElement.Opacity));
        storyboard.Children.Add(scrim);
        // Captures the generation, so a run that was superseded completes as a no-op.
        storyboard.Completed += (_, _) => CompleteAnimation(opening, generation);
        _activeStoryboard = storyboard;
        storyboard.Begin();
    }

    private void CompleteAnimation(bool opening, int generation)
    {
        // E.g. a close begins with generation 4, then Open raises it to 5; the generation-4
        // completion returns here without collapsing.
        if (generation != _animationGeneration)
        {
            return;
        }
        if (opening)
        {
            PaneTranslation.X = 0d;
            OverlayRoot.Opacity = 1d;
            Backdrop.Opacity = 1d;
            return;
        }
        // Flags are reset and the timer stopped before Dismissed, so handlers see IsOpen false;
        // focus moves last.
        PaneTranslation.X = PaneWidthValue;
        Backdrop.Opacity = 0d;
        OverlayRoot.Opacity = 1d;
        LogBackdropState("返回主界面收尾（折叠）", opening, generation);
        _isOpen = false;
        _isClosing = false;
        _activeStoryboard = null;
        Visibility = Visibility.Collapsed;
        StopPump();
        Dismissed?.Invoke(this, EventArgs.Empty);
        _returnFocus?.Focus(FocusState.Keyboard);
    }

    /// <summary>
    /// Diagnostic line under the "backdrop" category recording opacities and brushes at each stage.
    /// </summary>
    private void LogBackdropState(string stage, bool opening, int generation) =>
        LauncherLog.Write("backdrop",
            $"console {stage}: opening={opening} gen={generation} "
            + $"overlayOpacity={OverlayRoot.Opacity:0.###} scrimOpacity={Backdrop.Opacity:0.###} "
            + $"scrimBrush={LauncherPaneDiagnostics.DescribeBrush(Backdrop.Background)} "
            + $"paneBrush={LauncherPaneDiagnostics.DescribeBrush(PaneSurface.Background)} "
            + $"paneOpacity={PaneSurface.Opacity:0.###}");

    /// <summary>幕布没有底色时，按当前效果重新下发。</summary>
    private void RestoreBackdropBrush()
    {
        // Reapplies only when the brush is null; an existing brush is left alone.
        if (Backdrop.Background is null)
        {
            ApplySurfaceEffects();
        }
    }

    /// <summary>只在面板打开时启动续读计时器。</summary>
    private void StartPump()
    {
        // Loaded may arrive before Open, so the timer starts only while the pane is open.
        _pumpTimer ??= CreatePumpTimer();
        if (_isOpen && !_pumpTimer.IsRunning) _pumpTimer.Start();
    }

    /// <summary>PCL2 的 Timer（700ms）换成 <see cref="DispatcherQueueTimer"/>：无线程边界，省去封送回 UI。</summary>
    private DispatcherQueueTimer CreatePumpTimer()
    {
        // DispatcherQueue timers tick on the UI thread, so Pump can touch controls directly.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(700d);
        timer.Tick += (_, _) => Pump();
        return timer;
    }

    private void StopPump() => _pumpTimer?.Stop();

    /// <summary>把「读文件 → 解析 → 填充」先搬进异步线程，窗口先亮。</summary>
    private void BeginLoad()
    {
        // 令牌作废正在飞行的旧读取，旧读取晚归时不覆盖新结果。
        var token = ++_loadToken;
        // Pauses Pump until the new read has been applied.
        _loaded = false;
        _hint = HintState.Loading;
        ApplyHint();
        // Fire-and-forget; results come back through ApplySessions with this token.
        _ = LoadAsync(token);
    }

    private async Task LoadAsync(int token)
    {
        LauncherLogSessions sessions = null;
        try
        {
            // Copied into locals for the lambda that runs on the thread pool.
            var lines = MaxLinesPerSession;
            var bytes = MaxBytesPerSession;
            // The file read and parse run off the UI thread so the window appears first.
            sessions = await Task.Run(() => LauncherLog.ReadSessions(lines, bytes));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            sessions = null;
        }

        // The continuation may already be on the UI thread; otherwise it is queued there.
        if (DispatcherQueue.HasThreadAccess) ApplySessions(sessions, token);
        else DispatcherQueue.TryEnqueue(() => ApplySessions(sessions, token));
    }

    private void ApplySessions(LauncherLogSessions sessions, int token)
    {
        // Drops results from superseded reads or from a pane that has since closed or is closing.
        if (token != _loadToken || !_isOpen || _isClosing) return;

        _loaded = true;
        // A failed read clears both sections and shows the no-output hint.
        if (sessions is null)
        {
            _previousLines.Clear();
            _currentLines.Clear();
            _hint = HintState.Empty;
            RebuildBlocks();
            UpdateSectionHeaders();
            ApplyHint();
            return;
        }

        _previousAt = sessions.Previous.At;
        _previousTruncated = sessions.Previous.Truncated;
        _currentAt = sessions.Current.At;
        _currentTruncated = sessions.Current.Truncated;
        _previousLines.Clear();
        _previousLines.AddRange(sessions.Previous.Lines);
        _currentLines.Clear();
        _currentLines.AddRange(sessions.Current.Lines);
        // Empty only when both sections have no lines.
        _hint = _previousLines.Count == 0 && _currentLines.Count == 0 ? HintState.Empty : HintState.None;
        RebuildBlocks();
        UpdateSectionHeaders();
        ApplyHint();
        // 之后从当前文件末尾开始续读。
        _currentOffset = FileLength(LauncherPaths.LogFile);
        UpdateCancelState();
        if (FollowCheck.IsChecked == true) ScrollToEnd();

        // Measured from Open, so the time includes the overlap with the opening animation.
        var elapsed = Stopwatch.GetElapsedTime(_openTimestamp).TotalMilliseconds;
        LauncherLog.Write(
            "console",
            $"日志面板载入完成：上次 {_previousLines.Count} 行 / 本次 {_currentLines.Count} 行"
            + $"（每会话上限 {MaxLinesPerSession} 行 · {MaxBytesPerSession / 1024} KB），耗时 {elapsed:0.0} ms");
    }

    /// <summary>
    /// Returns 0 for a missing or unreadable file; Pump then reads that file from its start once it
    /// appears.
    /// </summary>
    private static long FileLength(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : 0L;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0L;
        }
    }

    /// <summary>
    /// Regenerates both sections from the stored lines under the current level filter, keeping
    /// _currentBlocks aligned with CurrentBody.
    /// </summary>
    private void RebuildBlocks()
    {
        PreviousBody.Children.Clear();
        CurrentBody.Children.Clear();
        _currentBlocks.Clear();
        foreach (var line in _previousLines)
        {
            if (Shows(LevelOf(line))) PreviousBody.Children.Add(NewLine(line));
        }
        foreach (var line in _currentLines)
        {
            if (!Shows(LevelOf(line))) continue;
            var block = NewLine(line);
            CurrentBody.Children.Add(block);
            _currentBlocks.Add(block);
        }
    }

    /// <summary>
    /// Any level other than Warn and Error follows the Info box; a null (indeterminate) box counts
    /// as shown.
    /// </summary>
    private bool Shows(LauncherLogLevel level) => level switch
    {
        LauncherLogLevel.Warn => WarnCheck.IsChecked != false,
        LauncherLogLevel.Error => ErrorCheck.IsChecked != false,
        _ => InfoCheck.IsChecked != false
    };

    /// <summary>
    /// Filter changes rebuild from the stored lines, since hidden lines are kept in the lists.
    /// </summary>
    private void LevelCheck_Click(object sender, RoutedEventArgs args)
    {
        RebuildBlocks();
        UpdateSectionHeaders();
        if (FollowCheck.IsChecked == true) ScrollToEnd();
    }

    /// <summary>级别只看行首时间戳之后的第一个词（PCL2 <c>ErrorWindow.LogLevel</c>）。</summary>
    private static LauncherLogLevel LevelOf(string line)
    {
        // An explicit level tag wins; keyword matching applies only when parsing fails.
        if (LauncherLog.TryParseLevel(line, out var level)) return level;
        // 没有级别标签的行沿用关键字约定。
        if (line.Contains("[crash:", StringComparison.Ordinal)
            || line.Contains("] 失败", StringComparison.Ordinal)
            || line.Contains("失败：", StringComparison.Ordinal))
        {
            return LauncherLogLevel.Error;
        }
        // Case-insensitive, so "[Warning]" also counts as Warn; anything else is Info.
        return line.Contains("[warn", StringComparison.OrdinalIgnoreCase) ? LauncherLogLevel.Warn : LauncherLogLevel.Info;
    }

    private TextBlock NewLine(string text)
    {
        // Font fallback list: the first installed family is used.
        var block = new TextBlock
        {
            FontFamily = new FontFamily("Cascadia Mono, Consolas, JetBrains Mono, Courier New"),
            FontSize = 12.5d,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        };
        ApplyLine(block, text);
        return block;
    }

    /// <summary>
    /// A line containing the localized export notice is enlarged, bolded and spaced; an empty
    /// notice text disables this.
    /// </summary>
    private void ApplyLine(TextBlock block, string text)
    {
        block.Text = text;
        block.Foreground = new SolidColorBrush(LevelColor(text));
        var exportPath = Text("consoleExportLog");
        var exportNotice = exportPath.Length > 0 && text.Contains(exportPath, StringComparison.Ordinal);
        block.FontSize = exportNotice ? 14.5d : 12.5d;
        block.FontWeight = exportNotice ? FontWeights.SemiBold : FontWeights.Normal;
        block.Margin = exportNotice ? new Thickness(0d, 6d, 0d, 6d) : new Thickness(0d);
    }

    /// <summary>
    /// Debug coloring comes only from a case-insensitive "[debug" substring among lines that are
    /// neither Warn nor Error.
    /// </summary>
    private WUI.Color LevelColor(string line) => LevelOf(line) switch
    {
        LauncherLogLevel.Warn => _levelWarn,
        LauncherLogLevel.Error => _levelError,
        _ => line.Contains("[debug", StringComparison.OrdinalIgnoreCase) ? _levelDebug : _levelInfo
    };

    private void UpdateSectionHeaders()
    {
        // The previous header appears only when that session has lines.
        var havePrevious = _previousLines.Count > 0;
        PreviousHeader.Visibility = havePrevious ? Visibility.Visible : Visibility.Collapsed;
        if (havePrevious)
        {
            PreviousHeader.Text = SectionTitle(Text("consoleSessionPrevious"), _previousAt, _previousTruncated);
        }
        // 首次启动两段都空，保留单一「本次会话」头避免悬空；加载中不显示。
        var showCurrent = _loaded && (_currentLines.Count > 0 || _previousLines.Count == 0);
        CurrentHeader.Visibility = showCurrent ? Visibility.Visible : Visibility.Collapsed;
        if (showCurrent)
        {
            CurrentHeader.Text = SectionTitle(Text("consoleSessionCurrent"), _currentAt, _currentTruncated);
        }
    }

    private string SectionTitle(string name, DateTime at, bool truncated)
    {
        // Title format is name, then the session time as yyyy-MM-dd HH:mm, plus a truncated marker
        // when flagged.
        var label = $"{name} · {at:yyyy-MM-dd HH:mm}";
        return truncated ? label + " · " + Text("consoleTruncated") : label;
    }

    private void ApplyHint()
    {
        HintText.Text = _hint switch
        {
            HintState.Loading => Text("consoleLoading"),
            HintState.Empty => Text("consoleNoOutput"),
            HintState.Cleared => Text("consoleCleared"),
            _ => string.Empty
        };
        // None hides the hint entirely rather than showing an empty line.
        HintText.Visibility = _hint == HintState.None ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Cancel-all appears only when more than one job is active.
    /// </summary>
    private void UpdateCancelState() =>
        CancelAllButton.Visibility = Launcher.Jobs.Active().Count > 1 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>尾随追加（PCL2 <c>LaunchLogFrame._PumpLog</c> + <c>FileEncoding.ReadTailLines</c>）：只续读新字节，
    /// 按换行切行，残行留给下一拍；文件被替换／缩小则整体刷新。</summary>
    private void Pump()
    {
        // Skips ticks while closed, closing, or waiting for a load.
        if (!_isOpen || _isClosing || !_loaded) return;
        try
        {
            var info = new FileInfo(LauncherPaths.LogFile);
            if (!info.Exists) return;
            // A shorter file means it was replaced or truncated; e.g. an offset of 50,000 with a
            // 10,000-byte file triggers a full reload.
            if (info.Length < _currentOffset)
            {
                BeginLoad();
                return;
            }
            // No new bytes, so only the cancel button is refreshed.
            if (info.Length == _currentOffset)
            {
                UpdateCancelState();
                return;
            }

            // E.g. offset 100,000 and length 180,000 give 80,000 new bytes, capped to a
            // 65,536-byte buffer.
            var buffer = new byte[(int)Math.Min(info.Length - _currentOffset, MaxBytesPerPump)];
            int offset;
            // Shared read/write/delete access lets the logger keep appending and the file be
            // replaced while it is read.
            using (var stream = new FileStream(
                LauncherPaths.LogFile,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                MaxBytesPerPump,
                FileOptions.SequentialScan))
            {
                stream.Seek(_currentOffset, SeekOrigin.Begin);
                var total = 0;
                // Read may return fewer bytes than requested, so the loop continues until the
                // buffer is full or the stream ends.
                while (total < buffer.Length)
                {
                    var read = stream.Read(buffer, total, buffer.Length - total);
                    if (read <= 0) break;
                    total += read;
                }
                offset = total;
            }
            var text = Encoding.UTF8.GetString(buffer, 0, offset);
            // Only text through the last newline is consumed; e.g. bytes "a\nbc" yield line "a",
            // the offset advances 2, and "bc" is reread next tick.
            var lastNewLine = text.LastIndexOf('\n');
            if (lastNewLine < 0) return;

            var body = text[..lastNewLine];
            // The advance is the byte count, not the character count, since the offset is in
            // bytes.
            _currentOffset += Encoding.UTF8.GetByteCount(text[..(lastNewLine + 1)]);
            foreach (var raw in body.Split('\n'))
            {
                // Tolerates CRLF endings and skips blank lines.
                var line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                // Every line is stored whatever the filter; only visible ones get a block.
                _currentLines.Add(line);
                if (!Shows(LevelOf(line))) continue;
                var block = NewLine(line);
                CurrentBody.Children.Add(block);
                _currentBlocks.Add(block);
            }
            TrimCurrent();
            UpdateSectionHeaders();
            // After Clear, the cleared hint stays visible even as new lines arrive.
            if (_hint != HintState.Cleared)
            {
                _hint = _currentLines.Count == 0 && _previousLines.Count == 0 ? HintState.Empty : HintState.None;
                ApplyHint();
            }
            UpdateCancelState();
            if (FollowCheck.IsChecked == true) ScrollToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>本次会话行数上限，超出丢头并在标头标注「已截断」（PCL2 <c>MaxLinesUI</c>）。</summary>
    private void TrimCurrent()
    {
        // E.g. 430 lines give extra = 30: the first 30 lines are dropped, and up to 30 leading
        // blocks, limited by how many exist.
        var extra = _currentLines.Count - MaxLinesPerSession;
        if (extra <= 0) return;
        _currentLines.RemoveRange(0, extra);
        var shown = Math.Min(extra, Math.Min(CurrentBody.Children.Count, _currentBlocks.Count));
        for (var i = 0; i < shown; i++)
        {
            CurrentBody.Children.RemoveAt(0);
            _currentBlocks.RemoveAt(0);
        }
        _currentTruncated = true;
    }

    /// <summary>尾随到底：先 <c>UpdateLayout</c> 把新加的块量出来，再写偏移量。</summary>
    private void ScrollToEnd()
    {
        // Layout must run first so ScrollableHeight includes the new blocks; the jump itself is
        // not animated.
        OutputScroller.UpdateLayout();
        OutputScroller.ChangeView(null, OutputScroller.ScrollableHeight, null, true);
    }

    /// <summary>关闭面板（标题栏返回箭头或 <kbd>Esc</kbd>）；不终止任何进程。</summary>
    private void BackButton_Click(object sender, RoutedEventArgs args) => RequestBack();

    /// <summary>
    /// Both header buttons go through RequestBack, so either one plays the back sound.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs args) => RequestBack();

    private void CancelAllButton_Click(object sender, RoutedEventArgs args)
    {
        // Refreshes right away rather than waiting for the next tick.
        Launcher.Jobs.CancelAll();
        UpdateCancelState();
    }

    /// <summary>清空视图（PCL2 <c>LogBox_Clear</c>）：只清本面板，日志文件本身不动。</summary>
    private void ClearButton_Click(object sender, RoutedEventArgs args)
    {
        // The byte offset and _loaded are kept, so later pumps add only lines written after the
        // clear.
        _previousLines.Clear();
        _currentLines.Clear();
        _currentBlocks.Clear();
        PreviousBody.Children.Clear();
        CurrentBody.Children.Clear();
        PreviousHeader.Visibility = Visibility.Collapsed;
        CurrentHeader.Visibility = Visibility.Collapsed;
        _hint = HintState.Cleared;
        ApplyHint();
    }

    private void Backdrop_Tapped(object sender, TappedRoutedEventArgs args) => RequestBack();

    private void Pane_PreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Escape during the exit animation is ignored; when handled, it stops propagation so no
        // outer handler also reacts.
        if (args.Key != VirtualKey.Escape || _isClosing)
        {
            return;
        }
        args.Handled = true;
        RequestBack();
    }

    /// <summary>复制：上次 + 本次两段连接起来，分隔空行（PCL2 <c>LaunchLog_Copy</c>）；走 WinRT 剪贴板。</summary>
    private void CopyButton_Click(object sender, RoutedEventArgs args)
    {
        // Copies every stored line, including those hidden by the level filter.
        var package = new DataPackage();
        package.SetText(BuildTranscript());
        Clipboard.SetContent(package);
    }

    /// <summary>导出当前日志内容（PCL2 <c>LaunchLog_Export</c>）：按导出时间命名，落到日志目录并打开该目录。
    /// 写失败只落一行 warn，不弹框。</summary>
    private void ExportButton_Click(object sender, RoutedEventArgs args)
    {
        try
        {
            // Named with the export time in yyyyMMdd-HHmmss format and written as UTF-8 without a
            // byte order mark.
            Directory.CreateDirectory(LauncherPaths.LogDir);
            var file = Path.Combine(
                LauncherPaths.LogDir,
                $"launcher-export-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            File.WriteAllText(file, BuildTranscript(), new UTF8Encoding(false));
            LauncherPaths.OpenExternal(LauncherPaths.LogDir);
            // This log line contains the export notice text, so once Pump reads it, ApplyLine
            // shows it enlarged.
            LauncherLog.Write("console", Text("consoleExportLog") + "（" + file + "）");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Failures only add a warn line; no dialog is shown.
            LauncherLog.Warn("console", "导出日志失败：" + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Uses the header texts currently displayed and puts a blank line after the previous section.
    /// </summary>
    private string BuildTranscript()
    {
        var text = new StringBuilder();
        if (_previousLines.Count > 0)
        {
            text.AppendLine(PreviousHeader.Text);
            foreach (var line in _previousLines) text.AppendLine(line);
            text.AppendLine();
        }
        if (_currentLines.Count > 0)
        {
            text.AppendLine(CurrentHeader.Text);
            foreach (var line in _currentLines) text.AppendLine(line);
        }
        return text.ToString();
    }

    /// <summary>勾选框变化即落盘（PCL2 <c>LogBox_CheckedChanged</c>）。</summary>
    private static void SetLogMode(bool enabled)
    {
        // Skips the write when the value is unchanged.
        if (Launcher.Settings.Ui.LogMode == enabled) return;
        Launcher.Settings.Ui.LogMode = enabled;
        Launcher.Save();
    }

    /// <summary>
    /// Which status text ApplyHint shows; None hides it.
    /// </summary>
    private enum HintState
    {
        None,
        Loading,
        Empty,
        Cleared
    }
}
