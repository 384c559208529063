/*
 * Reads single log lines from a precompile or pipeline-warm child process and turns them into
 * progress figures. ParseProgress tries a fixed sequence of patterns and returns the first hit as
 * a percentage plus a display message, so the order of its checks decides which reading wins. The
 * other methods each pull out one counter (pipelines made, queued, being made, shaders, file or
 * container counts) for callers that need raw numbers. DescribeExitFailure maps a failed exit to a
 * readable hint. Every method is static and keeps no state, so each line is parsed on its own.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LauncherVI.Engine;

/// <summary>
/// 预编译与管线预热的日志解析：静态、不抛异常、未识别返回 null。
/// </summary>
internal static class LauncherPrecompileParsing
{
    /// <summary>
    /// 解析一行进度：有 <c>file k of N</c> 时优先取括号里的 <c>% of bytes</c>，否则按编号计算；
    /// 其余格式依次回退。
    /// </summary>
    internal static (double Percent, string Message)? ParseProgress(string text)
    {
        // Matched up front but used only when a "file k of N" match also exists; group 1 is the
        // second percentage, so "(40%, 62.5% of bytes)" yields 62.5.
        var bytes = Regex.Match(text, @"\(\s*\d+(?:\.\d+)?\s*%\s*,\s*(\d+(?:\.\d+)?)\s*%\s*of\s+bytes\s*\)", RegexOptions.IgnoreCase);
        var file = Regex.Match(text, @"file\s+(\d+)\s+of\s+(\d+)", RegexOptions.IgnoreCase);
        if (file.Success && int.TryParse(file.Groups[2].Value, out var total) && total > 0)
        {
            // The index only falls back to 0 when the digits overflow int.
            var index = int.TryParse(file.Groups[1].Value, out var n) ? n : 0;
            if (bytes.Success && double.TryParse(bytes.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var fraction))
            {
                return (fraction, $"文件 {index}/{total}（按字节 {Math.Round(fraction)}%）");
            }
            // Without a byte figure, "file 3 of 12" gives 3 * 100 / 12 = 25.
            var filePercent = index * 100.0 / total;
            return (filePercent, $"文件 {index}/{total}（{Math.Round(filePercent)}%）");
        }

        // 没有文件编号时按已翻译数量估算，或按容器编号估算（<= 5%）。
        var translated = Regex.Match(text, @"(\d+)\s+translated", RegexOptions.IgnoreCase);
        // The translated count wins over the container ratio when it is above zero; ParseCounts
        // checks containers first instead.
        var containers = Regex.Match(text, @"(\d+)\s+of\s+(\d+)\s+containers", RegexOptions.IgnoreCase);
        if (translated.Success || containers.Success)
        {
            var count = translated.Success && int.TryParse(translated.Groups[1].Value, out var t) ? t : 0;
            if (count > 0)
            {
                // Ramp with scale 9000 never reaches 100: 9000 translated gives 1 - e^-1, about
                // 63.2%.
                return (Ramp(count, 9000.0) * 100, $"已翻译 {count} 个容器");
            }
            if (containers.Success && int.TryParse(containers.Groups[2].Value, out var totalContainers) && totalContainers > 0)
            {
                var index = int.TryParse(containers.Groups[1].Value, out var c) ? c : 0;
                // Container progress is capped at 5%: "2 of 4 containers" gives 2.5, and an index
                // above the total still gives 5.
                return (Math.Min(5, index * 5.0 / totalContainers), $"容器 {index}/{totalContainers}");
            }
        }

        var shaders = Regex.Match(text, @"(\d+)\s+shaders in the cache", RegexOptions.IgnoreCase);
        if (shaders.Success && int.TryParse(shaders.Groups[1].Value, out var shaderCount))
        {
            // Uses the same scale as the translated count, so 9000 cached shaders also show about
            // 63.2%.
            return (Ramp(shaderCount, 9000.0) * 100, $"{shaderCount} 个着色器已入缓存");
        }

        var soFar = Regex.Match(text, @"(\d+)\s+shaders so far", RegexOptions.IgnoreCase);
        if (soFar.Success && int.TryParse(soFar.Groups[1].Value, out var soFarCount))
        {
            // Scale 18000 makes this climb half as fast: 9000 shaders so far gives 1 - e^-0.5,
            // about 39.3%.
            return (Ramp(soFarCount, 18000.0) * 100, $"{soFarCount} 个着色器");
        }

        // 带分数的阶段头 "prepare step k / N"。
        var step = Regex.Match(text, @"prepare step\s+(\d+)\s*/\s*(\d+)", RegexOptions.IgnoreCase);
        // Checked before the generic ratio; otherwise "prepare step 2 / 5" would be read as 40%
        // instead of 20%.
        if (step.Success && int.TryParse(step.Groups[2].Value, out var stepTotal) && stepTotal > 0)
        {
            // The step index is made zero-based, so "prepare step 1 / 4" reports 0% and shows the
            // step as 1/4.
            var index = int.TryParse(step.Groups[1].Value, out var s) ? s - 1 : 0;
            return (index * 100.0 / stepTotal, $"阶段 {index + 1}/{stepTotal}");
        }

        // 通用的 a/b 分数行。
        var ratio = Regex.Match(text, @"(\d+)\s*/\s*(\d+)");
        // Matches any digits/digits pair, so it must stay after the specific formats; a zero
        // denominator falls through to the phrase checks.
        if (ratio.Success && int.TryParse(ratio.Groups[2].Value, out var ratioTotal) && ratioTotal > 0)
        {
            var index = int.TryParse(ratio.Groups[1].Value, out var n) ? n : 0;
            return (index * 100.0 / ratioTotal, $"{index}/{ratioTotal}");
        }

        // Fixed milestones for phrase-only lines: loaded 10, queued 15, workers started 20, saved
        // 98, done 100.
        if (IsLarpPreloadComplete(text))
        {
            return (100, "管线预热完成");
        }
        if (text.Contains("pipeline warm manifest: loaded", StringComparison.OrdinalIgnoreCase))
        {
            return (10, "已加载管线预热清单");
        }
        if (text.Contains("creations in earlier runs are queued", StringComparison.OrdinalIgnoreCase))
        {
            return (15, "已排入待预热管线");
        }
        if (text.Contains("host pipeline workers: started", StringComparison.OrdinalIgnoreCase))
        {
            return (20, "正在预热管线");
        }
        if (text.Contains("pipeline warm manifest: saved", StringComparison.OrdinalIgnoreCase))
        {
            return (98, "正在保存管线预热清单");
        }

        // Null tells the caller the line carries no progress, so the previous value can stay on
        // screen.
        return null;
    }

    /// <summary>
    /// 管线预热是否已完成：匹配收尾行 <c>pipelines: preload done, leaving</c>
    /// 或 <c>host pipelines: all made</c>。
    /// </summary>
    internal static bool IsLarpPreloadComplete(string text)
    {
        // Either closing phrase alone counts as complete; the match ignores case.
        return text.Contains("pipelines: preload done, leaving", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("host pipelines: all made", StringComparison.OrdinalIgnoreCase);
    }

    internal static int? ParseLarpBeingMade(string text)
    {
        // Commas are stripped and NumberStyles.None is used, so "(1,234 being made)" gives 1234,
        // while a value too large for int gives null.
        var match = Regex.Match(text, @"\(\s*([\d,]+)\s+being\s+made\s*\)", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }
        return int.TryParse(match.Groups[1].Value.Replace(",", string.Empty), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// 排队摘要 <c>listed=N queued=M</c>：返回 <c>listed</c> 与 <c>queued</c> 两个计数。
    /// </summary>
    internal static (int Listed, int Queued)? ParseLarpQueued(string text)
    {
        // The word boundaries keep "unlisted=" or a trailing digit run from matching; both numbers
        // must parse, or the result is null.
        var match = Regex.Match(text, @"\blisted=(\d+)\s+queued=(\d+)\b", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }
        // A count that overflows int makes the whole pair null rather than returning one half.
        return int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var listed) &&
               int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var queued)
            ? (listed, queued)
            : null;
    }

    /// <summary>
    /// 管线预热主循环的进度行，如 <c>3860 of 46157 pipelines, 3542 left (92%)</c>：
    /// 返回已建数、总数、百分比（0–100）和 <c>about N min</c> 的剩余分钟数。
    /// </summary>
    internal static (int Made, int Total, int Percent, int? RemainingMinutes)? ParsePipelines(string text)
    {
        // Strips thousands separators; unparseable text becomes 0, which the total check below
        // rejects.
        static int Digits(string value) => int.TryParse(value.Replace(",", string.Empty), out var n) ? n : 0;

        var match = Regex.Match(text, @"([\d,]+)\s+of\s+([\d,]+)\s+pipelines", RegexOptions.IgnoreCase);
        var longFormat = false;
        if (!match.Success)
        {
            // 退回不带 pipelines 后缀、紧跟耗时的格式（此时不取剩余分钟数）。
            match = Regex.Match(text, @"([\d,]+)\s+of\s+([\d,]+)\s*,\s*\d+(?:\.\d+)?\s*(?:s|secs?|seconds?)\b", RegexOptions.IgnoreCase);
            // The flag marks that the fallback format matched, and it turns off the "about N min"
            // lookup further down.
            longFormat = true;
        }
        if (!match.Success)
        {
            return null;
        }
        var made = Digits(match.Groups[1].Value);
        var total = Digits(match.Groups[2].Value);
        // A zero total returns null, which keeps the division below safe.
        if (total <= 0)
        {
            return null;
        }

        // 优先取日志里的 (N%)，否则按已建数 / 总数计算。
        var pctMatch = Regex.Match(text, @"\((\d+)\s*%\)");
        // A logged "(N%)" anywhere in the line wins; otherwise "3860 of 46157" gives round(8.36) =
        // 8.
        var percent = pctMatch.Success && int.TryParse(pctMatch.Groups[1].Value, out var p)
            ? p
            : (int)Math.Round(made * 100.0 / total);

        int? remaining = null;
        if (!longFormat)
        {
            // The remaining time is only read for the "... pipelines" form; a missing "about N
            // min" leaves it null.
            var etaMatch = Regex.Match(text, @"about\s+(\d+)\s*min", RegexOptions.IgnoreCase);
            if (etaMatch.Success && int.TryParse(etaMatch.Groups[1].Value, out var eta))
            {
                remaining = eta;
            }
        }

        // Clamping keeps a logged figure above 100 or a negative result out of the returned
        // percent.
        return (made, total, Math.Clamp(percent, 0, 100), remaining);
    }

    internal static int? ParseShaderCount(string text)
    {
        // Same pattern as the cache branch of ParseProgress, but returns the raw count.
        var match = Regex.Match(text, @"(\d+)\s+shaders in the cache", RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups[1].Value, out var count) ? count : null;
    }

    /// <summary>编号进度（<c>file k of N</c> 或 <c>k of N containers</c>）；
    /// <c>(index, total)</c> 的 total=0 表示只有已翻译数量、没有总数（<c>N translated</c>）。</summary>
    internal static (int Index, int Total)? ParseCounts(string text)
    {
        // Returns raw counts in the order file, containers, translated; a total of 0 marks the
        // translated-only case.
        var file = Regex.Match(text, @"file\s+(\d+)\s+of\s+(\d+)", RegexOptions.IgnoreCase);
        if (file.Success && int.TryParse(file.Groups[2].Value, out var total) && total > 0)
        {
            return (int.TryParse(file.Groups[1].Value, out var n) ? n : 0, total);
        }

        // A container total of zero falls through to the translated check.
        var containers = Regex.Match(text, @"(\d+)\s+of\s+(\d+)\s+containers", RegexOptions.IgnoreCase);
        if (containers.Success && int.TryParse(containers.Groups[2].Value, out var containerTotal) && containerTotal > 0)
        {
            return (int.TryParse(containers.Groups[1].Value, out var c) ? c : 0, containerTotal);
        }

        // Zero translated counts as no progress and returns null.
        var translated = Regex.Match(text, @"(\d+)\s+translated", RegexOptions.IgnoreCase);
        if (translated.Success && int.TryParse(translated.Groups[1].Value, out var count) && count > 0)
        {
            return (count, 0);
        }
        return null;
    }

    /// <summary>
    /// 预编译进程退出失败时的可读诊断：0xC000007B（无效映像）/ 0xC0000135（缺 DLL）加载器错误，
    /// 或退出码 1 且日志提示缺少管线清单。无命中返回空串。
    /// </summary>
    internal static string DescribeExitFailure(int exitCode, IReadOnlyList<string>? outputLines = null)
    {
        // Casting to uint lets negative ExitCode values match the large unsigned constants of the
        // two loader codes.
        var reason = (uint)exitCode switch
        {
            3221225595 => "预编译进程启动失败（0xC000007B 无效映像）：位数不匹配或缺 DLL，通常是缺 VC++ / MinGW 运行库；请确认位数一致并补装该版本的可选文件",
            3221225781 => "预编译进程缺 DLL 无法启动，通常是缺 VC++ / MinGW 运行库；请补装该版本的可选文件",
            _ => string.Empty
        };
        if (reason.Length > 0)
        {
            return reason;
        }
        // The catalog hint needs both exit code 1 and supplied output lines; a null list skips it.
        if (exitCode == 1 && outputLines is not null &&
            outputLines.Any(line => line.Contains("no recorded pipeline catalog", StringComparison.OrdinalIgnoreCase)))
        {
            return "这个端口要先正常进一次游戏以收集管线清单，才能预编译";
        }
        return string.Empty;
    }

    /// <summary>
    /// Ramp is 0 at count 0 and rises toward 1 without reaching it; scale is the count at which it
    /// reaches about 63%.
    /// </summary>
    private static double Ramp(int count, double scale) => 1 - Math.Exp(-count / scale);
}
