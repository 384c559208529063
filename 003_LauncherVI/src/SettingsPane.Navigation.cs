/*
 * Manages the settings pane's navigation between the category list and detail pages, its
 * responsive layout and its corner styling. Shared fields tie these together: `_selectedIndex` is
 * negative on the list page and holds the open category otherwise, and `_isOpen` and `_isClosing`
 * gate every navigation entry point. Opening a category sets the index, refreshes content,
 * selection visuals and layout, then shows `DetailPane` and starts the page transition. Back,
 * Escape and the back button each either return from a detail page to the list or ask to dismiss
 * the pane. The composition helpers enable translation on the detail visuals once, then reset them
 * to rest.
 */
using LauncherVI.Engine;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Text.Json;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices;
using Windows.Storage;
using Windows.System;
using Windows.UI.Input.Preview.Injection;

namespace LauncherVI;

public sealed partial class SettingsPane : UserControl
{
    /// <summary>
    /// Reads the rounded flag once and passes it, with a target radius, to every
    /// `LauncherCornerStyle.Apply` call: 10 for cards, 6 for controls, 4 for the version badge.
    /// </summary>
    private void ApplyRoundedSettings()
    {
        bool rounded = LauncherDialogTheme.RoundedFromResources();
        var panelRadius = new CornerRadius(10);
        var controlRadius = new CornerRadius(6);
        var badgeRadius = new CornerRadius(4);
        // `UpdateControl.ApplyCornerRadius` receives no rounded flag, so the choice is made here:
        // 6 when rounded, otherwise 0.
        var actionRadius = new CornerRadius(rounded ? 6 : 0);

        foreach (Button control in _categories)
            LauncherCornerStyle.Apply(control, Microsoft.UI.Xaml.Controls.Control.CornerRadiusProperty, controlRadius, rounded);
        foreach (Control control in _appearanceFields)
            LauncherCornerStyle.Apply(control, Microsoft.UI.Xaml.Controls.Control.CornerRadiusProperty, controlRadius, rounded);
        foreach (Control control in _generalAppearanceFields)
            LauncherCornerStyle.Apply(control, Microsoft.UI.Xaml.Controls.Control.CornerRadiusProperty, controlRadius, rounded);
        LauncherCornerStyle.Apply(AccountColorComboBox, Microsoft.UI.Xaml.Controls.Control.CornerRadiusProperty, controlRadius, rounded);
        LauncherCornerStyle.Apply(AccountTitleModeComboBox, Microsoft.UI.Xaml.Controls.Control.CornerRadiusProperty, controlRadius, rounded);

        foreach (Border card in _appearanceCards)
            LauncherCornerStyle.Apply(card, Border.CornerRadiusProperty, panelRadius, rounded);

        foreach (Border card in _generalAppearanceCards)
            LauncherCornerStyle.Apply(card, Border.CornerRadiusProperty, panelRadius, rounded);

        foreach (Border card in new[] { PortUpdateOptionsCard, PortUpdateListCard, WidgetsLayoutCard, BuiltInWidgetsCard, PluginWidgetsCard })
            LauncherCornerStyle.Apply(card, Border.CornerRadiusProperty, panelRadius, rounded);
        foreach (Control control in new Control[] { PortAutoCheckToggle, PortAutoApplyToggle, PortIntervalComboBox, WidgetsResetLayoutButton, WidgetGpuOverrideBox })
            LauncherCornerStyle.Apply(control, Microsoft.UI.Xaml.Controls.Control.CornerRadiusProperty, controlRadius, rounded);

        LauncherCornerStyle.Apply(AccountDetails, Border.CornerRadiusProperty, panelRadius, rounded);
        LauncherCornerStyle.Apply(AccountPreferencesCard, Border.CornerRadiusProperty, panelRadius, rounded);
        LauncherCornerStyle.Apply(StarScoutTelemetryCard, Border.CornerRadiusProperty, panelRadius, rounded);
        LauncherCornerStyle.Apply(StarScoutTelemetryToggle, Microsoft.UI.Xaml.Controls.Control.CornerRadiusProperty, controlRadius, rounded);
        LauncherCornerStyle.Apply(AboutVersionCard, Border.CornerRadiusProperty, panelRadius, rounded);
        LauncherCornerStyle.Apply(AboutVersionBadge, Border.CornerRadiusProperty, badgeRadius, rounded);

        foreach (Button button in new[] { BackButton, AccountActionButton, OpenAuthorizationButton, AccountPreferencesSaveButton, PortCheckNowButton, PortUpdateAllButton })
            LauncherCornerStyle.Apply(button, Microsoft.UI.Xaml.Controls.Control.CornerRadiusProperty, controlRadius, rounded);

        UpdateControl.ApplyCornerRadius(actionRadius);
        LauncherCornerStyle.Sweep(AboutPeopleHost, rounded);
        _focusFrost.SyncAllCornerRadii();
        // Logging happens only when the flag changes, so repeated calls under the same theme write
        // nothing. The logged values are read back from `ThemePacksCard` and `BackButton` after
        // styling and formatted without decimals.
        if (_roundedSettingsApplied != rounded)
        {
            _roundedSettingsApplied = rounded;
            LauncherLog.Write(
                "appearance",
                $"设置页{(rounded ? "圆角" : "直角")}：卡片 {ThemePacksCard.CornerRadius.TopLeft:0} · 返回按钮 {BackButton.CornerRadius.TopLeft:0}");
        }
    }

