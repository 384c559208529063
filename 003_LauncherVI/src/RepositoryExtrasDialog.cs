/*
 * Shows a modal WinUI dialog that lists pending repository extras as checkboxes, all checked at
 * the start, and returns which extras the user chose to download and which were skipped. ShowAsync
 * builds the layout, then wires the checkboxes to the local RefreshButton. RefreshButton
 * recomputes the selected count, the byte total, the primary button text and whether it is
 * enabled, and the state of the select-all box. A shared syncing flag stops programmatic checkbox
 * changes from setting off the handlers again. Cancellation is checked before the dialog opens and
 * after it closes; while the dialog is open, cancelling the token hides it through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LauncherVI.Engine;

namespace LauncherVI;

internal static class RepositoryExtrasDialog
{
    /// <summary>
    /// Builds XAML elements and awaits the dialog, so it runs on the UI thread. The selected and
    /// skipped lists in the result keep the order of items. If the token is cancelled before
    /// showing or while open, OperationCanceledException is thrown instead of a result.
    /// </summary>
    internal static async Task<RepositoryExtrasSelection> ShowAsync(XamlRoot root, IReadOnlyList<PendingRepositoryExtra> items, LauncherText text, LauncherDialogTheme theme, DispatcherQueue dispatcher, CancellationToken token)
    {
        // An empty input returns DownloadSelected with two empty lists and shows no UI.
        if (items.Count == 0)
        {
            return new RepositoryExtrasSelection(RepositoryExtrasDialogAction.DownloadSelected, Array.Empty<PendingRepositoryExtra>(), Array.Empty<PendingRepositoryExtra>());
        }
        token.ThrowIfCancellationRequested();

        SolidColorBrush muted = new(theme.Muted);
        SolidColorBrush title = new(theme.Title);
        SolidColorBrush accent = new(theme.Accent);
        SolidColorBrush onAccent = new(theme.OnAccent);
        // The card fill is a low-alpha overlay, white on dark themes and black on light ones, so
        // cards stand apart from the dialog background in either theme.
        SolidColorBrush cardBackground = new(theme.IsDark
            ? Windows.UI.Color.FromArgb(18, 255, 255, 255)
            : Windows.UI.Color.FromArgb(10, 0, 0, 0));
        SolidColorBrush cardLine = new(theme.Line);
        CornerRadius corner = new(theme.Rounded ? 6 : 0);

        StackPanel host = new() { Spacing = 10, MinWidth = 380 };
        // Setting these keys on the host's resources lets every checkbox inside it pick up the
        // accent colours, the select-all box included.
        ApplyCheckBoxThemeResources(host.Resources, accent, onAccent);

        TextBlock intro = new()
        {
            Text = text.Get("extraBatchIntro"),
            FontSize = 12.5,
            Foreground = muted,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 18
        };
        host.Children.Add(intro);

        CheckBox? selectAllBox = null;
        TextBlock? selectAllLabel = null;
        TextBlock? totalSizeText = null;
        // The select-all row exists only when there are two or more items. With one item these
        // three variables stay null, and RefreshButton skips the header updates.
        if (items.Count > 1)
        {
            selectAllLabel = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = title,
                VerticalAlignment = VerticalAlignment.Center
            };
            // IsThreeState is false, so user clicks only toggle between checked and unchecked. The
            // indeterminate state is set only from RefreshButton, to show a partial selection.
            selectAllBox = new CheckBox { Content = selectAllLabel, IsChecked = true, IsThreeState = false, MinWidth = 0, MinHeight = 0, Padding = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(selectAllBox, "ExtrasSelectAll");
            AutomationProperties.SetName(selectAllBox, text.Get("extraBatchSelectAllName"));
            totalSizeText = new TextBlock
            {
                FontSize = 12,
                Foreground = muted,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid selectAllRow = new() { ColumnSpacing = 12 };
            selectAllRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            selectAllRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(selectAllBox, 0);
            Grid.SetColumn(totalSizeText, 1);
            selectAllRow.Children.Add(selectAllBox);
            selectAllRow.Children.Add(totalSizeText);
            host.Children.Add(selectAllRow);
        }

        StackPanel list = new() { Spacing = 6 };
        AutomationProperties.SetAutomationId(list, "ExtrasList");
        // Pairs each item with its box in input order, which is the order the selected and skipped
        // lists are later built in.
        List<(PendingRepositoryExtra Pending, CheckBox Box)> checkBoxes = new(items.Count);
        foreach (PendingRepositoryExtra pending in items)
        {
            bool hasDescription = !string.IsNullOrWhiteSpace(pending.Description);

            Grid titleRow = new() { ColumnSpacing = 10 };
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock nameText = new()
            {
                Text = pending.Title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = title,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(nameText, 0);
            titleRow.Children.Add(nameText);
            // A size of zero or less is treated as unknown: it is not shown here and it is not
            // added to the selected total.
            if (pending.SizeBytes > 0)
            {
                TextBlock sizeText = new()
                {
                    Text = LauncherPaths.FormatBytes(pending.SizeBytes),
                    FontSize = 12,
                    Foreground = muted,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(sizeText, 1);
                titleRow.Children.Add(sizeText);
            }

            StackPanel content = new() { Spacing = 3 };
            content.Children.Add(titleRow);
            if (hasDescription)
            {
                content.Children.Add(new TextBlock
                {
                    Text = pending.Description,
                    FontSize = 12,
                    Foreground = muted,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 17
                });
            }

            CheckBox box = new()
            {
                Content = content,
                IsChecked = true,
                MinWidth = 0,
                MinHeight = 0,
                Padding = hasDescription ? new Thickness(8, 5, 0, 2) : new Thickness(8, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = hasDescription ? VerticalAlignment.Top : VerticalAlignment.Center
            };
            // Each box gets an automation ID built from the extra's Id and an accessible name
            // taken from its title.
            AutomationProperties.SetAutomationId(box, "ExtraItem_" + pending.Extra.Id);
            AutomationProperties.SetName(box, pending.Title);
            Border card = new()
            {
                Background = cardBackground,
                BorderBrush = cardLine,
                BorderThickness = new Thickness(1),
                CornerRadius = corner,
                Padding = new Thickness(10, 8, 10, 8),
                Child = box
            };
            list.Children.Add(card);
            checkBoxes.Add((pending, box));
        }

        ScrollViewer scroll = LauncherDialog.Scroll(list, 300);
        // Leaves a 12-pixel gap on the right, between the cards and the scroll bar area.
        scroll.Padding = new Thickness(0, 0, 12, 0);
        host.Children.Add(scroll);
        LauncherCornerStyle.Sweep(host, theme.Rounded);

        // The initial button text counts every item, because all boxes start checked.
        // RefreshButton overwrites it before the dialog is shown.
        ContentDialog dialog = LauncherDialog.Create(root, theme, text.Get("extraBatchTitle"), host,
            FormatDownloadButton(text, items.Count),
            closeButtonText: text.Get("extraDownloadSkip"),
            defaultButton: ContentDialogButton.Primary);
        // Raises the dialog's width cap to 620 so the host, at least 380 wide, has room to grow.
        dialog.Resources["ContentDialogMaxWidth"] = 620d;
        AutomationProperties.SetAutomationId(dialog, "RepositoryExtrasDialog");

        // Shared by RefreshButton, the select-all Click handler and the per-item handlers. It is
        // true only while code is changing IsChecked in bulk.
        bool syncing = false;

        // Example: with three items of 100, 0 and 50 bytes and only the first two checked,
        // selected is 2 and selectedBytes is 100. The primary button is enabled, select-all
        // becomes indeterminate, and its label is formatted with 2 and 3.
        void RefreshButton()
        {
            int selected = 0;
            long selectedBytes = 0;
            foreach ((PendingRepositoryExtra pending, CheckBox box) in checkBoxes)
            {
                if (box.IsChecked != true)
                {
                    continue;
                }

                selected++;
                if (pending.SizeBytes > 0)
                {
                    selectedBytes += pending.SizeBytes;
                }
            }

            ContentDialog currentDialog = dialog;
            currentDialog.PrimaryButtonText = FormatDownloadButton(text, selected);
            // With nothing selected the primary button is disabled, so DownloadSelected can never
            // come back with an empty selection. The only way out is the close button, which skips
            // everything.
            currentDialog.IsPrimaryButtonEnabled = selected > 0;
            if (selectAllBox is not null && selectAllLabel is not null)
            {
                // The flag is raised around the programmatic update to select-all, and the finally
                // block clears it even if formatting throws.
                syncing = true;
                try
                {
                    // No items selected gives false, all items gives true, and anything in between
                    // gives null, which is the indeterminate state.
                    selectAllBox.IsChecked = selected == 0 ? false : (selected == checkBoxes.Count ? true : null);
                    selectAllLabel.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, text.Get("extraBatchSelectAllFormat"), selected, checkBoxes.Count);
                }
                finally
                {
                    syncing = false;
                }
            }
            if (totalSizeText is not null)
            {
                // The total is hidden when none of the selected items has a known size.
                if (selectedBytes > 0)
                {
                    totalSizeText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, text.Get("extraBatchTotalSizeFormat"), LauncherPaths.FormatBytes(selectedBytes));
                    totalSizeText.Visibility = Visibility.Visible;
                }
                else
                {
                    totalSizeText.Visibility = Visibility.Collapsed;
                }
            }
        }

        if (selectAllBox is not null)
        {
            // Handles Click rather than Checked or Unchecked, so the IsChecked values that
            // RefreshButton assigns do not start a bulk toggle.
            selectAllBox.Click += (_, _) =>
            {
                if (syncing)
                {
                    return;
                }

                // If every item is checked, the click clears all of them; if none or some are
                // checked, it checks all. A click on the indeterminate state therefore selects
                // everything. Whatever state the box toggled itself to is corrected by
                // RefreshButton afterwards.
                bool select = checkBoxes.All(entry => entry.Box.IsChecked == true) == false;
                // With syncing raised, the per-item Checked and Unchecked handlers do nothing
                // during the loop, so RefreshButton runs once after the loop instead of once per
                // item.
                syncing = true;
                try
                {
                    foreach ((PendingRepositoryExtra _, CheckBox box) in checkBoxes)
                    {
                        box.IsChecked = select;
                    }
                }
                finally
                {
                    syncing = false;
                }

                RefreshButton();
            };
        }

        foreach ((PendingRepositoryExtra _, CheckBox box) in checkBoxes)
        {
            // Any single user toggle recomputes the button and header. These handlers stay quiet
            // during a select-all bulk change, which refreshes once on its own.
            box.Checked += (_, _) =>
            {
                if (!syncing)
                {
                    RefreshButton();
                }
            };
            box.Unchecked += (_, _) =>
            {
                if (!syncing)
                {
                    RefreshButton();
                }
            };
        }

        // Sets the header label, the total and the button state before the dialog first appears.
        RefreshButton();
        // Checks again after building the UI, so a cancellation during setup never opens the
        // dialog.
        token.ThrowIfCancellationRequested();

        // Cleared as soon as ShowAsync completes, so a late cancellation callback does not call
        // Hide on a dialog that has already closed.
        bool dialogOpen = true;
        // The callback runs on whichever thread cancels the token. If that is the UI thread it
        // hides the dialog directly; otherwise it queues TryHide on the dispatcher.
        CancellationTokenRegistration registration = token.Register(() =>
        {
            if (dispatcher.HasThreadAccess)
            {
                TryHide();
            }
            else
            {
                dispatcher.TryEnqueue(TryHide);
            }
        });
        try
        {
            ContentDialogResult result;
            try
            {
                result = await dialog.ShowAsync();
            }
            finally
            {
                dialogOpen = false;
            }
            // A dialog hidden by cancellation comes back with a non-primary result. This check
            // turns that case into an exception, so it is not reported as a skip.
            token.ThrowIfCancellationRequested();
            if (result != ContentDialogResult.Primary)
            {
                // Any non-primary close, such as the close button, Escape or Hide, returns
                // SkipAllTemporary with an empty selection and every item in the skipped list.
                return new RepositoryExtrasSelection(RepositoryExtrasDialogAction.SkipAllTemporary, Array.Empty<PendingRepositoryExtra>(), items);
            }

            List<PendingRepositoryExtra> selected = new(items.Count);
            List<PendingRepositoryExtra> skipped = new();
            foreach ((PendingRepositoryExtra pending, CheckBox box) in checkBoxes)
            {
                if (box.IsChecked == true)
                {
                    selected.Add(pending);
                }
                else
                {
                    skipped.Add(pending);
                }
            }

            return new RepositoryExtrasSelection(RepositoryExtrasDialogAction.DownloadSelected, selected, skipped);
        }
        finally
        {
            // Unregisters the callback so that cancelling later does not touch the finished
            // dialog.
            registration.Dispose();
        }

        // Hides the dialog only while it is still open. COMException and InvalidOperationException
        // from Hide are swallowed so the cancellation path does not throw.
        void TryHide()
        {
            if (!dialogOpen)
            {
                return;
            }
            try
            {
                dialog.Hide();
            }
            catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// Sets the accent brush on the stroke and fill, and the onAccent brush on the glyph, for the
    /// checked and indeterminate states in their normal, pointer-over and pressed forms. Unchecked
    /// visuals keep their theme defaults.
    /// </summary>
    private static void ApplyCheckBoxThemeResources(ResourceDictionary resources, SolidColorBrush accent, SolidColorBrush onAccent)
    {
        resources["CheckBoxCheckBackgroundStrokeChecked"] = accent;
        resources["CheckBoxCheckBackgroundStrokeCheckedPointerOver"] = accent;
        resources["CheckBoxCheckBackgroundStrokeCheckedPressed"] = accent;
        resources["CheckBoxCheckBackgroundFillChecked"] = accent;
        resources["CheckBoxCheckBackgroundFillCheckedPointerOver"] = accent;
        resources["CheckBoxCheckBackgroundFillCheckedPressed"] = accent;
        resources["CheckBoxCheckBackgroundStrokeIndeterminate"] = accent;
        resources["CheckBoxCheckBackgroundStrokeIndeterminatePointerOver"] = accent;
        resources["CheckBoxCheckBackgroundStrokeIndeterminatePressed"] = accent;
        resources["CheckBoxCheckBackgroundFillIndeterminate"] = accent;
        resources["CheckBoxCheckBackgroundFillIndeterminatePointerOver"] = accent;
        resources["CheckBoxCheckBackgroundFillIndeterminatePressed"] = accent;
        resources["CheckBoxCheckGlyphForegroundChecked"] = onAccent;
        resources["CheckBoxCheckGlyphForegroundCheckedPointerOver"] = onAccent;
        resources["CheckBoxCheckGlyphForegroundCheckedPressed"] = onAccent;
        resources["CheckBoxCheckGlyphForegroundIndeterminate"] = onAccent;
        resources["CheckBoxCheckGlyphForegroundIndeterminatePointerOver"] = onAccent;
        resources["CheckBoxCheckGlyphForegroundIndeterminatePressed"] = onAccent;
    }

    private static string FormatDownloadButton(LauncherText text, int selectedCount)
    {
        // A count of zero or less uses the fixed "none" text; any positive count is formatted into
        // the count template using the current culture.
        if (selectedCount <= 0)
        {
            return text.Get("extraBatchDownloadNone");
        }
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, text.Get("extraBatchDownloadCountFormat"), selectedCount);
    }
}
