using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Text;
using Windows.System;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace LauncherVI
{
    // The full trigger shown in the Game Library toolbar. It renders the current
    // repository (icon, name and version or status) from the values handed to it,
    // toggles its panel presentation on click or keyboard, and raises a single
    // request when it should open. It carries no repository knowledge of its
    // own: that stays with the surface and storage. It lays its own content out
    // inside whatever width it is given, collapsing the detail line once the
    // surface is narrower than the button can hold.
    public sealed partial class LauncherRepositoryPicker : UserControl
    {
        // The slide panel this trigger opens, handed over by its host once the
        // panel control exists. Null only before then, when the trigger has no
        // panel to show yet.
        private LauncherRepositoryPickerPanel _panel;
        private bool _updateAvailable;

        public LauncherRepositoryPicker()
        {
            InitializeComponent();
            SizeChanged += (_, _) => LayoutForWidth();
        }

        // The card folder of the selection, or null when nothing is chosen.
        internal string SelectedRepository { get; private set; }

        // The control focus returns to once the panel closes. Exposed only so
        // its host can also rest on it when no repository is selected; the
        // picker itself keeps focus movement inside its reach.
        internal Button FocusTargetButton => PickerButton;

        /// <summary>
        /// False while no panel is attached.
        /// </summary>
        internal bool IsOpen => _panel is { Visibility: Visibility.Visible };

        // Whether the page is asking to reduce motion. Set before this control
        // is created, which is all its entrance animation needs.
        internal bool ReduceMotion { get; set; }

        internal event EventHandler OpenRequested;
        internal event EventHandler SelectionChanged;

        // Hands this trigger the panel beneath it and wires the pair's focus
        // and selection relays.
        internal void AttachPanel(LauncherRepositoryPickerPanel panel)
        {
            _panel = panel;
            panel.OwnerFocusTarget = PickerButton;

            panel.Dismissed += (_, _) => RestoreButtonFocus();

            panel.RepositoryChosen += (_, _) => NotifySelectionChanged();
        }

        // Hands focus back to the trigger once a panel closes, deferred behind
        // that panel's own unfocus work at low priority, and only where no other
        // control already holds focus. When the work cannot be queued, focus
        // moves back at once.
        private void RestoreButtonFocus()
        {
            if (!DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                // Another control holding focus, for example one the user moved to while the panel
                // closed, keeps it. Without a XamlRoot the check falls through and the trigger
                // takes focus.
                if (XamlRoot is { } root
                    && FocusManager.GetFocusedElement(root) is Control survivor
                    && !ReferenceEquals(survivor, PickerButton))
                {
                    return;
                }

                _ = PickerButton.Focus(FocusState.Programmatic);
            }))
            {
                _ = PickerButton.Focus(FocusState.Programmatic);
            }
        }

        internal static ImageSource LoadIcon(string path) => LauncherRepositoryPickerPanel.LoadIcon(path);

        internal void ApplyLocalization(LauncherText text)
        {
            AutomationProperties.SetName(PickerButton, text.Get("repository"));
            UpdateBadgeText.Text = text.Get("repositoryUpdateBadge");
        }

        // Shows or hides the update note for the selected repository. Run from
        // the window's library refresh path rather than per selection, because
        // update availability lives in cached release state the selection alone
        // does not carry.
        internal void SetUpdateAvailable(bool available)
        {
            // Unchanged input returns early, so the badge and its corner sweep are not redone on
            // every refresh.
            if (_updateAvailable == available)
            {
                return;
            }

            _updateAvailable = available;
            UpdateBadge.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            LauncherCornerStyle.Sweep(UpdateBadge);
        }

        // Drives this control's full palette from the resolved page tokens,
        // deriving the hover and pressed variants through the shared palette
        // helpers; the control then recolours live on theme changes like the
        // rest of the window.
        internal void ApplyPalette(Brush surface, Brush line, Brush text, Brush muted, Brush accent, Brush accentSoft)
        {
            Resources["PickerSurfaceBrush"] = surface;
            Resources["PickerLineBrush"] = line;
            Resources["PickerTextBrush"] = text;
            Resources["PickerMutedBrush"] = muted;
            Resources["PickerAccentBrush"] = accent;
            Resources["PickerAccentSoftBrush"] = accentSoft;

            // Deriving the state colours needs solid colours. With any other brush the hover,
            // pressed and hover-border brushes keep whatever colour they last had.
            if (surface is SolidColorBrush surfaceColor
                && accent is SolidColorBrush accentColor
                && line is SolidColorBrush lineColor)
            {
                // A weighted brightness sum with weights 2, 5 and 1 (eight in total), so the range
                // is 0 to 2040 and 1024 sits near the middle. A grey of 128 gives 128 × 8 = 1024
                // and counts as light; 127 gives 1016 and counts as dark.
                var dark = surfaceColor.Color.R * 2 + surfaceColor.Color.G * 5 + surfaceColor.Color.B < 1024;
                // The template's visual-state setters took these brush instances at load, so the
                // colour is changed in place. Replacing the dictionary entry would leave the
                // setters on the old brush.
                if (Resources["PickerHoverBrush"] is SolidColorBrush hover)
                {
                    hover.Color = LauncherPalette.Mix(surfaceColor.Color, accentColor.Color, dark ? 0.10 : 0.05);
                }

                if (Resources["PickerPressedBrush"] is SolidColorBrush pressed)
                {
                    pressed.Color = LauncherPalette.Mix(surfaceColor.Color, accentColor.Color, dark ? 0.18 : 0.10);
                }

                if (Resources["PickerHoverBorderBrush"] is SolidColorBrush hoverBorder)
                {
                    hoverBorder.Color = LauncherPalette.Mix(lineColor.Color, accentColor.Color, dark ? 0.35 : 0.28);
                }
            }

            // Elements resolved their StaticResource brushes once at load, so updating the
            // dictionary entries above does not repaint them. Each one is assigned directly.
            PickerButton.Background = surface;
            PickerButton.BorderBrush = line;
            PickerButton.FocusVisualPrimaryBrush = accent;
            PickerButton.FocusVisualSecondaryBrush = accentSoft;
            TitleText.Foreground = text;
            DetailText.Foreground = muted;
            Chevron.Foreground = muted;
            IconFallback.Background = accentSoft;
            FallbackGlyph.Foreground = accent;
        }

        // Paints the current selection onto the control, or its placeholder
        // when no repository is selected. The whole selection arrives as
        // ready-made text and a path so this control never reads the store,
        // derives a version, or decides what an empty state should say.
        internal void ShowSelection(string repo, string title, string detail, string iconPath, string placeholder)
        {
            // An empty string counts as no selection, the same as null.
            SelectedRepository = string.IsNullOrEmpty(repo) ? null : repo;
            if (SelectedRepository is null)
            {
                TitleText.Text = placeholder;
                DetailText.Visibility = Visibility.Collapsed;
                IconImage.Visibility = Visibility.Collapsed;
                IconFallback.Visibility = Visibility.Visible;
                return;
            }

            // When a repository is set, title and detail must be non-null because their Length is
            // read. An empty title falls back to the repository name.
            TitleText.Text = title.Length > 0 ? title : repo;
            DetailText.Text = detail;
            DetailText.Visibility = detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // No usable icon for the path shows the glyph fallback instead of an empty image.
            var icon = LauncherRepositoryPickerPanel.LoadIcon(iconPath);
            if (icon is null)
            {
                IconImage.Visibility = Visibility.Collapsed;
                IconFallback.Visibility = Visibility.Visible;
                return;
            }

            IconImage.Source = icon;
            IconImage.Visibility = Visibility.Visible;
            IconFallback.Visibility = Visibility.Collapsed;
        }

        private void PickerButton_Click(object sender, RoutedEventArgs args) => TogglePanel();

        private void PickerButton_KeyDown(object sender, KeyRoutedEventArgs args)
        {
            if (args.Key is VirtualKey.Enter or VirtualKey.Space)
            {
                // Marked handled so the key is not routed on to ancestors as well.
                args.Handled = true;
                TogglePanel();
            }
        }

        private void TogglePanel()
        {
            AnimatePress();
            // Without an attached panel this is never true, so the request to open still goes to
            // the host.
            if (_panel is { Visibility: Visibility.Visible })
            {
                _panel.Dismiss();
                return;
            }

            // Opening is left to the host through this event. Only closing is done here directly.
            OpenRequested?.Invoke(this, EventArgs.Empty);
        }

        // A fast scale pulse the moment the trigger is used, so clicks and keys
        // land with a little life. Skipped outright when the page asks for
        // reduced motion.
        private void AnimatePress()
        {
            // The pulse needs the ScaleTransform declared in the XAML. Its render origin of
            // 0.5,0.5 makes it shrink about the centre.
            if (ReduceMotion || PickerButton.RenderTransform is not ScaleTransform scale)
            {
                return;
            }

            var storyboard = new Storyboard();
            // Both axes get identical key frames so the scale stays uniform. It goes from 1.0 at 0
            // ms to 0.97 at 60 ms and back to 1.0 at 150 ms.
            foreach (var property in new[] { "ScaleX", "ScaleY" })
            {
                var animation = new DoubleAnimationUsingKeyFrames();
                animation.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero), Value = 1.0 });
                animation.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(60)), Value = 0.97, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                animation.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150)), Value = 1.0, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                Storyboard.SetTarget(animation, scale);
                Storyboard.SetTargetProperty(animation, property);
                storyboard.Children.Add(animation);
            }

            storyboard.Begin();
        }

        internal void NotifySelectionChanged() => SelectionChanged?.Invoke(this, EventArgs.Empty);

        // A static width breakpoint: the page only lays out on resize, so no
        // render tick is needed. Below the breakpoint, or when there is no
        // detail text, the detail line is collapsed.
        private void LayoutForWidth()
        {
            var width = ActualWidth;
            // ActualWidth is 0 before the first layout pass. Skipping then keeps the visibility
            // set by ShowSelection.
            if (width <= 0)
            {
                return;
            }

            // Below 250 px the title alone gets the middle column.
            DetailText.Visibility = width < 250 || string.IsNullOrEmpty(DetailText.Text)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        internal Control[] FocusStops() => new Control[] { PickerButton };
    }

    // One selectable row in the repository picker panel. Immutable once built:
    // the panel swaps whole row lists between filters rather than mutating the
    // ones it shows. Like the trigger control above, every field arrives already
    // resolved into display text, a filesystem path and ready-made brushes, so
    // this type never reads the current locale or palette.
    internal sealed class LauncherRepositoryPickerItem
    {
        // The repository's stable card-folder name, also what the storage and
        // re-deployment paths compare a selection against, so filtering and
        // selection restoration stay immune to display text changes.
        internal string Key { get; init; } = string.Empty;

        internal string Repo { get; init; } = string.Empty;
        internal string Version { get; init; } = string.Empty;
        internal string Title { get; init; } = string.Empty;
        internal string Summary { get; init; } = string.Empty;
        internal string Status { get; init; } = string.Empty;

        // Brand names flat, as one display string.
        internal string Brands { get; init; } = string.Empty;

        internal string IconPath { get; init; } = string.Empty;
        internal Brush StatusBrush { get; init; }
        internal Brush StatusBackground { get; init; }
        internal CornerRadius ChipCornerRadius { get; init; }
        internal CornerRadius IconCornerRadius { get; init; }
        internal ImageSource Icon { get; init; }
        internal Visibility IconVisibility => Icon is null ? Visibility.Collapsed : Visibility.Visible;
        internal Visibility FallbackVisibility => Icon is null ? Visibility.Visible : Visibility.Collapsed;
        internal Visibility BrandsVisibility => Brands.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        internal bool Installed { get; init; }
        internal bool Deployable { get; init; }
        internal bool IsNew { get; init; }
        internal Brush NewBadgeBrush { get; init; }
        internal Brush NewBadgeBackground { get; init; }
        internal string NewBadgeText { get; init; } = string.Empty;
        /// <summary>
        /// The badge shows only when the row is new and has both a label and a brush. The
        /// automation name follows the same rule.
        /// </summary>
        internal Visibility NewBadgeVisibility => IsNew && NewBadgeText.Length > 0 && NewBadgeBrush != null
            ? Visibility.Visible
            : Visibility.Collapsed;
        internal string AutomationName => BuildAutomationName();

        // The full row contract: title, repository, status and brands in that
        // order, with the new-release label appended only where the row shows
        // one, so each row reads as one whole sentence.
        private string BuildAutomationName()
        {
            // The brands segment is dropped when empty so the name never ends in a bare separator.
            var name = Brands.Length == 0
                ? $"{Title} · {Repo} · {Status}"
                : $"{Title} · {Repo} · {Status} · {Brands}";
            return NewBadgeVisibility == Visibility.Visible
                ? $"{name} · {NewBadgeText}"
                : name;
        }

        // Automation identifier derived from Key: only letters and digits
        // survive as typed, every other character becomes a hyphen, keeping it
        // readable in an automation tree.
        internal string AutomationId
        {
            get
            {
                // 14 is the length of "RepositoryRow_", so the capacity fits the full result. For
                // example, key "my.repo" gives "RepositoryRow_my-repo", and an empty key gives
                // just the prefix.
                var identifier = new StringBuilder("RepositoryRow_", Key.Length + 14);
                foreach (var letter in Key)
                {
                    // char.IsLetterOrDigit also accepts non-ASCII letters and digits, which are
                    // kept as they are.
                    _ = identifier.Append(char.IsLetterOrDigit(letter) ? letter : '-');
                }

                return identifier.ToString();
            }
        }
    }
}
