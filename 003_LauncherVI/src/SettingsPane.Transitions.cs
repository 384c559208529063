/*
 * Drives the settings pane's page transitions and decides which category section is shown.
 * AnimatePageTransition either slides the detail pane in or out with composition animations, or
 * lifts and fades the content area when switching tabs. In every case it ends in
 * CompletePageTransition: after the animation batch, at once when motion is reduced or disabled,
 * or after a composition error. A generation counter is shared by these methods; each new
 * transition or return to the list bumps it, so completions from older transitions do nothing.
 * UpdateCategoryContent first toggles section visibility, then refreshes and animates the selected
 * section, with XAML storyboards kept in fields so a rerun stops the previous one.
 */
using LauncherVI.Updates;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.Wasm;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Input;
using Windows.Devices.Midi;
using Windows.Graphics;
using Windows.Media.Core;
using Windows.Networking.Sockets;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using WinRT;
using WinRT.Interop;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Image = Microsoft.UI.Xaml.Controls.Image;
using Path = System.IO.Path;
using Slider = Microsoft.UI.Xaml.Controls.Slider;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;

namespace LauncherVI;

public sealed partial class SettingsPane : UserControl
{
    private void AnimatePageTransition(bool show, bool switchingTab = false, int direction = 1, bool animate = true)
    {
        // Capturing the bumped generation makes any still-pending completion from an earlier
        // transition fail its generation check.
        int generation = ++_pageTransitionGeneration;
        _pageStoryboard?.Stop();
        _pageStoryboard = null;
        // The XAML-side translation and opacity are reset so they cannot add to the composition
        // values animated below.
        EnsurePageCompositionPrepared();
        PageTranslation.X = 0;
        ContentArea.Opacity = 1;

        Visual detailVisual = ElementCompositionPreview.GetElementVisual(DetailPane);
        Visual contentVisual = ElementCompositionPreview.GetElementVisual(ContentArea);
        // With reduced motion, or when asked not to animate, the transition completes at once under
        // the same generation, so the same completion path runs.
        if (_reduceMotion || !animate)
        {
            // Clearing composition offsets before completing leaves the pane at rest instead of
            // frozen mid-slide.
            ResetDetailComposition();
            CompletePageTransition(show, generation);
            return;
        }

        try
        {
            Compositor compositor = detailVisual.Compositor;
            // A scoped batch collects every animation started before End; its Completed event
            // fires only after all of them finish.
            CompositionScopedBatch batch = compositor.CreateScopedBatch(
                Microsoft.UI.Composition.CompositionBatchTypes.Animation);
            // A tab switch inside an already open pane keeps the detail pane still and only moves
            // the content. A non-negative direction starts the content 12 px below, a negative one
            // 12 px above, and both settle at 0.
            if (show && switchingTab)
            {
                // Any slide left on the detail pane is cleared so it sits at its final position
                // during the tab switch.
                detailVisual.StopAnimation("Translation.X");
                detailVisual.Properties.InsertVector3("Translation", Vector3.Zero);
                float lift = direction >= 0 ? 12 : -12;
                CubicBezierEasingFunction easing = compositor.CreateCubicBezierEasingFunction(
                    new Vector2(0.16f, 1.0f), new Vector2(0.30f, 1.0f));
                contentVisual.StopAnimation("Translation.Y");
                contentVisual.StopAnimation("Opacity");
                // Start values are written before the animations start, so the first frame does
                // not show the content at full opacity in its final place.
                contentVisual.Properties.InsertVector3(
                    "Translation", new Vector3(0, lift, 0));
                contentVisual.Opacity = 0;

                ScalarKeyFrameAnimation translation = compositor.CreateScalarKeyFrameAnimation();
                translation.InsertKeyFrame(0, lift);
                translation.InsertKeyFrame(1, 0, easing);
                // The translation runs 175 ms and the fade 140 ms, so the batch completes after
                // the longer translation.
                translation.Duration = TimeSpan.FromMilliseconds(175);
                contentVisual.StartAnimation("Translation.Y", translation);

                ScalarKeyFrameAnimation opacity = compositor.CreateScalarKeyFrameAnimation();
                opacity.InsertKeyFrame(0, 0);
                opacity.InsertKeyFrame(1, 1, easing);
                opacity.Duration = TimeSpan.FromMilliseconds(140);
                contentVisual.StartAnimation("Opacity", opacity);
            }
            else
            {
                // Slide distance equals the pane width. With a DetailWidth of 360, showing moves
                // from -360 to 0 over 220 ms, and hiding moves from 0 to -360 over 200 ms.
                float distance = (float)DetailWidth;
                float from = show ? -distance : 0;
                float to = show ? 0 : -distance;
                int translationMs = show ? 220 : 200;
                int fadeMs = show ? 160 : 130;
                // Showing uses the same curve as the tab switch; hiding uses a curve whose first
                // control point is (0.40, 0), so it starts slowly.
                CubicBezierEasingFunction easing = show
                    ? compositor.CreateCubicBezierEasingFunction(new Vector2(0.16f, 1.0f), new Vector2(0.30f, 1.0f))
                    : compositor.CreateCubicBezierEasingFunction(new Vector2(0.40f, 0), new Vector2(0.20f, 1.0f));

                detailVisual.StopAnimation("Translation.X");
                detailVisual.Properties.InsertVector3(
                    "Translation", new Vector3(from, 0, 0));
                ScalarKeyFrameAnimation translation = compositor.CreateScalarKeyFrameAnimation();
                translation.InsertKeyFrame(0, from);
                translation.InsertKeyFrame(1, to, easing);
                translation.Duration = TimeSpan.FromMilliseconds(translationMs);
                detailVisual.StartAnimation("Translation.X", translation);

                contentVisual.StopAnimation("Translation.Y");
                contentVisual.Properties.InsertVector3("Translation", Vector3.Zero);
                contentVisual.StopAnimation("Opacity");
                // Content fades 0 to 1 in 160 ms when showing and 1 to 0 in 130 ms when hiding,
                // beside the slide.
                contentVisual.Opacity = show ? 0 : 1;
                ScalarKeyFrameAnimation fade = compositor.CreateScalarKeyFrameAnimation();
                fade.InsertKeyFrame(0, show ? 0 : 1);
                fade.InsertKeyFrame(1, show ? 1 : 0, easing);
                fade.Duration = TimeSpan.FromMilliseconds(fadeMs);
                contentVisual.StartAnimation("Opacity", fade);
            }
            batch.End();
            // The generation test drops completions of batches superseded by a later transition or
            // by ShowCategoryList.
            batch.Completed += (_, _) =>
            {
                if (generation == _pageTransitionGeneration)
                {
                    CompletePageTransition(show, generation);
                }
            };
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidOperationException or COMException)
        {
            // Only argument, invalid-operation and COM errors fall back to an instant completion;
            // any other exception propagates to the caller.
            ResetDetailComposition();
            CompletePageTransition(show, generation);
        }
    }

