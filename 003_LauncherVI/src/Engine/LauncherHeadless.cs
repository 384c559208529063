/*
 * Works out how to run a port's game without its window, and only ever reads from the port.
 * DetectAsync tries three routes in order and the first one that yields a plan wins: a known entry
 * chosen by the port folder's name, then the port's main exe, then the top-ranked files from
 * FindCandidates. Each exe is checked by running it with --help through ProbeHelpAsync. If that
 * run is skipped because the exe is a GUI program, ImageHelp scrapes a Usage: block from its bytes
 * instead, and PlanFromHelp turns either text into an argument list. A probe counter shared inside
 * DetectAsync caps how many programs get launched.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace LauncherVI.Engine;

/// <summary>
/// 无界面启动探针。
///
/// 有的端口主程序只是一个自带界面的外壳，真正能无界面运行游戏的是目录里另外的命令行入口。
///
/// 本类在端口目录中寻找这样的入口（runtime\…-Runtime.exe、
/// <c>leonida.exe run</c>、<c>XSEmu.exe</c>、<c>victory play</c> 都属于此列），
/// 并给出运行它的参数写法。
///
/// 一切探测都只读：读取 <c>--help</c> 的输出或二进制里的帮助段，从不写入端口目录。
/// </summary>
internal static class LauncherHeadless
{
    /// <summary>
    /// Default time limit for one --help run; ProbeHelpAsync uses it when the caller passes no
    /// timeout.
    /// </summary>
    private const int ProbeTimeoutMs = 6000;
    /// <summary>
    /// Cap on exe launches in one DetectAsync call. Only probes that actually start a process
    /// count, and once the cap is reached scripts are no longer taken either.
    /// </summary>
    private const int MaxProbes = 5;
    /// <summary>
    /// Upper bound on help text kept, both for process output and for a block scraped from a
    /// binary.
    /// </summary>
    private const int MaxHelpChars = 8_000;
    /// <summary>
    /// ImageHelp reads at most the first 8 MiB of a file, so a Usage: block placed later is never
    /// found.
    /// </summary>
    private const int MaxImageBytes = 8 * 1024 * 1024;

    /// <summary>一个端口里常见、却从来不是游戏入口的工具。</summary>
    private static readonly Regex CandidateSkip = new(
        "unins|setup|install|crash|report|vc_?redist|dxsetup|updater?|elevate|notification",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Folders FindCandidates never descends into, compared without regard to case.
    /// </summary>
    private static readonly HashSet<string> DirectorySkip = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", "target", "obj", "bin64", "debug", "pdb"
    };

    /// <summary>
    /// 命中端口名时的已知静默入口。顺序决定优先级：更具体的写法排在前面。
    /// </summary>
    private static readonly (Regex Name, string Exe, string[] Args, string Note)[] Known =
    [
        (
            new Regex("scarlettport", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            "runtime/ScarlettPort-Runtime.exe",
            ["run", "{gameExe}", "--execute"],
            "ScarlettPort.exe 只是窗口，runtime/ScarlettPort-Runtime.exe 才能无界面运行"
        ),
        (
            new Regex("leonida", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            "leonida/leonida.exe",
            ["run", "{gameExe}", "--execute"],
            "leonida.exe run <exe> --execute"
        ),
        (
            new Regex("xsemu", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            "XSEmu.exe",
            ["run", "{gameExe}", "--execute"],
            "XSEmu 自带命令行运行器"
        ),
        (
            new Regex("percyscarlett", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            "PercyScarlett-runtime/victory.exe",
            ["play", "{gameExe}"],
            "PercyScarlett 的运行时是 victory 同源 CLI"
        ),
        (
            new Regex("victory|cool[_-]?fox|victory-nvidia", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            "victory.exe",
            ["play", "{gameExe}"],
            "victory play <exe>"
        )
    ];

    /// <summary>
    /// 探测一个 exe 支持哪些命令行。<strong>只读</strong>：不创作文件。
    /// 对明显是图形界面的程序（见 <see cref="LauncherExe.IsGuiExecutable"/>）一律跳过——
    /// 那样的程序可能根本不把参数当回事，甚至会真的弹出窗口。
    /// </summary>
    internal static async Task<HelpProbe> ProbeHelpAsync(
        string exe,
        CancellationToken cancellation = default,
        TimeSpan? timeout = null,
        IEnumerable<string>? args = null)
    {
        // The GUI check only applies to names ending in .exe. The probe is marked Skipped so
        // DetectAsync can fall back to ImageHelp instead of launching the program.
        if (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && LauncherExe.IsGuiExecutable(exe))
        {
            return new HelpProbe { Ok = false, Error = "gui", Skipped = true };
        }

        // 默认只传 --help；传入 args 时改用调用方给的那组参数，运行一次。
        var candidates = (args ?? new[] { "--help" }).ToList();

        // The process runs with the exe's own folder as working directory, so tools that look up
        // files relative to themselves behave as they would when started there.
        var result = await LauncherProcess.RunAsync(
            exe,
            candidates,
            timeout ?? TimeSpan.FromMilliseconds(ProbeTimeoutMs),
            Path.GetDirectoryName(exe),
            cancellation).ConfigureAwait(false);
        var text = result.Combined;
        // Output beyond 8000 characters is cut off, so PlanFromHelp only sees the start of a long
        // help listing.
        if (text.Length > MaxHelpChars)
        {
            text = text[..MaxHelpChars];
        }

        // Ok means exit code 0, but the text is returned for any exit code and DetectAsync reads
        // it regardless. Error is only filled in for a negative code.
        return new HelpProbe { Ok = result.ExitCode == 0, Code = result.ExitCode, Text = text, Error = result.ExitCode < 0 ? result.Error : string.Empty };
    }

    /// <summary>
    /// 从 exe 的二进制里抠出它自己印出来的帮助段（Usage: …），
    /// 用有界的流读（<see cref="FileStream"/> + <see cref="Encoding.Latin1"/>）：
    /// 不把整份二进制读进字符串，只读前 <paramref name="bytes"/> 字节；
    /// 打开必须用 <see cref="FileShare.ReadWrite"/>，让仍在运行的游戏不会锁住侦察。
    /// 主要用于那些被判为图形界面、因而跳过了 <c>--help</c> 探测的程序。
    /// </summary>
    internal static string ImageHelp(string file, int bytes = MaxImageBytes)
    {
        string raw;
        try
        {
            var info = new FileInfo(file);
            if (!info.Exists)
            {
                return string.Empty;
            }

            // Because bytes is an int, the minimum always fits in int; an empty file gives zero
            // and returns empty.
            var count = (int)Math.Min(info.Length, bytes);
            if (count <= 0)
            {
                return string.Empty;
            }

            var buffer = new byte[count];
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A single Read may return fewer bytes than asked, so only len bytes are decoded.
            // Latin1 maps each byte to exactly one char, so string positions match file offsets.
            var len = stream.Read(buffer, 0, count);
            raw = Encoding.Latin1.GetString(buffer, 0, len);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }

        // The block must start with Usage: followed by optional whitespace and then a visible
        // character, which rejects a bare Usage: label.
        var match = Regex.Match(raw, @"Usage:\s*\S");
        if (!match.Success)
        {
            return string.Empty;
        }

        var start = match.Index;
        var end = start;

        while (end < raw.Length && end - start < MaxHelpChars)
        {
            var ch = raw[end];
            // The allowed control chars are tab, LF, VT, FF and CR (0x09 to 0x0D), so multi-line
            // help survives. NUL, anything below tab, and 0x0E to 0x1F end the block, while bytes
            // 0x80 and up pass through as Latin1 letters.
            if (ch == '\0' || (ch < '\t') || (ch > '\r' && ch < ' '))
            {
                break;
            }

            end++;
        }

        return raw.Substring(start, end - start).Replace("\0", string.Empty);
    }

    /// <summary>
    /// Ranks a candidate by name and location. For example, runtime/Foo-Runtime.exe gets +30 for
    /// runtime in the name and +10 for the runtime/ folder, with no top-level bonus, for 40 in
    /// total. A top-level Launcher.exe gets -25 and +5, for -20. The patterns match substrings, so
    /// one name can both gain and lose points.
    /// </summary>
    private static int ScoreCandidate(string relative, string name)
    {
        var score = 0;
        if (Regex.IsMatch(name, "runtime|core|headless|cli|boot|loader|console|server|agent", RegexOptions.IgnoreCase))
        {
            score += 30;
        }

        if (Regex.IsMatch(name, "launcher|studio|gui|panel|setup|helper", RegexOptions.IgnoreCase))
        {
            score -= 25;
        }

        // Backslashes are normalised so the folder bonus applies in either separator style.
        if (Regex.IsMatch(relative.Replace('\\', '/'), @"^(runtime|bin|core)/", RegexOptions.IgnoreCase))
        {
            score += 10;
        }

        if (name.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
        {
            score += 5;
        }

        // 顶层比深层更可能是「主」入口。
        if (!relative.Contains('/') && !relative.Contains('\\'))
        {
            score += 5;
        }

        return score;
    }

    /// <summary>浅层扫描端口目录，找出可能的静默入口。只读：枚举目录，不写入。</summary>
    internal static List<EntryCandidate> FindCandidates(string portDir, int maxDepth = 3)
    {
        var output = new List<EntryCandidate>();
        Walk(portDir, 0);

        // Highest score comes first; among equal scores the shorter relative path wins, which
        // favours shallower files.
        return output.OrderByDescending(candidate => candidate.Score).ThenBy(candidate => candidate.Relative.Length).ToList();

        void Walk(string dir, int depth)
        {
            // The port root is depth 0, so with the default of 3, files up to three folder levels
            // below it are still listed.
            if (depth > maxDepth)
            {
                return;
            }

            List<string> entries;
            try
            {
                // The listing is collected before looping, so an unreadable folder is skipped as a
                // whole by the catch.
                entries = Directory.EnumerateFileSystemEntries(dir).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return;
            }

            foreach (var entry in entries)
            {
                var name = Path.GetFileName(entry);
                if (Directory.Exists(entry))
                {
                    // Reparse points such as links and junctions are not followed, which keeps the
                    // walk from leaving the port or looping.
                    if (!DirectorySkip.Contains(name) && !(new DirectoryInfo(entry).Attributes.HasFlag(FileAttributes.ReparsePoint)))
                    {
                        Walk(entry, depth + 1);
                    }

                    continue;
                }

                var extension = Path.GetExtension(name).ToLowerInvariant();
                if (extension is not (".exe" or ".cmd" or ".bat") || CandidateSkip.IsMatch(name))
                {
                    continue;
                }

                // Relative paths always use forward slashes, which is the form stored in the plan
                // and passed to Existing.
                var relative = Path.GetRelativePath(portDir, entry).Replace('\\', '/');
                output.Add(new EntryCandidate
                {
                    Relative = relative,
                    Absolute = entry,
                    Extension = extension,
                    Name = name,
                    Score = ScoreCandidate(relative, name)
                });
            }
        }
    }

    /// <summary>
    /// 根据 exe 的帮助文本推断「这个 exe 用这组参数可以静默跑游戏」。
    /// 不认识的 exe 返回 null：宁可交给 UI 让人选，也不要瞎跑。
    /// </summary>
    internal static (List<string> Args, string Note)? PlanFromHelp(string text)
    {
        var body = text ?? string.Empty;
        if (body.Length == 0)
        {
            return null;
        }

        // The checks below run in a fixed order and the first hit decides, so help listing both
        // run with --execute and --silent gets the run plan.
        var hasExecute = body.Contains("--execute", StringComparison.Ordinal);

        // The word run must stand alone, bounded by whitespace or a line edge, and be paired with
        // --execute or --console; either way the plan uses --execute.
        if (Regex.IsMatch(body, @"(^|\s)run(\s|$)", RegexOptions.Multiline) &&
            (hasExecute || body.Contains("--console", StringComparison.Ordinal)))
        {
            // {gameExe} and {gameDir} stay as placeholders in the returned arguments; nothing in
            // this method fills them in.
            return (["run", "{gameExe}", "--execute"], "help 里有 run + --execute");
        }

        if (Regex.IsMatch(body, @"--game[-_]dir"))
        {
            return (["--game-dir", "{gameDir}"], "help 里有 --game-dir");
        }

        // The play plan also needs an <EXE> style placeholder in the help, so a plain use of the
        // word play does not match.
        if (Regex.IsMatch(body, @"(^|\s)play(\s|$)", RegexOptions.Multiline) &&
            Regex.IsMatch(body, @"<EXE>|EXE>"))
        {
            return (["play", "{gameExe}"], "help 里有 play <EXE>");
        }

        // Flags are tried in this order, and the first one found becomes the only argument.
        string[] headlessFlags = ["--silent", "--headless", "--no-gui", "--nogui", "--quiet", "--batch"];
        foreach (var flag in headlessFlags)
        {
            if (body.Contains(flag, StringComparison.Ordinal))
            {
                return ([flag], "help 里有 " + flag);
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves a path given relative to the port, or an absolute one, which Path.Combine keeps as
    /// is. It returns the full path only if LauncherPaths.IsInside places it under portDir and the
    /// file exists; otherwise it returns empty.
    /// </summary>
    private static string Existing(string portDir, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative))
        {
            return string.Empty;
        }

        try
        {
            // Both separator styles become the platform's, then GetFullPath collapses segments
            // such as .. before the inside check.
            var full = Path.GetFullPath(Path.Combine(portDir, relative.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)));
            if (!LauncherPaths.IsInside(portDir, full))
            {
                return string.Empty;
            }

            return File.Exists(full) ? full : string.Empty;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Empty;
        }
    }

    /// <summary>为一个端口寻找一条静默启动游戏的路线。</summary>
    internal static async Task<SilentPlan> DetectAsync(string portDir, string exe, LauncherAdapter adapter, CancellationToken cancellation = default)
    {
        if (string.IsNullOrWhiteSpace(portDir) || !Directory.Exists(portDir))
        {
            return new SilentPlan { Reason = "端口目录不存在" };
        }

        // 按端口名直接匹配
        var name = Path.GetFileName(portDir);
        // Table order decides: the first entry whose pattern matches the folder name and whose exe
        // exists is used, without running anything.
        foreach (var (regex, exeRel, args, note) in Known)
        {
            if (!regex.IsMatch(name) || Existing(portDir, exeRel).Length == 0)
            {
                continue;
            }

            return new SilentPlan { Ok = true, Strategy = "known", Exe = exeRel, Args = [.. args], Note = note };
        }

        // Shared with the local ProbeAsync below; it counts launches across the self probe and all
        // candidate probes.
        var probes = 0;

        // 主 exe 自己可能就是命令行：先验它
        if (exe.Length > 0)
        {
            // The main exe may be relative to the port or absolute; Existing accepts either as
            // long as it lies inside portDir.
            var self = await ProbeAsync(exe.Replace('\\', '/')).ConfigureAwait(false);
            if (self is not null)
            {
                return new SilentPlan { Ok = true, Strategy = "self", Exe = exe.Replace('\\', '/'), Args = self.Value.Args, Note = $"端口主程序本身就是命令行工具（{self.Value.Note}）" };
            }
        }

        // Only the six best-ranked candidates are tried, in FindCandidates order, so ranking
        // decides which one wins first.
        foreach (var candidate in FindCandidates(portDir).Take(6))
        {
            if (candidate.Extension == ".exe")
            {
                var attempt = await ProbeAsync(candidate.Relative).ConfigureAwait(false);
                if (attempt is not null)
                {
                    return new SilentPlan { Ok = true, Strategy = "probed", Exe = candidate.Relative, Args = attempt.Value.Args, Note = $"探测到可静默运行的入口（{attempt.Value.Note}）" };
                }

                continue;
            }

            // 脚本入口（.cmd/.bat）无法先验 --help，只要探测次数还没用完就直接采用。
            if (probes < MaxProbes)
            {
                // A script that ranks above every remaining exe is taken without being run, unless
                // five launches have already happened.
                return new SilentPlan { Ok = true, Strategy = "script", Exe = candidate.Relative, Args = [], Note = "使用自带的命令行脚本启动" };
            }
        }

        return new SilentPlan { Reason = "未找到可静默启动的入口（可能只有图形界面）" };

        async Task<(List<string> Args, string Note)?> ProbeAsync(string relative)
        {
            if (probes >= MaxProbes)
            {
                return null;
            }

            var absolute = Existing(portDir, relative);
            if (absolute.Length == 0 || !absolute.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The counter only rises once a real .exe inside the port is about to be launched, so
            // missing or outside paths do not use up the budget.
            probes++;
            var probe = await ProbeHelpAsync(absolute, cancellation).ConfigureAwait(false);
            // Captured output is used whenever there is any. A binary scrape only happens when the
            // launch was skipped as a GUI program, so a tool that printed nothing gives no plan.
            var body = probe.Text.Length > 0 ? probe.Text : probe.Skipped ? ImageHelp(absolute) : string.Empty;
            if (body.Length == 0)
            {
                return null;
            }

            var plan = PlanFromHelp(body);
            return plan is null ? null : (plan.Value.Args, plan.Value.Note);
        }
    }

    /// <summary>
    /// Builds a one-line summary. For Exe victory.exe, Args play and {gameExe}, and Strategy known,
    /// it gives the path, a space, play {gameExe}, then the strategy in full-width parentheses.
    /// Arguments are joined with single spaces and not quoted, and a failed or null plan gives its
    /// reason instead.
    /// </summary>
    internal static string FormatPlan(SilentPlan plan)
    {
        if (plan is null || !plan.Ok)
        {
            return "没有可静默运行的入口：" + (plan is null ? "未知原因" : plan.Reason);
        }

        var argText = string.Join(' ', plan.Args);
        return $"静默启动：{plan.Exe}{(argText.Length > 0 ? " " + argText : string.Empty)}（{plan.Strategy}）";
    }

    /// <summary>结束进程及其整棵子进程树。</summary>
    internal static void KillTree(Process process)
    {
        LauncherJob.KillTree(process);
    }
}
