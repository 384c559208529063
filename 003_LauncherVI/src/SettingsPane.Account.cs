/*
 * Applies theme and localization to the settings pane, runs the appearance-save status fade, edits
 * the signed-in account's preferences, and opens the pane. ApplyAppearanceCore first passes text
 * and brushes to each child settings control, then tunes the three acrylic layers. Account data
 * comes in through SetAccountDetails, which may raise a one-time load request.
 * SetAccountPreferences then fills the preference controls while _accountPreferencesReady is
 * false, so the selection handlers do not mark the form dirty during population. Open bumps
 * _animationGeneration, and ApplyOpenContent compares against it so that deferred work from an
 * earlier open or a close does nothing.
 */
using LauncherVI;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;

namespace LauncherVI
{
    public sealed partial class SettingsPane : UserControl
    {
        /// <summary>
        /// Localization goes out before palette work so child controls relabel before they recolor.
        /// Every brush passed to a child is read from Resources after SetPaletteResources runs, so
        /// the children receive the values present at that point.
        /// </summary>
        private void ApplyAppearanceCore(LauncherAppearanceSettings settings, LauncherPalette palette, LauncherText text, bool highContrast, bool signedIn, LauncherDanmakuStyle style)
        {
            _appearance = settings;
            _highContrast = highContrast;
            _text = text.Get;
            _launcherText = text;
            ConnectionSettingsControl.ApplyLocalization(text);
            GameDirectoryControl.ApplyLocalization(text);
            LaunchParamsControl.ApplyLocalization(text);
            PrecompileControl.ApplyLocalization(text);
            ModsControl.ApplyLocalization(text);
            UpdateControl.ApplyLocalization(text);
            WorkshopControl.ApplyLocalization(text);
            PluginsControl.ApplyLocalization(text);
            ThemePackOpenWorkshopButton.Content = text.Get("themePackOpenWorkshop");
            AutomationProperties.SetName(ThemePackOpenWorkshopButton, ThemePackOpenWorkshopButton.Content?.ToString() ?? string.Empty);
            // The Tag holds the text key of the status currently shown, so the message is looked
            // up again in the new language. A non-string or empty Tag leaves the text as it is.
            if (ThemePackStatus.Tag is string statusKey && statusKey.Length > 0)
            {
                ThemePackStatus.Text = text.Get(statusKey);
            }

            ApplyPortUpdateLocalization();

            SetPaletteResources(palette, highContrast);
            ApplyConnectionPalette();
            ApplyPortUpdatePalette((Brush)Resources["CardBrush"], (Brush)Resources["LineBrush"], (Brush)Resources["TextBrush"], (Brush)Resources["MutedBrush"], (Brush)Resources["AccentSoftBrush"], (Brush)Resources["OnAccentSoftBrush"]);
            GameDirectoryControl.ApplyPalette((Brush)Resources["CardBrush"], (Brush)Resources["LineBrush"], (Brush)Resources["TextBrush"], (Brush)Resources["MutedBrush"], (Brush)Resources["AccentStrongBrush"], (Brush)Resources["AccentSoftBrush"]);
            LaunchParamsControl.ApplyPalette((Brush)Resources["CardBrush"], (Brush)Resources["LineBrush"], (Brush)Resources["TextBrush"], (Brush)Resources["MutedBrush"], (Brush)Resources["AccentStrongBrush"], (Brush)Resources["AccentSoftBrush"]);
            PrecompileControl.ApplyPalette((Brush)Resources["CardBrush"], (Brush)Resources["LineBrush"], (Brush)Resources["TextBrush"], (Brush)Resources["MutedBrush"], (Brush)Resources["AccentStrongBrush"], (Brush)Resources["AccentSoftBrush"]);
            UpdateControl.ApplyPalette((Brush)Resources["CardBrush"], (Brush)Resources["LineBrush"], (Brush)Resources["TextBrush"], (Brush)Resources["MutedBrush"], (Brush)Resources["AccentStrongBrush"], (Brush)Resources["AccentSoftBrush"]);
            PluginsControl.ApplyPalette((Brush)Resources["CardBrush"], (Brush)Resources["LineBrush"], (Brush)Resources["TextBrush"], (Brush)Resources["MutedBrush"], (Brush)Resources["AccentStrongBrush"], (Brush)Resources["AccentSoftBrush"]);
            WorkshopControl.ApplyPalette((Brush)Resources["CardBrush"], (Brush)Resources["LineBrush"], (Brush)Resources["TextBrush"], (Brush)Resources["MutedBrush"], (Brush)Resources["AccentStrongBrush"], (Brush)Resources["AccentSoftBrush"]);
            RepositorySettingsControl.ApplyPalette((Brush)Resources["CardBrush"], (Brush)Resources["LineBrush"], (Brush)Resources["TitleBrush"], (Brush)Resources["TextBrush"], (Brush)Resources["MutedBrush"], (Brush)Resources["AccentStrongBrush"], (Brush)Resources["AccentSoftBrush"], (Brush)Resources["OnAccentSoftBrush"]);
            RepositoryManageControl.ApplyPalette((Brush)Resources["CardBrush"], (Brush)Resources["LineBrush"], (Brush)Resources["TextBrush"], (Brush)Resources["MutedBrush"], (Brush)Resources["AccentStrongBrush"], (Brush)Resources["AccentSoftBrush"]);
            ModsControl.ApplyPalette((Brush)Resources["CardBrush"], (Brush)Resources["LineBrush"], (Brush)Resources["TextBrush"], (Brush)Resources["MutedBrush"], (Brush)Resources["AccentStrongBrush"], (Brush)Resources["AccentSoftBrush"]);
            DashboardCardsSettingsControl.ApplyPalette((Brush)Resources["CardBrush"], (Brush)Resources["LineBrush"], (Brush)Resources["TitleBrush"], (Brush)Resources["TextBrush"], (Brush)Resources["MutedBrush"], (Brush)Resources["AccentStrongBrush"], (Brush)Resources["AccentSoftBrush"]);
            ApplyRoundedSettings();
            RepositoryManageControl.ApplyCornerStyle(LauncherDialogTheme.RoundedFromResources());

            // In high contrast and in dark themes the backdrop tint is the plain background. In
            // light themes it is a Mix of Surface and Background with factor 0.30. The pane and
            // detail layers use the same Mix pattern with their own factors.
            Color backgroundBase = highContrast ? palette.Background : palette.IsDark ? palette.Background : LauncherPalette.Mix(palette.Surface, palette.Background, .30);
            Color paneBase = highContrast ? palette.Surface : LauncherPalette.Mix(palette.Surface, palette.Background, palette.IsDark ? .14 : .10);
            Color detailBase = highContrast ? palette.Background : LauncherPalette.Mix(palette.Background, palette.Surface, palette.IsDark ? .30 : .72);
            BackdropAcrylic.TintColor = backgroundBase;
            // In high contrast every opacity on all three acrylic layers is forced to 1, so the
            // tint is fully opaque and nothing shows through.
            BackdropAcrylic.TintOpacity = highContrast ? 1 : (palette.IsDark ? .48 : .50);
            BackdropAcrylic.TintLuminosityOpacity = highContrast ? 1 : (palette.IsDark ? .62 : .82);
            // FallbackColor is what an AcrylicBrush paints when the acrylic effect is unavailable.
            // This one is the tint mixed 0.18 toward Surface with alpha 214 in dark themes or 222
            // in light themes, so the fallback stays slightly translucent.
            BackdropAcrylic.FallbackColor = highContrast ? palette.Background : WithAlpha(LauncherPalette.Mix(backgroundBase, palette.Surface, .18), palette.IsDark ? (byte)214 : (byte)222);
            PaneAcrylic.TintColor = paneBase;
            PaneAcrylic.TintOpacity = highContrast ? 1 : (palette.IsDark ? .84 : .82);
            PaneAcrylic.TintLuminosityOpacity = highContrast ? 1 : (palette.IsDark ? .88 : .94);
            PaneAcrylic.FallbackColor = paneBase;
            DetailPaneAcrylic.TintColor = detailBase;
            // Both branches give 0.88, so the detail pane's tint opacity is the same in dark and
            // light themes.
            DetailPaneAcrylic.TintOpacity = highContrast ? 1 : (palette.IsDark ? .88 : .88);
            DetailPaneAcrylic.TintLuminosityOpacity = highContrast ? 1 : (palette.IsDark ? .92 : .96);
            DetailPaneAcrylic.FallbackColor = detailBase;
            ApplyMotionEffects(settings.MotionEffects, highContrast);
            PaneSurface.BorderBrush = (Brush)Resources["LineBrush"];
            DetailPane.BorderBrush = (Brush)Resources["LineBrush"];
            // _reduceMotion here is whatever the last Open call stored.
            _focusFrost.UpdateTheme(palette, highContrast, _reduceMotion);
            _focusFrost.SetMotionEffects(settings.MotionEffects);
            SetCategoryText();
            UpdateAppearanceLabels();
            UpdateAppearanceControls();
            ThemeColorSwatch.Fill = Brush(palette.Accent);
            // The style is stored before UpdateAccountDanmakuStyle runs so that the update sees
            // the new value.
            _accountDanmakuStyle = style;
            UpdateAccountDanmakuStyle();
        }

