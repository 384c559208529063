/*
 * Holds launch-time helpers and the palette and lifecycle code for the home dashboard cards.
 * Palette colors become brushes that are kept in the _dashboard*Brush fields, so cards created
 * later can be painted, and they are pushed to every existing card. InitializeDashboardCards runs
 * once, after the home canvas is ready. It hooks the preference events and removes the Loaded
 * hook, and the window's Closed handler undoes the event hooks. UpdateDashboardCards creates
 * enabled cards with staggered entrances and animates disabled ones out. Each exit is tagged with
 * a generation number, and then a cancellable refresh is started.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using LauncherVI.Engine;

namespace LauncherVI;

public sealed partial class MainWindow
{
    /// <summary>是否为控制台宿主（PowerShell / pwsh / cmd）。</summary>
    private static bool IsConsoleHost(string path)
    {
        // Only the file name without extension is compared, ignoring case, so
        // "C:\Windows\System32\cmd.exe", "CMD" and "pwsh.exe" all match.
        var name = Path.GetFileNameWithoutExtension(path);
        return name.Equals("powershell", StringComparison.OrdinalIgnoreCase)
            || name.Equals("pwsh", StringComparison.OrdinalIgnoreCase)
            || name.Equals("cmd", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 脚本位于安装包的 bin 目录下、且安装包未记录有效游戏目录时，
    /// 用当前设置的游戏目录补写 game-dir.txt。
    /// </summary>
    private static void EnsureScriptPackageGameDir(LaunchPlan plan)
    {
        // The first argument with a .ps1, .cmd or .bat ending is taken as the script; any later
        // script arguments are ignored.
        var script = plan.Args.FirstOrDefault(arg =>
            arg.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)
            || arg.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
            || arg.EndsWith(".bat", StringComparison.OrdinalIgnoreCase));
        // A relative path cannot be walked up to its package folder, so only fully qualified
        // script paths go on.
        if (script is null || !Path.IsPathFullyQualified(script))
        {
            return;
        }
        string? bin = Path.GetDirectoryName(script);
        // The expected layout is <package>\bin\<script>; a script in any other folder leaves the
        // package alone.
        if (bin is null || !string.Equals(Path.GetFileName(bin), "bin", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        string? package = Path.GetDirectoryName(bin);
        // The package is recognised by passing the larp.exe path inside bin to
        // LauncherLarpLaunch.IsPackage.
        if (package is null || !LauncherLarpLaunch.IsPackage(Path.Combine(bin, "larp.exe")))
        {
            return;
        }
        // game-dir.txt sits in the package folder, one level above bin.
        var slot = Path.Combine(package, "game-dir.txt");
        var gameDir = LauncherRuntime.Settings.GameDir;
        // Nothing is written unless the configured game directory exists and holds
        // game_scarlett_master.exe.
        if (gameDir.Length == 0 || !Directory.Exists(gameDir)
            || !File.Exists(Path.Combine(gameDir, "game_scarlett_master.exe")))
        {
            return;
        }
        if (File.Exists(slot))
        {
            // Only the first line of an existing file is read; if it already names a folder with
            // the game executable, the file is kept, so a valid value is never overwritten.
            var current = File.ReadLines(slot).FirstOrDefault()?.Trim() ?? string.Empty;
            if (current.Length > 0 && File.Exists(Path.Combine(current, "game_scarlett_master.exe")))
            {
                return;
            }
        }
        try
        {
            // UTF8Encoding(false) writes no byte-order mark; the file holds the directory followed
            // by a newline.
            File.WriteAllText(slot, gameDir + Environment.NewLine, new UTF8Encoding(false));
            LauncherLog.Write("repo", $"已补写 game-dir.txt：{slot} → {gameDir}");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // 无法补写时按原配置启动
            LauncherLog.Write("repo", $"补写 game-dir.txt 失败：{error.Message}");
        }
    }

    /// <summary>短时间内是否自行退出（只用于分辨「直接关了」与「进游戏了」）。</summary>
    private static async Task<int?> ExitCodeSoonAsync(Process process, TimeSpan timeout)
    {
        // The token source cancels itself once the timeout passes, which makes WaitForExitAsync
        // throw and turns the result into null.
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            // A process that exits within the timeout returns its exit code; with a 3-second
            // timeout, one still running yields null. The process itself is not stopped, and only
            // the wait is given up.
            await process.WaitForExitAsync(cts.Token);
            return process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>把仓库选择器的各项配色一次性推入模板。</summary>
    private void ApplyRepositoryPickerPalette(LauncherPalette palette, bool highContrast)
    {
        // In high contrast the strong accent falls back to the text color and the soft accent to
        // the surface color.
        var strong = highContrast ? palette.Text : palette.AccentStrong;
        var soft = highContrast ? palette.Surface : palette.AccentSoft;

        // Fill and border prefer the brushes already in Root.Resources and fall back to new
        // palette brushes; the panel always gets fresh brushes from the palette.
        var fill = (Root.Resources["SurfaceBrush"] as Brush)
            ?? new SolidColorBrush(palette.Surface);
        var border = (Root.Resources["LineBrush"] as Brush)
            ?? new SolidColorBrush(palette.Line);
        var panelBackground = new SolidColorBrush(palette.Surface);
        var panelBorder = new SolidColorBrush(palette.Line);
        var text = new SolidColorBrush(palette.Text);
        var muted = new SolidColorBrush(palette.Muted);
        var accent = new SolidColorBrush(strong);
        var accentSoft = new SolidColorBrush(soft);

        RepositoryPicker.ApplyPalette(fill,
            border,
            text,
            muted,
            accent,
            accentSoft);
        // The three status brushes are cast straight from Root.Resources with no fallback, so
        // those keys are expected to be defined there.
        RepositoryPickerPanel.ApplyPalette(panelBackground,
            panelBorder,
            text,
            muted,
            accent,
            accentSoft,
            new SolidColorBrush(palette.Background),
            palette.IsDark,
            highContrast,
            (Brush)Root.Resources["RepositoryDeployableBrush"]!,
            (Brush)Root.Resources["RepositoryInstalledBrush"]!,
            (Brush)Root.Resources["RepositoryNewBadgeBrush"]!);
    }

    /// <summary>
    /// Stores the six brushes first, so cards created later by SyncDashboardCard get them through
    /// ApplyDashboardCardPalette, and then repaints every existing card.
    /// </summary>
    internal void ApplyDashboardCardsPalette(
        Brush surface,
        Brush line,
        Brush text,
        Brush muted,
        Brush accent,
        Brush accentSoft)
    {
        _dashboardSurfaceBrush = surface;
        _dashboardLineBrush = line;
        _dashboardTextBrush = text;
        _dashboardMutedBrush = muted;
        _dashboardAccentBrush = accent;
        _dashboardAccentSoftBrush = accentSoft;
        foreach (var card in _dashboardCards.Values)
        {
            ApplyDashboardCardPalette(card);
        }
    }

    private void ApplyDashboardCardsPalette(LauncherPalette palette, bool highContrast)
    {
        var accent = highContrast ? palette.Text : palette.AccentStrong;
        var accentSoft = highContrast ? palette.Surface : palette.AccentSoft;
        // Cards turn translucent only when high contrast is off, a backdrop controller exists and
        // motion effects are Full.
        var translucent = !highContrast
            && _backdropController is not null
            && _appearance.MotionEffects == AppearanceMotionEffects.Full;
        // Alpha 204 is 80% opacity (204/255) on dark themes, and 222 is about 87% on light ones;
        // the line brush uses 196 and 224 in the same way.
        var surface = translucent
            ? LauncherPalette.WithAlpha(palette.Surface, palette.IsDark ? (byte)204 : (byte)222)
            : palette.Surface;
        var line = translucent
            ? LauncherPalette.WithAlpha(palette.Line, palette.IsDark ? (byte)196 : (byte)224)
            : palette.Line;
        ApplyDashboardCardsPalette(
            new SolidColorBrush(surface),
            new SolidColorBrush(line),
            new SolidColorBrush(palette.Text),
            new SolidColorBrush(palette.Muted),
            new SolidColorBrush(accent),
            new SolidColorBrush(accentSoft));
    }

    /// <summary>
    /// Does nothing until the home canvas is initialized; InitializeDashboardCards then detaches
    /// this Loaded handler itself.
    /// </summary>
    private void DashboardCards_Loaded(object sender, RoutedEventArgs args)
    {
        if (_homeCanvasInitialized)
        {
            InitializeDashboardCards();
        }
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task; like the Loaded handler, it only
    /// initializes once the home canvas is ready.
    /// </summary>
    private Task RefreshDashboardCardsAsync()
    {
        if (_homeCanvasInitialized)
        {
            InitializeDashboardCards();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The first call after the canvas is ready initializes the cards, which loads the saved
    /// preferences; later calls replay the last stored options.
    /// </summary>
    private void SyncDashboardCardsWithSurface()
    {
        if (!_homeCanvasInitialized)
        {
            return;
        }
        if (!_dashboardCardsInitialized)
        {
            InitializeDashboardCards();
        }
        else
        {
            UpdateDashboardCards(_dashboardCardOptions);
        }
    }

    private void InitializeDashboardCards()
    {
        if (_dashboardCardsInitialized)
        {
            return;
        }
        // The flag is set before anything else so re-entry returns early; the event hooks added
        // here are removed again in DashboardCardsWindow_Closed.
        _dashboardCardsInitialized = true;
        ScaledContent.Loaded -= DashboardCards_Loaded;
        PreferencesPane.AppearanceChanged += DashboardCardsAppearanceChanged;
        PreferencesPane.DashboardCardsChanged += DashboardCardsChanged;
        Closed += DashboardCardsWindow_Closed;
        // The palette is applied before UpdateDashboardCards, so cards it creates are painted at
        // once.
        ApplyDashboardCardsPaletteFromRoot();
        UpdateDashboardCards(LauncherDashboardCardsPreferences.Load());
    }

    private void DashboardCardsAppearanceChanged(object? sender, LauncherAppearanceSettings settings)
    {
        ApplyDashboardCardsPaletteFromRoot();
    }

    private void DashboardCardsChanged(
        object? sender,
        LauncherDashboardCardsChangedEventArgs args)
    {
        UpdateDashboardCards(args.Options);
    }

    private void DashboardCardsWindow_Closed(object sender, WindowEventArgs args)
    {
        PreferencesPane.AppearanceChanged -= DashboardCardsAppearanceChanged;
        PreferencesPane.DashboardCardsChanged -= DashboardCardsChanged;
        // Any refresh still in flight is cancelled when the window closes.
        CancelDashboardCardsRequest();
    }

    private void DashboardCardsViewport_SizeChanged(object sender, SizeChangedEventArgs args)
    {
        LayoutDashboardCards();
    }

    private void ApplyDashboardCardsPaletteFromRoot()
    {
        ApplyDashboardCardsPalette(_palette, _highContrast);
    }

    /// <summary>
    /// Until a palette has been applied the brush fields are null and the card is left unpainted;
    /// it gets painted when ApplyDashboardCardsPalette next runs over all cards.
    /// </summary>
    private void ApplyDashboardCardPalette(LauncherDashboardCard card)
    {
        if (_dashboardSurfaceBrush is null
            || _dashboardLineBrush is null
            || _dashboardTextBrush is null
            || _dashboardMutedBrush is null
            || _dashboardAccentBrush is null
            || _dashboardAccentSoftBrush is null)
        {
            return;
        }
        card.ApplyPalette(
            _dashboardSurfaceBrush,
            _dashboardLineBrush,
            _dashboardTextBrush,
            _dashboardMutedBrush,
            _dashboardAccentBrush,
            _dashboardAccentSoftBrush);
    }

    private void UpdateDashboardCards(LauncherDashboardCardOptions options)
    {
        // The options are stored before any early return, so SyncDashboardCardsWithSurface can
        // replay them later.
        _dashboardCardOptions = options;
        // While a plugin surface element is set, the host is hidden and takes no input, and no
        // card is created or removed.
        if (_pluginSurfaceElement is not null)
        {
            // 插件页显示时隐藏首页卡片。
            CancelDashboardCardsRequest();
            DashboardCardsHost.IsHitTestVisible = false;
            DashboardCardsHost.Visibility = Visibility.Collapsed;
            return;
        }
        // The host is shown before the cards are synced, so newly added cards are visible as they
        // animate in.
        if (options.AnyEnabled)
        {
            DashboardCardsHost.Visibility = Visibility.Visible;
            DashboardCardsHost.IsHitTestVisible = true;
        }

        // The delays of 0, 65 and 130 ms stagger new cards in display order; a card coming back
        // from an exit restarts with no delay.
        SyncDashboardCard(DashboardCardKind.Progress, options.ShowProjectProgress, 0);
        SyncDashboardCard(
            DashboardCardKind.Timeline,
            options.ShowNewsTimeline,
            65);
        SyncDashboardCard(
            DashboardCardKind.Archive,
            options.ShowEngineeringArchive,
            130);

        LayoutDashboardCards();

        // The previous request is cancelled, and the generation it returns is handed to the new
        // refresh.
        var generation = CancelDashboardCardsRequest();
        if (!options.AnyEnabled)
        {
            DashboardCardsHost.IsHitTestVisible = false;
            // With every card disabled the host stops taking input at once but stays visible while
            // exiting cards remain in the panel, so their exit animations can play; it collapses
            // here only if the panel is already empty.
            if (DashboardCardsPanel.Children.Count == 0)
            {
                DashboardCardsHost.Visibility = Visibility.Collapsed;
            }
            return;
        }

        // The token is linked to _lifetime, so either source stops the refresh; it is stored so
        // the next update or the window close can cancel it.
        var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _dashboardCardsRequest = request;
        RefreshDashboardCardsAsync(options, generation, request);
    }

    private void SyncDashboardCard(
        DashboardCardKind kind,
        bool enabled,
        int delayMilliseconds)
    {
        if (enabled)
        {
            // A missing card is created, registered in the map and panel, painted, and animated in
            // with its stagger delay.
            if (!_dashboardCards.TryGetValue(kind, out var card))
            {
                card = CreateDashboardCard(kind);
                _dashboardCards.Add(kind, card);
                DashboardCardsPanel.Children.Add(card);
                ApplyDashboardCardPalette(card);
                card.AnimateIn(_reduceMotion, delayMilliseconds);
            }
            else if (_dashboardCardExits.Remove(card))
            {
                card.AnimateIn(_reduceMotion, 0);
            }
            return;
        }

        // Disabling an absent card or one already exiting does nothing, so repeated calls don't
        // restart its exit.
        if (!_dashboardCards.TryGetValue(kind, out var existing)
            || _dashboardCardExits.ContainsKey(existing))
        {
            return;
        }
        // Each exit gets a fresh number, for example 1 for the first card hidden and 2 for the
        // next. It is stored against the card and passed to CompleteDashboardCardExit.
        var exitGeneration = ++_dashboardCardExitGeneration;
        _dashboardCardExits[existing] = exitGeneration;
        existing.AnimateOut(_reduceMotion, () =>
            CompleteDashboardCardExit(kind, existing, exitGeneration));
    }
}
