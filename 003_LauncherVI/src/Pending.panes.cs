// pending: owned by startup (App.xaml.cs) and workshoptheme (LauncherWorkshopStore). Minimal versions so the panes
// compile until the owners' real types land; the lead drops this file at merge.
using LauncherVI.Engine;
using Microsoft.UI.Xaml;

namespace LauncherVI;

// pending: owned by workshoptheme. The real store re-deploys the older build's mods into the new build.
internal static class LauncherWorkshopStore
{
    internal static ModMigrationSummary MigrateModsOnRepoUpgrade(InstalledBuild newBuild)
        => new(0, 0, Array.Empty<string>(), Array.Empty<string>());
}
