/*
 * Shows the mods tracked by the workshop registry as cards grouped by target repository, with
 * actions to switch each one on or off, open its folders or uninstall it. It can also import a
 * local .zip or .dll into repositories chosen in a dialog, and it lists the contents of a mods
 * folder picked from a combo box. Refresh is the central path: it rebuilds the folder choices,
 * then the mod cards, then the folder listing. Localization, palette changes, the toggles and
 * every action call it again. Cards capture brushes and text when they are built, so a re-render
 * is how new settings reach them. Buttons made for the cards are reported to the host through the
 * focus events, and mod changes through ModsChanged.
 */
using LauncherVI.Engine;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Windows.UI;

namespace LauncherVI;

public sealed partial class ModsPane : UserControl
{
    /// <summary>
    /// Action buttons on the current mod cards. Each is announced through FocusButtonCreated when
    /// made and through FocusButtonRemoved before the next re-render drops it.
    /// </summary>
    private readonly List<Button> _dynamicButtons = new();
    /// <summary>
    /// Toggle switches on the current cards. FocusStops includes them, but unlike the buttons they
    /// are not announced through the focus events.
    /// </summary>
    private readonly List<Control> _dynamicToggles = new();
    /// <summary>
    /// Backs FolderComboBox: item i in the combo box is the label of entry i here, and
    /// SelectedFolder relies on that match.
    /// </summary>
    private readonly List<ModFolderOption> _folders = new();
    /// <summary>
    /// True while RebuildFolderOptions fills the combo box, so FolderComboBox_SelectionChanged
    /// ignores those changes and plays no sound.
    /// </summary>
    private bool _syncingCombo;
    /// <summary>
    /// Passed to the store operations so their result messages match the UI language;
    /// ApplyLocalization replaces it.
    /// </summary>
    private string _language = "zh-CN";
    /// <summary>
    /// Stays null until ApplyLocalization runs; until then T returns only its fallback strings.
    /// </summary>
    private LauncherText? _text;
    /// <summary>
    /// Default brushes used until ApplyPalette supplies the host's. Card and line are
    /// semi-transparent white.
    /// </summary>
    private Brush _cardBrush = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
    private Brush _lineBrush = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255));
    private Brush _textBrush = new SolidColorBrush(Color.FromArgb(255, 243, 245, 251));
    private Brush _mutedBrush = new SolidColorBrush(Color.FromArgb(255, 150, 161, 190));
    private Brush _accentBrush = new SolidColorBrush(Color.FromArgb(255, 255, 122, 163));
    private Brush _accentSoftBrush = new SolidColorBrush(Color.FromArgb(255, 47, 29, 44));

    internal event EventHandler? OpenWorkshopRequested;
    internal event EventHandler? ModsChanged;
    /// <summary>
    /// Raised with null when the import dialog asks to go to the repository picker instead of
    /// importing.
    /// </summary>
    internal event Action<string?>? OpenRepositoryPickerRequested;
    /// <summary>
    /// Carries a sound key: "selected", "select", "toggle" or "back".
    /// </summary>
    internal event EventHandler<string>? SoundRequested;
    internal event Action<Button>? FocusButtonCreated;
    internal event Action<Button>? FocusButtonRemoved;

    public ModsPane()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Stores the text source and language, relabels the static controls, then re-renders, because
    /// group headers, cards and folder labels also take their text from T.
    /// </summary>
    internal void ApplyLocalization(LauncherText text)
    {
        _text = text;
        _language = text.Language;
        HeadingText.Text = T("modsSection", "Mod");
        SubtitleText.Text = T("modsSubtitle", "管理已安装的创意工坊与本地导入 Mod（支持按仓库独立启用/禁用与自动迁移）。");
        ImportLocalButtonText.Text = T("modsImportLocal", "导入本地 Mod");
        OpenWorkshopButtonText.Text = T("modsOpenWorkshop", "前往创意工坊");
        TargetFolderLabel.Text = T("modsTargetFolder", "目标 mods 文件夹");
        OpenFolderButtonText.Text = T("modsOpenFolder", "打开 mods 文件夹");
        WorkshopSectionTitle.Text = T("modsWorkshopTitle", "已安装 Mod（按仓库分组）");
        LocalFilesSectionTitle.Text = T("modsLocalFilesTitle", "当前 mods 文件夹内容");
        // The automation names copy the labels that were just localized, so assistive tools read
        // the same text as the screen.
        AutomationProperties.SetName(ImportLocalButton, ImportLocalButtonText.Text);
        AutomationProperties.SetName(OpenWorkshopButton, OpenWorkshopButtonText.Text);
        AutomationProperties.SetName(OpenFolderButton, OpenFolderButtonText.Text);
        AutomationProperties.SetName(RefreshButton, T("workshopRefresh", "刷新"));
        Refresh();
    }

    /// <summary>
    /// The brushes go into fields for controls built later and into Resources under the Mods* keys.
    /// The two static cards are recoloured directly. Refresh then rebuilds the dynamic cards, which
    /// keep the brushes they were created with.
    /// </summary>
    internal void ApplyPalette(Brush card, Brush line, Brush text, Brush muted, Brush accent, Brush accentSoft)
    {
        _cardBrush = card;
        _lineBrush = line;
        _textBrush = text;
        _mutedBrush = muted;
        _accentBrush = accent;
        _accentSoftBrush = accentSoft;
        Resources["ModsCardBrush"] = card;
        Resources["ModsLineBrush"] = line;
        Resources["ModsTextBrush"] = text;
        Resources["ModsMutedBrush"] = muted;
        Resources["ModsAccentBrush"] = accent;
        Resources["ModsAccentSoftBrush"] = accentSoft;
        HeaderCard.Background = card;
        HeaderCard.BorderBrush = line;
        LocalFilesCard.Background = card;
        LocalFilesCard.BorderBrush = line;
        Refresh();
    }

    /// <summary>
    /// Focus order is the five fixed controls, then all toggles, then all buttons, so it does not
    /// run card by card. Disabled or hidden dynamic controls are left out.
    /// </summary>
    internal Control[] FocusStops()
    {
        var stops = new List<Control> { ImportLocalButton, OpenWorkshopButton, RefreshButton, FolderComboBox, OpenFolderButton };
        stops.AddRange(_dynamicToggles.Where(c => c.IsEnabled && c.Visibility == Visibility.Visible));
        stops.AddRange(_dynamicButtons.Where(b => b.IsEnabled && b.Visibility == Visibility.Visible));
        return stops.ToArray();
    }

    internal void OnOpened()
    {
        Refresh();
    }

    /// <summary>
    /// Order matters: RebuildFolderOptions fills _folders and sets the selection that
    /// RenderLocalFiles then reads through SelectedFolder.
    /// </summary>
    internal void Refresh()
    {
        RebuildFolderOptions();
        RenderWorkshopMods();
        RenderLocalFiles();
    }

    /// <summary>
    /// A blank value, or one equal to the key itself, counts as missing. For example, if
    /// Get("modsSection") returns "modsSection", the result is "Mod".
    /// </summary>
    private string T(string key, string fallback)
    {
        if (_text == null)
        {
            return fallback;
        }

        var value = _text.Get(key);
        return !string.IsNullOrWhiteSpace(value) && !string.Equals(value, key, StringComparison.Ordinal)
            ? value
            : fallback;
    }

    /// <summary>
    /// Collects candidate mods folders in this order: each installed build, the game directory,
    /// then the fallback download folder. Paths are de-duplicated case-insensitively, so the first
    /// label for a path wins. The selection is kept by path across rebuilds.
    /// </summary>
    private void RebuildFolderOptions()
    {
        // Read before _folders is cleared, since SelectedFolder indexes into that list.
        var selectedPath = SelectedFolder()?.Path;
        _folders.Clear();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var build in LauncherInstalledBuilds.Load())
        {
            // Builds with a blank or nonexistent directory are skipped. The game directory must
            // also exist, but the fallback folder is added even if it does not; RenderLocalFiles
            // then shows the missing-folder message.
            if (string.IsNullOrWhiteSpace(build.Directory) || !Directory.Exists(build.Directory))
            {
                continue;
            }

            var path = Path.Combine(build.Directory, "mods");
            // Two builds sharing one directory produce a single entry, labelled by the first
            // build.
            if (seen.Add(path))
            {
                _folders.Add(new ModFolderOption($"{build.Repo} ({build.Version})", path));
            }
        }

        var gameDir = LauncherRuntime.Settings?.GameDir;
        if (!string.IsNullOrWhiteSpace(gameDir) && Directory.Exists(gameDir))
        {
            var path = Path.Combine(gameDir, "mods");
            if (seen.Add(path))
            {
                _folders.Add(new ModFolderOption(T("modsGameDirFolder", "游戏目录 mods"), path));
            }
        }

        var fallback = Path.Combine(LauncherPaths.DownloadDir, "workshop-mods");
        // After this, _folders always holds at least one entry: the fallback is added unless an
        // earlier entry already has its path.
        if (seen.Add(fallback))
        {
            _folders.Add(new ModFolderOption(T("modsFallbackFolder", "通用工坊 Mod 目录"), fallback));
        }

        // The finally block clears the flag even if filling the combo box throws, so later user
        // selections are not ignored.
        _syncingCombo = true;
        try
        {
            FolderComboBox.Items.Clear();
            // If the earlier path is gone, or nothing was selected, the first folder gets the
            // selection. For example, if the game folder's mods path disappears, the first build's
            // folder is chosen.
            var selectedIndex = 0;
            for (var i = 0; i < _folders.Count; i++)
            {
                FolderComboBox.Items.Add(_folders[i].Label);
                if (string.Equals(_folders[i].Path, selectedPath, StringComparison.OrdinalIgnoreCase))
                {
                    selectedIndex = i;
                }
            }

            if (_folders.Count > 0)
            {
                FolderComboBox.SelectedIndex = selectedIndex;
            }
        }
        finally
        {
            _syncingCombo = false;
        }

        // Shows the path of whatever ended up selected; RenderLocalFiles sets it again for later
        // selection changes.
        FolderPathText.Text = SelectedFolder()?.Path ?? string.Empty;
    }

    /// <summary>
    /// Falls back to the first option when the combo box has no valid index, such as -1 before
    /// items exist. It returns null only when _folders is empty.
    /// </summary>
    private ModFolderOption? SelectedFolder()
    {
        return FolderComboBox.SelectedIndex >= 0 && FolderComboBox.SelectedIndex < _folders.Count
            ? _folders[FolderComboBox.SelectedIndex]
            : _folders.FirstOrDefault();
    }

    /// <summary>
    /// Each old button is reported before the list is dropped so the host can forget it. Toggles
    /// are cleared without notice.
    /// </summary>
    private void ClearDynamicControls()
    {
        foreach (var button in _dynamicButtons)
        {
            FocusButtonRemoved?.Invoke(button);
        }
        _dynamicButtons.Clear();
        _dynamicToggles.Clear();
    }

    /// <summary>
    /// Dynamic controls are cleared first because every BuildModCard call appends new ones;
    /// otherwise FocusStops would keep returning controls from discarded cards.
    /// </summary>
    private void RenderWorkshopMods()
    {
        ClearDynamicControls();
        WorkshopModsHost.Children.Clear();
        // Only records of kind "mod" are shown. A blank repository sorts as "~", which places it
        // after repository names made of ASCII letters and digits. Within a repository, records
        // sort by display name.
        var mods = LauncherWorkshopRegistry.Default().Load()
            .Where(r => string.Equals(r.Kind, "mod", StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => string.IsNullOrWhiteSpace(r.TargetRepo) ? "~" : r.TargetRepo, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.EffectiveDisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (mods.Count == 0)
        {
            var empty = new Border
            {
                Background = _cardBrush,
                BorderBrush = _lineBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 12, 14, 12),
                Child = new TextBlock
                {
                    Text = T("modsWorkshopEmpty", "尚未安装任何已追踪 Mod，可点击上方「导入本地 Mod」或「前往创意工坊」获取。"),
                    FontSize = 12,
                    Foreground = _mutedBrush,
                    TextWrapping = TextWrapping.WrapWholeWords
                }
            };
            LauncherCornerStyle.Sweep(empty);
            WorkshopModsHost.Children.Add(empty);
            return;
        }

        // GroupBy keeps the order in which keys first appear, so groups follow the sort above.
        // Blank repositories share one group with a localized label.
        foreach (var group in mods.GroupBy(
                     r => string.IsNullOrWhiteSpace(r.TargetRepo) ? T("modsUngroupedRepo", "通用 / 未关联仓库") : r.TargetRepo,
                     StringComparer.OrdinalIgnoreCase))
        {
            // With the fallback format, repository "main" holding 3 records gives "main · 3 个
            // Mod".
            var header = new TextBlock
            {
                Text = string.Format(CultureInfo.CurrentCulture, T("modsRepoGroupHeader", "{0} · {1} 个 Mod"), group.Key, group.Count()),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = _mutedBrush,
                Margin = new Thickness(4, 4, 4, 0)
            };
            WorkshopModsHost.Children.Add(header);
            foreach (var mod in group)
            {
                WorkshopModsHost.Children.Add(BuildModCard(mod));
            }
        }
    }

    private Border BuildModCard(WorkshopInstalledRecord mod)
    {
        // The key joins id, repository and target version, so the same mod installed for two
        // repositories gets distinct automation ids.
        var key = LauncherPaths.SafeSegment($"{mod.Id}_{mod.TargetRepo}_{mod.TargetVersion}");
        // A "local" source type changes both the badge text and the version text.
        var isLocal = string.Equals(mod.SourceType, "local", StringComparison.OrdinalIgnoreCase);
        var card = new Border
        {
            Background = _cardBrush,
            BorderBrush = _lineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 11, 14, 11)
        };
        var stack = new StackPanel { Spacing = 7 };
        var grid = new Grid { ColumnSpacing = 10 };
        // The info column takes the remaining width and the toggle column sizes to its content.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel { Spacing = 3 };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        titleRow.Children.Add(new TextBlock
        {
            Text = mod.EffectiveDisplayName,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = mod.Enabled ? _textBrush : _mutedBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
            VerticalAlignment = VerticalAlignment.Center
        });
        titleRow.Children.Add(new Border
        {
            Background = _accentSoftBrush,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = isLocal ? T("modsSourceLocal", "本地导入") : T("modsSourceWorkshop", "创意工坊"),
                FontSize = 10.5,
                Foreground = _accentBrush
            }
        });
        info.Children.Add(titleRow);
        // The parts are joined with " · ", for example "v1.2 · 3 个文件 · 已启用", followed by the
        // target version when one is set.
        var subParts = new List<string>
        {
            isLocal ? T("modsVersionLocal", "本地文件") : "v" + mod.Version,
            string.Format(CultureInfo.CurrentCulture, T("modsFileCountFormat", "{0} 个文件"), mod.Files.Count),
            mod.Enabled ? T("modsStateEnabled", "已启用") : T("modsStateDisabled", "已禁用")
        };
        if (!string.IsNullOrWhiteSpace(mod.TargetVersion))
        {
            subParts.Add(mod.TargetVersion);
        }
        // The proxy tag appears when a top-level file (one without '/') is also listed in
        // ProxyFiles, compared case-insensitively.
        if (mod.Files.Any(f => !f.Contains('/') && mod.ProxyFiles.Any(p => string.Equals(p, f, StringComparison.OrdinalIgnoreCase))))
        {
            subParts.Add(T("modsProxyTag", "代理模式"));
        }
        info.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", subParts),
            FontSize = 11.5,
            Foreground = _mutedBrush,
            TextWrapping = TextWrapping.WrapWholeWords
        });
        grid.Children.Add(info);

        var toggle = new ToggleSwitch
        {
            IsOn = mod.Enabled,
            MinWidth = 0,
            OnContent = string.Empty,
            OffContent = string.Empty,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(toggle, "ModToggle_" + key);
        AutomationProperties.SetName(toggle, mod.EffectiveDisplayName + " (" + mod.TargetRepo + ")");
        // A per-card flag that lets the failure branch put the switch back without this handler
        // running SetModEnabled a second time.
        var syncingToggle = false;
        toggle.Toggled += (_, _) =>
        {
            if (syncingToggle)
            {
                return;
            }
            var wanted = toggle.IsOn;
            // On success the whole pane is rebuilt, which replaces this card and its toggle. On
            // failure the switch is returned to its previous position and the message stays in
            // StatusText.
            var result = LauncherWorkshopStore.SetModEnabled(mod, wanted, null, null, _language);
            StatusText.Text = result.Message;
            if (result.Ok)
            {
                SoundRequested?.Invoke(this, "toggle");
                ModsChanged?.Invoke(this, EventArgs.Empty);
                Refresh();
            }
            else
            {
                syncingToggle = true;
                toggle.IsOn = !wanted;
                syncingToggle = false;
                SoundRequested?.Invoke(this, "back");
            }
        };
        // Registered so FocusStops can reach it; the list is cleared on the next re-render.
        _dynamicToggles.Add(toggle);
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);
        stack.Children.Add(grid);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (!string.IsNullOrWhiteSpace(mod.ConfigPath))
        {
            // The config button is added only when TryResolveSafeConfigPath accepts ConfigPath
            // against the install path. The resolved directory is captured for the click.
            if (LauncherWorkshopCatalogParser.TryResolveSafeConfigPath(mod.ConfigPath, mod.InstalledPath, out var resolvedConfigDir))
            {
                var configButton = CreateActionButton(T("workshopOpenConfigFolder", "打开配置目录"), "ModOpenConfig_" + key);
                configButton.Click += (_, _) =>
                {
                    SoundRequested?.Invoke(this, "selected");
                    try
                    {
                        // The directory is created before it is revealed. Any failure goes to
                        // StatusText instead of escaping the click handler.
                        LauncherPaths.EnsureDir(resolvedConfigDir);
                        LauncherPaths.RevealInExplorer(resolvedConfigDir);
                    }
                    catch (Exception ex)
                    {
                        StatusText.Text = ex.Message;
                    }
                };
                actions.Children.Add(configButton);
            }
        }

        var openButton = CreateActionButton(T("workshopOpenFolder", "打开目录"), "ModOpen_" + key);
        openButton.Click += (_, _) =>
        {
            SoundRequested?.Invoke(this, "selected");
            // Prefers the install's mods subfolder, else the install path itself. If neither
            // exists, the click only plays the sound.
            var modsFolder = Path.Combine(mod.InstalledPath, "mods");
            var target = Directory.Exists(modsFolder) ? modsFolder : mod.InstalledPath;
            if (Directory.Exists(target))
            {
                LauncherPaths.RevealInExplorer(target);
            }
        };
        actions.Children.Add(openButton);

        var uninstallButton = CreateActionButton(T("workshopUninstall", "卸载"), "ModUninstall_" + key);
        uninstallButton.Click += (_, _) =>
        {
            SoundRequested?.Invoke(this, "selected");
            // The pane re-renders and notifies the host only on success; a failure message stays
            // visible in StatusText.
            var result = LauncherWorkshopStore.UninstallModRecord(mod, null, null, _language);
            StatusText.Text = result.Message;
            if (result.Ok)
            {
                ModsChanged?.Invoke(this, EventArgs.Empty);
                Refresh();
            }
        };
        actions.Children.Add(uninstallButton);
        stack.Children.Add(actions);
        stack.Children.Add(new TextBlock
        {
            Text = mod.InstalledPath,
            FontSize = 11,
            Foreground = _mutedBrush,
            TextWrapping = TextWrapping.WrapWholeWords
        });
        card.Child = stack;
        LauncherCornerStyle.Sweep(card);
        return card;
    }

    /// <summary>
    /// Lists up to 100 entries of the selected folder. A missing folder, an empty folder and an
    /// enumeration error each produce a single message line instead.
    /// </summary>
    private void RenderLocalFiles()
    {
        LocalFilesHost.Children.Clear();
        var folder = SelectedFolder();
        if (folder == null)
        {
            return;
        }

        FolderPathText.Text = folder.Path;
        if (!Directory.Exists(folder.Path))
        {
            LocalFilesHost.Children.Add(new TextBlock
            {
                Text = T("modsFolderMissing", "该 mods 文件夹尚未创建，点击「打开 mods 文件夹」将自动创建并打开。"),
                FontSize = 12,
                Foreground = _mutedBrush,
                TextWrapping = TextWrapping.WrapWholeWords
            });
            return;
        }

        try
        {
            // All entries share one parent, so sorting full paths sorts by name. Sorting happens
            // before Take, so the first 100 names are kept.
            var entries = Directory.EnumerateFileSystemEntries(folder.Path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Take(100).ToList();
            if (entries.Count == 0)
            {
                LocalFilesHost.Children.Add(new TextBlock
                {
                    Text = T("modsFolderEmpty", "当前 mods 文件夹为空，可将本地 Mod 文件放入此处或从创意工坊一键安装。"),
                    FontSize = 12,
                    Foreground = _mutedBrush,
                    TextWrapping = TextWrapping.WrapWholeWords
                });
                return;
            }

            foreach (var entry in entries)
            {
                var isDirectory = Directory.Exists(entry);
                var name = Path.GetFileName(entry);
                // Files ending in ".disabled" are drawn muted; directories are never treated as
                // disabled.
                var disabled = !isDirectory && name.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase);
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                // One glyph is used for directories and another for files.
                row.Children.Add(new FontIcon
                {
                    Glyph = isDirectory ? "\uE8B7" : "\uE8A5",
                    FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 12,
                    Foreground = _mutedBrush
                });
                row.Children.Add(new TextBlock
                {
                    Text = name,
                    FontSize = 12,
                    Foreground = disabled ? _mutedBrush : _textBrush,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                LocalFilesHost.Children.Add(row);
            }
        }
        catch (Exception ex)
        {
            LocalFilesHost.Children.Add(new TextBlock
            {
                Text = ex.Message,
                FontSize = 12,
                Foreground = _mutedBrush,
                TextWrapping = TextWrapping.WrapWholeWords
            });
        }
    }

    /// <summary>
    /// Gives the button a transparent background and automation names, adds it to _dynamicButtons
    /// and announces it, so callers only attach the click handler.
    /// </summary>
    private Button CreateActionButton(string label, string automationId)
    {
        var button = new Button
        {
            Content = label,
            MinHeight = 28,
            Padding = new Thickness(10, 3, 10, 3),
            Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
            BorderBrush = _lineBrush,
            BorderThickness = new Thickness(1),
            Foreground = _textBrush,
            FontSize = 12
        };
        AutomationProperties.SetAutomationId(button, automationId);
        AutomationProperties.SetName(button, label);
        _dynamicButtons.Add(button);
        FocusButtonCreated?.Invoke(button);
        return button;
    }

    /// <summary>
    /// Async void handler: the try/catch puts errors from the import flow into StatusText instead
    /// of letting them escape.
    /// </summary>
    private async void ImportLocalButton_Click(object sender, RoutedEventArgs e)
    {
        SoundRequested?.Invoke(this, "selected");
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the StatusText update needs.
            await ImportLocalModAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Steps: pick a file, load the deployed builds, ask for target repositories, then import. The
    /// flow stops quietly if the file pick or the dialog is cancelled, or if no targets are chosen.
    /// </summary>
    private async System.Threading.Tasks.Task ImportLocalModAsync()
    {
        // The repository dialog is shown on this XamlRoot, so without one there is nowhere to
        // display it.
        if (XamlRoot == null)
        {
            return;
        }

        var hwnd = App.MainWindowHandle();
        var filePath = LauncherPluginFileDialog.Show(
            hwnd,
            PluginPathKind.File,
            T("modsImportDialogTitle", "选择本地 Mod 文件（.zip / .dll）"),
            string.Empty,
            "*.zip;*.dll", "*.zip", "*.dll");
        // A blank path means the file dialog was dismissed.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        var builds = LauncherWorkshopStore.LoadDeployedBuilds();
        var theme = WorkshopModDialogs.BuildDialogTheme(_cardBrush, _lineBrush, _textBrush, _mutedBrush, _accentBrush);
        var fileName = Path.GetFileName(filePath);
        // T and a sound callback are handed to the dialog so it uses the same text fallbacks and
        // sounds as this pane.
        var picker = await WorkshopModDialogs.ShowRepoPickerDialogAsync(
            XamlRoot,
            theme,
            string.Format(CultureInfo.CurrentCulture, T("modsImportTargetTitle", "导入本地 Mod · {0}"), fileName),
            T("modsImportTargetIntro", "选择要导入到的已部署仓库（导入后支持分仓库开关、卸载与仓库升级自动迁移）："),
            builds,
            Array.Empty<string>(),
            Array.Empty<WorkshopInstalledRecord>(),
            null,
            "mods-dir",
            null,
            T,
            s => SoundRequested?.Invoke(this, s)
        ).ConfigureAwait(true);

        // The dialog can ask to open the repository picker instead; the host is told with null and
        // the import ends.
        if (picker.GoToRepoPicker)
        {
            OpenRepositoryPickerRequested?.Invoke(null);
            return;
        }
        if (!picker.Confirmed || picker.InstallTargets.Count == 0)
        {
            return;
        }

        // The summary is always shown; the host is notified and the pane refreshed only if at
        // least one copy was installed.
        var result = LauncherWorkshopStore.ImportLocalModToRepos(filePath, picker.InstallTargets, null, null, null, _language);
        StatusText.Text = result.Summary;
        if (result.InstalledCount > 0)
        {
            ModsChanged?.Invoke(this, EventArgs.Empty);
            Refresh();
        }
    }

    /// <summary>
    /// Only the folder listing depends on the chosen folder, so the mod cards are not rebuilt.
    /// </summary>
    private void FolderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingCombo)
        {
            return;
        }
        SoundRequested?.Invoke(this, "select");
        RenderLocalFiles();
    }

    /// <summary>
    /// EnsureDir creates a missing folder before it is revealed, as the missing-folder message
    /// promises. The listing is then re-rendered to reflect it.
    /// </summary>
    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        SoundRequested?.Invoke(this, "selected");
        var folder = SelectedFolder();
        if (folder == null)
        {
            return;
        }
        try
        {
            LauncherPaths.EnsureDir(folder.Path);
            LauncherPaths.RevealInExplorer(folder.Path);
            RenderLocalFiles();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        SoundRequested?.Invoke(this, "selected");
        Refresh();
    }

    private void OpenWorkshopButton_Click(object sender, RoutedEventArgs e)
    {
        SoundRequested?.Invoke(this, "selected");
        OpenWorkshopRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Label is the text shown in FolderComboBox; Path is the mods directory it stands for.
    /// </summary>
    private sealed record ModFolderOption(string Label, string Path);
}
