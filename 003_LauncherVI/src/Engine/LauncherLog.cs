/*
 * Keeps a text log for each run under the data directory's logs folder and reads it back for
 * display. Every write goes through Append, which formats one timestamped line outside the lock.
 * Then, under a single lock, it starts a session on first use or whenever the resolved log path
 * changes, and appends the line. Starting a session rotates the old file to the previous-session
 * name and writes a marker line. Write failures of the caught kinds are kept in two lock-guarded
 * fields instead of being thrown. ReadSessions reads the tails of the previous and current files
 * separately and drops marker lines, and TryParseLevel recovers a line's level from its text.
 */
using System.Globalization;
using System.Text;

namespace LauncherVI.Engine;

/// <summary>日志级别；控制台面板按它筛行。</summary>
internal enum LauncherLogLevel
{
    Info,
    Warn,
    Error
}

/// <summary>上一次与本次启动的日志。</summary>
internal sealed record LauncherLogSessions(LauncherLogSession Previous, LauncherLogSession Current);

/// <summary>
/// 会话日志。每次进程第一次写日志时，上一次的 launcher.log 改名为 launcher.prev.log，
/// 本次从新文件开始。行格式：<c>yyyy-MM-dd HH:mm:ss.fff LEVEL [category] message</c>。
/// 写日志永不抛异常；失败记在 <see cref="LastWriteFailure" /> 与 <see cref="WriteBroken" />。
/// </summary>
internal static class LauncherLog
{
    /// <summary>
    /// Both the writer and TryParseLevel depend on this exact layout. It is 23 characters long, so
    /// the level tag always starts at index 24 of a log line.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
    /// <summary>
    /// Written as the first line of each session file. Readers filter out lines starting with it,
    /// and ReadSessionStart parses the time that follows it.
    /// </summary>
    private const string SessionMarker = "==== session ";
    private static readonly object Gate = new();
    /// <summary>
    /// The log path a session was started for. A different resolved path, such as after the data
    /// directory moves, starts a new session there.
    /// </summary>
    private static string? _sessionFile;
    private static string _lastWriteFailure = string.Empty;
    private static bool _writeBroken;

    internal static string LogFilePath => LauncherPaths.LogFile;

    /// <summary>最近一次写入失败的原因；没失败过为空。</summary>
    internal static string LastWriteFailure
    {
        get { lock (Gate) return _lastWriteFailure; }
    }

    /// <summary>最近一次写入是否失败。下一次写成功后复位。</summary>
    internal static bool WriteBroken
    {
        get { lock (Gate) return _writeBroken; }
    }

    internal static void Write(string category, string message) => Append(LauncherLogLevel.Info, category, message);

    internal static void Warn(string category, string message) => Append(LauncherLogLevel.Warn, category, message);

    internal static void Error(string category, string message) => Append(LauncherLogLevel.Error, category, message);

    /// <summary>写一行探测日志并报告是否写得进去。</summary>
    internal static bool VerifyWritable(string reason)
    {
        Append(LauncherLogLevel.Info, "log", "写入检查：" + reason);
        return !WriteBroken;
    }

    private static void Append(LauncherLogLevel level, string category, string message)
    {
        // Any line-break form in the message becomes \n plus four spaces, so continuation lines
        // are indented and TryParseLevel returns false for them. Example: "a\r\nb" becomes "a\n
        // b".
        var line = DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture) + " "
            + LevelTag(level) + " [" + category + "] "
            + (message ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\n    ");
        lock (Gate)
        {
            try
            {
                var file = LauncherPaths.LogFile;
                // Compared against the path resolved right now, so a migrated data directory gets
                // its own rotation and marker.
                if (!string.Equals(_sessionFile, file, StringComparison.Ordinal))
                {
                    StartSession(file);
                }
                File.AppendAllText(file, line + Environment.NewLine, Utf8);
                // Success clears the broken flag but leaves _lastWriteFailure holding the previous
                // reason.
                _writeBroken = false;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // Only these exception types are swallowed; others escape Write. StartSession runs
                // inside the same try, so a failed rotation or marker write lands here too and
                // leaves _sessionFile unchanged, which makes the next write try the session start
                // again.
                _writeBroken = true;
                _lastWriteFailure = e.GetType().Name + ": " + e.Message;
            }
        }
    }

    /// <summary>
    /// No byte-order mark is written, but ReadSession still strips a leading U+FEFF.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>调用方持有 Gate。</summary>
    private static void StartSession(string file)
    {
        var dir = Path.GetDirectoryName(file)!;
        // Creating the directory first lets the very first write succeed on a fresh data
        // directory.
        Directory.CreateDirectory(dir);
        if (File.Exists(file))
        {
            // Overwrites any earlier previous-session file, so only one earlier session is kept.
            File.Move(file, LauncherPaths.PreviousLogFile, true);
        }
        var now = DateTime.Now;
        // Starts the file fresh with the marker, the round-trip ("o") start time and the process
        // id, which ReadSessionStart later parses.
        File.WriteAllText(
            file,
            SessionMarker + now.ToString("o", CultureInfo.InvariantCulture) + " pid=" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + Environment.NewLine,
            Utf8);
        // Set last, so a throw in any earlier step leaves the session unstarted for the next call.
        _sessionFile = file;
    }

