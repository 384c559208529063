/*
 * Chooses the most likely launch executable under a folder, reads the PE subsystem of executables,
 * and starts child processes either detached or with their output captured. Find uses a hinted
 * relative path when that file exists and is not the Xbox title executable; otherwise Walk scores
 * every .exe it reaches by file size, name patterns and depth, and the highest score wins.
 * ReadSubsystem keeps one answer per path in a static cache that callers on different threads
 * share under a lock. Both start methods build their start info through LauncherProcess and return
 * the running Process.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace LauncherVI.Engine;

internal static partial class LauncherExe
{
    /// <summary>
    /// Anchored at the start, so only name prefixes count; a matching file is dropped from the
    /// candidates, not merely scored down.
    /// </summary>
    private static readonly Regex SkipName = new(
        "^(unins|setup|install|vc_?redist|dxsetup|dotnet|crashpad|elevate|notification|squirrel)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Unanchored, so the words may appear anywhere in the file name.
    /// </summary>
    private static readonly Regex BoostName = new(
        "(victory|scarlett|gta|larp|leonida|americas|launcher|port|runtime|xenia|emulator|play)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex DemoteName = new(
        "(crash|report|updater|helper|service|benchmark|test|probe|sample)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Anchored at both ends, so only a directory whose whole name matches is skipped.
    /// </summary>
    private static readonly Regex SkipDirectory = new(
        "^(node_modules|\\.git|docs?|src|target|crates|assets|shaders?|sdk)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Keys compare case-insensitively; reads and writes happen only inside CacheGate.
    /// </summary>
    private static readonly Dictionary<string, string> SubsystemCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object CacheGate = new();
    /// <summary>
    /// Subsystem values without an entry here are reported as "unknown".
    /// </summary>
    private static readonly Dictionary<ushort, string> Subsystems = new()
    {
        [0] = "unknown", [1] = "native", [2] = "gui", [3] = "console",
        [5] = "os2", [7] = "posix", [9] = "windows-ce", [10] = "efi",
    };

    internal static string? Find(string dir, string? hintedExe = null)
    {
        if (!string.IsNullOrWhiteSpace(hintedExe))
        {
            // Lets the hint use forward slashes on any platform.
            var hinted = Path.Combine(dir, hintedExe.Replace('/', Path.DirectorySeparatorChar));
            if (!IsXboxTitle(hinted) && File.Exists(hinted))
            {
                return hinted;
            }
        }

        var found = new List<(string path, double score)>();
        Walk(dir, 0, found);
        // OrderByDescending is stable, so among equal scores the executable found first in the
        // walk wins.
        return found.Count == 0
            ? null
            : found.OrderByDescending(candidate => candidate.score).First().path;
    }

    private static void Walk(string dir, int depth, List<(string, double)> into)
    {
        // Depth 0 is the starting folder itself, so five levels are searched in all.
        if (depth > 4)
        {
            return;
        }

        IEnumerable<string> files;
        IEnumerable<string> directories;
        try
        {
            // ToList forces enumeration inside the try, so access errors surface here and not
            // later in the loops.
            files = Directory.EnumerateFiles(dir, "*.exe").ToList();
            directories = Directory.EnumerateDirectories(dir).ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return;
        }

        foreach (var path in files)
        {
            var name = Path.GetFileName(path);
            if (IsXboxTitle(name) || SkipName.IsMatch(name))
            {
                continue;
            }
            // If the length cannot be read, size stays 0 and Math.Max turns that into a log term
            // of 0.
            var size = 0L;
            try
            {
                size = new FileInfo(path).Length;
            }
            catch (IOException)
            {
            }
            // A 10 MB file gives log10(10,000,000) × 4 = 28 and a 1 KB file about 12;
            // "launcher_helper.exe" of 1 MB at the root scores 24 + 20 − 25 + 6 = 25.
            var score = Math.Log10(Math.Max(1, size)) * 4.0;
            if (BoostName.IsMatch(name))
            {
                score += 20;
            }
            if (DemoteName.IsMatch(name))
            {
                score -= 25;
            }
            if (depth == 0)
            {
                score += 6;
            }
            into.Add((path, score));
        }

        foreach (var sub in directories)
        {
            var name = Path.GetFileName(sub);
            // Skipping reparse points keeps the walk out of junctions and symbolic links.
            if (SkipDirectory.IsMatch(name) || ((new DirectoryInfo(sub)).Attributes & FileAttributes.ReparsePoint) != 0)
            {
                continue;
            }
            Walk(sub, depth + 1, into);
        }
    }

    /// <summary>True when the path names the Xbox title executable.</summary>
    internal static bool IsXboxTitle(string path)
    {
        // Only the file name is compared, so a bare name or a full path both work.
        return string.Equals(Path.GetFileName(path), LauncherGameAssets.ScarlettExecutable, StringComparison.OrdinalIgnoreCase);
    }

    internal static string RelativeExe(string portDir, string exe)
    {
        try
        {
            var relative = Path.GetRelativePath(portDir, exe);
            // A relative path starting with ".." means the executable lies outside portDir, so the
            // absolute path is kept instead.
            return relative.StartsWith("..", StringComparison.Ordinal) ? exe : relative;
        }
        catch (ArgumentException)
        {
            return exe;
        }
    }

    /// <summary>
    /// Unreadable or non-PE files come back "unknown", so they count as not GUI.
    /// </summary>
    internal static bool IsGuiExecutable(string path) => ReadSubsystem(path) == "gui";

    /// <summary>
    /// PE 可选头里的 Subsystem 字段，按 <see cref="Subsystems" /> 译成名字；读不到或不是 PE 时为 "unknown"。
    /// 结果按路径缓存。
    /// </summary>
    internal static string ReadSubsystem(string path)
    {
        // Lookup and store take the lock separately, so two threads can both read the same file;
        // the later store overwrites the earlier one.
        lock (CacheGate)
        {
            if (SubsystemCache.TryGetValue(path, out var cached))
            {
                return cached;
            }
        }

        var name = "unknown";
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new BinaryReader(stream);
            // "MZ", then e_lfanew at 0x3C points to "PE\0\0"; the optional header follows the
            // 20-byte file header, and Subsystem sits at offset 68 in it for both PE32 and PE32+.
            if (stream.Length >= 0x40 && reader.ReadUInt16() == 0x5A4D)
            {
                stream.Position = 0x3C;
                var peOffset = reader.ReadInt32();
                // The signature (4 bytes) plus file header (20) gives 24, and the 2-byte field at
                // offset 68 ends at 70, so this ensures the whole read fits.
                if (peOffset > 0 && peOffset + 24 + 70 <= stream.Length)
                {
                    stream.Position = peOffset;
                    if (reader.ReadUInt32() == 0x00004550)
                    {
                        stream.Position = peOffset + 24 + 68;
                        var subsystem = reader.ReadUInt16();
                        name = Subsystems.TryGetValue(subsystem, out var known) ? known : "unknown";
                    }
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            name = "unknown";
        }

        lock (CacheGate)
        {
            // Failures are cached too, so a path that was unreadable keeps reporting "unknown" for
            // the rest of the process.
            SubsystemCache[path] = name;
        }
        return name;
    }

    internal static bool IsScriptWrapper(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // The extension is lowercased first, so ".CMD" and ".Bat" match.
        return extension is ".cmd" or ".bat" or ".ps1";
    }

    internal static Process StartDetached(string fileName, IEnumerable<string> arguments, string workdir, IReadOnlyDictionary<string, string>? environment = null, bool showConsole = false)
    {
        // Nothing is redirected here; showConsole only decides whether the child gets its own
        // console.
        var startInfo = LauncherProcess.StartInfo(fileName, arguments, workdir, environment, redirect: false, nativeConsole: showConsole);
        var process = new Process { StartInfo = startInfo };
        process.Start();
        return process;
    }

    internal static Process StartTracked(string fileName, IEnumerable<string> arguments, string workdir, IReadOnlyDictionary<string, string>? environment, Action<string> sink, bool showConsole = false, Encoding? outputEncoding = null)
    {
        // Output is redirected, and showConsole does not reach the start info; a mirror window is
        // used instead.
        var startInfo = LauncherProcess.StartInfo(fileName, arguments, workdir, environment, redirect: true, encoding: outputEncoding);
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var consoleMirror = showConsole ? LauncherConsoleMirror.Start(Path.GetFileName(fileName)) : null;
        void Pump(string line)
        {
            // Data is null once a stream ends; IsNullOrWhiteSpace drops that along with blank
            // lines.
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }
            consoleMirror?.Write(line);
            sink(line);
        }
        // Stdout and stderr events can fire on different threads, so sink may be called
        // concurrently.
        process.OutputDataReceived += (_, args) => Pump(args.Data!);
        process.ErrorDataReceived += (_, args) => Pump(args.Data!);
        if (consoleMirror is not null)
        {
            consoleMirror.Write("── " + Path.GetFileName(fileName) + " ──");
            consoleMirror.ConsoleClosed += () => LauncherLog.Write("launch", "控制台已关闭，游戏进程继续运行（输出仍写入日志文件）");
            // Exited only fires because EnableRaisingEvents was set above.
            process.Exited += (_, _) => consoleMirror.Dispose();
        }
        process.Start();
        // The asynchronous reads may begin only after Start; the handlers are attached before
        // them, so no lines are missed.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            // Closing stdin gives the child end of input; if stdin is not redirected, the access
            // throws and the error is only logged.
            process.StandardInput.Close();
        }
        catch (Exception error) when (error is InvalidOperationException or IOException)
        {
            LauncherLog.Write("launch", "关闭子进程 stdin 失败：" + error.Message);
        }
        return process;
    }
}
