/*
 * Builds and shows two modal dialogs for the main window: a telemetry consent prompt and an update
 * prompt. Both return early when the window is closed, when their own open flag is set, or when no
 * XamlRoot is available. Each flag is set just before `ShowAsync` and cleared in a `finally`, so a
 * repeat call while a dialog is up does nothing. The consent dialog writes the user's choice into
 * `LauncherRuntime.Settings`, saves it, tells `PreferencesPane`, and starts a hardware telemetry
 * sync on acceptance. The update dialog gets release notes, lays an overlay over them, and routes
 * its three buttons to an `UpdateDialogState`; when the dialog closes, it disposes that state's
 * download and returns focus to the launch button.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LauncherVI.Engine;
using LauncherVI.Plugins;
using LauncherVI.Updates;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace LauncherVI;

public sealed partial class MainWindow : IPluginHostBridge
{
    private async Task ShowTelemetryConsentDialogAsync()
    {
        // The consent prompt also stays away while an error dialog is open, so two content dialogs
        // are never requested on the same root.
        if (_closed || _telemetryDialogOpen || _errorDialogOpen)
        {
            return;
        }

        XamlRoot? xamlRoot = Root.XamlRoot;
        // A ContentDialog cannot be shown without a XamlRoot. Returning here leaves the stored
        // consent state untouched.
        if (xamlRoot is null)
        {
            return;
        }

        LauncherDialogTheme theme = LauncherDialogTheme.FromPalette(_palette, _appearance.WindowStyle == AppearanceWindowStyle.Windows11);
        StackPanel panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "为帮助社区建立更准确的硬件兼容与帧率数据库，Launcher VI 希望在您运行游戏时匿名采集以下非个人隐私数据：",
            FontSize = 13,
            Foreground = new SolidColorBrush(theme.Muted),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
        });
        // The card tint depends on the palette: white at alpha 18 on dark themes, black at alpha
        // 60 on light themes.
        Border dataCard = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(theme.Line), Background = new SolidColorBrush(_palette.IsDark ? Microsoft.UI.ColorHelper.FromArgb(18, 255, 255, 255) : Microsoft.UI.ColorHelper.FromArgb((byte)60, 0, 0, 0)), Padding = new Thickness(13, 10, 13, 10) };
        StackPanel dataList = new StackPanel { Spacing = 8 };
        dataList.Children.Add(ConsentDataRow("\uE950", "硬件配置", "显卡（GPU、显存与驱动）、处理器（CPU）、内存（容量/代数/频率）与系统版本", theme.Accent, theme.Text, theme.Muted));
        dataList.Children.Add(ConsentDataRow("\uE9D9", "运行性能与画质", "所选仓库/构建版本、渲染与输出分辨率、超分/光追/插帧状态、平均帧率与 1% Low 帧、显存与 GPU 负载、脱敏报错信息等", theme.Accent, theme.Text, theme.Muted));
        dataList.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(theme.Line), Margin = new Thickness(0, 1, 0, 1) });
        Grid noticeGrid = new Grid { ColumnSpacing = 8 };
        noticeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        noticeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        FontIcon noticeIcon = new FontIcon { Glyph = "\uEA18", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 13 };
        noticeIcon.Foreground = new SolidColorBrush(theme.Muted);
        noticeIcon.VerticalAlignment = VerticalAlignment.Top;
        noticeIcon.Margin = new Thickness(0, 2, 0, 0);
        Grid.SetColumn(noticeIcon, 0);
        noticeGrid.Children.Add(noticeIcon);
        TextBlock noticeText = new TextBlock { Text = "不采集任何个人文件、账号密码或隐私信息；仅在进入游戏并开始实际操作后才采样（自动跳过菜单与管线编译期），退出后静默上报，不影响游戏性能，随时可在「设置 → 账号」一键关闭。", FontSize = 12, Foreground = new SolidColorBrush(theme.Muted), TextWrapping = TextWrapping.Wrap, LineHeight = 18 };
        Grid.SetColumn(noticeText, 1);
        noticeGrid.Children.Add(noticeText);
        dataList.Children.Add(noticeGrid);
        dataCard.Child = dataList;
        panel.Children.Add(dataCard);
        // The accent colour's RGB is reused with alpha 68 for the border and alpha 24 for the
        // fill, so the card follows the current accent.
        Border rewardCard = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(68, theme.Accent.R, theme.Accent.G, theme.Accent.B)), Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(24, theme.Accent.R, theme.Accent.G, theme.Accent.B)), Padding = new Thickness(13, 8, 13, 8) };
        Grid rewardGrid = new Grid { ColumnSpacing = 12 };
        rewardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rewardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // `CreateRankBadge` may return null. Column 0 is Auto-sized, so without a badge it shrinks
        // to zero and the text fills the row.
        FrameworkElement? badge = CreateRankBadge("star-scout", null, 13);
        if (badge is not null)
        {
            badge.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(badge, 0);
            rewardGrid.Children.Add(badge);
        }
        StackPanel rewardText = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        StackPanel rewardHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        rewardHeader.Children.Add(new TextBlock { Text = "星探激励 · 点亮专属身份头衔", FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = new SolidColorBrush(theme.Text), VerticalAlignment = VerticalAlignment.Center });
        // A negative count is treated as unknown and the participant line is left out. "N0" uses
        // the current culture, so 12345 shows as "12,345" in an en-US culture.
        if (_starScoutCount >= 0)
        {
            rewardHeader.Children.Add(new TextBlock { Text = string.Concat("· 已有 ", _starScoutCount.ToString("N0"), " 人加入"), FontSize = 11.5, Foreground = new SolidColorBrush(theme.Muted), VerticalAlignment = VerticalAlignment.Center });
        }
        rewardText.Children.Add(rewardHeader);
        rewardText.Children.Add(new TextBlock { Text = "同意并绑定网站账号后，将自动点亮官网与弹幕的「星探」专属徽章。", FontSize = 12, Foreground = new SolidColorBrush(theme.Muted), TextWrapping = TextWrapping.Wrap, LineHeight = 17 });
        Grid.SetColumn(rewardText, 1);
        rewardGrid.Children.Add(rewardText);
        rewardCard.Child = rewardGrid;
        panel.Children.Add(rewardCard);
        // No secondary button is passed, so the only outcomes are Primary (accept) or a close, and
        // a close counts as decline.
        ContentDialog dialog = LauncherDialog.Create(xamlRoot, theme, "加入星探众测计划（隐私授权）", LauncherDialog.Scroll(panel, 380.0), primaryButtonText: "同意并加入星探", secondaryButtonText: null, closeButtonText: "暂不开启", defaultButton: ContentDialogButton.Primary);
        AttachDialogBackSound(dialog);
        // The flag is set immediately before awaiting, so the guard at the top rejects any second
        // call made while this dialog is showing.
        _telemetryDialogOpen = true;

        try
        {
            ContentDialogResult result = await dialog.ShowAsync();

            LauncherSettings settings = LauncherRuntime.Settings;
            // Every result other than Primary, including a close by Escape or the close button, is
            // stored as "declined".
            bool accepted = result == ContentDialogResult.Primary;
            settings.Telemetry.ConsentState = accepted ? "accepted" : "declined";
            // The consent version is written as the constant 2 for both accept and decline.
            settings.Telemetry.ConsentVersion = 2;
            if (!accepted)
            {
                // Declining clears the synced flag. Accepting leaves it as it was, for the sync to
                // update.
                settings.Telemetry.StarScoutSynced = false;
            }
            // Settings are saved before the preferences pane is updated, so the persisted state
            // and the UI agree.
            LauncherRuntime.Save();
            PreferencesPane.SetStarScoutConsent(accepted);
            if (accepted)
            {
                // This call is not awaited. The dialog method finishes while the sync continues.
                SyncHardwareTelemetryAsync();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is UnauthorizedAccessException)
        {
            LauncherLog.Write("telemetry", string.Concat("隐私授权弹窗未能打开：", ex.Message));
        }
        finally
        {
            // Running in `finally`, this reset also happens when `ShowAsync` throws, so a failed
            // show does not block later prompts.
            _telemetryDialogOpen = false;
        }
    }

    private async Task ShowUpdateDialogAsync(CancellationTokenSource action, string version, string? notesOverride, bool notesFailedOverride)
    {
        // The state object carries the window, the cancellation source and the version that the
        // button handlers wired below rely on.
        UpdateDialogState state = new UpdateDialogState
        {
            owner = this,
            action = action,
            version = version
        };

        // Only one update dialog may be open at a time.
        if (_closed || _updateDialogOpen)
        {
            return;
        }

        XamlRoot? xamlRoot = Root.XamlRoot;
        if (xamlRoot is null)
        {
            return;
        }

        string notesText = notesOverride ?? string.Empty;
        bool notesFailed = notesFailedOverride;
        // Notes are fetched only when the caller passed none and did not mark them as failed.
        // `ConfigureAwait(true)` keeps the continuation on the UI thread, which the element
        // construction below needs.
        if (notesOverride is null && !notesFailed)
        {
            // With no available update, nothing is fetched. Empty notes then fall through to the
            // "unavailable" text.
            UpdateRelease? release = _availableUpdate;
            if (release is not null)
            {
                UpdateNotesResult fetched = await FetchUpdateNotesAsync(state.version, release.FeedUri, state.action.Token).ConfigureAwait(true);
                notesText = fetched.Notes ?? string.Empty;
                notesFailed = fetched.Failed;
            }
        }

        if (string.IsNullOrWhiteSpace(notesText))
        {
            // Example: if the fetch fails and returns no notes, notesFailed is true and
            // "updateDialogNotesFailed" is shown. If the notes are empty without a failure,
            // "updateDialogNotesUnavailable" is shown instead.
            notesText = _text.Get(notesFailed ? "updateDialogNotesFailed" : "updateDialogNotesUnavailable");
        }

        // The notes fetch may await for some time, so the closed and cancellation checks are
        // repeated before any UI is built.
        if (_closed || state.action.IsCancellationRequested)
        {
            return;
        }

        LauncherDialogTheme theme = LauncherDialogTheme.FromPalette(_palette, _appearance.WindowStyle == AppearanceWindowStyle.Windows11);
        TextBlock versions = new TextBlock
        {
            Text = string.Format(CultureInfo.CurrentCulture, _text.Get("updateDialogVersionsFormat"), LauncherBuildInfo.DisplayVersion, state.version),
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = new SolidColorBrush(theme.Muted),
            TextWrapping = TextWrapping.Wrap,
        };
        // Markdown notes are shown as plain text in a scroll area sized with 320.
        var scroller = LauncherDialog.Scroll(LauncherDialog.Text(LauncherMarkdown.ToPlainText(notesText), theme, false, 13), 320.0);
        state.progressText = new TextBlock
        {
            Text = string.Empty,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(theme.Text),
        };
        var progress = state.progressText;
        // The bar starts indeterminate. Its 0–100 range is set so a percentage can be shown once
        // it becomes determinate.
        state.progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            IsIndeterminate = true,
            Width = 220,
        };
        StackPanel foregroundPanel = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        foregroundPanel.Children.Add(progress);
        foregroundPanel.Children.Add(state.progressBar);
        // The overlay shares the Grid cell with the notes scroller, so when made visible it covers
        // the notes at 0.92 opacity. It starts collapsed.
        state.overlay = new Grid
        {
            Background = new SolidColorBrush(theme.Surface) { Opacity = 0.92 },
            Visibility = Visibility.Collapsed,
        };
        state.overlay.Children.Add(foregroundPanel);

        var content = new Grid();
        content.Children.Add(scroller);
        content.Children.Add(state.overlay);
        StackPanel panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(versions);
        panel.Children.Add(content);
        state.dialog = LauncherDialog.Create(
            xamlRoot, theme,
            _text.Get("updateDialogHeading"), panel,
            primaryButtonText: _text.Get("updateDialogInstall"),
            secondaryButtonText: _text.Get("updateDialogLater"),
            closeButtonText: _text.Get("updateDialogIgnore"),
            defaultButton: ContentDialogButton.Primary);
        AttachDialogBackSound(state.dialog);
        // The download starts as null and installing as false, so the `finally` below only
        // disposes a download created during this showing.
        state.download = null;
        state.installing = false;
        // The Install, Later and Ignore clicks are handled by the state object, not by this
        // method.
        state.dialog.PrimaryButtonClick += state.OnInstallClick;
        state.dialog.SecondaryButtonClick += state.OnLaterClick;
        state.dialog.CloseButtonClick += state.OnIgnoreClick;
        _updateDialogOpen = true;

        ContentDialogResult finalResult;
        try
        {
            finalResult = await state.dialog.ShowAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is UnauthorizedAccessException)
        {
            LauncherLog.Write("update", "更新弹窗失败：" + ex.Message);
            return;
        }
        finally
        {
            // Cleanup runs on every exit path. It disposes any download the handlers started,
            // clears it, and moves focus back to the launch button.
            _updateDialogOpen = false;
            state.download?.Dispose();
            state.download = null;
            LaunchButton.Focus(FocusState.Programmatic);
        }

        // Only an Install result clears the skipped tag. The setting is changed in memory and not
        // saved in this method. A failed show returns earlier and never reaches this line.
        if (finalResult == ContentDialogResult.Primary)
        {
            LauncherRuntime.Settings.Updates.SkippedTag = string.Empty;
        }
    }
}
