using System.Runtime.InteropServices;
using static LauncherVI.TrayForegroundNative;

namespace LauncherVI;

/// <summary>
/// The tray icon's right-click menu: start/stop, open, settings and exit, as a Win32 popup menu
/// owned by a hidden window of its own (the main window may be hidden in the tray). The dark or
/// light menu look follows <see cref="IsDark"/>, fixed when the menu is built.
/// </summary>
internal sealed class LauncherTrayMenu : IDisposable
{
    private const int PrimaryId = 1, OpenId = 2, SettingsId = 3, ExitId = 4;
    private const uint MfString = 0x0000, MfSeparator = 0x0800;
    private const uint TpmRightButton = 0x0002, TpmBottomAlign = 0x0020, TpmReturnCommand = 0x0100;

    // uxtheme's SetPreferredAppMode (ordinal 135) and FlushMenuThemes (ordinal 136) switch the
    // process's Win32 menus between the dark and light look.
    [DllImport("uxtheme.dll", EntryPoint = "#135")] private static extern int SetPreferredAppMode(int mode);
    [DllImport("uxtheme.dll", EntryPoint = "#136")] private static extern void FlushMenuThemes();

    private readonly string _open;
    private readonly string _settings;
    private readonly string _exit;
    private readonly Action _toggleAction;
    private readonly Action _openAction;
    private readonly Action _settingsAction;
    private readonly Action _exitAction;
    private readonly WindowProcedure _procedure;
    private readonly nint _window;
    private string _primaryText;
    private bool _showing;
    private bool _disposed;

    internal bool IsDark { get; }

    /// <summary>The glyph of the start/stop entry, a Segoe icon code point.</summary>
    internal string PrimaryGlyph { get; private set; } = string.Empty;

    internal LauncherTrayMenu(bool isDark, string start, string open, string settings, string exit,
        Action toggle, Action openAction, Action settingsAction, Action exitAction)
    {
        IsDark = isDark;
        _primaryText = start;
        _open = open;
        _settings = settings;
        _exit = exit;
        _toggleAction = toggle;
        _openAction = openAction;
        _settingsAction = settingsAction;
        _exitAction = exitAction;
        _procedure = (hwnd, message, wParam, lParam) => DefWindowProcW(hwnd, message, wParam, lParam);
        _window = CreateHiddenWindow("LauncherVI.TrayMenu", _procedure);
        try
        {
            // 2 = force dark, 3 = force light.
            SetPreferredAppMode(isDark ? 2 : 3);
            FlushMenuThemes();
        }
        catch (EntryPointNotFoundException)
        {
            // Older Windows builds: the menu keeps the system look.
        }
    }

    /// <summary>Sets the first entry, which reads start or stop depending on the game.</summary>
    internal void SetPrimary(string glyph, string text)
    {
        PrimaryGlyph = glyph;
        _primaryText = text;
    }

    /// <summary>Opens the menu at the cursor and runs the chosen entry once the menu closes.</summary>
    internal void Show()
    {
        if (_disposed || _showing) return;
        var menu = CreatePopupMenu();
        if (menu == 0) return;
        int chosen;
        _showing = true;
        try
        {
            AppendMenuW(menu, MfString, PrimaryId, _primaryText);
            AppendMenuW(menu, MfString, OpenId, _open);
            AppendMenuW(menu, MfString, SettingsId, _settings);
            AppendMenuW(menu, MfSeparator, 0, null);
            AppendMenuW(menu, MfString, ExitId, _exit);
            GetCursorPos(out var cursor);
            // The owner must be the foreground window, or the menu does not close when the user
            // clicks elsewhere; the posted message afterwards is the documented companion to this.
            SetForegroundWindow(_window);
            chosen = TrackPopupMenuEx(menu, TpmRightButton | TpmBottomAlign | TpmReturnCommand, cursor.X, cursor.Y, _window, 0);
            PostMessageW(_window, WmNull, 0, 0);
        }
        finally
        {
            _showing = false;
            DestroyMenu(menu);
        }
        switch (chosen)
        {
            case PrimaryId: _toggleAction(); break;
            case OpenId: _openAction(); break;
            case SettingsId: _settingsAction(); break;
            case ExitId: _exitAction(); break;
        }
    }

    /// <summary>Closes the menu if it is open.</summary>
    internal void Hide()
    {
        if (_showing) EndMenu();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Hide();
        DestroyWindow(_window);
    }
}