        /// <summary>
        /// The message text is always refreshed, even when hiding it, so it follows the current
        /// language. The account copy of the message switches visibility at once, and only
        /// AppearanceSaveStatus fades.
        /// </summary>
        internal void SetAppearanceSaveFailed(bool failed)
        {
            AppearanceSaveStatus.Text = _text("appearanceSaveUnavailable");
            AccountLauncherAccentSaveStatus.Text = AppearanceSaveStatus.Text;
            AccountLauncherAccentSaveStatus.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
            // Any running fade is stopped and dropped first, so a quick succession of calls ends
            // in the state of the last call.
            _saveStatusStoryboard?.Stop();
            _saveStatusStoryboard = null;
            if (_reduceMotion)
            {
                AppearanceSaveStatus.Opacity = failed ? 1 : 0;
                AppearanceSaveStatus.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
                return;
            }
            // When showing, the status is made visible before the fade so the rise in opacity can
            // be seen. When hiding, it is collapsed only after the fade completes.
            if (failed)
            {
                AppearanceSaveStatus.Visibility = Visibility.Visible;
            }
            // The animation has no From value, so it starts at the current opacity. A hide issued
            // halfway through a 220 ms show fades down from that midpoint over 140 ms.
            var animation = new DoubleAnimation
            {
                To = failed ? 1 : 0,
                Duration = TimeSpan.FromMilliseconds(failed ? 220 : 140),
                EasingFunction = new CubicEase { EasingMode = failed ? EasingMode.EaseOut : EasingMode.EaseIn }
            };
            Storyboard.SetTarget(animation, AppearanceSaveStatus);
            Storyboard.SetTargetProperty(animation, "Opacity");
            var storyboard = new Storyboard
            {
                Children = { animation }
            };
            storyboard.Completed += (_, _) =>
            {
                // A storyboard replaced by a newer call finishes without touching the control.
                if (!ReferenceEquals(_saveStatusStoryboard, storyboard))
                {
                    return;
                }
                _saveStatusStoryboard = null;
                if (!failed)
                {
                    AppearanceSaveStatus.Visibility = Visibility.Collapsed;
                }
                // The final opacity is set locally before Stop, because stopping the storyboard
                // removes the animated value and the local value must then hold the end state.
                AppearanceSaveStatus.Opacity = failed ? 1 : 0;
                storyboard.Stop();
            };
            _saveStatusStoryboard = storyboard;
            storyboard.Begin();
        }

