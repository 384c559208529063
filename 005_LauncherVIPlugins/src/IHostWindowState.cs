namespace LauncherVI.Plugins;

/// <summary>Whether the launcher window is foreground or minimised.</summary>
public interface IHostWindowState
{
    bool IsActive { get; }
    bool IsMinimized { get; }

    /// <summary>
    /// The bool argument carries the new value of IsActive or IsMinimized.
    /// </summary>
    event EventHandler<bool>? ActiveChanged;
    event EventHandler<bool>? MinimizedChanged;

    /// <summary>Pops the launcher's own notice with a title and detail.</summary>
    void ShowNotice(string title, string detail);
}
