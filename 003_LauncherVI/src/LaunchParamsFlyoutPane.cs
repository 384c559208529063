/*
 * Shows a slide-in overlay pane where the user edits launch parameters for the selected repo, and
 * saves every change as soon as it is made. ApplyLocalization fills the combo boxes from the
 * option sets, and Refresh loads the effective parameters into the controls while the _loading
 * flag keeps those programmatic changes from being saved. User edits go through the change
 * handlers to CommitIfReady, which writes the control values, saves the settings and raises
 * ParamsChanged. Open and Dismiss run a storyboard, or jump straight to the end state under
 * reduced motion, tagged with a generation number so only the latest animation can finish closing.
 * Closing collapses the pane, raises Dismissed and gives focus back.
 */
using System;
using System.Globalization;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using Windows.UI.Core;
using LauncherVI.Engine;

namespace LauncherVI;

/// <summary>游戏目录旁的启动参数右推浮层，预设项即时应用。</summary>
public sealed partial class LaunchParamsFlyoutPane : UserControl
{
    /// <summary>
    /// The pane's X translation when closed; opening animates it to 0 and closing animates it back
    /// to this value.
    /// </summary>
    private const double PaneWidthValue = 360;
    /// <summary>
    /// Kept so a new Open or Dismiss can stop the storyboard still running before starting its own.
    /// </summary>
    private Storyboard? _activeStoryboard;
    private bool _isOpen;
    /// <summary>
    /// True from Dismiss until the closing animation completes; Open, RequestBack, key handling and
    /// deferred focus all check it.
    /// </summary>
    private bool _isClosing;
    private bool _reduceMotion;
    private AppearanceMotionEffects _motionEffects;
    private bool _highContrast;
    private SolidColorBrush? _backdropSpeedTint;
    private SolidColorBrush? _paneSpeedTint;
    /// <summary>
    /// Raised by every Open that actually animates and by every Dismiss. CompleteAnimation ignores
    /// any completion whose generation is stale, so an interrupted animation cannot collapse or
    /// reset the pane.
    /// </summary>
    private int _animationGeneration;
    /// <summary>
    /// The order of this array is the Tab and Shift+Tab cycle used by MoveFocusStop.
    /// </summary>
    private readonly Control[] _focusStops;
    /// <summary>
    /// Set on every Open call and focused after the closing animation completes.
    /// </summary>
    private Control? _returnFocus;

    /// <summary>
    /// Starts true so change events raised while the controls are built and filled are ignored
    /// until FillSelectors or Refresh clears it.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// The pane starts at the closed offset, and each focus stop is hooked so it scrolls into view
    /// when it gets focus.
    /// </summary>
    public LaunchParamsFlyoutPane()
    {
        InitializeComponent();
        PaneTranslation.X = PaneWidthValue;
        _focusStops =
        [
            CloseButton,
            OverrideGameSettingsToggle,
            PerRepoToggle,
            ResSelector,
            DlssSelector,
            RayTracingSelector,
            TextureQualitySelector,
            VSyncSelector,
            FgTypeSelector,
            FramegenSelector,
            FpsSlider,
            SeriesSToggle,
            ApplyButton,
        ];

        foreach (var stop in _focusStops)
        {
            stop.GotFocus += FocusStop_GotFocus;
        }
    }

    internal event EventHandler? Dismissed;
    internal event EventHandler? ParamsChanged;
    internal event EventHandler<string>? SoundRequested;
    internal bool IsOpen => _isOpen;

    /// <summary>
    /// Until ApplyLocalization runs, keys are shown as they are, because this default returns its
    /// input.
    /// </summary>
    private Func<string, string> _text = key => key;

    private string Text(string key)
    {
        return _text(key);
    }

    /// <summary>
    /// The order matters: FillSelectors rebuilds the combo items with new labels and clears their
    /// selection, then Refresh selects the saved values again.
    /// </summary>
    internal void ApplyLocalization(LauncherText text)
    {
        _text = text.Get;
        PaneHeading.Text = Text("paramsFlyoutHeading");
        OverrideGameSettingsLabel.Text = Text("launchParamsOverrideTitle");
        OverrideGameSettingsHint.Text = Text("launchParamsOverrideHint");
        PerRepoLabel.Text = Text("launchParamsPerRepoTitle");
        PerRepoHint.Text = Text("launchParamsPerRepoHint");
        ResLabel.Text = Text("launchParamsResolution");
        DlssLabel.Text = Text("launchParamsDlss");
        RayTracingLabel.Text = Text("launchParamsRayTracing");
        TextureQualityLabel.Text = Text("launchParamsTextureQuality");
        VSyncLabel.Text = Text("launchParamsVSync");
        FgTypeLabel.Text = Text("launchParamsFramegen");
        FramegenLabel.Text = Text("launchParamsFramegenMultiplier");
        FpsLabel.Text = Text("launchParamsFpsLimit");
        SeriesSLabel.Text = Text("launchParamsSeriesSTitle");
        SeriesSHint.Text = Text("launchParamsSeriesSHint");
        ApplyHint.Text = Text("paramsFlyoutApplyHint");
        ApplyButton.Content = Text("paramsFlyoutApply");
        AutomationProperties.SetName(OverrideGameSettingsToggle, Text("launchParamsOverrideTitle"));
        AutomationProperties.SetName(PerRepoToggle, Text("launchParamsPerRepoTitle"));
        AutomationProperties.SetName(CloseButton, Text("close"));
        AutomationProperties.SetName(ApplyButton, Text("paramsFlyoutApply"));
        FillSelectors();
        Refresh();
    }