        /// <summary>
        /// Nickname, username, uid, status key, override and expiry text all go through Clean.
        /// _nickname being null is treated as signed out.
        /// </summary>
        internal void SetAccountDetails(string nickname, string username, string uid, ImageSource avatar, bool pending, bool canEditPreferences, string statusKey, string expiresText = null, string statusTextOverride = null)
        {
            var previousNickname = _nickname;
            _nickname = Clean(nickname);
            _username = Clean(username);
            _uid = Clean(uid);
            _avatar = avatar;
            // Sign-out is raised only on the change from a nickname to none, not on every call
            // made while signed out.
            if (previousNickname is not null && _nickname is null)
            {
                AccountPreferencesSignOutRequested?.Invoke(this, EventArgs.Empty);
            }
            _pending = pending;
            _statusKey = Clean(statusKey);
            _statusTextOverride = Clean(statusTextOverride);
            _expiresText = Clean(expiresText);
            RefreshAccountContent();
            // A load request is raised only when editing is allowed, the user is signed in, and no
            // preferences are loaded or already requested. _accountPreferenceLoadPending blocks a
            // repeat request until SetAccountPreferences clears it.
            if (canEditPreferences && _nickname is not null && !_accountPreferencesReady && !_accountPreferenceLoadPending)
            {
                _accountPreferenceLoadPending = true;
                AccountPreferencesLoadRequested?.Invoke(this, EventArgs.Empty);
            }
            // On sign-out all preference state and lists are cleared, so a later sign-in loads
            // again from scratch.
            if (_nickname is null)
            {
                _accountPreferences = null;
                _accountPreferencesReady = _accountPreferenceLoadPending = _accountPreferenceBusy = false;
                AccountPreferencesCard.Visibility = AccountBundlesSection.Visibility = Visibility.Collapsed;
                AccountBundleItems.ItemsSource = null;
                AccountTitleListView.ItemsSource = null;
                UpdateAccountDanmakuStyle();
            }
        }
        /// <summary>
        /// An empty badge array hides the badge list and shows the plain RankValue text in its
        /// place.
        /// </summary>
        internal void SetWornRankBadges(LauncherRankBadgeData[] badges)
        {
            AccountRankBadges.ItemsSource = badges;
            AccountRankBadges.Visibility = badges.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            RankValue.Visibility = badges.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// With a result, the method fills the controls and marks the form clean. A null result
        /// clears the stored preferences. In both cases it clears the pending and busy flags, and
        /// the save button is enabled only when a result arrived.
        /// </summary>
        internal void SetAccountPreferences(LauncherAccountPreferencesResponse result, string status = null)
        {
            if (result is not null)
            {
                _accountPreferences = result;
                // A null Bundles array becomes an empty list. However, the section visibility
                // below still checks result.Bundles, so null hides the whole section while an
                // empty array shows the section with its empty text.
                var bundles = (result.Bundles ?? Array.Empty<string>()).Select(id => new LauncherPreferenceOption(id, _text(LauncherPreferenceLabels.Bundle(id)))).ToArray();
                AccountBundleItems.ItemsSource = bundles;
                AccountBundlesLabel.Text = _text("accountBundlesHeading");
                AccountBundlesEmptyText.Text = _text("accountBundlesEmpty");
                AccountBundleItems.Visibility = bundles.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                AccountBundlesEmptyText.Visibility = bundles.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                AccountBundlesSection.Visibility = result.Bundles is null ? Visibility.Collapsed : Visibility.Visible;
                AutomationProperties.SetName(AccountBundleItems, AccountBundlesLabel.Text);
                // Ready stays false while ItemsSource and selections are assigned, so the
                // SelectionChanged handlers below ignore these changes made by code.
                _accountPreferencesReady = false;
                AccountColorComboBox.ItemsSource = result.Colors.Select(id => new LauncherPreferenceOption(id, _text(LauncherPreferenceLabels.Color(id)))).ToArray();
                AccountTitleModeComboBox.ItemsSource = new[] {
                    new LauncherPreferenceOption("auto", _text("accountPreferenceAuto")),
                    new LauncherPreferenceOption("none", _text("accountPreferenceNone")),
                    new LauncherPreferenceOption("custom", _text("accountPreferenceCustom"))
                };
                var ranks = LauncherRankBadgeData.Create(result.RankTags, _text, result.Preferences.Color, _highContrast, _reduceMotion);
                AccountTitleListView.ItemsSource = ranks;
                AccountColorComboBox.SelectedValue = result.Preferences.Color;
                // The saved RankTags value encodes the title mode. Null means "auto", an empty
                // array means "none", and any tags mean "custom". The save click maps them back
                // the same way.
                var mode = result.Preferences.RankTags is null ? "auto" : result.Preferences.RankTags.Length == 0 ? "none" : "custom";
                AccountTitleModeComboBox.SelectedValue = mode;
                AccountTitleListView.SelectedItems.Clear();
                // Only ranks whose Id matches one of the saved tags exactly (ordinal comparison)
                // are selected in the list.
                if (result.Preferences.RankTags is { Length: > 0 } selectedRanks)
                {
                    foreach (var option in ranks.Where(option => selectedRanks.Contains(option.Id, StringComparer.Ordinal)))
                    {
                        AccountTitleListView.SelectedItems.Add(option);
                    }
                }
                AccountTitleListView.IsEnabled = mode == "custom";
                AccountTitleListView.Visibility = mode == "custom" ? Visibility.Visible : Visibility.Collapsed;
                AutomationProperties.SetName(AccountColorComboBox, AccountColorLabel.Text);
                AutomationProperties.SetName(AccountTitleModeComboBox, AccountTitleLabel.Text);
                _accountPreferencesReady = true;
                _accountPreferenceDirty = false;
                UpdateAccountDanmakuStyle();
                AccountPreferencesCard.Visibility = Visibility.Visible;
            }
            else
            {
                _accountPreferences = null;
                AccountBundleItems.ItemsSource = Array.Empty<LauncherPreferenceOption>();
                AccountBundlesSection.Visibility = Visibility.Collapsed;
            }
            AccountPreferencesStatus.Text = status ?? string.Empty;
            _accountPreferenceLoadPending = false;
            // Without a result, the card is shown only when there is a status message to display
            // in it.
            if (result is null && status is not null) AccountPreferencesCard.Visibility = Visibility.Visible;
            _accountPreferenceBusy = false;
            AccountPreferencesSaveButton.IsEnabled = result is not null;
        }

        /// <summary>
        /// While saving, the save button stays disabled. Afterwards it is enabled only if
        /// preferences are loaded. A null status clears the message.
        /// </summary>
        internal void SetAccountPreferencesSaving(bool saving, string status = null)
        {
            _accountPreferenceBusy = saving;
            AccountPreferencesSaveButton.IsEnabled = !saving && _accountPreferencesReady;
            AccountPreferencesStatus.Text = status ?? string.Empty;
        }

        /// <summary>
        /// Changes count as edits only when preferences are loaded and no save is in progress, so
        /// selections made by code during population or saving do not enable the save button.
        /// </summary>
        private void AccountPreference_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (_accountPreferencesReady && !_accountPreferenceBusy)
            {
                _accountPreferenceDirty = true;
                AccountPreferencesSaveButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The title list's visibility and enabled state follow the mode on every change, including
        /// during population. Only the dirty marking is guarded.
        /// </summary>
        private void AccountTitleMode_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            var custom = AccountTitleModeComboBox.SelectedValue as string == "custom";
            AccountTitleListView.IsEnabled = custom;
            AccountTitleListView.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            if (_accountPreferencesReady && !_accountPreferenceBusy)
            {
                _accountPreferenceDirty = true;
                AccountPreferencesSaveButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Rank selections count as edits only in custom mode, because the list is hidden in the
        /// other modes.
        /// </summary>
        private void AccountTitleListView_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (_accountPreferencesReady && !_accountPreferenceBusy && AccountTitleModeComboBox.SelectedValue as string == "custom")
            {
                _accountPreferenceDirty = true;
                AccountPreferencesSaveButton.IsEnabled = true;
            }
        }

        private void AccountPreferencesSaveButton_Click(object sender, RoutedEventArgs args)
        {
            // The method does nothing unless preferences are loaded, no save is running, and both
            // combo boxes hold a string value.
            if (!_accountPreferencesReady || _accountPreferenceBusy || AccountColorComboBox.SelectedValue is not string color || AccountTitleModeComboBox.SelectedValue is not string mode) return;
            // Title selections are encoded back into RankTags. Custom mode sends the selected ids
            // with duplicates removed, so "a","a" becomes ["a"]. An unrecognized mode is sent as
            // null, the same as auto.
            string[] rankTags = mode switch
            {
                "auto" => null,
                "none" => Array.Empty<string>(),
                "custom" => AccountTitleListView.SelectedItems.OfType<LauncherRankBadgeData>().Select(option => option.Id).Distinct(StringComparer.Ordinal).ToArray(),
                _ => null
            };
            AccountPreferencesSaveRequested?.Invoke(this, new LauncherAccountPreferenceSelection(color, rankTags));
        }
        /// <summary>
        /// The account view is refreshed at once so that it reflects the new readiness.
        /// </summary>
        internal void SetAuthorizationPageReady(bool ready)
        {
            _authorizationPageReady = ready;
            RefreshAccountContent();
        }
        internal void SetDismissFocus(Control focus)
        {
            _returnFocus = focus;
        }
        /// <summary>
        /// Open cancels any page transition and resets the detail pane to its resting offset and
        /// opacity. Incrementing _animationGeneration makes callbacks queued by earlier opens see a
        /// mismatch and do nothing. Both returnFocus and text must be non-null.
        /// </summary>
        public void Open(Control returnFocus, bool reduceMotion, Func<string, string> text, string initialCategory = null)
        {
            ArgumentNullException.ThrowIfNull(returnFocus);
            ArgumentNullException.ThrowIfNull(text);
            FlushPendingAppearance();
            _pageStoryboard?.Stop();
            _pageStoryboard = null;
            _pageTransitionGeneration++;
            ResetDetailComposition();
            DetailPane.Opacity = 1;
            PageTranslation.X = 0;
            var wasOpen = _isOpen;
            _animationGeneration++;
            _returnFocus = returnFocus;
            _reduceMotion = reduceMotion;
            _text = text;
            _isClosing = false;
            _isOpen = true;
            if (string.IsNullOrWhiteSpace(initialCategory)) _selectedIndex = -1;
            else
            {
                // initialCategory is matched against each category button's Tag using ordinal
                // comparison. A blank or unknown category opens the pane with no detail pane.
                _selectedIndex = Array.FindIndex(_categories, button => string.Equals(button.Tag as string, initialCategory, StringComparison.Ordinal));
                if (_selectedIndex < 0) _selectedIndex = -1;
                else _lastCategoryIndex = _selectedIndex;
            }
            PaneHeading.Text = _text("settings");
            AutomationProperties.SetName(BackButton, _text(_selectedIndex < 0 ? "close" : "back"));
            // Category labels are rebuilt only when the text delegate differs from
            // _categoryTextSource.
            if (!object.Equals(_categoryTextSource, text)) SetCategoryText();
            CategoryHeading.Text = _selectedIndex >= 0 ? _text((string)_categories[_selectedIndex].Tag) : string.Empty;
            DetailPane.Visibility = _selectedIndex >= 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateCategoryVisibility();
            UpdateResponsiveLayout();
            // Only when opening from the closed state is the drawer placed off-screen to the left,
            // by the pane width plus the detail width when the detail pane is shown. This gives
            // the open animation a starting point. A repeated Open on an already open pane keeps
            // its current position.
            if (!wasOpen)
            {
                Visibility = Visibility.Visible;
                RestoreBackdropBrush();
                OverlayRoot.Opacity = 1;
                Backdrop.Opacity = 0;
                PaneTranslation.X = 0;
                DrawerTranslation.X = -(PaneWidth + (DetailPane.Visibility == Visibility.Visible ? DetailWidth : 0));
            }
            var generation = _animationGeneration;
            // With a category selected, its content is applied before the animation starts. With
            // none, the content is applied later through the dispatcher queue, after Opened has
            // been raised.
            if (_selectedIndex >= 0)
            {
                ApplyOpenContent(generation);
            }
            Animate(true, generation);
            Opened?.Invoke(this, EventArgs.Empty);
            if (_selectedIndex < 0)
            {
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, () => ApplyOpenContent(generation));
            }
        }
        /// <summary>
        /// Deferred content is skipped when a later Open or a close has changed the generation, or
        /// when the pane is closed or closing. _openContentGeneration makes a second call for the
        /// same generation do nothing.
        /// </summary>
        private void ApplyOpenContent(int generation)
        {
            if (generation != _animationGeneration || !_isOpen || _isClosing) return;
            if (_openContentGeneration == generation) return;
            _openContentGeneration = generation;
            UpdateCategoryContent(false);
            UpdateSelectionVisuals();
            UpdateResponsiveLayout();
        }
        /// <summary>
        /// External dismissal shares the theme-preview dismiss path.
        /// </summary>
        internal Task DismissAsync() => DismissForThemePreviewAsync();
    }
}
