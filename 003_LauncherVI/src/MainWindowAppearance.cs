/*
 * Keeps the launcher window's look in step with the user's appearance settings and the system
 * theme. Preference changes, system color events and selected subclassed window messages end in
 * ApplyAppearance, the system ones through one queued dispatcher callback guarded by
 * _systemUpdateQueued. Viewport resizes only redo adaptive scaling. ApplyAppearance detects high
 * contrast, chooses dark or light, builds _palette and pushes it into named brushes in
 * Root.Resources, the caption buttons, the backdrop material and several child panes. A non-null
 * _backdropController is the shared signal that surfaces are translucent. DisposeAppearance undoes
 * the hooks, the window subclass and the backdrop.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using LauncherVI.Engine;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;
using WinRT;

namespace LauncherVI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Tear-down counterpart of the appearance hooks: detaches the color, viewport and preferences
    /// handlers, removes the window subclass only if its delegate exists, then disposes the
    /// backdrop controller.
    /// </summary>
    private void DisposeAppearance()
    {
        _systemColors.ColorValuesChanged -= SystemColorsChanged;
        ContentViewport.SizeChanged -= AdaptiveViewportChanged;
        if (_appearanceSubclass is not null)
        {
            // RemoveWindowSubclass needs the same callback and id 1 that the subclass was
            // installed with, or the subclass stays in place.
            RemoveWindowSubclass(_appearanceHwnd, _appearanceSubclass, 1);
        }
        PreferencesPane.AppearanceChanged -= AppearanceChanged;
        ReleaseBackdrop();
    }

    private void AppearanceChanged(object? sender, LauncherAppearanceSettings settings)
    {
        // Settings compare by value, so an identical settings object skips both the re-apply and
        // the save to disk.
        if (settings == _appearance)
        {
            return;
        }

        // The ratio is compared before _appearance is overwritten, because afterwards the old
        // value is gone.
        bool ratioChanged = settings.WindowRatio != _appearance.WindowRatio;
        _appearance = settings;
        if (ratioChanged)
        {
            ApplyWindowRatio();
        }

        ApplyAppearance();
        // Saving happens after applying, so a failed save still leaves the new look on screen; the
        // pane is only told whether the file write failed.
        PreferencesPane.SetAppearanceSaveFailed(!LauncherAppearanceFile.Save(settings));
    }

    private void SystemColorsChanged(UISettings sender, object args)
    {
        QueueSystemAppearance();
    }

    private void AdaptiveViewportChanged(object sender, SizeChangedEventArgs args)
    {
        // Only adaptive mode reacts to resizes, and zero or negative sizes are ignored so no scale
        // is computed from an empty viewport.
        if (_appearance.ScaleMode != AppearanceScaleMode.Adaptive ||
            args.NewSize.Width <= 0 || args.NewSize.Height <= 0)
        {
            return;
        }

        int scale = _appearance.EffectiveScalePercent(args.NewSize.Width, args.NewSize.Height);
        // Identical scale means nothing to redo; this stops every small resize from re-laying out
        // the scaled content.
        if (_appearance.UiScale == scale)
        {
            return;
        }

        // The new scale is kept only in memory; nothing here saves it to the settings file.
        _appearance = _appearance with { UiScale = scale };
        ResizeScaledContent(args.NewSize.Width, args.NewSize.Height);
    }

    private nint HandleSystemAppearanceMessage(
        nint hwnd,
        uint message,
        nuint wParam,
        nint lParam,
        nuint id,
        nuint data)
    {
        // A suppressed maximize returns 0 before the default handler runs, so the window never
        // receives that request.
        if (ShouldSuppressMaximize(message, wParam)) return 0;

        // WM_SYSCOLORCHANGE、WM_SETTINGCHANGE、WM_DPICHANGED、WM_THEMECHANGED
        if (message is 0x0015 or 0x001A or 0x02E0 or 0x031A)
        {
            // These messages only queue an update; repeated bursts of them still give one
            // ApplyAppearance pass.
            QueueSystemAppearance();
        }

        // The default handler runs first, and TryConstrainSizing is consulted afterwards; when it
        // reports handling the message, 1 replaces the default result.
        nint result = DefSubclassProc(hwnd, message, wParam, lParam);
        if (TryConstrainSizing(message, wParam, lParam)) return 1;
        return result;
    }

    private void QueueSystemAppearance()
    {
        // Exchange returns the previous flag, so only the first caller since the last run enqueues
        // work. Example: three WM_SETTINGCHANGE messages in a row give one callback.
        if (Interlocked.Exchange(ref _systemUpdateQueued, 1) != 0) return;
        bool queued = _appearanceDispatcher?.TryEnqueue(() =>
        {
            // The flag is cleared before applying, so a system change arriving during
            // ApplyAppearance queues one more pass instead of being lost.
            Interlocked.Exchange(ref _systemUpdateQueued, 0);
            if (!_closed) ApplyAppearance();
        }) ?? false;
        // With no dispatcher or a rejected enqueue, the flag is reset so a later event can try
        // again rather than being blocked forever.
        if (!queued) Interlocked.Exchange(ref _systemUpdateQueued, 0);
    }

    private void ApplyAppearance()
    {
        // SPI_GETHIGHCONTRAST requires Size to hold the structure's marshalled size; high contrast
        // counts as on only if the call succeeds and bit 1 of Flags is set.
        var highContrastInfo = new HighContrastInfo { Size = (uint)Marshal.SizeOf<HighContrastInfo>() };
        _highContrast = SystemParametersInfoW(
            GetHighContrast,
            highContrastInfo.Size,
            ref highContrastInfo,
            0) &&
            (highContrastInfo.Flags & 1u) != 0;

        Windows.UI.Color foreground = _systemColors.GetColorValue(UIColorType.Foreground);
        // Under the System theme, a light system foreground means a dark theme: 2R+5G+B above 1024
        // is a weighted average above 128. White gives 2040, so dark; black gives 0, so light.
        bool dark = _appearance.Theme == AppearanceTheme.Dark ||
                    (_appearance.Theme == AppearanceTheme.System &&
                     2 * foreground.R + 5 * foreground.G + foreground.B > 1024);
        // An id that matches no installed pack leaves _activeThemePack null, which also makes
        // accentOverride null below.
        _activeThemePack = _installedThemePacks.FirstOrDefault(theme => theme.Id == _appearance.ActiveThemePackId);
        LauncherDanmakuStyle? danmakuStyle = _account?.DanmakuStyle;
        string? accentOverride = _appearance.UseThemeColorOverride
            ? _activeThemePack?.DanmakuAccent
            : null;
        _palette = LauncherPalette.Create(_systemColors, dark, _highContrast,
            danmakuStyle, accentOverride, _appearance.LauncherAccentId);
        ApplySystemAccentResources();
        ThemePlayback.SetPalette(_palette, _highContrast, accentOverride);
        ThemePlayback.SetLoadingScale(_appearance.LoadingStatusBarScalePercent);
        // In high contrast the root is left on ElementTheme.Default instead of being forced to
        // Dark or Light.
        ElementTheme theme = _highContrast
            ? ElementTheme.Default
            : dark ? ElementTheme.Dark : ElementTheme.Light;

        bool windows11 = _appearance.WindowStyle == AppearanceWindowStyle.Windows11;
        // ApplyWindowStyle is evaluated first so it always runs. The flip to the opposite theme is
        // only needed when the style changed and the target theme equals the current one, because
        // otherwise the assignment below already changes the theme.
        if (ApplyWindowStyle(windows11) && Root.IsLoaded && Root.RequestedTheme == theme)
        {
            // 圆角偏好在已创建的 XAML 根上不会随同值赋值重新求值，
            // 面板和弹出菜单因此停留在旧圆角。切换到反色再切回，
            // 强制这棵样式树重新求值一次。
            Root.RequestedTheme = Root.ActualTheme == ElementTheme.Dark
                ? ElementTheme.Light
                : ElementTheme.Dark;
        }
        Root.RequestedTheme = theme;

        // High contrast always uses the solid material, whatever the settings ask for.
        AppearanceMaterial effectiveMaterial = _highContrast
            ? AppearanceMaterial.Solid
            : _appearance.EffectiveMaterial;
        ApplyWindowMaterial(effectiveMaterial);
        // Translucency follows whether a backdrop controller is attached after
        // ApplyWindowMaterial; with no controller the surfaces stay opaque.
        bool translucent = _backdropController is not null;
        Windows.UI.Color surfaceColor = ResolveMaterialSurfaceColor(
            _palette.Surface,
            _palette.IsDark,
            effectiveMaterial,
            translucent,
            _highContrast);
        Windows.UI.Color lineColor = ResolveMaterialLineColor(
            _palette.Line,
            _palette.IsDark,
            effectiveMaterial,
            translucent,
            _highContrast);

        SetBrush(Root.Resources, "SurfaceBrush", surfaceColor);
        // Hover tints the surface toward the accent and, when translucent, adds 22 to the surface
        // alpha, capped at 255. Example: dark AcrylicThin surface alpha 0x76 (118) gives 140.
        SetBrush(Root.Resources, "SurfaceHoverBrush", _highContrast
            ? _palette.AccentSoft
            : WithAlpha(LauncherPalette.Mix(_palette.Surface, _palette.Accent, _palette.IsDark ? 0.12 : 0.06),
                translucent
                    ? (byte)Math.Min(255, surfaceColor.A + 22)
                    : (byte)255));
        // Pressed mixes more accent and adds 34 alpha; the same 118 becomes 152, so pressed stays
        // more opaque than hover.
        SetBrush(Root.Resources, "SurfacePressedBrush", _highContrast
            ? _palette.AccentSoft
            : WithAlpha(LauncherPalette.Mix(_palette.Surface, _palette.Accent, _palette.IsDark ? 0.20 : 0.12),
                translucent
                    ? (byte)Math.Min(255, surfaceColor.A + 34)
                    : (byte)255));
        SetBrush(Root.Resources, "SurfaceHoverBorderBrush", _highContrast
            ? _palette.Accent
            : LauncherPalette.Mix(_palette.Line, _palette.AccentStrong, _palette.IsDark ? 0.35 : 0.28));
        SetBrush(Root.Resources, "RailButtonHoverBrush", _palette.AccentSoft);
        SetBrush(Root.Resources, "RailButtonPressedBrush", _highContrast
            ? _palette.AccentSoft
            : LauncherPalette.Mix(_palette.AccentSoft, _palette.Accent, _palette.IsDark ? 0.22 : 0.16));
        SetBrush(Root.Resources, "RailButtonHoverForegroundBrush", _palette.OnAccentSoft);
        SetBrush(Root.Resources, "LineBrush", lineColor);
        SetBrush(Root.Resources, "TextBrush", _palette.Text);
        SetBrush(Root.Resources, "MutedBrush", _palette.Muted);
        SetBrush(Root.Resources, "AccentBrush", _palette.Accent);
        SetBrush(Root.Resources, "AccentLabelBrush", _palette.AccentText);
        SetBrush(Root.Resources, "GreetingAccentBrush", _palette.AccentStrong);
        SetBrush(Root.Resources, "GreetingOnlineBrush", _highContrast
            ? _palette.Text
            : _palette.IsDark
                ? Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x2C, 0xCB, 0x6C)
                : Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x16, 0x74, 0x47));
        SetBrush(Root.Resources, "FocusBrush", _palette.AccentStrong);
        SetBrush(Root.Resources, "FocusHaloBrush", _palette.Background);
        SetBrush(Root.Resources, "BadgeBrush", _palette.AccentSoft);
        SetBrush(Root.Resources, "BadgeLabelBrush", _palette.OnAccentSoft);
        SetBrush(Root.Resources, "RepositoryDeployableBrush", _palette.DeployableStatus);
        SetBrush(Root.Resources, "RepositoryInstalledBrush", _palette.InstalledStatus);
        SetBrush(Root.Resources, "RepositoryNewBadgeBrush", _palette.NewBadge);
        // When the accent label's red channel is above 128, hover lightens the accent by 10% and
        // pressed darkens it by 22%; otherwise hover lightens 22% and pressed darkens 10%.
        bool bgDark = _palette.AccentText.R > 128;
        Windows.UI.Color launchHover = _highContrast
            ? _palette.Accent
            : bgDark
                ? LauncherPalette.Mix(_palette.Accent, Microsoft.UI.Colors.White, 0.1)
                : LauncherPalette.Mix(_palette.Accent, Microsoft.UI.Colors.White, 0.22);
        Windows.UI.Color launchPressed = _highContrast
            ? _palette.Accent
            : bgDark
                ? LauncherPalette.Mix(_palette.Accent, Microsoft.UI.Colors.Black, 0.22)
                : LauncherPalette.Mix(_palette.Accent, Microsoft.UI.Colors.Black, 0.10);
        Windows.UI.Color launchBorder = _highContrast
            ? _palette.AccentText
            : LauncherPalette.Mix(_palette.Accent, Microsoft.UI.Colors.White,
                _palette.IsDark ? 0.24 : 0.16);
        SetBrush(Root.Resources, "LaunchHoverBrush", launchHover);
        SetBrush(Root.Resources, "LaunchPressedBrush", launchPressed);
        SetBrush(Root.Resources, "LaunchBorderBrush", launchBorder);
        // The launch button gets a new gradient brush each pass: a lightened top fading to the
        // accent, or the accent fading to a 16% darker bottom, depending on bgDark.
        LaunchButton.Background = _highContrast
            ? new SolidColorBrush(_palette.Accent)
            : !bgDark
                ? VerticalGradient(LauncherPalette.Mix(_palette.Accent, Microsoft.UI.Colors.White, 0.14), _palette.Accent)
                : VerticalGradient(_palette.Accent, LauncherPalette.Mix(_palette.Accent, Microsoft.UI.Colors.Black, 0.16));
        // With a backdrop the root is transparent so the material shows through; otherwise the
        // palette background fills it.
        Root.Background = new SolidColorBrush(translucent
            ? Microsoft.UI.Colors.Transparent
            : _palette.Background);
        // A translucent title bar keeps the title color at alpha 0x70 in dark and 0x8A in light.
        TitleBar.Background = new SolidColorBrush(translucent
            ? LauncherPalette.WithAlpha(_palette.Title, _palette.IsDark ? (byte)0x70 : (byte)0x8A)
            : _palette.Title);
        SetCaptionColors();
        ApplyStageAppearance();
        // Adaptive mode recomputes the scale from the viewport's current actual size; resizing
        // below runs in every mode.
        if (_appearance.ScaleMode == AppearanceScaleMode.Adaptive)
        {
            _appearance = _appearance with
            {
                UiScale = _appearance.EffectiveScalePercent(
                    ContentViewport.ActualWidth, ContentViewport.ActualHeight)
            };
        }
        ResizeScaledContent(ContentViewport.ActualWidth, ContentViewport.ActualHeight);
        // Child panes are updated after the shared resources are written, so they read the final
        // palette.
        PreferencesPane.ApplyAppearance(_appearance, _palette, _text, _highContrast, _account is not null, danmakuStyle);
        ApplyMotionEffects();
        ApplyConsolePalette();
        ApplyParamsFlyoutPalette();
        ApplySettingsRail(reconcileDismissFocus: true);
        _mainFocusFrost.UpdateTheme(_palette, _highContrast, _reduceMotion);
        ApplyDashboardCardsPalette(_palette, _highContrast);
        ApplyRepositoryPickerPalette(_palette, _highContrast);
        RefreshNicknameRankBadges();
        // Plugins and widgets are notified last, once every brush and pane already holds the new
        // colors.
        _pluginHost?.RaiseThemeChanged();
        _widgetsSurface?.RefreshContent(forceRebuild: true);
    }

    private void SetBrush(ResourceDictionary resources, string key, Windows.UI.Color color)
    {
        // A plugin override replaces the palette color for that key before the comparison.
        if (_pluginHost?.BrushOverrideFor(key) is { } over)
        {
            color = over;
        }
        // Only a SolidColorBrush already stored under the key is changed, and in place, so every
        // control holding that brush instance picks up the new color.
        if (resources[key] is SolidColorBrush brush && brush.Color != color)
        {
            // 只有颜色真的变化时才改写画笔，避免绑定此画笔的控件无谓重绘。
            brush.Color = color;
        }
    }

    private void ApplyConsolePalette()
    {
        // The input field is darkened 28% toward black in dark mode and lightened 45% toward white
        // in light mode; high contrast keeps the plain surface.
        Windows.UI.Color input = _highContrast
            ? _palette.Surface
            : _palette.IsDark
                ? LauncherPalette.Mix(_palette.Surface, Microsoft.UI.Colors.Black, 0.28)
                : LauncherPalette.Mix(_palette.Surface, Microsoft.UI.Colors.White, 0.45);
        // The caret is pushed 18% toward white in dark mode and 12% toward black in light mode so
        // it stands apart from the text.
        Windows.UI.Color caret = _highContrast
            ? _palette.Text
            : _palette.IsDark
                ? LauncherPalette.Mix(_palette.Text, Microsoft.UI.Colors.White, 0.18)
                : LauncherPalette.Mix(_palette.Text, Microsoft.UI.Colors.Black, 0.12);
        // New brushes are created on every call; the pane receives brushes, not the palette, and
        // text is passed twice.
        ConsolePane.ApplyPalette(
            new SolidColorBrush(_palette.Surface),
            new SolidColorBrush(_palette.Line),
            new SolidColorBrush(_palette.Text),
            new SolidColorBrush(_palette.Text),
            new SolidColorBrush(_palette.Muted),
            new SolidColorBrush(_palette.AccentStrong),
            new SolidColorBrush(_palette.AccentSoft),
            new SolidColorBrush(input),
            new SolidColorBrush(caret),
            new SolidColorBrush(_palette.Background),
            _palette.IsDark,
            _highContrast);
        ConsolePane.SetReduceMotion(_reduceMotion);
    }

    private void ApplyParamsFlyoutPalette()
    {
        // Same brush-passing scheme as the console, but with the plain accent and AccentText where
        // the console used AccentStrong and the input and caret colors.
        ParamsFlyout.ApplyPalette(
            new SolidColorBrush(_palette.Surface),
            new SolidColorBrush(_palette.Line),
            new SolidColorBrush(_palette.Text),
            new SolidColorBrush(_palette.Text),
            new SolidColorBrush(_palette.Muted),
            new SolidColorBrush(_palette.Accent),
            new SolidColorBrush(_palette.AccentSoft),
            new SolidColorBrush(_palette.AccentText),
            new SolidColorBrush(_palette.Background),
            _palette.IsDark,
            _highContrast);
        ParamsFlyout.SetReduceMotion(_reduceMotion);
    }

    private void ApplyMotionEffects()
    {
        AppearanceMotionEffects effects = _appearance.MotionEffects;
        // Effects are pushed to every consumer on each call; only the log line below depends on a
        // change.
        ConsolePane.SetMotionEffects(effects);
        ParamsFlyout.SetMotionEffects(effects);
        RepositoryPickerPanel.SetMotionEffects(effects);
        _mainFocusFrost.SetMotionEffects(effects);
        // Logging happens once per actual change of the motion setting, not on every appearance
        // pass.
        if (_appliedMotionEffects == effects)
        {
            return;
        }
        _appliedMotionEffects = effects;
        LauncherLog.Write("appearance", effects == AppearanceMotionEffects.Speed
            ? "动态效果：极速（全部压暗，材质临时改为纯色）"
            : "动态效果：完整（毛玻璃）");
    }

    private void ApplySystemAccentResources()
    {
        // Writing the application-wide SystemAccentColor makes controls that use it follow the
        // launcher's accent instead of the system one.
        Microsoft.UI.Xaml.Application.Current.Resources["SystemAccentColor"] = _palette.Accent;
    }

    private void SetCaptionColors()
    {
        // 没有显式识别颜色源时透明标题按钮会显示黑色。
        if (!ExtendsContentIntoTitleBar || !AppWindowTitleBar.IsCustomizationSupported()) return;
        // Hover and pressed caption buttons use the accent pair so they match the rest of the
        // window.
        AppWindowTitleBar titleBar = AppWindow.TitleBar;
        titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonForegroundColor = _palette.Text;
        titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveForegroundColor = _palette.Muted;
        titleBar.ButtonHoverBackgroundColor = _palette.AccentSoft;
        titleBar.ButtonHoverForegroundColor = _palette.OnAccentSoft;
        titleBar.ButtonPressedBackgroundColor = _palette.Accent;
        titleBar.ButtonPressedForegroundColor = _palette.AccentText;
    }

    /// <summary>切换风格后把界面 FontIcon 统一到对应字体：WS11 为
    /// Segoe Fluent Icons，旧样式仍是 Segoe MDL2 Assets。Tag 为
    /// KeepLegacyIconFont 的图标保持原字体。</summary>
    private void ApplyWindowStyleIconFont(bool windows11)
    {
        // The chosen font is kept in a field so flyouts opened later can receive it through
        // ApplyIconFontToFlyout.
        _iconFontFamily = windows11 ? FluentIconFont : LegacyIconFont;
        ApplyIconFontTo(Root, _iconFontFamily);
    }

    /// <summary>弹出面板按当前风格统一图标字体。</summary>
    internal void ApplyIconFontToFlyout(DependencyObject flyoutRoot)
    {
        // Flyout content sits outside Root's visual tree, so the walk from Root cannot reach it.
        ApplyIconFontTo(flyoutRoot, _iconFontFamily);
    }

    /// <summary>把字体递归套到所有后代 FontIcon。</summary>
    private void ApplyIconFontTo(DependencyObject? root, Microsoft.UI.Xaml.Media.FontFamily family)
    {
        if (root is null)
        {
            return;
        }
        // The tag check is exact and ordinal; a missing or non-string Tag counts as no opt-out and
        // the icon is switched.
        if (root is FontIcon icon &&
            !string.Equals(icon.Tag as string, "KeepLegacyIconFont", StringComparison.Ordinal))
        {
            icon.FontFamily = family;
        }
        // Depth-first walk over realized visual children only; elements created later need their
        // own pass.
        int children = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < children; i++)
        {
            ApplyIconFontTo(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i), family);
        }
    }

    /// <summary>按当前风格把窗口角切成方角或圆角；DWMWA_WINDOW_CORNER_PREFERENCE
    /// 属于 OS Build 22000+ 的能力，更早系统上安全跳过。
    /// 返回值表示本次调用是否真的应用了新的窗口样式。</summary>
    private bool ApplyWindowStyle(bool rounded)
    {
        // 重复应用同一样式时不碰圆角偏好：避免 DWM 把已定形的窗口
        // 角重绘一次（尾随出一帧窗口体色底衬）。
        if (_appliedWindowStyle == _appearance.WindowStyle)
        {
            return false;
        }
        _appliedWindowStyle = _appearance.WindowStyle;
        // Icon fonts and XAML corner radii switch together with the window corners.
        ApplyWindowStyleIconFont(rounded);
        ApplyCornerRadii(rounded);
        // Older builds skip the DWM call; the XAML corner changes above still apply.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            // DWMWCP_ROUND = 2，DWMWCP_DONOTROUND = 1；DWMWA_WINDOW_CORNER_PREFERENCE = 33。
            int preference = rounded ? 2 : 1;
            DwmSetWindowAttribute(
                _appearanceHwnd,
                33,
                ref preference,
                sizeof(int));
        }
        return true;
    }

    private void ConfigureMica(
        MicaController mica,
        AppearanceMaterial material,
        SystemBackdropTheme theme)
    {
        // Only MicaAlt selects BaseAlt; any other material gets the Base kind.
        mica.Kind = material == AppearanceMaterial.MicaAlt
            ? MicaKind.BaseAlt
            : MicaKind.Base;
        mica.TintColor = _palette.Background;
        mica.FallbackColor = _palette.Background;
        // 材质仅用于减少背后窗口对面板的干扰，不能让各个材质
        // 选项渲染成同一个界面。
        mica.TintOpacity = _palette.IsDark
            ? material == AppearanceMaterial.MicaAlt ? 0.68f : 0.56f
            : material == AppearanceMaterial.MicaAlt ? 0.62f : 0.48f;
        mica.LuminosityOpacity = _palette.IsDark ? 0.94f : 0.96f;
        // The configuration exists only after ConnectBackdrop, so before that only the controller
        // properties are set.
        if (_backdropConfiguration is not null)
        {
            _backdropConfiguration.Theme = theme;
            _backdropConfiguration.IsInputActive = _windowActive;
        }
    }

    private void ConfigureAcrylic(
        DesktopAcrylicController acrylic,
        AppearanceMaterial material,
        SystemBackdropTheme theme)
    {
        bool thin = material == AppearanceMaterial.AcrylicThin;
        acrylic.Kind = thin
            ? DesktopAcrylicKind.Thin
            : DesktopAcrylicKind.Base;
        // Dark mode tints with the background color and light mode with the title color.
        acrylic.TintColor = _palette.IsDark ? _palette.Background : _palette.Title;
        acrylic.FallbackColor = _palette.Background;
        // Thin acrylic is tinted much less than Base (0.24 or 0.26 against 0.52 or 0.50) so the
        // two kinds look clearly different.
        acrylic.TintOpacity = thin
            ? _palette.IsDark ? 0.24f : 0.26f
            : _palette.IsDark ? 0.52f : 0.50f;
        acrylic.LuminosityOpacity = thin
            ? _palette.IsDark ? 0.56f : 0.78f
            : _palette.IsDark ? 0.82f : 0.88f;
        if (_backdropConfiguration is not null)
        {
            _backdropConfiguration.Theme = theme;
            _backdropConfiguration.IsInputActive = _windowActive;
        }
    }

    private bool ConnectBackdrop(
        ISystemBackdropControllerWithTargets controller,
        SystemBackdropTheme theme)
    {
        // The controller is stored before adding the target so ReleaseBackdrop can dispose it if
        // attaching fails.
        _backdropController = controller;
        _backdropConfiguration = new SystemBackdropConfiguration
        {
            IsInputActive = _windowActive,
            Theme = theme
        };
        controller.SetSystemBackdropConfiguration(_backdropConfiguration);
        // A failed attach releases everything and returns false, leaving _backdropController null
        // so the caller treats the window as opaque.
        if (!controller.AddSystemBackdropTarget(this.As<Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop>()))
        {
            ReleaseBackdrop();
            return false;
        }

        return true;
    }

    private void ReleaseBackdrop()
    {
        // Both fields are cleared before Dispose, so nothing reads a disposed controller through
        // them.
        IDisposable? controller = _backdropController as IDisposable;
        _backdropController = null;
        _backdropConfiguration = null;
        controller?.Dispose();
    }

    private void ApplyStageAppearance()
    {
        string? backgroundColor = _configuration.Background.Color;
        // A stage color counts as custom only outside high contrast, when it differs from the one
        // excluded value and parses as a color.
        bool customColor = !_highContrast &&
            !string.Equals(backgroundColor, "#FFF7FA", StringComparison.OrdinalIgnoreCase) &&
            LauncherPalette.TryParseColor(backgroundColor, out _);
        Windows.UI.Color effectiveColor = _palette.Background;
        if (customColor && LauncherPalette.TryParseColor(backgroundColor, out Windows.UI.Color color))
        {
            // A custom color is blended into the background, 22% in dark mode and 40% in light,
            // not used as is.
            effectiveColor = LauncherPalette.Mix(_palette.Background, color, _palette.IsDark ? 0.22 : 0.40);
        }
        // Behind a backdrop the blended color gets alpha 145 so the material still shows; no
        // custom color clears the stage background.
        Stage.Background = customColor
            ? new SolidColorBrush(_backdropController is null
                ? effectiveColor
                : LauncherPalette.WithAlpha(effectiveColor, 145))
            : null;
        bool hasImage = !_highContrast && BackdropImage.Source is not null;
        BackdropLayer.Visibility = hasImage ? Visibility.Visible : Visibility.Collapsed;
        // 动态效果选「极速」时：隐藏品牌背景图，舞台背景换成纯色。
        bool speed = _appearance.MotionEffects == AppearanceMotionEffects.Speed;
        // Brand artwork shows only with the solid material and nothing else covering the stage: no
        // speed mode, high contrast, image or custom color.
        bool useArtwork = !speed && !_highContrast && !hasImage && !customColor &&
            _appearance.EffectiveMaterial == AppearanceMaterial.Solid;
        BrandArtwork.Visibility = useArtwork ? Visibility.Visible : Visibility.Collapsed;
        if (speed)
        {
            // Speed mode overrides the stage background set above with an opaque palette
            // background.
            Stage.Background = new SolidColorBrush(_palette.Background);
        }
        if (useArtwork)
        {
            BrandArtwork.Background = VerticalGradient(
                LauncherPalette.Mix(_palette.Background, _palette.Line, 0.40),
                LauncherPalette.Mix(_palette.Background, _palette.Accent,
                    _palette.IsDark ? 0.16 : 0.06));
        }
        UpdateSettingsRailSurface();
    }

    private static LinearGradientBrush VerticalGradient(Windows.UI.Color top, Windows.UI.Color bottom)
    {
        // Start and end points are relative to the element, so the gradient runs from the top edge
        // to the bottom edge at any size.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(0, 1)
        };
        brush.GradientStops.Add(new GradientStop { Color = top, Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = bottom, Offset = 1 });
        return brush;
    }

    private static Windows.UI.Color ResolveMaterialSurfaceColor(
        Windows.UI.Color baseSurface,
        bool isDark,
        AppearanceMaterial material,
        bool translucent,
        bool highContrast)
    {
        // High contrast, no backdrop or the solid material return the palette surface unchanged.
        if (highContrast || !translucent || material == AppearanceMaterial.Solid) return baseSurface;

        byte alpha;
        if (isDark)
        {
            // The thinner the material, the lower the alpha: in dark mode AcrylicThin is 0x76 and
            // Mica or any other material falls to 0xBC.
            alpha = material switch
            {
                AppearanceMaterial.AcrylicThin => 0x76,
                AppearanceMaterial.AcrylicBase => 0x92,
                AppearanceMaterial.MicaAlt => 0xB0,
                _ => 0xBC
            };
            return WithAlpha(baseSurface, alpha);
        }

        alpha = material switch
        {
            AppearanceMaterial.AcrylicThin => 0x98,
            AppearanceMaterial.AcrylicBase => 0xB2,
            AppearanceMaterial.MicaAlt => 0xC6,
            _ => 0xD2
        };
        // Light mode returns white with the chosen alpha and ignores the surface's own RGB.
        return Microsoft.UI.ColorHelper.FromArgb(alpha, 0xFF, 0xFF, 0xFF);
    }

    private static Windows.UI.Color ResolveMaterialLineColor(
        Windows.UI.Color baseLine,
        bool isDark,
        AppearanceMaterial material,
        bool translucent,
        bool highContrast)
    {
        // Same opaque cases as the surface color, which return the palette line color.
        if (highContrast || !translucent || material == AppearanceMaterial.Solid) return baseLine;

        byte alpha;
        if (isDark)
        {
            // Dark mode uses faint white lines, and the thinner materials get slightly stronger
            // lines.
            alpha = material switch
            {
                AppearanceMaterial.AcrylicThin => 0x2B,
                AppearanceMaterial.AcrylicBase => 0x24,
                _ => 0x1D
            };
            return Microsoft.UI.ColorHelper.FromArgb(alpha, 0xFF, 0xFF, 0xFF);
        }

        alpha = material switch
        {
            AppearanceMaterial.AcrylicThin => 0x1A,
            AppearanceMaterial.AcrylicBase => 0x17,
            _ => 0x14
        };
        // Light mode uses faint black lines, with alpha from 0x1A for thin acrylic down to 0x14.
        return Microsoft.UI.ColorHelper.FromArgb(alpha, 0x00, 0x00, 0x00);
    }

    private static Windows.UI.Color WithAlpha(Windows.UI.Color color, byte alpha)
    {
        // Keeps the RGB channels and only replaces alpha.
        return Microsoft.UI.ColorHelper.FromArgb(alpha, color.R, color.G, color.B);
    }

    private void InitializeAvatarMenu()
    {
        // One localized string serves as both the accessible name and the tooltip of the avatar
        // button.
        string name = _text.Get("accountMenu");
        AutomationProperties.SetName(GreetingAvatarButton, name);
        ToolTipService.SetToolTip(GreetingAvatarButton, name);
        GreetingSignInItem.Text = _text.Get("accountMenuSignIn");
        GreetingAccountItem.Text = _text.Get("accountMenuOpen");
        GreetingPersonalCenterItem.Text = _text.Get("accountMenuPersonalCenter");
        GreetingSignOutItem.Text = _text.Get("accountMenuSignOut");
    }

    private void GreetingAvatarMenu_Opening(object sender, object args)
    {
        // Visibility is decided each time the menu opens, so it follows the sign-in state at that
        // moment.
        bool signedIn = _account is not null;
        GreetingSignInItem.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        GreetingAccountItem.Visibility =
            GreetingPersonalCenterItem.Visibility =
            GreetingSignOutItem.Visibility =
            signedIn ? Visibility.Visible : Visibility.Collapsed;
    }

    private void GreetingSignInItem_Click(object sender, RoutedEventArgs args)
    {
        // Sign-in goes through the account flow that runs after the avatar menu, with startSignIn
        // set.
        OpenAccountAfterAvatarMenu(startSignIn: true);
    }
}