    /// <summary>
    /// Returns to the category list at once, with no animation. It bumps the generation so a
    /// pending batch completion cannot collapse or refocus anything afterwards.
    /// </summary>
    private void ShowCategoryList()
    {
        StopSliderRepeatSound();
        _pageTransitionGeneration++;
        ResetDetailComposition();
        _selectedIndex = -1;
        CategoryHeading.Text = string.Empty;
        AutomationProperties.SetName(BackButton, _text("close"));
        UpdateCategoryContent();
        UpdateSelectionVisuals();
        UpdateResponsiveLayout();
        // The bounds check skips refocusing when no category has been opened yet or the stored
        // index is out of range.
        if (_lastCategoryIndex >= 0 && _lastCategoryIndex < _categories.Length)
        {
            FocusControl(_categories[_lastCategoryIndex]);
        }
    }

    private void CompletePageTransition(bool show, int generation)
    {
        // Stale callbacks return here, so only the latest transition changes visibility, focus or
        // selection.
        if (generation != _pageTransitionGeneration)
        {
            return;
        }
        // Visibility changes only at completion, so a hiding pane stays visible while it slides
        // out.
        DetailPane.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _pageStoryboard?.Stop();
        _pageStoryboard = null;
        ResetDetailComposition();
        // Opacity is set back to 1 so the next show does not begin from a faded pane.
        DetailPane.Opacity = 1;
        if (show)
        {
            // Focus moves into the detail only when a caller has asked for it. The flag is cleared
            // on both the show and the hide path, so each request is used once.
            if (_focusDetailAfterTransition)
            {
                Control? firstStop = FirstCategoryFocusStop(_selectedIndex);
                if (firstStop is not null)
                {
                    FocusControl(firstStop);
                }
            }
            _focusDetailAfterTransition = false;
            return;
        }
        _focusDetailAfterTransition = false;
        StopSliderRepeatSound();
        // The closing index is saved as the last category before the selection is cleared, so
        // focus returns to the button of the section just closed.
        int closingIndex = _selectedIndex;
        _selectedIndex = -1;
        _lastCategoryIndex = closingIndex;
        CategoryHeading.Text = string.Empty;
        AutomationProperties.SetName(BackButton, _text("close"));
        UpdateCategoryContent();
        UpdateSelectionVisuals();
        UpdateResponsiveLayout();
        FocusControl(_categories[_lastCategoryIndex]);
    }

