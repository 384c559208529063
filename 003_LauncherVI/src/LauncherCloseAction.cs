namespace LauncherVI;

/// <summary>
/// What the window's close button does; stored by name (lower case) in tray-preferences.json. The
/// values follow the order of the settings pane's choices.
/// </summary>
internal enum LauncherCloseAction
{
    Ask = 0,
    Tray = 1,
    Exit = 2,
}