    /// <summary>
    /// Recolors the shared Fp* resource brushes in place, sets the acrylic tints and applies the
    /// Apply button colors. It ends with ApplySurfaceEffects, which picks the brushes actually used
    /// for the scrim and the pane.
    /// </summary>
    internal void ApplyPalette(Microsoft.UI.Xaml.Media.Brush surface, Microsoft.UI.Xaml.Media.Brush line, Microsoft.UI.Xaml.Media.Brush title, Microsoft.UI.Xaml.Media.Brush text, Microsoft.UI.Xaml.Media.Brush muted, Microsoft.UI.Xaml.Media.Brush accent, Microsoft.UI.Xaml.Media.Brush accentSoft, Microsoft.UI.Xaml.Media.Brush accentText, Microsoft.UI.Xaml.Media.Brush backdrop, bool isDark, bool highContrast)
    {
        SetBrushColor("FpSurfaceBrush", surface);
        SetBrushColor("FpLineBrush", line);
        SetBrushColor("FpTitleBrush", title);
        SetBrushColor("FpTextBrush", text);
        SetBrushColor("FpMutedBrush", muted);
        SetBrushColor("FpAccentBrush", accent);
        SetBrushColor("FpAccentSoftBrush", accentSoft);
        // 控件强调色的悬停/按下取 Mix 得到的确定实色。
        var accentColor = (accent as SolidColorBrush)?.Color ?? Microsoft.UI.Colors.Transparent;
        var surfaceColor = (surface as SolidColorBrush)?.Color ?? Microsoft.UI.Colors.Transparent;
        var backdropColor = (backdrop as SolidColorBrush)?.Color ?? surfaceColor;
        SetBrushColor("FpControlAccent", accent);
        SetBrushColor("FpControlAccentHover", new SolidColorBrush(LauncherPalette.Mix(accentColor, surfaceColor, 0.1)));
        SetBrushColor("FpControlAccentPressed", new SolidColorBrush(LauncherPalette.Mix(accentColor, surfaceColor, 0.2)));
        SetBrushColor("FpControlOnAccent", accentText);

        // High contrast and dark themes tint the scrim with the backdrop color itself. The light
        // theme tints it with a blend of surface and backdrop.
        var scrimTintPreview = highContrast ? backdropColor : isDark ? backdropColor : LauncherPalette.Mix(surfaceColor, backdropColor, 0.30);
        BackdropAcrylic.TintColor = scrimTintPreview;
        // High contrast sets both opacities to 1, so the acrylic tint hides everything behind it.
        BackdropAcrylic.TintOpacity = highContrast ? 1 : isDark ? 0.48 : 0.50;
        BackdropAcrylic.TintLuminosityOpacity = highContrast ? 1 : isDark ? 0.62 : 0.82;
        BackdropAcrylic.FallbackColor = highContrast
            ? backdropColor
            : LauncherPalette.WithAlpha(LauncherPalette.Mix(scrimTintPreview, surfaceColor, 0.18), isDark ? (byte)214 : (byte)222);
        Backdrop.Background = new SolidColorBrush(backdropColor);
        var paneTintPreview = surfaceColor;
        PaneAcrylic.TintColor = paneTintPreview;
        PaneAcrylic.TintOpacity = highContrast ? 1 : isDark ? 0.88 : 0.88;
        PaneAcrylic.TintLuminosityOpacity = highContrast ? 1 : isDark ? 0.90 : 0.95;
        PaneAcrylic.FallbackColor = paneTintPreview;
        // In high contrast the pane keeps this solid surface brush, because ApplySurfaceEffects
        // returns before it changes the pane background.
        PaneSurface.Background = highContrast ? (Microsoft.UI.Xaml.Media.Brush)Resources["FpSurfaceBrush"] : PaneAcrylic;
        PaneSurface.BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Resources["FpLineBrush"];
        PaneHeading.Foreground = (Microsoft.UI.Xaml.Media.Brush)Resources["FpTitleBrush"];
        CloseButton.Foreground = (Microsoft.UI.Xaml.Media.Brush)Resources["FpMutedBrush"];
        CloseButton.FocusVisualPrimaryBrush = (Microsoft.UI.Xaml.Media.Brush)Resources["FpAccentBrush"];
        CloseButton.FocusVisualSecondaryBrush = (Microsoft.UI.Xaml.Media.Brush)Resources["FpAccentSoftBrush"];
        FpsValue.Foreground = (Microsoft.UI.Xaml.Media.Brush)Resources["FpTextBrush"];
        DlssHint.Foreground = (Microsoft.UI.Xaml.Media.Brush)Resources["FpMutedBrush"];
        FgTypeHint.Foreground = (Microsoft.UI.Xaml.Media.Brush)Resources["FpMutedBrush"];
        FramegenHint.Foreground = (Microsoft.UI.Xaml.Media.Brush)Resources["FpMutedBrush"];
        ApplyHint.Foreground = (Microsoft.UI.Xaml.Media.Brush)Resources["FpMutedBrush"];
        var onAccent = (accentText as SolidColorBrush)?.Color ?? Microsoft.UI.Colors.White;
        // The Apply button's hover and pressed colors are blends of the accent with the on-accent
        // text color, weighted 0.22 and 0.38. They are stored in their own resource brushes.
        var applyHover = LauncherPalette.Mix(accentColor, onAccent, 0.22);
        var applyPressed = LauncherPalette.Mix(accentColor, onAccent, 0.38);
        ApplyButton.Background = (Microsoft.UI.Xaml.Media.Brush)Resources["FpAccentBrush"];
        ApplyButton.Foreground = accentText;
        ApplyButton.FocusVisualPrimaryBrush = (Microsoft.UI.Xaml.Media.Brush)Resources["FpAccentSoftBrush"];
        ApplyButton.FocusVisualSecondaryBrush = (Microsoft.UI.Xaml.Media.Brush)Resources["FpTitleBrush"];
        SetBrushColor("FpApplyHoverBrush", new SolidColorBrush(applyHover));
        SetBrushColor("FpApplyPressedBrush", new SolidColorBrush(applyPressed));
        _highContrast = highContrast;
        ApplySurfaceEffects();
    }

