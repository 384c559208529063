/*
 * Overlays a tinted acrylic focus plate on launcher buttons. Attach moves a button's content into
 * a Grid that layers a hidden Border behind a ContentPresenter, and Detach undoes that and
 * restores the captured local values. Keyboard focus or a pinned highlight makes an entry active.
 * ApplyEntryState then fades the plate in, puts a focus brush on the button's own border when it
 * has one, and clears a primary button's fill. UpdateTheme stores the palette, high-contrast and
 * reduced-motion flags that later state changes read, and it recolours each entry; until it runs,
 * entries keep the built-in tint and no focus border brush exists. SetMotionEffects chooses
 * between the acrylic brush and a solid tint for every plate.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Windows.UI;

namespace LauncherVI;

internal sealed class LauncherFocusFrost
{
    /// <summary>
    /// Per-button record of the visuals Attach created, the values Detach must restore, and the
    /// callbacks and handlers Detach must remove.
    /// </summary>
    private sealed class FrostEntry
    {
        public required Button Button { get; init; }
        public required Grid Wrapper { get; init; }
        public required ContentPresenter ContentHost { get; init; }
        public required Border FrostLayer { get; init; }
        public required AcrylicBrush FrostBrush { get; init; }
        /// <summary>
        /// Selects the stronger tint, the 1.5 ring width and the transparent fill while active.
        /// </summary>
        public required bool IsPrimaryAccent { get; init; }
        /// <summary>
        /// Solid brush used instead of the acrylic one in Speed motion mode; it is created lazily
        /// and then reused.
        /// </summary>
        public SolidColorBrush? FrostTint { get; set; }
        /// <summary>
        /// Created on the first palette application and null before UpdateTheme runs, which leaves
        /// the button's own border untouched until then.
        /// </summary>
        public SolidColorBrush? FocusBorderBrush { get; set; }
        public Brush? OriginalBorderBrush { get; set; }
        /// <summary>
        /// Tells a locally set border brush from a styled one, so restoring clears the local value
        /// instead of pinning the styled brush.
        /// </summary>
        public bool HasLocalOriginalBorderBrush { get; set; }
        /// <summary>
        /// Tokens from RegisterPropertyChangedCallback; Detach unregisters each nonzero token and
        /// resets it to 0.
        /// </summary>
        public long ContentCallbackToken { get; set; }
        public long CornerRadiusCallbackToken { get; set; }
        public long BorderThicknessCallbackToken { get; set; }
        /// <summary>
        /// Set while the content callback swaps content, so the reassignment it makes does not
        /// re-enter the callback.
        /// </summary>
        public bool IsRewrapping { get; set; }
        public Brush? OriginalBackground { get; set; }
        public bool HasLocalOriginalBackground { get; set; }
        /// <summary>
        /// Raw ReadLocalValue results, possibly DependencyProperty.UnsetValue, so Detach can clear
        /// properties that had no local value.
        /// </summary>
        public object? OriginalPaddingValue { get; init; }
        public object? OriginalHorizontalContentValue { get; init; }
        public object? OriginalVerticalContentValue { get; init; }
        public RoutedEventHandler? GotFocusHandler { get; set; }
        public RoutedEventHandler? LostFocusHandler { get; set; }
        public Storyboard? OpacityStoryboard { get; set; }
        public bool IsKeyboardFocused { get; set; }
        public bool IsPinnedHighlight { get; set; }
        /// <summary>
        /// Either reason shows the plate, so removing a pin while the button still has keyboard
        /// focus keeps the plate visible.
        /// </summary>
        public bool IsActive => IsKeyboardFocused || IsPinnedHighlight;
    }

    /// <summary>
    /// Read only after _hasPalette is set; Attach skips ApplyEntryPalette until then.
    /// </summary>
    private LauncherPalette _palette;
    private bool _hasPalette;
    private bool _highContrast;
    private bool _reduceMotion;
    /// <summary>
    /// Holds the enum's default until SetMotionEffects changes it; only the Speed value alters the
    /// brush choice.
    /// </summary>
    private AppearanceMotionEffects _motionEffects;

    private readonly List<FrostEntry> _entries = [];
    /// <summary>
    /// Maps a button to its entry for the internal methods; Attach and Detach keep it in step with
    /// _entries.
    /// </summary>
    private readonly ConditionalWeakTable<Button, FrostEntry> _lookup = [];

    /// <summary>
    /// Returns true when the property has a local value or when a Setter for it appears in the
    /// element's Style or in any style along that style's BasedOn chain; other value sources are
    /// not inspected.
    /// </summary>
    static bool HasLocalOrStyledValue(FrameworkElement element, DependencyProperty property)
    {
        if (element.ReadLocalValue(property) != DependencyProperty.UnsetValue) return true;
        for (var style = element.Style; style is not null; style = style.BasedOn)
        {
            foreach (var setterBase in style.Setters)
            {
                if (setterBase is Setter { Property: { } setterProperty } && setterProperty == property) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Any side above zero counts, so Thickness(0, 0, 0, 1) returns true.
    /// </summary>
    static bool HasBorder(Thickness border)
        => border.Left > 0 || border.Top > 0 || border.Right > 0 || border.Bottom > 0;

    /// <summary>
    /// Subtracts the wider of the two borders meeting at each corner from the outer radius, clamped
    /// at 0, so the plate inside the border follows its curve. For an outer TopLeft of 8 with Left
    /// 1 and Top 2, TopLeft becomes 8 - 2 = 6; with a border of 10 it becomes 0.
    /// </summary>
    internal static CornerRadius InnerCornerRadius(CornerRadius outer, Thickness border)
        => new(
            Math.Max(0, outer.TopLeft - Math.Max(border.Left, border.Top)),
            Math.Max(0, outer.TopRight - Math.Max(border.Right, border.Top)),
            Math.Max(0, outer.BottomRight - Math.Max(border.Right, border.Bottom)),
            Math.Max(0, outer.BottomLeft - Math.Max(border.Left, border.Bottom)));

    /// <summary>
    /// The plate draws its own 1 or 1.5 ring only when the button has no border; a bordered button
    /// gets the focus brush on its own border in ApplyEntryState instead. Called from the property
    /// callbacks and before every state and palette application.
    /// </summary>
    static void SyncEntryGeometry(FrostEntry entry)
    {
        entry.FrostLayer.CornerRadius = InnerCornerRadius(entry.Button.CornerRadius, entry.Button.BorderThickness);
        entry.FrostLayer.BorderThickness = HasBorder(entry.Button.BorderThickness)
            ? new Thickness(0)
            : new Thickness(entry.IsPrimaryAccent ? 1.5 : 1);
    }

    /// <summary>
    /// Records the local border brush before the focus brush overwrites it; a local value that is
    /// not a Brush is stored as null.
    /// </summary>
    static void SaveOriginalBorderBrush(FrostEntry entry)
    {
        var local = entry.Button.ReadLocalValue(Control.BorderBrushProperty);
        entry.HasLocalOriginalBorderBrush = local != DependencyProperty.UnsetValue;
        entry.OriginalBorderBrush = entry.HasLocalOriginalBorderBrush ? local as Brush : null;
    }

    /// <summary>
    /// Null and UnsetValue both clear the property, so a property that had no local value falls
    /// back to its style or default.
    /// </summary>
    static void RestoreLocalValue(DependencyObject target, DependencyProperty property, object? value)
    {
        if (value is null || value == DependencyProperty.UnsetValue) target.ClearValue(property);
        else target.SetValue(property, value);
    }

    // A background that came from the style is cleared rather than pinned as a local value.
    static void RestoreOriginalBackground(FrostEntry entry)
    {
        if (entry.HasLocalOriginalBackground) entry.Button.Background = entry.OriginalBackground;
        else entry.Button.ClearValue(Control.BackgroundProperty);
    }

    static void RestoreOriginalBorderBrush(FrostEntry entry)
    {
        // Leaves the border alone unless the button still holds this entry's focus brush, so a
        // border brush assigned elsewhere since activation survives.
        if (entry.FocusBorderBrush is null || entry.Button.BorderBrush != entry.FocusBorderBrush) return;
        if (entry.HasLocalOriginalBorderBrush) entry.Button.BorderBrush = entry.OriginalBorderBrush;
        else entry.Button.ClearValue(Control.BorderBrushProperty);
    }

    /// <summary>
    /// A button that is already attached is ignored. Every local value is read before the button
    /// changes. The effective padding and alignments move onto the presenter, falling back to
    /// 12,6,12,6 and centring when neither a local value nor the Style sets them.
    /// </summary>
    internal void Attach(Button button, bool isPrimaryAccent = false)
    {
        if (_lookup.TryGetValue(button, out _)) return;
        var content = button.Content;
        var localPadding = button.ReadLocalValue(Control.PaddingProperty);
        var localHorizontalContent = button.ReadLocalValue(Control.HorizontalContentAlignmentProperty);
        var localVerticalContent = button.ReadLocalValue(Control.VerticalContentAlignmentProperty);
        var padding = HasLocalOrStyledValue(button, Control.PaddingProperty)
            ? button.Padding
            : new Thickness(12, 6, 12, 6);
        var horizontalContent = HasLocalOrStyledValue(button, Control.HorizontalContentAlignmentProperty)
            ? button.HorizontalContentAlignment
            : HorizontalAlignment.Center;
        var verticalContent = HasLocalOrStyledValue(button, Control.VerticalContentAlignmentProperty)
            ? button.VerticalContentAlignment
            : VerticalAlignment.Center;
        // Built-in tint used until UpdateTheme supplies a palette.
        var frostBrush = new AcrylicBrush
        {
            TintColor = ColorHelper.FromArgb(255, 214, 43, 108),
            TintOpacity = isPrimaryAccent ? 0.56 : 0.34,
            TintLuminosityOpacity = isPrimaryAccent ? 0.66 : 0.56,
            FallbackColor = ColorHelper.FromArgb(168, 214, 43, 108)
        };
        // Starts collapsed and transparent, and skips hit testing so pointer input reaches the
        // button beneath.
        var frostLayer = new Border
        {
            Background = frostBrush,
            BorderThickness = HasBorder(button.BorderThickness)
                ? new Thickness(0)
                : new Thickness(isPrimaryAccent ? 1.5 : 1),
            BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(110, 255, 255, 255)),
            CornerRadius = InnerCornerRadius(button.CornerRadius, button.BorderThickness),
            Opacity = 0,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        LauncherCornerStyle.Exclude(frostLayer);
        var contentHost = new ContentPresenter
        {
            Content = content,
            Padding = padding,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = horizontalContent,
            VerticalContentAlignment = verticalContent
        };
        var wrapper = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Added first, so the plate renders behind the content.
        wrapper.Children.Add(frostLayer);
        wrapper.Children.Add(contentHost);

        // Keep the button's own style/visual states, including pointer feedback, while overlaying a focus plate.
        button.Padding = new Thickness(0);
        // With zero padding and stretch alignment, the wrapper and plate fill the whole button,
        // while the presenter applies the original spacing to the content.
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.VerticalContentAlignment = VerticalAlignment.Stretch;
        button.Content = wrapper;
        // System focus visuals are used only in high contrast, where the plate stays hidden.
        button.UseSystemFocusVisuals = _highContrast;

        // OriginalBackground records the effective background, and HasLocalOriginalBackground
        // records whether it was a local value.
        var entry = new FrostEntry
        {
            Button = button,
            Wrapper = wrapper,
            ContentHost = contentHost,
            FrostLayer = frostLayer,
            FrostBrush = frostBrush,
            IsPrimaryAccent = isPrimaryAccent,
            OriginalBackground = button.Background,
            HasLocalOriginalBackground = button.ReadLocalValue(Control.BackgroundProperty) != DependencyProperty.UnsetValue,
            OriginalPaddingValue = localPadding,
            OriginalHorizontalContentValue = localHorizontalContent,
            OriginalVerticalContentValue = localVerticalContent
        };
        // When other code assigns new content, it is moved into the presenter and the wrapper is
        // put back, so the plate survives. Setting Content inside the callback raises it again;
        // IsRewrapping and the wrapper check make that nested call return.
        entry.ContentCallbackToken = button.RegisterPropertyChangedCallback(ContentControl.ContentProperty, (_, _) =>
        {
            if (entry.IsRewrapping || button.Content == entry.Wrapper) return;
            entry.IsRewrapping = true;
            try
            {
                var newContent = button.Content;
                button.Content = entry.Wrapper;
                entry.ContentHost.Content = newContent;
            }
            finally
            {
                entry.IsRewrapping = false;
            }
        });
        // Keeps the plate's radius and ring width in step when the button's corner radius or
        // border thickness changes.
        entry.CornerRadiusCallbackToken = button.RegisterPropertyChangedCallback(Control.CornerRadiusProperty, (_, _) => SyncEntryGeometry(entry));
        entry.BorderThicknessCallbackToken = button.RegisterPropertyChangedCallback(Control.BorderThicknessProperty, (_, _) => SyncEntryGeometry(entry));
        _entries.Add(entry);
        _lookup.Add(button, entry);
        // Only keyboard focus lights the plate; pointer or programmatic focus leaves
        // IsKeyboardFocused false, though a pinned highlight can still keep the entry active.
        entry.GotFocusHandler = (_, _) =>
        {
            entry.IsKeyboardFocused = button.FocusState == FocusState.Keyboard;
            ApplyEntryState(entry, animate: true);
        };
        button.GotFocus += entry.GotFocusHandler;
        entry.LostFocusHandler = (_, _) =>
        {
            entry.IsKeyboardFocused = false;
            ApplyEntryState(entry, animate: true);
        };
        button.LostFocus += entry.LostFocusHandler;
        // Without a palette only the brush is chosen; no focus border brush exists yet, so a
        // bordered button keeps its own border.
        if (_hasPalette)
        {
            ApplyEntryPalette(entry);
        }
        else
        {
            ApplyEntryBrush(entry);
        }
    }

    /// <summary>
    /// Buttons that are not attached are ignored. The callbacks are removed before the content
    /// moves back; otherwise the content callback would wrap the restored content again.
    /// </summary>
    internal void Detach(Button button)
    {
        if (!_lookup.TryGetValue(button, out var entry)) return;
        entry.OpacityStoryboard?.Stop();
        RestoreOriginalBorderBrush(entry);
        // A primary button whose fill is still the transparent active fill gets its recorded
        // background back.
        if (entry.IsPrimaryAccent && entry.OriginalBackground is not null
            && entry.Button.Background is SolidColorBrush { Color.A: 0 })
        {
            entry.Button.Background = entry.OriginalBackground;
        }
        if (entry.ContentCallbackToken != 0)
        {
            button.UnregisterPropertyChangedCallback(ContentControl.ContentProperty, entry.ContentCallbackToken);
            entry.ContentCallbackToken = 0;
        }
        if (entry.CornerRadiusCallbackToken != 0)
        {
            button.UnregisterPropertyChangedCallback(Control.CornerRadiusProperty, entry.CornerRadiusCallbackToken);
            entry.CornerRadiusCallbackToken = 0;
        }
        if (entry.BorderThicknessCallbackToken != 0)
        {
            button.UnregisterPropertyChangedCallback(Control.BorderThicknessProperty, entry.BorderThicknessCallbackToken);
            entry.BorderThicknessCallbackToken = 0;
        }
        if (entry.GotFocusHandler is not null) button.GotFocus -= entry.GotFocusHandler;
        if (entry.LostFocusHandler is not null) button.LostFocus -= entry.LostFocusHandler;
        // The presenter releases the content before the button takes it, since a UI element can
        // have only one parent.
        var content = entry.ContentHost.Content;
        entry.ContentHost.Content = null;
        button.Content = content;
        // Restores the local values from before Attach; properties that had none are cleared.
        RestoreLocalValue(button, Control.PaddingProperty, entry.OriginalPaddingValue);
        RestoreLocalValue(button, Control.HorizontalContentAlignmentProperty, entry.OriginalHorizontalContentValue);
        RestoreLocalValue(button, Control.VerticalContentAlignmentProperty, entry.OriginalVerticalContentValue);
        _lookup.Remove(button);
        _entries.Remove(entry);
    }

    /// <summary>
    /// Keeps a button lit regardless of focus; buttons that are not attached, and values that are
    /// unchanged, are ignored.
    /// </summary>
    internal void SetPinnedHighlight(Button button, bool pinned)
    {
        if (!_lookup.TryGetValue(button, out var entry) || entry.IsPinnedHighlight == pinned) return;
        entry.IsPinnedHighlight = pinned;
        ApplyEntryState(entry, animate: true);
    }

    internal void SyncCornerRadius(Button button)
    {
        if (_lookup.TryGetValue(button, out var entry)) SyncEntryGeometry(entry);
    }

    internal void SyncAllCornerRadii()
    {
        foreach (var entry in _entries) SyncEntryGeometry(entry);
    }

    /// <summary>
    /// Applies without animation, so theme changes take effect at once; the stored flags govern
    /// every later focus change.
    /// </summary>
    internal void UpdateTheme(LauncherPalette palette, bool highContrast, bool reduceMotion)
    {
        _palette = palette;
        _hasPalette = true;
        _highContrast = highContrast;
        _reduceMotion = reduceMotion;
        for (var i = _entries.Count - 1; i >= 0; i--)
        {
            var entry = _entries[i];
            ApplyEntryPalette(entry);
            ApplyEntryState(entry, animate: false);
        }
    }

    /// <summary>
    /// Returns early when the effects are unchanged; otherwise each plate's background is chosen
    /// again.
    /// </summary>
    internal void SetMotionEffects(AppearanceMotionEffects effects)
    {
        if (_motionEffects == effects) return;
        _motionEffects = effects;
        foreach (var entry in _entries) ApplyEntryBrush(entry);
    }

    /// <summary>
    /// In Speed mode the plate shows a solid brush whose colour LauncherPalette.SpeedTint derives
    /// from the entry's acrylic brush; otherwise it shows the acrylic brush itself. Existing
    /// brushes are reused and written only when the colour or reference differs.
    /// </summary>
    void ApplyEntryBrush(FrostEntry entry)
    {
        if (_motionEffects == AppearanceMotionEffects.Speed)
        {
            entry.FrostTint ??= new SolidColorBrush();
            var color = LauncherPalette.SpeedTint(entry.FrostBrush);
            if (entry.FrostTint.Color != color) entry.FrostTint.Color = color;
            if (!ReferenceEquals(entry.FrostLayer.Background, entry.FrostTint)) entry.FrostLayer.Background = entry.FrostTint;
        }
        else if (!ReferenceEquals(entry.FrostLayer.Background, entry.FrostBrush))
        {
            entry.FrostLayer.Background = entry.FrostBrush;
        }
    }

    void ApplyEntryPalette(FrostEntry entry)
    {
        entry.Button.UseSystemFocusVisuals = _highContrast;
        SyncEntryGeometry(entry);
        // In high contrast the plate is hidden and the border restored, while the tints are left
        // as they are.
        if (_highContrast)
        {
            RestoreOriginalBorderBrush(entry);
            ApplyEntryBrush(entry);
            entry.FrostLayer.Opacity = 0;
            entry.FrostLayer.Visibility = Visibility.Collapsed;
            return;
        }

        // A primary CTA shares one accent fill. Keep the inner ring slightly lighter than that fill there;
        // everywhere else the retained frame remains the warm accent.
        var focusColor = entry.IsPrimaryAccent && _palette.IsDark
            ? LauncherPalette.Mix(_palette.Accent, Colors.White, 0.30)
            : _palette.AccentStrong;
        // One brush per entry is recoloured in place, so a button already showing it updates
        // without reassignment.
        entry.FocusBorderBrush ??= new SolidColorBrush();
        if (entry.FocusBorderBrush.Color != focusColor) entry.FocusBorderBrush.Color = focusColor;

        // Primary buttons mix the accent with white, other buttons mix the surface with the
        // accent, and ring alphas are chosen separately for light and dark palettes.
        if (entry.IsPrimaryAccent)
        {
            var tint = _palette.IsDark
                ? LauncherPalette.Mix(_palette.Accent, Colors.White, 0.22)
                : LauncherPalette.Mix(_palette.Accent, Colors.White, 0.16);
            entry.FrostBrush.TintColor = tint;
            entry.FrostBrush.TintOpacity = _palette.IsDark ? 0.46 : 0.44;
            entry.FrostBrush.TintLuminosityOpacity = _palette.IsDark ? 0.56 : 0.62;
            entry.FrostBrush.FallbackColor = LauncherPalette.WithAlpha(tint, 210);
            entry.FrostLayer.BorderBrush = new SolidColorBrush(LauncherPalette.WithAlpha(
                Colors.White, (byte)(_palette.IsDark ? 165 : 195)));
        }
        else
        {
            var tint = _palette.IsDark
                ? LauncherPalette.Mix(_palette.Surface, _palette.Accent, 0.34)
                : LauncherPalette.Mix(_palette.Surface, _palette.Accent, 0.26);
            entry.FrostBrush.TintColor = tint;
            entry.FrostBrush.TintOpacity = _palette.IsDark ? 0.46 : 0.38;
            entry.FrostBrush.TintLuminosityOpacity = _palette.IsDark ? 0.56 : 0.68;
            entry.FrostBrush.FallbackColor = LauncherPalette.WithAlpha(tint, _palette.IsDark ? (byte)196 : (byte)184);
            entry.FrostLayer.BorderBrush = new SolidColorBrush(LauncherPalette.WithAlpha(
                _palette.AccentStrong, _palette.IsDark ? (byte)115 : (byte)95));
        }

        // Runs last so that a Speed tint derived from the acrylic brush follows the new tint.
        ApplyEntryBrush(entry);
    }

    /// <summary>
    /// Handles every focus, pin and theme change: it restores or swaps the border and background,
    /// then sets or fades the plate's opacity.
    /// </summary>
    void ApplyEntryState(FrostEntry entry, bool animate)
    {
        if (_highContrast)
        {
            entry.OpacityStoryboard?.Stop();
            entry.OpacityStoryboard = null;
            entry.FrostLayer.Opacity = 0;
            entry.FrostLayer.Visibility = Visibility.Collapsed;
            RestoreOriginalBorderBrush(entry);
            if (entry.IsPrimaryAccent && entry.Button.Background is SolidColorBrush { Color.A: 0 })
            {
                RestoreOriginalBackground(entry);
            }
            return;
        }

        var active = entry.IsActive;

        SyncEntryGeometry(entry);
        // The focus colour goes onto the button's own border only when the button has one and a
        // palette has created the focus brush; otherwise any swapped-in focus brush is restored.
        if (HasBorder(entry.Button.BorderThickness) && entry.FocusBorderBrush is not null)
        {
            if (active)
            {
                // Saving only when the focus brush is not already in place stops a repeated
                // activation from recording the focus brush as the original.
                if (!ReferenceEquals(entry.Button.BorderBrush, entry.FocusBorderBrush))
                    SaveOriginalBorderBrush(entry);
                entry.Button.BorderBrush = entry.FocusBorderBrush;
            }
            else
            {
                RestoreOriginalBorderBrush(entry);
            }
        }
        else
        {
            RestoreOriginalBorderBrush(entry);
        }
        // An active primary button turns transparent so the plate behind its content shows. Its
        // current fill is recorded first, unless it is already a transparent brush from an earlier
        // activation. When the button is inactive, a transparent fill is taken to be the one set
        // here and is replaced by the recorded background.
        if (entry.IsPrimaryAccent)
        {
            if (active)
            {
                if (entry.Button.Background is not SolidColorBrush { Color.A: 0 })
                {
                    entry.OriginalBackground = entry.Button.Background;
                    entry.HasLocalOriginalBackground = entry.Button.ReadLocalValue(Control.BackgroundProperty) != DependencyProperty.UnsetValue;
                }
                entry.Button.Background = new SolidColorBrush(Colors.Transparent);
            }
            else if (entry.Button.Background is SolidColorBrush { Color.A: 0 })
            {
                RestoreOriginalBackground(entry);
            }
        }
        var targetOpacity = active ? 1d : 0d;

        // A newer state cancels any fade still running.
        entry.OpacityStoryboard?.Stop();
        entry.OpacityStoryboard = null;

        // Without animation, under reduced motion, or before the plate is loaded, opacity and
        // visibility jump straight to their final values.
        if (!animate || _reduceMotion || !entry.FrostLayer.IsLoaded)
        {
            entry.FrostLayer.Opacity = targetOpacity;
            entry.FrostLayer.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        // A plate that is already hidden needs no fade-out.
        if (!active && entry.FrostLayer.Visibility == Visibility.Collapsed)
        {
            entry.FrostLayer.Opacity = 0;
            return;
        }

        // The plate must be visible before it fades in; when fading out it stays visible until
        // Completed collapses it. Fading in takes 185 ms with ease-out, and fading out takes 150
        // ms with ease-in.
        if (active) entry.FrostLayer.Visibility = Visibility.Visible;
        var animation = new DoubleAnimation
        {
            From = entry.FrostLayer.Opacity,
            To = targetOpacity,
            Duration = TimeSpan.FromMilliseconds(active ? 185 : 150),
            EasingFunction = new CubicEase
            {
                EasingMode = active ? EasingMode.EaseOut : EasingMode.EaseIn
            }
        };
        Storyboard.SetTarget(animation, entry.FrostLayer);
        Storyboard.SetTargetProperty(animation, "Opacity");
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        entry.OpacityStoryboard = storyboard;
        storyboard.Completed += (_, _) =>
        {
            if (!ReferenceEquals(entry.OpacityStoryboard, storyboard)) return; // A later state owns completion.
            // The final opacity is written as a local value before Stop, so it remains once the
            // animation is released.
            entry.FrostLayer.Opacity = targetOpacity;
            if (!active) entry.FrostLayer.Visibility = Visibility.Collapsed;
            entry.OpacityStoryboard = null;
            storyboard.Stop(); // Release the completed animation from WinUI's timeline list before the next state.
        };
        storyboard.Begin();
    }
}
