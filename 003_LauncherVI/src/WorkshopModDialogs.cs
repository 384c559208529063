/*
 * Builds the WinUI dialogs for the workshop mod flow: a picker that chooses which deployed
 * game-port repositories receive a mod and which existing installs to remove, a dependency
 * confirmation dialog, and a helper that derives a dialog theme from page brushes. The picker
 * splits deployed builds into a recommended group and an "other" group and renders one checkbox
 * per build. Each toggle recomputes an install/uninstall snapshot, and that snapshot sets the
 * primary button's label and enabled state. Every dialog is shown through a wrapper that turns
 * certain show failures into ContentDialogResult.None, so callers see them as a cancel.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LauncherVI.Engine;

namespace LauncherVI;

/// <summary>选择要安装到哪些「已部署」游戏端口仓库；可额外管理/卸载已在其它仓库安装的同一 Mod。</summary>
internal static class WorkshopModDialogs
{
    /// <summary>
    /// Returns a ModRepoPickerResult. Its first flag is set only when the user confirms with the
    /// primary button. Its second flag is set only when the user asks to go deploy a repository.
    /// The two lists are filled only on confirm and are empty arrays otherwise.
    /// </summary>
    internal static async Task<ModRepoPickerResult> ShowRepoPickerDialogAsync(
        XamlRoot root,
        LauncherDialogTheme theme,
        string title,
        string introText,
        IReadOnlyList<ModTargetBuild> deployedBuilds,
        IReadOnlyList<string> recommendedRepos,
        IReadOnlyList<WorkshopInstalledRecord> existingRecords,
        string targetVersion,
        string installLayout,
        string backupNoticeText,
        Func<string, string, string> loc,
        Action<string>? sound = null)
    {
        SolidColorBrush mutedBrush = new(theme.Muted);
        SolidColorBrush titleBrush = new(theme.Title);
        SolidColorBrush accentBrush = new(theme.Accent);
        SolidColorBrush onAccentBrush = new(theme.OnAccent);
        // Item background is a faint overlay: translucent white on dark themes, translucent black
        // on light ones. This way cards stand out without needing a separate theme colour.
        SolidColorBrush itemBackground = new(theme.IsDark
            ? Windows.UI.Color.FromArgb(18, 255, 255, 255)
            : Windows.UI.Color.FromArgb(10, 0, 0, 0));
        SolidColorBrush itemBorder = new(theme.Line);
        CornerRadius corner = new(theme.Rounded ? 6 : 0);

        // With nothing deployed there is nowhere to install, so a short explanation dialog is
        // shown instead. Its primary button means "go deploy", and the method returns without any
        // targets.
        if (deployedBuilds.Count == 0)
        {
            StackPanel need = new() { Spacing = 10, MinWidth = 360 };
            need.Children.Add(new TextBlock
            {
                Text = loc("workshopModNoReposBody", "当前尚未部署任何游戏端口仓库。Mod 需要安装到已部署的仓库目录中，请先前往部署至少一个仓库。"),
                FontSize = 13,
                Foreground = titleBrush,
                TextWrapping = TextWrapping.WrapWholeWords,
                LineHeight = 19
            });
            if (recommendedRepos.Count > 0)
            {
                need.Children.Add(new TextBlock
                {
                    Text = loc("workshopTargetRepos", "适配仓库：") + string.Join(" / ", recommendedRepos),
                    FontSize = 12,
                    Foreground = mutedBrush,
                    TextWrapping = TextWrapping.WrapWholeWords
                });
            }

            LauncherCornerStyle.Sweep(need, theme.Rounded);
            ContentDialog needDialog = LauncherDialog.Create(
                root,
                theme,
                title,
                need,
                loc("workshopModGoDeployRepo", "前往部署仓库"),
                null,
                loc("cancel", "取消"),
                ContentDialogButton.Primary);
            AutomationProperties.SetAutomationId(needDialog, "WorkshopModNoReposDialog");

            ContentDialogResult noRepoResult = await ShowDialogSafeAsync(needDialog).ConfigureAwait(true);
            if (noRepoResult == ContentDialogResult.Primary)
            {
                sound?.Invoke("selected");
                return new ModRepoPickerResult(false, true, Array.Empty<ModTargetBuild>(), Array.Empty<WorkshopInstalledRecord>());
            }

            sound?.Invoke("back");
            return new ModRepoPickerResult(false, false, Array.Empty<ModTargetBuild>(), Array.Empty<WorkshopInstalledRecord>());
        }

        // Matching is case-insensitive. When no recommended repositories are given, every deployed
        // build counts as recommended and otherDeployed stays empty. Example: recommended
        // ["RepoA"] with deployed "repoa" and "RepoB" puts repoa in the recommended list and RepoB
        // in the other list.
        HashSet<string> recommendedSet = new(recommendedRepos, StringComparer.OrdinalIgnoreCase);
        bool hasRecommended = recommendedSet.Count > 0;
        List<ModTargetBuild> recommendedDeployed = [];
        List<ModTargetBuild> otherDeployed = [];
        foreach (ModTargetBuild build in deployedBuilds)
        {
            if (!hasRecommended || recommendedSet.Contains(build.Repo))
            {
                recommendedDeployed.Add(build);
            }
            else
            {
                otherDeployed.Add(build);
            }
        }

        // When the mod is already installed somewhere, default checks mirror the current installs
        // instead of the recommendation. Leaving the defaults alone therefore changes nothing for
        // up-to-date installs.
        bool isManagingExisting = existingRecords.Count > 0;

        StackPanel stack = new() { Spacing = 10, MinWidth = 400 };
        // The checked-state brushes are set on the outer panel's resources, so they reach every
        // checkbox created inside it, including those inside the expander.
        ApplyCheckBoxThemeResources(stack.Resources, accentBrush, onAccentBrush);
        if (!string.IsNullOrWhiteSpace(introText))
        {
            stack.Children.Add(new TextBlock
            {
                Text = introText,
                FontSize = 12.5,
                Foreground = mutedBrush,
                TextWrapping = TextWrapping.WrapWholeWords,
                LineHeight = 18
            });
        }

        if (!string.IsNullOrWhiteSpace(backupNoticeText))
        {
            Border backupNotice = new()
            {
                Background = itemBackground,
                BorderBrush = accentBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = corner,
                Padding = new Thickness(10, 7, 10, 7),
                Child = new TextBlock
                {
                    Text = backupNoticeText,
                    FontSize = 11.5,
                    Foreground = titleBrush,
                    TextWrapping = TextWrapping.WrapWholeWords,
                    LineHeight = 17
                }
            };
            stack.Children.Add(backupNotice);
        }

        // Filled as a side effect of MakeRepoItem, one tuple per rendered checkbox. Event wiring
        // and Snapshot only see items built before they run, which is why the wiring loop comes
        // after all items are created.
        List<(ModTargetBuild Build, WorkshopInstalledRecord? Existing, CheckBox Check)> entries = [];

        // Takes the first record that matches the build. Several builds can match the same record,
        // so one record may appear in more than one entry. Snapshot handles that case by reference
        // identity.
        WorkshopInstalledRecord? RecordFor(ModTargetBuild build) =>
            existingRecords.FirstOrDefault(r => LauncherWorkshopStore.MatchesTargetBuild(r, build));

        Border MakeRepoItem(ModTargetBuild build, bool isRecommended)
        {
            WorkshopInstalledRecord? existing = RecordFor(build);
            bool installed = existing is not null;
            // A build is outdated only when a target version is given and the installed version
            // differs, ignoring case. Example: installed "1.2" with target "1.3" is outdated and
            // shows the "installed v1.2 → update to v1.3" tag in the accent colour.
            bool isOutdated = installed
                              && !string.IsNullOrWhiteSpace(targetVersion)
                              && !string.Equals(existing!.Version, targetVersion, StringComparison.OrdinalIgnoreCase);

            // Recommended builds are pre-checked for a fresh install. When managing existing
            // installs, exactly the already-installed builds are pre-checked.
            bool defaultChecked = isManagingExisting ? installed : isRecommended;

            List<string> subtitleParts = [];
            if (!string.IsNullOrWhiteSpace(build.Version))
            {
                subtitleParts.Add(build.Version);
            }

            // Only one status tag is shown. Outdated wins over disabled, and disabled wins over
            // plain installed.
            if (installed)
            {
                if (isOutdated)
                {
                    subtitleParts.Add(string.Format(
                        CultureInfo.CurrentCulture,
                        loc("workshopModRepoOutdated", "已装 v{0} → 更新至 v{1}"),
                        existing!.Version,
                        targetVersion));
                }
                else if (!existing!.Enabled)
                {
                    subtitleParts.Add(loc("workshopModRepoInstalledDisabled", "已安装（已禁用）"));
                }
                else
                {
                    subtitleParts.Add(loc("workshopModRepoInstalled", "已安装"));
                }
            }

            // The deploy mode comes from the layout and the build's repo and directory. Only the
            // proxy-root and DLL-loader modes add a tag, and any other mode adds nothing.
            ResolvedModDeployMode resolvedMode = LauncherWorkshopStore.ResolveDeployMode(installLayout, build.Repo, build.Directory);
            if (resolvedMode == ResolvedModDeployMode.ProxyRoot)
            {
                subtitleParts.Add(loc("workshopModProxyModeTag", "代理模式（winmm.dll，保护第三方文件）"));
            }
            else if (resolvedMode == ResolvedModDeployMode.DllLoaderDir)
            {
                subtitleParts.Add("DLL_Loader/dlls");
            }

            StackPanel content = new() { Spacing = 2 };
            content.Children.Add(new TextBlock
            {
                Text = build.Repo,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = titleBrush,
                TextWrapping = TextWrapping.WrapWholeWords
            });
            if (subtitleParts.Count > 0)
            {
                content.Children.Add(new TextBlock
                {
                    Text = string.Join(" · ", subtitleParts),
                    FontSize = 11.5,
                    Foreground = isOutdated ? accentBrush : mutedBrush,
                    TextWrapping = TextWrapping.WrapWholeWords
                });
            }

            CheckBox check = new()
            {
                Content = content,
                IsChecked = defaultChecked,
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(8, 2, 0, 2),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // SafeSegment makes the repo name usable inside the automation id. The accessible name
            // keeps the raw repo name.
            AutomationProperties.SetAutomationId(check, "ModTargetRepo_" + LauncherPaths.SafeSegment(build.Repo));
            AutomationProperties.SetName(check, build.Repo);
            // Registers the checkbox before returning so Snapshot can map its state back to the
            // build and any matching record.
            entries.Add((build, existing, check));

            // Builds that already have an install get an accent border, which marks them even
            // inside the collapsed "other" group.
            return new Border
            {
                Background = itemBackground,
                BorderBrush = installed ? accentBrush : itemBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = corner,
                Padding = new Thickness(10, 7, 10, 7),
                Child = check
            };
        }

        StackPanel repoList = new() { Spacing = 8 };

        if (hasRecommended)
        {
            repoList.Children.Add(new TextBlock
            {
                Text = loc("workshopModRecommendedReposHeading", "已部署的适配仓库"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = titleBrush
            });
        }

        // A heading and a list are shown only when there is a recommended set. If none of the
        // recommended repositories is deployed, a hint replaces the list and points to the deploy
        // button or the other group.
        if (recommendedDeployed.Count > 0)
        {
            foreach (ModTargetBuild build in recommendedDeployed)
            {
                repoList.Children.Add(MakeRepoItem(build, true));
            }
        }
        else if (hasRecommended)
        {
            repoList.Children.Add(new TextBlock
            {
                Text = loc("workshopModNoMatchingDeployed", "当前尚未部署官方适配的仓库。可先点击「前往部署仓库」，或在下方「其他已部署仓库」中手动勾选安装。"),
                FontSize = 12,
                Foreground = mutedBrush,
                TextWrapping = TextWrapping.WrapWholeWords
            });
        }

        if (otherDeployed.Count > 0)
        {
            // The expander starts open when any build in it already has an install, or when there
            // are no deployed recommended builds. In either case its checkboxes would otherwise be
            // the hidden but relevant choices.
            bool otherHasInstalled = otherDeployed.Any(b => RecordFor(b) is not null);
            StackPanel otherStack = new() { Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
            foreach (ModTargetBuild build in otherDeployed)
            {
                otherStack.Children.Add(MakeRepoItem(build, false));
            }

            Expander otherExpander = new()
            {
                Header = string.Format(
                    CultureInfo.CurrentCulture,
                    loc("workshopModOtherReposHeading", "其他已部署仓库（{0}）"),
                    otherDeployed.Count),
                Content = otherStack,
                IsExpanded = otherHasInstalled || recommendedDeployed.Count == 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            AutomationProperties.SetAutomationId(otherExpander, "WorkshopModOtherReposExpander");
            repoList.Children.Add(otherExpander);
        }

        ScrollViewer scroll = LauncherDialog.Scroll(repoList, 320);
        scroll.Padding = new Thickness(0, 0, 12, 0);
        stack.Children.Add(scroll);

        LauncherCornerStyle.Sweep(stack, theme.Rounded);
        // The secondary "go deploy" button is offered only when recommended repositories exist but
        // none of them is deployed. The result check after the dialog closes depends on this same
        // flag.
        bool offerSecondaryDeployRepo = hasRecommended && recommendedDeployed.Count == 0;
        string? secondaryButtonLabel = offerSecondaryDeployRepo
            ? loc("workshopModGoDeployRepo", "前往部署仓库")
            : null;
        ContentDialog dialog = LauncherDialog.Create(
            root,
            theme,
            title,
            stack,
            loc("workshopInstall", "安装"),
            secondaryButtonLabel,
            loc("cancel", "取消"),
            ContentDialogButton.Primary);
        // Raises this dialog's maximum width above the default so the two-line repo items fit
        // without heavy wrapping.
        dialog.Resources["ContentDialogMaxWidth"] = 580d;
        AutomationProperties.SetAutomationId(dialog, "WorkshopModRepoPickerDialog");

        // Disables the primary button when the snapshot holds no change and picks a label from the
        // counts. Example: two new installs and one removal give "Apply (install 2 · uninstall
        // 1)". One removal alone gives "Uninstall from 1 repository".
        void UpdatePrimaryButton()
        {
            (List<ModTargetBuild> installTargets, List<WorkshopInstalledRecord> uninstallRecords) = Snapshot();
            dialog.IsPrimaryButtonEnabled = installTargets.Count > 0 || uninstallRecords.Count > 0;
            if (installTargets.Count > 0 && uninstallRecords.Count > 0)
            {
                dialog.PrimaryButtonText = string.Format(
                    CultureInfo.CurrentCulture,
                    loc("workshopModApplyBoth", "应用（安装 {0} · 卸载 {1}）"),
                    installTargets.Count,
                    uninstallRecords.Count);
                return;
            }

            if (installTargets.Count > 0)
            {
                dialog.PrimaryButtonText = string.Format(
                    CultureInfo.CurrentCulture,
                    loc("workshopModInstallCount", "安装到 {0} 个仓库"),
                    installTargets.Count);
                return;
            }

            if (uninstallRecords.Count > 0)
            {
                dialog.PrimaryButtonText = string.Format(
                    CultureInfo.CurrentCulture,
                    loc("workshopModUninstallCount", "从 {0} 个仓库卸载"),
                    uninstallRecords.Count);
                return;
            }

            dialog.PrimaryButtonText = loc("workshopModNoChanges", "无变更");
        }

        void OnCheckChanged(object sender, RoutedEventArgs e)
        {
            sound?.Invoke("toggle");
            UpdatePrimaryButton();
        }

        // Handlers are attached after the initial IsChecked values were set in the initializers.
        // Building the list therefore plays no toggle sound and does not trigger early updates.
        foreach ((ModTargetBuild _, WorkshopInstalledRecord? _, CheckBox check) in entries)
        {
            check.Checked += OnCheckChanged;
            check.Unchecked += OnCheckChanged;
        }

        (List<ModTargetBuild> InstallTargets, List<WorkshopInstalledRecord> UninstallRecords) Snapshot()
        {
            // Turns the current checkbox states into the planned work. Checked builds with no
            // record are installed, and checked builds whose record is outdated are reinstalled.
            // Checked builds that are up to date are left alone. Unchecked builds with a record
            // are uninstalled.
            List<ModTargetBuild> toInstall = [];
            List<WorkshopInstalledRecord> toUninstall = [];
            // The first pass gathers every record whose box is checked, compared by reference. A
            // record shared by several builds is kept when any one of its boxes stays checked.
            // Example: record R matches builds X and Y; with X checked and Y unchecked, R is not
            // uninstalled.
            HashSet<WorkshopInstalledRecord> checkedRecords = new(ReferenceEqualityComparer.Instance);

            foreach ((ModTargetBuild _, WorkshopInstalledRecord? existing, CheckBox check) in entries)
            {
                if (check.IsChecked == true && existing is not null)
                {
                    checkedRecords.Add(existing);
                }
            }

            HashSet<WorkshopInstalledRecord> uninstallQueued = new(ReferenceEqualityComparer.Instance);
            // The second pass adds each uninstall at most once. uninstallQueued.Add returns false
            // for a record that is already queued, so a shared record unchecked on two builds
            // yields a single removal.
            foreach ((ModTargetBuild build, WorkshopInstalledRecord? existing, CheckBox check) in entries)
            {
                if (check.IsChecked == true)
                {
                    if (existing is null)
                    {
                        toInstall.Add(build);
                        continue;
                    }

                    // An up-to-date checked install is skipped. A blank target version also counts
                    // as up to date, so it never triggers a reinstall.
                    if (!string.IsNullOrWhiteSpace(targetVersion)
                        && !string.Equals(existing.Version, targetVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        toInstall.Add(build);
                    }

                    continue;
                }

                if (existing is not null
                    && !checkedRecords.Contains(existing)
                    && uninstallQueued.Add(existing))
                {
                    toUninstall.Add(existing);
                }
            }

            return (toInstall, toUninstall);
        }

        // Called once before showing so the label and enabled state match the default checks from
        // the start.
        UpdatePrimaryButton();

        // Resuming on the UI thread is needed because Snapshot reads CheckBox.IsChecked after the
        // dialog closes.
        ContentDialogResult result = await ShowDialogSafeAsync(dialog).ConfigureAwait(true);
        // The secondary result counts as "go deploy" only when that button was offered. Otherwise
        // it falls through and is treated like a cancel.
        if (result == ContentDialogResult.Secondary && offerSecondaryDeployRepo)
        {
            sound?.Invoke("selected");
            return new ModRepoPickerResult(false, true, Array.Empty<ModTargetBuild>(), Array.Empty<WorkshopInstalledRecord>());
        }

        if (result != ContentDialogResult.Primary)
        {
            sound?.Invoke("back");
            return new ModRepoPickerResult(false, false, Array.Empty<ModTargetBuild>(), Array.Empty<WorkshopInstalledRecord>());
        }

        (List<ModTargetBuild> installTargets, List<WorkshopInstalledRecord> uninstallRecords) = Snapshot();
        // The final snapshot can still be empty only if the button state was bypassed. Callers
        // receive the confirmed flag with whatever lists were computed.
        sound?.Invoke("selected");
        return new ModRepoPickerResult(true, false, installTargets, uninstallRecords);
    }

    /// <summary>
    /// Returns true only when the user presses the primary button. Closing, cancelling or a failed
    /// show returns false.
    /// </summary>
    internal static async Task<bool> ShowDependencyConfirmDialogAsync(
        XamlRoot root,
        LauncherDialogTheme theme,
        WorkshopItem rootItem,
        WorkshopDependencyPlan plan,
        string language,
        Func<string, string, string> loc,
        Action<string>? sound = null)
    {
        SolidColorBrush bodyBrush = new(theme.Title);
        SolidColorBrush mutedBrush = new(theme.Muted);
        SolidColorBrush accentBrush = new(theme.Accent);

        StackPanel stack = new() { Spacing = 8, MinWidth = 360 };
        stack.Children.Add(new TextBlock
        {
            Text = string.Format(
                CultureInfo.CurrentCulture,
                loc("workshopDepIntro", "「{0}」需要以下前置依赖，将按顺序自动安装后再安装本 Mod："),
                rootItem.LocalizedTitle(language)),
            FontSize = 13,
            Foreground = bodyBrush,
            TextWrapping = TextWrapping.WrapWholeWords
        });

        // Lists one bullet per missing dependency in the plan's order, with its id and version.
        foreach (WorkshopItem dependency in plan.MissingDependencies)
        {
            stack.Children.Add(new TextBlock
            {
                Text = $"• {dependency.LocalizedTitle(language)} ({dependency.Id} v{dependency.Version})",
                FontSize = 12.5,
                Foreground = bodyBrush,
                TextWrapping = TextWrapping.WrapWholeWords,
                Margin = new Thickness(6, 0, 0, 0)
            });
        }

        // Dependencies the catalog could not resolve are named in the accent colour. They are not
        // part of the automatic install.
        if (plan.UnresolvedDependencyIds.Count > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = string.Format(
                    CultureInfo.CurrentCulture,
                    loc("workshopDepUnresolved", "注意：目录中未找到以下前置依赖，可能需要手动安装：{0}"),
                    string.Join(", ", plan.UnresolvedDependencyIds)),
                FontSize = 12,
                Foreground = accentBrush,
                TextWrapping = TextWrapping.WrapWholeWords
            });
        }

        if (plan.CycleDetected)
        {
            stack.Children.Add(new TextBlock
            {
                Text = loc("workshopDepCycleWarning", "检测到循环依赖，已自动打破循环按安全顺序安装。"),
                FontSize = 11.5,
                Foreground = mutedBrush,
                TextWrapping = TextWrapping.WrapWholeWords
            });
        }

        LauncherCornerStyle.Sweep(stack, theme.Rounded);
        // When nothing can be installed automatically, for example when there are only unresolved
        // ids or a cycle note, the primary button reads "continue anyway" instead of "install
        // dependencies and continue".
        string primaryText = plan.MissingDependencies.Count > 0
            ? loc("workshopDepInstallAndContinue", "安装前置并继续")
            : loc("workshopDepContinueAnyway", "仍要继续安装");
        ContentDialog dialog = LauncherDialog.Create(
            root,
            theme,
            loc("workshopDepTitle", "需要安装前置依赖"),
            LauncherDialog.Scroll(stack, 300),
            primaryText,
            null,
            loc("cancel", "取消"),
            ContentDialogButton.Primary);
        AutomationProperties.SetAutomationId(dialog, "WorkshopModDependencyDialog");

        ContentDialogResult res = await ShowDialogSafeAsync(dialog).ConfigureAwait(true);
        if (res != ContentDialogResult.Primary)
        {
            sound?.Invoke("back");
            return false;
        }

        sound?.Invoke("selected");
        return true;
    }

    /// <summary>
    /// Reads the card colour from the brush and falls back to a dark default. A card with alpha
    /// below 220 is replaced by an opaque colour: dark when the text colour's luminance is above
    /// 0.5, light otherwise. Example: a half-transparent card with white text becomes the opaque
    /// dark colour. The text brush is passed for two of the theme's colour positions.
    /// </summary>
    internal static LauncherDialogTheme BuildDialogTheme(Brush cardBrush, Brush lineBrush, Brush textBrush, Brush mutedBrush, Brush accentBrush)
    {
        Windows.UI.Color card = LauncherDialogTheme.ColorOf(cardBrush, Windows.UI.Color.FromArgb(255, 28, 30, 38));
        if (card.A < 220)
        {
            card = LauncherDialogTheme.Luminance(LauncherDialogTheme.ColorOf(textBrush, Colors.White)) > 0.5
                ? Windows.UI.Color.FromArgb(255, 28, 30, 38)
                : Windows.UI.Color.FromArgb(255, 248, 249, 252);
        }

        return LauncherDialogTheme.FromBrushes(
            new SolidColorBrush(card),
            lineBrush,
            textBrush,
            textBrush,
            mutedBrush,
            accentBrush,
            LauncherDialogTheme.RoundedFromResources());
    }

    /// <summary>
    /// Shows the dialog and returns None for a COMException with this specific HResult or for an
    /// InvalidOperationException. Callers then treat those failures as a cancel. Any other
    /// exception still propagates.
    /// </summary>
    private static async Task<ContentDialogResult> ShowDialogSafeAsync(ContentDialog dialog)
    {
        try
        {
            return await dialog.ShowAsync();
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x80000019))
        {
            return ContentDialogResult.None;
        }
        catch (InvalidOperationException)
        {
            return ContentDialogResult.None;
        }
    }

    /// <summary>
    /// Overrides only the checked-state fill, stroke and glyph brushes for rest, pointer-over and
    /// pressed. Unchecked and indeterminate states keep their default look.
    /// </summary>
    private static void ApplyCheckBoxThemeResources(ResourceDictionary resources, SolidColorBrush accent, SolidColorBrush onAccent)
    {
        resources["CheckBoxCheckBackgroundFillChecked"] = accent;
        resources["CheckBoxCheckBackgroundFillCheckedPointerOver"] = accent;
        resources["CheckBoxCheckBackgroundFillCheckedPressed"] = accent;
        resources["CheckBoxCheckBackgroundStrokeChecked"] = accent;
        resources["CheckBoxCheckBackgroundStrokeCheckedPointerOver"] = accent;
        resources["CheckBoxCheckBackgroundStrokeCheckedPressed"] = accent;
        resources["CheckBoxCheckGlyphForegroundChecked"] = onAccent;
        resources["CheckBoxCheckGlyphForegroundCheckedPointerOver"] = onAccent;
        resources["CheckBoxCheckGlyphForegroundCheckedPressed"] = onAccent;
    }
}
