/*
 * Holds the state of the settings pane, a sealed partial UserControl: readiness and busy flags,
 * counters, cached brushes, storyboards, category control arrays, account details and pending
 * appearance data. Only fields are declared here, so how they are read and written lies in the
 * class's other members.
 */
using LauncherVI.Plugins;
using LauncherVI.Updates;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;

namespace LauncherVI;

public sealed partial class SettingsPane : UserControl
{
    private bool _aboutPeopleStarted;
    private bool _languageReady;
    private bool _portUpdateReady;
    private bool _portUpdatesWorking;
    private int _portUpdateTotal;
    private int _portUpdateDone;
    /// <summary>
    /// These brushes are nullable with no initializer, so each stays null until some member assigns
    /// it.
    /// </summary>
    private Brush? _portRowSurface;
    private Brush? _portRowLine;
    private Brush? _portRowText;
    private Brush? _portRowMuted;
    private Brush? _portRowAccent;
    private Brush? _portRowAccentSoft;
    private Storyboard? _themePackStatusStoryboard;
    private bool _themeControlsReady;
    private LauncherPluginHost? _pluginHost;
    /// <summary>
    /// Both widths are compile-time constants, so 264 and 1280 are the only values they ever hold.
    /// </summary>
    private const double NavigationPaneWidth = 264;
    private const double MaxDetailPaneWidth = 1280;
    private bool _widgetsSyncing;

    /// <summary>
    /// These arrays are readonly and have no initializer, so a constructor must assign them. Only
    /// the array references are fixed; their elements can still change.
    /// </summary>
    private readonly Button[] _categories;
    private readonly Border[] _categoryMarkers;
    private readonly FontIcon[] _categoryIcons;
    private readonly TextBlock[] _categoryTexts;
    private readonly FontIcon[] _categoryChevrons;
    private readonly Control[] _appearanceFields;
    private readonly Border[] _appearanceCards;
    private readonly Control[] _generalAppearanceFields;
    private readonly Border[] _generalAppearanceCards;
    private Control? _returnFocus;
    /// <summary>
    /// The field initializer reads LauncherLanguageProvider.Current once, when the instance is
    /// created. The field is not readonly, so it can be replaced later.
    /// </summary>
    private LauncherText _launcherText = LauncherLanguageProvider.Current;
    private bool _reduceMotion;
    private bool _highContrast;
    private bool _isOpen;
    private bool _isClosing;
    /// <summary>
    /// The explicit 0 is the same as the default value for an int.
    /// </summary>
    private int _pageTransitionGeneration = 0;
    private bool _pageCompositionPrepared;
    /// <summary>
    /// The nullable tuple is null until a layout of pane width, window width and overlay flag is
    /// stored.
    /// </summary>
    private (double Pane, double Window, bool Overlay)? _lastResponsiveLayout;
    private bool _appearanceReady;
    private bool _focusDetailAfterTransition;
    private bool _trayCloseSyncing;
    private int _animationGeneration;
    private Func<string, string>? _categoryTextSource;
    /// <summary>
    /// -1 lies outside every index of _categories, so it never matches a real category.
    /// </summary>
    private int _lastCategoryIndex = -1;
    private readonly bool[] _markerInitialized;
    private Storyboard? _activeStoryboard;
    private Storyboard? _pageStoryboard;
    private Storyboard? _scaleFieldStoryboard;
    private Storyboard? _aboutStoryboard;
    private Storyboard? _accountStoryboard;
    private Storyboard? _emptyStoryboard;
    private Storyboard? _appearanceStoryboard;
    private Storyboard? _selectionStoryboard;
    private bool _accountPreferencesReady;
    private bool _scaleFieldShown;
    private bool _accountPreferenceBusy;
    private bool _accountPreferenceLoadPending;
    private bool _accountPreferenceDirty;
    private string? _nickname;
    private string? _username;
    private string? _uid;
    private ImageSource? _avatar;
    private string? _statusKey;
    private string? _statusTextOverride;
    private string? _expiresText;
    private bool _pending;
    private bool _authorizationPageReady;
    /// <summary>
    /// A nullable bool has three states: null, true and false.
    /// </summary>
    private bool? _roundedSettingsApplied;
    private LauncherAccountPreferencesResponse? _accountPreferences;
    /// <summary>
    /// The field is readonly with no initializer, so a constructor must create the timer.
    /// </summary>
    private readonly DispatcherQueueTimer _sliderRepeatTimer;
    private LauncherDanmakuStyle? _accountDanmakuStyle;
    private bool _updatingStarScoutToggle;
    /// <summary>
    /// This nullable tuple bundles six values that are set together, and it is null by default.
    /// </summary>
    private (LauncherAppearanceSettings Settings, LauncherPalette Palette, LauncherText Text, bool RepaintWindow, bool Repaint, LauncherDanmakuStyle DanmakuStyle)? _pendingAppearance;
    private bool _appearanceFlushQueued;
    private Storyboard? _saveStatusStoryboard;
}
