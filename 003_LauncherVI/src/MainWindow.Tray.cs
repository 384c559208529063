/*
 * The partial window class decides what the close button does and shows its modal dialogs: the
 * close prompt (tray or exit), a generic error dialog, a game crash dialog with an optional decoy
 * window, and protocol dialogs. A set of flags stops these dialogs from stacking on each other.
 * `_closePromptOpen` guards the close prompt, and `_errorDialogOpen` is shared by the error and
 * crash dialogs. `_protocolGeneration` and `_activeProtocolDialog` drop protocol dialogs that are
 * stale or would overlap. Each dialog method sets its flag before its first await and clears it in
 * `finally`, so a thrown exception never leaves a flag stuck.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using LauncherVI.Engine;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;

namespace LauncherVI;

public sealed partial class MainWindow
{
    /// <summary>
    /// 点 X 的去向：已记住的选择直接执行，否则弹框询问；
    /// "记住这个选择"勾选后弹框本身把它写入。
    /// </summary>
    private async Task AskCloseActionAsync()
    {
        // Blocks re-entry: a second X click while the prompt is still awaiting returns at once,
        // and nothing happens after the window has closed.
        if (_closePromptOpen || _closed)
            return;
        if (_tray is null || !_tray.IsAttached)
        {
            // 没有后台实例可驻留就照旧退出；宁可关掉也不把窗口悄悄藏起来。
            ExitFromTray();
            return;
        }
        // Set before any await, so a click arriving during the dialog sees it; the `finally` block
        // resets it on every path.
        _closePromptOpen = true;
        try
        {
            // A saved choice skips the dialog entirely; any other value falls through to the
            // prompt below.
            switch (LauncherTrayPreferences.CloseAction())
            {
                case LauncherCloseAction.Tray:
                    LauncherLog.Write("tray", "关闭动作已记住：收进托盘");
                    HideToTray();
                    return;
                case LauncherCloseAction.Exit:
                    LauncherLog.Write("tray", "关闭动作已记住：退出程序");
                    ExitFromTray();
                    return;
            }

            // The checkbox is only read after the dialog returns, to decide whether the chosen
            // button is saved.
            var remember = new CheckBox
            {
                Content = _text.Get("trayCloseRemember"),
                Margin = new Thickness(0, 12, 0, 0),
            };
            var content = new StackPanel { Spacing = 8 };
            content.Children.Add(new TextBlock
            {
                Text = _text.Get("trayCloseBody"),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
            });
            content.Children.Add(new TextBlock
            {
                Text = _text.Get("trayCloseHint"),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
                Opacity = 0.72,
                FontSize = 12,
            });
            content.Children.Add(new TextBlock
            {
                Text = _text.Get("trayCloseSettingsHint"),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
                Opacity = 0.56,
                FontSize = 12,
            });
            content.Children.Add(remember);

            // Button mapping: Primary hides to the tray, Secondary exits, Close cancels; Primary
            // is the default button.
            var result = await LauncherDialog.Create(
                Content!.XamlRoot,
                LauncherDialogTheme.FromPalette(_palette, LauncherDialogTheme.RoundedFromResources()),
                _text.Get("trayCloseTitle"),
                LauncherDialog.Scroll(content, 220),
                _text.Get("trayCloseMinimize"),
                _text.Get("trayCloseExit"),
                _text.Get("trayCloseCancel"),
                ContentDialogButton.Primary).ShowAsync();

            // Only Primary or Secondary are saved, so cancelling with the box ticked stores
            // nothing and the prompt appears again next time.
            if (remember.IsChecked == true)
            {
                if (result == ContentDialogResult.Primary)
                    LauncherTrayPreferences.SaveCloseAction(LauncherCloseAction.Tray);
                else if (result == ContentDialogResult.Secondary)
                    LauncherTrayPreferences.SaveCloseAction(LauncherCloseAction.Exit);
            }
            // Cancel or any other result leaves the window open and does nothing.
            switch (result)
            {
                case ContentDialogResult.Primary:
                    HideToTray();
                    break;
                case ContentDialogResult.Secondary:
                    ExitFromTray();
                    break;
            }
        }
        catch (Exception ex)
        {
            // If the prompt itself fails, the fallback is hiding to the tray, so a dialog error
            // never exits the program.
            LauncherLog.Write("tray", $"关闭确认框失败，直接收进托盘：{ex.Message}");
            HideToTray();
        }
        finally
        {
            _closePromptOpen = false;
        }
    }

    /// <summary>
    /// Decodes into a square `pixels` by `pixels` image, stretching non-square sources. For
    /// example, 32 gives a 32×32 bitmap whose buffer holds 32*32*4 = 4096 BGRA bytes.
    /// </summary>
    private static async Task<ImageSource> DecodeScaledBitmapAsync(BitmapDecoder decoder, int pixels)
    {
        var transform = new BitmapTransform
        {
            ScaledWidth = (uint)pixels,
            ScaledHeight = (uint)pixels,
            InterpolationMode = BitmapInterpolationMode.Fant,
        };
        // Bgra8 with premultiplied alpha is the layout `WriteableBitmap.PixelBuffer` expects, so
        // the bytes are copied without conversion.
        using var software = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            transform,
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.ColorManageToSRgb);
        var bitmap = new WriteableBitmap(pixels, pixels);
        software.CopyToBuffer(bitmap.PixelBuffer);
        // Without `Invalidate` the copied pixels would not be redrawn.
        bitmap.Invalidate();
        return bitmap;
    }

    private async Task ShowErrorDialogAsync(string title, string detail, string? diagnosticReport = null)
    {
        // The flag is shared with the crash dialog, so an error raised while either dialog is open
        // is dropped, not queued.
        if (_closed || _errorDialogOpen || Root.XamlRoot is not { } xamlRoot)
            return;

        var theme = LauncherDialogTheme.FromPalette(_palette, _appearance.WindowStyle == AppearanceWindowStyle.Windows11);
        var dialog = LauncherDialog.Create(
            xamlRoot,
            theme,
            title,
            LauncherDialog.Scroll(LauncherDialog.Text(detail, theme, true, 13), 340),
            _text.Get("errorDialogCopy"),
            string.IsNullOrWhiteSpace(diagnosticReport) ? null : _text.Get("errorDialogCopyDiagnostics"),
            _text.Get("errorDialogClose"),
            ContentDialogButton.Close);
        AttachDialogBackSound(dialog);
        _errorDialogOpen = true;
        try
        {
            var result = await dialog.ShowAsync();
            // Primary copies the title and detail joined by a newline.
            if (result == ContentDialogResult.Primary)
                CopyToClipboard(title + "\n" + detail);
            else if (result == ContentDialogResult.Secondary && !string.IsNullOrWhiteSpace(diagnosticReport))
                CopyToClipboard(diagnosticReport);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            LauncherLog.Write("ui", $"错误弹窗失败：{ex.Message}");
        }
        finally
        {
            _errorDialogOpen = false;
            // Focus returns to the launch button even when showing the dialog threw.
            LaunchButton.Focus(FocusState.Keyboard);
        }
    }

    private async Task ShowGameCrashDialogAsync(string reason, int exitCode, bool decoys, string diagnosticReport)
    {
        if (_closed || _errorDialogOpen || Root.XamlRoot is not { } xamlRoot)
            return;

        var theme = LauncherDialogTheme.FromPalette(_palette, _appearance.WindowStyle == AppearanceWindowStyle.Windows11);
        // The exit code is shown as eight uppercase hex digits; for example 255 becomes 0x000000FF
        // and -1 becomes 0xFFFFFFFF.
        var body = string.Concat(
            _text.Get("gameCrashBody"),
            "\n",
            string.Format(_text.Get("gameCrashReasonFormat"), reason, $"0x{exitCode:X8}"),
            "\n",
            _text.Get("gameCrashHelp"));
        var dialog = LauncherDialog.Create(
            xamlRoot,
            theme,
            _text.Get("gameCrashTitle"),
            LauncherDialog.Text(body, theme, false, 13),
            _text.Get("gameCrashViewLog"),
            _text.Get("gameCrashCopyReport"),
            _text.Get("gameCrashOk"),
            ContentDialogButton.Close);
        AttachDialogBackSound(dialog);
        // Set before the decoy is awaited, so no other error dialog can open during that wait.
        _errorDialogOpen = true;

        // When `decoys` is false, `decoy` is null. `ConfigureAwait(true)` keeps the rest of the
        // method on the UI thread that owns the dialog.
        var decoy = decoys
            ? await LauncherCrashDecoy.TryShowAsync(
                this,
                new LauncherCrashDecoyContent(
                    _text.Get("gameCrashDecoyTitle"),
                    _text.Get("gameCrashDecoyShout"),
                    _text.Get("gameCrashDecoyNotice"),
                    _text.Get("gameCrashDecoyAdvicePrefix"),
                    _text.Get("gameCrashDecoyAdviceStrong"),
                    _text.Get("gameCrashDecoyAdviceSuffix"),
                    _text.Get("gameCrashViewLog"),
                    _text.Get("gameCrashCopyReport"),
                    _text.Get("gameCrashOk")),
                _palette,
                theme.Rounded).ConfigureAwait(true)
            : null;

        try
        {
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
                LauncherPaths.RevealInExplorer(LauncherPaths.LogDir);
            else if (result == ContentDialogResult.Secondary)
                CopyToClipboard(diagnosticReport);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or Win32Exception)
        {
            LauncherLog.Write("ui", $"崩溃弹窗失败：{ex.Message}");
        }
        finally
        {
            // The decoy is disposed after the real dialog closes, whichever button was used.
            decoy?.Dispose();
            _errorDialogOpen = false;
            LaunchButton.Focus(FocusState.Keyboard);
        }
    }

    private async Task<ContentDialogResult> ShowProtocolDialogAsync(ContentDialog dialog, int generation)
    {
        // A request from an older `_protocolGeneration` is discarded; `None` means the dialog was
        // not shown.
        if (dialog is null || _closed || generation != _protocolGeneration || Root.XamlRoot is null)
            return ContentDialogResult.None;

        TryHideActiveProtocolDialog();
        // When another dialog is still open, the method waits once for 50 ms and rechecks. If one
        // is still open, or the generation has changed, the dialog is skipped rather than stacked.
        if (HasOtherOpenContentDialog())
        {
            await Task.Delay(50);
            if (_closed || generation != _protocolGeneration || HasOtherOpenContentDialog())
            {
                LauncherLog.Write("protocol", "已有其他应用内弹窗打开，本次协议弹窗暂不叠加显示。");
                return ContentDialogResult.None;
            }
        }

        // Continuations run asynchronously, so the awaiting code does not run inline inside the
        // `Closed` event handler.
        var closedTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        TypedEventHandler<ContentDialog, ContentDialogClosedEventArgs> onClosed = (_, _) => closedTcs.TrySetResult();
        dialog.Closed += onClosed;
        _activeProtocolDialog = dialog;
        try
        {
            var result = await dialog.ShowAsync();
            // Waits for `Closed` before returning, capped at 150 ms, so the caller does not move
            // on while this dialog may still count as open.
            await Task.WhenAny(closedTcs.Task, Task.Delay(150));
            return result;
        }
        catch (COMException ex) when (ex.HResult == -2147483623)
        {
            LauncherLog.Write("protocol", $"协议弹窗未能打开（已有活动 ContentDialog）：{ex.Message}");
            return ContentDialogResult.None;
        }
        catch (InvalidOperationException ex)
        {
            LauncherLog.Write("protocol", $"协议弹窗未能打开：{ex.Message}");
            return ContentDialogResult.None;
        }
        finally
        {
            // `_activeProtocolDialog` is cleared only if it still points at this dialog, so a
            // newer protocol dialog set meanwhile keeps its reference.
            dialog.Closed -= onClosed;
            if (ReferenceEquals(_activeProtocolDialog, dialog))
                _activeProtocolDialog = null;
        }
    }
}
