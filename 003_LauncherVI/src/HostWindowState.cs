using LauncherVI.Plugins;

namespace LauncherVI;

/// <summary>
/// The launcher window's foreground and minimised state as plugins see it. MainWindow feeds it from
/// activation (<see cref="SetActive"/>) and from its presenter state (<see cref="SetMinimized"/>);
/// notices go to <see cref="NoticeHandler"/>.
/// </summary>
internal sealed class HostWindowState : IHostWindowState
{
    internal Action<string, string>? NoticeHandler { get; set; }

    public bool IsActive { get; private set; }
    public bool IsMinimized { get; private set; }

    public event EventHandler<bool>? ActiveChanged;
    public event EventHandler<bool>? MinimizedChanged;

    /// <summary>Raises ActiveChanged only when the value really changes.</summary>
    internal void SetActive(bool active)
    {
        if (IsActive == active)
        {
            return;
        }
        IsActive = active;
        ActiveChanged?.Invoke(this, active);
    }

    /// <summary>Raises MinimizedChanged only when the value really changes.</summary>
    internal void SetMinimized(bool minimized)
    {
        if (IsMinimized == minimized)
        {
            return;
        }
        IsMinimized = minimized;
        MinimizedChanged?.Invoke(this, minimized);
    }

    public void ShowNotice(string title, string detail)
        => NoticeHandler?.Invoke(title ?? string.Empty, detail ?? string.Empty);
}

/// <summary>
/// A plugin's view of the window: the current values come from the bridge (the window itself), the
/// change events from the host's <see cref="HostWindowState"/>.
/// </summary>
internal sealed class PluginWindowService : IHostWindowState
{
    private readonly IPluginHostBridge _bridge;
    private readonly IHostWindowState _state;

    internal PluginWindowService(IPluginHostBridge bridge, IHostWindowState state)
    {
        _bridge = bridge;
        _state = state;
    }

    public bool IsActive => _bridge.WindowIsActive;
    public bool IsMinimized => _bridge.WindowIsMinimized;

    public event EventHandler<bool>? ActiveChanged
    {
        add => _state.ActiveChanged += value;
        remove => _state.ActiveChanged -= value;
    }

    public event EventHandler<bool>? MinimizedChanged
    {
        add => _state.MinimizedChanged += value;
        remove => _state.MinimizedChanged -= value;
    }

    public void ShowNotice(string title, string detail)
        => _bridge.ShowNotice(title ?? string.Empty, detail ?? string.Empty);
}
