/*
 * Builds the moderation back-office pieces of the danmaku overlay and runs the async loads and
 * decisions behind them: review cards for word-filter hits, mute cards with a two-step lift
 * confirmation, and status badges. RefreshAdminAsync fills one of two shared lists, either the
 * review page (tab 0) or the mute list, and a generation counter lets only the newest load write
 * results, status and the rebuilt body. DecideReviewAsync and LiftMuteAsync share the
 * _moderationBusy flag, so only one decision is in flight; after it they patch the pending
 * snapshot, the lists and the feedback line. Card buttons start these tasks fire-and-forget, and
 * ConfigureAwait(true) brings their continuations back to the UI context.
 */
namespace LauncherV.Danmaku;

/// <summary>
/// 把弹幕飞屏与底栏补进宿主提供的遮罩。浏览器默认期间后台和输入框都保留，并保持鼠标
/// 可用；游戏画面获得焦点时才启用独享语境。生命周期只通过公开上下文从宿主订阅，
/// 返回键、失焦和会话切换都取消后台请求并释放同一棵 XAML 子树。
/// </summary>
internal sealed partial class DanmakuOverlay : IDisposable
{
    /// <summary>
    /// Host context: supplies the current language, sounds and the log used throughout this file.
    /// </summary>
    private readonly LauncherVI.Plugins.IOverlayContext _context;
    private readonly DanmakuTheme _theme;
    private readonly DanmakuCanvas _board;
    private readonly DanmakuActions _actions;
    private readonly Microsoft.UI.Xaml.Controls.Border _dock;
    /// <summary>
    /// Passed to every backend call here, so host cancellation surfaces as
    /// OperationCanceledException in the catch blocks.
    /// </summary>
    private readonly CancellationToken _cancel;
    /// <summary>
    /// Checked again after every await, because disposal can happen while a request is still
    /// running.
    /// </summary>
    private bool _disposed;
    // -------------------------------------------------------------------
    // 历史记录层是否展开。
    // -------------------------------------------------------------------
    private bool _historyOpen;
    // -------------------------------------------------------------------
    // 违禁词审核与禁言后台管理。加载代次与稳定标识保证切页、刷新和
    // 决断返回后不会把过期结果写进当前列表。
    // -------------------------------------------------------------------
    private Microsoft.UI.Xaml.Controls.Primitives.Popup _mentionPopup;
    /// <summary>
    /// Stays null until the admin panel builds its status line, so every write to it is guarded by
    /// a null check.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.TextBlock _adminStatus;
    private bool _adminOpen;
    /// <summary>
    /// 0 selects the word-review page; any other value loads the mute list instead.
    /// </summary>
    private int _adminTab;
    // "pending" | "banned" | "all"
    private string _adminFilter;
    /// <summary>
    /// Bumped by each RefreshAdminAsync; a load whose captured value no longer matches is stale and
    /// writes nothing.
    /// </summary>
    private int _adminGeneration;
    /// <summary>
    /// Cleared only by the load whose generation is current, so a superseded load never clears it
    /// early.
    /// </summary>
    private bool _adminLoading;
    /// <summary>
    /// Empty string means no error; each refresh resets it before loading.
    /// </summary>
    private string _adminError;
    /// <summary>
    /// Last feedback text; refreshes never clear it, so it reappears whenever a load ends without
    /// an error.
    /// </summary>
    private string _adminNote;
    private readonly System.Collections.Generic.List<DanmakuWordReview> _adminReviews;
    private readonly System.Collections.Generic.List<DanmakuMuteRecord> _adminMutes;
    // 待审队列的标识快照，不替换管理层当前的切页队列；加载失败时保留上一份成功值。
    private readonly System.Collections.Generic.Dictionary<string, DanmakuWordReview> _pendingReviews;
    /// <summary>
    /// Becomes true after the first successful load under the "pending" filter and is never reset
    /// in this file.
    /// </summary>
    private bool _pendingReviewsKnown;
    // 当前小窗露出的复核记录。决断串行推进，处理期间不接受新的决断。
    private DanmakuWordReview _reviewPeekRecord;
    private bool _moderationBusy;
    // 审核卡片：作者 + 时间、命中词、留言主文本；待审项带「放行/封禁」药丸，
    // 其余显示状态角标与封禁期限。
    private Microsoft.UI.Xaml.FrameworkElement BuildReviewCard(DanmakuWordReview record)
    {
        // The language is read once, so every label on the card uses the same locale.
        var language = _context.Language;
        var body = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 3 };
        // The star column takes the author name and the auto column takes the time, so a long name
        // is trimmed with an ellipsis rather than pushing the time out of view.
        var header = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 6 };
        header.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        header.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        var author = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = DisplayAuthor(record, language),
            FontSize = 11.5,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = _theme.TextBrush,
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(author, 0);
        header.Children.Add(author);
        var time = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = record.ReceivedAt is { } ts ? DanmakuModerationClock.Beijing(ts) : string.Empty,
            FontSize = 10.5,
            Foreground = _theme.MutedBrush,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(time, 1);
        header.Children.Add(time);
        body.Children.Add(header);
        // The rule line is omitted when no word matched, so the card then has only header and
        // message.
        if (record.MatchedWord.Length > 0)
        {
            body.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = DanmakuLocale.ModerationRule(language, record.MatchedWord),
                FontSize = 10.5,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    DanmakuTheme.Mix(_theme.MutedColor, DangerInk(), _theme.IsDark ? 0.55 : 0.45)),
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
            });
        }
        body.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = record.MessageText.Length > 0 ? record.MessageText : "…",
            FontSize = 12.5,
            Foreground = _theme.TextBrush,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            MaxLines = 4,
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
        });
        // Only pending records get action buttons; decided ones get a status badge instead.
        if (record.IsPending)
        {
            var release = MakeModerationButton(DanmakuLocale.ModerationRelease(language), false, danger: false);
            // Release decides directly with no duration. Ban goes through ModerateReviewAsync
            // instead of deciding here. The busy flag in DecideReviewAsync drops clicks made while
            // another decision is running.
            release.Click += (_, _) => _ = DecideReviewAsync(record, false, null);
            var ban = MakeModerationButton(DanmakuLocale.ModerationBan(language), true, danger: true);
            ban.Click += (_, _) => _ = ModerateReviewAsync(record);
            body.Children.Add(new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 3, 0, 0),
                Children = { release, ban },
            });
        }
        else
        {
            var status = new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 6,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 3, 0, 0),
            };
            status.Children.Add(StatusBadge(record));
            if (record.IsBanned)
            {
                // Label order: BanWithoutMute wins, then Permanent, then an expiry time; a ban
                // with neither flag nor expiry also falls back to the no-mute text.
                status.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = record.BanWithoutMute
                        ? DanmakuLocale.ModerationBanNoMute(language)
                        : record.Permanent
                            ? DanmakuLocale.ModerationPermanent(language)
                            : record.SanctionExpiresAt is { } until
                                ? DanmakuLocale.ModerationMuteUntil(language, DanmakuModerationClock.Beijing(until))
                                : DanmakuLocale.ModerationBanNoMute(language),
                    FontSize = 10.5,
                    Foreground = _theme.MutedBrush,
                    VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                });
            }
            body.Children.Add(status);
        }
        // The card surface is mixed toward the text color with weight 0.06 on dark themes, 0.035
        // on light ones and 0 in high contrast; BuildMuteCard uses the same recipe.
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(DanmakuTheme.Mix(
                _theme.SurfaceColor,
                _theme.TextColor,
                _theme.IsHighContrast ? 0d : _theme.IsDark ? 0.06 : 0.035)),
            BorderBrush = _theme.LineBrush,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = _theme.ControlRadius(),
            Padding = new Microsoft.UI.Xaml.Thickness(9, 7, 9, 7),
            Child = body,
        };
    }
    /// <summary>复核状态角标：待审、已封禁或已放行，边框与文字沿用同一种状态色。</summary>
    private Microsoft.UI.Xaml.Controls.Border StatusBadge(DanmakuWordReview record)
    {
        var language = _context.Language;
        string text;
        Windows.UI.Color ink;
        // IsReleased is checked first, so a record with both flags set shows as released.
        if (!record.IsReleased)
        {
            text = record.IsBanned
                ? DanmakuLocale.ModerationStatusBanned(language)
                : DanmakuLocale.ModerationStatusPending(language);
            // Banned badges use the danger ink and pending ones the muted color.
            ink = record.IsBanned ? DangerInk() : _theme.MutedColor;
        }
        else
        {
            text = DanmakuLocale.ModerationStatusReleased(language);
            // Released badges use one fixed color for dark themes and another for light ones.
            ink = _theme.IsDark
                ? Windows.UI.Color.FromArgb(0xFF, 0x8B, 0xE0, 0xA8)
                : Windows.UI.Color.FromArgb(0xFF, 0x1F, 0x7A, 0x45);
        }
        var label = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = text,
            FontSize = 10.5,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ink),
        };
        // The fill mixes the surface with the badge ink at 0.22 and alpha 0xEB, and the border
        // mixes the line color with the ink at 0.5, so fill, border and text share one hue.
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(DanmakuTheme.WithAlpha(
                DanmakuTheme.Mix(_theme.SurfaceColor, ink, 0.22), 0xEB)),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                DanmakuTheme.Mix(_theme.LineColor, ink, 0.5)),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = _theme.PillRadius(),
            Padding = new Microsoft.UI.Xaml.Thickness(7, 1, 7, 1),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            Child = label,
        };
    }

    // 禁言卡片：时长 + 到期/永久 + 「解除禁言」药丸；点下去才亮第二步内联确认。
    private Microsoft.UI.Xaml.FrameworkElement BuildMuteCard(DanmakuMuteRecord record)
    {
        var language = _context.Language;
        var body = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 3 };
        body.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = record.MessageText.Length > 0 ? record.MessageText : "…",
            FontSize = 12.5,
            Foreground = _theme.TextBrush,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
        });
        // A permanent mute and a mute with no ExpiresAt both show the permanent label.
        var until = record.Permanent
            ? DanmakuLocale.ModerationPermanent(language)
            : record.ExpiresAt is { } exp
                ? DanmakuLocale.ModerationMuteUntil(language, DanmakuModerationClock.Beijing(exp))
                : DanmakuLocale.ModerationPermanent(language);
        var meta = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8,
        };
        // The duration label and the until text sit side by side on one muted meta row.
        meta.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = DanmakuMuteDuration.Label(language, record.Duration),
            FontSize = 10.5,
            Foreground = _theme.MutedBrush,
        });
        meta.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = until,
            FontSize = 10.5,
            Foreground = _theme.MutedBrush,
        });
        body.Children.Add(meta);
        // 解禁:「解除禁言」点下去才亮第二步内联确认，避免误触把禁言直接放掉
        var liftButton = MakeModerationButton(DanmakuLocale.ModerationLift(language), false, danger: true);
        var liftRow = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 3, 0, 0),
            Children = { liftButton },
        };
        // The confirm row starts collapsed and swaps visibility with liftRow. Both live only in
        // this card instance, so re-rendering the body resets the card to its first step.
        var confirm = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 3, 0, 0),
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
        };
        var liftCancel = MakeModerationButton(DanmakuLocale.ModerationLiftNo(language), false, danger: false);
        var liftConfirm = MakeModerationButton(DanmakuLocale.ModerationLiftYes(language), true, danger: true);
        var liftAskLabel = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = DanmakuLocale.ModerationLiftConfirm(language),
            FontSize = 10.5,
            Foreground = _theme.MutedBrush,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        confirm.Children.Add(liftAskLabel);
        confirm.Children.Add(liftCancel);
        confirm.Children.Add(liftConfirm);
        // The first step only plays a sound and swaps the rows; no request is sent yet.
        liftButton.Click += (_, _) =>
        {
            _context.PlaySound("selected");
            liftRow.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            confirm.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        };
        // Cancel restores the single lift button without touching the mute.
        liftCancel.Click += (_, _) =>
        {
            _context.PlaySound("back");
            confirm.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            liftRow.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        };
        // After a successful lift the body is re-rendered and the card disappears. On failure the
        // confirm row stays open, so the user can retry.
        liftConfirm.Click += (_, _) => _ = LiftMuteAsync(record);
        body.Children.Add(liftRow);
        body.Children.Add(confirm);
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(DanmakuTheme.Mix(
                _theme.SurfaceColor,
                _theme.TextColor,
                _theme.IsHighContrast ? 0d : _theme.IsDark ? 0.06 : 0.035)),
            BorderBrush = _theme.LineBrush,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = _theme.ControlRadius(),
            Padding = new Microsoft.UI.Xaml.Thickness(9, 7, 9, 7),
            Child = body,
        };
    }

    /// <summary>
    /// force lets a new load start while another is in flight; the older one is then dropped by the
    /// generation check.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshAdminAsync(bool force)
    {
        // 加载在途时只有强制刷新才会重新发起；加载代次挡住过期的返回结果。
        if (_disposed || !_actions.CanModerate || !_adminOpen || !force && _adminLoading)
        {
            return;
        }
        // Captures this load's generation before any await, so later checks can tell whether a
        // newer load has started.
        var generation = ++_adminGeneration;
        _adminLoading = true;
        _adminError = string.Empty;
        // The header is rendered after _adminLoading is set to true.
        RenderAdminHeader();
        if (_adminStatus is not null)
        {
            // A loading text is shown right away, before the request goes out.
            _adminStatus.Text = DanmakuLocale.ModerationLoading(_context.Language);
            _adminStatus.Foreground = _theme.MutedBrush;
        }
        try
        {
            if (_adminTab == 0)
            {
                // Sends the current filter, 50 and null to the backend.
                var page = await _actions.ListWordReviewsAsync(_adminFilter, 50, null, _cancel).ConfigureAwait(true);
                // Leaving here also skips the state updates in the finally block, which leaves the
                // state to the newer load.
                if (_disposed || generation != _adminGeneration)
                {
                    return;
                }
                if (!page.Ok)
                {
                    // On failure the previous list is kept and only the error is recorded.
                    _adminError = page.Detail;
                }
                else
                {
                    _adminReviews.Clear();
                    _adminReviews.AddRange(page.Records);
                    // Only the "pending" filter rebuilds the pending snapshot, because other
                    // filters return records that are not pending.
                    if (string.Equals(_adminFilter, "pending", StringComparison.Ordinal))
                    {
                        // The snapshot is replaced as a whole, keyed by Id; if an Id repeats, the
                        // later record wins.
                        _pendingReviews.Clear();
                        foreach (var review in page.Records)
                        {
                            _pendingReviews[review.Id] = review;
                        }
                        _pendingReviewsKnown = true;
                        SetPendingReviewCount(_pendingReviews.Count);
                        // A review peek whose record is no longer pending is hidden so it can't be
                        // decided twice.
                        var visible = _reviewPeekRecord;
                        if (visible is not null && !_pendingReviews.ContainsKey(visible.Id))
                        {
                            HideReviewPeek();
                        }
                    }
                }
            }
            else
            {
                // The mute tab ignores _adminFilter and loads the whole mute list.
                var mutes = await _actions.ListMutesAsync(_cancel).ConfigureAwait(true);
                if (_disposed || generation != _adminGeneration)
                {
                    return;
                }
                if (!mutes.Ok)
                {
                    _adminError = mutes.Detail;
                }
                else
                {
                    _adminMutes.Clear();
                    _adminMutes.AddRange(mutes.Mutes);
                }
            }
        }
        catch (Exception error) when (error is InvalidOperationException or OperationCanceledException or System.Runtime.InteropServices.COMException)
        {
            // Cancellation gets its own message; InvalidOperationException and COMException share
            // a generic failure text.
            _adminError = error is OperationCanceledException
                ? DanmakuLocale.ModerationLoadCanceled(_context.Language)
                : DanmakuLocale.ModerationLoadFailedGeneric(_context.Language);
        }
        finally
        {
            // Example: load A has generation 1, a forced refresh starts B with generation 2, and A
            // then returns. A sees 1 ≠ 2 and leaves the loading flag, status and body to B.
            if (!_disposed && generation == _adminGeneration)
            {
                _adminLoading = false;
                if (_adminStatus is not null)
                {
                    // Status priority: an error first, then the saved feedback note, and otherwise
                    // a blank muted line.
                    if (_adminError.Length > 0)
                    {
                        _adminStatus.Text = DanmakuLocale.ModerationLoadFailed(_context.Language, _adminError);
                        _adminStatus.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(DangerInk());
                    }
                    else if (_adminNote.Length > 0)
                    {
                        _adminStatus.Text = _adminNote;
                        _adminStatus.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(_theme.AccentStrongColor);
                    }
                    else
                    {
                        _adminStatus.Text = string.Empty;
                        _adminStatus.Foreground = _theme.MutedBrush;
                    }
                }
                // The body is rebuilt even after an error, so the previous lists stay visible
                // under the error text.
                RenderAdminBody();
            }
        }
    }

    private void UpsertAdminReview(DanmakuWordReview record)
    {
        // 筛选为 pending 时封禁项会从当前列表里消失；全部视图它仅是状态变化。用标识
        // 合并能避免整表刷新把还开着内联二次确认的其它卡片收起。
        var keep = string.Equals(_adminFilter, "all", StringComparison.Ordinal)
            || string.Equals(_adminFilter, record.Status, StringComparison.Ordinal);
        // Matches by ordinal Id. The record's Status string is compared with the filter names, so
        // it must use the same values.
        var index = _adminReviews.FindIndex(item => string.Equals(item.Id, record.Id, StringComparison.Ordinal));
        if (keep)
        {
            // Example: with the filter at "pending", a review now banned gives keep = false and
            // its card is removed. Under "all" it is replaced in place, and a new record is
            // inserted at the top.
            if (index >= 0) _adminReviews[index] = record; else _adminReviews.Insert(0, record);
        }
        else if (index >= 0) _adminReviews.RemoveAt(index);
        RenderAdminBody();
    }

    /// <summary>决断一条复核：放行，或按时长封禁。决断落地后更新待审计数、
    /// 收起对应小窗并给出反馈；后台已打开时再刷新列表。</summary>
    private async System.Threading.Tasks.Task DecideReviewAsync(DanmakuWordReview record, bool ban, string duration)
    {
        // Returns silently for a non-pending record or while another decision or lift is in
        // flight.
        if (_disposed || !_actions.CanModerate || !record.IsPending || _moderationBusy) return;
        _moderationBusy = true;
        var language = _context.Language;
        try
        {
            var decision = await _actions.DecideWordReviewAsync(
                record.Id, ban ? "ban" : "release", ban ? duration : null, _cancel).ConfigureAwait(true);
            if (_disposed) return;
            // On failure the backend detail becomes the feedback. The finally block still clears
            // the busy flag.
            if (!decision.Ok)
            {
                ModerationNote(decision.Detail);
                return;
            }
            // The snapshot and the pending count are updated locally, without waiting for a
            // reload.
            _pendingReviews.Remove(record.Id);
            SetPendingReviewCount(_pendingReviews.Count);
            if (_reviewPeekRecord is { } visible && string.Equals(visible.Id, record.Id, StringComparison.Ordinal))
            {
                HideReviewPeek();
            }
            // The text reads permanent if the backend flags it or returns "permanent". Otherwise
            // the label uses the returned duration, then the requested one, then an empty string.
            var note = ban
                ? decision.Permanent || string.Equals(decision.Duration, "permanent", StringComparison.Ordinal)
                    ? DanmakuLocale.ModerationDialogDonePermanent(language)
                    : DanmakuLocale.ModerationDialogDone(
                        language,
                        DanmakuMuteDuration.Label(language, decision.Duration.Length > 0 ? decision.Duration : duration ?? string.Empty))
                : DanmakuLocale.ModerationDialogReleased(language);
            ModerationNote(note);
            if (_adminOpen)
            {
                // Awaited while still busy, so no new decision can start until the list has
                // reloaded.
                await RefreshAdminAsync(true).ConfigureAwait(true);
            }
        }
        catch (Exception error) when (error is InvalidOperationException or OperationCanceledException or System.Runtime.InteropServices.COMException)
        {
            _context.Log.Warn("复核决断失败（" + error.GetType().Name + "）：" + error.Message);
        }
        finally
        {
            // Runs on every exit, including the early returns, so the busy flag, thinking-dock
            // visibility and layout are always restored.
            _moderationBusy = false;
            UpdateThinkingDockVisibility();
            LayoutEverything();
        }
    }

    // 解除禁言：成功后从列表移除该条并给出反馈。
    private async System.Threading.Tasks.Task LiftMuteAsync(DanmakuMuteRecord record)
    {
        // Shares _moderationBusy with DecideReviewAsync, so a lift and a review decision can't
        // overlap.
        if (_disposed || !_actions.CanModerate || _moderationBusy) return;
        _moderationBusy = true;
        try
        {
            var result = await _actions.LiftMuteAsync(record.Id, _cancel).ConfigureAwait(true);
            if (_disposed) return;
            if (!result.Ok)
            {
                ModerationNote(result.Detail);
                return;
            }
            // Removes every entry with the same Id, which also covers duplicates.
            _adminMutes.RemoveAll(item => string.Equals(item.Id, record.Id, StringComparison.Ordinal));
            ModerationNote(DanmakuLocale.ModerationLifted(_context.Language));
            // Re-rendering the body drops this card, and its confirm row with it.
            RenderAdminBody();
        }
        catch (Exception error) when (error is InvalidOperationException or OperationCanceledException or System.Runtime.InteropServices.COMException)
        {
            _context.Log.Warn("解除禁言失败（" + error.GetType().Name + "）：" + error.Message);
        }
        finally
        {
            _moderationBusy = false;
        }
    }

    private void OnCanvasModerationRequested(object sender, DanmakuMessage message)
    {
        // The returned task is discarded; the canvas handler doesn't wait for the moderation flow.
        _ = ModerateMessageAsync(message);
    }

    private void NoteAdminStatus(string note)
    {
        // 把反馈记到后台状态行，刷新后仍能看到。
        if (note.Length == 0 || _adminStatus is null)
        {
            return;
        }
        // Saving the note lets the finally block in RefreshAdminAsync show it again after the next
        // load that has no error.
        _adminNote = note;
        _adminStatus.Text = note;
        _adminStatus.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(_theme.AccentStrongColor);
    }

    private void ModerationNote(string text)
    {
        // 后台已打开就直写状态行，否则以浮动提示露头。
        if (text.Length == 0)
        {
            return;
        }
        // The status line is used only when the panel is open and built; otherwise the text
        // appears as a floating notice.
        if (_adminOpen && _adminStatus is not null)
        {
            NoteAdminStatus(text);
        }
        else
        {
            FlashNotice(text);
        }
    }

    private void ConfigureSubtleIconButton(
        Microsoft.UI.Xaml.Controls.Button button,
        Microsoft.UI.Xaml.Controls.FontIcon icon,
        string automationId,
        string name,
        string tooltip)
    {
        button.Content = icon;
        // Width and MinWidth are both 30 and Height and MinHeight both 32, fixing the hit area at
        // 30×32.
        button.Width = 30;
        button.Height = 32;
        button.MinWidth = 30;
        button.MinHeight = 32;
        button.Padding = new Microsoft.UI.Xaml.Thickness(0);
        button.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
        // A transparent background and no border keep only the icon visible, while system focus
        // visuals still mark keyboard focus.
        button.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
        button.HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
        button.VerticalContentAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        button.UseSystemFocusVisuals = true;
        // The automation id, the name for screen readers and the tooltip are set from separate
        // arguments.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(button, automationId);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, name);
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(button, tooltip);
    }

    private void OnDockPointerWheelChanged(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
    {
        // 历史记录打开或候选菜单弹出时滚轮留给它们，其余交给画布判断是否处理。
        if (_disposed
            || _historyOpen
            || _mentionPopup?.IsOpen == true)
        {
            return;
        }
        // The wheel delta is read from the pointer point relative to the dock.
        var delta = args.GetCurrentPoint(_dock).Properties.MouseWheelDelta;
        // The event is marked handled only when the canvas consumed the delta, so unused wheel
        // input keeps routing.
        if (_board.HandleWheelDelta(delta)) args.Handled = true;
    }

}
