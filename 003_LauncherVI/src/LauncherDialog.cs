/*
 * Builds themed WinUI ContentDialog instances and the small pieces of content placed in them.
 * Create reads every color and flag from a LauncherDialogTheme and applies it in two places: as
 * direct dialog properties and as overrides in the dialog's own resource dictionary. Scroll and
 * Text produce content for the dialog's body. SetValidation toggles the primary button after
 * creation. Showing the dialog is left to the caller.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace LauncherVI;

internal static class LauncherDialog
{
    internal static ContentDialog Create(
        XamlRoot root,
        LauncherDialogTheme theme,
        string title,
        object content,
        string primaryButtonText = null,
        string secondaryButtonText = null,
        string closeButtonText = null,
        ContentDialogButton defaultButton = ContentDialogButton.Primary)
    {
        // XamlRoot ties the dialog to the caller's visual tree, and a WinUI desktop ContentDialog
        // needs it before it can be shown.
        var dialog = new ContentDialog { XamlRoot = root };
        // The light or dark theme follows IsDark, so any template parts that are not overridden
        // below still match the surface colors.
        dialog.RequestedTheme = theme.IsDark ? ElementTheme.Dark : ElementTheme.Light;
        dialog.Background = new SolidColorBrush(theme.Surface);
        dialog.BorderBrush = new SolidColorBrush(theme.Line);
        dialog.BorderThickness = new Thickness(1);
        // Gives 10-pixel corners when the theme is rounded and square corners otherwise.
        dialog.CornerRadius = new CornerRadius(theme.Rounded ? 10 : 0);
        dialog.Title = new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(theme.Title),
            TextWrapping = TextWrapping.Wrap
        };
        dialog.Content = content;
        dialog.DefaultButton = defaultButton;
        // Only non-null texts are assigned, so a button whose text is left null keeps its empty
        // default and stays hidden.
        if (primaryButtonText is not null) dialog.PrimaryButtonText = primaryButtonText;
        if (secondaryButtonText is not null) dialog.SecondaryButtonText = secondaryButtonText;
        if (closeButtonText is not null) dialog.CloseButtonText = closeButtonText;
        var accent = new SolidColorBrush(theme.Accent);
        var onAccent = new SolidColorBrush(theme.OnAccent);
        // The same colors are also written under the template's own resource keys, so template
        // parts drawn from those keys pick up the theme, and the top overlay is made transparent.
        dialog.Resources["ContentDialogBackground"] = new SolidColorBrush(theme.Surface);
        dialog.Resources["ContentDialogBorderBrush"] = new SolidColorBrush(theme.Line);
        dialog.Resources["ContentDialogTopOverlay"] = new SolidColorBrush(Colors.Transparent);
        dialog.Resources["ContentDialogSeparatorBorderBrush"] = new SolidColorBrush(theme.Line);
        // The accent button gets one brush for its normal, pointer-over and pressed states, so it
        // keeps its color on hover and press.
        dialog.Resources["AccentButtonBackground"] = accent;
        dialog.Resources["AccentButtonBackgroundPointerOver"] = accent;
        dialog.Resources["AccentButtonBackgroundPressed"] = accent;
        dialog.Resources["AccentButtonForeground"] = onAccent;
        dialog.Resources["AccentButtonForegroundPointerOver"] = onAccent;
        dialog.Resources["AccentButtonForegroundPressed"] = onAccent;
        return dialog;
    }

    /// <summary>Enables the primary button only while the dialog's input is valid.</summary>
    internal static void SetValidation(ContentDialog dialog, bool valid) => dialog.IsPrimaryButtonEnabled = valid;

    /// <summary>
    /// Vertical scrolling appears only when the content is taller than maxHeight (340 by default).
    /// Horizontal scrolling is disabled so that wrapped text fits the dialog's width.
    /// </summary>
    internal static ScrollViewer Scroll(object content, double maxHeight = 340)
        => new()
        {
            Content = content,
            MaxHeight = maxHeight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

    /// <summary>
    /// Monospace text is capped at 12 points, so the default 13 becomes 12 while 10 stays 10. The
    /// text is selectable, and each font list falls back to Segoe UI.
    /// </summary>
    internal static TextBlock Text(string text, LauncherDialogTheme theme, bool monospace = false, double fontSize = 13)
        => new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            FontSize = monospace ? Math.Min(fontSize, 12) : fontSize,
            Foreground = new SolidColorBrush(theme.Text),
            FontFamily = monospace
                ? new FontFamily("Consolas, Segoe UI Variable Text, Segoe UI")
                : new FontFamily("Segoe UI Variable Text, Segoe UI")
        };
}
