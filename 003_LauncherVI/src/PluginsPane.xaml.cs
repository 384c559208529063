/*
 * Builds the plugin management pane: one card per plugin that the attached host reports, each with
 * an enable switch, a remove button and a flyout holding the plugin's typed settings plus folder,
 * enable and reload actions. Text, palette and host arrive through ApplyLocalization, ApplyPalette
 * and AttachHost, and each of these ends with Refresh, which throws away every card and rebuilds
 * the list from the host's current plugins. Controls created in code are kept as focus stops so
 * FocusStops can give keyboard navigation one ordered list, and each button among them is
 * announced through FocusButtonCreated and FocusButtonRemoved. Every user change goes to the host
 * first; the pane then sets a status line, raises SoundRequested with a cue name and raises
 * PluginsChanged so the owner can react. The _busy and _syncingPermissions flags stop handlers
 * from acting while the pane itself is changing control state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LauncherVI.Engine;
using LauncherVI.Plugins;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace LauncherVI;

public sealed partial class PluginsPane : UserControl
{
    private LauncherText? _textSource;
    /// <summary>
    /// Returns the key unchanged until ApplyLocalization supplies a real lookup, so labels built
    /// before then show their keys.
    /// </summary>
    private Func<string, string> _text = key => key;
    private LauncherPluginHost? _host;
    /// <summary>
    /// Controls created for the current cards; Refresh announces the buttons among them as removed,
    /// clears the list and refills it while rebuilding the cards.
    /// </summary>
    private readonly List<Control> _focusStops = new();
    /// <summary>
    /// True only while a row switch is calling the host's SetEnabled; controls built while it is
    /// set start disabled, and row switch handlers return early.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True while SyncPermissions copies host state into the permission switches, so the Toggled
    /// events raised by those assignments are not written back to the host.
    /// </summary>
    private bool _syncingPermissions;
    /// <summary>
    /// The brushes passed to ApplyPalette, used for everything built in code; they stay transparent
    /// until a palette arrives.
    /// </summary>
    private Brush _cardBrush = new SolidColorBrush(Colors.Transparent);
    private Brush _lineBrush = new SolidColorBrush(Colors.Transparent);
    private Brush _textBrush = new SolidColorBrush(Colors.Transparent);
    private Brush _mutedBrush = new SolidColorBrush(Colors.Transparent);
    private Brush _accentBrush = new SolidColorBrush(Colors.Transparent);
    private Brush _softBrush = new SolidColorBrush(Colors.Transparent);

    /// <summary>
    /// Raised after an action that may have changed the host's plugins, permissions or settings, so
    /// the owner can refresh anything that depends on them.
    /// </summary>
    internal event EventHandler? PluginsChanged;
    /// <summary>
    /// Carries a cue name; this pane only sends "toggle", "selected" and "back".
    /// </summary>
    internal event EventHandler<string?>? SoundRequested;
    /// <summary>
    /// Let the owner track the buttons that each Refresh creates and throws away.
    /// </summary>
    internal event Action<Button>? FocusButtonCreated;
    internal event Action<Button>? FocusButtonRemoved;
    internal Button InstallButtonControl => InstallButton;
    internal Button OpenFolderButtonControl => OpenFolderButton;

    public PluginsPane() => InitializeComponent();

    internal void ApplyLocalization(LauncherText text)
    {
        // Kept so UiLanguage can choose localized labels from plugin setting schemas.
        _textSource = text;
        _text = text.Get;
        HeadingText.Text = _text("pluginsHeading");
        HintText.Text = _text("pluginsHint");
        InstallButton.Content = _text("pluginsInstall");
        OpenFolderButton.Content = _text("pluginsOpenFolder");
        EmptyText.Text = _text("pluginsEmpty");
        PermissionsHeading.Text = _text("pluginsPermissionsHeading");
        PermissionsHint.Text = _text("pluginsPermissionsHint");
        AllowModsToggle.Header = _text("pluginsAllowMods");
        AllowThemeToggle.Header = _text("pluginsAllowTheme");
        AllowStorageToggle.Header = _text("pluginsAllowStorage");
        // Rebuilds the cards so text written in code also takes the new strings.
        Refresh();
    }

    internal void ApplyPalette(
        Brush card, Brush line, Brush text, Brush muted, Brush accent, Brush soft)
    {
        // Kept for controls built in code from now on; the existing cards pick them up through the
        // Refresh at the end.
        _cardBrush = card;
        _lineBrush = line;
        _textBrush = text;
        _mutedBrush = muted;
        _accentBrush = accent;
        _softBrush = soft;
        ((SolidColorBrush)Resources["PluginCardBrush"]).Color = ((SolidColorBrush)card).Color;
        ((SolidColorBrush)Resources["PluginLineBrush"]).Color = ((SolidColorBrush)line).Color;
        ((SolidColorBrush)Resources["PluginTextBrush"]).Color = ((SolidColorBrush)text).Color;
        ((SolidColorBrush)Resources["PluginMutedBrush"]).Color = ((SolidColorBrush)muted).Color;
        ((SolidColorBrush)Resources["PluginAccentBrush"]).Color = ((SolidColorBrush)accent).Color;
        ((SolidColorBrush)Resources["PluginAccentSoftBrush"]).Color = ((SolidColorBrush)soft).Color;
        // Up to here, each argument and each named resource must be a SolidColorBrush or the casts
        // throw. Setting Color on the shared resource brushes changes them in place, so XAML
        // elements bound to them recolor without being reassigned.
        Refresh();
    }

    internal void AttachHost(LauncherPluginHost host)
    {
        _host = host;
        Refresh();
    }

    /// <summary>
    /// Tears down and rebuilds every card, so any code-built control reference held elsewhere goes
    /// stale after each call.
    /// </summary>
    internal void Refresh()
    {
        // Returns without doing anything when the named list element is null.
        if (PluginList is null)
        {
            return;
        }
        // Removal is announced before the list is cleared, so the owner can drop these buttons
        // while it still knows which ones they are.
        foreach (Button button in _focusStops.OfType<Button>())
        {
            FocusButtonRemoved?.Invoke(button);
        }
        PluginList.Children.Clear();
        _focusStops.Clear();
        // With no host attached the list counts as empty, so only the empty-state text shows.
        IReadOnlyList<LoadedPlugin> plugins = _host?.Plugins ?? Array.Empty<LoadedPlugin>();
        EmptyText.Visibility = plugins.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Permission switches are resynced on each rebuild, so they follow host state even when
        // another action changed it.
        SyncPermissions();
        foreach (LoadedPlugin plugin in plugins)
        {
            PluginList.Children.Add(BuildRow(plugin));
        }
    }

    /// <summary>
    /// The fixed controls come first in layout order, then the card controls in creation order.
    /// Hidden or disabled ones, such as the collapsed remove button of a built-in plugin, are
    /// dropped, and Distinct keeps only the first occurrence of a repeated control.
    /// </summary>
    internal Control[] FocusStops()
    {
        List<Control> stops =
            new() { InstallButton, OpenFolderButton, AllowModsToggle, AllowThemeToggle, AllowStorageToggle };
        stops.AddRange(_focusStops);
        return stops
            .Where(control => control.Visibility == Visibility.Visible && control.IsEnabled)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Returns its argument so a control can be registered inline while it is constructed.
    /// </summary>
    private T RegisterFocusStop<T>(T control) where T : Control
    {
        _focusStops.Add(control);
        if (control is Button button)
        {
            FocusButtonCreated?.Invoke(button);
        }
        return control;
    }

    private void SyncPermissions()
    {
        if (_host is null)
        {
            return;
        }
        // The flag is cleared in finally, so one failed read from the host cannot leave every
        // later user toggle being ignored.
        _syncingPermissions = true;
        try
        {
            AllowModsToggle.IsOn = _host.AllowMods;
            AllowThemeToggle.IsOn = _host.AllowThemeOverrides;
            AllowStorageToggle.IsOn = _host.AllowStorage;
        }
        finally
        {
            _syncingPermissions = false;
        }
    }

    /// <summary>
    /// The null-forgiving _host is reached only after ApplyPermission has already returned on a
    /// missing host.
    /// </summary>
    private void AllowModsToggle_Toggled(object sender, RoutedEventArgs args) => ApplyPermission(
        AllowModsToggle.IsOn, "pluginsModsPermissionChanged", value => _host!.SetAllowMods(value));

    private void AllowThemeToggle_Toggled(object sender, RoutedEventArgs args) => ApplyPermission(
        AllowThemeToggle.IsOn, "pluginsThemePermissionChanged", value => _host!.SetAllowThemeOverrides(value));

    private void AllowStorageToggle_Toggled(object sender, RoutedEventArgs args) => ApplyPermission(
        AllowStorageToggle.IsOn, "pluginsStoragePermissionChanged", value => _host!.SetAllowStorage(value));

    /// <summary>
    /// Runs in a fixed order: sound cue, host setter, status text, then PluginsChanged. Nothing
    /// happens while switches are being synced or when no host is attached.
    /// </summary>
    private void ApplyPermission(bool value, string statusKey, Action<bool> apply)
    {
        if (_syncingPermissions || _host is null)
        {
            return;
        }
        SoundRequested?.Invoke(this, "toggle");
        apply(value);
        StatusText.Text = _text(statusKey);
        PluginsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Builds one card: a star-width column holding name, subtitle, mod count, description and
    /// state, and an auto-width column holding the more button, enable switch and remove button.
    /// </summary>
    private FrameworkElement BuildRow(LoadedPlugin plugin)
    {
        PluginManifest manifest = plugin.Manifest;
        // An empty manifest name falls back to the id for the title and for every accessible name
        // built from it.
        string displayName = manifest.Name.Length > 0 ? manifest.Name : manifest.Id;
        Border card = new()
        {
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = _lineBrush,
            Background = _cardBrush,
        };
        Grid row = new() { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel textStack = new() { Spacing = 3 };
        textStack.Children.Add(new TextBlock
        {
            Text = displayName,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = _textBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        });
        // Example: id "clock" with an empty version, no author and a built-in plugin gives "clock
        // · v1.0.0 · " followed by the built-in badge text.
        string subtitle = string.Format(
            CultureInfo.CurrentCulture,
            "{0} · v{1}",
            manifest.Id,
            manifest.Version.Length > 0 ? manifest.Version : "1.0.0");
        if (manifest.Author.Length > 0)
        {
            subtitle += " · " + manifest.Author;
        }
        if (plugin.IsBuiltIn)
        {
            subtitle += " · " + _text("pluginsBuiltInBadge");
        }
        textStack.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 11,
            Foreground = _mutedBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        });
        // The count is shown only when the manifest declares mods; the localized format receives
        // it as argument {0}.
        if (manifest.Mods.Count > 0)
        {
            textStack.Children.Add(new TextBlock
            {
                Text = string.Format(
                    CultureInfo.CurrentCulture,
                    _text("pluginsModCountFormat"),
                    manifest.Mods.Count),
                FontSize = 11,
                Foreground = _accentBrush,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
            });
        }
        if (manifest.Description.Length > 0)
        {
            textStack.Children.Add(new TextBlock
            {
                Text = manifest.Description,
                FontSize = 11,
                Foreground = _mutedBrush,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        // The state line uses the accent brush for enabled plugins and the muted brush otherwise.
        textStack.Children.Add(new TextBlock
        {
            Text = DescribeState(plugin),
            FontSize = 11,
            Foreground = plugin.Enabled ? _accentBrush : _mutedBrush,
            TextWrapping = TextWrapping.Wrap,
        });
        row.Children.Add(textStack);
        StackPanel movement =
            new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // Registered as a focus stop before the more button and remove button, so its place in
        // FocusStops comes before theirs even though it appears between them on screen.
        ToggleSwitch toggle = RegisterFocusStop(new ToggleSwitch
        {
            IsOn = plugin.Enabled,
            MinWidth = 0,
            OnContent = string.Empty,
            OffContent = string.Empty,
            IsEnabled = !_busy,
        });
        AutomationProperties.SetAutomationId(toggle, "PluginToggle_" + manifest.Id);
        AutomationProperties.SetName(
            toggle,
            string.Format(CultureInfo.CurrentCulture, _text("pluginsToggle"), displayName));
        // The handlers use this local id string instead of reaching back into the manifest.
        string pluginId = manifest.Id;
        toggle.Toggled += (_, _) =>
        {
            // The _busy check ignores any Toggled event raised while a SetEnabled call is still in
            // progress.
            if (_busy || _host is null)
            {
                return;
            }
            SoundRequested?.Invoke(this, "toggle");
            _busy = true;
            try
            {
                // The status shows the switch's new position only when the host reports success;
                // otherwise it shows the failure text.
                bool applied = _host.SetEnabled(pluginId, toggle.IsOn);
                StatusText.Text = applied
                    ? toggle.IsOn ? _text("pluginsEnabled") : _text("pluginsDisabled")
                    : _text("pluginsToggleFailed");
            }
            finally
            {
                _busy = false;
            }
            // Runs after _busy is cleared so the rebuilt controls start enabled; the rebuild also
            // redraws this switch from host state, replacing the position the user left it in.
            Refresh();
            PluginsChanged?.Invoke(this, EventArgs.Empty);
        };
        movement.Children.Add(RegisterFocusStop(BuildMoreButton(plugin, displayName)));
        movement.Children.Add(toggle);
        // Collapsed for built-in plugins, which also keeps it out of FocusStops.
        Button removeButton = RegisterFocusStop(new Button
        {
            Content = _text("pluginsRemove"),
            MinHeight = 30,
            Padding = new Thickness(10, 3, 10, 3),
            FontSize = 11,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(0),
            Background = _softBrush,
            Foreground = _accentBrush,
            IsEnabled = !_busy,
            Visibility = plugin.IsBuiltIn ? Visibility.Collapsed : Visibility.Visible,
        });
        AutomationProperties.SetAutomationId(removeButton, "PluginRemove_" + manifest.Id);
        // The accessible name formats the same key as the button label, with the display name as
        // argument {0}.
        AutomationProperties.SetName(
            removeButton,
            string.Format(CultureInfo.CurrentCulture, _text("pluginsRemove"), displayName));
        // An exception escaping an async void handler would reach the dispatcher, so everything
        // after the sound cue is caught and shown in the status line.
        removeButton.Click += async (_, _) =>
        {
            SoundRequested?.Invoke(this, "selected");
            try
            {
                // Without a host, or when the user cancels the dialog, nothing is removed or
                // refreshed.
                if (_host is null || !await ConfirmRemoveAsync(_host, displayName))
                {
                    return;
                }
                (bool ok, string message) = _host.Remove(pluginId);
                // The host's own message is shown whether removal succeeded or not, and the list
                // is rebuilt either way.
                StatusText.Text = message;
                Refresh();
                PluginsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                StatusText.Text = exception.Message;
            }
        };
        movement.Children.Add(removeButton);
        Grid.SetColumn(movement, 1);
        row.Children.Add(movement);
        card.Child = row;
        LauncherCornerStyle.Sweep(card);
        return card;
    }

    /// <summary>
    /// Used to choose labels in plugin setting schemas; falls back to "zh-CN" until localization
    /// has been applied.
    /// </summary>
    private string UiLanguage => _textSource?.Language ?? "zh-CN";

    private Button BuildMoreButton(LoadedPlugin plugin, string displayName)
    {
        Button button = new()
        {
            Content = new FontIcon
            {
                Glyph = "\uE712",
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 15,
            },
            Width = 34,
            Height = 30,
            Padding = new Thickness(0),
            MinWidth = 0,
            BorderThickness = new Thickness(0),
            Background = _softBrush,
            Foreground = _accentBrush,
            IsEnabled = !_busy,
        };
        AutomationProperties.SetAutomationId(button, "PluginsMore_" + plugin.Manifest.Id);
        AutomationProperties.SetName(
            button,
            string.Format(CultureInfo.CurrentCulture, _text("pluginsMore"), displayName));
        // The flyout content is rebuilt on every Opening, so settings, labels and the enable
        // action reflect the state at the moment it opens.
        Flyout flyout = new() { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        flyout.Opening += (_, _) => flyout.Content = BuildMoreMenu(plugin, displayName);
        // Runs on Opened, once the freshly built content is in the visual tree.
        flyout.Opened += (_, _) => LauncherCornerStyle.Sweep(flyout.Content!);
        button.Flyout = flyout;
        button.Click += (_, _) => SoundRequested?.Invoke(this, "selected");
        return button;
    }

    /// <summary>
    /// Builds the flyout body: a title, a section heading from the schema in the UI language (or a
    /// generic label), one row per usable field or an empty message, a divider, and three actions.
    /// </summary>
    private FrameworkElement BuildMoreMenu(LoadedPlugin plugin, string displayName)
    {
        StackPanel panel = new() { Spacing = 8, MinWidth = 264, MaxWidth = 340 };
        panel.Children.Add(new TextBlock
        {
            Text = displayName,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = _textBrush,
            TextWrapping = TextWrapping.Wrap,
        });
        PluginSettingsSection? schema = plugin.Manifest.Settings;
        List<PluginSettingDefinition> fields = schema?.UsableFields() ?? new List<PluginSettingDefinition>();
        string sectionTitle = schema?.TitleFor(UiLanguage) ?? string.Empty;
        panel.Children.Add(new TextBlock
        {
            Text = sectionTitle.Length > 0 ? sectionTitle : _text("pluginsSettings"),
            FontSize = 11,
            Foreground = _mutedBrush,
            TextWrapping = TextWrapping.Wrap,
        });
        // One status line shared by all field rows of this menu, so it always shows the result of
        // the most recent write; it is added only when fields exist.
        TextBlock fieldStatus = new()
        {
            Text = string.Empty,
            FontSize = 11,
            Foreground = _accentBrush,
            TextWrapping = TextWrapping.Wrap,
        };
        if (fields.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = _text("pluginsSettingsEmpty"),
                FontSize = 12,
                Foreground = _mutedBrush,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        else
        {
            foreach (PluginSettingDefinition field in fields)
            {
                panel.Children.Add(BuildSettingRow(plugin, field, fieldStatus));
            }
            panel.Children.Add(fieldStatus);
        }
        panel.Children.Add(new Border
        {
            Height = 1,
            Background = _lineBrush,
            Margin = new Thickness(0, 2, 0, 2),
        });
        panel.Children.Add(BuildMenuAction(_text("pluginsOpenFolder"), () => OpenPluginFolder(plugin)));
        // Read once when the menu is built; because the menu is rebuilt on every opening, the
        // label and the action always agree.
        bool enabled = plugin.Enabled;
        panel.Children.Add(BuildMenuAction(
            enabled ? _text("pluginsDisableAction") : _text("pluginsEnableAction"),
            () => TogglePlugin(plugin, !enabled)));
        panel.Children.Add(BuildMenuAction(_text("pluginsReload"), () => ReloadPlugin(plugin)));
        LauncherCornerStyle.Sweep(panel);
        return panel;
    }

    /// <summary>
    /// Builds a full-width action button for the menu. Exceptions thrown by the action are shown in
    /// the status line instead of escaping the click handler.
    /// </summary>
    private Button BuildMenuAction(string label, Action action)
    {
        Button button = new()
        {
            Content = label,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            MinHeight = 30,
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 12,
            BorderThickness = new Thickness(0),
            Background = _softBrush,
            Foreground = _accentBrush,
        };
        button.Click += (_, _) =>
        {
            SoundRequested?.Invoke(this, "selected");
            try
            {
                action();
            }
            catch (Exception exception)
            {
                StatusText.Text = exception.Message;
            }
        };
        return button;
    }

    /// <summary>
    /// Creates the folder if it is missing so there is always something to reveal. Only IO and
    /// access errors are caught here; others reach the catch in BuildMenuAction.
    /// </summary>
    private void OpenPluginFolder(LoadedPlugin plugin)
    {
        string folder = plugin.Folder;
        try
        {
            Directory.CreateDirectory(folder);
            LauncherPaths.RevealInExplorer(folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = exception.Message;
        }
    }

    /// <summary>
    /// Does the same work as the row switch but sets an explicit target state and does not touch
    /// _busy.
    /// </summary>
    private void TogglePlugin(LoadedPlugin plugin, bool enabled)
    {
        if (_host is null)
        {
            return;
        }
        SoundRequested?.Invoke(this, "toggle");
        StatusText.Text = _host.SetEnabled(plugin.Manifest.Id, enabled)
            ? enabled ? _text("pluginsEnabled") : _text("pluginsDisabled")
            : _text("pluginsToggleFailed");
        Refresh();
        PluginsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The list is always rebuilt, but PluginsChanged is raised only when the host reports a
    /// successful reload; a failure reuses the toggle failure text.
    /// </summary>
    private void ReloadPlugin(LoadedPlugin plugin)
    {
        if (_host is null)
        {
            return;
        }
        bool reloaded = _host.Reload(plugin.Manifest.Id);
        StatusText.Text = reloaded ? _text("pluginsReloaded") : _text("pluginsToggleFailed");
        Refresh();
        if (reloaded)
        {
            PluginsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>One typed control, written to the shared settings file on user input only.</summary>
    private FrameworkElement BuildSettingRow(
        LoadedPlugin plugin, PluginSettingDefinition field, TextBlock status)
    {
        // The stored value is read with the field's default text as fallback, and the default is
        // also used when no host is attached.
        string language = UiLanguage;
        string current =
            _host?.SettingsFor(plugin.Manifest.Id).Get(field.Key, field.DefaultText())
            ?? field.DefaultText();
        StackPanel row = new() { Spacing = 4 };
        row.Children.Add(new TextBlock
        {
            Text = field.LabelFor(language),
            FontSize = 12,
            Foreground = _textBrush,
            TextWrapping = TextWrapping.Wrap,
        });
        row.Children.Add(BuildSettingControl(plugin, field, current, status, language));
        string hint = field.HintFor(language);
        if (hint.Length > 0)
        {
            row.Children.Add(new TextBlock
            {
                Text = hint,
                FontSize = 11,
                Foreground = _mutedBrush,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        return row;
    }

    /// <summary>
    /// Chooses a control by the field's normalized type, and any other type gets a text box. Every
    /// control writes through push, which Dedup seeds with the current value, so only a value that
    /// differs from the last one written reaches WriteSetting.
    /// </summary>
    private FrameworkElement BuildSettingControl(
        LoadedPlugin plugin,
        PluginSettingDefinition field,
        string current,
        TextBlock status,
        string language)
    {
        string automationId = "PluginSetting_" + plugin.Manifest.Id + "_" + field.Key;
        bool interactive = !_busy;
        Action<string> push = Dedup(current, value => WriteSetting(plugin, field, value, status));
        switch (field.NormalizedType)
        {
            case "bool":
                ToggleSwitch toggle = new()
                {
                    IsOn = string.Equals(current, "true", StringComparison.OrdinalIgnoreCase),
                    OnContent = string.Empty,
                    OffContent = string.Empty,
                    MinWidth = 0,
                    IsEnabled = interactive,
                };
                AutomationProperties.SetAutomationId(toggle, automationId);
                toggle.Toggled += (_, _) => push(toggle.IsOn ? "true" : "false");
                return toggle;
            case "number":
                // Parsed with the invariant culture to match the way values are written below;
                // text that cannot be parsed starts the box at 0.
                double value = double.TryParse(
                    current, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 0;
                NumberBox number = new()
                {
                    MinWidth = 150,
                    IsEnabled = interactive,
                    SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                    SmallChange = field.Step is > 0 ? field.Step.Value : 1,
                };
                // Minimum is set only when there is no maximum or it does not exceed it. For Min
                // 10 and Max 5, only Maximum 5 is set, which also keeps Math.Clamp below from
                // throwing, since it rejects a minimum above the maximum.
                if (field.Min is { } min && (field.Max is not { } max || min <= max))
                {
                    number.Minimum = min;
                }
                if (field.Max is { } ceiling)
                {
                    number.Maximum = ceiling;
                }
                // Example: a stored "250" with Max 100 displays as 100. The handler is attached
                // after this assignment, so the clamped value is not written until the user
                // changes it.
                number.Value = Math.Clamp(value, number.Minimum, number.Maximum);
                AutomationProperties.SetAutomationId(number, automationId);
                number.ValueChanged += (_, args) =>
                {
                    // An empty box reports NaN, and that is never written.
                    if (double.IsNaN(args.NewValue))
                    {
                        return;
                    }
                    // Writes up to three decimals with invariant formatting: 2.5 becomes "2.5" and
                    // 1.23456 becomes "1.235".
                    push(args.NewValue.ToString("0.###", CultureInfo.InvariantCulture));
                };
                return number;
            case "enum":
                ComboBox combo = new() { MinWidth = 170, IsEnabled = interactive };
                AutomationProperties.SetAutomationId(combo, automationId);
                // Selects the first option whose value matches the stored text exactly; null
                // options are skipped and do not advance the index.
                int selected = -1;
                int index = 0;
                foreach (PluginSettingOption option in field.Options ?? new List<PluginSettingOption>())
                {
                    if (option is null)
                    {
                        continue;
                    }
                    combo.Items.Add(new ComboBoxItem { Content = option.LabelFor(language), Tag = option.Value });
                    if (selected < 0 && string.Equals(option.Value, current, StringComparison.Ordinal))
                    {
                        selected = index;
                    }
                    index += 1;
                }
                // When there are no options at all, the box stays empty with nothing selected.
                if (selected < 0 && combo.Items.Count > 0)
                {
                    // The stored value falls outside the options; surface it rather than hide it.
                    combo.Items.Insert(0, new ComboBoxItem { Content = current, Tag = current });
                    selected = 0;
                }
                // The selection is set before SelectionChanged is subscribed, so the initial
                // selection does not write anything.
                combo.SelectedIndex = selected;
                combo.SelectionChanged += (_, _) =>
                {
                    // Items whose Tag is not a string, such as an option with a null value, never
                    // trigger a write.
                    if (combo.SelectedItem is ComboBoxItem { Tag: string chosen })
                    {
                        push(chosen);
                    }
                };
                return combo;
            default:
                TextBox text = new() { Text = current, MinWidth = 190, IsEnabled = interactive };
                text.TextWrapping = TextWrapping.Wrap;
                AutomationProperties.SetAutomationId(text, automationId);
                // Written on blur, never per keystroke: a half-typed path is not saved state.
                text.LostFocus += (_, _) => push(text.Text);
                return text;
        }
    }

    /// <summary>Fires only on an actual change, so an event raised while a control is set up
    /// never writes the untouched value straight to disk.</summary>
    private static Action<string> Dedup(string initial, Action<string> write)
    {
        // Each control gets its own last value, updated before the write. Example with initial
        // "a": "a" is skipped, "b" is written, "b" again is skipped, "a" is written. Because last
        // changes even when the write fails, repeating a failed value is not retried.
        string last = initial;
        return value =>
        {
            if (string.Equals(value, last, StringComparison.Ordinal))
            {
                return;
            }
            last = value;
            write(value);
        };
    }

    /// <summary>
    /// Sets the value, saves, then notifies the host, so the notification only follows a successful
    /// save. IO, access and argument errors turn the shared status line muted with the message;
    /// other exceptions propagate to the control's event.
    /// </summary>
    private void WriteSetting(
        LoadedPlugin plugin, PluginSettingDefinition field, string value, TextBlock status)
    {
        if (_host is null)
        {
            return;
        }
        try
        {
            IPluginSettings settings = _host.SettingsFor(plugin.Manifest.Id);
            settings.Set(field.Key, value);
            settings.Save();
            _host.NotifySettingsChanged(plugin.Manifest.Id);
            status.Text = _text("pluginsSettingsSaved");
            status.Foreground = _accentBrush;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            status.Text = exception.Message;
            status.Foreground = _mutedBrush;
        }
    }

    /// <summary>
    /// Picks one state line in priority order: user-disabled, then not enabled (failed with its
    /// error, or inactive), then the overlay or surface label, and otherwise the active format with
    /// widget and command counts as arguments {0} and {1}. The overlay label wins over the surface
    /// label.
    /// </summary>
    private string DescribeState(LoadedPlugin plugin)
    {
        string extras = plugin.OverlayProvider is not null || plugin.Manifest.Overlay
            ? _text("pluginsStateOverlay")
            : plugin.SurfaceProvider is not null
            ? _text("pluginsStateSurface")
            : string.Empty;
        string state;
        if (plugin.UserDisabled)
        {
            state = _text("pluginsStateDisabled");
        }
        else if (!plugin.Enabled)
        {
            state = plugin.Error.Length > 0
                ? string.Format(CultureInfo.CurrentCulture, _text("pluginsStateFailed"), plugin.Error)
                : _text("pluginsStateInactive");
        }
        else if (extras.Length > 0)
        {
            state = extras;
        }
        else
        {
            state = string.Format(
                CultureInfo.CurrentCulture,
                _text("pluginsStateActive"),
                plugin.CodeWidgets.Count + plugin.DeclarativeWidgets.Count,
                plugin.Commands.Count);
        }
        // The extra label is appended unless it already is the state; a user-disabled overlay
        // plugin reads as the disabled text, " · ", then the overlay text.
        return extras.Length > 0 && state != extras ? state + " · " + extras : state;
    }

    /// <summary>
    /// Returns true without asking when the skip preference is set or when the pane has no XamlRoot
    /// to host a dialog.
    /// </summary>
    private async Task<bool> ConfirmRemoveAsync(LauncherPluginHost host, string pluginName)
    {
        if (host.GetPreference(LauncherPluginHost.SkipRemoveWarningKey, false))
        {
            return true;
        }
        if (XamlRoot is null)
        {
            return true;
        }
        CheckBox dontAsk = new() { Content = _text("pluginsRemoveDontAsk"), FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };
        StackPanel body = new() { Spacing = 8 };
        body.Children.Add(new TextBlock
        {
            Text = string.Format(CultureInfo.CurrentCulture, _text("pluginsRemoveBody"), pluginName),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
        });
        body.Children.Add(dontAsk);
        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = _text("pluginsRemoveTitle"),
            Content = body,
            PrimaryButtonText = _text("pluginsRemove"),
            CloseButtonText = _text("cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        ContentDialogResult result;
        try
        {
            result = await dialog.ShowAsync();
        }
        catch (Exception exception)
        {
            // ContentDialog.ShowAsync throws if another dialog is already open; any such failure
            // is shown and counts as a cancel.
            StatusText.Text = exception.Message;
            return false;
        }
        if (result != ContentDialogResult.Primary)
        {
            SoundRequested?.Invoke(this, "back");
            return false;
        }
        // The skip preference is stored only when the user both checked the box and confirmed the
        // removal.
        if (dontAsk.IsChecked == true)
        {
            host.SetPreference(LauncherPluginHost.SkipRemoveWarningKey, true);
        }
        return true;
    }

    /// <summary>
    /// Async void handler, so every exception from the install flow is caught and shown here.
    /// </summary>
    private async void InstallButton_Click(object sender, RoutedEventArgs args)
    {
        SoundRequested?.Invoke(this, "selected");
        try
        {
            await InstallAsync();
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
    }

    /// <summary>
    /// Lets the user pick a folder and passes its path to the host's Install, showing the host's
    /// message; the list is rebuilt and PluginsChanged raised whatever the result.
    /// </summary>
    private async Task InstallAsync()
    {
        var picker = new FolderPicker
        {
            SuggestedStartLocation = PickerLocationId.ComputerFolder,
        };
        picker.FileTypeFilter.Add("*");
        // A desktop app's picker needs an owner window handle; initialization is skipped when no
        // handle is available.
        nint window = App.MainWindowHandle();
        if (window != nint.Zero)
        {
            InitializeWithWindow.Initialize(picker, window);
        }
        Windows.Storage.StorageFolder? folder;
        try
        {
            folder = await picker.PickSingleFolderAsync();
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException)
        {
            StatusText.Text = exception.Message;
            return;
        }
        // A cancelled picker returns null, and nothing further happens.
        if (folder is null || _host is null)
        {
            return;
        }
        string message = _host.Install(folder.Path).message;
        StatusText.Text = message;
        Refresh();
        PluginsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Opens the shared plugin root rather than a single plugin's folder, creating it first when
    /// missing.
    /// </summary>
    private void OpenFolderButton_Click(object sender, RoutedEventArgs args)
    {
        SoundRequested?.Invoke(this, "selected");
        try
        {
            string root = LauncherPluginHost.PluginRootForManagement();
            Directory.CreateDirectory(root);
            LauncherPaths.RevealInExplorer(root);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = exception.Message;
        }
    }
}
