/*
 * Builds a plain window in code: a large shout in the accent color, a muted notice, and an advice
 * paragraph whose middle part is bold in the accent color. The window closes with its owner or
 * when the returned handle is disposed, whichever comes first. A shared closed flag keeps either
 * path from closing it twice. When the window cannot be created, the failure is logged and null is
 * returned instead of an exception.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace LauncherVI;

/// <summary>The texts of the crash "screenshot decoy" window.</summary>
internal sealed record LauncherCrashDecoyContent(
    string Title,
    string Shout,
    string Notice,
    string AdvicePrefix,
    string AdviceStrong,
    string AdviceSuffix,
    string ViewLog,
    string CopyReport,
    string Ok);

/// <summary>
/// A separate window shown next to the crash dialog, for the people who screenshot the crash
/// window instead of reading it: it shouts the advice in large type. It lives as long as the
/// crash dialog; disposing the returned handle closes it.
/// </summary>
internal static class LauncherCrashDecoy
{
    /// <summary>
    /// The work runs synchronously, and the task comes back already completed. The rounded flag
    /// only picks the border radius: 8 when rounded, 0 when square.
    /// </summary>
    internal static Task<IDisposable?> TryShowAsync(Window owner, LauncherCrashDecoyContent content, LauncherPalette palette, bool rounded)
    {
        try
        {
            var advice = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 16, Foreground = new SolidColorBrush(palette.Text) };
            advice.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = content.AdvicePrefix });
            advice.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = content.AdviceStrong, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = new SolidColorBrush(palette.Accent) });
            advice.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = content.AdviceSuffix });
            var panel = new StackPanel { Spacing = 16, Padding = new Thickness(32), VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock { Text = content.Shout, FontSize = 40, FontWeight = Microsoft.UI.Text.FontWeights.Black, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(palette.Accent) });
            panel.Children.Add(new TextBlock { Text = content.Notice, FontSize = 16, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(palette.Muted) });
            panel.Children.Add(advice);
            var window = new Window
            {
                Title = content.Title,
                Content = new Border
                {
                    Background = new SolidColorBrush(palette.Background),
                    CornerRadius = new CornerRadius(rounded ? 8 : 0),
                    Child = panel,
                },
            };
            // Set when the window closes by any route. Because of it, neither the owner's Closed
            // handler nor Dispose calls Close on a window that is already gone.
            var closed = false;
            window.Closed += (_, _) => closed = true;
            owner.Closed += (_, _) => { if (!closed) window.Close(); };
            window.Activate();
            // Disposing the handle closes the window if it is still open, so the caller keeps the
            // handle for as long as the crash dialog is shown.
            return Task.FromResult<IDisposable?>(new CloseOnDispose(() => { if (!closed) window.Close(); }));
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // Only these two exception kinds are turned into a log line and a null result; any
            // other exception reaches the caller.
            LauncherVI.Engine.LauncherLog.Write("ui", $"崩溃提示窗打开失败：{ex.Message}");
            return Task.FromResult<IDisposable?>(null);
        }
    }

    private sealed class CloseOnDispose(Action close) : IDisposable
    {
        public void Dispose() => close();
    }
}