    internal void SetMotionEffects(AppearanceMotionEffects effects)
    {
        _motionEffects = effects;
        ApplySurfaceEffects();
    }

    /// <summary>
    /// Picks the scrim and pane brushes. The scrim always gets the reused _backdropSpeedTint. High
    /// contrast stops there. Motion effects Off puts PaneAcrylic on the pane, and any other setting
    /// puts a solid color derived from PaneAcrylic.
    /// </summary>
    private void ApplySurfaceEffects()
    {
        // The same brush objects are reused. Color and Background are set only when they differ,
        // so repeated calls don't reassign unchanged values.
        _backdropSpeedTint ??= new SolidColorBrush();
        // High contrast takes its scrim color from OpaqueSpeedTint. The normal path uses
        // SpeedTint, and both read from BackdropAcrylic.
        var backdropTint = _highContrast ? LauncherPalette.OpaqueSpeedTint(BackdropAcrylic) : LauncherPalette.SpeedTint(BackdropAcrylic);
        if (_backdropSpeedTint.Color != backdropTint)
        {
            _backdropSpeedTint.Color = backdropTint;
        }

        // 遮罩始终是实体色画笔（对象不变，安装一次即止）。
        Microsoft.UI.Xaml.Media.Brush? scrimSource = _backdropSpeedTint;
        if (!ReferenceEquals(Backdrop.Background, scrimSource))
        {
            Backdrop.Background = scrimSource;
        }

        if (_highContrast)
        {
            return;
        }

        if (_motionEffects == AppearanceMotionEffects.Off)
        {
            if (!ReferenceEquals(PaneSurface.Background, PaneAcrylic))
            {
                PaneSurface.Background = PaneAcrylic;
            }
            return;
        }

        _paneSpeedTint ??= new SolidColorBrush();
        var paneTint = LauncherPalette.SpeedTint(PaneAcrylic);
        if (_paneSpeedTint.Color != paneTint)
        {
            _paneSpeedTint.Color = paneTint;
        }

        if (!ReferenceEquals(PaneSurface.Background, _paneSpeedTint))
        {
            PaneSurface.Background = _paneSpeedTint;
        }
    }

