/*
 * Lets a caller await the pane closing. If the pane is open, a one-shot Dismissed handler
 * completes the task after RequestDismiss; if it is already closed, the task completes at once.
 */
using Microsoft.UI.Xaml;
using System;
using System.Threading.Tasks;

namespace LauncherVI;

public sealed partial class SettingsPane
{
    internal Task DismissForThemePreviewAsync()
    {
        if (!_isOpen) return Task.CompletedTask;
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler dismissed = null;
        dismissed = (_, _) =>
        {
            Dismissed -= dismissed;
            completion.TrySetResult();
        };
        Dismissed += dismissed;
        RequestDismiss();
        return completion.Task;
    }
}
