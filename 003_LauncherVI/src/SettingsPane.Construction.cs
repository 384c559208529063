/*
 * Hosts the settings pane: the constructor relays child-control events as pane-level events,
 * builds parallel per-category arrays of navigation widgets, attaches focus-frost styling to
 * buttons, and starts a slider repeat-sound timer. Appearance updates store their settings and
 * text lookup at once. The heavy restyle is deferred while the pane is closed and collapsed, and a
 * low-priority dispatcher callback applies only the latest deferred request. Motion effects switch
 * each pane surface between its acrylic brush and a solid tint taken from that acrylic.
 */
using System;
using System.Collections.Generic;
using Windows.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace LauncherVI;

public sealed partial class SettingsPane : UserControl
{
    /// <summary>
    /// Starts as an empty array rather than null, so code can enumerate it before any theme packs
    /// are supplied.
    /// </summary>
    private IReadOnlyList<LauncherThemePack> _themePacks = Array.Empty<LauncherThemePack>();
    private readonly List<ToggleSwitch> _pluginWidgetToggles = new();
    private readonly LauncherFocusFrost _focusFrost = new();
    /// <summary>
    /// Until ApplyAppearance supplies a real lookup, every text request returns the key itself.
    /// </summary>
    private Func<string, string> _text = key => key;
    private int _openContentGeneration = -1;
    /// <summary>
    /// -1 means no category is selected; otherwise it is an index into the parallel category arrays
    /// built in the constructor.
    /// </summary>
    private int _selectedIndex = -1;
    private LauncherAppearanceSettings _appearance = LauncherAppearanceSettings.Defaults;
    /// <summary>
    /// One reusable tint brush per surface; ApplyPaneTint recolours it in place instead of
    /// allocating a new brush on each appearance change.
    /// </summary>
    private readonly SolidColorBrush _backdropSpeedTint = new();
    private readonly SolidColorBrush _detailSpeedTint = new();
    private readonly SolidColorBrush _navigationSpeedTint = new();