    /// <summary>
    /// Changes the color of the existing resource brush instead of replacing it, so every element
    /// using that resource instance gets the new color. If either brush is not a SolidColorBrush,
    /// the resource keeps its old color.
    /// </summary>
    private void SetBrushColor(string key, Microsoft.UI.Xaml.Media.Brush source)
    {
        if (Resources[key] is SolidColorBrush target && source is SolidColorBrush color)
        {
            target.Color = color.Color;
        }
    }

    internal void SetReduceMotion(bool reduceMotion)
    {
        _reduceMotion = reduceMotion;
    }

    /// <summary>
    /// If the pane is already open and not closing, Open only updates the focus target and motion
    /// flag and refreshes. If it is closing, Open starts a new generation that restarts from the
    /// closed position, so the earlier close never completes.
    /// </summary>
    internal void Open(Control returnFocus, bool reduceMotion)
    {
        _returnFocus = returnFocus;
        _reduceMotion = reduceMotion;
        if (_isOpen && !_isClosing)
        {
            Refresh();
            return;
        }
        _isClosing = false;
        _isOpen = true;
        _animationGeneration++;
        Refresh();
        Visibility = Visibility.Visible;
        // Puts back a scrim brush only if the background is null; otherwise the existing brush is
        // kept.
        RestoreBackdropBrush();
        OverlayRoot.Opacity = 1;
        Backdrop.Opacity = 0;
        PaneTranslation.X = PaneWidthValue;
        Animate(true, _animationGeneration);
        // Focus is queued because the pane has only just been made visible.
        DeferFocus(CloseButton);
    }

    /// <summary>
    /// The path for Close, backdrop tap and Escape: it plays the "back" sound and then dismisses.
    /// Apply calls Dismiss directly, with no sound.
    /// </summary>
    private void RequestBack()
    {
        if (!_isOpen || _isClosing)
        {
            return;
        }
        SoundRequested?.Invoke(this, "back");
        Dismiss();
    }

    /// <summary>
    /// Closing only starts the animation. The open state is cleared, and Dismissed is raised, in
    /// CompleteAnimation, and only if no newer Open comes first.
    /// </summary>
    internal void Dismiss()
    {
        if (!_isOpen || _isClosing)
        {
            return;
        }

        _isClosing = true;
        var generation = ++_animationGeneration;
        Animate(false, generation);
    }

    private void Animate(bool opening, int generation)
    {
        // Stops the previous storyboard. If its completion still arrives, its generation is stale
        // and it is ignored.
        _activeStoryboard?.Stop();
        _activeStoryboard = null;

        LogBackdropState(opening ? "打开动画开始" : "返回主界面动画开始", opening, generation);

        // Under reduced motion the end state is set at once and completion runs synchronously,
        // inside Open or Dismiss.
        if (_reduceMotion)
        {
            OverlayRoot.Opacity = 1;
            Backdrop.Opacity = opening ? 1 : 0;
            PaneTranslation.X = opening ? 0 : PaneWidthValue;
            CompleteAnimation(opening, generation);
            return;
        }

        // Opening takes 260 ms with ease-out; closing takes 190 ms with ease-in.
        var duration = TimeSpan.FromMilliseconds(opening ? 260 : 190);
        var ease = new CubicEase { EasingMode = opening ? EasingMode.EaseOut : EasingMode.EaseIn };
        var storyboard = new Storyboard();
        var paneAnimation = new DoubleAnimation
        {
            From = PaneTranslation.X,
            To = opening ? 0 : PaneWidthValue,
            Duration = duration,
            EasingFunction = ease,
        };
        Storyboard.SetTarget(paneAnimation, PaneTranslation);
        Storyboard.SetTargetProperty(paneAnimation, "X");
        storyboard.Children.Add(paneAnimation);

        var backdropAnimation = new DoubleAnimation
        {
            From = Backdrop.Opacity,
            To = opening ? 1 : 0,
            Duration = duration,
            EasingFunction = ease,
        };
        Storyboard.SetTarget(backdropAnimation, Backdrop);
        Storyboard.SetTargetProperty(backdropAnimation, "Opacity");
        storyboard.Children.Add(backdropAnimation);

        storyboard.Completed += (_, _) => CompleteAnimation(opening, generation);
        _activeStoryboard = storyboard;
        storyboard.Begin();
    }

