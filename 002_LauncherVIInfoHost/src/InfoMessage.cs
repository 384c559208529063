/*
 * Describes one notice read as JSON from the pipe; fields missing from the JSON take these
 * defaults, including the appearance settings.
 */
namespace LauncherVI.InfoHost;

internal sealed record InfoMessage(
    string Command,
    string Title = "",
    string Detail = "",
    string NoticeId = "",
    string[]? Buttons = null,
    bool IsLocal = true,
    bool AutoDismiss = true,
    string PublishedAt = "",
    bool Muted = true,
    string Theme = "System",
    string Material = "Mica",
    string WindowStyle = "Windows11",
    string Accent = "#0078D7");
