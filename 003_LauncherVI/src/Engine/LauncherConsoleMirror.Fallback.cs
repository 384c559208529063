using System.Diagnostics;
using System.IO.Pipes;

namespace LauncherVI.Engine;

internal sealed partial class LauncherConsoleMirror
{
    /// <summary>
    /// Windows Terminal 的管道没连上：放弃 WT 路线，收掉管道和 wt 进程，改用宿主自建的控制台，
    /// 再不行用 cmd。排队的行由 AttachSink 交给新的写入端；两者都起不来时镜像关闭，并报告控制台丢失。
    /// </summary>
    private void FallbackFromTerminal()
    {
        // 同一镜像只回退一次。
        if (Interlocked.Exchange(ref _terminalAbandoned, 1) != 0)
        {
            return;
        }

        Process? terminal;
        NamedPipeServerStream? pipe;
        lock (_gate)
        {
            if (_closed)
            {
                return;
            }
            terminal = _process;
            pipe = _pipe;
            _process = null;
            _pipe = null;
        }

        try
        {
            pipe?.Dispose();
        }
        catch (Exception)
        {
            // 没连上的管道只剩释放这一步
        }
        try
        {
            terminal?.Dispose();
        }
        catch (Exception)
        {
            // wt.exe 只是转交窗口的启动器，释放句柄即可
        }

        if (TryStartWithOwnConsole(_title) || TryStartWithCmd(_title))
        {
            return;
        }

        LauncherLog.Write("launch", "镜像控制台的备用窗口也起不来，日志只写入文件");
        NotifyConsoleLost("备用控制台不可用");
    }
}