    /// <summary>
    /// Opening only fixes the final values. Closing also clears the flags, collapses the control,
    /// raises Dismissed and focuses the control saved by Open, in that order.
    /// </summary>
    private void CompleteAnimation(bool opening, int generation)
    {
        if (generation != _animationGeneration)
        {
            return;
        }

        if (opening)
        {
            PaneTranslation.X = 0;
            OverlayRoot.Opacity = 1;
            Backdrop.Opacity = 1;
            return;
        }

        PaneTranslation.X = PaneWidthValue;
        Backdrop.Opacity = 0;
        OverlayRoot.Opacity = 1;
        LogBackdropState("返回主界面收尾（折叠）", false, generation);
        _isOpen = false;
        _isClosing = false;
        _activeStoryboard = null;
        Visibility = Visibility.Collapsed;
        Dismissed?.Invoke(this, EventArgs.Empty);
        _returnFocus?.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Writes the overlay and scrim opacities and brush descriptions to the "backdrop" log category
    /// at animation start and at the end of closing.
    /// </summary>
    private void LogBackdropState(string stage, bool opening, int generation)
    {
        LauncherLog.Write("backdrop",
            $"params {stage}: opening={opening} gen={generation} " +
            $"overlayOpacity={OverlayRoot.Opacity:0.###} scrimOpacity={Backdrop.Opacity:0.###} " +
            $"scrimBrush={LauncherPaneDiagnostics.DescribeBrush(Backdrop.Background)} " +
            $"paneBrush={LauncherPaneDiagnostics.DescribeBrush(PaneSurface.Background)} " +
            $"paneOpacity={PaneSurface.Opacity:0.###}");
    }

    private void RestoreBackdropBrush()
    {
        if (Backdrop.Background is null)
        {
            ApplySurfaceEffects();
        }
    }

    /// <summary>
    /// Each item shows the localized label of its key, and the Tag holds the value that is stored.
    /// Framegen tags are boxed ints, and GetFramegenMultiplier reads them as int.
    /// </summary>
    private void FillSelectors()
    {
        // Clearing and adding items can raise SelectionChanged; the flag stops those events from
        // reaching CommitIfReady.
        _loading = true;
        try
        {
            ResSelector.Items.Clear();
            foreach (var (key, value) in Resolutions)
            {
                ResSelector.Items.Add(new ComboBoxItem { Content = Text(key), Tag = value });
            }
            DlssSelector.Items.Clear();
            foreach (var (key, value) in DlssModes)
            {
                DlssSelector.Items.Add(new ComboBoxItem { Content = Text(key), Tag = value });
            }
            RayTracingSelector.Items.Clear();
            foreach (var (key, value) in RayTracingModes)
            {
                RayTracingSelector.Items.Add(new ComboBoxItem { Content = Text(key), Tag = value });
            }
            TextureQualitySelector.Items.Clear();
            foreach (var (key, value) in TextureQualityModes)
            {
                TextureQualitySelector.Items.Add(new ComboBoxItem { Content = Text(key), Tag = value });
            }
            VSyncSelector.Items.Clear();
            foreach (var (key, value) in VSyncModes)
            {
                VSyncSelector.Items.Add(new ComboBoxItem { Content = Text(key), Tag = value });
            }
            FgTypeSelector.Items.Clear();
            foreach (var (key, value) in FgTypes)
            {
                FgTypeSelector.Items.Add(new ComboBoxItem { Content = Text(key), Tag = value });
            }
            FramegenSelector.Items.Clear();
            foreach (var (key, value) in FramegenModes)
            {
                FramegenSelector.Items.Add(new ComboBoxItem { Content = Text(key), Tag = value });
            }
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Reads the selected repo's effective parameters into every control under the _loading guard,
    /// then recomputes the advisory hints. The per-repo toggle is disabled for repos that don't
    /// support an override.
    /// </summary>
    internal void Refresh()
    {
        var settings = LauncherRuntime.Settings;
        var repo = settings.Ui.SelectedRepo;
        var prefs = settings.EffectiveParamsFor(repo);

        _loading = true;
        try
        {
            OverrideGameSettingsToggle.IsOn = prefs.OverrideGameSettings;
            PerRepoToggle.IsEnabled = LauncherSettings.SupportsRepoParamsOverride(repo);
            PerRepoToggle.IsOn = settings.HasRepoParamsOverride(repo);
            // The preset controls can be used only while the override toggle is on.
            ApplyPresetControlsEnabled(prefs.OverrideGameSettings);
            SelectByValue(ResSelector, prefs.Res);
            SelectByValue(DlssSelector, prefs.Dlss);
            SelectByValue(RayTracingSelector, prefs.RayTracing);
            SelectByValue(TextureQualitySelector, prefs.TextureQuality);
            SelectByValue(VSyncSelector, prefs.VSync);
            SelectByValue(FgTypeSelector, prefs.FgType);

            // If no multiplier matches the saved one, FindIndex returns -1 and Math.Max turns it
            // into 0, so the first entry is selected.
            FramegenSelector.SelectedIndex = Math.Max(0,
                Array.FindIndex(FramegenModes, item => item.Multiplier == prefs.Framegen));

            // The slider is clamped to 30–1000. The text label uses the unclamped saved value and
            // shows the unlimited string for 1000 or more.
            FpsSlider.Value = Math.Clamp(prefs.Fps, 30, 1000);
            FpsValue.Text = prefs.Fps >= 1000 ? Text("launchParamsFpsUnlimited") : prefs.Fps.ToString(CultureInfo.CurrentCulture);
            SeriesSToggle.IsOn = prefs.SeriesS;
        }
        finally
        {
            _loading = false;
        }

        UpdateAdvisoryHints();
    }

    /// <summary>
    /// Matches item tags by ordinal, case-sensitive comparison. A null value matches an item whose
    /// tag is null. If nothing matches, the first item is selected.
    /// </summary>
    private static void SelectByValue(ComboBox combo, string? value)
    {
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item && string.Equals(item.Tag as string, value, StringComparison.Ordinal))
            {
                combo.SelectedIndex = i;
                return;
            }
        }

        combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Each hint is hidden when its combined text is empty. DLSS counts as selected for any tag
    /// that is not empty and not "off", ignoring case. Frame generation counts as selected only
    /// when its type maps to an extra id.
    /// </summary>
    private void UpdateAdvisoryHints()
    {
        var dlssTag = (DlssSelector.SelectedItem as ComboBoxItem)?.Tag as string;
        string? dlssKey = LauncherGpuInventory.DlssAdvisoryKey(dlssTag, adapters: null);
        var dlssSelected = !string.IsNullOrEmpty(dlssTag)
            && !string.Equals(dlssTag, "off", StringComparison.OrdinalIgnoreCase);

        var dlssText = LauncherLaunch.CombineAdvisoryWithExtraReadiness(
            dlssKey,
            "dlss",
            dlssSelected,
            Text);
        DlssHint.Text = dlssText;
        DlssHint.Visibility = dlssText.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        var fgTag = (FgTypeSelector.SelectedItem as ComboBoxItem)?.Tag as string;
        string? fgKey = LauncherGpuInventory.FgTypeAdvisoryKey(fgTag, adapters: null);
        var extra = LauncherLaunch.ExtraIdForFramegenType(fgTag);

        var fgText = LauncherLaunch.CombineAdvisoryWithExtraReadiness(
            fgKey,
            extra ?? string.Empty,
            extra != null,
            Text);
        FgTypeHint.Text = fgText;
        FgTypeHint.Visibility = fgText.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        UpdateFramegenHint();
    }

    /// <summary>
    /// With no multiplier, the text depends on the frame-generation type: any type other than
    /// "auto" shows the multiplier-needed text, and otherwise the off text is shown. With a
    /// multiplier, the number goes into one of two formats, chosen by HasBlackwell.
    /// </summary>
    private void UpdateFramegenHint()
    {
        var multiplier = GetFramegenMultiplier();
        if (multiplier <= 0)
        {
            var fgTag = (FgTypeSelector.SelectedItem as ComboBoxItem)?.Tag as string;
            var fgSelected = !string.IsNullOrEmpty(fgTag)
                && !string.Equals(fgTag, "auto", StringComparison.OrdinalIgnoreCase);
            FramegenHint.Text = Text(fgSelected ? "launchParamsFgMultiplierNeededHint" : "launchParamsFgMultiplierOffHint");
            return;
        }

        var hasBlackwell = LauncherGpuVendors.HasBlackwell;
        FramegenHint.Text = hasBlackwell
            ? string.Format(CultureInfo.CurrentCulture, Text("launchParamsFgMultiplierOkFormat"), multiplier)
            : string.Format(CultureInfo.CurrentCulture, Text("launchParamsFgMultiplierLimitedFormat"), multiplier);
    }

    /// <summary>
    /// Returns 0 when nothing is selected or the tag is not an int. Both callers treat 0 as "no
    /// frame generation".
    /// </summary>
    private int GetFramegenMultiplier()
    {
        return (FramegenSelector.SelectedItem as ComboBoxItem)?.Tag as int? ?? 0;
    }

    private void ApplyPresetControlsEnabled(bool enabled)
    {
        ResSelector.IsEnabled = enabled;
        DlssSelector.IsEnabled = enabled;
        RayTracingSelector.IsEnabled = enabled;
        TextureQualitySelector.IsEnabled = enabled;
        VSyncSelector.IsEnabled = enabled;
        FgTypeSelector.IsEnabled = enabled;
        FramegenSelector.IsEnabled = enabled;
        FpsSlider.IsEnabled = enabled;
        SeriesSToggle.IsEnabled = enabled;
    }

    /// <summary>
    /// This handler only enables or disables the preset controls; CommitIfReady still saves their
    /// current values whatever the toggle state.
    /// </summary>
    private void OverrideGameSettings_Toggled(object sender, RoutedEventArgs args)
    {
        if (_loading)
        {
            return;
        }
        SoundRequested?.Invoke(this, "toggle");
        ApplyPresetControlsEnabled(OverrideGameSettingsToggle.IsOn);
        CommitIfReady();
    }

    /// <summary>
    /// This change is saved on its own, not through CommitIfReady. Refresh then reloads the
    /// controls from EffectiveParamsFor so they show the parameters now in effect for the repo.
    /// </summary>
    private void PerRepo_Toggled(object sender, RoutedEventArgs args)
    {
        if (_loading)
        {
            return;
        }
        SoundRequested?.Invoke(this, "toggle");
        var settings = LauncherRuntime.Settings;
        var repo = settings.Ui.SelectedRepo;
        settings.SetRepoParamsOverride(repo, PerRepoToggle.IsOn);
        LauncherSettingsStore.Save(settings);
        Refresh();
        ParamsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Res_Changed(object sender, SelectionChangedEventArgs args) => CommitIfReady();

    private void Dlss_Changed(object sender, SelectionChangedEventArgs args)
    {
        if (_loading)
        {
            return;
        }
        // Hints are updated before committing, so the text matches the new DLSS choice even though
        // the save runs afterwards.
        UpdateAdvisoryHints();
        CommitIfReady();
    }

    private void RayTracing_Changed(object sender, SelectionChangedEventArgs args) => CommitIfReady();

    private void TextureQuality_Changed(object sender, SelectionChangedEventArgs args) => CommitIfReady();

    private void VSync_Changed(object sender, SelectionChangedEventArgs args) => CommitIfReady();

    private void FgType_Changed(object sender, SelectionChangedEventArgs args)
    {
        if (_loading)
        {
            return;
        }
        UpdateAdvisoryHints();
        CommitIfReady();
    }

    private void Framegen_Changed(object sender, SelectionChangedEventArgs args)
    {
        if (_loading)
        {
            return;
        }
        UpdateFramegenHint();
        CommitIfReady();
    }

    private void Fps_ValueChanged(object sender, RangeBaseValueChangedEventArgs args)
    {
        if (_loading)
        {
            return;
        }
        // Rounds to a multiple of 10 with the default banker's rounding. For example, 147 becomes
        // 14.7, then 15, then 150; 145 becomes 14.5, then 14, then 140.
        var fps = (int)Math.Round(args.NewValue / 10) * 10;
        FpsValue.Text = fps >= 1000 ? Text("launchParamsFpsUnlimited") : fps.ToString(CultureInfo.CurrentCulture);
        CommitIfReady();
    }

    private void SeriesS_Toggled(object sender, RoutedEventArgs args) => CommitIfReady();

    /// <summary>
    /// Writes every control into the object returned by EffectiveParamsFor, syncs the launch
    /// profile, saves the settings and raises ParamsChanged. A combo with no selection keeps the
    /// value it had before.
    /// </summary>
    private void CommitIfReady()
    {
        if (_loading)
        {
            return;
        }

        var settings = LauncherRuntime.Settings;
        var repo = settings.Ui.SelectedRepo;
        var prefs = settings.EffectiveParamsFor(repo);
        prefs.OverrideGameSettings = OverrideGameSettingsToggle.IsOn;

        prefs.Res = (ResSelector.SelectedItem as ComboBoxItem)?.Tag as string ?? prefs.Res;
        prefs.Dlss = (DlssSelector.SelectedItem as ComboBoxItem)?.Tag as string ?? prefs.Dlss;
        prefs.RayTracing = (RayTracingSelector.SelectedItem as ComboBoxItem)?.Tag as string ?? prefs.RayTracing;
        prefs.TextureQuality = (TextureQualitySelector.SelectedItem as ComboBoxItem)?.Tag as string ?? prefs.TextureQuality;
        prefs.VSync = (VSyncSelector.SelectedItem as ComboBoxItem)?.Tag as string ?? prefs.VSync;
        prefs.FgType = (FgTypeSelector.SelectedItem as ComboBoxItem)?.Tag as string ?? prefs.FgType;
        prefs.Framegen = GetFramegenMultiplier();
        // Uses the same rounding as Fps_ValueChanged, so the saved value matches the text shown.
        prefs.Fps = (int)Math.Round(FpsSlider.Value / 10) * 10;
        prefs.SeriesS = SeriesSToggle.IsOn;
        // FramegenReady is not a separate control; it is true only when a multiplier above 0 is
        // selected.
        prefs.FramegenReady = prefs.Framegen > 0;

        settings.SyncParamsToLaunchProfile(null);
        LauncherSettingsStore.Save(settings);
        ParamsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Apply only closes the pane, because every change has already been saved by CommitIfReady.
    /// </summary>
    private void ApplyButton_Click(object sender, RoutedEventArgs args)
    {
        Dismiss();
    }

    private void ApplyButton_KeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Enter, Space and gamepad A are handled here, and marked handled so the event is not
        // processed again.
        if (args.Key == VirtualKey.Enter || args.Key == VirtualKey.Space || args.Key == VirtualKey.GamepadA)
        {
            args.Handled = true;
            Dismiss();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs args) => RequestBack();

    private void CloseButton_KeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key == VirtualKey.Enter || args.Key == VirtualKey.Space || args.Key == VirtualKey.GamepadA)
        {
            args.Handled = true;
            RequestBack();
        }
    }

    private void Backdrop_Tapped(object sender, TappedRoutedEventArgs args) => RequestBack();

    /// <summary>
    /// Ignored while closing. Escape backs out. Tab is always marked handled, so focus cycles
    /// through the stop list instead of leaving the pane.
    /// </summary>
    private void Pane_PreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (_isClosing)
        {
            return;
        }
        if (args.Key == VirtualKey.Escape)
        {
            args.Handled = true;
            RequestBack();
            return;
        }
        if (args.Key == VirtualKey.Tab)
        {
            args.Handled = true;
            // Shift is read from the current thread's key state to choose the direction.
            var back = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);
            MoveFocusStop(back ? -1 : 1);
        }
    }

