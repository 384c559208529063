/*
 * Runs the settings drawer: Tab focus order, appearance edits and the open and close animation.
 * MoveTab builds the Tab ring from the back button, the category buttons and the controls of the
 * selected category. Each appearance handler turns a ComboBox tag or NumberBox value into a new
 * LauncherAppearanceSettings record and hands it to Commit, which raises AppearanceChanged only
 * when the record differs. RequestDismiss, Animate and CompleteAnimation share
 * _animationGeneration: each run takes a new number, and completion work is skipped unless its
 * number is still current, so a stale storyboard cannot undo a newer open or close.
 */
using LauncherVI.Engine;
using LauncherVI.Updates;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Windows.System;
using Windows.UI.Text;
namespace LauncherVI
{
    public sealed partial class SettingsPane : UserControl
    {
        /// <summary>
        /// Moves focus one stop forward, or back when shift is set, through a ring that is rebuilt
        /// on every call from the current visibility, enabled state and selected category. The ring
        /// always starts with BackButton, so it is never empty and the modulo below cannot divide
        /// by zero.
        /// </summary>
        private void MoveTab(object focused, Control? field, bool shift)
        {
            var focusStops = new List<Control>
            {
                BackButton
            };
            focusStops.AddRange(_categories.Where(control => control.Visibility == Visibility.Visible && control.IsEnabled));
            // Only the selected category's controls join the ring; with no category selected
            // (_selectedIndex of -1), no branch matches and only the back button and categories
            // are reachable.
            if (_selectedIndex == Array.IndexOf(_categories, GeneralButton))
                focusStops.AddRange(GeneralSettingsFocusStops().Where(control => control.Visibility == Visibility.Visible && control.IsEnabled));
            else if (_selectedIndex == Array.IndexOf(_categories, SavesButton))
                focusStops.AddRange(RepositorySettingsControl.FocusStops().Where(control => control.Visibility == Visibility.Visible && control.IsEnabled));
            else if (_selectedIndex == Array.IndexOf(_categories, RepositoryButton))
                focusStops.AddRange(RepositoryManageControl.FocusStops().Where(control => control.Visibility == Visibility.Visible && control.IsEnabled));
            else if (_selectedIndex == Array.IndexOf(_categories, PrecompileButton))
                focusStops.AddRange(PrecompileControl.FocusStops().Where(control => control.Visibility == Visibility.Visible && control.IsEnabled));
            else if (_selectedIndex == Array.IndexOf(_categories, PersonalizationButton))
                focusStops.AddRange(_appearanceFields.Where(control => control.Visibility == Visibility.Visible && control.IsEnabled));
            else if (_selectedIndex == Array.IndexOf(_categories, WidgetsButton))
                focusStops.AddRange(WidgetsFocusStops());
            else if (_selectedIndex == Array.IndexOf(_categories, ConnectionButton))
                focusStops.AddRange(ConnectionFocusStops().Where(control => control.Visibility == Visibility.Visible && control.IsEnabled));
            else if (_selectedIndex == Array.IndexOf(_categories, AccountButton))
                focusStops.AddRange(AccountPreferenceStops());
            else if (_selectedIndex == Array.IndexOf(_categories, UpdatesButton))
                focusStops.AddRange(UpdateFocusStops());
            else if (_selectedIndex == Array.IndexOf(_categories, GameDirectoryButton))
                focusStops.AddRange(GameDirectoryControl.FocusStops().Where(control => control.Visibility == Visibility.Visible && control.IsEnabled));
            else if (_selectedIndex == Array.IndexOf(_categories, LaunchParamsButton))
                focusStops.AddRange(LaunchParamsControl.FocusStops().Where(control => control.Visibility == Visibility.Visible && control.IsEnabled));
            else if (_selectedIndex == Array.IndexOf(_categories, ModsButton))
                focusStops.AddRange(ModsControl.FocusStops());
            else if (_selectedIndex == Array.IndexOf(_categories, WorkshopButton))
                focusStops.AddRange(WorkshopControl.FocusStops());
            else if (_selectedIndex == Array.IndexOf(_categories, PluginsButton))
                focusStops.AddRange(PluginsControl.FocusStops());

            // A given field takes priority over the focused object. If neither is in the ring, the
            // focused element is matched to the first stop that contains it, such as a text box
            // inside a composite control.
            var currentIndex = focusStops.IndexOf(field ?? focused as Control ?? BackButton);
            if (currentIndex < 0 && focused is DependencyObject focusedElement)
                currentIndex = focusStops.FindIndex(stop => IsWithin(focusedElement, stop));
            // Adding Count before the modulo keeps a backward step from index 0 in range: with 5
            // stops, (0 - 1 + 5) % 5 = 4, the last stop. An unmatched index of -1 moving forward
            // gives 0, the back button.
            var nextIndex = (currentIndex + (shift ? -1 : 1) + focusStops.Count) % focusStops.Count;
            var nextCategoryIndex = Array.IndexOf(_categories, focusStops[nextIndex] as Button);
            // While browsing the category list with no page open, tabbing onto a category records
            // it and refreshes the highlight, without opening its page.
            if (_selectedIndex < 0 && nextCategoryIndex >= 0)
            {
                _lastCategoryIndex = nextCategoryIndex;
                UpdateSelectionVisuals();
            }
            FocusControl(focusStops[nextIndex]);
        }

