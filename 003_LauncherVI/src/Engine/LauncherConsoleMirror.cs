/*
 * Mirrors every launcher output line into a separate console window. Windows Terminal is tried
 * first and is fed over a named pipe; next comes the host executable in its own console, and then
 * cmd, and both of those are fed through standard input. Start picks the first route that launches
 * a process. Until a writer is attached, Write queues lines, and AttachSink drains that queue in
 * order once the pipe connects or stdin is available. Shared state sits behind _gate. Losing the
 * window, through a failed write or a host exit, becomes at most one ConsoleClosed event, and
 * Dispose suppresses that event for windows it closes itself.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;

namespace LauncherVI.Engine;

//
// 镜像控制台：把启动器的完整输出单开一个窗口实时显示。
//
// Windows Terminal 是首选：启动器开一根命名管道，WT 里跑的宿主实例（LauncherVI console-host）
// 连上之后逐行接收。
//
// 没有 WT 或连不上时回退到宿主自建的控制台（--console-host -），再不行就在 cmd 里跑
// “chcp 65001 >nul & findstr ".*"”，两者都从标准输入接收镜像行。
//
internal sealed partial class LauncherConsoleMirror : IDisposable
{
    /// <summary>
    /// The running process's executable, or LauncherVI.exe in the application base directory when
    /// no process path is available; the Windows Terminal and own-console routes both start this
    /// file again as the console host.
    /// </summary>
    private static string HostPath =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "LauncherVI.exe");

    private int _terminalAbandoned;

    // 启动器先收到控制台被关掉的消息；随后 WT 关闭和结束后的管道关闭会重复说同一件事。
    private int _consoleLost;

    /// <summary>
    /// Guards _pending, _sink, _closed, _disposing and the _process comparison in the exit handler,
    /// because Exited callbacks and the pipe accept run on other threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds lines written before any writer exists, capped at PendingLineLimit.
    /// </summary>
    private readonly Queue<string> _pending = new();
    private string _title = string.Empty;

    // Windows Terminal 的写入端是它开出来的那根命名管道，到达之前的行先排队；
    // shell 回退才是 stdin 管道。
    private Process? _process;
    /// <summary>
    /// The single writer every mirrored line goes through: a pipe writer on the Windows Terminal
    /// route, the child's standard input otherwise; null until attached and again after the console
    /// is lost.
    /// </summary>
    private StreamWriter? _sink;
    private NamedPipeServerStream? _pipe;
    /// <summary>
    /// Once true, Write returns at once and AttachSink refuses any new writer; NotifyConsoleLost
    /// and Dispose both set it.
    /// </summary>
    private bool _closed;

    // Dispose 退出前主动关窗口会让宿主触发同一条 Exited 路径。退出中的自关闭是预期动作，不能再翻译成“用户关了镜像”。
    private bool _disposing;

    private LauncherConsoleMirror()
    {
    }

    internal event Action? ConsoleClosed;

    /// <summary>
    /// The three routes short-circuit, so the first one that starts a process wins. If none does,
    /// the partly set-up instance is disposed and null comes back, so callers must cope with having
    /// no mirror.
    /// </summary>
    internal static LauncherConsoleMirror? Start(string title)
    {
        var mirror = new LauncherConsoleMirror { _title = title };

        if (mirror.TryStartInTerminal(title) || mirror.TryStartWithOwnConsole(title) || mirror.TryStartWithCmd(title))
        {
            return mirror;
        }

        mirror.Dispose();
        return null;
    }

    // WT 路线：先开好管道服务端，再把窗口连同一个宿主实例一起送进 Windows Terminal。
    private bool TryStartInTerminal(string title)
    {
        var hostPath = HostPath;
        var wt = LauncherProcess.SystemTool("wt.exe")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "wt.exe");
        if (!File.Exists(hostPath) || !File.Exists(wt))
        {
            return false;
        }

        try
        {
            // A fresh 32-digit GUID makes the pipe name unique per mirror, so two launchers never
            // reach each other's host.
            var pipeName = "LauncherVI.Mirror." + Guid.NewGuid().ToString("N");
            // Outbound only and limited to one server instance: exactly one host connects, and it
            // only reads.
            _pipe = new NamedPipeServerStream(
                pipeName,
                PipeDirection.Out,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);

            var start = new ProcessStartInfo(wt)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The title is its own argument list entry, so spaces in it need no quoting; the host
            // receives the pipe name as its last argument.
            foreach (var argument in new[] { "-w", "-1", "nt", "--title", title, hostPath, "console-host", pipeName })
            {
                start.ArgumentList.Add(argument);
            }

            _process = Process.Start(start);
            if (_process is null)
            {
                return false;
            }

            // Success is reported as soon as the Windows Terminal process starts, and the
            // connection is awaited in the background while Write queues lines in _pending.
            // WatchHost is not called on this route, so a closed window shows up only as a failed
            // Write.
            _ = AcceptPipeAsync(pipeName);
            return true;
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or IOException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            LauncherLog.Write("console", "用 Windows Terminal 开镜像控制台失败：" + error.Message);
            return false;
        }
    }

    private async Task AcceptPipeAsync(string pipeName)
    {
        var pipe = _pipe;

        try
        {
            // Gives the host TerminalConnectSeconds, five seconds, to connect; when the token
            // fires, the wait ends in the catch below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(TerminalConnectSeconds));
            await pipe!.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);
            // UTF-8 without a byte-order mark. AutoFlush stays off because AttachSink flushes once
            // after draining and Write flushes after every line.
            AttachSink(new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = false });
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException)
        {
            // 窗口已经亮着却说不上话就和没窗口一样：把排着的行交还启动器自己的控制台。
            LauncherLog.Write("console", $"Windows Terminal {TerminalConnectSeconds} 秒内没连上镜像管道（{error.GetType().Name}），改用启动器自带的控制台");
            FallbackFromTerminal();
        }
    }

    private void AttachSink(StreamWriter writer)
    {
        lock (_gate)
        {
            if (_closed || _sink is not null)
            {
                // 镜像已经拆掉或已有写入端时，这条管道不能在这里悄悄复活。
                try
                {
                    writer.Dispose();
                }
                catch (Exception)
                {
                    // 被丢弃的写入端没有保留日志数据的义务
                }
                return;
            }
            _sink = writer;
            // Draining under the same lock Write uses keeps queued lines ahead of any new line, in
            // their original order.
            while (_pending.Count > 0)
            {
                writer.WriteLine(_pending.Dequeue());
            }
            try
            {
                writer.Flush();
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException)
            {
                // 管道刚连上就掉了也不该把排队的启动器调用打断
            }
        }
    }

    private bool TryStartWithOwnConsole(string title)
    {
        var hostPath = HostPath;
        if (!File.Exists(hostPath))
        {
            return false;
        }

        return TryStartWithStandardInput(hostPath, new[] { "--console-host", "-", title });
    }

    private bool TryStartWithCmd(string title)
    {
        var cmd = LauncherProcess.SystemTool("cmd.exe");
        if (cmd is null)
        {
            return false;
        }

        // chcp 65001 switches the console to the UTF-8 code page to match the UTF-8 bytes written
        // to stdin, and findstr ".*" prints each input line until stdin closes.
        return TryStartWithStandardInput(cmd, new[] { "/c", "chcp 65001>nul & findstr \".*\"" });
    }

    private bool TryStartWithStandardInput(string fileName, string[] arguments)
    {
        try
        {
            // Only standard input is redirected; the child's own output goes to the window it
            // creates. The encoding has no byte-order mark, so none precedes the first mirrored
            // line.
            var start = new ProcessStartInfo(fileName)
            {
                UseShellExecute = false,

                // 没有 WT 的备用项自建控制台窗口，从标准输入接收镜像行。
                CreateNoWindow = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = false,
                RedirectStandardError = false,
                StandardInputEncoding = new UTF8Encoding(false)
            };
            foreach (var argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }

            var process = Process.Start(start);
            if (process is null)
            {
                return false;
            }

            // _process is set before WatchHost so the Exited handler's ReferenceEquals check
            // matches this process; attaching the sink then flushes anything queued before the
            // window existed.
            _process = process;
            WatchHost(process);
            AttachSink(process.StandardInput);
            return true;
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            LauncherLog.Write("console", "镜像控制台 " + Path.GetFileName(fileName) + " 起不来：" + error.Message);
            return false;
        }
    }

    internal void Write(string line)
    {
        var consoleLost = false;
        lock (_gate)
        {
            if (_closed)
            {
                return;
            }

            try
            {
                // With no writer yet, lines are queued up to 5000; from the 5001st on, new lines
                // are dropped and the oldest are kept. With a writer, each line is flushed at once
                // so the window follows the log live.
                if (_sink is null)
                {
                    if (_pending.Count < PendingLineLimit)
                    {
                        _pending.Enqueue(line);
                    }
                    return;
                }
                _sink.WriteLine(line);
                _sink.Flush();
            }
            catch (Exception error) when (error is IOException or InvalidOperationException or Win32Exception)
            {
                // 镜像是尽力而为的显示旁路
                _closed = true;
                consoleLost = true;
            }
        }

        // The loss is reported after the lock is released, so ConsoleClosed handlers never run
        // while _gate is held.
        if (consoleLost)
        {
            NotifyConsoleLost("管道断开");
        }
    }

    private void NotifyConsoleLost(string reason)
    {
        // The first report wins, whether it comes from a failed write or from the host exiting,
        // and later ones return here. The flag is consumed even during Dispose, so no event
        // follows a self-initiated close.
        if (Interlocked.Exchange(ref _consoleLost, 1) != 0)
        {
            return;
        }

        lock (_gate)
        {
            // 退出路径自己会关闭镜像；清干净输出端，后续写入立刻变成空操作。
            if (_disposing)
            {
                return;
            }

            _closed = true;
            try
            {
                _sink?.Dispose();
            }
            catch (Exception)
            {
                // 控制台都没了，剩下的就只有丢弃它
            }
            _sink = null;
        }

        LauncherLog.Write("launch", "控制台已关闭，日志继续写入文件（" + reason + "）");
        // Raised on the thread that noticed the loss, which can be a thread-pool thread running
        // the Exited handler.
        ConsoleClosed?.Invoke();
    }

    private void WatchHost(Process process)
    {
        try
        {
            process.EnableRaisingEvents = true;
            // Exited runs on a thread-pool thread; taking _gate here waits out a running Dispose,
            // which by then has already set _disposing.
            process.Exited += (_, _) =>
            {
                bool current;
                lock (_gate)
                {
                    // ReferenceEquals discards the exit of a process that is no longer the current
                    // host.
                    current = !_disposing && !_closed && ReferenceEquals(_process, process);
                }

                // 本实例主动释放宿主也会触发 Exited。只有这条宿主仍是当前镜像、且不是退出中的自关闭，
                // 才翻译成一次用户关闭。
                if (current)
                {
                    NotifyConsoleLost("控制台宿主已退出");
                }
            };
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            // 暂时感知不到退出也不能拖着首次日志或退出；日志写入时会补上当前事实。
        }
    }

    /// <summary>
    /// A second call finds both flags set and returns. A mirror closed only by NotifyConsoleLost
    /// has _disposing still false, so it passes this check and its process is still waited for and
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_closed && _disposing)
            {
                return;
            }

            _disposing = true;
            _closed = true;
            try
            {
                _sink?.Dispose();
            }
            catch (Exception)
            {
                // 关窗口前把输出端收掉的尽力而为动作
            }
            try
            {
                _pipe?.Dispose();
            }
            catch (Exception)
            {
                // 同上
            }

            // Disposing the sink and pipe closes the host's input, so the host gets 1.5 seconds to
            // exit on its own before its whole process tree is killed. The wait runs under _gate,
            // so concurrent Write calls and the Exited handler block until it ends.
            var process = _process;
            if (process is not null)
            {
                try
                {
                    if (!process.HasExited && !process.WaitForExit(1500))
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch (Exception)
                {
                    // 控制台窗口不该关卡掉完整的日志
                }
                finally
                {
                    process.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Bounds memory held while no writer is attached, for example when the terminal never
    /// connects.
    /// </summary>
    private const int PendingLineLimit = 5000;
    private const int TerminalConnectSeconds = 5;
}

/// <summary>
/// Properties can be set only at initialization, though the lists and dictionaries stay mutable;
/// the dictionaries compare keys ordinally, so keys that differ only in case are separate entries.
/// </summary>
internal sealed class LaunchPlan
{
    internal string Exe { get; init; } = string.Empty;
    internal List<string> Args { get; init; } = new();
    internal Dictionary<string, string> Env { get; init; } = new(StringComparer.Ordinal);
    internal Dictionary<string, string> Context { get; init; } = new(StringComparer.Ordinal);
    internal List<string> Notes { get; init; } = new();
    internal string Workdir { get; init; } = string.Empty;
}

/// <summary>
/// Same shape as LaunchPlan without Context, plus CacheDir, a single Notes string and
/// RequireBeforeLaunch, which defaults to false.
/// </summary>
internal sealed class PrecompilePlan
{
    internal string Exe { get; init; } = string.Empty;
    internal List<string> Args { get; init; } = new();
    internal Dictionary<string, string> Env { get; init; } = new(StringComparer.Ordinal);
    internal string Workdir { get; init; } = string.Empty;
    internal string CacheDir { get; init; } = string.Empty;
    internal string Notes { get; init; } = string.Empty;
    internal bool RequireBeforeLaunch { get; init; }
}