    private void SetScaleFieldVisibility(bool show)
    {
        // An unchanged request returns at once, so a running fade is never restarted.
        // `_scaleFieldShown` and `IsEnabled` then change immediately, ahead of the fade.
        if (_scaleFieldShown == show)
            return;
        _scaleFieldShown = show;
        UiScaleNumberBox.IsEnabled = show;
        // A fade that is interrupted continues from the panel's current opacity. A collapsed panel
        // starts from 0.
        double from = ScaleValuePanel.Visibility == Visibility.Visible
            ? ScaleValuePanel.Opacity
            : 0;
        // The previous storyboard is dropped before the new one is assigned. Any late `Completed`
        // from the old storyboard then fails the reference check below and is ignored.
        _scaleFieldStoryboard?.Stop();
        _scaleFieldStoryboard = null;
        // With reduced motion, or while the pane is closed, the final state is applied with no
        // animation.
        if (_reduceMotion || !_isOpen)
        {
            ScaleValuePanel.Opacity = show ? 1 : 0;
            ScaleValuePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        // Showing makes the panel visible first, so the fade-in can be seen. Hiding keeps it
        // visible until the fade completes.
        if (show)
            ScaleValuePanel.Visibility = Visibility.Visible;
        var animation = new DoubleAnimation
        {
            From = from,
            To = show ? 1 : 0,
            Duration = TimeSpan.FromMilliseconds(160),
            EasingFunction = new CubicEase { EasingMode = show ? EasingMode.EaseOut : EasingMode.EaseIn }
        };
        Storyboard.SetTarget(animation, ScaleValuePanel);
        Storyboard.SetTargetProperty(animation, "Opacity");
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        // On completion the final opacity and visibility are committed, and the storyboard is
        // stopped so its held animated value gives way to these local values.
        storyboard.Completed += (_, _) =>
        {
            if (!ReferenceEquals(_scaleFieldStoryboard, storyboard))
                return;
            _scaleFieldStoryboard = null;
            ScaleValuePanel.Opacity = show ? 1 : 0;
            ScaleValuePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            storyboard.Stop();
        };
        // The storyboard is assigned before `Begin` so that its own `Completed` passes the
        // reference check.
        _scaleFieldStoryboard = storyboard;
        storyboard.Begin();
    }

    private void UpdateResponsiveLayout()
    {
        // Returns before the first measure, while the width is still 0. Results are cached by
        // (width, height, list page) with a 0.5 tolerance, so repeated `SizeChanged` events with
        // the same size do nothing.
        if (ActualWidth <= 0)
            return;
        bool listPage = _selectedIndex < 0;
        if (_lastResponsiveLayout is (var layoutWidth, var layoutHeight, var layoutListPage)
            && Math.Abs(layoutWidth - ActualWidth) < 0.5
            && Math.Abs(layoutHeight - ActualHeight) < 0.5
            && layoutListPage == listPage)
            return;
        _lastResponsiveLayout = (ActualWidth, ActualHeight, listPage);
        double totalWidth = Math.Max(0, ActualWidth);
        // The navigation pane leaves 320 for details but is never narrower than 210. For example,
        // width 400 gives 400−320=80, clamped up to 210, which leaves 190 for the detail area.
        double paneWidth = Math.Min(totalWidth, Math.Clamp(totalWidth - 320, 210, NavigationPaneWidth));
        double paneAreaWidth = Math.Max(0, totalWidth - paneWidth);
        PaneSurface.MaxWidth = totalWidth;
        PaneSurface.Width = paneWidth;
        PaneTranslation.X = 0;
        DetailHost.Margin = new Thickness(paneWidth, 0, 0, 0);
        double detailPaneWidth = Math.Min(paneAreaWidth, MaxDetailPaneWidth);
        DetailHost.HorizontalAlignment = HorizontalAlignment.Left;
        DetailPane.HorizontalAlignment = HorizontalAlignment.Left;
        DetailHost.Width = detailPaneWidth;
        DetailPane.Width = detailPaneWidth;
        DetailPaneClip.Rect = new Windows.Foundation.Rect(0, 0, detailPaneWidth, Math.Max(0, ActualHeight));
        // While closed, the drawer is parked to the left by the pane width, plus the detail width
        // when the detail pane is shown.
        if (!_isOpen)
            DrawerTranslation.X = -(paneWidth + (DetailPane.Visibility == Visibility.Visible ? detailPaneWidth : 0));

        double height = ActualHeight;
        // A height of 400 is compact. A height of 0 (not yet measured) is not.
        bool compactHeight = height > 0 && height < 445;
        // For example, detail width 800 gives margins of 24 and 32 and a content width of 744.
        // Width 1000 gives 32 and 56, so 912.
        double horizontalMargin = detailPaneWidth < 900 ? 24 : 32;
        double rightMargin = detailPaneWidth < 900 ? 32 : detailPaneWidth < 1300 ? 56 : 72;
        double contentWidth = Math.Max(0, detailPaneWidth - horizontalMargin - rightMargin);
        // Stacking applies only on detail pages. For example, detail width 500 leaves
        // 500−24−32=444, which is below 450, so labels sit above their controls.
        bool stackedTheme = !listPage && contentWidth < 450;
        ContentArea.Margin = new Thickness(horizontalMargin, 30, rightMargin, 30);
        PaneHeader.Margin = new Thickness(16, compactHeight ? 8 : 11, 14, compactHeight ? 4 : 6);
        PersonalizationContent.Spacing = compactHeight ? 10 : 14;
        foreach (var card in _appearanceCards.Concat(_generalAppearanceCards))
        {
            card.Padding = compactHeight ? new Thickness(16, 9, 16, 9) : new Thickness(16, 13, 16, 13);
            card.MinHeight = compactHeight ? 56 : 64;
            // Cards whose child is not a `Grid` get only padding and minimum height. The grid's
            // column 1 holds the control, and its first two children are taken as label and
            // control.
            if (card.Child is not Grid grid)
                continue;
            // The control column is 0 wide when stacked, 132 when the content is narrower than
            // 540, and 168 otherwise.
            grid.ColumnDefinitions[1].Width = new GridLength(stackedTheme ? 0 : contentWidth < 540 ? 132 : 168);
            grid.ColumnSpacing = stackedTheme ? 0 : 12;
            grid.RowSpacing = stackedTheme ? 5 : 0;
            if (grid.Children[0] is not FrameworkElement label || grid.Children[1] is not FrameworkElement control)
                continue;
            Grid.SetColumnSpan(label, stackedTheme ? 2 : 1);
            Grid.SetColumn(control, stackedTheme ? 0 : 1);
            Grid.SetColumnSpan(control, stackedTheme ? 2 : 1);
            Grid.SetRow(control, stackedTheme ? 1 : 0);
        }
        // The scale value panel drops to row 2 under the stacked control, or sits in row 1 of the
        // control column otherwise.
        Grid.SetColumn(ScaleValuePanel, stackedTheme ? 0 : 1);
        Grid.SetColumnSpan(ScaleValuePanel, stackedTheme ? 2 : 1);
        Grid.SetRow(ScaleValuePanel, stackedTheme ? 2 : 1);
    }

    private void Pane_SizeChanged(object sender, SizeChangedEventArgs args)
    {
        UpdateResponsiveLayout();
    }

    private void DetailHost_SizeChanged(object sender, SizeChangedEventArgs args)
    {
        // Keeps the clip matched to the host's measured size between layout passes, in addition to
        // the computed width set in `UpdateResponsiveLayout`.
        DetailPaneClip.Rect = new Windows.Foundation.Rect(0, 0, args.NewSize.Width, args.NewSize.Height);
    }

    private void CategoryButton_Click(object sender, RoutedEventArgs args)
    {
        // A sender that is not in `_categories` yields −1, which `OpenCategoryPage` rejects.
        if (sender is Button clicked)
            OpenCategoryPage(Array.IndexOf(_categories, clicked));
    }

    private void SelectCategory(int index)
    {
        // Out-of-range indexes are ignored. On a detail page nothing changes, because only the
        // list page tracks the remembered highlight.
        if (index < 0 || index >= _categories.Length)
            return;
        if (_selectedIndex < 0)
        {
            _lastCategoryIndex = index;
            UpdateSelectionVisuals();
        }
    }

    private void OpenCategoryPage(int index, bool focusDetail = false, bool animate = true)
    {
        if (!_isOpen || _isClosing || index < 0 || index >= _categories.Length)
            return;
        // Re-selecting the open category does not rebuild the page. It can only move focus into
        // it, and only when a focus stop exists.
        if (_selectedIndex == index)
        {
            if (focusDetail && FirstCategoryFocusStop(index) is { } stop)
                FocusControl(stop);
            return;
        }
        int previousCategory = _selectedIndex;
        // True only when switching from one visible detail page to another. The transition uses
        // this to animate away from the old page.
        bool previousDetailVisible = previousCategory >= 0 && DetailPane.Visibility == Visibility.Visible;
        _selectedIndex = _lastCategoryIndex = index;
        if (focusDetail)
            EnterLevelSoundRequested?.Invoke(this, EventArgs.Empty);
        // The focus request is stored rather than acted on here. The sound above plays only for
        // requests that enter the detail level.
        _focusDetailAfterTransition = focusDetail;
        CategoryHeading.Text = _text((string)_categories[index].Tag);
        UpdateCategoryContent(!_reduceMotion);
        UpdateSelectionVisuals();
        // Layout must run again because leaving the list page changes the cache key and can switch
        // cards to stacked mode.
        UpdateResponsiveLayout();
        DetailPane.Visibility = Visibility.Visible;
        AutomationProperties.SetName(BackButton, _text("back"));
        // The direction is −1 only when moving to a lower index from another detail page. For
        // example, from 3 to 1 gives −1, and from the list (−1) to 1 gives 1.
        AnimatePageTransition(true, previousDetailVisible,
            previousCategory >= 0 && index < previousCategory ? -1 : 1, animate);
    }

    private Control FirstCategoryFocusStop(int index)
    {
        // Compares the index against each category button's position. Personalization returns the
        // first enabled appearance field, or null when none is enabled. Account falls back to
        // `AccountActionButton`, the other pages fall back to `BackButton`, and unmatched indexes
        // return `BackButton`.
        return index == Array.IndexOf(_categories, PersonalizationButton)
            ? _appearanceFields.FirstOrDefault(control => control.IsEnabled)
            : index == Array.IndexOf(_categories, WidgetsButton) ? WidgetsFocusStops().FirstOrDefault() ?? BackButton
            : index == Array.IndexOf(_categories, AccountButton) ? AccountPreferenceStops().FirstOrDefault() ?? AccountActionButton
            : index == Array.IndexOf(_categories, ConnectionButton) ? ConnectionFocusStops().FirstOrDefault() ?? BackButton
            : index == Array.IndexOf(_categories, SavesButton) ? RepositorySettingsControl.FocusStops().FirstOrDefault() ?? BackButton
            : index == Array.IndexOf(_categories, RepositoryButton) ? RepositoryManageControl.FocusStops().FirstOrDefault() ?? BackButton
            : index == Array.IndexOf(_categories, PrecompileButton) ? PrecompileControl.FocusStops().FirstOrDefault() ?? BackButton
            : index == Array.IndexOf(_categories, ModsButton) ? ModsControl.FocusStops().FirstOrDefault() ?? BackButton
            : index == Array.IndexOf(_categories, UpdatesButton) ? UpdateFocusStops().FirstOrDefault() ?? BackButton
            : index == Array.IndexOf(_categories, GeneralButton) ? GeneralSettingsFocusStops().FirstOrDefault() ?? BackButton
            : index == Array.IndexOf(_categories, GameDirectoryButton) ? GameDirectoryControl.FocusStops().FirstOrDefault() ?? BackButton
            : index == Array.IndexOf(_categories, LaunchParamsButton) ? LaunchParamsControl.FocusStops().FirstOrDefault() ?? BackButton
            : index == Array.IndexOf(_categories, WorkshopButton) ? WorkshopControl.FocusStops().FirstOrDefault() ?? BackButton
            : index == Array.IndexOf(_categories, PluginsButton) ? PluginsControl.FocusStops().FirstOrDefault() ?? BackButton
            : BackButton;
    }

    private void ReturnToNavigation()
    {
        if (!_isOpen || _isClosing)
            return;
        // On the list page this dismisses without raising `BackNavigationRequested`. From a detail
        // page the event is raised before the animated return.
        if (_selectedIndex < 0)
        {
            RequestDismiss();
            return;
        }
        BackNavigationRequested?.Invoke(this, EventArgs.Empty);
        ReturnToNavigationWithoutSound();
    }

    internal void HandleEscapeFromOutside()
    {
        // Adds the open/closing guard that `NavigateBackOrDismiss` itself lacks.
        if (_isOpen && !_isClosing)
            NavigateBackOrDismiss();
    }

    private void NavigateBackOrDismiss()
    {
        // Unlike `ReturnToNavigation`, the back event is raised on both paths, including
        // dismissal.
        BackNavigationRequested?.Invoke(this, EventArgs.Empty);
        if (_selectedIndex >= 0)
            ReturnToNavigationWithoutSound();
        else
            RequestDismiss();
    }

    /// <summary>
    /// The null-conditional makes a null `OpenComboBox` count as closed. The repository menu is
    /// checked separately.
    /// </summary>
    internal bool HasOpenTransientPopup =>
        _appearanceFields.Concat(_generalAppearanceFields).OfType<ComboBox>().Append(PortIntervalComboBox)
            .Append(AccountLauncherAccentComboBox).Append(AccountColorComboBox).Append(AccountTitleModeComboBox)
            .Append(ConnectionSettingsControl.OpenComboBox)
            .Any(combo => combo?.IsDropDownOpen == true) || RepositorySettingsControl.IsMenuOpen;

    internal bool IsFocusWithinPane(object? focused)
    {
        // Walks visual parents up from the focused object. A null or non-`DependencyObject` value
        // returns false.
        for (DependencyObject? current = focused as DependencyObject; current != null; current = VisualTreeHelper.GetParent(current))
            if (ReferenceEquals(current, this))
                return true;
        return false;
    }

    /// <summary>Esc 等内部路径：不播放层级音。</summary>
    private void ReturnToNavigationWithoutSound()
    {
        if (!_isOpen || _isClosing || _selectedIndex < 0)
            return;
        // A backward transition with no previous detail page and direction 1.
        AnimatePageTransition(false, false, 1);
    }

    private void BackButton_Click(object sender, RoutedEventArgs args)
    {
        if (!_isOpen || _isClosing)
            return;
        // Both branches raise the back event. A detail page goes through `ShowCategoryList` rather
        // than the silent return path.
        if (_selectedIndex >= 0)
        {
            BackNavigationRequested?.Invoke(this, EventArgs.Empty);
            ShowCategoryList();
        }
        else
        {
            BackNavigationRequested?.Invoke(this, EventArgs.Empty);
            RequestDismiss();
        }
    }

    private void StartSliderRepeatSound(Windows.System.VirtualKey key)
    {
        // While the repeat timer runs, further calls are ignored, so holding an arrow key plays
        // the progress sound once per timer period rather than on every key repeat.
        if (_sliderRepeatTimer.IsRunning)
            return;
        SliderProgressSoundRequested?.Invoke(this, EventArgs.Empty);
        _sliderRepeatTimer.Start();
    }

    private void StopSliderRepeatSound()
    {
        _sliderRepeatTimer.Stop();
    }

    private void Pane_PreviewKeyUp(object sender, KeyRoutedEventArgs args)
    {
        // Releasing Left or Right stops the timer, so the next press sounds immediately.
        if (args.Key is VirtualKey.Left or VirtualKey.Right)
            StopSliderRepeatSound();
    }

    private void EnsurePageCompositionPrepared()
    {
        // Translation must be enabled on these elements before their visuals' `Translation`
        // property is set or animated. The flag makes this happen once.
        if (_pageCompositionPrepared)
            return;
        _pageCompositionPrepared = true;
        ElementCompositionPreview.SetIsTranslationEnabled(DetailPane, true);
        ElementCompositionPreview.SetIsTranslationEnabled(ContentArea, true);
    }

    private void ResetDetailComposition()
    {
        // Running animations are stopped before values are reset. Otherwise they would overwrite
        // the zero translation and full opacity. Both the composition and XAML opacity, and
        // `PageTranslation`, are reset so the page starts at rest.
        EnsurePageCompositionPrepared();
        var paneVisual = ElementCompositionPreview.GetElementVisual(DetailPane);
        paneVisual.StopAnimation("Translation.X");
        paneVisual.Properties.InsertVector3("Translation", Vector3.Zero);
        var contentVisual = ElementCompositionPreview.GetElementVisual(ContentArea);
        contentVisual.StopAnimation("Translation.Y");
        contentVisual.StopAnimation("Opacity");
        contentVisual.Properties.InsertVector3("Translation", Vector3.Zero);
        contentVisual.Opacity = 1;
        ContentArea.Opacity = 1;
        PageTranslation.X = 0;
    }
}
