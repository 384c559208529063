/*
 * Shows notices one at a time by starting a separate host executable for each one and sending it a
 * single JSON line over a new named pipe. Show checks and queues a notice under the lock, and the
 * first caller that finds no drain running starts a background loop that empties the queue in
 * order. For each notice, ShowOneAsync finds the host, starts it with the pipe name and style
 * arguments, waits for it to connect, writes the message and waits for it to exit. Dispose cancels
 * the shared token, drops queued notices and kills the host that is showing.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LauncherVI;

internal sealed class LauncherInfoWindowClient : IDisposable
{
    /// <summary>
    /// Joined to a 32-hex-digit GUID, so every notice gets a pipe name of its own.
    /// </summary>
    private const string SessionPrefix = "DordanixGo.Info.";
    /// <summary>
    /// Guards _pending, _draining, _disposed and _activeProcess.
    /// </summary>
    private readonly object _gate = new();
    private readonly Queue<QueuedNotice> _pending = new();
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// True while a drain loop runs, so at most one loop exists and notices show in the order they
    /// were queued.
    /// </summary>
    private bool _draining;
    private bool _disposed;
    /// <summary>
    /// The host now showing, kept so Dispose can kill it; null between notices.
    /// </summary>
    private Process? _activeProcess;

    internal void Show(
        string title,
        string detail,
        string theme,
        string material,
        string windowStyle,
        string accent)
    {
        // Only title and detail are checked; for example a 300-character title or a null detail is
        // dropped without notice.
        if (string.IsNullOrWhiteSpace(title) ||
            title.Length > 256 ||
            detail is null ||
            detail.Length > 4096)
        {
            return;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _pending.Enqueue(new QueuedNotice(title, detail, theme, material, windowStyle, accent));
            // The running loop will dequeue this item, because it clears _draining under the same
            // lock only when it finds the queue empty.
            if (_draining)
            {
                return;
            }

            _draining = true;
        }

        // Show returns without waiting for the notice to appear.
        _ = Task.Run(DrainAsync);
    }

    private async Task DrainAsync()
    {
        while (true)
        {
            QueuedNotice notice;
            lock (_gate)
            {
                if (_disposed || _pending.Count == 0)
                {
                    _draining = false;
                    break;
                }

                notice = _pending.Dequeue();
            }

            try
            {
                await ShowOneAsync(notice, _shutdown.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
                break;
            }
            catch (Exception error)
            {
                Trace.TraceError("Launcher info host failed: {0}", error.Message);
            }
        }
    }

    private async Task ShowOneAsync(QueuedNotice notice, CancellationToken cancellation)
    {
        var baseDirectory = AppContext.BaseDirectory;
        var executable = Path.Combine(baseDirectory, "LauncherVI.InfoHost.exe");
        // Falls back to an info-host subfolder next to the application.
        if (!File.Exists(executable))
        {
            executable = Path.Combine(baseDirectory, "info-host", "LauncherVI.InfoHost.exe");
        }

        if (!File.Exists(executable))
        {
            throw new FileNotFoundException("Launcher info host is missing.", executable);
        }

        var session = SessionPrefix + Guid.NewGuid().ToString("N");
        // One instance, outbound only, and CurrentUserOnly so only a process of the same user can
        // connect.
        using var pipe = new NamedPipeServerStream(
            session,
            PipeDirection.Out,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = Path.GetDirectoryName(executable)!,
                UseShellExecute = false,
                CreateNoWindow = true,
            },
        };
        // The host receives the pipe name, this process's id, then four --name=value options;
        // ArgumentList quotes each element separately.
        process.StartInfo.ArgumentList.Add(session);
        process.StartInfo.ArgumentList.Add(Environment.ProcessId.ToString(
            global::System.Globalization.CultureInfo.InvariantCulture));
        process.StartInfo.ArgumentList.Add("--theme=" + notice.Theme);
        process.StartInfo.ArgumentList.Add("--material=" + notice.Material);
        process.StartInfo.ArgumentList.Add("--window-style=" + notice.WindowStyle);
        process.StartInfo.ArgumentList.Add("--accent=" + notice.Accent);
        if (!process.Start())
        {
            throw new InvalidOperationException("Launcher info host could not start.");
        }

        // Dispose may have run after Start but could not see this process yet, so it is killed
        // here.
        lock (_gate)
        {
            if (_disposed)
            {
                TryKill(process);
                return;
            }

            _activeProcess = process;
        }

        try
        {
            // Cancels after 8 seconds or on shutdown, whichever comes first.
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            connectTimeout.CancelAfter(TimeSpan.FromSeconds(8));
            await pipe.WaitForConnectionAsync(connectTimeout.Token).ConfigureAwait(false);

            var message = new InfoHostMessage(
                "Notice",
                notice.Title,
                notice.Detail,
                Guid.NewGuid().ToString("N"),
                [],
                IsLocal: true,
                AutoDismiss: true,
                PublishedAt: "",
                Muted: true,
                Theme: notice.Theme,
                Material: notice.Material,
                WindowStyle: notice.WindowStyle,
                Accent: notice.Accent);
            // UTF-8 without a byte order mark; leaveOpen lets disposing the writer flush the line
            // while the pipe stays open.
            using (var writer = new StreamWriter(pipe, new global::System.Text.UTF8Encoding(false),
                bufferSize: 4096, leaveOpen: true))
            {
                await writer.WriteLineAsync(JsonSerializer.Serialize(message)).ConfigureAwait(false);
            }

            using var exitTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            exitTimeout.CancelAfter(TimeSpan.FromSeconds(20));
            // The 20 seconds count from after the message is written.
            await process.WaitForExitAsync(exitTimeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            TryKill(process);
            // If the outer token is not cancelled, one of the two timers fired, so this is
            // reported as a timeout.
            if (!cancellation.IsCancellationRequested)
            {
                throw new TimeoutException("Launcher info host did not close after showing a notification.");
            }

            throw;
        }
        finally
        {
            lock (_gate)
            {
                // Clears the field only if it still refers to this host.
                if (ReferenceEquals(_activeProcess, process))
                {
                    _activeProcess = null;
                }
            }
        }
    }

    /// <summary>
    /// Ignores errors when the process has already exited or cannot be accessed.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // Also ends any child processes the host started.
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (global::System.ComponentModel.Win32Exception)
        {
        }
    }

    public void Dispose()
    {
        Process? process;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Set under the lock so Show and the drain loop see it before taking more work.
            _disposed = true;
            _pending.Clear();
            process = _activeProcess;
        }

        // Wakes any connection or exit wait in ShowOneAsync.
        _shutdown.Cancel();
        if (process is not null)
        {
            TryKill(process);
            try
            {
                // Gives the killed host up to 3 seconds to exit.
                _ = process.WaitForExit(3000);
            }
            catch (InvalidOperationException)
            {
            }
        }

        _shutdown.Dispose();
    }

    /// <summary>
    /// Holds the arguments of one Show call until the loop reaches it.
    /// </summary>
    private sealed record QueuedNotice(
        string Title,
        string Detail,
        string Theme,
        string Material,
        string WindowStyle,
        string Accent);

    /// <summary>
    /// Serialized as one JSON object whose property names match these parameters.
    /// </summary>
    private sealed record InfoHostMessage(
        string Command,
        string Title,
        string Detail,
        string NoticeId,
        string[] Buttons,
        bool IsLocal,
        bool AutoDismiss,
        string PublishedAt,
        bool Muted,
        string Theme,
        string Material,
        string WindowStyle,
        string Accent);
}
