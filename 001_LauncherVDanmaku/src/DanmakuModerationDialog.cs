/*
 * Builds a moderation flyout over one rendered message, lets the user pick a mute duration, and
 * then sends either a word-review decision or a plain user mute through the injected actions
 * object. ShowAsync creates every control in code, wires their handlers, shows the flyout at the
 * anchor and awaits a TaskCompletionSource. That task is completed by the cancel button, the
 * flyout's Closed event, the submit handler or the open-failure path. Local flags shared by those
 * handlers stop the Closed event from completing the task a second time after a path has already
 * finished, and stop a second confirm while a host call is pending. On success the outcome carries
 * the duration token and a localized message; a failed submit keeps the flyout open with an error
 * line and re-enables both buttons.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using LauncherVI.Plugins;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherV.Danmaku
{
    /// <summary>
    /// Inline moderation flyout attached to one rendered message. A dismiss returns an empty outcome.
    /// </summary>
    internal sealed class DanmakuModerationDialog
    {
        private readonly DanmakuTheme _theme;
        private readonly DanmakuActions _actions;
        private readonly IPluginLog _log;
        /// <summary>
        /// Called once per ShowAsync, so every label in one flyout uses the language read when it
        /// opened.
        /// </summary>
        private readonly Func<string> _language;

        internal DanmakuModerationDialog(DanmakuTheme theme, DanmakuActions actions, IPluginLog log, Func<string> language)
        {
            _theme = theme;
            _actions = actions;
            _log = log;
            _language = language;
        }

        /// <summary>
        /// Set to true just before ShowAt and back to false on cancel, close, cancellation, success
        /// and open failure.
        /// </summary>
        internal bool IsOpen { get; private set; }

        /// <summary>
        /// Resolves when the flyout ends; the outcome's first field is true only when the host
        /// confirmed a mute. The token is only checked when submit is pressed and again after the
        /// host call returns.
        /// </summary>
        internal async Task<DanmakuModerationOutcome> ShowAsync(DanmakuModerationTarget target, FrameworkElement anchor, CancellationToken cancel = default)
        {
            var lang = _language();
            // Continuations run asynchronously so the caller's code after its await does not run
            // inline inside the Click or Closed handler that completes the task.
            var completion = new TaskCompletionSource<DanmakuModerationOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);

            // One duration selector shared by the word review and the plain-message menu.
            var radios = new System.Collections.Generic.List<(string Token, RadioButton Radio)>(DanmakuMuteDuration.Presets.Length);
            // Four equal star columns and two auto rows; presets are placed row by row, so index 5
            // lands in column 1 of row 1, and eight presets fill the grid.
            var presetGrid = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
            for (int column = 0; column < 4; column++) presetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            presetGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            presetGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The second preset starts checked, so ChosenDuration returns its token unless the
            // user picks another option.
            const int defaultIndex = 1;
            for (int index = 0; index < DanmakuMuteDuration.Presets.Length; index++)
            {
                // Each preset is a token plus four localized labels; the visible content picks one
                // label, while the automation name comes from Label(lang, token).
                var (token, zhCn, zhHant, en, ja) = DanmakuMuteDuration.Presets[index];
                var radio = new RadioButton
                {
                    Content = DanmakuLocale.Pick(lang, zhCn, zhHant, en, ja),
                    GroupName = "DanmakuMuteDurationGroup",
                    FontSize = 11.5,
                    MinWidth = 0,
                    Padding = new Thickness(2, 4, 2, 4),
                    IsChecked = index == defaultIndex,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                AutomationProperties.SetAutomationId(radio, "DanmakuMutePreset_" + token);
                AutomationProperties.SetName(radio, DanmakuMuteDuration.Label(lang, token));
                Grid.SetColumn(radio, index % 4);
                Grid.SetRow(radio, index / 4);
                presetGrid.Children.Add(radio);
                radios.Add((token, radio));
            }

            var hoursRadio = new RadioButton
            {
                Content = DanmakuLocale.ModerationDialogHours(lang),
                GroupName = "DanmakuMuteDurationGroup",
                FontSize = 11.5,
                MinWidth = 0,
                Padding = new Thickness(2, 4, 2, 4),
            };
            // Limits of 1 to 4320 hours match the day box's 180 days; the box stays disabled until
            // its radio is checked.
            var hoursBox = new NumberBox
            {
                Minimum = 1, Maximum = 4320, Value = 24,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                Width = 96, FontSize = 11.5, IsEnabled = false, VerticalAlignment = VerticalAlignment.Center
            };

            var daysRadio = new RadioButton
            {
                Content = DanmakuLocale.ModerationDialogDays(lang),
                GroupName = "DanmakuMuteDurationGroup",
                FontSize = 11.5,
                MinWidth = 0,
                Padding = new Thickness(2, 4, 2, 4),
            };
            var daysBox = new NumberBox
            {
                Minimum = 1, Maximum = 180, Value = 3,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                Width = 96, FontSize = 11.5, IsEnabled = false, VerticalAlignment = VerticalAlignment.Center
            };

            AutomationProperties.SetAutomationId(hoursRadio, "DanmakuMuteCustomHours");
            AutomationProperties.SetAutomationId(daysRadio, "DanmakuMuteCustomDays");
            AutomationProperties.SetAutomationId(hoursBox, "DanmakuMuteHoursBox");
            AutomationProperties.SetAutomationId(daysBox, "DanmakuMuteDaysBox");

            // Each Checked handler enables its own box and disables the other. There is no
            // Unchecked handler, so after a preset is chosen a box may stay enabled, but
            // ChosenDuration ignores it because its radio is unchecked.
            hoursRadio.Checked += (_, _) => { hoursBox.IsEnabled = true; daysBox.IsEnabled = false; };
            daysRadio.Checked += (_, _) => { daysBox.IsEnabled = true; hoursBox.IsEnabled = false; };

            var customGrid = new Grid { ColumnSpacing = 8, RowSpacing = 4 };
            customGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            customGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            customGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            customGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(hoursRadio, 0); Grid.SetColumn(hoursRadio, 0);
            Grid.SetRow(hoursBox, 0); Grid.SetColumn(hoursBox, 1); hoursBox.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetRow(daysRadio, 1); Grid.SetColumn(daysRadio, 0);
            Grid.SetRow(daysBox, 1); Grid.SetColumn(daysBox, 1); daysBox.HorizontalAlignment = HorizontalAlignment.Left;
            customGrid.Children.Add(hoursRadio); customGrid.Children.Add(hoursBox);
            customGrid.Children.Add(daysRadio); customGrid.Children.Add(daysBox);

            // The message excerpt the decision applies to.
            var excerpt = new StackPanel { Spacing = 2 };
            // A guest target, or one with an empty author, is shown under the localized guest
            // name.
            var author = target.Guest || target.Author.Length == 0 ? DanmakuLocale.GuestName(lang) : target.Author;
            var sender = new TextBlock
            {
                Text = DanmakuLocale.ModerationDialogSender(lang) + "：" + author,
                FontSize = 11, Foreground = _theme.MutedBrush, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
            };
            var body = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(target.Text) ? "…" : target.Text.Trim(),
                FontSize = 12.5, Foreground = _theme.TextBrush, TextWrapping = TextWrapping.Wrap, MaxLines = 3,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            excerpt.Children.Add(sender);
            excerpt.Children.Add(body);
            // The rule line appears only when the target carries a rule, drawn in the danger
            // colour.
            if (target.Rule.Length > 0)
            {
                excerpt.Children.Add(new TextBlock
                {
                    Text = DanmakuLocale.ModerationRule(lang, target.Rule),
                    FontSize = 11, Foreground = new SolidColorBrush(DangerInk), TextWrapping = TextWrapping.Wrap, MaxLines = 2,
                });
            }
            var excerptBox = new Border
            {
                Background = new SolidColorBrush(DanmakuTheme.Mix(_theme.SurfaceColor, _theme.TextColor, _theme.IsHighContrast ? 0 : (_theme.IsDark ? 0.06 : 0.04))),
                BorderBrush = _theme.LineBrush, BorderThickness = new Thickness(1),
                CornerRadius = _theme.ControlRadius(1), Padding = new Thickness(9, 7, 9, 7),
                Child = excerpt,
            };

            var errorText = new TextBlock { FontSize = 11.5, Foreground = null!, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            AutomationProperties.SetAutomationId(errorText, "DanmakuModerationError");
            // Shows the message in the danger colour. The line stays collapsed until the first
            // failure, and a later failure only overwrites its text.
            void Fail(string message) { errorText.Text = message; errorText.Foreground = new SolidColorBrush(DangerInk); errorText.Visibility = Visibility.Visible; }
            // Checks presets first in list order, then the custom hours and days radios. For
            // example, a checked days radio with 2.6 in its box reads as 3 through ReadNumber and
            // returns Days(3).
            string ChosenDuration()
            {
                foreach (var (token, radio) in radios)
                    if (radio.IsChecked == true) return token;
                if (hoursRadio.IsChecked == true) return DanmakuMuteDuration.Hours(ReadNumber(hoursBox, 24, 1, 4320));
                if (daysRadio.IsChecked == true) return DanmakuMuteDuration.Days(ReadNumber(daysBox, 3, 1, 180));
                return string.Empty; // no radio checked
            }

            // Two clear controls: acting is the single filled action, backing out a quiet one.
            var cancelButton = new Button
            {
                Content = DanmakuLocale.ModerationDialogCancel(lang), FontSize = 11.5, Padding = new Thickness(12, 3, 12, 3), MinHeight = 30,
                BorderThickness = new Thickness(1), BorderBrush = _theme.LineBrush, Background = new SolidColorBrush(Colors.Transparent),
                Foreground = _theme.TextBrush, CornerRadius = _theme.SmallRadius(1),
            };
            var submitButton = new Button
            {
                Content = DanmakuLocale.ModerationDialogConfirm(lang), FontSize = 11.5, Padding = new Thickness(12, 3, 12, 3), MinHeight = 30,
                BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(DangerInk),
                Foreground = new SolidColorBrush(_theme.IsHighContrast ? _theme.AccentLabelColor : Colors.White),
                CornerRadius = _theme.SmallRadius(1),
            };
            AutomationProperties.SetAutomationId(cancelButton, "DanmakuModerationCancel");
            AutomationProperties.SetAutomationId(submitButton, "DanmakuModerationSubmit");
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(cancelButton);
            buttons.Children.Add(submitButton);

            // Only the title text depends on the target kind; the duration controls are the same
            // for both kinds.
            var title = target.Kind == DanmakuModerationTargetKind.WordReview
                ? DanmakuLocale.ModerationDialogReviewTitle(lang)
                : DanmakuLocale.ModerationDialogMessageTitle(lang);
            var panel = new StackPanel
            {
                Spacing = 8, Width = 314,
                Children =
                {
                    excerptBox,
                    new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = _theme.TextBrush, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = DanmakuLocale.ModerationDialogDuration(lang), FontSize = 11, Foreground = _theme.MutedBrush },
                    presetGrid,
                    new TextBlock { Text = DanmakuLocale.ModerationDialogCustom(lang), FontSize = 11, Foreground = _theme.MutedBrush, Margin = new Thickness(0, 2, 0, 0) },
                    customGrid,
                    errorText,
                    buttons,
                },
            };

            var flyout = new Flyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Top, Content = panel };
            // submitting blocks re-entry while a host call is awaited; finished records that some
            // path has already completed the task.
            bool submitting = false, finished = false;

            // finished is set before Hide so that the Closed event raised by hiding returns early.
            // An InvalidOperationException from Hide is swallowed so the empty outcome is still
            // delivered.
            cancelButton.Click += (_, _) =>
            {
                finished = true;
                IsOpen = false;
                try { flyout.Hide(); } catch (InvalidOperationException) { }
                completion.TrySetResult(new DanmakuModerationOutcome(false, string.Empty, string.Empty));
            };

            // Light dismiss and any other close not started by code end here with an empty
            // outcome; closes caused by cancel or success find finished already set.
            flyout.Closed += (_, _) =>
            {
                IsOpen = false;
                if (finished) return;
                finished = true;
                completion.TrySetResult(new DanmakuModerationOutcome(false, string.Empty, string.Empty));
            };

            // The handler is async void, so every failure has to be handled inside it; the catches
            // below do that for the host calls.
            submitButton.Click += async (_, _) =>
            {
                // Ignores presses while a call is pending, after any completion, or once
                // cancellation has been requested.
                if (submitting || finished || cancel.IsCancellationRequested) return;
                submitting = true; // a second confirm before the write lands must not double-record
                submitButton.IsEnabled = false;
                cancelButton.IsEnabled = false;

                DanmakuMuteActionResult muted;
                DanmakuWordDecisionResult? decided = null;
                // The duration is read when submit is pressed, so changes made after the flyout
                // opened are included.
                var chosen = ChosenDuration();
                // The reason is only passed to the plain mute request, not to the word decision.
                var reason = $"DanmakuWord:{target.SubjectId}";

                // One word review decision is still one host action; the dialog never splits it into
                // separate optimistic writes for a pardon and a later mute.
                try
                {
                    // Only a word review calls the decision action, using the review id and the
                    // chosen token. ConfigureAwait(true) keeps the continuation on the UI thread,
                    // because the rest of the handler touches controls.
                    decided = target.Kind == DanmakuModerationTargetKind.WordReview
                        ? await _actions.SubmitWordDecisionAsync(
                            new DanmakuWordDecisionRequest(target.ReviewId, chosen, decisionSource: "word.review"), cancel).ConfigureAwait(true)
                        : null;
                    // A decision that reports a mute stands in for the mute result, and its
                    // duration is reused with no second call. A word review that did not mute stays
                    // unmuted; a message target submits a plain mute with the chosen duration.
                    muted = decided?.Muted == true
                        ? new DanmakuMuteActionResult(true, decided.Duration)
                        : target.Kind == DanmakuModerationTargetKind.WordReview
                        ? new DanmakuMuteActionResult(false, string.Empty)
                        : await _actions.SubmitMuteUserAsync(
                            new DanmakuMuteUserRequest(target.SubjectId, source: target.Source, duration: chosen, reason: reason), cancel).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation completes with an empty outcome without hiding the flyout or
                    // re-enabling its buttons.
                    finished = true;
                    IsOpen = false;
                    completion.TrySetResult(new DanmakuModerationOutcome(false, string.Empty, string.Empty));
                    return;
                }
                catch (Exception error)
                {
                    // An unexpected failure must not strand the flyout: report it like any other.
                    _log.Warn($"禁言提交遇到意外错误（已收起弹窗）：{error.Message}");
                    // Any other exception counts as not muted. decided is still null, so the
                    // generic failure text is shown below.
                    muted = new DanmakuMuteActionResult(false, string.Empty);
                }

                // A cancellation noticed after the host returned drops the result, even if the
                // host reported a mute.
                if (cancel.IsCancellationRequested)
                {
                    finished = true;
                    IsOpen = false;
                    completion.TrySetResult(new DanmakuModerationOutcome(false, string.Empty, string.Empty));
                    return;
                }

                if (muted.Muted)
                {
                    // The mute is a single host action the host actually confirmed. A word decision is
                    // honoured only when it really muted; refusals (protected sender, already
                    // muted, no subject) never pretend success.
                    var decision = decided?.Muted == true ? decided : null;
                    // The host's duration wins when it is non-blank; otherwise the decision's
                    // duration is used, then the chosen token. For example, a message mute
                    // returning an empty duration with the days box at 3 reports Days(3).
                    var duration = string.IsNullOrWhiteSpace(muted.Duration)
                        ? (decision?.Duration ?? chosen) : muted.Duration;
                    var word = string.IsNullOrWhiteSpace(decision?.Word) ? string.Empty : decision!.Word;
                    // A muting decision is described by DescribeDecision. A plain mute shows the
                    // permanent text when the duration token is exactly "permanent", and otherwise
                    // the localized label of the token.
                    var message = decision is not null
                        ? DescribeDecision(decision, duration, lang)
                        : string.Equals(duration, "permanent", StringComparison.Ordinal)
                            ? DanmakuLocale.ModerationDialogDonePermanent(lang)
                            : DanmakuLocale.ModerationDialogDone(lang, DanmakuMuteDuration.Label(lang, duration));
                    finished = true;
                    IsOpen = false;
                    try { flyout.Hide(); } catch (InvalidOperationException) { }
                    completion.TrySetResult(new DanmakuModerationOutcome(true, duration, message));
                    return;
                }

                // A decision that came back unmuted explains why through its note; a thrown or
                // failed plain mute shows the generic failure. The buttons are re-enabled and the
                // flag cleared so the user can retry or cancel.
                Fail(decided is { Muted: false } ? DescribeDecision(decided, chosen, lang) : DanmakuLocale.ModerationDialogFailed(lang));
                submitButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                submitting = false;
            };

            try
            {
                // IsOpen is raised before ShowAt so it is already true while the flyout is
                // showing.
                IsOpen = true;
                flyout.ShowAt(anchor, new FlyoutShowOptions { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.TopEdgeAlignedRight });
                _log.Info($"禁言弹窗已打开：{target.Kind} · {target.MessageId}");
            }
            catch (Exception error) when (error is InvalidOperationException || error is ArgumentException || error is COMException)
            {
                // The anchor left the visual tree between menu invoke (queued on the dispatcher)
                // and this call. Re-raising here would fault the menu thread's continuation;
                // complete defensively instead.
                IsOpen = false;
                finished = true;
                // Unlike the other empty outcomes, this one carries the localized open-failure
                // text in its message field.
                completion.TrySetResult(new DanmakuModerationOutcome(false, string.Empty, DanmakuLocale.ModerationDialogOpenFailed(lang)));
                _log.Warn("禁言弹窗打开失败（" + error.GetType().Name + "）：" + error.Message);
            }

            // ConfigureAwait(true) resumes the caller on its captured context once any path sets
            // the result.
            return await completion.Task.ConfigureAwait(true);
        }

        /// <summary>
        /// High contrast uses the theme's text colour, dark themes use the moderation accent, and
        /// light themes use a fixed opaque colour. Each caller wraps it in a new brush.
        /// </summary>
        private Windows.UI.Color DangerInk => _theme.IsHighContrast
            ? _theme.TextColor
            : (_theme.IsDark ? DanmakuColors.Moderation.Accent : Windows.UI.Color.FromArgb(255, 201, 38, 63));

        /// <summary>
        /// A NaN value, which the box holds when it is cleared, or an infinite value returns the
        /// fallback. Other values are rounded half away from zero and then clamped, so 2.5 gives 3
        /// and 0.4 rounds to 0 and clamps to 1.
        /// </summary>
        private static int ReadNumber(NumberBox box, int fallback, int minimum, int maximum)
        {
            var value = box.Value;
            if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
            return (int)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), minimum, maximum);
        }

        /// <summary>
        /// An unmuted result maps its note to a protected-sender or already-muted message, and any
        /// other note to the no-subject message. A muted result with the permanent flag or the
        /// "permanent" token gives the permanent text; otherwise the label uses the result's
        /// duration, or the chosen token when that duration is empty.
        /// </summary>
        private static string DescribeDecision(DanmakuWordDecisionResult result, string chosen, string lang)
        {
            if (!result.Muted)
            {
                return result.Note switch
                {
                    "protected_sender" => DanmakuLocale.ModerationDialogProtected(lang),
                    "already_muted" => DanmakuLocale.ModerationDialogAlreadyMuted(lang),
                    _ => DanmakuLocale.ModerationDialogNoSubject(lang),
                };
            }
            if (result.Permanent || string.Equals(result.Duration, "permanent", StringComparison.Ordinal))
                return DanmakuLocale.ModerationDialogDonePermanent(lang);
            var label = DanmakuMuteDuration.Label(lang, result.Duration.Length > 0 ? result.Duration : chosen);
            return DanmakuLocale.ModerationDialogDone(lang, label);
        }
    }
}
