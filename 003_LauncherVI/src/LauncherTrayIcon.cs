using System.Runtime.InteropServices;
using static LauncherVI.TrayForegroundNative;

namespace LauncherVI;

/// <summary>
/// The notification-area icon (Shell_NotifyIcon) with its own hidden window for callbacks. A left
/// click shows the launcher, or hides it when it is the foreground window; a right click asks for
/// the menu; the end of the Windows session exits.
/// </summary>
internal sealed class LauncherTrayIcon : IDisposable
{
    private const uint CallbackMessage = WmApp + 1;
    private const uint NimAdd = 0, NimModify = 1, NimDelete = 2;
    private const uint NifMessage = 0x01, NifIcon = 0x02, NifTip = 0x04, NifInfo = 0x10;
    private const uint NiifInfo = 0x01;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint Size;
        public nint Window;
        public uint Id;
        public uint Flags;
        public uint CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags;
        public Guid Item;
        public nint BalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(uint message, ref NotifyIconData data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadImageW(nint instance, string name, uint type, int width, int height, uint flags);

    [DllImport("user32.dll")] private static extern nint LoadIconW(nint instance, nint name);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    private readonly Action _show;
    private readonly Action _hide;
    private readonly Action _exit;
    private readonly Action _menu;
    // Kept in a field: the native window calls back through it for as long as the window lives.
    private readonly WindowProcedure _procedure;
    private readonly uint _taskbarCreated;
    private readonly nint _window;
    private readonly nint _icon;
    private readonly bool _ownsIcon;
    private readonly string _tooltip;
    private bool _disposed;

    /// <summary>Whether the shell accepted the icon; false while Explorer is not running.</summary>
    internal bool IsAttached { get; private set; }

    internal LauncherTrayIcon(string iconPath, string tooltip, Action show, Action hide, Action exit, Action menu)
    {
        _show = show;
        _hide = hide;
        _exit = exit;
        _menu = menu;
        _tooltip = tooltip;
        _procedure = WindowProc;
        // Explorer broadcasts this after it restarts; the icon has to be added again.
        _taskbarCreated = RegisterWindowMessageW("TaskbarCreated");
        const uint ImageIcon = 1, LoadFromFile = 0x10, DefaultSize = 0x40;
        _icon = File.Exists(iconPath) ? LoadImageW(0, iconPath, ImageIcon, 0, 0, LoadFromFile | DefaultSize) : 0;
        _ownsIcon = _icon != 0;
        if (_icon == 0) _icon = LoadIconW(0, 32512); // IDI_APPLICATION
        _window = CreateHiddenWindow("LauncherVI.Tray", _procedure);
        IsAttached = Add();
    }

    private bool Add()
    {
        var data = Data(NifMessage | NifIcon | NifTip);
        return Shell_NotifyIconW(NimAdd, ref data);
    }

    private NotifyIconData Data(uint flags) => new()
    {
        Size = (uint)Marshal.SizeOf<NotifyIconData>(),
        Window = _window,
        Id = 1,
        Flags = flags,
        CallbackMessage = CallbackMessage,
        Icon = _icon,
        Tip = _tooltip,
        Info = string.Empty,
        InfoTitle = string.Empty,
    };

    /// <summary>A balloon notification from the icon; nothing happens when the icon is not attached.</summary>
    internal void Notify(string title, string body)
    {
        if (_disposed || !IsAttached) return;
        var data = Data(NifInfo);
        data.InfoTitle = title.Length > 63 ? title[..63] : title;
        data.Info = body.Length > 255 ? body[..255] : body;
        data.InfoFlags = NiifInfo;
        Shell_NotifyIconW(NimModify, ref data);
    }

    private nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam)
    {
        if (message == CallbackMessage)
        {
            switch ((uint)(lParam & 0xFFFF))
            {
                case WmLButtonUp:
                    if (IsOwnForegroundWindow()) _hide();
                    else _show();
                    break;
                case WmRButtonUp:
                case WmContextMenu:
                    _menu();
                    break;
            }
            return 0;
        }
        if (message == _taskbarCreated && _taskbarCreated != 0)
        {
            IsAttached = Add();
            return 0;
        }
        if (message == WmEndSession && wParam != 0)
        {
            _exit();
            return 0;
        }
        return DefWindowProcW(hwnd, message, wParam, lParam);
    }

    private static bool IsOwnForegroundWindow()
    {
        var foreground = GetForegroundWindow();
        if (foreground == 0 || !IsWindowVisible(foreground)) return false;
        GetWindowThreadProcessId(foreground, out var processId);
        return processId == (uint)Environment.ProcessId;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (IsAttached)
        {
            var data = Data(0);
            Shell_NotifyIconW(NimDelete, ref data);
            IsAttached = false;
        }
        DestroyWindow(_window);
        if (_ownsIcon) DestroyIcon(_icon);
    }
}