    /// <summary>
    /// Steps through _focusStops with wraparound, skipping stops that are hidden, disabled or not
    /// tab stops. Each stop is tried at most once, and if none qualifies, focus stays where it is.
    /// </summary>
    private void MoveFocusStop(int delta)
    {
        var focused = XamlRoot is null ? null : FocusManager.GetFocusedElement(XamlRoot) as Control;
        var index = Array.IndexOf(_focusStops, focused);
        // If focus is outside the list, forward starts at index 0 and backward at the last stop.
        // Example with 13 stops going backward: start is 13, and (13 − 1 + 26) % 13 = 12, which is
        // ApplyButton.
        var start = index < 0 ? (delta > 0 ? -1 : _focusStops.Length) : index;
        for (var attempt = 0; attempt < _focusStops.Length; attempt++)
        {
            // Adding twice the length keeps the sum non-negative before the modulo. Example going
            // forward from ApplyButton: (12 + 1 + 26) % 13 = 0, which wraps to CloseButton.
            index = (start + delta * (attempt + 1) + _focusStops.Length * 2) % _focusStops.Length;
            var candidate = _focusStops[index];
            if (candidate.Visibility == Visibility.Visible && candidate.IsEnabled && candidate.IsTabStop)
            {
                DeferFocus(candidate);
                return;
            }
        }
    }

