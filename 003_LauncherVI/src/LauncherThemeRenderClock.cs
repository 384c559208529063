using System.Diagnostics;
using Microsoft.UI.Xaml.Media;

namespace LauncherVI;

/// <summary>Time since the clock started, handed to each frame.</summary>
internal sealed class LauncherThemeRenderTickEventArgs(TimeSpan elapsed) : EventArgs
{
    internal TimeSpan Elapsed { get; } = elapsed;
}

/// <summary>
/// Drives the frame-sequence crossfade: ticks once per composition frame while running, with the
/// time measured from <see cref="Start"/>. Must be used on the UI thread.
/// </summary>
internal sealed class LauncherThemeRenderClock : IDisposable
{
    private readonly Stopwatch _stopwatch = new();
    private bool _disposed;

    internal event EventHandler<LauncherThemeRenderTickEventArgs>? Tick;

    internal bool IsRunning { get; private set; }

    internal void Start()
    {
        if (_disposed) return;
        _stopwatch.Restart();
        if (IsRunning) return;
        IsRunning = true;
        CompositionTarget.Rendering += OnRendering;
    }

    internal void Stop()
    {
        if (!IsRunning) return;
        IsRunning = false;
        _stopwatch.Stop();
        CompositionTarget.Rendering -= OnRendering;
    }

    private void OnRendering(object? sender, object args)
    {
        if (IsRunning)
            Tick?.Invoke(this, new LauncherThemeRenderTickEventArgs(_stopwatch.Elapsed));
    }

    public void Dispose()
    {
        Stop();
        _disposed = true;
        Tick = null;
    }
}
