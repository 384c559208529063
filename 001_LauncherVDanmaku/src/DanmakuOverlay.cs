/*
 * Builds the danmaku dock rail (history, style and admin buttons, the inline composer, the send
 * button and the expand/collapse toggle), paints it from the current theme, and animates its
 * collapse into the small pill on the right. BuildDock runs first: it lays the controls into a
 * six-column grid under an optional quote bar, wires their events and creates the dispatcher
 * timers. ApplyTheme pushes brushes, corner radii and icon fonts into those same controls, and
 * also re-skins any open mention or history panels. AnimateDockCollapse shrinks a composition clip
 * toward the right edge while fading the inner controls, then settles the dock into its collapsed
 * state.
 */
using System;
using System.Text.Json;
using Windows.System;
using LauncherVI.Plugins;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Net.Http;
using Windows.Foundation;
using System.Numerics;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Border = Microsoft.UI.Xaml.Controls.Border;
using ScrollView = Microsoft.UI.Xaml.Controls.ScrollView;
using ScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility;
using ScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using TextWrapping = Microsoft.UI.Xaml.TextWrapping;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using NumberBox = Microsoft.UI.Xaml.Controls.NumberBox;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using Microsoft.UI;

namespace LauncherV.Danmaku;

internal sealed partial class DanmakuOverlay : IDisposable
{
    /// <summary>
    /// Single-line composer in column 3 of the rail; BuildDock sets its size and events, and
    /// ApplyTheme re-tints it.
    /// </summary>
    private readonly TextBox _inlineSend;

