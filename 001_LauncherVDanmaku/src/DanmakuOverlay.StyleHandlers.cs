/*
 * Loads the history panel with retries and a fallback to recent messages, and handles the style
 * flyout's rank-tag and colour choices and the moderation dialogs. History loads carry a
 * generation number, so only the newest load may update the UI, and only while the panel is open.
 * Tag and colour changes show the new value at once and save it. They restore the previous value
 * when the save neither succeeds nor is queued. Moderation entry points skip targets that cannot
 * be moderated or a busy or open dialog, then build a target and run the shared dialog.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Net.Http;
using System.Text.Json;
using Windows.UI;
using Windows.UI.Text;

namespace LauncherV.Danmaku;

internal sealed partial class DanmakuOverlay : IDisposable
{
    private async void LoadHistoryAsync()
    {
        if (_disposed || _actions is null) return;
        // Incrementing the generation makes any earlier load still in flight stale; each check of
        // gen after an await discards its result.
        int gen = ++_historyLoadGen;
        if (_historyRetryButton is { }) _historyRetryButton.Visibility = Visibility.Collapsed;
        // 先把已有缓存秒出来，而不是只显示“加载中”
        if (_historyCache.Count > 0 && _historyList is { Children.Count: 0 })
            RenderHistoryMessages(_historyCache);
        if (_historyStatus is { }) _historyStatus.Text = Text("pluginsDanmakuLoading", "正在读取历史弹幕…");

        try
        {
            DanmakuHistoryResult result = new(false, Array.Empty<DanmakuMessage>(), false, string.Empty);
            // Two delays give at most three calls: the first, a retry after 600 ms, then a retry
            // after 1500 ms.
            int[] delays = [600, 1500];
            for (int attempt = 0; attempt <= delays.Length; attempt++)
            {
                result = await _actions.GetHistoryAsync(50, _cancel).ConfigureAwait(true);
                if (_disposed || gen != _historyLoadGen || !_historyOpen) return;
                // Leaves the loop on success, after the last call (attempt == 2) or when the
                // failure is not judged transient, so only transient failures wait and retry.
                if (result.Ok || attempt == delays.Length || !IsTransientHistoryFailure(result.Detail)) break;
                if (_historyStatus is { }) _historyStatus.Text = DanmakuLocale.Pick(_context.Language, "弹幕历史繁忙，正在自动重试…", "彈幕歷史忙碌，正在自動重試…", "History busy, retrying…", "履歴を再取得しています…");
                // Cancelling _cancel during the wait ends the load without touching the status
                // text.
                try { await Task.Delay(delays[attempt], _cancel).ConfigureAwait(true); }
                catch (OperationCanceledException) { return; }
                // Checked again because the panel may have closed, or a newer load started, during
                // the delay.
                if (_disposed || gen != _historyLoadGen || !_historyOpen) return;
            }

            if (_historyList is null || _historyStatus is null) return;
            if (result.Ok)
            {
                // The second argument is true only when the result is not partial; a successful
                // load then redraws the whole merged cache.
                MergeHistoryCache(result.Messages, !result.Partial);
                RenderHistoryMessages(_historyCache);
                _historyStatus.Text = _historyCache.Count == 0
                    ? Text("pluginsDanmakuHistoryEmpty", "还没有历史弹幕。")
                    : Text("pluginsDanmakuHistoryHint",
                        $"最近 {_historyCache.Count} 条（倒序，最多 {50} 条）");
                // Scrolls to the top without animation.
                _historyScroll?.ChangeView(null, 0, null, disableAnimation: true);
                return;
            }

            // History still failed after retrying, so it falls back to the recent feed with the
            // same limit of 50, merged as partial.
            DanmakuHistoryResult fallback = await _actions.GetRecentAsync(50, _cancel).ConfigureAwait(true);
            if (_disposed || gen != _historyLoadGen || !_historyOpen || _historyList is null || _historyStatus is null) return;
            if (fallback.Ok && fallback.Messages.Count > 0) MergeHistoryCache(fallback.Messages, false);
            // Earlier cached messages are shown even if the fallback failed; the raw failure
            // detail appears only when the cache is empty.
            if (_historyCache.Count > 0)
            {
                RenderHistoryMessages(_historyCache);
                _historyStatus.Text = DanmakuLocale.Pick(_context.Language,
                    $"归档历史暂时繁忙，已显示最近 {_historyCache.Count} 条缓存/实时弹幕",
                    $"歸檔歷史暫時忙碌，已顯示最近 {_historyCache.Count} 條快取/即時彈幕",
                    $"Archive busy; showing {_historyCache.Count} recent/cached messages",
                    $"アーカイブ混雑中：直近/キャッシュ {_historyCache.Count} 件を表示中");
            }
            else
            {
                _historyStatus.Text = result.Detail;
            }
            // Both failure paths show Retry; the next load hides it again before it starts.
            if (_historyRetryButton is { }) _historyRetryButton.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // This is async void, so other exceptions are logged here rather than rethrown.
            _context.Log.Error("加载历史弹幕失败", ex);
        }
    }
    private sealed partial class StyleFlyoutScope
    {
        internal void SyncTagChecks(IReadOnlyList<string> activeTags)
        {
            if (tagChecks.Count == 0)
            {
                return;
            }
            // A null list falls back to prefs.RankTags; keys must match exactly under ordinal
            // comparison.
            HashSet<string> expected = new(activeTags ?? prefs.RankTags, StringComparer.Ordinal);
            // While the flag is set, any SaveRankTags call from the Checked/Unchecked handlers
            // returns at once, so syncing the boxes never saves.
            revertingChecks = true;
            try
            {
                foreach (var (key, check) in tagChecks)
                {
                    check.IsChecked = expected.Contains(key);
                }
            }
            finally
            {
                revertingChecks = false;
            }
        }
        internal void OnPreferencesChanged(DanmakuPreferencesResult next)
        {
            paintColor(next.SelectedColor);
            SyncTagChecks(next.SelectedRankTags);
            // The notice is hidden only after a successful change while not offline.
            if (next.Ok && notice is { Visibility: Visibility.Visible } && !offline)
            {
                notice.Visibility = Visibility.Collapsed;
            }
        }
        internal void OnTagChecked(object _, RoutedEventArgs __)
        {
            SaveRankTags();
        }
        internal void OnTagUnchecked(object _, RoutedEventArgs __)
        {
            SaveRankTags();
        }
        internal void OnFollowColorChecked(object _, RoutedEventArgs __)
        {
            // Only sets the overlay flag; nothing is saved here.
            overlay._sponsorTagFollowColor = true;
        }
        internal void OnFollowColorUnchecked(object _, RoutedEventArgs __)
        {
            overlay._sponsorTagFollowColor = false;
        }
        internal async void SaveRankTags()
        {
            if (overlay._disposed || revertingChecks)
            {
                return;
            }
            // Snapshot for rollback. If it is null, a rollback restores the boxes from
            // prefs.RankTags.
            List<string> previous = overlay._selectedRankTags?.ToList();
            // The saved order follows tagChecks, not the order of clicks.
            List<string> selected = tagChecks.Where(x => x.Item2.IsChecked.GetValueOrDefault()).Select(x => x.Item1).ToList();
            overlay._selectedRankTags = selected;
            try
            {
                DanmakuPreferencesSaveResult result = await overlay.SaveSelectionAsync(statusText).ConfigureAwait(true);
                // A queued save counts as accepted; only a save that failed outright restores the
                // previous tags and boxes.
                if (!result.Ok && !result.Queued && !overlay._disposed)
                {
                    overlay._selectedRankTags = previous;
                    HashSet<string> expected = new(previous ?? prefs.RankTags, StringComparer.Ordinal);
                    revertingChecks = true;
                    try
                    {
                        foreach (var (key, check) in tagChecks)
                        {
                            check.IsChecked = expected.Contains(key);
                        }
                    }
                    finally
                    {
                        revertingChecks = false;
                    }
                }
            }
            catch (Exception ex)
            {
                overlay._context.Log.Error("保存装备徽章失败", ex);
            }
        }
    }
    private sealed class ColorSwatchScope
    {
        internal async void OnSwatchClick(object _, RoutedEventArgs __)
        {
            if (owner.overlay._disposed)
            {
                return;
            }
            // Kept so a failed save can restore the colour shown before this click.
            string previous = owner.overlay._selectedColor;
            owner.overlay._selectedColor = captured;
            owner.paintColor(owner.overlay._selectedColor);
            try
            {
                DanmakuPreferencesSaveResult result = await owner.overlay.SaveSelectionAsync(owner.statusText).ConfigureAwait(true);
                // Reverts only if the colour is still this swatch's. Example: click red, then
                // blue; if red's save fails afterwards, _selectedColor is blue, not red, so blue
                // stays.
                if (!result.Ok && !result.Queued && !owner.overlay._disposed && string.Equals(owner.overlay._selectedColor, captured, StringComparison.Ordinal))
                {
                    owner.overlay._selectedColor = previous;
                    owner.paintColor(owner.overlay._selectedColor);
                }
            }
            catch (Exception ex)
            {
                owner.overlay._context.Log.Error("保存弹幕颜色失败", ex);
            }
        }
        /// <summary>
        /// The colour this swatch applies, fixed per handler instance.
        /// </summary>
        public string captured;

        public StyleFlyoutScope owner;
    }
    private sealed class ComposerScope
    {
        public string text;

        public DanmakuOverlay overlay;

        internal bool IsMentionMissing((int Position, string Value) m)
        {
            // A mention counts as missing only when neither the ASCII "@" nor the full-width "＠"
            // followed by its value is in the text; Position is not used.
            return !text.Contains("@" + m.Value, StringComparison.Ordinal) && !text.Contains("＠" + m.Value, StringComparison.Ordinal);
        }
        internal void FocusInlineSend()
        {
            // Focus moves only while the dock is expanded, the send button is enabled and no
            // overlay panel is open.
            if (!overlay._disposed && overlay._dockExpanded && overlay._inlineSend.IsEnabled && !overlay.OverlayPanelOpen())
            {
                try
                {
                    overlay._inlineSend.Focus(FocusState.Programmatic);
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
            }
        }
    }
    private async Task ModerateMessageAsync(DanmakuMessage message)
    {
        if (_disposed || !_actions.CanModerate)
        {
            return;
        }
        // Messages without an id, and admin, moderation or AI messages, are never offered for
        // moderation.
        if (message.Id.Length == 0 || message.Admin || message.IsModeration || message.IsAi)
        {
            return;
        }
        // Only one moderation dialog may run at a time.
        if (_moderationBusy || _moderationDialog?.IsOpen == true)
        {
            return;
        }
        string language = _context.Language;
        // Message targets have no matched word; the last argument is true for anonymous
        // non-members.
        DanmakuModerationTarget target = new(DanmakuModerationTargetKind.Message, message.Id, DanmakuChip.DisplayName(message, language), message.Text, string.Empty, message.Anonymous && !message.Member);
        await RunModerationDialogAsync(target, _adminOpen).ConfigureAwait(true);
    }
    private async Task ModerateReviewAsync(DanmakuWordReview record)
    {
        if (_disposed || !_actions.CanModerate || !record.IsPending)
        {
            return;
        }
        if (_moderationBusy || _moderationDialog?.IsOpen == true)
        {
            return;
        }
        string language = _context.Language;
        // A review with an empty author is passed as anonymous.
        DanmakuModerationTarget target = new(DanmakuModerationTargetKind.WordReview, record.Id, DisplayAuthor(record, language), record.MessageText, record.MatchedWord, record.Author.Length == 0);
        DanmakuModerationOutcome outcome = await RunModerationDialogAsync(target, _adminOpen).ConfigureAwait(true);
        // Only a successful outcome removes the review from the pending set and updates the count.
        if (outcome is not { Ok: true } || _disposed)
        {
            return;
        }
        _pendingReviews.Remove(record.Id);
        SetPendingReviewCount(_pendingReviews.Count);
        // The peek is hidden only when it shows this same review.
        DanmakuWordReview peek = _reviewPeekRecord;
        if (peek is { } && string.Equals(peek.Id, record.Id, StringComparison.Ordinal))
        {
            HideReviewPeek();
        }
    }
}
