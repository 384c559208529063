/*
 * Keeps the danmaku overlay's per-account style state (colour, rank badges, sponsor flag) and
 * reply-quote bar in step with account changes and preference updates, and builds the style flyout
 * that edits them. Account and preference events arrive off the UI thread and are posted back
 * through TryPostToUi before any field changes. The flyout shows a loading placeholder, which
 * PopulateSignedInStyleAsync swaps for swatches and badge checkboxes once the hub answers. It then
 * registers PaintSelection as _paintPreferences so later updates can repaint the open panel. Stale
 * awaits are dropped by comparing the load and save generation counters, which account changes
 * also bump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LauncherVI.Plugins;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace LauncherV.Danmaku;

internal sealed partial class DanmakuOverlay
{
    private void OnAccountChanged(object? sender, EventArgs args)
    {
        if (_disposed) return;
        // Every reset below runs on the UI thread, so it cannot interleave with flyout handlers
        // that read the same fields.
        TryPostToUi(() =>
        {
            _styleFlyout?.Hide();
            // Dropping the repaint callback before bumping the generations means an in-flight load
            // or save that resumes later finds no open panel to repaint.
            _paintPreferences = null;
            // Bumping both counters makes any pending PopulateSignedInStyleAsync or
            // SaveSelectionAsync see a mismatch after its await and return without touching the UI
            // or the queued flag.
            _styleLoadGen++;
            _styleSaveGen++;
            _preferences?.Invalidate("账号切换（登录 / 退出 / 换人）");
            _preferencesQueued = false;
            _preferencesLoaded = false;
            _selectedColor = null;
            _selectedRankTags = null;
            _hasSponsorTag = false;
            _sponsorTagFollowColor = false;
            ClearModerationState();
            SyncModerationStream();
            // Only a lock that is waiting on account loading or marked Off is cleared; other lock
            // states survive the account switch.
            if (_lock is SendLock.LoadingAccount or SendLock.Off) ClearLock(string.Empty);
            // Preferences are reloaded only when an account channel is active or a user is signed
            // in; after sign-out nothing is fetched.
            if (_actions.AccountChannelActive || _actions.IsSignedIn) _ = InitialLoadAsync();
        });
    }

    private void OnPreferencesChanged(object? sender, DanmakuPreferenceChangedEventArgs args)
    {
        if (_disposed) return;
        TryPostToUi(() =>
        {
            // Checked again because the posted callback can run after disposal started.
            if (_disposed) return;
            // A change echoed from this client's own save means the queued write went through, so
            // the "save queued" notice no longer applies.
            if (args.Origin == DanmakuPreferenceChangeOrigin.Local) _preferencesQueued = false;
            // A repaint is requested only while a flyout has registered its painter, so with no
            // panel open only the cached fields change.
            ApplyPreferences(args.Preferences, _paintPreferences is not null);
        });
    }

    private void ApplyPreferences(DanmakuPreferencesResult preferences, bool needRepaint)
    {
        _selectedColor = preferences.SelectedColor;
        // Copied into a new list so later edits by the checkbox handlers never alias the result's
        // collection.
        _selectedRankTags = preferences.SelectedRankTags?.ToList();
        // Reads the tags the account may use, not the selected ones, so a user can own the sponsor
        // badge with it turned off.
        _hasSponsorTag = preferences.RankTags.Contains("sponsor", StringComparer.Ordinal);
        _preferencesLoaded = true;
        // With needRepaint false, or with the panel already closed, the method stops after
        // updating the fields.
        var repaint = needRepaint ? _paintPreferences : null;
        if (repaint is null) return;
        try
        {
            // Only UI-side failures are caught and logged; the preference fields above are already
            // updated either way.
            repaint(preferences);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            _context.Log.Warn($"重画账号样式面板失败（{ex.GetType().Name}）：{ex.Message}");
        }
    }

    private void OnQuoteRequested(object? sender, DanmakuMessage message) => SetReplyTarget(message);

    private void OnQuoteFromHistory(DanmakuMessage message)
    {
        _historyFlyout?.Hide();
        SetReplyTarget(message);
    }

    private void SetReplyTarget(DanmakuMessage message)
    {
        // Moderation notices and messages without an id cannot be quoted, so they are ignored.
        if (_disposed || message.IsModeration || string.IsNullOrEmpty(message.Id)) return;
        _replyTarget = message;
        var name = DanmakuChip.DisplayName(message, _context.Language);
        // Quotes longer than 24 characters are cut: a 30-character message shows its first 24
        // characters plus an ellipsis.
        var text = message.Text.Length <= 24 ? message.Text : message.Text[..24] + "…";
        _quoteLabel.Text = $"{DanmakuLocale.ReplyPrefix(_context.Language)} {name}：{text}";
        // When the dock is collapsed, expanding it handles the layout; when already expanded, the
        // quote bar is shown and the layout rerun here.
        if (!_dockExpanded) SetDockExpanded(true, announce: true);
        else
        {
            _quoteBar.Visibility = Visibility.Visible;
            LayoutEverything();
        }
        // Focus can fail while the input is not in the visual tree; the quote stays set
        // regardless.
        try { _inlineSend.Focus(FocusState.Programmatic); } catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
    }

    private void ClearReplyTarget(bool relayout = true)
    {
        // Returns early when nothing is quoted and the bar is hidden, so repeated calls do not
        // trigger layout passes.
        if (_replyTarget is null && _quoteBar.Visibility == Visibility.Collapsed) return;
        _replyTarget = null;
        _quoteLabel.Text = string.Empty;
        _quoteBar.Visibility = Visibility.Collapsed;
        // Callers that lay out themselves afterwards pass relayout false to avoid a second pass.
        if (relayout && !_disposed) LayoutEverything();
    }

    private void ShowStyleFlyout()
    {
        if (_disposed || _actions is null) return;
        try
        {
            // Flyouts are non-modal: never let the emote/@ popup survive
            // a flyout opened from elsewhere.
            CloseMentionPopup();
            // The admin flyout is also hidden so only one of the overlay's flyouts is open at a
            // time.
            _adminFlyout?.Hide();
            var content = new StackPanel { Spacing = 10, MinWidth = 240, MaxWidth = 300 };
            var statusText = new TextBlock { FontSize = 11.5, Foreground = _theme.MutedBrush, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            if (_actions.IsSignedIn)
            {
                content.Children.Add(new TextBlock
                {
                    Text = $"{DanmakuLocale.StyleTitle(_context.Language)} · {_actions.AccountDisplayName}",
                    FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = _theme.TextBrush,
                });
                content.Children.Add(new TextBlock
                {
                    Text = DanmakuLocale.PreferenceSyncUnknown(_context.Language),
                    FontSize = 11, Foreground = _theme.MutedBrush, TextWrapping = TextWrapping.Wrap,
                });
                // Holds a loading line that PopulateSignedInStyleAsync replaces once preferences
                // arrive.
                var prefHost = new StackPanel { Spacing = 8 };
                prefHost.Children.Add(new TextBlock { Text = DanmakuLocale.PreferenceLoading(_context.Language), FontSize = 12, Foreground = _theme.MutedBrush });
                content.Children.Add(prefHost);
                content.Children.Add(BuildGroupTagPicker());
                var useAccountToggle = new CheckBox
                {
                    Content = Text("pluginsDanmakuUseAccount", "使用启动器账号身份发言"),
                    IsChecked = _actions.UseAccount,
                    FontSize = 12,
                };
                // Each toggle saves the setting at once and writes the result into the shared
                // status line.
                useAccountToggle.Checked += (_, _) => SaveUseAccountFlag(true, statusText);
                useAccountToggle.Unchecked += (_, _) => SaveUseAccountFlag(false, statusText);
                content.Children.Add(useAccountToggle);
                content.Children.Add(statusText);
                // A write still pending in the hub is flushed before the forced reload below, so
                // the panel is more likely to show the saved values.
                if (_preferences is { HasPendingWrite: true }) FlushPendingPreferencesAsync();
                _ = PopulateSignedInStyleAsync(prefHost, statusText);
            }
            else
            {
                content.Children.Add(new TextBlock
                {
                    Text = DanmakuLocale.StyleTitle(_context.Language),
                    FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = _theme.TextBrush,
                });
                content.Children.Add(new TextBlock
                {
                    Text = Text("pluginsDanmakuStyleSignInHint", "登录启动器账号后可自定义弹幕颜色与徽章"),
                    FontSize = 12, Foreground = _theme.MutedBrush, TextWrapping = TextWrapping.Wrap,
                });
                content.Children.Add(BuildGroupTagPicker());
            }
            // The field is cleared before hiding the old flyout so that flyout's Closed handler
            // fails its ReferenceEquals check and leaves the new panel's painter alone.
            var previous = _styleFlyout;
            _styleFlyout = null;
            previous?.Hide();
            var flyout = new Flyout { Placement = FlyoutPlacementMode.Top, Content = content };
            flyout.Closed += (_, _) =>
            {
                // A flyout that has already been replaced must not clear the state that now
                // belongs to its successor.
                if (!ReferenceEquals(_styleFlyout, flyout)) return;
                _styleFlyout = null;
                // Once the panel closes, pending saves find _paintPreferences null and skip
                // repainting.
                _paintPreferences = null;
                UpdateThinkingDockVisibility();
            };
            _styleFlyout = flyout;
            _styleFlyout.ShowAt(_dock, new FlyoutShowOptions { Placement = FlyoutPlacementMode.TopEdgeAlignedRight });
            UpdateThinkingDockVisibility();
        }
        catch (Exception ex)
        {
            // Any failure while building or showing the panel is logged, so opening the flyout
            // never throws to the caller.
            _context.Log.Error("打开弹幕样式面板失败", ex);
        }
    }

    private async Task FlushPendingPreferencesAsync()
    {
        var hub = _preferences;
        // No flush is attempted when the hub is missing or the overlay is disposed.
        if (hub is null || _disposed) return;
        try
        {
            await hub.FlushPendingAsync(_cancel).ConfigureAwait(true);
        }
        catch (Exception error) when (error is InvalidOperationException or OperationCanceledException)
        {
            // Cancellation and invalid-operation failures are discarded so an unflushed write does
            // not stop the flyout from opening.
            _ = error;
        }
    }

    private void SaveUseAccountFlag(bool enabled, TextBlock statusText)
    {
        // The flag is stored, persisted, then announced, so the actions object reads the saved
        // value when notified.
        _context.Settings.SetFlag("useAccount", enabled);
        _context.Settings.Save();
        _actions.OnSettingsChanged();
        statusText.Text = enabled
            ? DanmakuLocale.UseAccountOn(_context.Language)
            : DanmakuLocale.UseAccountOff(_context.Language);
        statusText.Visibility = Visibility.Visible;
    }

    private FrameworkElement BuildGroupTagPicker()
    {
        var host = new StackPanel { Spacing = 4 };
        host.Children.Add(new TextBlock
        {
            Text = Text("pluginsDanmakuGroupTag", "群标签"),
            FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = _theme.TextBrush,
        });
        // Stored values outside 0–8 are clamped: 12 selects "8群" and -3 selects "无".
        var current = (int)Math.Clamp(_context.Settings.GetNumber("groupTag", 0), 0, 8);
        var combo = new ComboBox
        {
            MinWidth = 140,
            FontSize = 12,
            CornerRadius = _theme.ControlRadius(),
        };
        AutomationProperties.SetAutomationId(combo, "DanmakuGroupTagCombo");
        AutomationProperties.SetName(combo, Text("pluginsDanmakuGroupTag", "群标签"));
        combo.Items.Add(new ComboBoxItem { Content = "无", Tag = 0 });
        // Items are added in order 0 to 8, so each item's index equals its group number and
        // SelectedIndex can be saved directly.
        for (var i = 1; i <= 8; i++) combo.Items.Add(new ComboBoxItem { Content = $"{i}群", Tag = i });
        combo.SelectedIndex = current;
        combo.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected; the clamp stores that as 0.
            var value = Math.Clamp(combo.SelectedIndex, 0, 8);
            _context.Settings.SetNumber("groupTag", value);
            _context.Settings.Save();
        };
        host.Children.Add(combo);
        return host;
    }

    private async Task PopulateSignedInStyleAsync(StackPanel host, TextBlock statusText)
    {
        // Taking a fresh generation lets a newer load, or an account change, win: if this call
        // takes 3 and the account then switches to 4, the result is dropped after the await.
        var loadGen = ++_styleLoadGen;
        var hub = _preferences;
        if (hub is null) return;
        var prefs = await hub.GetAsync(force: true, _cancel).ConfigureAwait(true);
        if (_disposed || loadGen != _styleLoadGen) return;
        var offline = !prefs.Ok;
        DanmakuPreferencesResult? cached = null;
        // When the fetch fails, the hub's last snapshot is used if one exists, and the panel says
        // it is showing cached values.
        if (offline && hub.Snapshot is { } last)
        {
            cached = last;
        }
        if (cached is not null) prefs = cached;
        // Reached only when the fetch failed and no usable snapshot exists; the server detail, or
        // a generic message, replaces the loading line.
        if (offline && !prefs.Ok)
        {
            host.Children.Clear();
            host.Children.Add(new TextBlock
            {
                Text = NonEmpty(prefs.Detail, DanmakuLocale.PreferenceLoadFailed(_context.Language)),
                FontSize = 12,
                Foreground = _theme.MutedBrush,
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }
        ApplyPreferences(prefs, needRepaint: false);
        host.Children.Clear();
        // With no colours from the server, five built-in palette names are offered instead.
        var colors = prefs.Colors.Count > 0 ? prefs.Colors : ["default", "mint", "sky", "rose", "lemon"];
        var showTagPicker = prefs.RankTags.Count > 0;
        // The offline notice takes precedence over the queued-save notice; with neither, the line
        // stays collapsed.
        var noticeText = offline
            ? DanmakuLocale.PreferenceOfflineUsingLast(_context.Language)
            : _preferencesQueued
                ? DanmakuLocale.PreferenceSaveQueued(_context.Language)
                : string.Empty;
        var notice = new TextBlock
        {
            FontSize = 11.5,
            Foreground = _theme.MutedBrush,
            TextWrapping = TextWrapping.Wrap,
            Visibility = noticeText.Length == 0 ? Visibility.Collapsed : Visibility.Visible,
            Text = noticeText,
        };
        host.Children.Add(notice);
        host.Children.Add(new TextBlock
        {
            Text = DanmakuLocale.PreferenceColorsHeading(_context.Language),
            FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = _theme.TextBrush,
        });
        var swatchButtons = new List<(string Name, Button Button)>();
        var tagChecks = new List<(string Name, CheckBox Box)>();
        // Set while a checkbox is forced back, so the Checked and Unchecked handlers do not start
        // another save for that change.
        var revertingChecks = false;
        void PaintSelection(DanmakuPreferencesResult result)
        {
            // A null selection means every available tag is active, so the full RankTags list
            // becomes the default set.
            var serverSet = new HashSet<string>(result.SelectedRankTags ?? result.RankTags, StringComparer.Ordinal);
            foreach (var swatch in swatchButtons)
            {
                var isSelected = string.Equals(swatch.Name, _selectedColor, StringComparison.Ordinal);
                var palette = DanmakuColors.For(swatch.Name);
                var card = _theme.ResolveCard(palette, 1, _hasSponsorTag);
                swatch.Button.BorderThickness = new Thickness(isSelected ? 2 : 1);
                swatch.Button.BorderBrush = isSelected ? _theme.AccentBrush : _theme.LineBrush;
                swatch.Button.Background = new SolidColorBrush(card.Background);
            }
            foreach (var (name, box) in tagChecks)
            {
                // The local selection, when present, wins over the server's set, so edits made in
                // this session are not overwritten by an older result.
                var desired = _selectedRankTags?.Contains(name, StringComparer.Ordinal) ?? serverSet.Contains(name);
                try
                {
                    if (box.IsChecked != desired) box.IsChecked = desired;
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
                {
                    // If setting the box fails, the opposite value is attempted with the save
                    // handlers muted, and the failure is logged.
                    revertingChecks = true;
                    try { box.IsChecked = !desired; } catch (Exception innerEx) when (innerEx is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
                    revertingChecks = false;
                    _context.Log.Warn($"从账号偏好回滚徽章复选框状态失败（{ex.GetType().Name}）：{ex.Message}");
                }
            }
        }
        // Registered only after the await, so this painter exists only while this panel's load is
        // current.
        _paintPreferences = PaintSelection;
        const int SwatchesPerRow = 5;
        var swatchRows = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
        // Colours are laid out five per row: with 7 colours, the first row holds entries 0–4 and
        // the second 5–6.
        for (var start = 0; start < colors.Count; start += SwatchesPerRow)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            for (var i = start; i < Math.Min(colors.Count, start + SwatchesPerRow); i++)
            {
                var colorName = colors[i];
                var palette = DanmakuColors.For(colorName);
                var preview = _theme.ResolveCard(palette, 1, true);
                var dot = new Border
                {
                    Width = 16, Height = 16, CornerRadius = _theme.SquareCorners ? new CornerRadius(0) : new CornerRadius(8),
                    Background = new SolidColorBrush(preview.Stripe ?? _theme.AccentColor),
                    BorderBrush = new SolidColorBrush(preview.Border),
                    BorderThickness = new Thickness(1),
                };
                var btn = new Button
                {
                    Content = dot, Padding = new Thickness(4), MinWidth = 28, MinHeight = 28,
                    CornerRadius = _theme.ControlRadius(),
                    Background = new SolidColorBrush(preview.Background),
                    BorderThickness = new Thickness(string.Equals(colorName, _selectedColor, StringComparison.Ordinal) ? 2 : 1),
                    BorderBrush = string.Equals(colorName, _selectedColor, StringComparison.Ordinal) ? _theme.AccentBrush : _theme.LineBrush,
                };
                ToolTipService.SetToolTip(btn, colorName);
                AutomationProperties.SetName(btn, colorName);
                AutomationProperties.SetAutomationId(btn, "DanmakuColor_" + colorName);
                var captured = colorName;
                btn.Click += async (_, _) =>
                {
                    // The swatch is highlighted before the save finishes, giving immediate
                    // feedback.
                    _selectedColor = captured;
                    PaintSelection(prefs);
                    var result = await SaveSelectionAsync(statusText).ConfigureAwait(true);
                    // If the panel closed or the overlay was disposed during the save, the result
                    // is not applied here.
                    if (_disposed || _paintPreferences is null) return;
                    if (!result.Ok)
                    {
                        // On failure the panel is repainted from the loaded preferences, and the
                        // status line already shows why.
                        PaintSelection(prefs);
                        return;
                    }
                    // A successful save updates the cached fields and repaints through the
                    // registered painter.
                    ApplyPreferences(result, needRepaint: true);
                };
                swatchButtons.Add((colorName, btn));
                row.Children.Add(btn);
            }
            swatchRows.Children.Add(row);
        }
        host.Children.Add(swatchRows);
        if (showTagPicker)
        {
            host.Children.Add(new TextBlock
            {
                Text = DanmakuLocale.PreferenceBadgesHeading(_context.Language),
                FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = _theme.TextBrush,
            });
            // Initial checkbox states use the local selection first and otherwise treat every
            // available tag as active.
            var activeSet = new HashSet<string>(_selectedRankTags ?? prefs.RankTags, StringComparer.Ordinal);
            var tagRow = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2 };
            foreach (var tag in prefs.RankTags)
            {
                var box = new CheckBox
                {
                    Content = DanmakuLocale.RankTagName(_context.Language, tag),
                    IsChecked = activeSet.Contains(tag),
                    FontSize = 12,
                    MinHeight = 24,
                };
                AutomationProperties.SetAutomationId(box, "DanmakuBadge_" + tag);
                tagChecks.Add((tag, box));
                tagRow.Children.Add(box);
            }
            foreach (var pair in tagChecks)
            {
                pair.Box.Checked += async (_, _) =>
                {
                    if (revertingChecks) return;
                    // The selection is rebuilt from every checkbox, so the saved list always holds
                    // the full checked set in RankTags order.
                    _selectedRankTags = tagChecks.Where(x => x.Box.IsChecked == true).Select(x => x.Name).ToList();
                    var result = await SaveSelectionAsync(statusText).ConfigureAwait(true);
                    if (_disposed || _paintPreferences is null) return;
                    if (!result.Ok)
                    {
                        PaintSelection(prefs);
                        return;
                    }
                    ApplyPreferences(result, needRepaint: true);
                };
                pair.Box.Unchecked += async (_, _) =>
                {
                    if (revertingChecks) return;
                    // Same rebuild as in the Checked handler, so unchecking the last box saves an
                    // empty list rather than null.
                    _selectedRankTags = tagChecks.Where(x => x.Box.IsChecked == true).Select(x => x.Name).ToList();
                    var result = await SaveSelectionAsync(statusText).ConfigureAwait(true);
                    if (_disposed || _paintPreferences is null) return;
                    if (!result.Ok)
                    {
                        PaintSelection(prefs);
                        return;
                    }
                    ApplyPreferences(result, needRepaint: true);
                };
            }
            host.Children.Add(tagRow);
            // The follow-colour option appears only when the account can use the sponsor badge.
            if (prefs.RankTags.Contains("sponsor", StringComparer.Ordinal))
            {
                var followBox = new CheckBox
                {
                    Content = Text("pluginsDanmakuSponsorFollow", "共创徽章跟随弹幕色"),
                    IsChecked = _sponsorTagFollowColor,
                    FontSize = 12,
                    MinHeight = 24,
                };
                AutomationProperties.SetAutomationId(followBox, "DanmakuSponsorFollowCheck");
                followBox.Checked += (_, _) => ApplySponsorTagFollowColor(true);
                followBox.Unchecked += (_, _) => ApplySponsorTagFollowColor(false);
                host.Children.Add(followBox);
            }
        }
    }

    private async Task<DanmakuPreferencesSaveResult> SaveSelectionAsync(TextBlock statusText)
    {
        // Only the newest save may update the status line and queued flag: if saves 5 and 6
        // overlap and 5 finishes last, it sees 6 and returns its result silently.
        var saveGen = ++_styleSaveGen;
        statusText.Text = DanmakuLocale.PreferenceSaving(_context.Language);
        statusText.Visibility = Visibility.Visible;
        var hub = _preferences;
        // Without a hub, a failed result with the load-failure message is returned and nothing is
        // sent.
        if (hub is null) return new DanmakuPreferencesSaveResult(false, DanmakuLocale.PreferenceLoadFailed(_context.Language));
        // A null colour is sent as "default"; the tag list is sent as is, including null.
        var saved = await hub.SaveAsync(_selectedColor ?? "default", _selectedRankTags, _cancel).ConfigureAwait(true);
        if (_disposed || saveGen != _styleSaveGen) return saved;
        _preferencesQueued = saved.Queued;
        // Three outcomes are shown: saved, queued for later, or failed with the server detail or a
        // generic message.
        statusText.Text = saved.Ok
            ? DanmakuLocale.PreferenceSaved(_context.Language)
            : saved.Queued
                ? DanmakuLocale.PreferenceSaveQueued(_context.Language)
                : NonEmpty(saved.Detail, DanmakuLocale.PreferenceSaveFailed(_context.Language));
        statusText.Visibility = Visibility.Visible;
        return saved;
    }
}