        private void Backdrop_Tapped(object sender, TappedRoutedEventArgs args)
        {
            // Taps that bubble up from children of the backdrop are ignored; only a tap on the
            // scrim itself counts.
            if (args.OriginalSource != Backdrop) return;
            BackNavigationRequested?.Invoke(this, EventArgs.Empty);
            // With a category page open, a backdrop tap only returns to the category list; a
            // second tap closes the drawer.
            if (_selectedIndex >= 0)
            {
                ReturnToNavigationWithoutSound();
                return;
            }
            RequestDismiss();
        }

        private void ThemeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            // _appearanceReady is false while controls are being filled, so programmatic selection
            // changes do not commit settings.
            if (!_appearanceReady) return;
            if (GetTag(ThemeComboBox) is { } tag &&
                Enum.TryParse(tag, true, out AppearanceTheme theme)) Commit(_appearance with { Theme = theme });
        }

        private void ThemeColorComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (!_appearanceReady || sender is not ComboBox combo || combo.SelectedValue is not string accentId) return;
            // An empty accent id is stored as null rather than as an empty string.
            Commit(_appearance with { LauncherAccentId = string.IsNullOrEmpty(accentId) ? null : accentId });
        }

        private void WindowStyleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (!_appearanceReady) return;
            if (GetTag(WindowStyleComboBox) is { } tag &&
                Enum.TryParse(tag, true, out AppearanceWindowStyle style)) Commit(_appearance with { WindowStyle = style });
        }

        private void MaterialComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (!_appearanceReady) return;
            if (GetTag(MaterialComboBox) is { } tag &&
                Enum.TryParse(tag, true, out AppearanceMaterial material)) Commit(_appearance with { Material = material });
        }

        private void MotionEffectsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (!_appearanceReady) return;
            if (GetTag(MotionEffectsComboBox) is { } tag &&
                Enum.TryParse(tag, true, out AppearanceMotionEffects effects)) Commit(_appearance with { MotionEffects = effects });
        }

        private void WindowRatioComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (!_appearanceReady) return;
            // Unlike the other enum handlers, this parse is case-sensitive, so the tag must match
            // the enum name exactly.
            if (GetTag(WindowRatioComboBox) is { } tag &&
                Enum.TryParse(tag, out AppearanceAspectRatio ratio)) Commit(_appearance with { WindowRatio = ratio });
        }

        private void UiScaleModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (!_appearanceReady || GetTag(UiScaleModeComboBox) is not { } tag) return;
            // Any tag other than Adaptive or Custom falls back to System.
            var mode = tag switch
            {
                "Adaptive" => AppearanceScaleMode.Adaptive,
                "Custom" => AppearanceScaleMode.Custom,
                _ => AppearanceScaleMode.System
            };
            // Only Custom mode keeps a scale value; other modes store null. A non-finite box
            // value, such as an empty NumberBox, starts Custom at 100.
            var customScale = mode != AppearanceScaleMode.Custom ? null as int?
                : (double.IsFinite(UiScaleNumberBox.Value) ? ReadScale(UiScaleNumberBox.Value) : 100);
            Commit(_appearance with { ScaleMode = mode, UiScale = customScale });
        }

        private void UiScaleNumberBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            // Edits are ignored unless Custom mode is active and already has a scale, so the box
            // cannot set a scale in other modes.
            if (!_appearanceReady || _appearance.ScaleMode != AppearanceScaleMode.Custom || _appearance.UiScale is not { } current) return;
            // A non-finite entry keeps the current scale. Otherwise the value is clamped and
            // rounded: 130 becomes 125, 87.5 becomes 88.
            var scale = double.IsFinite(args.NewValue) ? ReadScale(args.NewValue) : current;
            if (sender.Value != scale)
            {
                // Writing the corrected value back raises ValueChanged again. Clearing the flag
                // makes that nested call return at once, so the normalized value is committed only
                // once, below.
                _appearanceReady = false;
                sender.Value = scale;
                _appearanceReady = true;
            }
            Commit(_appearance with { UiScale = scale });
        }

        /// <summary>
        /// Clamps to 75–125 before rounding, with midpoints rounded away from zero, so 112.5 gives
        /// 113.
        /// </summary>
        private static int ReadScale(double value) =>
            (int)Math.Round(Math.Clamp(value, 75, 125), MidpointRounding.AwayFromZero);

        private static string? GetTag(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag as string;

        private void Commit(LauncherAppearanceSettings settings)
        {
            // Record equality compares every property, so reselecting the current value raises no
            // AppearanceChanged.
            if (settings == _appearance) return;
            _appearance = settings;
            AppearanceChanged?.Invoke(this, settings);
        }

        private void RequestDismiss()
        {
            // Repeated requests during a close, or a request while already closed, do nothing.
            if (!_isOpen || _isClosing) return;
            StopSliderRepeatSound();
            _pageStoryboard?.Stop();
            _pageStoryboard = null;
            // Stops any page slide and bumps its generation, so page-transition work compared
            // against the earlier value sees a mismatch.
            _pageTransitionGeneration++;
            ResetDetailComposition();
            _isClosing = true;
            // Takes a new animation generation, so a pending open completion from an earlier
            // storyboard is ignored.
            Animate(false, ++_animationGeneration);
        }

        private void Animate(bool opening, int generation)
        {
            // Stopping the previous storyboard first keeps two runs from animating the drawer at
            // the same time.
            _activeStoryboard?.Stop();
            _activeStoryboard = null;
            LogBackdropState(opening ? "打开动画开始" : "返回主界面动画开始", opening, generation);
            // 关闭时抽屉左移出窗口；细节面板可见时连同其宽度一起移出，确保彻底离屏。
            var drawerClosedX = -(PaneWidth + (DetailPane.Visibility == Visibility.Visible ? DetailWidth : 0));
            // Reduced motion sets the end state at once and completes synchronously, within this
            // call.
            if (_reduceMotion)
            {
                // 降低动态效果时跳过滑入滑出，直接切换到目标状态。
                OverlayRoot.Opacity = 1;
                Backdrop.Opacity = opening ? 1 : 0;
                PaneTranslation.X = 0;
                PageTranslation.X = 0;
                DrawerTranslation.X = opening ? 0 : drawerClosedX;
                CompleteAnimation(opening, generation);
                return;
            }
            const int durationMs = 250, closeDurationMs = 240;
            var storyboard = new Storyboard();
            // The drawer animates from its current X, so a close that interrupts an opening slides
            // on from where it stopped. The backdrop restarts from a fixed 0 or 1.
            Animate(storyboard, DrawerTranslation, "X", DrawerTranslation.X, opening ? 0 : drawerClosedX, opening ? durationMs : closeDurationMs);
            Animate(storyboard, Backdrop, "Opacity", opening ? 0 : 1, opening ? 1 : 0, opening ? 190 : closeDurationMs);
            storyboard.Completed += (_, _) => CompleteAnimation(opening, generation);
            _activeStoryboard = storyboard;
            storyboard.Begin();
        }

        /// <summary>
        /// Adds one eased double animation to the storyboard, targeting the named property on the
        /// given object; the caller starts the storyboard.
        /// </summary>
        private static void Animate(Storyboard storyboard, DependencyObject target, string property, double from, double to, int durationMs)
        {
            DoubleAnimation animation = new()
            {
                From = from,
                To = to,
                Duration = new Duration(TimeSpan.FromMilliseconds(durationMs)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, property);
            storyboard.Children.Add(animation);
        }

        private void CompleteAnimation(bool opening, int generation)
        {
            // A completion from a superseded run must not touch state, because a newer open or
            // close now owns the drawer.
            if (generation != _animationGeneration) return;
            if (opening)
            {
                DrawerTranslation.X = 0;
                PaneTranslation.X = 0;
                OverlayRoot.Opacity = 1;
                Backdrop.Opacity = 1;
                // If content for this generation is already applied, only focus moves; otherwise
                // loading is queued so it does not stall the slide-in frames.
                if (_openContentGeneration == generation)
                {
                    FocusSelectedCategory();
                    return;
                }
                // 先完成滑入动画，再加载打开后的内容。
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, () =>
                {
                    // The queued step runs later, so it checks again that the drawer is still open
                    // and this run is still current.
                    if (generation != _animationGeneration || !_isOpen || _isClosing) return;
                    ApplyOpenContent(generation);
                    FocusSelectedCategory();
                });
                return;
            }
            PaneTranslation.X = 0;
            PageTranslation.X = 0;
            DetailPane.Visibility = Visibility.Collapsed;
            // 关闭后抽屉回到左侧窗口外，隐藏背景遮罩。
            DrawerTranslation.X = -PaneWidth;
            Backdrop.Opacity = 0;
            OverlayRoot.Opacity = 1;
            Visibility = Visibility.Collapsed;
            LogBackdropState("返回主界面收尾（折叠）", false, generation);
            _isOpen = false;
            _isClosing = false;
            _activeStoryboard = null;
            Dismissed?.Invoke(this, EventArgs.Empty);
            // The open/closing flags are reset before Dismissed is raised, so a handler that
            // reopens the drawer sees it closed; focus then returns to the control saved for this
            // purpose, if any.
            _returnFocus?.Focus(FocusState.Programmatic);
        }

        /// <summary>记录动画各阶段的遮罩与面板状态。</summary>
        private void LogBackdropState(string stage, bool opening, int generation)
        {
            // Opacities are written with up to three decimals, for example 0.5 or 0.333.
            LauncherLog.Write("backdrop",
                $"settings {stage}: opening={opening} gen={generation} " +
                $"overlayOpacity={OverlayRoot.Opacity:0.###} scrimOpacity={Backdrop.Opacity:0.###} " +
                $"scrimBrush={LauncherPaneDiagnostics.DescribeBrush(Backdrop.Background)} " +
                $"paneBrush={LauncherPaneDiagnostics.DescribeBrush(NavigationSurface.Background)} paneOpacity={PaneSurface.Opacity:0.###} " +
                $"detailBrush={LauncherPaneDiagnostics.DescribeBrush(DetailPane.Background)} detailOpacity={DetailPane.Opacity:0.###} " +
                $"detailVisibility={DetailPane.Visibility}");
        }

        private void RestoreBackdropBrush()
        {
            // Reapplies the motion-effect brush only when the backdrop has no brush, leaving an
            // existing brush in place.
            if (Backdrop.Background == null) ApplyMotionEffects(_appearance.MotionEffects, _highContrast);
        }

        /// <summary>侧栏宽度；未设置有效宽度时退回设计宽度，避免关闭动画把侧栏停在屏幕内。</summary>
        private double PaneWidth => PaneSurface.Width > 0 ? PaneSurface.Width : NavigationPaneWidth;
        /// <summary>启动器弹层的细节面板宽度；关闭时需要从当前位置继续滑出，
        /// 避免二级面板停在屏幕内。</summary>
        private double DetailWidth => DetailPane.Width > 0 ? DetailPane.Width : 680;
    }
}
