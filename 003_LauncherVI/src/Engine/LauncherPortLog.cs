/*
 * Reads the game's own logs and turns what it finds into short, readable notes about damaged game
 * files and crash points. Scan picks the newest non-launcher .log in the log directory written
 * since a given time, reads only its tail through ReadTail, and hands that text to Describe, which
 * matches a damaged-file line, counts the failed reads for that file and matches a first-chance
 * fault. ParseGameCrashEvidence works separately on crashes-log text: it splits the text into
 * records at each unix-time header and walks them from newest to oldest until a cutoff. When there
 * are no headers, it searches the whole text from the end instead. The only shared state is the
 * static compiled patterns, which are never changed.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace LauncherVI.Engine;

/// <summary>
/// 从游戏自己写的日志里找这次运行留下的证据:损坏的游戏文件、崩溃点,说成人能带走的话。
/// </summary>
internal static class LauncherPortLog
{
    /// <summary>日志文件名和从它尾部整理出来的那段说明。</summary>
    internal readonly record struct Evidence(string File, string Report);

    /// <summary>在日志目录里挑 <paramref name="sinceUtc"/> 之后写过的、最新的一份非启动器日志,
    /// 读它的尾部并说成一句话;目录读不了、没有合适的日志或认不出来时返回 null。</summary>
    internal static Evidence? Scan(DateTime sinceUtc)
    {
        var logDir = LauncherPaths.LogDir;
        FileInfo? chosen = null;
        try
        {
            if (!Directory.Exists(logDir)) return null;
            foreach (var path in Directory.EnumerateFiles(logDir, "*.log"))
            {
                var info = new FileInfo(path);
                // Skips the launcher's own logs. A file written exactly at sinceUtc still counts,
                // because only strictly older files are skipped.
                if (IsLauncherLog(info.Name) || info.LastWriteTimeUtc < sinceUtc) continue;
                // The comparison is strict, so when two files have the same write time, the one
                // enumerated first is kept.
                if (chosen is null || info.LastWriteTimeUtc > chosen.LastWriteTimeUtc) chosen = info;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        if (chosen is null) return null;

        // Describe returns an empty string when it recognizes nothing, and that becomes null here
        // rather than an empty report.
        var text = Describe(ReadTail(chosen.FullName));
        return text.Length > 0 ? new Evidence(chosen.Name, text) : null;
    }

    /// <summary>
    /// The lazy run that excludes line breaks keeps file= and offset= on the same line as the
    /// damage message; the offset must be decimal digits.
    /// </summary>
    private static readonly Regex Damaged = new(
        "a game file looks damaged:[^\\r\\n]*?file=\"(?<file>[^\"]+)\" offset=(?<offset>\\d+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex FailedRead = new(
        "request failed:[^\\r\\n]*", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The module group stops at whitespace or '+', so "x.dll+0x1a" gives module "x.dll" and offset
    /// "1a".
    /// </summary>
    private static readonly Regex Fault = new(
        "first-chance exception 0x(?<code>[0-9a-fA-F]+) at (?<module>[^\\s+]+)\\+0x(?<offset>[0-9a-fA-F]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary><c>*_crashes.log</c> 里的事故行(<c>unhandled exception 0x… at …</c>)、栈顶帧(<c>#0</c>)和记录头(<c>unix time …, process …</c>)。</summary>
    private static readonly Regex CrashesLogException = new(
        @"unhandled exception\s+(0x[0-9A-Fa-f]+)\s+at\s+(\S+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex CrashesLogTopFrame = new(
        @"^\s*#0\s+(\S+)", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The header must fill a whole line. Its start positions are the boundaries that
    /// ParseGameCrashEvidence uses to cut the text into records.
    /// </summary>
    private static readonly Regex CrashesLogRecord = new(
        @"^unix time\s+(\d+)\s*,\s*process\s+\d+\s*$", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>把一段日志尾部里游戏自己登的损坏文件和崩溃点说成人能带走的话;认不出来返回空串。</summary>
    internal static string Describe(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        var lines = new List<string>(2);
        var damaged = Damaged.Match(text);
        if (damaged.Success)
        {
            var file = damaged.Groups["file"].Value;
            var name = ShortName(file);
            long offset = 0;
            // The regex already guarantees digits, but a value too large for long fails to parse,
            // and then the raw digits are shown. For example, 1234567 is shown as "1,234,567".
            var position = long.TryParse(damaged.Groups["offset"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out offset)
                ? offset.ToString("N0", CultureInfo.InvariantCulture) : damaged.Groups["offset"].Value;
            // Only "request failed" lines that mention this exact path are counted. A count of 3
            // gives the numbered wording, while 0 or 1 gives the generic wording.
            var reads = CountFailedReads(text, file);
            var count = reads > 1 ? $"，{reads} 个压缩块解不开" : "，压缩块解不开";
            lines.Add($"游戏文件有损坏：{name}（偏移 {position}{count}）");
            lines.Add("建议校验游戏副本，或重新获取这个文件");
        }

        var fault = Fault.Match(text);
        if (fault.Success)
        {
            // 模块只留文件名,路径对看报告的人没有用.
            var module = ShortName(fault.Groups["module"].Value);
            lines.Add("崩溃点：" + module + "+0x" + fault.Groups["offset"].Value);
        }

        // The result has at most three lines: two from the damaged file and one from the fault.
        return string.Join("\n", lines);
    }

    /// <summary>从 <c>*_crashes.log</c> 的文本里取事故摘要(<c>代码 at 位置</c>)和它后面的栈顶帧。
    /// 有记录头时从最新的记录往回找,早于 <paramref name="sinceLocal"/> 前 5 秒的记录不再看;
    /// 没有记录头时在全文里找最后一个事故。</summary>
    /// <returns>(事故摘要, 栈顶帧);都认不出来就返回 ("","")</returns>
    internal static (string Summary, string Source) ParseGameCrashEvidence(string? text, DateTime? sinceLocal = null)
    {
        if (string.IsNullOrEmpty(text)) return (string.Empty, string.Empty);

        var since = long.MinValue;
        if (sinceLocal is { } local)
        {
            // Moves the cutoff 5 seconds earlier. A local start of 12:00:10 keeps records stamped
            // 12:00:05 and later. Extreme dates throw here, and the code then falls back to no
            // cutoff.
            try { since = new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local)).ToUnixTimeSeconds() - 5; }
            catch (ArgumentOutOfRangeException) { since = long.MinValue; }
        }

        var records = CrashesLogRecord.Matches(text);
        if (records.Count > 0)
        {
            // Walks records newest first. The loop stops at the first record older than the
            // cutoff, so any older records before it are never examined.
            for (var i = records.Count - 1; i >= 0; i--)
            {
                // A timestamp that does not fit in a long is skipped instead of ending the search.
                if (!long.TryParse(records[i].Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out var t)) continue;
                if (t < since) break;
                var start = records[i].Index;
                // Each record runs from its own header to the next header, or to the end of the
                // text for the last one.
                var end = i + 1 < records.Count ? records[i + 1].Index : text.Length;
                var (summary, source) = ParseGameCrashBlock(text.Substring(start, end - start));
                if (summary.Length > 0) return (summary, source);
            }
            // When headers exist but no recent record holds an exception, nothing is returned, and
            // the whole-text fallback is not used.
            return (string.Empty, string.Empty);
        }

        // 没有记录头:按整段文本找.
        return ParseNewestInWholeText(text);
    }

    /// <summary>从后往前找全文最后一个事故和它后面的栈顶帧;没有事故时只返回最后一个栈顶帧。</summary>
    private static (string Summary, string Source) ParseNewestInWholeText(string text)
    {
        // Builds a right-to-left copy of the exception pattern so the first match it finds is the
        // last one in the text.
        var rightToLeft = new Regex(CrashesLogException.ToString(), RegexOptions.RightToLeft | RegexOptions.CultureInvariant);
        var match = rightToLeft.Match(text);
        if (match.Success)
        {
            var summary = match.Groups[1].Value + " at " + match.Groups[2].Value;
            // Takes the first #0 frame at or after the exception's position.
            var frame = CrashesLogTopFrame.Match(text, match.Index);
            return (summary, frame.Success ? frame.Groups[1].Value : string.Empty);
        }

        // With no exception line, only the last #0 frame in the text is returned, and the summary
        // stays empty.
        var last = new Regex(CrashesLogTopFrame.ToString(),
            RegexOptions.Multiline | RegexOptions.RightToLeft | RegexOptions.CultureInvariant).Match(text);
        return (string.Empty, last.Success ? last.Groups[1].Value : string.Empty);
    }

    /// <summary>解一条记录件自己那截文本里的第一个事故；把栈顶的一帧（#0）接到它后面.</summary>
    private static (string Summary, string Source) ParseGameCrashBlock(string block)
    {
        var exception = CrashesLogException.Match(block);
        if (!exception.Success) return (string.Empty, string.Empty);

        var summary = exception.Groups[1].Value + " at " + exception.Groups[2].Value;
        var frame = CrashesLogTopFrame.Match(block, exception.Index);
        return (summary, frame.Success ? frame.Groups[1].Value : string.Empty);
    }

    private static bool IsLauncherLog(string name) =>
        name.Equals("launcher.log", StringComparison.OrdinalIgnoreCase)
        || name.Equals("launcherlog_old.txt", StringComparison.OrdinalIgnoreCase);

    private static string ShortName(string path)
    {
        // Turning backslashes into '/' lets GetFileName split Windows-style paths as well as
        // others. A path ending in a separator yields an empty name, so the full path is kept.
        var name = Path.GetFileName(path.Replace('\\', '/'));
        return name.Length > 0 ? name : path;
    }

    private static int CountFailedReads(string text, string path)
    {
        var count = 0;
        foreach (Match match in FailedRead.Matches(text))
            if (match.Value.Contains(path, StringComparison.Ordinal)) count++;
        return count;
    }

    /// <summary>只读日志最后 512 KB;读不了返回空串。</summary>
    private static string ReadTail(string path)
    {
        try
        {
            // FileShare.ReadWrite allows reading while the game still has the log open for
            // writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Files under 512 KB are read whole. Longer files are read from a byte offset, so the
            // first line read may be partial.
            var length = Math.Max(0, stream.Length - 512 * 1024);
            stream.Seek(length, SeekOrigin.Begin);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return string.Empty; }
    }
}
