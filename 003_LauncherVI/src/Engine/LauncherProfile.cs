/*
 * Probes a port directory to learn how its game is launched, warmed and parameterised, and records
 * the result as a LaunchProfile. DetectAsync picks an entry (manifest declaration, install record,
 * then best RankEntry score), resolves a .cmd/.bat entry to the exe it calls, and probes up to
 * MaxProbes executables. Each probe reads the image head for environment names and flags and, when
 * deep, runs --help and selected sub-helps through LauncherHeadless, parsing them with ParseHelp
 * and DeriveLaunchArgs. The best probe then drives the guard check, wrapper script choice, env
 * mapping, preload shape and confidence score. EffectiveAdapter later merges that profile with a
 * manifest adapter.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LauncherVI.Engine;

/// <summary>
/// 默认探测器（端口卡文档 §2.6）。把“一个游戏怎么被启动、预热、显示帧率”这件事，从镜像本身问出来。
///
/// 它不猜类型，也不只认一个程序名——不同游戏的入口程序走的是完全不同的启动语法。
/// 探测结果分三层，从高到低叠加：
/// 	1. 镜像里的静态常量：环境变量的前缀与它携带的含义（缓存目录、分辨率、DLSS、帧数上限）。
///	2. 入口程序自己的 --help：子命令、位置参数、选项。这是这台机器上真实发生过的用法。
///	3. 报错本身：程序说缺了什么，就是那个参数。
///
/// 探测器只回答“启动脚本写在哪、默认该怎么拼”；最终用哪套，交给 <see cref="EffectiveAdapter"/>：
/// 自填清单里验证过的启动方式优先，探测结果补清单没写的部分（环境变量映射、缓存变量、范例启动参数）。
/// </summary>
internal static class LauncherProfile
{
	/// <summary>不作为可执行入口候选的文件名特征：示例/测试/工具。</summary>
	static readonly Regex ProbeExclude = new(
		"^(test_|test-|sample_|bench_?|perf_?|demo_?|example_?)|(_test|_bench|_sample|_demo)\\.exe$|^(dxc|fxc|dxil|dxcompiler|python|pythonw|node|npm|7z|unins|vc_redist|crash|report|setup|install|updater)",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// Anchored at the start only, so any name beginning with a listed prefix is dropped;
	/// "PATHFINDER_MODE" goes too because it starts with PATH.
	/// </summary>
	static readonly Regex EnvNoise = new(
		"^(RUST|D3D12|D3DCOMPILER|COMMITTED|DXIL|VK_|VKD3D|NVAPI|AMD_|INTEL_|MESA_|WINE|PATH|TEMP|TMP|APPDATA|LOCALAPPDATA|PROGRAM|SYSTEM|USER|PROCESSOR|NUMBER|COMPUTER|COMSPEC|WINDIR|HOMEDRIVE|HOMEPATH|PATHEXT|PSMODULE|DRIVERDATA|ALLUSERSPROFILE|PROGRAMDATA|__)",
		RegexOptions.Compiled);

	/// <summary>
	/// The greedy prefix group takes everything before the last matching suffix, so "A_B_CACHE_DIR"
	/// yields prefix "A_B".
	/// </summary>
	static readonly Regex DirSuffix = new(
		"^(.+)_(GAME_DIR|GAME_PATH|GAME_ROOT|GAME_FOLDER|CACHE_DIR|CACHE_PATH|DATA_DIR|DATA_PATH|TITLE_DIR)$",
		RegexOptions.Compiled);

	/// <summary>
	/// Anchored at both ends: a subcommand must be exactly one of these words, so "playback" does
	/// not match.
	/// </summary>
	static readonly Regex RunWords = new(
		"^(play|run|launch|start|boot|execute|exec|go)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// Tested against each token that NamesTheTitle splits out, never against the whole name.
	/// </summary>
	static readonly Regex ExeWords = new(
		"^(exe|game|title|program|binary|app|target|image)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// At least one underscore segment is required, so single words such as "HOME" never match; up
	/// to six segments in total.
	/// </summary>
	static readonly Regex EnvNamePattern = new(
		@"\b([A-Z][A-Z0-9]{1,31}(?:_[A-Z0-9]{1,32}){1,5})\b", RegexOptions.Compiled);

	/// <summary>
	/// A flag needs a delimiter before it (start, whitespace, NUL, quote, '[' or '=') and after it,
	/// is lower case only and has at most four hyphenated parts; "--foo-bar" matches, "x--foo" does
	/// not.
	/// </summary>
	static readonly Regex FlagPattern = new(
		"(?:^|[\\s\\x00\"'\\[=])(--[a-z][a-z0-9]*(?:-[a-z0-9]+){0,3})(?=[\\s\\x00\"'\\]<>.,=]|$)",
		RegexOptions.Compiled);

	/// <summary>
	/// The order matters: BuildShape appends only the first flag from this list that the command
	/// declares.
	/// </summary>
	static readonly string[] ExecuteFlags = ["--execute", "--run", "--launch", "--start", "--go", "--now"];

	/// <summary>
	/// Matched against the head of the best probe's image; any hit marks the profile as guarded.
	/// </summary>
	static readonly Regex GuardText = new(
		"starts? only from (its|the|their) own launcher|must be (started|launched|run) (only )?(from|by|via)|launch(ed)? (it )?(from|via) (its|the) own|run (it )?(through|via) (its|the) own launcher|please (start|launch) (it )?(from|via) (its|the) own",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// RankEntry adds 30 for these words and subtracts 40 for the penalty words, and a name can hit
	/// both, e.g. "launcher-core" nets -10.
	/// </summary>
	static readonly Regex EntryBonus = new(
		"runtime|core|headless|cli|boot|loader|console|server|agent", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	static readonly Regex EntryPenalty = new(
		"launcher|studio|gui|panel|setup|helper|probe|trace|sample|test|bench|report|crash|unins|updater",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// 48 MiB is the default read limit for ReadHead.
	/// </summary>
	const int MaxScanBytes = 48 * 1024 * 1024;

	/// <summary>一次最多探测这么多个入口程序。</summary>
	const int MaxProbes = 4;


	/// <summary>文件开头最多读这么多字节。环境变量与帮助文本在正常文件里都出现在头部。</summary>
	internal static string ReadHead(string absolute, int bytes = MaxScanBytes)
	{
		// Missing files, empty files and read errors all give an empty string, which callers treat
		// as "no data".
		try
		{
			var info = new FileInfo(absolute);
			if (!info.Exists)
			{
				return "";
			}
			// Casting to int is safe because the limit never exceeds int.MaxValue.
			var count = (int)Math.Min(info.Length, bytes);
			if (count <= 0)
			{
				return "";
			}
			using var stream = new FileStream(absolute, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			var buffer = new byte[count];
			// One Read call may return fewer bytes than requested, so only the bytes actually read
			// are decoded.
			var read = stream.Read(buffer, 0, count);
			// 单字节编码：Rust 符号表与环境变量均是纯 ASCII，逐字节解码不会破坏它们。
			return Encoding.Latin1.GetString(buffer, 0, read);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
		{
			return "";
		}
	}

	/// <summary>提取全部环境变量名（形状可疑的噪声会被剔掉）。</summary>
	internal static HashSet<string> ScanEnvNames(string text)
	{
		// The ordinal set removes duplicates, so a name seen many times in the image counts once.
		var names = new HashSet<string>(StringComparer.Ordinal);
		if (string.IsNullOrEmpty(text))
		{
			return names;
		}
		foreach (Match match in EnvNamePattern.Matches(text))
		{
			var name = match.Groups[1].Value;
			if (EnvNoise.IsMatch(name))
			{
				continue;
			}
			// 真正的变量名要么带目录尾缀，要么不是 5 段以上的长路径。
			if (DirSuffix.IsMatch(name) || name.Split('_').Length <= 4)
			{
				// Example: "FOO_BAR_BAZ_QUX_ZAP" has five segments and is dropped, while
				// "FOO_BAR_BAZ_GAME_DIR" is kept by its directory suffix.
				names.Add(name);
			}
		}
		return names;
	}

	/// <summary>提取连续字符串里的 --flag 样式标志（Rust 镜像的命令行解析器都长这样）。</summary>
	internal static HashSet<string> ScanFlags(string text)
	{
		var flags = new HashSet<string>(StringComparer.Ordinal);
		if (string.IsNullOrEmpty(text))
		{
			return flags;
		}
		foreach (Match match in FlagPattern.Matches(text))
		{
			// Group 1 excludes the delimiter before the flag, so only the bare "--flag" text is
			// stored.
			flags.Add(match.Groups[1].Value);
		}
		return flags;
	}

	/// <summary>一个 `--help` 顶层文本里抽出的语法（位置参数、子命令、选项）。</summary>
	internal static HelpGrammar ParseHelp(string text)
	{
		// Null or whitespace-only text returns an empty grammar with Ok false.
		var source = text ?? "";
		var grammar = new HelpGrammar();
		if (source.Trim().Length == 0)
		{
			return grammar;
		}

		// CR is trimmed so the '$' anchors below work on CRLF help output.
		var lines = source.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
		string? parentCommand = null;
		var positionals = new List<HelpPositional>();
		var options = new List<HelpOption>();
		var commands = new List<HelpCommand>();
		var program = "";
		var sawUsage = false;

		// 第一步：找到 Usage 行。顶层 usage 是 name [子命令] [位置参数] --选项。
		foreach (var line in lines)
		{
			// Only the first "Usage:" line that has text after it is used; the loop breaks after
			// it.
			var match = Regex.Match(line, @"^\s*Usage:\s*(.+)$", RegexOptions.IgnoreCase);
			if (!match.Success)
			{
				continue;
			}
			sawUsage = true;
			var tokens = Regex.Split(match.Groups[1].Value.Trim(), @"\s+")
				.Where(token => token.Length > 0).ToList();
			program = tokens.Count > 0 ? tokens[0] : "";
			var rest = tokens.Skip(1).ToList();
			// 如果紧跟程序名的第一个词是一个裸标识符，它就是子命令。
			if (rest.Count > 0 && Regex.IsMatch(rest[0], @"^[a-z][\w-]*$"))
			{
				parentCommand = rest[0];
				// Example: "Usage: game.exe play <EXE> [OPTIONS]" gives Program "game.exe",
				// Subcommand "play" and one required positional "EXE".
				positionals = ParsePositionals(rest.Skip(1));
			}
			else
			{
				positionals = ParsePositionals(rest);
			}
			break;
		}

		// 多子命令的布局（git / cargo / kubectl）：`Usage:` 独占一行，
		// 缩进行才是 `<程序> <子命令> [参数]`。每一条的主词就是一个子命令。
		if (commands.Count == 0)
		{
			// Handles a "Usage:" line with nothing after it, where the forms follow on indented
			// lines.
			var bareUsage = lines.FindIndex(line => Regex.IsMatch(line, @"^\s*Usage:\s*$", RegexOptions.IgnoreCase));
			if (bareUsage >= 0)
			{
				var parentName = "";
				foreach (var line in lines.Skip(bareUsage + 1))
				{
					// Blank lines before the first form are skipped; a blank line after a form
					// ends the block.
					if (line.Trim().Length == 0)
					{
						if (parentName.Length > 0)
						{
							break;
						}
						continue;
					}
					// Each form must be indented by at least two spaces; the first unindented line
					// ends the block.
					if (!Regex.IsMatch(line, @"^\s{2,}\S"))
					{
						break;
					}
					var words = Regex.Split(line.Trim(), @"\s+").Where(word => word.Length > 0).ToList();
					if (parentName.Length == 0 && words.Count > 0)
					{
						// The first word of the first form fixes the parent name; later lines that
						// do not start with it are used as-is.
						parentName = words[0];
					}
					var rest = words.Count > 0 && words[0] == parentName ? words.Skip(1).ToList() : words;
					var sub = rest.Count > 0 ? rest[0] : "";
					if (Regex.IsMatch(sub, @"^[a-z][\w-]*$"))
					{
						var subPositionals = ParsePositionals(
							rest.Skip(1).Where(word => !Regex.IsMatch(word, @"^\[?--")).ToList());
						commands.Add(new HelpCommand { Name = sub, Positionals = subPositionals });
						if (program.Length == 0)
						{
							program = parentName;
						}
						// Bare-block forms also set Ok, so a grammar with no one-line usage still
						// counts as parsed.
						sawUsage = true;
					}
				}
			}
		}

		// 第二步：Commands:/Options: 是另起的小节，缩进里夹的子命令块直接读，不当选项。
		var inCommands = false;
		// A section header switches mode and blank lines keep it, so indented rows under Commands:
		// or Options: are read until the next header.
		var inOptions = false;
		foreach (var line in lines)
		{
			if (Regex.IsMatch(line, @"^\s*Commands:\s*$", RegexOptions.IgnoreCase))
			{
				inCommands = true;
				inOptions = false;
				continue;
			}
			if (Regex.IsMatch(line, @"^\s*(Options|Arguments|Global Options|Flags):\s*$", RegexOptions.IgnoreCase))
			{
				inOptions = true;
				inCommands = false;
				continue;
			}
			if (line.Trim().Length == 0)
			{
				continue;
			}
			if (inCommands)
			{
				// 子命令块：`  name    简介`
				var sub = Regex.Match(line, @"^\s{2,}([a-z][\w-]*)\s{2,}(\S.*)$");
				// A row needs two or more spaces on both sides of the name; help and version rows
				// are skipped, and duplicates of bare-block commands are kept.
				if (sub.Success && !Regex.IsMatch(sub.Groups[1].Value, @"^(help|version)$", RegexOptions.IgnoreCase))
				{
					commands.Add(new HelpCommand { Name = sub.Groups[1].Value, About = sub.Groups[2].Value.Trim() });
				}
			}
			if (inOptions)
			{
				// Lines that do not start with a long flag (short-only options, wrapped
				// descriptions) give null and are skipped.
				var option = ParseOptionLine(line);
				if (option != null)
				{
					options.Add(option);
				}
			}
		}

		// Ok reflects only a recognised usage form; Options and Commands can be filled even when
		// Ok is false.
		return new HelpGrammar
		{
			Program = program,
			Subcommand = parentCommand,
			Positionals = positionals,
			Options = options,
			Commands = commands,
			Ok = sawUsage
		};
	}

	/// <summary>把一串标记解析成位置参数列表，[OPTIONS]、<code>--</code> 与 <code>--&lt;...</code> 跳过。</summary>
	internal static List<HelpPositional> ParsePositionals(IEnumerable<string> tokens)
	{
		var output = new List<HelpPositional>();
		foreach (var token in tokens)
		{
			// "[OPTIONS]", a bare "--" and "--<...>" markers are not positionals.
			if (Regex.IsMatch(token, @"^\[OPTIONS\]$", RegexOptions.IgnoreCase) || token == "--" || token.StartsWith("--<", StringComparison.Ordinal))
			{
				continue;
			}
			// "<EXE>" becomes a required positional and "[FILE]..." an optional variadic one; the
			// bracket kinds are not checked for pairing.
			var named = Regex.Match(token, @"^([[<])([A-Za-z][\w-]*)([\]>])(\.\.\.)?$");
			if (named.Success)
			{
				output.Add(new HelpPositional
				{
					Name = named.Groups[2].Value,
					Required = named.Groups[1].Value == "<",
					Variadic = named.Groups[4].Success
				});
			}
			else if (Regex.IsMatch(token, "^[A-Z][A-Z0-9_]{1,30}$"))
			{
				output.Add(new HelpPositional { Name = token, Required = true });
			}
		}
		return output;
	}

	/// <summary>解析一行选项说明：短选项、长选项、取值名与说明文字（含 possible values 与 default）。</summary>
	internal static HelpOption? ParseOptionLine(string line)
	{
		// Example: "  -j, --jobs <N>  Worker count [default: 4]" gives Flag "--jobs", Value "N",
		// About "Worker count", Default "4"; a value name is captured only in upper case.
		var match = Regex.Match(line, @"^\s*(?:-[A-Za-z](?:,\s*|\s+))?(--[a-z][\w-]*)(?:[\s=]+<([A-Z_]+)>)?(?:\s{2,}(.*))?$");
		if (!match.Success)
		{
			return null;
		}
		var about = match.Groups[3].Success ? match.Groups[3].Value : "";
		var values = Regex.Match(about, @"\[possible values:\s*([^\]]+)\]");
		var defaults = Regex.Match(about, @"\[default:\s*([^\]]+)\]");
		return new HelpOption
		{
			Flag = match.Groups[1].Value,
			Value = match.Groups[2].Success ? match.Groups[2].Value : "",
			About = Regex.Replace(about, @"\[[^\]]*\]", "").Trim(),
			Values = values.Success
				? values.Groups[1].Value.Split(',').Select(part => part.Trim()).Where(part => part.Length > 0).ToList()
				: [],
			Default = defaults.Success ? defaults.Groups[1].Value.Trim() : ""
		};
	}

	/// <summary>子命令自己的用法，例如 `game.exe preload --help`。用来确认它到底接哪些参数。</summary>
	internal static HelpCommand ParseSubHelp(string text, string name)
	{
		// The sub-help is parsed as a full grammar, and only its positionals, options and Ok are
		// kept under the given name.
		var grammar = ParseHelp(text);
		return new HelpCommand
		{
			Name = name,
			Positionals = grammar.Positionals,
			Options = grammar.Options,
			Ok = grammar.Ok
		};
	}

	/// <summary>参数名本身已经在说“要 exe 路径”（exe / game / title / program ...）。</summary>
	internal static bool NamesTheTitle(string name)
	{
		if (string.IsNullOrEmpty(name))
		{
			return false;
		}
		// Splits on non-alphanumerics and lower-cases first: "GAME_EXE" gives tokens game and exe
		// and matches, while "gamepath" stays one token and does not.
		return Regex.Split(name.ToLowerInvariant(), "[^a-z0-9]+")
			.Where(token => token.Length > 0).Any(token => ExeWords.IsMatch(token));
	}

	/// <summary>
	/// 入口文件的真实身份。多数游戏的“启动程序”是一个小脚本，真正启动的 exe 在别的目录里（文档 §2.7.3）。
	///
	/// 脚本不一定只调自己目录里的 exe：侧载/注入方案会从上一级甚至更上级引擎目录里取真正的程序，
	/// 所以脚本里的 %~dp0 父级链接与引擎目录的 %VAR% 都要跟着解开，否则找不到那个 exe。
	/// </summary>
	internal static (string Relative, string Absolute)? ResolveScriptEntry(string dir, string relative)
	{
		// Forward slashes are converted so a manifest-style relative path combines correctly.
		var absolute = Path.GetFullPath(Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar)));
		var scriptDir = Path.GetDirectoryName(absolute) ?? dir;
		// Only the first 1 MiB of the script is read; an unreadable or empty script resolves to
		// null.
		var text = ReadHead(absolute, 1024 * 1024);
		if (text.Length == 0)
		{
			return null;
		}

		// 脚本里赋过的环境变量，解引用环境里的 %VAR%（如 %MH_ENGINE_DIR%、%ENGINE_DIR%）。
		var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// Captures both "set NAME=value" and "set "NAME=value""; later assignments overwrite
		// earlier ones and names ignore case.
		foreach (Match match in Regex.Matches(text, @"set\s+""?([A-Za-z_][A-Za-z0-9_]*)=([^""\r\n]*)""?", RegexOptions.IgnoreCase))
		{
			variables[match.Groups[1].Value] = match.Groups[2].Value.Trim();
		}

		// 解开一段路径里的 %~dp0（与 %~dpn0）链接与 %VAR% 引用；解不开则交回原文。
		string Expand(string raw, int depth = 0)
		{
			// The depth cap of four stops variables that refer to each other from recursing
			// forever.
			if (depth > 4)
			{
				return raw;
			}
			// "%~dp0" becomes the script directory with a trailing backslash, matching how scripts
			// write "%~dp0bin\x.exe".
			var value = Regex.Replace(raw, "%~dp0", scriptDir + "\\", RegexOptions.IgnoreCase);
			value = Regex.Replace(value, "%~dpn0", absolute, RegexOptions.IgnoreCase);
			var changed = false;
			value = Regex.Replace(value, "%([A-Za-z_][A-Za-z0-9_]*)%", match =>
			{
				if (!variables.TryGetValue(match.Groups[1].Value, out var known))
				{
					return match.Value;
				}
				changed = true;
				return known;
			});
			// Recursion happens only when a known variable was substituted; unknown "%NAME%"
			// references are left as text.
			return changed ? Expand(value, depth + 1) : value;
		}

		// 一段路径文本 -> 相对于游戏目录的相对路径与绝对路径（文件不存在的 .exe 丢弃）。
		(string Relative, string Absolute)? ResolvePath(string raw)
		{
			// Leading slashes are trimmed so that "\bin\x.exe" is tried as relative rather than
			// rooted at the current drive.
			var expanded = Expand(raw).Trim().Trim('"').TrimStart('\\', '/').Trim();
			if (expanded.Length == 0 || !expanded.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}
			// A relative path is tried against the script's directory first and the game directory
			// second.
			IEnumerable<string> candidates = Path.IsPathRooted(expanded)
				? [expanded]
				: [Path.GetFullPath(Path.Combine(scriptDir, expanded)), Path.GetFullPath(Path.Combine(dir, expanded))];
			foreach (var candidate in candidates)
			{
				try
				{
					if (!File.Exists(candidate))
					{
						continue;
					}
					// The relative path is taken from the game directory with forward slashes, so
					// an engine above it comes back as "../...".
					return (Path.GetRelativePath(dir, candidate).Replace('\\', '/'), candidate);
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
				{
				}
			}
			return null;
		}

		// 优先直接引用的路径（含位于上级引擎目录的 %VAR%\xxx\yyy.exe）。
		foreach (Match match in Regex.Matches(text, @"""([^""\r\n]+\.exe)""|([A-Za-z0-9_.\\/%~:-]+\.exe)", RegexOptions.IgnoreCase))
		{
			// Quoted paths and unquoted path-like tokens are tried in text order, and the first
			// one that exists wins.
			var raw = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
			if (ResolvePath(raw) is { } result)
			{
				return result;
			}
		}

		// 回退：脚本把完整路径先赋给变量再通过 %VAR% 引用它。
		foreach (var (name, value) in variables)
		{
			if (!value.Contains(".exe", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			// A variable whose value holds an .exe is accepted here only if the script also
			// references it as "%NAME%".
			var referenced = Regex.IsMatch(text, "%" + Regex.Escape(name) + "%", RegexOptions.IgnoreCase);
			if (ResolvePath(value) is { } result && referenced)
			{
				return result;
			}
		}

		// 最后回退：任何值里带 .exe 的变量，哪怕脚本没有引用它。
		foreach (var (_, value) in variables)
		{
			// This last pass accepts any variable holding an existing .exe, in the order the
			// variables were first assigned.
			if (!value.Contains(".exe", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			if (ResolvePath(value) is { } result)
			{
				return result;
			}
		}

		return null;
	}

	/// <summary>
	/// 脚本自己会不会把参数接走。很多启动脚本是两段式：不带参数会现场下载/现场构建一遍，
	/// 但都提供了一个“免菜单免构建”的分支。
	/// 所以先读脚本本身：它是怎么判断“传没传参数”的，就由它来判断（文档 §2.7.3）。
	/// </summary>
	internal static (string Kind, List<string> Args)? ScriptTakesGameArg(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return null;
		}
		// “免菜单免构建”分支把另一种参数用作标记（`%~1"=="INSTALL_DIRECT"`）时，%~1 不是游戏范本。
		if (Regex.IsMatch(text, "%~1\"?\\s*==\\s*\"[^\"]+\"", RegexOptions.IgnoreCase)
			&& !Regex.IsMatch(text, @"%~1\s*\\[^""\r\n]*\.exe", RegexOptions.IgnoreCase))
		{
			// A comparison of %~1 against a quoted literal means %~1 is a flag, unless %~1 is also
			// joined to an .exe path.
			return null;
		}
		// "cd /d %~1" or "%~1\...exe" treat the argument as a directory, so the template passes
		// {gameDir}.
		if (Regex.IsMatch(text, "cd\\s+/d\\s+\"?%~1", RegexOptions.IgnoreCase)
			|| Regex.IsMatch(text, @"%~1\s*\\[^""\r\n]*\.exe", RegexOptions.IgnoreCase))
		{
			// 第二条针对的是“引擎怎么起来”：把 %~1 当目录拼 exe。
			return ("dir", ["{gameDir}"]);
		}
		// Any other positional use of %1/%~1, or a PowerShell $args or $Game parameter, is taken
		// as wanting the game exe.
		if (Regex.IsMatch(text, "%[~]?1|%~dp0[^\\r\\n]*%1|\\$args\\b|Param\\(\\s*\\$Game|\\[string\\]\\$Game|\\$Game\\s*=", RegexOptions.IgnoreCase)
			|| Regex.IsMatch(text, @"-Game\b", RegexOptions.IgnoreCase))
		{
			return ("exe", ["{gameExe}"]);
		}
		return null;
	}

	/// <summary>脚本里有没有提到这个引擎程序的名字。</summary>
	internal static bool ScriptMentions(string text, string relative)
	{
		if (string.IsNullOrEmpty(text))
		{
			return false;
		}
		// The engine name is reduced to its base name without .exe and matched as a plain
		// substring, so "game" also matches "gameplay".
		var name = relative.Contains('/') ? relative[(relative.LastIndexOf('/') + 1)..] : relative;
		var bare = Regex.Replace(name, @"\.exe$", "", RegexOptions.IgnoreCase);
		return Regex.IsMatch(text, Regex.Escape(bare), RegexOptions.IgnoreCase);
	}

	/// <summary>目录下的脚本，最近的优先：顶层的启动器脚本几乎总是那个起名正确的。</summary>
	internal static List<(string Relative, string Absolute, string Name)> ListScripts(string dir, int maxDepth = 3)
	{
		var output = new List<(string, string, string)>();

		// 枚举失败（目录被占用、权限）时返回已经收集到的内容，不能让探测整体失败。
		void Enumerate(string current, int depth)
		{
			// Depth 0 is the directory itself, so the default of 3 scans three levels below it.
			if (depth > maxDepth)
			{
				return;
			}

			List<string> entries;
			try
			{
				entries = Directory.EnumerateFileSystemEntries(current).ToList();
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
					// Build, tooling and VCS folders are skipped, as are reparse points so that
					// linked folders cannot cause loops.
					if (Regex.IsMatch(name, "^(node_modules|\\.git|target|obj|bin64|debug|pdb)$", RegexOptions.IgnoreCase)
						|| new DirectoryInfo(entry).Attributes.HasFlag(FileAttributes.ReparsePoint))
					{
						continue;
					}
					Enumerate(entry, depth + 1);
				}
				else if (Regex.IsMatch(name, "\\.(cmd|bat|ps1)$", RegexOptions.IgnoreCase))
				{
					// Only .cmd, .bat and .ps1 files are collected; the relative path uses forward
					// slashes.
					output.Add((Path.GetRelativePath(dir, entry).Replace('\\', '/'), entry, name));
				}
			}
		}

		Enumerate(dir, 0);
		// Shortest relative path first; OrderBy is stable, so equal lengths keep enumeration
		// order.
		return output.OrderBy(item => item.Item1.Length).ToList();
	}

	/// <summary>PowerShell 启动脚本接收游戏位置的参数：参数名，以及它要的是目录还是 exe（文档 §2.7.3）。</summary>
	internal static (string Flag, string Kind)? Ps1GameParam(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return null;
		}
		// Only the first typed [string] parameter with one of these names is used.
		var match = Regex.Match(text, @"\[string\]\$(Game|GameDir|GamePath|GameFolder)\b", RegexOptions.IgnoreCase);
		if (!match.Success)
		{
			return null;
		}
		var param = match.Groups[1].Value;
		// A parameter joined to an .exe name is a directory; otherwise the script is taken to want
		// the exe path.
		var joinedToExe = Regex.IsMatch(text, @"Join-Path\s+\$" + Regex.Escape(param) + @"\b[^\r\n]*\.exe", RegexOptions.IgnoreCase)
			|| Regex.IsMatch(text, @"\$" + Regex.Escape(param) + @"\s*\+\s*['""][^'\""]*\.exe", RegexOptions.IgnoreCase);
		// Example: "[string]$GameDir" plus "Join-Path $GameDir 'game.exe'" gives ("-GameDir",
		// "dir").
		return ("-" + param, joinedToExe ? "dir" : "exe");
	}

	/// <summary>
	/// 选择“替发行方写参数的脚本”。它的特征是把自己收到的游戏路径交给另一个程序（文档 §2.7.3）。
	/// </summary>
	internal static WrapperScript? PickWrapper(string dir, string engineRelative, List<(string Relative, string Absolute, string Name)> scripts)
	{
		var candidates = new List<WrapperScript>();
		foreach (var (relative, absolute, _) in scripts)
		{
			var text = ReadHead(absolute, 1024 * 1024);
			if (text.Length == 0)
			{
				continue;
			}
			var callsEngine = engineRelative.Length > 0 && ScriptMentions(text, engineRelative);
			var takesArg = ScriptTakesGameArg(text);
			var isPs1 = relative.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase);
			var ps1 = isPs1 ? Ps1GameParam(text) : null;

			// A .ps1 script that mentions the engine and declares [string]$Game scores 20 + 15 +
			// 12 + 2 = 49, because the $Game pattern also satisfies ScriptTakesGameArg.
			var score = 0;
			if (callsEngine)
			{
				score += 20;
			}
			if (takesArg != null)
			{
				score += 15;
			}
			if (ps1 != null)
			{
				score += 12;
			}
			if (isPs1)
			{
				score += 2;
			}
			// Scripts with no signal at all are not candidates.
			if (score <= 0)
			{
				continue;
			}

			List<string> args;
			if (ps1 is { } param)
			{
				// The PowerShell parameter form takes precedence over the generic positional form.
				args = [param.Flag, param.Kind == "dir" ? "{gameDir}" : "{gameExe}"];
			}
			else if (takesArg is { } arg)
			{
				args = new List<string>(arg.Args);
			}
			else
			{
				args = [];
			}
			// "NoBuild" is offered first only when the engine exe already exists; the first switch
			// the script declares is appended, and only if there are arguments.
			var bypass = new List<string> { "NoMenu", "NoSetup", "SkipSetup", "Unattended" };
			if (engineRelative.Length > 0 && File.Exists(Path.Combine(dir, engineRelative.Replace('/', Path.DirectorySeparatorChar))))
			{
				bypass.Insert(0, "NoBuild");
			}
			var usable = bypass.FirstOrDefault(name => Regex.IsMatch(text, @"\[switch\]\$" + Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase));
			if (usable != null && args.Count > 0)
			{
				args.Add("-" + usable);
			}
			candidates.Add(new WrapperScript { Relative = relative, Absolute = absolute, Args = args, Score = score });
		}
		// Highest score wins, then the shortest path; null when no script had any signal.
		return candidates.OrderByDescending(item => item.Score).ThenBy(item => item.Relative.Length).FirstOrDefault();
	}

	/// <summary>从环境变量名归纳前缀：同一种前缀重复出现次数最多的那个。</summary>
	internal static string PickPrefix(HashSet<string> envNames)
	{
		// Example: FOO_GAME_DIR, FOO_CACHE_DIR, FOO_RES and BAR_DATA_DIR give FOO 2*10+3 = 23 and
		// BAR 10+1 = 11, so FOO is chosen.
		var counts = new Dictionary<string, int>(StringComparer.Ordinal);
		foreach (var name in envNames)
		{
			var match = DirSuffix.Match(name);
			if (!match.Success)
			{
				continue;
			}
			var prefix = match.Groups[1].Value;
			counts[prefix] = counts.TryGetValue(prefix, out var seen) ? seen + 1 : 1;
		}
		if (counts.Count == 0)
		{
			return "";
		}

		var best = "";
		var bestScore = -1;
		foreach (var (prefix, count) in counts)
		{
			// Related names are capped at 50, so one extra directory-suffix hit (10) outweighs up
			// to ten extra related names.
			var related = envNames.Count(name => name.StartsWith(prefix + "_", StringComparison.Ordinal));
			var score = count * 10 + Math.Min(related, 50);
			// The strict comparison keeps the first prefix to reach a tied score, in dictionary
			// enumeration order.
			if (score > bestScore)
			{
				bestScore = score;
				best = prefix;
			}
		}
		return best;
	}

	/// <summary>把解析出来的语法翻译成默认启动参数模板。</summary>
	internal static LaunchShape? DeriveLaunchArgs(HelpGrammar grammar, List<HelpCommand> subGrammars)
	{
		var plans = new List<LaunchShape>();

		// 一：程序本身接收启动对象（顶层或子命令的位置参数里有 exe/game/title）：最直接的形态。
		if (grammar.Positionals.Any(item => NamesTheTitle(item.Name)))
		{
			// A subcommand written in brackets is ignored; the shape scores 30 with a subcommand
			// and 20 without.
			var command = grammar.Subcommand is { Length: > 0 } sub && !sub.StartsWith('[') ? sub : "";
			plans.Add(new LaunchShape { Command = command, Args = [], Score = command.Length > 0 ? 30 : 20, Unfillable = 0 });
			// BuildShape replaces the placeholder entry and keeps its score.
			plans[^1] = BuildShape(command, grammar.Positionals, grammar.Options, plans[^1].Score);
		}

		// 二：有一个子命令的位置参数里是 exe/game/title（最常见形态：`game.exe play <exe>`）。
		foreach (var sub in subGrammars)
		{
			if (!sub.Positionals.Any(item => NamesTheTitle(item.Name)))
			{
				continue;
			}
			// Example: "play" scores 30 + 20 + 10 = 60, "start" 30 + 20 - 5 = 45, and "preload"
			// with an exe positional just 30.
			var score = 30;
			if (RunWords.IsMatch(sub.Name))
			{
				score += 20;
			}
			if (Regex.IsMatch(sub.Name, @"^(play|run|launch|execute|exec)$", RegexOptions.IgnoreCase))
			{
				score += 10;
			}
			if (Regex.IsMatch(sub.Name, @"^(boot|start|go)$", RegexOptions.IgnoreCase))
			{
				score -= 5;
			}
			plans.Add(BuildShape(sub.Name, sub.Positionals, sub.Options, score));
		}

		// 三：顶层 --help 列出的子命令，它的位置参数里有 exe。
		if (plans.Count == 0)
		{
			// Top-level commands are only used when nothing matched so far; their positionals come
			// only from the bare Usage block.
			foreach (var command in grammar.Commands)
			{
				if (!command.Positionals.Any(item => NamesTheTitle(item.Name)))
				{
					continue;
				}
				var score = 25;
				if (RunWords.IsMatch(command.Name))
				{
					score += 20;
				}
				plans.Add(BuildShape(command.Name, command.Positionals, command.Options, score));
			}
		}

		// 四：名字像“运行”的子命令（线索最弱，放最后）。
		if (plans.Count == 0)
		{
			// Last fallback at score 15; the resulting shape may have no {gameExe} at all.
			foreach (var sub in subGrammars)
			{
				if (RunWords.IsMatch(sub.Name))
				{
					plans.Add(BuildShape(sub.Name, sub.Positionals, sub.Options, 15));
				}
			}
		}

		// OrderByDescending is stable, so among equal scores the shape added first wins; an empty
		// list gives null.
		return plans.OrderByDescending(item => item.Score).FirstOrDefault();
	}

	/// <summary>把一套命令形态翻译成模板：先放子命令，再放主程序，必要的可执行标记补在末尾。</summary>
	static LaunchShape BuildShape(string command, List<HelpPositional> positionals, List<HelpOption> options, int score)
	{
		var args = new List<string>();
		if (command.Length > 0)
		{
			args.Add(command);
		}
		// 不指向游戏的必填位置参数模板填不出来，记成 Unfillable。
		var unfillable = positionals.Count(item => item.Required && !NamesTheTitle(item.Name));
		if (positionals.Any(item => NamesTheTitle(item.Name)))
		{
			// At most one {gameExe} is added, and only the command, {gameExe} and an execute flag
			// are ever emitted.
			args.Add("{gameExe}");
		}
		// 可执行标记放在最后（`run <exe> --execute`，不是 `run --execute <exe>`）。
		foreach (var flag in ExecuteFlags)
		{
			// Only the first declared flag in ExecuteFlags order is appended.
			if (options.Any(option => option.Flag == flag))
			{
				args.Add(flag);
				break;
			}
		}
		return new LaunchShape { Args = args, Command = command, Score = score, Unfillable = unfillable };
	}

	/// <summary>系列开关（文档 §2.7.4）：--series-s，或 `--console <profile>` 取值含 series-s。</summary>
	internal static List<string> DeriveSeriesArgs(List<HelpCommand> subGrammars, List<HelpOption> rootOptions)
	{
		var all = subGrammars.Select(sub => sub.Options).Append(rootOptions).ToList();
		// 优先 --series-s：它是管线选择而非画面预设。
		if (all.Any(options => options.Any(option => option.Flag == "--series-s")))
		{
			// "--series-s" in any option list, root included, wins over a console profile.
			return ["--series-s"];
		}
		foreach (var options in all)
		{
			var console = options.FirstOrDefault(option => option.Flag == "--console");
			// "--console" counts only when its possible values include "series-s"; sub-help lists
			// are searched before the root options.
			if (console != null && console.Values.Contains("series-s"))
			{
				// --console 的取值里要有 series-s 才挂。
				return ["--console", "series-s"];
			}
		}
		return [];
	}

	/// <summary>
	/// 自带预热子命令：探测过的子命令里有 preload/shaders/translate (--warm/--cache) 之一。
	/// 探测不到则 null，交回平台通用预热（文档 §2.7.4.1）。
	/// </summary>
	internal static PreloadShape? DerivePreload(List<HelpCommand> subGrammars)
	{
		// Names are grouped case-insensitively, and for duplicates only the first grammar is kept.
		var byName = subGrammars.GroupBy(sub => sub.Name.ToLowerInvariant()).ToDictionary(group => group.Key, group => group.First());
		// The precedence is preload, then shaders, then translate; translate counts only with
		// --warm or --cache.
		if (byName.TryGetValue("preload", out var preload))
		{
			var args = new List<string> { "preload", "{gameDir}" };
			if (preload.Options.Any(option => option.Flag == "--jobs"))
			{
				args.AddRange(["--jobs", "{jobs}"]);
			}
			return new PreloadShape { ArgsTemplate = args, Mode = "preload", Note = "自带 preload 子命令：先翻译着色器再预热管线" };
		}
		if (byName.TryGetValue("shaders", out var shaders))
		{
			var args = new List<string> { "shaders", "{gameDir}" };
			if (shaders.Options.Any(option => option.Flag == "--jobs"))
			{
				args.AddRange(["--jobs", "{jobs}"]);
			}
			return new PreloadShape { ArgsTemplate = args, Mode = "shaders", Note = "自带 shaders 子命令：把着色器全部翻译进缓存" };
		}
		if (byName.TryGetValue("translate", out var translate))
		{
			if (translate.Options.Any(option => option.Flag == "--warm"))
			{
				var args = new List<string> { "translate", "--warm", "all", "{gameDir}" };
				if (translate.Options.Any(option => option.Flag == "--jobs"))
				{
					args.AddRange(["--jobs", "{jobs}"]);
				}
				return new PreloadShape { ArgsTemplate = args, Mode = "translate", Note = "translate --warm all：预翻译全部着色器（约数分钟）" };
			}
			if (translate.Options.Any(option => option.Flag == "--cache"))
			{
				var args = new List<string> { "translate", "--cache", "{gameDir}" };
				if (translate.Options.Any(option => option.Flag == "--jobs"))
				{
					args.AddRange(["--jobs", "{jobs}"]);
				}
				return new PreloadShape { ArgsTemplate = args, Mode = "translate-cache", Note = "translate --cache：把着色器全部翻译进 run 读取的缓存（约数分钟）" };
			}
		}
		return null;
	}

	/// <summary>把镜像里读到的环境变量名归位到画面参数上（文档 §2.7.4）。</summary>
	internal static Dictionary<string, string> DeriveEnvParams(HashSet<string> envNames, string prefix)
	{
		var table = new Dictionary<string, string>(StringComparer.Ordinal);
		// With no prefix nothing can be matched, so the table stays empty.
		if (prefix.Length == 0)
		{
			return table;
		}
		var escaped = Regex.Escape(prefix);
		void Put(string pattern, string value)
		{
			// Among matching names the ordinal smallest is used, so FOO_RES wins over
			// FOO_RESOLUTION and the choice is repeatable.
			var name = envNames.Where(candidate => Regex.IsMatch(candidate, pattern))
				.OrderBy(candidate => candidate, StringComparer.Ordinal).FirstOrDefault();
			if (name != null)
			{
				table[name] = value;
			}
		}
		Put("^" + escaped + "_(FULLSCREEN_)?RES(OLUTION)?$", "{resLeonida}");
		Put("^" + escaped + "_DLSS(_MODE)?$", "{dlssLeonida}");
		Put("^" + escaped + "_FRAMEGEN$", "{framegenOn}");
		Put("^" + escaped + "_FSR_FRAMEGEN$", "{fsrFramegenOn}");
		Put("^" + escaped + "_FRAMEGEN_X$", "{framegen}");
		// 帧数上限以微秒记的帧间隔变量（文档 §2.7.4.2）。
		Put("^" + escaped + "_FRAME_INTERVAL_US$", "{fpsIntervalUs}");
		return table;
	}

	/// <summary>给入口候选打分：全部特征信号，没有品牌判断。</summary>
	internal static int RankEntry(EntryCandidate candidate)
	{
		// Example: "core.exe" at the root scores 30 + 6 + (12 - 3) = 45, and "bin/launcher.exe"
		// scores -40 + (12 - 6) = -34.
		var score = 0;
		// 进程名/文件名里带 runtime/core/headless/cli/boot：找的就是这种可命令行驱动的程序。
		if (EntryBonus.IsMatch(candidate.Name))
		{
			score += 30;
		}
		// 带启动器/编辑器/任何带界面的工具关键字的进程：它们为交互而设计。
		if (EntryPenalty.IsMatch(candidate.Name))
		{
			score -= 40;
		}
		if (Regex.IsMatch(candidate.Name, @"\.(cmd|bat)$", RegexOptions.IgnoreCase))
		{
			score += 4;
		}
		// 越靠近根目录越像入口候选，嵌套在深处的很少是主程序。
		if (!candidate.Relative.Contains('/'))
		{
			score += 6;
		}
		// The depth term is 9 for one path segment, 6 for two, 3 for three and 0 for deeper paths.
		score += Math.Max(0, 12 - candidate.Relative.Split('/').Length * 3);
		return score;
	}

	/// <summary>问入口程序要 --help，再逐个问常见子命令的用法（文档 §2.6）。</summary>
	static async Task<GrammarProbe> ProbeGrammarAsync(string absolute, CancellationToken cancellation)
	{
		var grammar = new HelpGrammar();
		var subGrammars = new List<HelpCommand>();
		// A help probe that was skipped falls back to help text pulled from the image; otherwise
		// an empty text ends the probe.
		var help = await LauncherHeadless.ProbeHelpAsync(absolute, cancellation).ConfigureAwait(false);
		var text = help.Text.Length > 0 ? help.Text : help.Skipped ? LauncherHeadless.ImageHelp(absolute) : "";
		if (text.Length == 0)
		{
			return new GrammarProbe { Grammar = grammar, Text = "", FromImage = help.Skipped };
		}
		var parsed = ParseHelp(text);
		// A grammar without a usage form is discarded, but the raw text is still returned for
		// InferArgvFromError.
		if (parsed.Ok)
		{
			grammar = parsed;
		}
		if (help.Skipped)
		{
			// 帮助文本取自镜像里的字符串时不再逐个运行子命令的 --help。
			return new GrammarProbe { Grammar = grammar, Text = text, FromImage = true };
		}

		// 最多问 4 个子命令（run/boot/preload/shaders/translate/warm）：一个游戏几乎不会有更多不重复的形态。
		var names = grammar.Commands.Select(command => command.Name).ToList();
		// Run-like names come before preload-family names, and only the first four are asked.
		var likely = names.Where(name => RunWords.IsMatch(name))
			.Concat(names.Where(name => Regex.IsMatch(name, @"^(preload|shaders|translate|warm)$", RegexOptions.IgnoreCase))).Take(4).ToList();
		foreach (var name in likely)
		{
			// Each sub-help gets six seconds.
			var result = await LauncherHeadless.ProbeHelpAsync(absolute, cancellation, TimeSpan.FromSeconds(6), [name, "--help"]).ConfigureAwait(false);
			if (result.Text.Length == 0)
			{
				continue;
			}
			var sub = ParseSubHelp(result.Text, name);
			// A sub-help is kept when it has a usage form or at least one option.
			if (sub.Ok || sub.Options.Count > 0)
			{
				subGrammars.Add(sub);
			}
		}
		return new GrammarProbe { Grammar = grammar, SubGrammars = subGrammars, Text = text };
	}

	/// <summary>
	/// 从报错里推出参数形态：程序知道自己该怎么被调用，就原样相信它（文档 §2.6）。
	/// "target executable not found"、"GAME_PATH not set" 之类的文案直接说明主程序要从哪拿。
	/// </summary>
	internal static (List<string> Argv, string Source)? InferArgvFromError(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return null;
		}
		// Only the first 4000 characters are searched.
		var cut = text.Length > 4000 ? text[..4000] : text;
		// Without one of these phrases the text is not treated as an argument error.
		if (!Regex.IsMatch(cut, @"target executable not found|no (game|title|executable|image) (given|specified|provided)|missing (game|title|executable)|(game|title) (path|exe(cutable)?) (is )?required|usage:\s*\S+\s+<[^>]*(exe|title|game|image|path)", RegexOptions.IgnoreCase))
		{
			return null;
		}
		// Required positionals in angle brackets from the usage line are copied literally ahead of
		// {gameExe}: "usage: tool <MODE> [OPTIONS]" gives ["<MODE>", "{gameExe}"].
		var usage = Regex.Match(cut, @"usage:\s*([^\r\n]+)", RegexOptions.IgnoreCase);
		// 程序名之后的必填位置参数（跳过 options 与 [...]），用它站到入口之前。
		var positionals = (usage.Success
			? Regex.Split(usage.Groups[1].Value.Trim(), @"\s+").Where(word => word.Length > 0
				&& !Regex.IsMatch(word, @"^\[?options?\]?$", RegexOptions.IgnoreCase)
				&& !word.StartsWith('-')).Skip(1).Where(word => word.StartsWith('<') || word.StartsWith('[')).ToList()
			: [])
			.Where(word => !word.StartsWith('[')).ToList();
		// The first run-like flag found on the usage line is appended after {gameExe}.
		var run = (usage.Success ? Regex.Matches(usage.Groups[1].Value, @"--[a-z][\w-]*", RegexOptions.IgnoreCase)
				: Enumerable.Empty<Match>())
			.Select(match => match.Value).FirstOrDefault(flag => Regex.IsMatch(flag, "^--(execute|run|launch|start|go|now)$", RegexOptions.IgnoreCase)) ?? "";
		var argv = new List<string>(positionals) { "{gameExe}" };
		if (run.Length > 0)
		{
			argv.Add(run);
		}
		return (argv, "error");
	}

	internal static async Task<LaunchProfile> DetectAsync(
		string portDir,
		string exe,
		LauncherAdapter? adapter,
		string repo = "",
		bool deep = true,
		CancellationToken cancellation = default)
	{
		var dir = portDir ?? "";
		// The probe time is recorded as a round-trip UTC string.
		var profile = new LaunchProfile { Repo = repo, PortDir = dir, ProbedAt = DateTime.UtcNow.ToString("o") };
		if (dir.Length == 0 || !Directory.Exists(dir))
		{
			profile.Reason = "端口目录不存在";
			return profile;
		}

		// Candidates are sorted by RankEntry and then by shorter path.
		var candidates = LauncherHeadless.FindCandidates(dir).Select(candidate => new { Candidate = candidate, Score = RankEntry(candidate) })
			.OrderByDescending(item => item.Score).ThenBy(item => item.Candidate.Relative.Length).ToList();

		// 入口优先取适配清单声明且确实存在的文件，其次安装记录里的主程序，最后是目录里评分最高的可执行文件（文档 §2.7.1）。
		var declared = (adapter?.Launch?.Exe ?? "").Replace('\\', '/');
		// The declared entry is used only if that file exists in the port directory.
		var entry = "";
		if (declared.Length > 0 && File.Exists(Path.Combine(dir, declared.Replace('/', Path.DirectorySeparatorChar))))
		{
			entry = declared;
			profile.Evidence.Add("适配清单声明的入口：" + declared);
		}
		if (entry.Length == 0 && !string.IsNullOrWhiteSpace(exe))
		{
			var installed = exe.Replace('\\', '/');
			if (File.Exists(Path.Combine(dir, installed.Replace('/', Path.DirectorySeparatorChar))))
			{
				entry = installed;
				profile.Evidence.Add("安装记录里的主程序：" + installed);
			}
		}
		if (entry.Length == 0 && candidates.Count > 0)
		{
			entry = candidates[0].Candidate.Relative;
			profile.Evidence.Add("目录里评分最高的可执行文件：" + entry);
		}
		if (entry.Length == 0)
		{
			profile.Reason = "目录里没有可执行文件";
			return profile;
		}
		profile.Entry = entry;

		// 语义入口：命令行脚本不是引擎（文档 §2.7.3）
		var probeTarget = entry;
		// Only .cmd and .bat entries are resolved; on success Entry becomes the engine exe and
		// ScriptEntry keeps the script.
		if (Regex.IsMatch(entry, @"\.(cmd|bat)$", RegexOptions.IgnoreCase)
			&& ResolveScriptEntry(dir, entry) is { } scriptEntry)
		{
			profile.ScriptEntry = entry;
			probeTarget = scriptEntry.Relative;
			profile.Evidence.Add("命令行脚本 " + entry + " 启动的是 " + scriptEntry.Relative);
			profile.Entry = scriptEntry.Relative;
		}
		profile.ProbeTarget = probeTarget;

		// 一个游戏常有好几个可执行文件，最热门的入口常常是启动器壳；真正的启动参数属于引擎核心，
		// 所以再多探测几个候选（文档 §2.6）。
		var targets = new List<string> { probeTarget };
		// After the entry, up to three more ranked .exe candidates are added, skipping excluded
		// names and case-insensitive duplicates.
		foreach (var item in candidates)
		{
			if (targets.Count >= MaxProbes)
			{
				break;
			}
			if (item.Candidate.Relative.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
				&& !ProbeExclude.IsMatch(item.Candidate.Name)
				&& !targets.Any(other => string.Equals(other, item.Candidate.Relative, StringComparison.OrdinalIgnoreCase)))
			{
				targets.Add(item.Candidate.Relative);
			}
		}

		var probes = new List<ProbeAttempt>();
		foreach (var relative in targets)
		{
			var absolute = Path.GetFullPath(Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar)));
			if (!File.Exists(absolute))
			{
				continue;
			}
			var exe64 = absolute.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
			// Only .exe targets have their image head scanned; other targets get an empty scan.
			var scanText = exe64 ? ReadHead(absolute) : "";
			HelpGrammar? probeGrammar = null;
			var probeSubs = new List<HelpCommand>();
			LaunchShape? probePlan = null;
			(List<string> Argv, string Source)? probeErrorArgv = null;
			// With deep off, nothing is executed and only the static scan is recorded.
			if (deep && exe64)
			{
				var probe = await ProbeGrammarAsync(absolute, cancellation).ConfigureAwait(false);
				probeGrammar = probe.Grammar;
				probeSubs = probe.SubGrammars;
				probePlan = DeriveLaunchArgs(probe.Grammar, probe.SubGrammars);
				// 再让程序自己说：它的报错直接写着该怎么调用（文档 §2.6）。
				probeErrorArgv = InferArgvFromError(probe.Text);
			}
			probes.Add(new ProbeAttempt
			{
				Relative = relative,
				EnvNames = ScanEnvNames(scanText),
				Flags = ScanFlags(scanText),
				Grammar = probeGrammar,
				SubGrammars = probeSubs,
				Plan = probePlan,
				ErrorArgv = probeErrorArgv
			});
			// 命令行里有 exe、或已经从报错里直接推出了参数形态：这就是要用的入口，余下的备选不值得再探。
			if (probePlan?.Args.Contains("{gameExe}") == true || probeErrorArgv != null)
			{
				// Probing stops at the first target that yields {gameExe} or an error-derived
				// argv.
				break;
			}
		}

		// The best probe is chosen in this order: {gameExe} plan, any plan, parsed help, env
		// names, then the first probe.
		var best = probes.FirstOrDefault(item => item.Plan?.Args.Contains("{gameExe}") == true)
			?? probes.FirstOrDefault(item => item.Plan != null)
			?? probes.FirstOrDefault(item => item.Grammar?.Ok == true)
			?? probes.FirstOrDefault(item => item.EnvNames.Count > 0)
			?? probes.FirstOrDefault();
		if (best == null)
		{
			profile.Reason = "目录里没有可执行文件";
			return profile;
		}
		// The head is read again from the best probe for the guard check below.
		var scan = best.Relative.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
			? ReadHead(Path.Combine(dir, best.Relative.Replace('/', Path.DirectorySeparatorChar))) : "";

		// 镜像自己说“不能单独启动”就信它。
		if (GuardText.IsMatch(scan))
		{
			// The matched guard phrase is quoted in the evidence; the profile becomes guarded.
			var found = GuardText.Match(scan).Value;
			profile.Evidence.Add(best.Relative + " 拒绝独立启动（镜像里写着“" + found.Trim() + "”）");
			profile.Guarded = true;
			// 发行方自己的启动路径：脚本用选项/位置参数把游戏交给引擎。
			if (PickWrapper(dir, best.Relative, ListScripts(dir)) is { } wrapper)
			{
				// A guarded entry switches to the publisher's script when PickWrapper finds any
				// scored script.
				profile.ScriptEntry = wrapper.Relative;
				profile.Entry = wrapper.Relative;
				profile.WrapperArgs = wrapper.Args;
				profile.Evidence.Add("改用它自己的启动脚本 " + wrapper.Relative);
				if (wrapper.Args.Count > 0)
				{
					profile.Evidence.Add("脚本用 " + wrapper.Args[0] + " 接收游戏位置");
				}
			}
		}
		// When a later candidate probed better, it becomes the probe target; Entry follows only
		// when no script entry was set.
		if (!string.Equals(best.Relative, probeTarget, StringComparison.OrdinalIgnoreCase))
		{
			// 声明的入口不是结果最好的那次探测：改用探测结果更好的那个程序（文档 §2.6）。
			profile.Evidence.Add($"声明的入口没有可用命令行，改用 {best.Relative}");
			probeTarget = best.Relative;
			profile.ProbeTarget = probeTarget;
			if (profile.ScriptEntry.Length == 0)
			{
				profile.Entry = probeTarget;
			}
		}

		// 目标含 {gameExe}，且所有必填位置参数都已到位（Unfillable 在 BuildShape 里计）时，这份命令行直接可用；
		// 否则看有没有脚本能替它补全参数。
		var gameArgRecognized = best.Plan?.Args.Contains("{gameExe}") == true && best.Plan.Unfillable == 0;
		// An unguarded wrapper replaces the entry only when its command line is not already usable
		// and it scores at least 35, e.g. mentions the engine (20) and takes an argument (15).
		if (!profile.Guarded && profile.ScriptEntry.Length == 0 && !gameArgRecognized
			&& PickWrapper(dir, best.Relative, ListScripts(dir)) is { } tool && tool.Args.Count > 0 && tool.Score >= 35)
		{
			profile.ScriptEntry = tool.Relative;
			profile.Entry = tool.Relative;
			profile.WrapperArgs = tool.Args;
			profile.Evidence.Add($"同名脚本 {tool.Relative} 负责补全参数，改用它启动");
		}

		var envNames = best.EnvNames;
		var flags = best.Flags;
		// Names and flags are sorted ordinally so saved profiles are stable from run to run.
		profile.EnvNames = envNames.OrderBy(name => name, StringComparer.Ordinal).ToList();
		profile.Flags = flags.OrderBy(name => name, StringComparer.Ordinal).ToList();

		var prefix = PickPrefix(envNames);
		profile.Prefix = prefix;

		// 游戏目录：同前缀环境变量统一归位为“指向游戏目录的变量”，才能跨安装复跑（文档 §2.7.4）。
		var env = new Dictionary<string, string>(StringComparer.Ordinal);
		if (prefix.Length > 0)
		{
			// Only the first directory suffix present is mapped, checked in this order.
			foreach (var suffix in new[] { "GAME_DIR", "GAME_PATH", "GAME_ROOT", "GAME_FOLDER", "TITLE_DIR" })
			{
				var name = prefix + "_" + suffix;
				if (envNames.Contains(name))
				{
					env[name] = "{gameDir}";
					profile.Evidence.Add("镜像里读到 " + name);
					break;
				}
			}
		}
		// LAUNCHER_GAME_DIR is mapped whenever present, even with no prefix.
		if (envNames.Contains("LAUNCHER_GAME_DIR"))
		{
			env["LAUNCHER_GAME_DIR"] = "{gameDir}";
		}

		// 缓存变量：provision 按此摆放着色器缓存与持久化状态（文档 §2.7.4.1）。
		var cacheKeys = new List<string>();
		if (prefix.Length > 0)
		{
			// Only the first cache suffix present is recorded as a cache key.
			foreach (var suffix in new[] { "CACHE_DIR", "CACHE_PATH", "SHADER_CACHE_DIR" })
			{
				var name = prefix + "_" + suffix;
				if (envNames.Contains(name))
				{
					cacheKeys.Add(name);
					profile.Evidence.Add("镜像里读到 " + name);
					break;
				}
			}
		}

		var grammar = best.Grammar ?? new HelpGrammar();
		var subGrammars = best.SubGrammars;
		if (grammar.Ok)
		{
			profile.Evidence.Add($"--help 解析成功（{grammar.Commands.Count} 个子命令）");
		}
		if (subGrammars.Count > 0)
		{
			profile.Evidence.Add("探测了 " + string.Join("、", subGrammars.Select(command => command.Name)) + " 的用法");
		}
		// A plan comes from the best probe, then from the error-derived argv, then from deriving
		// again.
		var plan = best.Plan
			?? (best.ErrorArgv is { } inferred ? new LaunchShape { Args = inferred.Argv } : null)
			?? DeriveLaunchArgs(grammar, subGrammars);
		if (best.ErrorArgv != null)
		{
			profile.Evidence.Add("从入口程序的报错里推出它需要一个主程序参数");
		}
		var seriesArgs = DeriveSeriesArgs(subGrammars, grammar.Options);
		var gameSet = subGrammars.Any(command => command.Options.Any(option => option.Flag == "--set"))
			|| grammar.Options.Any(option => option.Flag == "--set");
		var envParams = DeriveEnvParams(envNames, prefix);

		var launchArgs = plan == null ? new List<string>() : new List<string>(plan.Args);
		// 脚本是入口且被壳拒绝或已拿到参数形态时按脚本启动；脚本入口没有探测出命令行时，参数留空交给脚本自己。
		var entryMode = profile.ScriptEntry.Length > 0 && (profile.Guarded || profile.WrapperArgs.Count > 0);
		// A script entry launches as the script when guarded or when it gathered arguments; a
		// script with no plan and no guard launches with no arguments.
		var scriptCommandLine = profile.ScriptEntry.Length > 0 && plan == null && !profile.Guarded;
		if (scriptCommandLine)
		{
			launchArgs = new List<string>();
		}
		var gameExe = launchArgs.Contains("{gameExe}");
		var gameDir = launchArgs.Contains("{gameDir}");

		// 程序名与环境变量都没有交代游戏路径时，至少把 provision 建的游戏目录变量摆进去（文档 §2.7.2）。
		if (!gameExe && !gameDir && prefix.Length > 0 && !env.ContainsKey(prefix + "_GAME_DIR"))
		{
			// Example: with prefix FOO and neither {gameExe} nor {gameDir} in the arguments,
			// FOO_GAME_DIR is added unless already mapped, even if FOO_GAME_PATH was.
			env[prefix + "_GAME_DIR"] = "{gameDir}";
		}

		// The script's own argument shape replaces anything derived from the engine's help.
		if (profile.Guarded && profile.WrapperArgs.Count > 0)
		{
			// 必须把脚本收参数的形态原样保留：PS1 用 -Game 一类参数，.cmd 用 %~1。
			launchArgs = new List<string>(profile.WrapperArgs);
		}
		else if (entryMode && profile.WrapperArgs.Count > 0)
		{
			// 脚本自己就是入口：沿用它收集到的参数形态（游戏路径参数与跳过分支的开关）。
			launchArgs = new List<string>(profile.WrapperArgs);
		}
		// The script runs when the entry is guarded or script-driven; otherwise the probe target
		// runs.
		var launchExe = (profile.Guarded || entryMode) && profile.ScriptEntry.Length > 0
			? profile.ScriptEntry
			: scriptCommandLine ? profile.ScriptEntry : probeTarget;
		// GuiOnly is true only when there are no arguments and no --set option.
		profile.Launch = new AdapterLaunch
		{
			Exe = launchExe,
			// 字符串参数照原样转成字面量模板项
			ArgsTemplate = LaunchTemplateItem.Parse(new JsonArray(launchArgs.Select(arg => (JsonNode?)JsonValue.Create(arg)).ToArray())),
			AlwaysArgs = [],
			SupportsSet = gameSet,
			GuiOnly = launchArgs.Count == 0 && !gameSet,
			EnvParams = envParams,
			CacheEnvKeys = cacheKeys,
			SeriesArgs = seriesArgs,
			Notes = BuildNotes(plan, entry, prefix, launchArgs.Count == 0 && !gameSet, env, cacheKeys, envParams)
		};
		profile.Env = env;
		// Preload cache keys fall back to PREFIX_CACHE_DIR when no cache variable was read.
		if (DerivePreload(subGrammars) is { } preload)
		{
			// 预热跑在提供这个预热子命令的程序上（文档 §2.7.3）。
			profile.Preload = new AdapterPreload
			{
				Exe = probeTarget,
				ArgsTemplate = LaunchTemplateItem.Parse(new JsonArray(preload.ArgsTemplate.Select(arg => (JsonNode?)JsonValue.Create(arg)).ToArray())),
				CacheEnvKeys = cacheKeys.Count > 0 ? cacheKeys : prefix.Length > 0 ? [prefix + "_CACHE_DIR"] : [],
				SupportsMode = preload.Mode == "preload",
				SupportsJobs = preload.ArgsTemplate.Contains("{jobs}"),
				Notes = preload.Note
			};
		}
		// Commands lists the one-line subcommand first, then the listed commands;
		// ValidateArgsTemplate checks manifest arguments against it.
		profile.Commands = (best.Grammar?.Subcommand is { Length: > 0 } sub ? new List<string> { sub } : new List<string>())
			.Concat(best.Grammar?.Commands.Select(command => command.Name) ?? [])
			.ToList();

		// Example: {gameExe} 45 + parsed help 20 = 65 gives 0.65, below the 0.7 needed for the
		// "signals sufficient" reason.
		var score = 0;
		if (gameExe)
		{
			score += 45;
		}
		else if (gameDir)
		{
			score += 35;
		}
		else if (launchArgs.Count == 0 && !gameSet && env.Count > 0)
		{
			score += 25;
		}
		if (grammar.Ok)
		{
			score += 20;
		}
		if (prefix.Length > 0)
		{
			score += 15;
		}
		if (cacheKeys.Count > 0)
		{
			score += 10;
		}
		if (subGrammars.Count > 0)
		{
			score += 10;
		}
		if (plan != null && RunWords.IsMatch(plan.Command))
		{
			score += 10;
		}
		// The score is capped at 100 before scaling, so 110 still gives 1.0.
		profile.Confidence = Math.Min(100, score) / 100.0;
		if (profile.Reason.Length == 0)
		{
			profile.Reason = profile.Confidence >= 0.7 ? "信号充分" : "信号不足，建议人工确认";
		}
		return profile;
	}

	/// <summary>
	/// 把清单与探测结果合成最终采用的适配（文档 §2.7.1）：清单有的以清单为准，清单没写的由探测补上。
	/// </summary>
	internal static LauncherAdapter? EffectiveAdapter(LauncherAdapter? adapter, LaunchProfile? profile)
	{
		// When either side has no launch section, the adapter is returned as-is, which may be
		// null.
		if (adapter?.Launch == null || profile?.Launch == null)
		{
			return adapter;
		}

		var verified = adapter.Launch;
		var detected = profile.Launch;

		// 清单里验证过的启动方式优先，人工发起的探测才接管（文档 §2.7.3）。
		if (verified.Verified && !profile.Manual)
		{
			// A verified manifest launch is kept unchanged unless the profile came from a manual
			// probe.
			return adapter;
		}
		// Only literal template items are compared and validated.
		var verifiedArgs = verified.ArgsTemplate.Where(item => item.Literal != null).Select(item => item.Literal!).ToList();
		// 清单参数的子命令在这个版本里不存在时，给出原因。
		var problem = ValidateArgsTemplate(verifiedArgs, profile);

		// 清单参数有效、探测也没有落到脚本上时，沿用清单的参数。
		var detectedExe = detected.Exe.Length > 0 ? detected.Exe : profile.Entry;
		// A detected entry ending in .cmd, .bat or .ps1 means the script's arguments replace the
		// manifest's.
		var enteredPrewriteTool = Regex.IsMatch(detectedExe, @"\.(cmd|bat|ps1)$", RegexOptions.IgnoreCase);
		// The manifest arguments are kept only for an automatic probe, with at least one argument,
		// no validation problem and no detected script.
		var keepVerifiedArgs = !profile.Manual
			&& verifiedArgs.Count > 0
			&& problem == null
			&& !enteredPrewriteTool;

		var verifiedExe = verified.Exe;
		var exeDiffers = detectedExe.Length > 0 && verifiedExe.Length > 0
			&& !string.Equals(detectedExe, verifiedExe, StringComparison.OrdinalIgnoreCase);
		// With manifest arguments kept, the manifest exe wins; otherwise a differing or missing
		// manifest exe gives way to the detected one.
		var exe = keepVerifiedArgs
			? (verifiedExe.Length > 0 ? verifiedExe : detectedExe)
			: (exeDiffers || verifiedExe.Length == 0 ? detectedExe : verifiedExe);

		// Manifest env params win; otherwise the detected mapping is used unless the chosen
		// arguments already carry display placeholders or flags.
		var envParams = verified.EnvParams;
		if (envParams.Count == 0)
		{
			var args = keepVerifiedArgs
				? verifiedArgs
				: detected.ArgsTemplate.Where(item => item.Literal != null).Select(item => item.Literal!).ToList();
			// 参数模板里已经带画面参数时，不再叠加环境变量映射。
			envParams = Regex.IsMatch(string.Join(' ', args), @"\{res|\{dlss|\{framegen|\{fps\}|--res|--dlss|--framegen|--fps")
				? new Dictionary<string, string>(StringComparer.Ordinal)
				: detected.EnvParams;
		}
		// Manifest notes win, but a validation problem that made the arguments change replaces
		// them with an explanation.
		var notes = verified.Notes.Length > 0 ? verified.Notes : detected.Notes;
		if (problem != null && !keepVerifiedArgs && detected.ArgsTemplate.Count > 0)
		{
			var detectedArgs = detected.ArgsTemplate.Where(item => item.Literal != null).Select(item => item.Literal!).ToList();
			notes = problem + "，已改用探测到的启动方式：" + string.Join(' ', detectedArgs);
		}
		// SupportsSet, Env and Verified always come from the manifest; GuiOnly does too whenever
		// it has literal arguments.
		var launch = new AdapterLaunch
		{
			Exe = exe,
			ArgsTemplate = keepVerifiedArgs ? verified.ArgsTemplate : detected.ArgsTemplate,
			AlwaysArgs = verified.AlwaysArgs.Count > 0 ? verified.AlwaysArgs : detected.AlwaysArgs,
			SupportsSet = verified.SupportsSet,
			GuiOnly = verifiedArgs.Count > 0 ? verified.GuiOnly : detected.GuiOnly,
			CacheEnvKeys = verified.CacheEnvKeys.Count > 0 ? verified.CacheEnvKeys : detected.CacheEnvKeys,
			EnvParams = envParams,
			SeriesArgs = verified.SeriesArgs.Count > 0 ? verified.SeriesArgs : detected.SeriesArgs,
			Env = verified.Env,
			Verified = verified.Verified,
			Notes = notes
		};

		// Profile variables go first and manifest variables overwrite any with the same key.
		var env = new Dictionary<string, string>(profile.Env, StringComparer.Ordinal);
		foreach (var (key, value) in adapter.Env)
		{
			env[key] = value;
		}
		// A manifest preload wins over the detected one.
		var preload = adapter.Preload ?? profile.Preload;
		return new LauncherAdapter
		{
			Repo = adapter.Repo,
			Id = adapter.Id,
			Title = adapter.Title,
			Family = adapter.Family,
			FamilyLabel = adapter.FamilyLabel,
			Deployable = adapter.Deployable,
			Buildable = adapter.Buildable,
			SkipReason = adapter.SkipReason,
			Url = adapter.Url,
			Logo = adapter.Logo,
			Status = adapter.Status,
			StatusLabel = adapter.StatusLabel,
			Stars = adapter.Stars,
			Summary = adapter.Summary,
			Confidence = adapter.Confidence,
			Tags = adapter.Tags,
			Release = adapter.Release,
			Deploy = adapter.Deploy,
			Launch = launch,
			Preload = preload,
			Params = adapter.Params,
			Env = env,
			Clone = adapter.Clone,
			BuildOverrides = adapter.BuildOverrides
		};
	}

	internal static string? ValidateArgsTemplate(List<string> argsTemplate, LaunchProfile? profile)
	{
		// Nothing to check without arguments or a profile; only a first item that looks like a
		// lower-case subcommand is validated.
		if (argsTemplate.Count == 0 || profile == null)
		{
			return null;
		}
		var command = argsTemplate[0];
		if (!Regex.IsMatch(command, @"^[a-z][\w-]*$"))
		{
			return null;
		}

		// Known commands compare in lower case; with none recorded the template is accepted.
		var known = profile.Commands.Select(item => item.ToLowerInvariant()).Where(item => item.Length > 0).ToList();
		if (known.Count == 0)
		{
			// 没有可校验的命令信息时，保持原样。
			return null;
		}
		if (known.Contains(command.ToLowerInvariant()))
		{
			return null;
		}
		// The message names the missing command and lists at most six known ones, adding an
		// ellipsis when there are more.
		return $"该版本没有 `{command}` 子命令（只有 {string.Join('、', known.Take(6))}{(known.Count > 6 ? "…" : "")}）";
	}

	static string BuildNotes(
		LaunchShape? plan,
		string entry,
		string prefix,
		bool guiOnly,
		Dictionary<string, string> env,
		List<string> cacheKeys,
		Dictionary<string, string> envParams)
	{
		// Parts are added in a fixed order and joined with a full-width semicolon.
		var parts = new List<string>();
		if (plan != null && plan.Command.Length > 0)
		{
			parts.Add("子命令 " + plan.Command);
		}
		if (plan != null && plan.Args.Contains("{gameExe}"))
		{
			parts.Add("主程序走命令行位置参数");
		}
		if (guiOnly)
		{
			parts.Add("没有命令行，只靠环境变量启动");
		}
		if (prefix.Length > 0)
		{
			parts.Add("环境变量前缀 " + prefix);
		}
		if (cacheKeys.Count > 0)
		{
			parts.Add("缓存变量 " + string.Join('/', cacheKeys));
		}
		if (envParams.Count > 0)
		{
			parts.Add($"画面参数映射 {envParams.Count} 项");
		}
		// With no parts, the notes fall back to naming the entry.
		return parts.Count > 0 ? string.Join('；', parts) : "入口 " + entry;
	}

	/// <summary>
	/// FromImage is true when the help text came from image strings instead of a run, and then no
	/// sub-helps were asked.
	/// </summary>
	sealed class GrammarProbe
	{
		internal bool FromImage { get; init; }
		internal HelpGrammar Grammar { get; init; } = new HelpGrammar();
		internal List<HelpCommand> SubGrammars { get; init; } = new List<HelpCommand>();
		internal string Text { get; init; } = "";
	}

	/// <summary>
	/// Holds one probed target; Grammar, Plan and ErrorArgv stay null when the target was only
	/// scanned.
	/// </summary>
	sealed class ProbeAttempt
	{
		internal HelpGrammar? Grammar { get; init; }
		internal LaunchShape? Plan { get; init; }
		internal (List<string> Argv, string Source)? ErrorArgv { get; init; }
		internal string Relative { get; init; } = "";
		internal HashSet<string> EnvNames { get; init; } = new HashSet<string>(StringComparer.Ordinal);
		internal HashSet<string> Flags { get; init; } = new HashSet<string>(StringComparer.Ordinal);
		internal List<HelpCommand> SubGrammars { get; init; } = new List<HelpCommand>();
	}
}
