/*
 * Controls the short-lived action notice and the pane's load and unload lifecycle.
 * ShowActionNotice fades the notice in and starts _noticeTimer, whose tick fades it out again.
 * Pane_Loaded picks the default section, builds rows and starts the single catalog fetch.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;

namespace LauncherVI;

public sealed partial class LauncherRepositoryPane
{
    /// <summary>
    /// Each call replaces the text, stops any fade in progress and restarts the timer, so the
    /// notice stays 2600 ms after the latest call.
    /// </summary>
    private void ShowActionNotice(string key)
    {
        _actionNoticeKey = key;
        ActionNoticeText.Text = Get(key);
        _noticeTimer.Stop();
        _noticeStoryboard?.Stop();
        ActionNotice.Visibility = Visibility.Visible;
        if (_reduceMotion)
        {
            ActionNotice.Opacity = 1;
            ActionNoticeMotion.Y = 0;
        }
        else
        {
            ActionNotice.Opacity = 0.0;
            ActionNoticeMotion.Y = 5;
            AnimatePair(ActionNotice, ActionNoticeMotion, 0, 1, 5, 0, 0, 190);
        }
        _noticeTimer.Start();
    }

    private void NoticeTimer_Tick(object? sender, object args)
    {
        _noticeTimer.Stop();
        // With reduced motion the notice is hidden immediately and its key is forgotten.
        if (_reduceMotion) { ActionNotice.Visibility = Visibility.Collapsed; _actionNoticeKey = null; return; }
        _noticeStoryboard?.Stop();
        Storyboard storyboard = new();
        // The fade-out takes 150 ms while the notice lifts 4 px over 170 ms; when it completes,
        // the notice is collapsed and its opacity and offset are reset for the next show.
        AddAnimation(storyboard, ActionNotice, "Opacity", 1, 0, 0, 150, 0);
        AddAnimation(storyboard, ActionNoticeMotion, "Y", 0, -4, 0, 170, 0);
        storyboard.Completed += (_, _) =>
        {
            ActionNotice.Visibility = Visibility.Collapsed;
            ActionNotice.Opacity = 1;
            ActionNoticeMotion.Y = 0;
            _actionNoticeKey = null;
        };
        _noticeStoryboard = storyboard;
        storyboard.Begin();
    }

    private void Pane_Loaded(object sender, RoutedEventArgs args)
    {
        // On the first load the repositories section is shown, unless a section was chosen
        // earlier.
        if (!_hasSelectedSection) ShowSection(false, _reduceMotion);
        BuildRepositoryRows();
        if (!_apiRequested)
        {
            _apiRequested = true;
            _ = LoadApiRepositoriesAsync();
        }
        // The saves list is refreshed on load only if the saves section is the one showing.
        if (_showSaves) RefreshSaves();
    }

    private void Pane_Unloaded(object sender, RoutedEventArgs args)
    {
        // Only the timer is stopped; the notice keeps its current state until the next tick or the
        // next call.
        _noticeTimer.Stop();
    }
}
