using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;

namespace LauncherVI;

static class ConsoleHostMode
{
    const int StandardOutputHandle = -11;
    const uint FileTypeUnknown = 0;
    static readonly nint InvalidHandle = new(-1);
    static readonly UTF8Encoding Utf8 = new(false);

    internal const string Switch = "--console-host";
    internal const string TerminalSwitch = "console-host";

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint GetConsoleWindow();

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint GetStdHandle(int handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint GetFileType(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool AllocConsole();

    /// <summary>
    /// Only the first argument is checked, ordinally and case-sensitively. Both the dashed and
    /// undashed forms count.
    /// </summary>
    internal static bool IsRequest(string[] args)
    {
        return args.Length > 0
            && (string.Equals(args[0], Switch, StringComparison.Ordinal)
                || string.Equals(args[0], TerminalSwitch, StringComparison.Ordinal));
    }

    /// <summary>
    /// The receiving end of LauncherConsoleMirror: "console-host &lt;pipe&gt;" reads the mirror's
    /// named pipe, "--console-host - &lt;title&gt;" reads standard input. Each line is copied to the
    /// console until the stream ends (0). A pipe that does not connect, or no source, gives 1.
    /// </summary>
    internal static int Run(string[] args)
    {
        if (args.Length < 2) return 1;
        if (OperatingSystem.IsWindows()) EnsureConsole();
        var fromStandardInput = args[1] == "-";
        try
        {
            using var reader = fromStandardInput
                ? new StreamReader(Console.OpenStandardInput(), Utf8, false, 4096)
                : ConnectPipe(args[1]);
            if (OperatingSystem.IsWindows())
            {
                // The console shows the mirrored UTF-8 text as it is.
                Console.OutputEncoding = Utf8;
                if (fromStandardInput && args.Length > 2) Console.Title = args[2];
            }
            using var output = new StreamWriter(Console.OpenStandardOutput(), Utf8) { AutoFlush = true };
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                output.WriteLine(line);
            }
            return 0;
        }
        catch (TimeoutException)
        {
            return 1;
        }
        catch (IOException)
        {
            // The launcher closed its end mid-line, or the console went away: nothing more to copy.
            return 0;
        }
    }

    /// <summary>
    /// A console is allocated only when none is attached and standard output is missing or of
    /// unknown type. Output already redirected to a file or pipe keeps its target.
    /// </summary>
    static void EnsureConsole()
    {
        if (GetConsoleWindow() != nint.Zero) return;
        var stdout = GetStdHandle(StandardOutputHandle);
        if (stdout != nint.Zero && stdout != InvalidHandle && GetFileType(stdout) != FileTypeUnknown) return;
        _ = AllocConsole();
    }

    /// <summary>
    /// Waits up to 10000 ms for the server. On timeout the client is disposed before rethrowing, so
    /// its handle does not outlive the failure.
    /// </summary>
    static StreamReader ConnectPipe(string pipeName)
    {
        var client = new NamedPipeClientStream(
            ".",
            pipeName,
            PipeDirection.In,
            PipeOptions.None);
        try
        {
            client.Connect(10000);
            return new StreamReader(client, Utf8, false, 4096);
        }
        catch (TimeoutException)
        {
            client.Dispose();
            throw;
        }
    }
}
