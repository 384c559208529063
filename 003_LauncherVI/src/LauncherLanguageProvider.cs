using System.Globalization;

namespace LauncherVI;

/// <summary>The string table in the user's chosen UI language, for panes created before the window hands them one.</summary>
internal static class LauncherLanguageProvider
{
    internal static LauncherText Current => new(CultureInfo.CurrentUICulture, LauncherVI.Engine.LauncherRuntime.Settings.Ui.Language);
}