    private void UpdateCategoryVisibility()
    {
        // Each flag compares the selected index with that button's position in _categories. While
        // the list is shown, the index is -1, so no flag matches a button that is in the array.
        bool showAccount = _selectedIndex == Array.IndexOf(_categories, AccountButton);
        bool showGeneral = _selectedIndex == Array.IndexOf(_categories, GeneralButton);
        bool showPersonalization = _selectedIndex == Array.IndexOf(_categories, PersonalizationButton);
        bool showWidgets = _selectedIndex == Array.IndexOf(_categories, WidgetsButton);
        bool showAbout = _selectedIndex == Array.IndexOf(_categories, AboutButton);
        bool showConnection = _selectedIndex == Array.IndexOf(_categories, ConnectionButton);
        bool showRepository = _selectedIndex == Array.IndexOf(_categories, RepositoryButton);
        bool showSaves = _selectedIndex == Array.IndexOf(_categories, SavesButton);
        bool showGameDirectory = _selectedIndex == Array.IndexOf(_categories, GameDirectoryButton);
        bool showLaunchParams = _selectedIndex == Array.IndexOf(_categories, LaunchParamsButton);
        bool showPrecompile = _selectedIndex == Array.IndexOf(_categories, PrecompileButton);
        bool showMods = _selectedIndex == Array.IndexOf(_categories, ModsButton);
        bool showUpdates = _selectedIndex == Array.IndexOf(_categories, UpdatesButton);
        bool showWorkshop = _selectedIndex == Array.IndexOf(_categories, WorkshopButton);
        bool showPlugins = _selectedIndex == Array.IndexOf(_categories, PluginsButton);
        AccountScrollViewer.Visibility = showAccount ? Visibility.Visible : Visibility.Collapsed;
        GeneralSettingsScrollViewer.Visibility = showGeneral ? Visibility.Visible : Visibility.Collapsed;
        PersonalizationScrollViewer.Visibility = showPersonalization ? Visibility.Visible : Visibility.Collapsed;
        WidgetsScrollViewer.Visibility = showWidgets ? Visibility.Visible : Visibility.Collapsed;
        AboutScrollViewer.Visibility = showAbout ? Visibility.Visible : Visibility.Collapsed;
        if (showAbout)
        {
            // About people are refreshed whenever this method runs with About selected, not just
            // once.
            RefreshAboutPeople();
        }
        // The empty placeholder is always collapsed here, whichever category is selected.
        EmptyContent.Visibility = Visibility.Collapsed;
        ConnectionSettingsControl.Visibility = showConnection ? Visibility.Visible : Visibility.Collapsed;
        // The Saves category shows RepositorySettingsControl, while the Repository category shows
        // RepositoryManageControl.
        RepositorySettingsControl.Visibility = showSaves ? Visibility.Visible : Visibility.Collapsed;
        RepositoryManageControl.Visibility = showRepository ? Visibility.Visible : Visibility.Collapsed;
        GameDirectoryControl.Visibility = showGameDirectory ? Visibility.Visible : Visibility.Collapsed;
        LaunchParamsControl.Visibility = showLaunchParams ? Visibility.Visible : Visibility.Collapsed;
        PrecompileControl.Visibility = showPrecompile ? Visibility.Visible : Visibility.Collapsed;
        ModsControl.Visibility = showMods ? Visibility.Visible : Visibility.Collapsed;
        if (showMods)
        {
            // OnOpened runs every time visibility is recomputed with Mods selected, including
            // repeated calls for the same selection.
            ModsControl.OnOpened();
        }
        UpdatesPageScrollViewer.Visibility = showUpdates ? Visibility.Visible : Visibility.Collapsed;
        WorkshopControl.Visibility =
            showWorkshop ? Visibility.Visible : Visibility.Collapsed;
        if (showWorkshop)
        {
            WorkshopControl.OnOpened();
        }
        PluginsControl.Visibility =
            showPlugins ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// suppressChildEntrance lets a caller skip child entrance animations even when reduced motion
    /// is off; both cases are merged into reduceChildMotion.
    /// </summary>
    private void UpdateCategoryContent(bool suppressChildEntrance = false)
    {
        UpdateCategoryVisibility();
        bool reduceChildMotion = _reduceMotion || suppressChildEntrance;
        bool showAccount = _selectedIndex == Array.IndexOf(_categories, AccountButton);
        bool showPersonalization = _selectedIndex == Array.IndexOf(_categories, PersonalizationButton);
        bool showWidgets = _selectedIndex == Array.IndexOf(_categories, WidgetsButton);
        bool showAbout = _selectedIndex == Array.IndexOf(_categories, AboutButton);
        bool showGeneral = _selectedIndex == Array.IndexOf(_categories, GeneralButton);
        bool showConnection = _selectedIndex == Array.IndexOf(_categories, ConnectionButton);
        bool showSaves = _selectedIndex == Array.IndexOf(_categories, SavesButton);
        bool showRepository = _selectedIndex == Array.IndexOf(_categories, RepositoryButton);
        bool showGameDirectory = _selectedIndex == Array.IndexOf(_categories, GameDirectoryButton);
        bool showLaunchParams = _selectedIndex == Array.IndexOf(_categories, LaunchParamsButton);
        bool showPrecompile = _selectedIndex == Array.IndexOf(_categories, PrecompileButton);
        bool showUpdates = _selectedIndex == Array.IndexOf(_categories, UpdatesButton);
        // Only one of the two repository controls is activated, and only when its own category is
        // selected.
        if (showSaves)
        {
            RepositorySettingsControl.ShowSection(true, reduceChildMotion);
        }
        else if (showRepository)
        {
            RepositoryManageControl.Activate(reduceChildMotion);
        }

        // The empty-section message and icon are reset on every update, before any
        // section-specific work.
        EmptySectionMessage.Text = string.Empty;
        EmptySectionIcon.Glyph = "\uE839";
        // CancelPendingProbe and CancelPendingRun are called whenever their section is not
        // selected, including while the category list is shown.
        if (!showConnection)
        {
            ConnectionSettingsControl.CancelPendingProbe();
        }
        if (!showPrecompile)
        {
            PrecompileControl.CancelPendingRun();
        }
        if (showAccount)
        {
            RefreshAccountContent();
            // Account content is snapped to its resting state here; its entrance animation comes
            // only from AnimateAccountContent.
            AccountContent.Opacity = 1;
            AccountTranslation.Y = 0;
        }
        if (showGeneral)
        {
            // Scrolling to vertical offset 0 without animation makes a reopened section start at
            // the top.
            GeneralSettingsScrollViewer.ChangeView(null, 0, null, disableAnimation: true);
        }
        if (showWidgets)
        {
            WidgetsScrollViewer.ChangeView(null, 0, null, disableAnimation: true);
            // The widgets page is refreshed before its cards animate, so the entrance plays on
            // current data.
            RefreshWidgetsPage();
            DashboardCardsSettingsControl.AnimateEntrance(reduceChildMotion);
        }
        if (showConnection)
        {
            ConnectionSettingsControl.RefreshFromRuntime();
            // The connection entrance always receives true, whatever reduceChildMotion is.
            ConnectionSettingsControl.AnimateEntrance(true);
        }
        if (showPersonalization)
        {
            PersonalizationScrollViewer.ChangeView(null, 0, null, disableAnimation: true);
            if (reduceChildMotion)
            {
                // Without motion, the appearance storyboard is stopped and dropped, and the
                // content and every card are set to their final opacity and offset.
                _appearanceStoryboard?.Stop();
                _appearanceStoryboard = null;
                PersonalizationContent.Opacity = 1;
                PersonalizationTranslation.Y = 0;
                foreach (Border card in _appearanceCards)
                {
                    card.Opacity = 1;
                }
            }
            else
            {
                AnimateAppearanceCards();
            }
        }
        if (showUpdates)
        {
            UpdatesPageScrollViewer.ChangeView(null, 0, null, disableAnimation: true);
            // UpdateControl is refreshed before its entrance runs, in the same order as the other
            // child controls below.
            UpdateControl.Refresh();
            UpdateControl.AnimateEntrance(reduceChildMotion);
        }
        if (showAbout)
        {
            AboutScrollViewer.ChangeView(null, 0, null, disableAnimation: true);
            if (reduceChildMotion)
            {
                // A running About storyboard is stopped before its end values are set, so it
                // cannot overwrite them on a later frame.
                _aboutStoryboard?.Stop();
                AboutContent.Opacity = 1;
                AboutTranslation.Y = 0;
            }
            else
            {
                AnimateAboutContent();
            }
        }
        if (showGameDirectory)
        {
            GameDirectoryControl.Refresh();
            GameDirectoryControl.AnimateEntrance(reduceChildMotion);
        }
        if (showLaunchParams)
        {
            LaunchParamsControl.Refresh();
            LaunchParamsControl.AnimateEntrance(reduceChildMotion);
        }
        if (showPrecompile)
        {
            PrecompileControl.Refresh();
            PrecompileControl.AnimateEntrance(reduceChildMotion);
        }
        // When the account section is not shown and focus sits on its action button, focus moves
        // to the Account category button so it does not stay on the hidden section.
        if (!showAccount && XamlRoot is { } xamlRootForAccountFocus &&
            FocusManager.GetFocusedElement(xamlRootForAccountFocus) == AccountActionButton)
        {
            _ = AccountButton.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Stops any earlier account entrance first, so two storyboards never animate the same
    /// properties.
    /// </summary>
    private void AnimateAccountContent()
    {
        _accountStoryboard?.Stop();
        if (_reduceMotion)
        {
            AccountContent.Opacity = 1;
            AccountTranslation.Y = 0;
            return;
        }
        // The start state is opaque 0 and 10 px down; the storyboard fades it in over 230 ms and
        // moves it up over 290 ms.
        AccountContent.Opacity = 0;
        AccountTranslation.Y = 10;
        Storyboard storyboard = CreateContentEntrance(AccountContent, AccountTranslation, 230, 290);
        _accountStoryboard = storyboard;
        storyboard.Begin();
    }

    /// <summary>
    /// Follows the same pattern as the account entrance, starting 8 px down with a 220 ms fade and
    /// a 280 ms move.
    /// </summary>
    private void AnimateEmptyContent()
    {
        _emptyStoryboard?.Stop();
        if (_reduceMotion)
        {
            EmptyContent.Opacity = 1;
            EmptyTranslation.Y = 0;
            return;
        }
        EmptyContent.Opacity = 0;
        EmptyTranslation.Y = 8;
        Storyboard storyboard = CreateContentEntrance(EmptyContent, EmptyTranslation, 220, 280);
        _emptyStoryboard = storyboard;
        storyboard.Begin();
    }

    /// <summary>
    /// Builds an unstarted storyboard that fades content to opacity 1 and moves its translation Y
    /// to 0, both with cubic ease-out. Only To values are set, so each animation starts from the
    /// element's current value; callers must set the start opacity and offset first, then begin and
    /// store the storyboard.
    /// </summary>
    private static Storyboard CreateContentEntrance(
        FrameworkElement content,
        TranslateTransform translation,
        int fadeMilliseconds,
        int moveMilliseconds)
    {
        Storyboard storyboard = new();
        DoubleAnimation fade = new()
        {
            To = 1,
            Duration = TimeSpan.FromMilliseconds(fadeMilliseconds),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(fade, content);
        Storyboard.SetTargetProperty(fade, "Opacity");
        storyboard.Children.Add(fade);
        DoubleAnimation move = new()
        {
            To = 0,
            Duration = TimeSpan.FromMilliseconds(moveMilliseconds),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(move, translation);
        Storyboard.SetTargetProperty(move, "Y");
        storyboard.Children.Add(move);
        return storyboard;
    }

    /// <summary>
    /// Repeats the shared entrance pattern inline: a 12 px offset, a 240 ms fade and a 300 ms move.
    /// </summary>
    private void AnimateAboutContent()
    {
        _aboutStoryboard?.Stop();
        if (_reduceMotion)
        {
            AboutContent.Opacity = 1;
            AboutTranslation.Y = 0;
            return;
        }
        AboutContent.Opacity = 0;
        AboutTranslation.Y = 12;
        Storyboard storyboard = new();
        DoubleAnimation fade = new()
        {
            To = 1,
            Duration = TimeSpan.FromMilliseconds(240),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(fade, AboutContent);
        Storyboard.SetTargetProperty(fade, "Opacity");
        storyboard.Children.Add(fade);
        DoubleAnimation move = new()
        {
            To = 0,
            Duration = TimeSpan.FromMilliseconds(300),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(move, AboutTranslation);
        Storyboard.SetTargetProperty(move, "Y");
        storyboard.Children.Add(move);
        _aboutStoryboard = storyboard;
        storyboard.Begin();
    }

    /// <summary>
    /// The appearance storyboard is stopped and cleared first, so an earlier run's Completed
    /// handler fails its reference check.
    /// </summary>
    private void AnimateAppearanceCards()
    {
        _appearanceStoryboard?.Stop();
        _appearanceStoryboard = null;
        if (_reduceMotion)
        {
            PersonalizationContent.Opacity = 1;
            PersonalizationTranslation.Y = 0;
            foreach (Border card in _appearanceCards)
            {
                card.Opacity = 1;
            }
            return;
        }
        PersonalizationContent.Opacity = 0;
        // Container motion is small here, only 6 px with a 180 ms fade and a 240 ms move, because
        // each card adds its own fade.
        PersonalizationTranslation.Y = 6;
        Storyboard storyboard = CreateContentEntrance(
            PersonalizationContent, PersonalizationTranslation, 180, 240);
        for (int index = 0; index < _appearanceCards.Length; index++)
        {
            Border card = _appearanceCards[index];
            card.Opacity = 0;
            // Card delays step by 18 ms and cap at 90 ms: cards 0, 3 and 5 start at 0, 54 and 90
            // ms, and card 8 also starts at 90 ms. Each fade lasts 150 ms, so any number of cards
            // finishes by 240 ms.
            DoubleAnimation fade = new()
            {
                To = 1,
                BeginTime = TimeSpan.FromMilliseconds(Math.Min(index * 18, 90)),
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fade, card);
            Storyboard.SetTargetProperty(fade, "Opacity");
            storyboard.Children.Add(fade);
        }
        // Only the storyboard still held in the field applies final values; one replaced by a
        // later call returns without touching anything.
        storyboard.Completed += (_, _) =>
        {
            if (!ReferenceEquals(_appearanceStoryboard, storyboard))
            {
                return;
            }
            _appearanceStoryboard = null;
            // End values are written directly when the storyboard finishes, so the content and
            // every card rest at opacity 1 and offset 0.
            PersonalizationContent.Opacity = 1;
            PersonalizationTranslation.Y = 0;
            foreach (Border card in _appearanceCards)
            {
                card.Opacity = 1;
            }
        };
        storyboard.Begin();
    }
}