    private void FocusStop_GotFocus(object sender, RoutedEventArgs args)
    {
        // Skipped under reduced motion, because the scroll into view is animated.
        if (sender is Control control && !_reduceMotion)
        {
            control.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = true });
        }
    }

    /// <summary>
    /// Focus is queued at low priority so it runs after pending layout. The queued call does
    /// nothing if the pane is hidden, closing or the control is disabled. With the default of 2
    /// attempts, a failed Focus is queued once more.
    /// </summary>
    private void DeferFocus(Control control, FocusState state = FocusState.Programmatic, int attempts = 2)
    {
        if (control is null)
        {
            return;
        }

        var queued = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (Visibility != Visibility.Visible || _isClosing || !control.IsEnabled)
            {
                return;
            }

            if (!control.Focus(state) && attempts > 1)
            {
                DeferFocus(control, state, attempts - 1);
            }
        });
        // If the dispatcher refuses the work item, focus is tried at once with no retry.
        if (!queued)
        {
            control.Focus(state);
        }
    }

    /// <summary>
    /// Each pair is a localization key shown as the label and the value stored in the item's Tag
    /// and in settings. The framegen set uses an int multiplier instead of a string.
    /// </summary>
    private static readonly (string Key, string Value)[] Resolutions = LauncherOptionSets.Resolutions;
    private static readonly (string Key, string Value)[] DlssModes = LauncherOptionSets.DlssModes;
    private static readonly (string Key, string Value)[] FgTypes = LauncherOptionSets.FgTypes;
    private static readonly (string Key, string Value)[] RayTracingModes = LauncherOptionSets.RayTracingModes;
    private static readonly (string Key, string Value)[] TextureQualityModes = LauncherOptionSets.TextureQualityModes;
    private static readonly (string Key, string Value)[] VSyncModes = LauncherOptionSets.VSyncModes;
    private static readonly (string Key, int Multiplier)[] FramegenModes = LauncherOptionSets.FramegenMultipliers;
}