    /// <summary>
    /// Collapses the dock with a 200 ms composition animation and uses _dockAnimGen as a generation
    /// token, so a completion left over from an earlier run does nothing. With refocusToggle set,
    /// focus is moved for the collapsed state once the transition ends.
    /// </summary>
    private void AnimateDockCollapse(bool refocusToggle = false)
    {
        CancelDockAnimation();
        // Captured after the running animation is cancelled; the completion handler compares it
        // with the live field and exits on any mismatch.
        int generation = _dockAnimGen;
        // Runs layout before _dockWidth and _dockHeight are read and the collapsed width is
        // measured.
        LayoutEverything();
        // The start width has a floor of 80 and the height a floor of 36, so the clip never
        // animates from a tiny rectangle; for example, a _dockWidth of 0 starts the clip at 80.
        double fromWidth = Math.Max(80, _dockWidth);
        double toWidth = MeasureCollapsedDockWidth();
        // Stores the measured target width in _collapsedDockWidth.
        _collapsedDockWidth = toWidth;
        double height = Math.Max(36, _dockHeight);
        try
        {
            Visual dockVisual = ElementCompositionPreview.GetElementVisual(_dock);
            Compositor compositor = dockVisual.Compositor;
            CubicBezierEasingFunction easing = compositor.CreateCubicBezierEasingFunction(
                new Vector2(0.4F, 0), new Vector2(0.2F, 1));
            TimeSpan duration = TimeSpan.FromMilliseconds(200);

            float radius = _theme.SquareCorners ? 0F : 10F;
            // Composition clip geometry is the compositor-side "cropping": translating the clip
            // rectangle with the wrapper while its size changes from expanded to docked reveals
            // one contiguous right-side shape.
            CompositionRoundedRectangleGeometry clip = compositor.CreateRoundedRectangleGeometry();
            clip.CornerRadius = new Vector2(radius, radius);
            // The clip starts at the full expanded size, anchored at the dock's top-left, so
            // nothing visibly changes on the first frame.
            clip.Size = new Vector2((float)fromWidth, (float)height);
            clip.Offset = Vector2.Zero;
            dockVisual.Clip = compositor.CreateGeometricClip(clip);

            CompositionScopedBatch batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);
            Vector2KeyFrameAnimation sizeAnimation = compositor.CreateVector2KeyFrameAnimation();
            sizeAnimation.InsertKeyFrame(0F, new Vector2((float)fromWidth, (float)height));
            // Only the width shrinks; the height stays the same at both keyframes.
            sizeAnimation.InsertKeyFrame(1F, new Vector2((float)toWidth, (float)height), easing);
            sizeAnimation.Duration = duration;
            clip.StartAnimation("Size", sizeAnimation);

            Vector2KeyFrameAnimation offsetAnimation = compositor.CreateVector2KeyFrameAnimation();
            offsetAnimation.InsertKeyFrame(0F, Vector2.Zero);
            // Moves the clip right by the amount the width loses, so the visible region stays
            // pinned to the right edge. For example, going from 320 to 44 ends with an offset of
            // 276, which leaves the rightmost 44 px showing.
            offsetAnimation.InsertKeyFrame(
                1F, new Vector2((float)(fromWidth - toWidth), 0), easing);
            offsetAnimation.Duration = duration;
            clip.StartAnimation("Offset", offsetAnimation);

            // Each inner control slides 18 px right and fades out. Both of these run shorter (160
            // ms and 130 ms) than the 200 ms clip, so the content is gone before the shape
            // finishes shrinking.
            foreach (FrameworkElement child in DockInnerElements())
            {
                // Translation must be enabled on the element before "Translation.X" can be
                // animated on its visual.
                ElementCompositionPreview.SetIsTranslationEnabled(child, true);
                Visual childVisual = ElementCompositionPreview.GetElementVisual(child);
                ScalarKeyFrameAnimation slide = compositor.CreateScalarKeyFrameAnimation();
                slide.InsertKeyFrame(0F, 0F);
                slide.InsertKeyFrame(1F, 18F, easing);
                slide.Duration = TimeSpan.FromMilliseconds(160);
                childVisual.StartAnimation("Translation.X", slide);
                ScalarKeyFrameAnimation fade = compositor.CreateScalarKeyFrameAnimation();
                fade.InsertKeyFrame(0F, 1F);
                fade.InsertKeyFrame(1F, 0F);
                fade.Duration = TimeSpan.FromMilliseconds(130);
                childVisual.StartAnimation("Opacity", fade);
            }

            // Ending the scoped batch groups every animation started above; Completed is raised
            // once all of them have finished.
            batch.End();
            batch.Completed += (_, _) =>
            {
                // Exits without touching anything if the overlay was disposed, a newer dock
                // animation changed the generation, or the dock was expanded again in the
                // meantime.
                if (_disposed || generation != _dockAnimGen || _dockExpanded)
                {
                    return;
                }
                try
                {
                    // Removes the clip and resets the children's translation and opacity before
                    // the collapsed state is applied, so the pill is not left clipped or
                    // transparent.
                    dockVisual.Clip = null;
                    foreach (FrameworkElement child in DockInnerElements())
                    {
                        ResetChildVisual(child);
                    }
                    ApplyDockVisualState(expanded: false);
                    RefreshSendAvailability();
                    LayoutEverything();
                    if (refocusToggle)
                    {
                        FocusDockAfterTransition(expanded: false);
                    }
                    // Re-settle the collapsed pill on the bubble icon with a quick fade.
                    Visual toggleVisual = ElementCompositionPreview.GetElementVisual(_toggleButton);
                    ScalarKeyFrameAnimation settle = toggleVisual.Compositor.CreateScalarKeyFrameAnimation();
                    // Brings the toggle from 35% to full opacity over 100 ms once the collapsed
                    // layout is in place.
                    settle.InsertKeyFrame(0F, 0.35F);
                    settle.InsertKeyFrame(1F, 1F);
                    settle.Duration = TimeSpan.FromMilliseconds(100);
                    toggleVisual.StartAnimation("Opacity", settle);
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
                {
                }
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // If building the animation throws one of these exceptions, the method skips straight
            // to the collapsed end state using the same steps as the completion handler, without
            // the settle fade.
            CancelDockAnimation();
            ApplyDockVisualState(expanded: false);
            RefreshSendAvailability();
            LayoutEverything();
            if (refocusToggle)
            {
                FocusDockAfterTransition(expanded: false);
            }
        }
    }

    /// <summary>
    /// Does nothing once disposed. Otherwise it reapplies every theme-dependent property of the
    /// dock, so it can run again after a light/dark or contrast change.
    /// </summary>
    private void ApplyTheme()
    {
        if (_disposed)
        {
            return;
        }
        FontFamily iconFont = _theme.IconFont;
        CornerRadius card = _theme.CardRadius(1);
        CornerRadius control = _theme.ControlRadius(1);
        CornerRadius small = _theme.SmallRadius(1);

        _dock.Background = _theme.SurfaceBrush;
        _dock.BorderBrush = _theme.LineBrush;
        _dock.CornerRadius = card;
        ApplyThinkingDockTheme();
        ApplyModerationTheme();
        // The dock's icons all take the theme's icon font.
        foreach (FontIcon icon in new[] { _historyIcon, _styleIcon, _adminIcon, _sendIcon, _collapseIcon })
        {
            icon.FontFamily = iconFont;
        }
        foreach (Button button in new[] { _historyButton, _styleButton, _adminButton, _toggleButton })
        {
            button.CornerRadius = control;
            button.Foreground = _theme.TextBrush;
            button.FocusVisualPrimaryBrush = _theme.FocusBrush;
            button.FocusVisualSecondaryBrush = _theme.FocusHaloBrush;
            // Overriding these resource keys on each button changes the hover and pressed looks
            // that its template resolves from resources.
            button.Resources["ButtonBackgroundPointerOver"] = _theme.SurfaceHoverBrush;
            button.Resources["ButtonBackgroundPressed"] = _theme.SurfacePressedBrush;
            button.Resources["ButtonForegroundPointerOver"] = _theme.TextBrush;
            button.Resources["ButtonForegroundPressed"] = _theme.TextBrush;
        }
        _inlineSend.CornerRadius = control;
        _inlineSend.BorderBrush = _theme.LineBrush;
        _inlineSend.Foreground = _theme.TextBrush;
        _inlineSend.PlaceholderForeground = _theme.MutedBrush;
        // The composer background uses DanmakuTheme.Mix of surface and text colors with a weight
        // of 0 in high contrast, 0.05 on dark and 0.025 on light.
        _inlineSend.Background = new SolidColorBrush(
            DanmakuTheme.Mix(_theme.SurfaceColor, _theme.TextColor, _theme.IsHighContrast ? 0 : _theme.IsDark ? 0.05 : 0.025));
        _inlineSend.FocusVisualPrimaryBrush = _theme.FocusBrush;
        _inlineSend.FocusVisualSecondaryBrush = _theme.FocusHaloBrush;
        _sendButton.CornerRadius = control;
        _sendButton.Background = _theme.AccentBrush;
        _sendButton.BorderBrush = _theme.LaunchBorderBrush;
        _sendButton.BorderThickness = new Thickness(1);
        _sendButton.Foreground = _theme.AccentLabelBrush;
        _sendIcon.Foreground = _theme.AccentLabelBrush;
        _sendButton.FocusVisualPrimaryBrush = _theme.FocusBrush;
        _sendButton.FocusVisualSecondaryBrush = _theme.FocusHaloBrush;
        _sendButton.Resources["ButtonBackgroundPointerOver"] = _theme.LaunchHoverBrush;
        _sendButton.Resources["ButtonBackgroundPressed"] = _theme.LaunchPressedBrush;
        // The disabled keys reuse the accent and label brushes, so a disabled send button keeps
        // the same colors as an enabled one.
        _sendButton.Resources["ButtonBackgroundDisabled"] = _theme.AccentBrush;
        _sendButton.Resources["ButtonBorderBrushPointerOver"] = _theme.LaunchBorderBrush;
        _sendButton.Resources["ButtonBorderBrushPressed"] = _theme.LaunchPressedBrush;
        _sendButton.Resources["ButtonForegroundPointerOver"] = _theme.AccentLabelBrush;
        _sendButton.Resources["ButtonForegroundPressed"] = _theme.AccentLabelBrush;
        _sendButton.Resources["ButtonForegroundDisabled"] = _theme.AccentLabelBrush;
        _quoteBar.Background = _theme.BadgeBrush;
        _quoteBar.BorderBrush = _theme.AccentBrush;
        // With rounded corners, only the right-side corners are rounded; the left edge carries the
        // 2.5 px accent border set in BuildDock.
        _quoteBar.CornerRadius = _theme.SquareCorners
            ? new CornerRadius(0)
            : new CornerRadius(0, 4, 4, 0);
        _quoteLabel.Foreground = _theme.BadgeLabelBrush;
        _clearQuoteButton.Foreground = _theme.BadgeLabelBrush;
        _clearQuoteButton.CornerRadius = small;
        // Re-tint any open mention panel to the (possibly changed) light/dark theme.
        if (_mentionShell is not null)
        {
            _mentionShell.Background = _theme.SurfaceBrush;
            _mentionShell.BorderBrush = _theme.LineBrush;
            _mentionShell.CornerRadius = card;
            // Repaint selection against the (possibly new) light/dark surface & key.
            PaintMentionSelection();
        }
        // Re-skin any open history panel to a (possibly changed) light/dark theme.
        if (_historyOpen)
        {
            foreach (DanmakuChip.ChipVisual visual in _historyVisuals.Values)
            {
                visual.ApplyTheme(_theme, 1);
            }
        }
        // The retry button is themed only when it exists.
        if (_historyRetryButton is not null)
        {
            _historyRetryButton.CornerRadius = small;
            _historyRetryButton.BorderBrush = _theme.LineBrush;
            _historyRetryButton.Foreground = _theme.AccentStrongBrush;
        }
        // The board is re-themed last, after the dock controls.
        _board.ApplyTheme();
    }

    /// <summary>
    /// Builds the rail once: it appends column definitions, children and event handlers instead of
    /// replacing them, so a second call would duplicate them.
    /// </summary>
    private void BuildDock()
    {
        string language = _context.Language;
        // Rail is a Grid with 6 columns: three icon buttons, the flexible
        // composer, and the send/toggle pair.
        _dockRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _dockRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _dockRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column gives the composer all the width the five auto-sized columns leave over.
        _dockRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _dockRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _dockRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The visible label goes through Text with the locale string as its fallback, and the
        // locale string is also passed directly as the final argument.
        ConfigureSubtleIconButton(_historyButton, _historyIcon, "DanmakuHistoryButton",
            Text("pluginsDanmakuHistory", DanmakuLocale.HistoryTitle(language)),
            DanmakuLocale.HistoryTitle(language));
        _historyButton.Click += OnHistoryClick;

        ConfigureSubtleIconButton(_styleButton, _styleIcon, "DanmakuStyleButton",
            Text("pluginsDanmakuStyle", DanmakuLocale.StyleTitle(language)),
            DanmakuLocale.StyleTitle(language));
        _styleButton.Click += OnStyleClick;
        // The admin entry is built here; its shell, not a bare button, is placed in column 2
        // below.
        BuildAdminEntry(language);
        _defaultPlaceholder = Text("pluginsDanmakuSendPlaceholder", "发一条弹幕（1–60 字）");
        // _shownPlaceholder tracks the placeholder currently on screen and starts out equal to the
        // default.
        _shownPlaceholder = _defaultPlaceholder;
        _inlineSend.PlaceholderText = _defaultPlaceholder;
        _inlineSend.MinWidth = 64;
        _inlineSend.MinHeight = 32;
        _inlineSend.Height = 32;
        _inlineSend.FontSize = 12.5;
        _inlineSend.Padding = new Thickness(8, 5, 8, 5);
        _inlineSend.BorderThickness = new Thickness(1);
        // With returns refused, the composer stays single-line and Enter is left to
        // OnInlineKeyDown.
        _inlineSend.AcceptsReturn = false;
        _inlineSend.VerticalAlignment = VerticalAlignment.Center;
        _inlineSend.HorizontalAlignment = HorizontalAlignment.Stretch;
        AutomationProperties.SetAutomationId(_inlineSend, "DanmakuSendInput");
        AutomationProperties.SetName(_inlineSend, Text("pluginsDanmakuSend", DanmakuLocale.SendLabel(language)));
        // An active IME composition owns Enter.
        _inlineSend.TextCompositionStarted += OnCompositionStarted;
        _inlineSend.TextCompositionEnded += OnCompositionEnded;
        // Clears the composition flag on focus loss, so an IME session cut short does not leave
        // Enter suppressed.
        _inlineSend.LostFocus += (_, _) => _imeComposing = false;
        _inlineSend.LostFocus += OnMentionLostFocus;
        _inlineSend.TextChanged += OnInlineTextChanged;
        _inlineSend.KeyDown += OnInlineKeyDown;
        _sendButton.Content = _sendIcon;
        // The fixed 34×32 size matches the composer's 32 px height, keeping the rail row even.
        _sendButton.Width = 34;
        _sendButton.Height = 32;
        _sendButton.MinWidth = 34;
        _sendButton.MinHeight = 32;
        _sendButton.Padding = new Thickness(0);
        _sendButton.BorderThickness = new Thickness(0);
        _sendButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        _sendButton.VerticalContentAlignment = VerticalAlignment.Center;
        _sendButton.UseSystemFocusVisuals = true;
        AutomationProperties.SetAutomationId(_sendButton, "DanmakuSendButton");
        AutomationProperties.SetName(_sendButton, Text("pluginsDanmakuSend", DanmakuLocale.SendLabel(language)));
        ToolTipService.SetToolTip(_sendButton, Text("pluginsDanmakuSend", DanmakuLocale.SendLabel(language)));
        _sendButton.Click += OnSendClick;

        _toggleButton.BorderThickness = new Thickness(0);
        _toggleButton.Background = new SolidColorBrush(Colors.Transparent);
        _toggleButton.MinHeight = 32;
        _toggleButton.Height = 32;
        _toggleButton.FontSize = 13;
        _toggleButton.FontWeight = FontWeights.SemiBold;
        _toggleButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        _toggleButton.VerticalContentAlignment = VerticalAlignment.Center;
        _toggleButton.UseSystemFocusVisuals = true;
        AutomationProperties.SetAutomationId(_toggleButton, "DanmakuBubbleButton");
        _toggleButton.Click += OnExpandClick;
        // Right-clicking the toggle opens the menu built by BuildToggleContextMenu.
        _toggleButton.ContextFlyout = BuildToggleContextMenu();

        // These column indexes match the six definitions above, from left to right.
        Grid.SetColumn(_historyButton, 0);
        Grid.SetColumn(_styleButton, 1);
        Grid.SetColumn(_adminShell, 2);
        Grid.SetColumn(_inlineSend, 3);
        Grid.SetColumn(_sendButton, 4);
        Grid.SetColumn(_toggleButton, 5);
        _dockRow.Children.Add(_historyButton);
        _dockRow.Children.Add(_styleButton);
        _dockRow.Children.Add(_adminShell);
        _dockRow.Children.Add(_inlineSend);
        _dockRow.Children.Add(_sendButton);
        _dockRow.Children.Add(_toggleButton);

        // Inside the quote bar, the label takes the remaining width and the clear button sizes to
        // its content.
        Grid quoteContent = new()
        {
            ColumnSpacing = 6,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };
        _quoteLabel.FontSize = 11.5;
        // A long quoted text is cut to one line with an ellipsis instead of growing the bar's
        // height.
        _quoteLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        _quoteLabel.MaxLines = 1;
        _quoteLabel.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_quoteLabel, 0);
        quoteContent.Children.Add(_quoteLabel);
        _clearQuoteButton.Content = "×";
        _clearQuoteButton.FontSize = 12;
        _clearQuoteButton.Padding = new Thickness(5, 0, 5, 0);
        _clearQuoteButton.MinWidth = 20;
        _clearQuoteButton.MinHeight = 20;
        _clearQuoteButton.BorderThickness = new Thickness(0);
        _clearQuoteButton.Background = new SolidColorBrush(Colors.Transparent);
        _clearQuoteButton.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(_clearQuoteButton, "DanmakuClearQuoteButton");
        AutomationProperties.SetName(_clearQuoteButton, DanmakuLocale.ClearQuoteLabel(language));
        _clearQuoteButton.Click += OnClearReply;
        Grid.SetColumn(_clearQuoteButton, 1);
        quoteContent.Children.Add(_clearQuoteButton);
        // Only the left border is drawn, which gives the quote bar a 2.5 px accent stripe.
        _quoteBar.BorderThickness = new Thickness(2.5, 0, 0, 0);
        _quoteBar.Padding = new Thickness(7, 3, 3, 3);
        _quoteBar.Child = quoteContent;
        // The quote bar is stacked above the rail row.
        _dockStack.Children.Add(_quoteBar);
        _dockStack.Children.Add(_dockRow);

        _dock.Child = _dockStack;
        _dock.Padding = new Thickness(4);
        _dock.BorderThickness = new Thickness(1);
        // PreviewKeyDown tunnels, so the dock sees key presses before its child controls handle
        // them.
        _dock.PreviewKeyDown += OnDockPreviewKeyDown;
        _dock.PointerWheelChanged += OnDockPointerWheelChanged;
        AutomationProperties.SetAutomationId(_dock, "DanmakuDock");

        // The timers are created only when a dispatcher is available and are not started here.
        // Mention lookup uses a one-shot 140 ms debounce, the lock timer ticks every second, and
        // presence repeats at PresenceInterval.
        if (_dispatcher is not null)
        {
            _mentionDebounce = _dispatcher.CreateTimer();
            _mentionDebounce.Interval = TimeSpan.FromMilliseconds(140);
            _mentionDebounce.IsRepeating = false;
            _mentionDebounce.Tick += OnMentionDebounceElapsed;
            _lockTimer = _dispatcher.CreateTimer();
            _lockTimer.Interval = TimeSpan.FromSeconds(1);
            _lockTimer.IsRepeating = true;
            _lockTimer.Tick += OnLockTick;
            _presenceTimer = _dispatcher.CreateTimer();
            _presenceTimer.Interval = PresenceInterval;
            _presenceTimer.IsRepeating = true;
            _presenceTimer.Tick += OnPresenceTick;
        }
    }
}
