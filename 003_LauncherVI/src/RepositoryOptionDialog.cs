/*
 * Builds the dialog for the per-repository launch settings that a plugin declares, and writes the
 * edited values back to the stored launch profile. ShowAsync builds a RepositoryOptionEditor from
 * the version's RepositorySetting list and the repository's stored profile. The editor makes one
 * labelled control per setting, and Collect reads those controls back as strings. On confirm,
 * stored entries prefixed "extra." are kept, the collected values are laid over them, and the
 * result is saved. CreateLocalArgumentsEditor builds a separate panel with an arguments box and a
 * checkbox. DefaultTheme supplies colours when the caller passes no theme.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LauncherVI.Engine;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace LauncherVI;

// <summary>
// 启动参数：插件声明的每仓库设置与原始位置参数统一保存到启动配置。
// </summary>
internal static class RepositoryOptionDialog
{
    internal static async System.Threading.Tasks.Task<bool> ShowAsync(XamlRoot root, string repo,
                                                                      RepositoryVersion version,
                                                                      LauncherText text,
                                                                      LauncherDialogTheme? theme = null)
    {
        // When no theme is passed, one is built from the application's requested light or dark
        // theme.
        LauncherDialogTheme resolved = theme ?? DefaultTheme();
        RepositoryOptionEditor editor = new(version.Settings, LauncherRuntime.Settings.LaunchProfileFor(repo), text.Language);
        // With no usable rows (no settings, or only ones with empty keys), the dialog is skipped
        // and true is returned, so the caller goes on as if the user had confirmed.
        if (editor.IsEmpty)
        {
            return true;
        }

        ContentDialog dialog = LauncherDialog.Create(root, resolved,
            string.Format(CultureInfo.CurrentCulture, text.Get("launchProfileTitle"), repo),
            LauncherDialog.Scroll(editor.Root, 420),
            text.Get("launchProfileStart"), null, text.Get("launchProfileCancel"),
            ContentDialogButton.Primary);
        // Any result other than Primary, such as cancel or closing the dialog, returns false and
        // leaves the stored profile untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return false;
        }

        // Keys compare case-insensitively, so a collected key overwrites a stored one that differs
        // only in case.
        Dictionary<string, string> profile = new(StringComparer.OrdinalIgnoreCase);
        // The stored profile is read again here, and only its "extra."-prefixed entries survive.
        // Any other stored key is dropped unless Collect returns it again.
        foreach (KeyValuePair<string, string> item in LauncherRuntime.Settings.LaunchProfileFor(repo))
        {
            if (item.Key.StartsWith("extra.", StringComparison.OrdinalIgnoreCase))
            {
                profile[item.Key] = item.Value;
            }
        }
        // Collected values win over kept ones. Stored {extra.a=1, mode=x} plus collected {mode=y}
        // gives {extra.a=1, mode=y}.
        foreach (KeyValuePair<string, string> item in editor.Collect())
        {
            profile[item.Key] = item.Value;
        }
        // The profile is saved, then SyncLaunchProfileToParams is called for the repository, then
        // LauncherRuntime.Save runs last.
        LauncherRuntime.Settings.SaveLaunchProfile(repo, profile);
        LauncherRuntime.Settings.SyncLaunchProfileToParams(repo);
        LauncherRuntime.Save();
        return true;
    }

    internal static StackPanel CreateLocalArgumentsEditor(LauncherText text, LauncherDialogTheme theme,
                                                          IEnumerable<string> values,
                                                          out TextBox arguments,
                                                          bool initialPassLaunchParams,
                                                          out CheckBox passLaunchParams)
    {
        // Each value becomes its own line, joined with CRLF.
        arguments = new TextBox
        {
            Header = text.Get("customRepositoryArguments"),
            Text = string.Join("\r\n", values),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 80,
            MaxHeight = 135
        };
        // The automation ids give UI automation a stable way to find these two controls.
        AutomationProperties.SetAutomationId(arguments, "CustomRepositoryArguments");
        AutomationProperties.SetName(arguments, text.Get("customRepositoryArguments"));

        passLaunchParams = new CheckBox
        {
            Content = text.Get("customRepositoryPassParams"),
            IsChecked = initialPassLaunchParams
        };
        AutomationProperties.SetAutomationId(passLaunchParams, "CustomRepositoryPassLaunchParams");
        AutomationProperties.SetName(passLaunchParams, text.Get("customRepositoryPassParams"));

        StackPanel panel = new() { Spacing = 6 };
        panel.Children.Add(arguments);
        panel.Children.Add(LauncherDialog.Text(text.Get("customRepositoryArgumentsHelp"), theme, false, 13));
        panel.Children.Add(passLaunchParams);
        panel.Children.Add(LauncherDialog.Text(text.Get("customRepositoryPassParamsHelp"), theme, false, 13));
        // Sweep runs after every child is added, so it sees the finished panel.
        LauncherCornerStyle.Sweep(panel);
        return panel;
    }

    private static LauncherDialogTheme DefaultTheme()
    {
        bool dark = Application.Current.RequestedTheme == ApplicationTheme.Dark;
        Color panel = dark ? Color.FromArgb(255, 32, 32, 32) : Color.FromArgb(255, 249, 249, 249);
        Color panelBorder = dark ? Color.FromArgb(255, 60, 60, 60) : Color.FromArgb(255, 214, 214, 214);
        Color primary = dark ? Color.FromArgb(255, 255, 255, 255) : Color.FromArgb(255, 26, 26, 26);
        Color muted = dark ? Color.FromArgb(255, 200, 200, 200) : Color.FromArgb(255, 96, 96, 96);
        // The accent and button-text colours are the same in both modes. Only the panel, border,
        // text and muted colours switch.
        Color accent = Color.FromArgb(255, 0, 120, 212);
        return new LauncherDialogTheme(
            panel,
            panelBorder,
            primary,
            primary,
            muted,
            accent,
            Color.FromArgb(255, 255, 255, 255),
            dark,
            LauncherDialogTheme.RoundedFromResources());
    }
}

internal sealed class RepositoryOptionEditor
{
    /// <summary>
    /// Pairs each setting with its control in display order. Collect walks this list to read the
    /// values back.
    /// </summary>
    private readonly List<(RepositorySetting Setting, FrameworkElement Control)> _rows = new();
    private readonly string _language;

    internal RepositoryOptionEditor(IReadOnlyList<RepositorySetting> settings,
                                    IReadOnlyDictionary<string, string> current,
                                    string language)
    {
        _language = language;
        foreach (RepositorySetting setting in settings)
        {
            // A setting with an empty key gets no row and is never collected.
            if (setting.Key.Length == 0)
            {
                continue;
            }
            // A stored value is used only when it isn't blank. A missing or whitespace value falls
            // back to the setting's DefaultValue.
            string value = current.TryGetValue(setting.Key, out string? stored) &&
                                !string.IsNullOrWhiteSpace(stored)
                ? stored
                : setting.DefaultValue;
            FrameworkElement control = CreateControl(setting, value);
            StackPanel row = new() { Spacing = 5 };
            TextBlock label = new()
            {
                Text = LabelOf(setting),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            row.Children.Add(label);
            row.Children.Add(control);
            // The control's accessible name reuses the label text, which may be the key when no
            // label matches.
            AutomationProperties.SetName(control, label.Text);
            Root.Children.Add(row);
            _rows.Add((setting, control));
        }
    }

    /// <summary>
    /// Root is set by its initializer before the constructor body runs, so the constructor can add
    /// rows to it.
    /// </summary>
    internal StackPanel Root { get; } = new() { Spacing = 12 };
    internal bool IsEmpty => _rows.Count == 0;

    internal IReadOnlyDictionary<string, string> Collect()
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        foreach ((RepositorySetting setting, FrameworkElement control) in _rows)
        {
            // Each control type becomes a string. A cleared NumberBox (NaN) gives DefaultValue.
            // Integers round with Math.Round, so 2.5 becomes "2". Other numbers use up to three
            // decimals, so 1.23456 becomes "1.235".
            string value = control switch
            {
                ToggleSwitch toggle => toggle.IsOn ? "true" : "false",
                ComboBox combo => combo.SelectedItem is ComboBoxItem item
                    ? item.Tag as string ?? string.Empty
                    : string.Empty,
                NumberBox number => double.IsNaN(number.Value)
                    ? setting.DefaultValue
                    : string.Equals(setting.Type, "integer", StringComparison.OrdinalIgnoreCase)
                        ? ((int)Math.Round(number.Value)).ToString(CultureInfo.InvariantCulture)
                        : number.Value.ToString("0.###", CultureInfo.InvariantCulture),
                TextBox text => (text.Text ?? string.Empty).Trim(),
                _ => string.Empty
            };
            // Empty results are left out, so ShowAsync drops that key from the saved profile.
            if (value.Length > 0)
            {
                values[setting.Key] = value;
            }
        }
        return values;
    }

    private FrameworkElement CreateControl(RepositorySetting setting, string value)
    {
        // The type is matched in lower case, and any unrecognised type gets a plain TextBox.
        switch (setting.Type.ToLowerInvariant())
        {
            case "boolean":
                ToggleSwitch toggle = new()
                {
                    IsOn = value is "true" or "1" or "yes" or "on",
                    OnContent = string.Empty,
                    OffContent = string.Empty,
                    MinWidth = 0
                };
                return toggle;
            case "select":
                ComboBox combo = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
                foreach (string option in setting.Options)
                {
                    combo.Items.Add(new ComboBoxItem { Content = option, Tag = option });
                }
                // The value is matched to an option ignoring case. Each item's Tag holds the
                // option text that Collect returns.
                int index = setting.Options.ToList().FindIndex(option => string.Equals(option, value, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    LauncherLog.Write("ui", $"设置 {setting.Key} 的默认值 '{value}' 不在选项里（{string.Join("/", setting.Options)}）");
                }
                // An unmatched value selects the first option. With no options, nothing is
                // selected, and Collect returns an empty string for that row.
                combo.SelectedIndex = index >= 0 ? index : (combo.Items.Count > 0 ? 0 : -1);
                return combo;
            case "integer":
            case "number":
                NumberBox number = new()
                {
                    SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                if (setting.Min is { } min)
                {
                    number.Minimum = min;
                }
                if (setting.Max is { } max)
                {
                    number.Maximum = max;
                }
                // A step that is zero or negative is ignored, so the NumberBox keeps its default
                // SmallChange.
                if (setting.Step is { } step && step > 0)
                {
                    number.SmallChange = step;
                }
                // The value is parsed with the invariant culture, so "1,5" fails to parse and the
                // box starts at 0.
                number.Value = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                    ? parsed
                    : 0;
                return number;
            default:
                return new TextBox { Text = value, HorizontalAlignment = HorizontalAlignment.Stretch };
        }
    }

    private string LabelOf(RepositorySetting setting)
    {
        // Tries the editor's language first, then a fixed fallback order, taking the first
        // non-blank label. If none is found, the setting key is shown.
        foreach (string language in new[] { _language, "zh-CN", "en", "ja", "zh-Hant", "zh-TW" })
        {
            if (setting.Labels.TryGetValue(language, out string? value) &&
                !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        return setting.Key;
    }
}