    private static string LevelTag(LauncherLogLevel level) => level switch
    {
        LauncherLogLevel.Warn => "WARN",
        LauncherLogLevel.Error => "ERROR",
        _ => "INFO"
    };

    /// <summary>行首时间戳之后的第一个词是级别标签时解析出来。</summary>
    internal static bool TryParseLevel(string line, out LauncherLogLevel level)
    {
        level = LauncherLogLevel.Info;
        // The line must be longer than 24 characters and begin with a timestamp in TimeFormat.
        // Continuation lines and the marker line fail here.
        if (string.IsNullOrEmpty(line) || line.Length <= TimeFormat.Length + 1
            || !DateTime.TryParseExact(line.AsSpan(0, TimeFormat.Length), TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            return false;
        }
        var rest = line.AsSpan(TimeFormat.Length + 1);
        var space = rest.IndexOf(' ');
        // The word is the text up to the next space. For "<timestamp> WARN [paths] x" it is
        // "WARN", and the match ignores case.
        var word = space < 0 ? rest : rest[..space];
        if (word.Equals("INFO", StringComparison.OrdinalIgnoreCase))
        {
            level = LauncherLogLevel.Info;
            return true;
        }
        if (word.Equals("WARN", StringComparison.OrdinalIgnoreCase))
        {
            level = LauncherLogLevel.Warn;
            return true;
        }
        if (word.Equals("ERROR", StringComparison.OrdinalIgnoreCase))
        {
            level = LauncherLogLevel.Error;
            return true;
        }
        return false;
    }

    /// <summary>
    /// 读上一次与本次会话的日志尾部：每份最多 maxBytes 字节、maxLines 行；截掉过内容时 Truncated 为 true。
    /// </summary>
    internal static LauncherLogSessions ReadSessions(int maxLines, int maxBytes)
    {
        // Each file is read separately and gets its own byte and line budget.
        return new LauncherLogSessions(
            ReadSession(LauncherPaths.PreviousLogFile, maxLines, maxBytes),
            ReadSession(LauncherPaths.LogFile, maxLines, maxBytes));
    }

    private static LauncherLogSession ReadSession(string path, int maxLines, int maxBytes)
    {
        if (!File.Exists(path))
        {
            // A missing file yields an empty, untruncated session with DateTime.MinValue as its
            // time.
            return new LauncherLogSession(DateTime.MinValue, path, Array.Empty<string>(), false);
        }
        byte[] bytes;
        bool truncated;
        DateTime at;
        // Sharing ReadWrite and Delete lets this reader open the file while it is being appended
        // to or renamed.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // Reads up to the first 128 bytes to find the marker time, and falls back to the
            // file's last write time. The Seek below resets the position this read moves.
            at = ReadSessionStart(stream) ?? File.GetLastWriteTime(path);
            var length = stream.Length;
            // take is the file length capped at maxBytes, with a negative maxBytes treated as 0.
            // Example: a 10,000-byte file with maxBytes 4096 gives take 4096 and truncated true,
            // and reading starts at offset 5904.
            var take = (int)Math.Min(length, Math.Max(0, maxBytes));
            truncated = take < length;
            stream.Seek(length - take, SeekOrigin.Begin);
            bytes = new byte[take];
            stream.ReadExactly(bytes);
        }
        // A cut inside a multi-byte character only damages the first decoded line, which the
        // truncation step below drops.
        var lines = Utf8.GetString(bytes).TrimStart('\uFEFF').Split('\n').Select(line => line.TrimEnd('\r')).ToList();
        // 从中间截断时第一行是残行，丢掉。
        if (truncated && lines.Count > 0)
        {
            lines.RemoveAt(0);
        }
        // The final newline leaves an empty last element; removing it avoids a blank row.
        if (lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }
        // Markers are removed before the line cap is applied, so they never count toward maxLines.
        lines.RemoveAll(line => line.StartsWith(SessionMarker, StringComparison.Ordinal));
        if (lines.Count > maxLines)
        {
            // Keeps the newest lines. Example: 250 lines with maxLines 200 drops the first 50. A
            // negative maxLines removes every line.
            lines.RemoveRange(0, lines.Count - Math.Max(0, maxLines));
            truncated = true;
        }
        return new LauncherLogSession(at, path, lines, truncated);
    }

    private static DateTime? ReadSessionStart(FileStream stream)
    {
        var head = new byte[128];
        var read = stream.Read(head, 0, head.Length);
        var text = Utf8.GetString(head, 0, read);
        if (!text.StartsWith(SessionMarker, StringComparison.Ordinal))
        {
            return null;
        }
        // Takes the token up to the first space or newline after the marker, which is the
        // round-trip time. An unparsable token gives null, so the caller falls back to the file
        // time.
        var stamp = text.Substring(SessionMarker.Length).Split(' ', '\n')[0];
        return DateTime.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : null;
    }
}