    public SettingsPane()
    {
        // Must run before any named element below is touched, because those fields are only
        // populated by the generated markup loader.
        InitializeComponent();
        // Child events are re-raised with the pane as sender and empty args, so outside listeners
        // never see the child control or its original arguments.
        RepositoryManageControl.RepositoryStateChanged += (_, _) => RepositoryStateChanged?.Invoke(this, EventArgs.Empty);
        RepositoryManageControl.RepositoryPickerRequested += (_, _) => RepositoryPickerRequested?.Invoke(this, EventArgs.Empty);
        RepositoryManageControl.BackRequested += (_, _) => BackNavigationRequested?.Invoke(this, EventArgs.Empty);
        RepositoryManageControl.ForwardRequested += (_, _) => EnterLevelSoundRequested?.Invoke(this, EventArgs.Empty);
        UpdateControl.CheckRequested += (_, _) => UpdateCheckRequested?.Invoke(this, EventArgs.Empty);
        UpdateControl.InstallRequested += (_, _) => UpdateInstallRequested?.Invoke(this, EventArgs.Empty);
        // Both the plugins page and the workshop can change installed plugins, so either one
        // triggers a rebuild of the widget toggle list.
        PluginsControl.PluginsChanged += (_, _) => RebuildPluginWidgetsList();
        WorkshopControl.PluginsChanged += (_, _) => RebuildPluginWidgetsList();
        WorkshopControl.ThemePackInstalled += (_, _) => ThemePackStoreInstalled?.Invoke(this, EventArgs.Empty);
        WorkshopControl.ThemeSetActiveRequested += ThemeStoreSetActiveRequested;
        WorkshopControl.OpenPluginsRequested += (_, _) => SelectPluginsCategory();
        WorkshopControl.OpenRepositoryPickerRequested += repo => WorkshopRepositoryPickerRequested?.Invoke(repo);
        // Mods and workshop keep each other current: workshop mod changes refresh the mods list,
        // and mod changes refresh workshop local state only if it has loaded.
        WorkshopControl.ModsChanged += (_, _) => ModsControl.Refresh();
        ModsControl.OpenWorkshopRequested += (_, _) => OpenWorkshopCategoryFiltered("mod");
        ModsControl.OpenRepositoryPickerRequested += repo => WorkshopRepositoryPickerRequested?.Invoke(repo);
        ModsControl.ModsChanged += (_, _) => WorkshopControl.RefreshLocalStateIfLoaded();
        DashboardCardsSettingsControl.OptionsChanged += (_, args) => DashboardCardsChanged?.Invoke(this, args);

        // These five arrays must list categories in the same order, because one index addresses a
        // category's button, marker, icon, text and chevron together. For example, index 2 is
        // Personalization in each array.
        _categories = new[]
        {
            GeneralButton, AccountButton, PersonalizationButton, WidgetsButton, ConnectionButton, GameDirectoryButton,
            LaunchParamsButton, SavesButton, RepositoryButton, PrecompileButton, ModsButton, UpdatesButton, WorkshopButton, PluginsButton, AboutButton
        };
        _categoryMarkers = new[]
        {
            GeneralMarker, AccountMarker, PersonalizationMarker, WidgetsMarker, ConnectionMarker, GameDirectoryMarker,
            LaunchParamsMarker, SavesMarker, RepositoryMarker, PrecompileMarker, ModsMarker, UpdatesMarker, WorkshopMarker, PluginsMarker, AboutMarker
        };
        _categoryIcons = new[]
        {
            GeneralIcon, AccountIcon, PersonalizationIcon, WidgetsIcon, ConnectionIcon, GameDirectoryIcon, LaunchParamsIcon,
            SavesIcon, RepositoryIcon, PrecompileIcon, ModsIcon, UpdatesIcon, WorkshopIcon, PluginsIcon, AboutIcon
        };
        _categoryTexts = new[]
        {
            GeneralText, AccountText, PersonalizationText, WidgetsText, ConnectionText, GameDirectoryText, LaunchParamsText,
            SavesText, RepositoryText, PrecompileText, ModsText, UpdatesText, WorkshopText, PluginsText, AboutText
        };
        _categoryChevrons = new[]
        {
            GeneralChevron, AccountChevron, PersonalizationChevron, WidgetsChevron, ConnectionChevron, GameDirectoryChevron, LaunchParamsChevron,
            SavesChevron, RepositoryChevron, PrecompileChevron, ModsChevron, UpdatesChevron, WorkshopChevron, PluginsChevron, AboutChevron
        };
        // One flag per category, all false at first, sized from the button array so it stays
        // aligned with it.
        _markerInitialized = new bool[_categories.Length];
        foreach (var button in _categories)
            _focusFrost.Attach(button, isPrimaryAccent: false);
        // Buttons that child controls create or remove at runtime are attached and detached here,
        // keeping the frost set in step with the live buttons.
        PluginsControl.FocusButtonCreated += button => _focusFrost.Attach(button, isPrimaryAccent: false);
        PluginsControl.FocusButtonRemoved += button => _focusFrost.Detach(button);
        WorkshopControl.FocusButtonCreated += button => _focusFrost.Attach(button, isPrimaryAccent: false);
        WorkshopControl.FocusButtonRemoved += button => _focusFrost.Detach(button);
        ModsControl.FocusButtonCreated += button => _focusFrost.Attach(button, isPrimaryAccent: false);
        ModsControl.FocusButtonRemoved += button => _focusFrost.Detach(button);
        _focusFrost.Attach(PluginsControl.InstallButtonControl, isPrimaryAccent: false);
        _focusFrost.Attach(PluginsControl.OpenFolderButtonControl, isPrimaryAccent: false);
        _focusFrost.Attach(BackButton, isPrimaryAccent: false);
        _focusFrost.Attach(AccountActionButton, isPrimaryAccent: false);
        // Only the authorization and port update-all buttons use the primary accent frost; every
        // other attached button is non-primary.
        _focusFrost.Attach(OpenAuthorizationButton, isPrimaryAccent: true);
        _focusFrost.Attach(AccountPreferencesSaveButton, isPrimaryAccent: false);
        _focusFrost.Attach(PortCheckNowButton, isPrimaryAccent: false);
        _focusFrost.Attach(PortUpdateAllButton, isPrimaryAccent: true);
        _focusFrost.Attach(WidgetsResetLayoutButton, isPrimaryAccent: false);
        _focusFrost.Attach(ThemePackPreviewIntroButton, isPrimaryAccent: false);
        _focusFrost.Attach(ThemePackPreviewLoadingButton, isPrimaryAccent: false);
        _focusFrost.Attach(ThemePackInstallButton, isPrimaryAccent: false);
        _focusFrost.Attach(ThemePackRemoveButton, isPrimaryAccent: false);
        _focusFrost.Attach(ThemePackOpenWorkshopButton, isPrimaryAccent: false);
        _appearanceFields = new Control[]
        {
            ThemeColorComboBox, ThemeComboBox, WindowStyleComboBox, MotionEffectsComboBox, MaterialComboBox, ThemeKeySoundComboBox,
            ActiveThemePackComboBox, ThemeIntroToggle, ThemeColorOverrideToggle, ThemeLoadingToggle,
            ThemePackPreviewIntroButton, ThemePackPreviewLoadingButton, ThemePackInstallButton, ThemePackRemoveButton,
            ThemePackOpenWorkshopButton, ThemeStatusBarScaleSlider
        };
        _appearanceCards = new[] { ThemeColorCard, ThemeCard, WindowStyleCard, MotionEffectsCard, MaterialCard, ThemeSoundCard, ThemePacksCard };
        // The rail checkboxes cover thirteen categories; there is no Repository or Plugins
        // checkbox among them.
        _generalAppearanceFields = new Control[]
        {
            LanguageSelector, SettingsRailToggle, TrayCloseComboBox, WindowRatioComboBox, RememberWindowBoundsToggle,
            UiScaleModeComboBox, UiScaleNumberBox,
            RailGeneralCheckBox, RailAccountCheckBox, RailPersonalizationCheckBox, RailWidgetsCheckBox, RailConnectionCheckBox,
            RailGameDirectoryCheckBox, RailLaunchParamsCheckBox, RailSavesCheckBox, RailPrecompileCheckBox, RailModsCheckBox,
            RailUpdatesCheckBox, RailWorkshopCheckBox, RailAboutCheckBox
        };
        _generalAppearanceCards = new[] { LanguageCard, SettingsRailCard, TrayBehaviorCard, WindowRatioCard, RememberWindowBoundsCard, ScaleCard };
        // Ticks every 50 ms, so up to 20 progress sounds per second while the tick condition
        // holds.
        _sliderRepeatTimer = DispatcherQueue.CreateTimer();
        _sliderRepeatTimer.Interval = TimeSpan.FromMilliseconds(50);
        _sliderRepeatTimer.Tick += (_, _) =>
        {
            // Sound repeats only while the pane is open and not closing, Personalization is the
            // selected category (index 2), and focus sits in the status-bar scale slider. In any
            // other state the tick stops the timer's sound loop.
            if (_isOpen && !_isClosing &&
                _selectedIndex == Array.IndexOf(_categories, PersonalizationButton) &&
                XamlRoot is { } root &&
                FindAppearanceField(FocusManager.GetFocusedElement(root)) == ThemeStatusBarScaleSlider)
            {
                SliderProgressSoundRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            StopSliderRepeatSound();
        };
        // Stops the repeat as soon as focus leaves the slider rather than waiting for the next
        // tick to notice.
        ThemeStatusBarScaleSlider.LostFocus += (_, _) => StopSliderRepeatSound();
        // Limits the UI scale entry to the range 75 to 125.
        UiScaleNumberBox.Minimum = 75;
        UiScaleNumberBox.Maximum = 125;
        // The record-bound combo boxes show each option's Label; SelectedValuePath="Id" in the markup selects by Id.
        var optionTemplate = CreatePreferenceOptionTemplate();
        // One template instance is shared by all six combo boxes.
        foreach (var combo in new[] { ThemeColorComboBox, AccountLauncherAccentComboBox, AccountColorComboBox, AccountTitleModeComboBox, ActiveThemePackComboBox, ThemeKeySoundComboBox })
            combo.ItemTemplate = optionTemplate;
        AboutVersionValue.Text = LauncherBuildInfo.DisplayVersion;
    }

    public event EventHandler? Dismissed;
    internal event EventHandler? Opened;
    internal event EventHandler? BackNavigationRequested;
    internal event EventHandler? EnterLevelSoundRequested;
    internal event EventHandler? SliderProgressSoundRequested;
    public event EventHandler? AccountActionRequested;
    public event EventHandler? AccountPreferencesLoadRequested;
    public event EventHandler? AccountPreferencesSignOutRequested;
    internal event EventHandler<LauncherAccountPreferenceSelection>? AccountPreferencesSaveRequested;
    internal event EventHandler<bool>? StarScoutConsentChanged;
    public event EventHandler? AuthorizationPageRequested;
    public event EventHandler? UpdateCheckRequested;
    public event EventHandler? UpdateInstallRequested;
    internal event EventHandler<LauncherAppearanceSettings>? AppearanceChanged;
    internal event EventHandler? RepositoryStateChanged;
    internal event EventHandler? RepositoryPickerRequested;
    public bool IsOpen => _isOpen;
    internal bool AccountPreferencesDirty => _accountPreferenceDirty;
    /// <summary>
    /// All four conditions must hold: the pane is open, a nickname is known, preferences are ready,
    /// and the preferences card is shown.
    /// </summary>
    internal bool AccountPreferencesVisible =>
        _isOpen &&
        _nickname is not null &&
        _accountPreferencesReady &&
        AccountPreferencesCard.Visibility == Visibility.Visible;

    internal void AttachPluginHost(LauncherPluginHost host)
    {
        // The host is stored and handed to both child controls before the rebuild, so the rebuilt
        // widget list reads from the new host.
        _pluginHost = host;
        PluginsControl.AttachHost(host);
        WorkshopControl.AttachPluginHost(host);
        RebuildPluginWidgetsList();
    }

    /// <summary>
    /// Custom accessors forward the subscription to both child controls, so one handler fires for
    /// changes from either. Removing it unsubscribes from both.
    /// </summary>
    internal event EventHandler? PluginsChanged
    {
        add
        {
            PluginsControl.PluginsChanged += value;
            WorkshopControl.PluginsChanged += value;
        }
        remove
        {
            PluginsControl.PluginsChanged -= value;
            WorkshopControl.PluginsChanged -= value;
        }
    }

    /// <summary>
    /// A single handler receives sound requests from the plugins, workshop and mods controls alike.
    /// </summary>
    internal event EventHandler<string>? PluginsSoundRequested
    {
        add
        {
            PluginsControl.SoundRequested += value;
            WorkshopControl.SoundRequested += value;
            ModsControl.SoundRequested += value;
        }
        remove
        {
            PluginsControl.SoundRequested -= value;
            WorkshopControl.SoundRequested -= value;
            ModsControl.SoundRequested -= value;
        }
    }

    public ImageSource? AccountAvatarSource => _avatar;
    public string AccountNickname => _nickname ?? string.Empty;
    /// <summary>
    /// Takes the first UTF-16 character of the trimmed nickname, so "  Ann" gives "A"; a null,
    /// empty or whitespace-only nickname gives an empty string.
    /// </summary>
    public string AccountInitials => string.IsNullOrWhiteSpace(_nickname) ? string.Empty : _nickname.Trim()[..1];

    internal void SetStarScoutConsent(bool accepted)
    {
        if (StarScoutTelemetryToggle is null) return;
        // The flag lets the Toggled handler ignore this programmatic change, so setting consent
        // from outside does not echo back as a StarScoutConsentChanged event. The finally block
        // clears the flag even if the setter throws.
        _updatingStarScoutToggle = true;
        try { StarScoutTelemetryToggle.IsOn = accepted; }
        finally { _updatingStarScoutToggle = false; }
    }

    internal void SetStarScoutCount(int count)
    {
        if (StarScoutCountText is null) return;
        // A negative count hides the line. N0 adds culture grouping with no decimals, so 1234
        // shows as "1,234" under an English culture.
        if (count >= 0)
        {
            StarScoutCountText.Text = $"已有 {count:N0} 人加入星探计划";
            StarScoutCountText.Visibility = Visibility.Visible;
        }
        else
        {
            StarScoutCountText.Text = string.Empty;
            StarScoutCountText.Visibility = Visibility.Collapsed;
        }
    }

    private void StarScoutTelemetryToggle_Toggled(object sender, RoutedEventArgs args)
    {
        // Skips changes made by SetStarScoutConsent; only user toggles are reported.
        if (_updatingStarScoutToggle)
            return;
        StarScoutConsentChanged?.Invoke(this, StarScoutTelemetryToggle.IsOn);
    }

    internal void SetAccountDanmakuStyle(LauncherDanmakuStyle style)
    {
        _accountDanmakuStyle = style;
        UpdateAccountDanmakuStyle();
    }

    private void ApplyMotionEffects(AppearanceMotionEffects effects, bool highContrast)
    {
        // Speed swaps the acrylic for a tint derived from it, as the focus plates do.
        var full = effects != AppearanceMotionEffects.Speed;
        ApplyPaneTint(Backdrop, BackdropAcrylic, _backdropSpeedTint, full, opaque: highContrast);
        ApplyPaneTint(DetailPane, DetailPaneAcrylic, _detailSpeedTint, full, opaque: true);
        ApplyPaneTint(NavigationSurface, PaneAcrylic, _navigationSpeedTint, full, opaque: true);
    }

    /// <summary>
    /// The Grid and Border overloads share the same logic. The reference check skips reassigning a
    /// brush that is already set. In the tint path the colour is recomputed on every call, so a
    /// surface already showing the tint still picks up a changed acrylic.
    /// </summary>
    private static void ApplyPaneTint(Grid surface, AcrylicBrush acrylic, SolidColorBrush tint, bool full, bool opaque)
    {
        if (full)
        {
            if (!ReferenceEquals(surface.Background, acrylic))
                surface.Background = acrylic;
            return;
        }

        tint.Color = opaque ? LauncherPalette.OpaqueSpeedTint(acrylic) : LauncherPalette.SpeedTint(acrylic);
        if (!ReferenceEquals(surface.Background, tint))
            surface.Background = tint;
    }

    private static void ApplyPaneTint(Border surface, AcrylicBrush acrylic, SolidColorBrush tint, bool full, bool opaque)
    {
        if (full)
        {
            if (!ReferenceEquals(surface.Background, acrylic))
                surface.Background = acrylic;
            return;
        }

        tint.Color = opaque ? LauncherPalette.OpaqueSpeedTint(acrylic) : LauncherPalette.SpeedTint(acrylic);
        if (!ReferenceEquals(surface.Background, tint))
            surface.Background = tint;
    }

    internal void ApplyAppearance(
        LauncherAppearanceSettings settings,
        LauncherPalette palette,
        LauncherText text,
        bool highContrast,
        bool signedIn,
        LauncherDanmakuStyle style)
    {
        // Settings, text lookup, danmaku style and motion effects take effect immediately even
        // when the full restyle is deferred below.
        _appearance = settings;
        ApplyMotionEffects(settings.MotionEffects, highContrast);
        _highContrast = highContrast;
        _text = text.Get;
        _launcherText = text;
        _accountDanmakuStyle = style;
        // While the pane is closed and collapsed, only the newest request is kept, and at most one
        // low-priority flush is queued. Several calls before the flush therefore cause a single
        // ApplyAppearanceCore with the last values.
        if (!_isOpen && Visibility == Visibility.Collapsed)
        {
            _pendingAppearance = (settings, palette, text, highContrast, signedIn, style);
            if (!_appearanceFlushQueued)
            {
                _appearanceFlushQueued = true;
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, FlushPendingAppearance);
            }
            return;
        }

        // Clearing the pending request here makes an already queued flush do nothing, so it cannot
        // overwrite this newer appearance with stale values.
        _pendingAppearance = null;
        ApplyAppearanceCore(settings, palette, text, highContrast, signedIn, style);
    }

    private void FlushPendingAppearance()
    {
        // Reset first so that an ApplyAppearance call made during the core apply can queue a fresh
        // flush.
        _appearanceFlushQueued = false;
        if (_pendingAppearance is not { } appearance)
            return;
        _pendingAppearance = null;
        ApplyAppearanceCore(appearance.Item1, appearance.Item2, appearance.Item3, appearance.Item4, appearance.Item5, appearance.Item6);
    }
}
