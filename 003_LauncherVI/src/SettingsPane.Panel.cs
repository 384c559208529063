/*
 * Keeps the settings pane's account section in step with the stored sign-in state, marks which
 * category is selected, and drives keyboard navigation across the whole pane.
 * RefreshAccountContent rebuilds every account label and visibility from fields such as _nickname,
 * _pending and _statusKey. UpdateSelectionVisuals paints the highlighted category with brushes and
 * a composition opacity fade on its marker. Pane_PreviewKeyDown sees keys before child controls
 * and works in two modes: with _selectedIndex below zero only the category list is navigated,
 * otherwise the open page's focus stops are. Helpers walk the visual tree to find which field
 * holds focus, and every focus move goes through FocusControl.
 */
using LauncherVI.Updates;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Net.Http;
using System.Text.Json;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using WinRT;

namespace LauncherVI;

public sealed partial class SettingsPane
{
    /// <summary>
    /// Recomputes all account text and visibility from the current fields, so it can be called
    /// again after any state change. A non-null _nickname means signed in, and _pending means a
    /// sign-in is in progress.
    /// </summary>
    private void RefreshAccountContent()
    {
        if (AccountContent is null) return;
        AccountNicknameText.Text = _nickname ?? string.Empty;
        AccountNicknameText.Visibility = _nickname is null
            ? Visibility.Collapsed : Visibility.Visible;
        // The waiting line shows only when a sign-in is pending and a nickname is already known.
        AccountWaitingText.Text = _pending && _nickname is not null
            ? _text("accountWaiting") : string.Empty;
        AccountWaitingText.Visibility = _pending && _nickname is not null
            ? Visibility.Visible : Visibility.Collapsed;
        // A literal override wins over the localized status key. When both are null the status
        // line collapses instead of showing empty text.
        var accountStatus = _statusTextOverride
            ?? (_statusKey is null ? null : _text(_statusKey));
        AccountStatusText.Text = accountStatus ?? string.Empty;
        AccountStatusText.Visibility = accountStatus is null
            ? Visibility.Collapsed : Visibility.Visible;
        AccountExpiresText.Text = _expiresText ?? string.Empty;
        // Expiry text stays hidden without a nickname, even if _expiresText is set.
        AccountExpiresText.Visibility = _expiresText is null || _nickname is null
            ? Visibility.Collapsed : Visibility.Visible;
        AuthorizationPageHint.Visibility = _pending && _authorizationPageReady
            ? Visibility.Visible : Visibility.Collapsed;
        // The chained assignment gives the details block and the launcher accent card the same
        // visibility.
        AccountDetails.Visibility = AccountLauncherAccentCard.Visibility = _nickname is null
            ? Visibility.Collapsed : Visibility.Visible;
        AccountPreferencesCard.Visibility = _nickname is null || !_accountPreferencesReady
            ? Visibility.Collapsed : Visibility.Visible;
        UsernameValue.Text = _username ?? string.Empty;
        UidValue.Text = _uid ?? string.Empty;
        RankValue.Text = _text("accountNoRank");
        // Label priority is nickname, then pending. For example, pending with no nickname gives
        // "accountCancel", and neither gives "accountSignIn".
        AccountActionText.Text = _text(_nickname is not null ? "accountSignOut"
            : _pending ? "accountCancel" : "accountSignIn");
        // The glyph tests _pending before _nickname, unlike the label above, which tests _nickname
        // first.
        AccountActionIcon.Glyph = _pending ? "\uE711"
            : _nickname is null ? "\uE774" : "\uE8AC";
        // The authorization button appears only while a sign-in is pending, the page is ready, and
        // the account category is the open page.
        OpenAuthorizationButton.Visibility = _pending && _authorizationPageReady
            && _selectedIndex == Array.IndexOf(_categories, AccountButton)
            ? Visibility.Visible : Visibility.Collapsed;
        AccountActionButton.Visibility = _selectedIndex == Array.IndexOf(_categories,
                AccountButton)
            ? Visibility.Visible : Visibility.Collapsed;
        AccountPreferencesHeading.Text = _text("accountPreferencesHeading");
        AccountColorLabel.Text = _text("accountPreferenceColor");
        AccountTitleLabel.Text = _text("accountPreferenceTitle");
        AutomationProperties.SetName(AccountTitleListView, AccountTitleLabel.Text);
        AccountPreferencesSaveButton.Content = _text("accountPreferenceSave");
        AccountTitleHint.Text = _text("accountPreferenceTitleHint");
        AccountBundlesLabel.Text = _text("accountBundlesHeading");
        AccountBundlesEmptyText.Text = _text("accountBundlesEmpty");
        AccountAvatar.ProfilePicture = _avatar;
        AccountAvatar.DisplayName = _nickname ?? string.Empty;
        AccountAvatar.Initials = AccountInitials;
        // The accessible name is set after the label text, so it matches the label chosen above.
        AutomationProperties.SetName(AccountActionButton, AccountActionText.Text);
    }

