/*
 * Runs the launcher's connection settings pane. It offers a download-source picker that shows
 * latency probe results, an automatic-source toggle, and proxy mode radios with a custom
 * protocol/host/port panel. It also has toggles for proxying downloads and the website. Control
 * events go into TrySaveFromControls, which builds a new settings record from the controls and
 * applies or saves it through LauncherConnectionRuntime. It then redraws the custom panel, the
 * source list and the test status. The _loading flag stops saves while the code fills controls
 * itself. One latency probe runs at a time, tracked by _probeCancellation and _probeTask. Its
 * results are published only if it wasn't cancelled and the proxy transport still matches the
 * settings it measured.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace LauncherVI;

public sealed partial class ConnectionPane : UserControl
{
    /// <summary>
    /// Keyboard order of the pane's focusable controls. FocusStops filters this array on each call
    /// and keeps the order.
    /// </summary>
    private readonly Control[] _allStops;

    /// <summary>
    /// Local snapshot of the runtime settings. UpdateCustomPanel and the address handlers read it,
    /// so it must be refreshed before they run.
    /// </summary>
    private LauncherConnectionSettings _settings;
    private LauncherText? _text;
    /// <summary>
    /// Non-null from the start of a probe until that probe's finally block runs. StartLatencyProbe
    /// uses it as the in-progress marker.
    /// </summary>
    private CancellationTokenSource? _probeCancellation;
    /// <summary>
    /// Lets callers of CancelPendingProbe await the running probe. It is reset to a completed task
    /// when the owning probe finishes.
    /// </summary>
    private Task _probeTask = Task.CompletedTask;
    private Storyboard? _entranceStoryboard;
    private Storyboard? _proxyStoryboard;
    private bool _reduceMotion;
    /// <summary>
    /// Starts true so events raised while the constructor fills controls don't trigger a save.
    /// RefreshFromRuntime clears it.
    /// </summary>
    private bool _loading = true;
    private bool _startupProbeStarted;
    /// <summary>
    /// Whether the custom panel is logically shown. This can differ from its Visibility while the
    /// collapse animation still keeps it visible.
    /// </summary>
    private bool _customPanelPresented;
    /// <summary>
    /// Set when a probe threw a non-cancellation error. Every route then shows "unavailable" until
    /// a new probe starts or the transport changes.
    /// </summary>
    private bool _probeFailed;

    public ConnectionPane()
    {
        InitializeComponent();
        _settings = LauncherConnectionRuntime.Settings;
        _allStops =
        [
            SourceSelector, LatencyButton, AutomaticToggle, DirectRadio, SystemRadio, CustomRadio,
            ProtocolSelector, HostBox, PortBox, DownloadToggle, WebsiteToggle
        ];
        Loaded += Pane_Loaded;
        Unloaded += Pane_Unloaded;
        // The narrow/wide address layout depends on ActualWidth, so it is recomputed on every
        // resize.
        SizeChanged += (_, _) => UpdateAddressLayout();
        // The cast assumes the enum values follow the item order. TrySaveFromControls maps index 1
        // to Https, 2 to Socks5 and anything else to Http.
        ProtocolSelector.SelectedIndex = (int)_settings.ProxyProtocol;
        RefreshFromRuntime();
    }

    /// <summary>
    /// Stores the text source so later Text(key) calls use its language, then relabels every
    /// control and its automation name.
    /// </summary>
    internal void ApplyLocalization(LauncherText text)
    {
        _text = text;
        RouteTitle.Text = Text("routeTitle");
        RouteHint.Text = Text("routeHint");
        ToolTipService.SetToolTip(LatencyButton, Text("runTest"));
        AutomationProperties.SetName(LatencyButton, Text("runTest"));
        AutoTitle.Text = Text("autoTitle");
        AutomaticToggle.OnContent = Text("on");
        AutomaticToggle.OffContent = Text("off");
        AutomationProperties.SetName(AutomaticToggle, AutoTitle.Text);
        ProxyTitle.Text = Text("proxyTitle");
        ProxyHint.Text = Text("proxyHint");
        DirectRadio.Content = Text("proxyDisabled");
        SystemRadio.Content = Text("proxySystem");
        CustomRadio.Content = Text("proxyCustom");
        ProtocolLabel.Text = Text("proxyProtocol");
        HostLabel.Text = Text("proxyHost");
        PortLabel.Text = Text("proxyPort");
        HostBox.PlaceholderText = "127.0.0.1";
        PortBox.PlaceholderText = "7890";
        DownloadTitle.Text = Text("proxyDownloads");
        DownloadHint.Text = Text("proxyDownloadsHint");
        DownloadToggle.OnContent = Text("on");
        DownloadToggle.OffContent = Text("off");
        WebsiteTitle.Text = Text("proxyWebsite");
        WebsiteHint.Text = Text("proxyWebsiteHint");
        WebsiteToggle.OnContent = Text("on");
        WebsiteToggle.OffContent = Text("off");
        AutomationProperties.SetName(DownloadToggle, DownloadTitle.Text);
        AutomationProperties.SetName(WebsiteToggle, WebsiteTitle.Text);
        AutomationProperties.SetLabeledBy(SourceSelector, RouteTitle);
        AutomationProperties.SetLabeledBy(ProtocolSelector, ProtocolLabel);
        AutomationProperties.SetLabeledBy(HostBox, HostLabel);
        AutomationProperties.SetLabeledBy(PortBox, PortLabel);
        // Messages already on screen are re-rendered in the new language. SaveStatus is only ever
        // shown with the save error text, so visible means error.
        if (InvalidAddress.Visibility == Visibility.Visible) ShowInvalidAddress();
        if (SaveStatus.Visibility == Visibility.Visible) SetSaveStatus(Text("saveError"));
        // Source items and the status line embed localized probe text, so they are rebuilt too.
        RefreshSourceOptions();
        UpdateTestStatus();

        string Text(string key) => LauncherConnectionText.Get(text.Language, key);
    }

    /// <summary>
    /// Copies the colors into the pane's own brush resources instead of replacing the brushes, so
    /// elements that use those resources update in place. Each argument must be a SolidColorBrush,
    /// or the cast throws InvalidCastException.
    /// </summary>
    internal void ApplyPalette(
        Brush surface, Brush line, Brush text, Brush muted, Brush accent, Brush accentSoft)
    {
        ((SolidColorBrush)Resources["ConnectionCardBrush"]).Color = ((SolidColorBrush)surface).Color;
        ((SolidColorBrush)Resources["ConnectionLineBrush"]).Color = ((SolidColorBrush)line).Color;
        ((SolidColorBrush)Resources["ConnectionTextBrush"]).Color = ((SolidColorBrush)text).Color;
        ((SolidColorBrush)Resources["ConnectionMutedBrush"]).Color = ((SolidColorBrush)muted).Color;
        ((SolidColorBrush)Resources["ConnectionFocusBrush"]).Color = ((SolidColorBrush)accent).Color;
        ((SolidColorBrush)Resources["ConnectionFocusHaloBrush"]).Color = ((SolidColorBrush)accentSoft).Color;
    }

    /// <summary>
    /// Reloads every control from normalized runtime settings without saving. _loading stays true
    /// while the controls are assigned, so their change events return early.
    /// </summary>
    internal void RefreshFromRuntime()
    {
        _settings = LauncherConnectionRuntime.Settings.Normalize();
        _loading = true;
        AutomaticToggle.IsOn = _settings.AutomaticSource;
        DirectRadio.IsChecked = _settings.ProxyMode == LauncherProxyMode.Disabled;
        SystemRadio.IsChecked = _settings.ProxyMode == LauncherProxyMode.System;
        CustomRadio.IsChecked = _settings.ProxyMode == LauncherProxyMode.Custom;
        ProtocolSelector.SelectedIndex = (int)_settings.ProxyProtocol;
        HostBox.Text = _settings.ProxyHost;
        PortBox.Text = _settings.ProxyPort.ToString(CultureInfo.InvariantCulture);
        DownloadToggle.IsOn = _settings.ProxyDownloads;
        WebsiteToggle.IsOn = _settings.ProxyWebsite;
        RefreshSourceOptions();
        // Passing false snaps the custom panel to its state with no animation.
        UpdateCustomPanel(false);
        _loading = false;
        UpdateTestStatus();
    }

    /// <summary>
    /// Remembers reduceMotion so later custom-panel transitions also skip animation.
    /// </summary>
    internal void AnimateEntrance(bool reduceMotion)
    {
        _reduceMotion = reduceMotion;
        // Stops any earlier entrance so two storyboards don't fight over the same properties.
        _entranceStoryboard?.Stop();
        if (reduceMotion)
        {
            PaneBody.Opacity = 1;
            PaneMotion.Y = 0;
            foreach (var card in new[] { SourceCard, ProxyCard }) card.Opacity = 1;
            return;
        }
        PaneBody.Opacity = 0;
        PaneMotion.Y = 8;
        var storyboard = new Storyboard();
        // Staggered timing: the body fades over 240 ms and rises 8 px over 300 ms. The source card
        // fades from 35 to 245 ms and the proxy card from 80 to 290 ms.
        AddEntrance(storyboard, PaneBody, "Opacity", 0, 1, 0, 240);
        AddEntrance(storyboard, PaneMotion, "Y", 8, 0, 0, 300);
        AddEntrance(storyboard, SourceCard, "Opacity", 0, 1, 35, 210);
        AddEntrance(storyboard, ProxyCard, "Opacity", 0, 1, 80, 210);
        _entranceStoryboard = storyboard;
        storyboard.Begin();
    }

    /// <summary>
    /// Drops controls that are disabled, collapsed or not tab stops. For example, outside Custom
    /// mode the protocol, host and port controls are disabled, so they drop out.
    /// </summary>
    internal Control[] FocusStops() => _allStops
        .Where(control => control.IsEnabled && control.Visibility == Visibility.Visible &&
            (control as FrameworkElement is null || control.IsTabStop))
        .ToArray();

    /// <summary>
    /// Walks up visual parents from the focused element, stopping at the pane, and returns the
    /// first focus stop found. Focus on an inner template part maps to its owning control; null or
    /// outside input gives null.
    /// </summary>
    internal Control? FindField(object? focused)
    {
        var stops = FocusStops();
        for (var owner = focused as DependencyObject; owner is not null && owner != this; owner = VisualTreeHelper.GetParent(owner))
        {
            if (owner is Control control && stops.Contains(control)) return control;
        }
        return null;
    }

    /// <summary>
    /// There is no wrap-around. With 5 stops and current at index 4, direction +1 gives target 5
    /// and so null; a control that isn't a stop also gives null.
    /// </summary>
    internal Control? FindAdjacent(Control current, int direction)
    {
        var stops = FocusStops();
        var index = Array.IndexOf(stops, current);
        var target = index + direction;
        return index < 0 || target < 0 || target >= stops.Length ? null : stops[target];
    }

    /// <summary>
    /// SourceSelector is checked before ProtocolSelector.
    /// </summary>
    internal ComboBox? OpenComboBox => new[] { SourceSelector, ProtocolSelector }
        .FirstOrDefault(combo => combo.IsDropDownOpen);

    /// <summary>
    /// Only requests cancellation. The probe's finally block clears _probeCancellation. After
    /// Cancel, UpdateTestStatus no longer reports "in progress", and the returned task lets callers
    /// await the actual finish.
    /// </summary>
    internal Task CancelPendingProbe()
    {
        var cancellation = _probeCancellation;
        if (cancellation is null) return _probeTask;
        cancellation.Cancel();
        UpdateTestStatus();
        return _probeTask;
    }

    private void Pane_Loaded(object sender, RoutedEventArgs args)
    {
        // The startup probe runs once per pane, even if Loaded fires more than once.
        if (_startupProbeStarted) return;
        _startupProbeStarted = true;
        StartLatencyProbe();
    }

    private void Pane_Unloaded(object sender, RoutedEventArgs args) => CancelPendingProbe();

    /// <summary>
    /// Rebuilds the source list from LauncherConnectionRoutes.All and selects the route matching
    /// the runtime decision's effective source. If none matches, SelectedItem ends up null.
    /// </summary>
    private void RefreshSourceOptions()
    {
        if (SourceSelector is null) return;
        // _loading is saved and restored, not set false, so a call from inside RefreshFromRuntime
        // keeps the guard up. Clearing items and setting SelectedItem therefore never triggers a
        // save.
        var previousLoading = _loading;
        _loading = true;
        var decision = LauncherConnectionRuntime.RouteDecision;
        var effective = decision.EffectiveSource;
        SourceSelector.Items.Clear();
        ComboBoxItem? selected = null;
        foreach (var route in LauncherConnectionRoutes.All)
        {
            var measured = FormatProbe(route.Source);
            // Probe text is appended only once results exist or the probe failed, for example
            // "Label · 42 ms".
            var content = LauncherConnectionRuntime.HasProbeResults || _probeFailed
                ? route.Label + " · " + measured
                : route.Label;
            var item = new ComboBoxItem { Content = content, Tag = route.Source };
            AutomationProperties.SetName(item, content);
            SourceSelector.Items.Add(item);
            if (route.Source == effective) selected = item;
        }
        SourceSelector.SelectedItem = selected;
        // Locked while automatic. TrySaveFromControls then keeps the stored ManualSource instead
        // of reading the combo.
        SourceSelector.IsEnabled = !decision.Automatic;
        var hint = decision.Automatic
            ? Text(decision.Measured ? "autoLockedHint" : "autoFallbackHint")
            : string.Empty;
        AutoHint.Text = hint;
        AutoHint.Visibility = decision.Automatic ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetHelpText(SourceSelector, hint);
        _loading = previousLoading;
    }

    /// <summary>
    /// Precedence is failed probe, then no results yet, then a route missing from the results, then
    /// the result state. Available with 42 gives "42 ms".
    /// </summary>
    private string FormatProbe(LauncherConnectionSource source)
    {
        if (_probeFailed) return Text("testUnavailable");
        if (!LauncherConnectionRuntime.HasProbeResults) return Text("testNotRun");
        if (!LauncherConnectionRuntime.LastProbeResults.TryGetValue(source, out var result))
            return Text("testUnavailable");
        return result.State switch
        {
            LauncherProbeState.Available => $"{result.Milliseconds} ms",
            LauncherProbeState.TimedOut => Text("testTimeout"),
            _ => Text("testUnavailable")
        };
    }

    private void UpdateTestStatus()
    {
        // Nothing is shown before ApplyLocalization, so no default-language status appears first.
        if (_text is null || TestStatus is null) return;
        var cancellation = _probeCancellation;
        // A probe whose cancellation was requested counts as not running, even before its task
        // ends.
        if (cancellation is not null && !cancellation.IsCancellationRequested)
        {
            TestStatus.Text = Text("testInProgress");
            TestStatus.Visibility = Visibility.Visible;
            return;
        }
        if (_probeFailed)
        {
            TestStatus.Text = Text("testUnavailable");
            TestStatus.Visibility = Visibility.Visible;
            return;
        }
        if (LauncherConnectionRuntime.HasProbeResults)
        {
            var reachable = LauncherConnectionRuntime.LastProbeResults.Values
                .Count(result => result.State == LauncherProbeState.Available);
            // The reachable count and the route total go in as format arguments, for example 3 of
            // 4 routes available.
            TestStatus.Text = string.Format(
                CultureInfo.CurrentCulture,
                Text("testComplete"),
                reachable,
                LauncherConnectionRoutes.All.Count);
            TestStatus.Visibility = Visibility.Visible;
            return;
        }
        TestStatus.Text = Text("testNotRun");
        TestStatus.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shows or hides the custom proxy panel to match _settings.ProxyMode. It enables the address
    /// controls only in Custom mode.
    /// </summary>
    private void UpdateCustomPanel(bool animated)
    {
        var visible = _settings.ProxyMode == LauncherProxyMode.Custom;
        // Captured before any state changes, so the branches below can tell a first showing from a
        // repeat.
        var wasPresented = _customPanelPresented;
        // Any running show or collapse animation is abandoned. The collapse handler below rechecks
        // state before hiding.
        _proxyStoryboard?.Stop();
        _proxyStoryboard = null;
        HostBox.IsEnabled = PortBox.IsEnabled = ProtocolSelector.IsEnabled = visible;
        UpdateAddressLayout();
        if (visible)
        {
            _customPanelPresented = true;
            CustomPanel.Visibility = Visibility.Visible;
            // It fades in over 180 ms and rises 6 px over 220 ms only on the first showing during
            // an animated change. Otherwise it snaps into place.
            if (!animated || wasPresented || _reduceMotion)
            {
                CustomPanel.Opacity = 1;
                CustomMotion.Y = 0;
                return;
            }
            CustomPanel.Opacity = 0;
            CustomMotion.Y = 6;
            var storyboard = new Storyboard();
            AddEntrance(storyboard, CustomPanel, "Opacity", 0, 1, 0, 180);
            AddEntrance(storyboard, CustomMotion, "Y", 6, 0, 0, 220);
            _proxyStoryboard = storyboard;
            storyboard.Begin();
            return;
        }
        // Hidden and never presented: collapse and reset directly.
        if (!wasPresented)
        {
            CustomPanel.Visibility = Visibility.Collapsed;
            CustomPanel.Opacity = 1;
            CustomMotion.Y = 0;
            return;
        }
        _customPanelPresented = false;
        if (!animated || _reduceMotion)
        {
            CustomPanel.Visibility = Visibility.Collapsed;
            CustomPanel.Opacity = 1;
            CustomMotion.Y = 0;
            return;
        }
        // Stays visible while fading out over 140 ms and lifting 4 px over 160 ms. It collapses
        // only when the animation completes.
        CustomPanel.Visibility = Visibility.Visible;
        CustomPanel.Opacity = 1;
        CustomMotion.Y = 0;
        var collapse = new Storyboard();
        AddEntrance(collapse, CustomPanel, "Opacity", 1, 0, 0, 140);
        AddEntrance(collapse, CustomMotion, "Y", 0, -4, 0, 160);
        collapse.Completed += (_, _) =>
        {
            // Custom may have been picked again before the fade ended. In that case the panel must
            // stay shown.
            if (_settings.ProxyMode != LauncherProxyMode.Custom && !_customPanelPresented)
            {
                CustomPanel.Visibility = Visibility.Collapsed;
                CustomPanel.Opacity = 1;
                CustomMotion.Y = 0;
            }
        };
        _proxyStoryboard = collapse;
        collapse.Begin();
    }

    private void UpdateAddressLayout()
    {
        // Below 500 px the port field moves to a second row spanning both columns, and its column
        // becomes star-sized. Otherwise it sits beside the host in a 116 px column.
        var narrow = ActualWidth < 500;
        Grid.SetRow(PortField, narrow ? 1 : 0);
        Grid.SetColumn(PortField, narrow ? 0 : 1);
        Grid.SetColumnSpan(PortField, narrow ? 2 : 1);
        PortColumn.Width = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(116);
    }

    /// <summary>
    /// Builds the next settings from the controls, applies or saves them, and then redraws
    /// dependent UI. Every change handler funnels here.
    /// </summary>
    private void TrySaveFromControls()
    {
        if (_loading) return;
        // Radios are read in priority order: Custom, then System, then Disabled.
        var mode = CustomRadio.IsChecked == true
            ? LauncherProxyMode.Custom
            : SystemRadio.IsChecked == true ? LauncherProxyMode.System : LauncherProxyMode.Disabled;
        // Index 0, -1 or any unexpected index falls back to Http.
        var protocol = ProtocolSelector.SelectedIndex switch
        {
            1 => LauncherProxyProtocol.Https,
            2 => LauncherProxyProtocol.Socks5,
            _ => LauncherProxyProtocol.Http
        };
        var current = LauncherConnectionRuntime.Settings;
        // The combo is read only while it is enabled, that is in manual mode. Otherwise the stored
        // ManualSource is kept.
        var manual = SourceSelector.IsEnabled && SourceSelector.SelectedItem is ComboBoxItem
        {
            Tag: LauncherConnectionSource selectedSource
        }
            ? selectedSource
            : current.ManualSource;
        var next = current with
        {
            ManualSource = manual,
            AutomaticSource = AutomaticToggle.IsOn,
            ProxyMode = mode,
            ProxyProtocol = protocol,
            ProxyDownloads = DownloadToggle.IsOn,
            ProxyWebsite = WebsiteToggle.IsOn
        };
        // An invalid host or port keeps the previous address, so other changes still save while
        // the error is shown.
        if (mode == LauncherProxyMode.Custom)
        {
            if (LauncherConnectionSettings.TryNormalizeHost(HostBox.Text, out var host) &&
                LauncherConnectionSettings.TryParsePort(PortBox.Text, out var port))
            {
                next = next with { ProxyHost = host, ProxyPort = port };
                InvalidAddress.Visibility = Visibility.Collapsed;
            }
            else
            {
                next = next with { ProxyHost = current.ProxyHost, ProxyPort = current.ProxyPort };
                ShowInvalidAddress();
            }
        }
        else InvalidAddress.Visibility = Visibility.Collapsed;
        // Record value equality compares every property.
        var changed = next != current;
        // Only mode, protocol, host, port and the downloads flag count as transport. ManualSource,
        // AutomaticSource and ProxyWebsite don't invalidate probe results.
        var transportChanged = !HasSameProbeTransport(next, current);
        var hadResults = LauncherConnectionRuntime.HasProbeResults;
        var retainedResults = LauncherConnectionRuntime.LastProbeResults;
        bool saved;
        // When nothing changed, the current settings are still written to the file, so a save
        // failure still surfaces.
        if (changed)
        {
            if (transportChanged)
            {
                // A running probe measured the old route, so it is cancelled and any failure flag
                // is cleared.
                CancelPendingProbe();
                _probeFailed = false;
            }
            saved = LauncherConnectionRuntime.Apply(next);
            // The results captured before Apply are republished with the new settings when the
            // transport is the same.
            if (!transportChanged && hadResults)
                LauncherConnectionRuntime.PublishProbeResults(next, retainedResults);
        }
        else saved = LauncherConnectionFile.Save(current);
        // Reread from the runtime instead of using next, so the local snapshot matches what was
        // applied.
        _settings = LauncherConnectionRuntime.Settings;
        if (!saved)
        {
            SetSaveStatus(Text("saveError"));
        }
        else
        {
            SetSaveStatus(string.Empty);
        }
        UpdateCustomPanel(true);
        RefreshSourceOptions();
        UpdateTestStatus();
    }

    private void SetSaveStatus(string value)
    {
        SaveStatus.Text = value;
        SaveStatus.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Falls back to "zh-CN" until ApplyLocalization has run.
    /// </summary>
    private string Text(string key)
        => LauncherConnectionText.Get(_text?.Language ?? "zh-CN", key);

    /// <summary>
    /// True when two settings would route probe traffic the same way. It decides whether probe
    /// results stay valid.
    /// </summary>
    private static bool HasSameProbeTransport(
        LauncherConnectionSettings left, LauncherConnectionSettings right) =>
        left.ProxyMode == right.ProxyMode
            && left.ProxyProtocol == right.ProxyProtocol
            && left.ProxyHost == right.ProxyHost
            && left.ProxyPort == right.ProxyPort
            && left.ProxyDownloads == right.ProxyDownloads;

    private void Source_Changed(object sender, SelectionChangedEventArgs args)
    {
        // Ignores programmatic rebuilds and selections without a source tag, such as a null
        // SelectedItem after Items.Clear.
        if (_loading || SourceSelector.SelectedItem is not ComboBoxItem
        {
            Tag: LauncherConnectionSource
        }) return;
        TrySaveFromControls();
    }

    /// <summary>
    /// These handlers rely on the _loading check inside TrySaveFromControls.
    /// </summary>
    private void Automatic_Toggled(object sender, RoutedEventArgs args) => TrySaveFromControls();
    private void ProxyMode_Checked(object sender, RoutedEventArgs args) { if (!_loading) TrySaveFromControls(); }
    private void Protocol_Changed(object sender, SelectionChangedEventArgs args) => TrySaveFromControls();

    /// <summary>
    /// Saves only when both host and port parse. While either is invalid the error shows and
    /// nothing is stored, so a half-typed port isn't persisted.
    /// </summary>
    private void Address_TextChanged(object sender, TextChangedEventArgs args)
    {
        if (_loading || _settings.ProxyMode != LauncherProxyMode.Custom) return;
        if (LauncherConnectionSettings.TryNormalizeHost(HostBox.Text, out _) &&
            LauncherConnectionSettings.TryParsePort(PortBox.Text, out _))
        {
            InvalidAddress.Visibility = Visibility.Collapsed;
            TrySaveFromControls();
        }
        else ShowInvalidAddress();
    }

    /// <summary>
    /// Re-shows the error when focus leaves a field with invalid input, even if _loading suppressed
    /// the TextChanged check.
    /// </summary>
    private void Address_LostFocus(object sender, RoutedEventArgs args)
    {
        if (_settings.ProxyMode == LauncherProxyMode.Custom &&
            (!LauncherConnectionSettings.TryNormalizeHost(HostBox.Text, out _) ||
             !LauncherConnectionSettings.TryParsePort(PortBox.Text, out _)))
            ShowInvalidAddress();
    }

    private void Download_Toggled(object sender, RoutedEventArgs args) => TrySaveFromControls();
    private void Website_Toggled(object sender, RoutedEventArgs args) => TrySaveFromControls();
    private void Latency_Click(object sender, RoutedEventArgs args) => StartLatencyProbe();

    private void StartLatencyProbe()
    {
        // A no-op while any probe is tracked, including one whose cancellation is requested but
        // whose task hasn't finished.
        if (_probeCancellation is not null) return;
        var cancellation = new CancellationTokenSource();
        // This snapshot is compared against the runtime settings when the probe ends, to detect a
        // transport change during the probe.
        var measuredSettings = _settings;
        _probeCancellation = cancellation;
        _probeFailed = false;
        LatencyButton.IsEnabled = false;
        UpdateTestStatus();
        _probeTask = RunLatencyProbeAsync(cancellation, measuredSettings);
    }

    private async Task RunLatencyProbeAsync(
        CancellationTokenSource cancellation,
        LauncherConnectionSettings measuredSettings)
    {
        try
        {
            var results = await LauncherConnectionRoutes.ProbeAsync(
                measuredSettings, cancellation.Token);
            var current = LauncherConnectionRuntime.Settings;
            // Stale results are dropped. Kept results are published against the current settings,
            // not the snapshot.
            if (cancellation.IsCancellationRequested || !HasSameProbeTransport(current, measuredSettings))
                return;
            LauncherConnectionRuntime.PublishProbeResults(current, results);
            RefreshSourceOptions();
            UpdateTestStatus();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            // A failure is recorded only if the probe is still current and its transport still
            // applies.
            if (!cancellation.IsCancellationRequested &&
                HasSameProbeTransport(LauncherConnectionRuntime.Settings, measuredSettings))
            {
                _probeFailed = true;
                RefreshSourceOptions();
            }
        }
        finally
        {
            // Shared state is cleared only if this probe still owns the slot. Its own token source
            // is always disposed.
            if (ReferenceEquals(_probeCancellation, cancellation))
            {
                _probeCancellation = null;
                _probeTask = Task.CompletedTask;
                LatencyButton.IsEnabled = true;
                UpdateTestStatus();
            }
            cancellation.Dispose();
        }
    }

    private void ShowInvalidAddress()
    {
        InvalidAddress.Text = Text("proxyInvalid");
        InvalidAddress.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Adds an ease-out DoubleAnimation from one value to another on the named property, such as
    /// "Opacity" or "Y". Delay and duration are in milliseconds.
    /// </summary>
    private static void AddEntrance(Storyboard storyboard, DependencyObject target,
        string property, double from, double to, int delay, int duration)
    {
        var animation = new DoubleAnimation
        {
            From = from,
            To = to,
            BeginTime = TimeSpan.FromMilliseconds(delay),
            Duration = TimeSpan.FromMilliseconds(duration),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        storyboard.Children.Add(animation);
    }
}