    /// <summary>
    /// Turns null, empty or whitespace-only input into null and trims anything else, so " abc "
    /// becomes "abc".
    /// </summary>
    private static string? Clean(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Only raises AccountActionRequested. Whatever sign-in, cancel or sign-out work follows is
    /// left to its subscribers.
    /// </summary>
    private void AccountActionButton_Click(object sender, RoutedEventArgs args)
    {
        AccountActionRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OpenAuthorizationButton_Click(object sender, RoutedEventArgs args)
    {
        AuthorizationPageRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Any running selection storyboard is stopped and dropped before repainting, so an old
    /// animation cannot override the new state.
    /// </summary>
    private void UpdateSelectionVisuals()
    {
        _selectionStoryboard?.Stop();
        _selectionStoryboard = null;
        var accent = (Brush)Resources["AccentStrongBrush"];
        for (var index = 0; index < _categories.Length; index++)
        {
            // With no page open, the last visited category stays highlighted. For example,
            // _selectedIndex -1 and _lastCategoryIndex 2 highlight category 2.
            var selected = index == (_selectedIndex >= 0 ? _selectedIndex : _lastCategoryIndex);
            // A solid background is used only in high contrast. Otherwise the pinned highlight
            // from _focusFrost marks the selection.
            _categories[index].Background = _highContrast && selected
                ? (Brush)Resources["SelectedCategoryBrush"]
                : (Brush)Resources["TransparentBrush"];
            _focusFrost.SetPinnedHighlight(_categories[index], selected);
            var textBrush = (Brush)Resources[selected
                ? "SelectedCategoryTextBrush" : "CategoryTextBrush"];
            _categories[index].Foreground = textBrush;
            // Icons and chevrons take the accent colour only when selected and not in high
            // contrast, and otherwise match the text brush.
            _categoryIcons[index].Foreground = selected && !_highContrast ? accent : textBrush;
            _categoryTexts[index].Foreground = textBrush;
            _categoryChevrons[index].Foreground = selected && !_highContrast ? accent : textBrush;
            _categoryChevrons[index].Opacity = selected ? 0.92 : 0.42;

            var marker = _categoryMarkers[index];
            var targetOpacity = selected ? 1f : 0f;
            var visual = ElementCompositionPreview.GetElementVisual(marker);
            // The first time each marker is seen, its composition visual is set to transparent and
            // its XAML opacity to 1. From then on only the visual's opacity shows or hides it.
            if (!_markerInitialized[index])
            {
                _markerInitialized[index] = true;
                visual.Opacity = 0f;
                marker.Opacity = 1;
            }
            // Under reduced motion any running fade is stopped and the marker jumps straight to
            // its target.
            if (_reduceMotion)
            {
                visual.StopAnimation("Opacity");
                visual.Opacity = targetOpacity;
                continue;
            }
            // Markers already within 0.01 of their target are skipped, so unchanged categories do
            // not restart a fade.
            if (Math.Abs(visual.Opacity - targetOpacity) < 0.01f) continue;
            var compositor = visual.Compositor;
            var animation = compositor.CreateScalarKeyFrameAnimation();
            // The fade starts from the visual's current opacity, so an interrupted fade continues
            // from where it is. It runs for 150 ms with an ease-out curve.
            animation.InsertKeyFrame(0, visual.Opacity);
            animation.InsertKeyFrame(1, targetOpacity,
                compositor.CreateCubicBezierEasingFunction(
                    new(0.16f, 1), new(0.30f, 1)));
            animation.Duration = TimeSpan.FromMilliseconds(150);
            visual.StartAnimation("Opacity", animation);
        }
    }

    /// <summary>
    /// Does nothing while the pane is closed or closing. It refreshes the highlight before moving
    /// focus so both agree.
    /// </summary>
    private void FocusSelectedCategory()
    {
        if (!_isOpen || _isClosing) return;
        UpdateSelectionVisuals();
        // With no page open, focus goes back to the last visited category (the first one before any
        // visit). Otherwise it goes to the page's first stop, or the back button when the page has none.
        if (_selectedIndex < 0) { _categories[Math.Max(0, _lastCategoryIndex)].Focus(FocusState.Programmatic); return; }
        var first = FirstCategoryFocusStop(_selectedIndex);
        if (first is { } control) FocusControl(control);
        else BackButton.Focus(FocusState.Programmatic);
    }

    private void Pane_PreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Keys are ignored unless the pane is open, not closing, and attached to a XamlRoot.
        if (!_isOpen || _isClosing || XamlRoot is not { } xamlRoot) return;
        var focused = FocusManager.GetFocusedElement(xamlRoot) as DependencyObject;
        var key = args.Key;
        // On the repository page, keys that RepositoryManageControl claims are left unhandled so
        // that control receives them.
        if (_selectedIndex == Array.IndexOf(_categories, RepositoryButton)
            && IsWithin(focused, RepositoryManageControl)
            && RepositoryManageControl.WantsKey(key))
        {
            return;
        }
        // Finds the first open drop-down among the appearance fields and the named combo boxes.
        // Null entries are tolerated through the null-conditional check.
        var openComboBox = _appearanceFields.Concat(_generalAppearanceFields)
            .OfType<ComboBox>()
            .Concat(new ComboBox?[]
            {
                PortIntervalComboBox,
                AccountLauncherAccentComboBox,
                AccountColorComboBox,
                AccountTitleModeComboBox,
                ConnectionSettingsControl.OpenComboBox,
            })
            .FirstOrDefault(combo => combo?.IsDropDownOpen == true);
        // While the saves page menu is open, every key is left to the menu.
        if (_selectedIndex >= 0
            && _selectedIndex == Array.IndexOf(_categories, SavesButton)
            && RepositorySettingsControl.IsMenuOpen)
        {
            return;
        }

        // Enter flips a focused toggle switch. The WasKeyDown test stops auto-repeat from flipping
        // it again and again, and the key is consumed even when the switch is disabled.
        if (key == VirtualKey.Enter && focused is ToggleSwitch toggle)
        {
            args.Handled = true;
            if (toggle.IsEnabled && !args.KeyStatus.WasKeyDown) toggle.IsOn = !toggle.IsOn;
            return;
        }

        // Backspace inside a text box is left alone so it still deletes text. Otherwise Back or
        // Escape first closes an open drop-down, and only then navigates back or dismisses.
        if (key is VirtualKey.Back or VirtualKey.Escape)
        {
            if (key == VirtualKey.Back && focused is TextBox) return;
            args.Handled = true;
            if (openComboBox is not null) openComboBox.IsDropDownOpen = false;
            else NavigateBackOrDismiss();
            return;
        }

        // Each lookup tells which kind of field holds focus, and any of them may be null.
        var connectionField = ConnectionSettingsControl.FindField(focused);
        var appearanceField = FindAppearanceField(focused);
        var accountPreferenceField = FindAccountPreferenceField(focused);
        var focusedIndex = Array.IndexOf(_categories, focused as Button);

        // Navigation mode: no page is open and only the category list responds.
        if (_selectedIndex < 0)
        {
            if (key == VirtualKey.Tab)
            {
                args.Handled = true;
                // Holding Shift reverses the tab direction.
                var reverse = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                    .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
                MoveTab(focused, null, reverse);
                return;
            }
            if (key is VirtualKey.Up or VirtualKey.Down)
            {
                args.Handled = true;
                // Up and Down clamp rather than wrap: Up from index 0 gives clamp(-1) = 0. Storing
                // _lastCategoryIndex makes the highlight follow focus.
                var next = Math.Clamp((focusedIndex >= 0 ? focusedIndex : _lastCategoryIndex)
                    + (key == VirtualKey.Down ? 1 : -1), 0, _categories.Length - 1);
                _lastCategoryIndex = next;
                UpdateSelectionVisuals();
                FocusControl(_categories[next]);
                return;
            }
            if (key == VirtualKey.Enter && focusedIndex >= 0)
            {
                args.Handled = true;
                OpenCategoryPage(focusedIndex, true);
                return;
            }
            // Right on the back button opens the last visited category.
            if (key == VirtualKey.Right && (focusedIndex >= 0 || focused == BackButton))
            {
                args.Handled = true;
                OpenCategoryPage(focusedIndex >= 0 ? focusedIndex : _lastCategoryIndex, true);
                return;
            }
            return;
        }

        // With a page open, Enter or Space on a category button reopens that category's page.
        if (focusedIndex >= 0 && key is VirtualKey.Enter or VirtualKey.Space)
        {
            args.Handled = true;
            OpenCategoryPage(focusedIndex, true);
            return;
        }
        // The repeat sound starts for the status bar scale slider, but the key stays unhandled so
        // the slider still moves.
        if (appearanceField is Slider
            && ReferenceEquals(appearanceField, ThemeStatusBarScaleSlider)
            && key is VirtualKey.Left or VirtualKey.Right)
        {
            StartSliderRepeatSound(key);
        }

        var generalPage = _selectedIndex == Array.IndexOf(_categories, GeneralButton);
        var widgetsPage = _selectedIndex == Array.IndexOf(_categories, WidgetsButton);
        // Indexing directly is safe here because _selectedIndex is at least zero on this path.
        var savesPage = ReferenceEquals(_categories[_selectedIndex], SavesButton);
        var updatesPage = _selectedIndex == Array.IndexOf(_categories, UpdatesButton);
        var gameDirectoryPage = _selectedIndex == Array.IndexOf(_categories, GameDirectoryButton);
        var launchParamsPage = _selectedIndex == Array.IndexOf(_categories, LaunchParamsButton);
        var modsPage = _selectedIndex == Array.IndexOf(_categories, ModsButton);
        var workshopPage = _selectedIndex == Array.IndexOf(_categories, WorkshopButton);
        var pluginsPage = _selectedIndex == Array.IndexOf(_categories, PluginsButton);
        if (savesPage && RepositorySettingsControl.IsMenuOpen) return;
        // Each page supplies its own ordered focus stops. Pages not listed get an empty array, so
        // stopFocus is null and the later branches apply.
        var stops = generalPage ? GeneralSettingsFocusStops()
            : widgetsPage ? WidgetsFocusStops()
            : savesPage ? RepositorySettingsControl.FocusStops()
            : updatesPage ? UpdateFocusStops() : gameDirectoryPage ? GameDirectoryControl.FocusStops()
            : launchParamsPage ? LaunchParamsControl.FocusStops()
            : modsPage ? ModsControl.FocusStops()
            : workshopPage ? WorkshopControl.FocusStops()
            : pluginsPage ? PluginsControl.FocusStops() : [];
        var stopFocus = FindSettingsFocusStop(focused, stops);
        // While a drop-down is open, the remaining keys belong to it.
        if (openComboBox is not null) return;
        // Up and Down on the back button are swallowed so focus cannot leave it that way.
        if (_selectedIndex >= 0
            && ReferenceEquals(focused, BackButton)
            && key is VirtualKey.Up or VirtualKey.Down)
        {
            args.Handled = true;
            return;
        }
        if (key == VirtualKey.Tab)
        {
            args.Handled = true;
            var reverse = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            // Tab is given the field that owns focus, in this order of priority: appearance, page
            // stop, connection, account preference.
            MoveTab(focused, appearanceField ?? stopFocus ?? connectionField
                ?? accountPreferenceField, reverse);
            return;
        }
        if (stopFocus is not null)
        {
            if (key is VirtualKey.Up or VirtualKey.Down)
            {
                args.Handled = true;
                var delta = key == VirtualKey.Down ? 1 : -1;
                // A vertical move skips the stop that is the current stop's horizontal neighbour.
                // With stops [A, B, C] where B sits right of A, Down from A gives next 1, which
                // equals skip, so focus lands on C. Moving past either end returns to the category
                // button.
                var next = Array.IndexOf(stops, stopFocus) + delta;
                var skip = savesPage
                    ? RepositorySettingsControl.FindHorizontalStop(stopFocus, delta)
                    : generalPage
                        ? FindGeneralHorizontalStop(stopFocus, delta)
                        : updatesPage ? UpdateControl.FindHorizontalStop(stopFocus, delta)
                        : null;
                if (next >= 0 && next < stops.Length && ReferenceEquals(stops[next], skip)) next += delta;
                FocusControl(next >= 0 && next < stops.Length
                    ? stops[next] : _categories[_selectedIndex]);
                return;
            }
            if (key is VirtualKey.Left or VirtualKey.Right)
            {
                // Text and number boxes keep Left and Right for moving the caret.
                if (stopFocus is TextBox or NumberBox) return;
                args.Handled = true;
                var delta = key == VirtualKey.Right ? 1 : -1;
                var target = savesPage
                    ? RepositorySettingsControl.FindHorizontalStop(stopFocus, delta)
                    : generalPage
                        ? FindGeneralHorizontalStop(stopFocus, delta)
                        : updatesPage ? UpdateControl.FindHorizontalStop(stopFocus, delta) :
                null;
                // With no horizontal neighbour, Right is consumed without effect, while Left
                // returns focus to the category button.
                if (target is not null || delta < 0) FocusControl(target ?? _categories[_selectedIndex]);
                return;
            }
            return;
        }
        // Radio buttons are excluded so they keep their own arrow-key behaviour inside their
        // group.
        if (_selectedIndex == Array.IndexOf(_categories, ConnectionButton)
            && connectionField is not null && key is VirtualKey.Up or VirtualKey.Down
            && focused is not RadioButton)
        {
            args.Handled = true;
            var adjacent = ConnectionSettingsControl.FindAdjacent(
                connectionField, key == VirtualKey.Down ? 1 : -1);
            if (adjacent is not null) FocusControl(adjacent);
            return;
        }
        if (key is VirtualKey.Up or VirtualKey.Down)
        {
            var delta = key == VirtualKey.Down ? 1 : -1;
            // Inside the title list, Up and Down stay with the list unless they would step past
            // its first or last item. At the ends they fall through and move to the next account
            // preference.
            if (ReferenceEquals(accountPreferenceField, AccountTitleListView)
                && focused is ListViewItem listItem)
            {
                var index = AccountTitleListView.IndexFromContainer(listItem);
                if (index >= 0 && index + delta >= 0
                    && index + delta < AccountTitleListView.Items.Count)
                {
                    return;
                }
            }
            args.Handled = true;
            if (DashboardCardsSettingsControl.FindOption(focused) is { } dashboardOption)
            {
                var adjacent = DashboardCardsSettingsControl.FindAdjacentOption(dashboardOption, delta);
                if (adjacent is not null) FocusControl(adjacent);
                return;
            }
            if (_selectedIndex == Array.IndexOf(_categories, AccountButton)
                && accountPreferenceField is not null)
            {
                var adjacent = FindAdjacentAccountPreference(accountPreferenceField, delta);
                if (adjacent is not null) FocusControl(adjacent);
                return;
            }
            if (appearanceField is not null && !IsAccountPreferenceField(appearanceField))
            {
                var adjacent = FindAdjacentField(appearanceField, delta);
                if (adjacent is not null) FocusControl(adjacent);
                return;
            }

            // Last fallback: Up and Down wrap through the categories and select them. With 3
            // categories, Up from 0 gives (0 - 1 + 3) % 3 = 2.
            var current = focusedIndex >= 0 ? focusedIndex : _selectedIndex;
            var next = (current + delta + _categories.Length) % _categories.Length;
            SelectCategory(next);
            FocusControl(_categories[next]);
            return;
        }
        // Enter opens a focused combo box's drop-down rather than relying on the combo's own
        // handling.
        if (key is VirtualKey.Enter && appearanceField is ComboBox appearanceCombo)
        {
            args.Handled = true;
            appearanceCombo.IsDropDownOpen = true;
            return;
        }
        if (key is VirtualKey.Enter && connectionField is ComboBox connectionCombo)
        {
            args.Handled = true;
            connectionCombo.IsDropDownOpen = true;
            return;
        }
        if (key == VirtualKey.Right && focusedIndex >= 0)
        {
            args.Handled = true;
            OpenCategoryPage(focusedIndex, true);
            return;
        }
        if (key == VirtualKey.Left && ReferenceEquals(focused, BackButton))
        {
            args.Handled = true;
            ReturnToNavigation();
            return;
        }
        // Left on a slider is left unhandled so the slider decreases.
        if (key == VirtualKey.Left && appearanceField is Slider) return;
        // Left returns to the page's category button from an appearance field, a connection
        // control other than a text box or radio button, the account action button, or an update
        // stop. UiScaleNumberBox is excluded, and Left on a category button is consumed.
        if (key == VirtualKey.Left && !ReferenceEquals(appearanceField, UiScaleNumberBox))
        {
            var focusedControl = connectionField is not null
                && focused is not TextBox and not RadioButton;
            var generalIntervalNumberBox = UpdateFocusStops().Contains(focused as Control);
            var retreat = appearanceField is not null || focusedControl
                || ReferenceEquals(focused, AccountActionButton) || generalIntervalNumberBox;
            if (focusedIndex >= 0) { args.Handled = true; return; }
            if (retreat) { args.Handled = true; FocusControl(_categories[_selectedIndex]); }
            return;
        }
    }

    /// <summary>
    /// Walks up from the focused element, stopping at the pane itself, and returns the first
    /// control that is an appearance or account preference field. Focus on a list item inside
    /// AccountTitleListView therefore resolves to the list view.
    /// </summary>
    private Control? FindAppearanceField(object focused)
    {
        for (DependencyObject? element = focused as DependencyObject; element is not null
             && !ReferenceEquals(element, this);
             element = VisualTreeHelper.GetParent(element))
        {
            if (element is Control control
                && (_appearanceFields.Contains(control)
                    || IsAccountPreferenceField(control))) return control;
        }
        return null;
    }

    /// <summary>
    /// Uses the same upward walk as FindAppearanceField but matches only account preference
    /// controls.
    /// </summary>
    private Control? FindAccountPreferenceField(object focused)
    {
        for (DependencyObject? element = focused as DependencyObject; element is not null
             && !ReferenceEquals(element, this);
             element = VisualTreeHelper.GetParent(element))
        {
            if (element is Control control && IsAccountPreferenceField(control))
                return control;
        }
        return null;
    }

    private bool IsAccountPreferenceField(Control control)
    {
        return ReferenceEquals(control, AccountLauncherAccentComboBox)
            || ReferenceEquals(control, AccountColorComboBox)
            || ReferenceEquals(control, AccountTitleModeComboBox)
            || ReferenceEquals(control, AccountTitleListView)
            || ReferenceEquals(control, AccountPreferencesSaveButton)
            || ReferenceEquals(control, OpenAuthorizationButton)
            || ReferenceEquals(control, AccountActionButton);
    }

    /// <summary>
    /// Rebuilt on every call, so it reflects the current card visibility and readiness. The final
    /// filter drops any control that is hidden or disabled.
    /// </summary>
    private Control[] AccountPreferenceStops()
    {
        var stops = new List<Control>();
        if (AccountLauncherAccentCard.Visibility == Visibility.Visible)
            stops.Add(AccountLauncherAccentComboBox);
        if (_accountPreferencesReady && AccountPreferencesCard.Visibility == Visibility.Visible)
        {
            stops.AddRange([
                AccountColorComboBox,
                AccountTitleModeComboBox,
                AccountTitleListView,
                AccountPreferencesSaveButton,
            ]);
        }
        stops.AddRange([OpenAuthorizationButton, AccountActionButton]);
        return [.. stops.Where(control => control.Visibility == Visibility.Visible
            && control.IsEnabled)];
    }

    /// <summary>
    /// A field missing from the stops gives an index of -1 before the step, so Down lands on the
    /// first stop and Up returns null. Stepping past either end also returns null.
    /// </summary>
    private Control? FindAdjacentAccountPreference(Control field, int direction)
    {
        var stops = AccountPreferenceStops();
        var index = Array.IndexOf(stops, field) + direction;
        return index >= 0 && index < stops.Length ? stops[index] : null;
    }

    /// <summary>
    /// Steps in the given direction past disabled fields and returns null past either end. As
    /// above, a field not in the array starts the search from index -1.
    /// </summary>
    private Control? FindAdjacentField(Control field, int direction)
    {
        for (var index = Array.IndexOf(_appearanceFields, field) + direction;
             index >= 0 && index < _appearanceFields.Length; index += direction)
        {
            if (_appearanceFields[index].IsEnabled) return _appearanceFields[index];
        }
        return null;
    }

    /// <summary>
    /// The element itself counts as within the ancestor, and a null element returns false.
    /// </summary>
    private static bool IsWithin(DependencyObject? element, DependencyObject ancestor)
    {
        for (; element is not null; element = VisualTreeHelper.GetParent(element))
        {
            if (ReferenceEquals(element, ancestor)) return true;
        }
        return false;
    }

    private void FocusControl(Control control)
    {
        // Scrolls into view only when focus actually moved. The scroll is animated unless reduced
        // motion is on.
        if (control.Focus(FocusState.Keyboard))
        {
            control.StartBringIntoView(new()
            {
                AnimationDesired = !_reduceMotion,
            });
        }
    }
}
