/*
 * Reads local launch settings for an executable and builds the ProcessStartInfo that runs it.
 * Arguments come from one of two places: JSON descriptor files beside the executable or in its
 * parent folder (TryDetectArguments), or a .cmd/.bat script (TryReadBatchScript), which also
 * yields an executable and its SET variables. Both paths filter entries through
 * NormalizeArguments. StartInfo passes everything to BuildEffectiveLaunch, which expands
 * placeholders, cleans the environment and adds pass-through settings. leonida.exe gets those
 * settings as environment variables; any other executable gets command-line flags. Values already
 * in the caller's arguments or environment always win.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace LauncherVI.Engine;

internal static class LauncherLocalRepository
{
    internal const string Id = "@local";

    /// <summary>
    /// True only for a fully qualified path ending in .exe (any case) whose file exists at call
    /// time; a bare "game.exe" is rejected even if present in the current directory.
    /// </summary>
    internal static bool IsExecutable(string path) =>
        Path.IsPathFullyQualified(path) && string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(path);

    /// <summary>
    /// Each non-empty line becomes one argument and spaces inside a line are kept, so "--res 1440"
    /// on one line stays a single argument.
    /// </summary>
    internal static string[] ParseArguments(string text) =>
        NormalizeArguments(text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// A null sequence yields an empty array. Whitespace-only entries are dropped, and so is any
    /// entry containing NUL, CR or LF, which is removed whole rather than cleaned. Kept entries are
    /// not trimmed.
    /// </summary>
    internal static string[] NormalizeArguments(IEnumerable<string> arguments) =>
        (arguments ?? []).Where(arg => !string.IsNullOrWhiteSpace(arg) && arg.IndexOfAny(['\0', '\r', '\n']) < 0).ToArray();

    /// <summary>
    /// Candidates are tried in a fixed order. The executable's folder is searched for version.json,
    /// launch.json, launcher.json and repository.json, then the parent folder for version.json and
    /// launch.json. The first file that yields a non-empty normalized list wins. On false both
    /// outputs stay empty.
    /// </summary>
    internal static bool TryDetectArguments(string executable, out string[] arguments, out string source)
    {
        arguments = [];
        source = string.Empty;
        var directory = Path.GetDirectoryName(executable) ?? string.Empty;
        // A bare file name has no directory part, so there is nothing to search.
        if (directory.Length == 0) return false;
        var parent = Path.GetDirectoryName(directory);
        // 仅从携带任务元数据的启动描述文件读取参数，避免误把仓库内的
        // package.json/Cargo.toml 当作游戏启动参数执行。
        var candidates = new List<string>
        {
            Path.Combine(directory, "version.json"),
            Path.Combine(directory, "launch.json"),
            Path.Combine(directory, "launcher.json"),
            Path.Combine(directory, "repository.json")
        };
        // The parent is null when the executable's folder is a root, so only the four local files
        // are tried.
        candidates.AddRange(parent == null ? [] : [Path.Combine(parent, "version.json"), Path.Combine(parent, "launch.json")]);
        // Any path listed twice is tried once, compared case-insensitively.
        foreach (var candidate in candidates.ToArray().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(candidate)) continue;
            try
            {
                // Comments and trailing commas are tolerated. Malformed JSON or a read error falls
                // to the catch blocks and the next candidate is tried.
                using var document = JsonDocument.Parse(File.ReadAllText(candidate), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                var root = document.RootElement;
                var element = root;
                // When the root has a "launch" object, only that object is searched. For example,
                // {"launch":{"args":["-x"]}} yields ["-x"].
                if (root.TryGetProperty("launch", out var launch) && launch.ValueKind == JsonValueKind.Object) element = launch;
                // "arguments" is preferred; if it is absent or not an all-string array, "args" is
                // tried next.
                if (!(TryReadStringArray(element, "arguments", out arguments) || TryReadStringArray(element, "args", out arguments))) continue;
                arguments = NormalizeArguments(arguments);
                // A list that is empty after filtering counts as missing, so later candidates
                // still get a chance.
                if (arguments.Length == 0) continue;
                source = candidate;
                return true;
            }
            catch (JsonException) { }
            catch (IOException) { }
        }
        return false;
    }

    /// <summary>
    /// All or nothing: a single non-string element rejects the whole array. An empty array succeeds
    /// with zero values.
    /// </summary>
    private static bool TryReadStringArray(JsonElement element, string name, out string[] values)
    {
        values = [];
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array) return false;
        var collected = new List<string>();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) return false;
            collected.Add(item.GetString() ?? string.Empty);
        }
        values = collected.ToArray();
        return true;
    }

    /// <summary>
    /// Placeholders are matched case-insensitively, and {gamePath} is an alias for {gameExe}. With
    /// gameDir C:\G, "{GameDir}\save" becomes "C:\G\save". BuildEffectiveLaunch passes the launched
    /// executable's folder as installDir.
    /// </summary>
    internal static string[] ExpandArguments(IEnumerable<string> arguments, string installDir, string gameDir, string gameExe) =>
        NormalizeArguments(arguments).Select(value => value
            .Replace("{installDir}", installDir, StringComparison.OrdinalIgnoreCase)
            .Replace("{gameDir}", gameDir, StringComparison.OrdinalIgnoreCase)
            .Replace("{gameExe}", gameExe, StringComparison.OrdinalIgnoreCase)
            .Replace("{gamePath}", gameExe, StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>
    /// Keys are trimmed and compared case-insensitively, so a later "Path" overwrites an earlier
    /// "PATH". Entries with an empty key, a key containing '=' or NUL, or a value containing NUL
    /// are skipped. A null value becomes an empty string.
    /// </summary>
    internal static Dictionary<string, string> NormalizeEnvironment(IEnumerable<KeyValuePair<string, string>>? environment)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in environment ?? [])
        {
            var key = entry.Key.Trim();
            if (key.Length == 0 || key.Contains('=') || key.Contains('\0')) continue;
            var value = entry.Value ?? string.Empty;
            if (value.Contains('\0')) continue;
            values[key] = value;
        }
        return values;
    }

    // 有些本地游戏把真实命令写在 cmd/bat 脚本里。这里只接受显式启动某个仓库
    // .exe 的命令，并保留脚本中的 SET 环境变量；其它维护命令一律忽略。
    internal static bool TryReadBatchScript(string scriptPath, string gameExe, out string executable, out string[] arguments, out Dictionary<string, string> environment, out string error)
    {
        executable = string.Empty;
        arguments = [];
        environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        error = string.Empty;
        var extension = Path.GetExtension(scriptPath);
        if (!extension.Equals(".cmd", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".bat", StringComparison.OrdinalIgnoreCase))
        {
            error = "请选择 .cmd 或 .bat 脚本。";
            return false;
        }
        if (!File.Exists(scriptPath))
        {
            error = "脚本不存在。";
            return false;
        }

        // The full path gives an absolute folder even for a relative script path; it serves both
        // %~dp0 and relative executable tokens.
        var scriptDirectory = Path.GetDirectoryName(Path.GetFullPath(scriptPath))!;
        var gameDirectory = Path.GetDirectoryName(gameExe) ?? string.Empty;
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // These are seeded before scanning so SET lines and commands can refer to %GAME% and
        // %DARNER_GAME_DIR%.
        if (gameExe.Length > 0) variables["GAME"] = gameExe;
        if (gameDirectory.Length > 0) variables["DARNER_GAME_DIR"] = gameDirectory;

        // The fixed batch forms are replaced first, then each %NAME% is looked up in variables,
        // and unknown names stay literal. With the script in C:\S, "%~dp0bin\a.exe" becomes
        // "C:\S\bin\a.exe". %* is removed. Because variables is captured, a SET affects only lines
        // after it.
        string ExpandValue(string value) =>
            Regex.Replace(
                value
                    .Replace("%~dp0", scriptDirectory.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)
                    .Replace("%~1", gameExe, StringComparison.OrdinalIgnoreCase)
                    .Replace("%%~dpI", gameDirectory, StringComparison.OrdinalIgnoreCase)
                    .Replace("%%~dp1", gameDirectory, StringComparison.OrdinalIgnoreCase)
                    .Replace("%*", string.Empty, StringComparison.Ordinal),
                "%([A-Za-z_][A-Za-z0-9_]*)%",
                match => variables.TryGetValue(match.Groups[1].Value, out var replacement) ? replacement : match.Value);

        var launchFound = false;
        // Lines are read in order and scanning stops at the first launch command, so SET lines
        // after it are never read.
        foreach (var rawLine in File.ReadLines(scriptPath))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("::", StringComparison.Ordinal)) continue;
            // A leading @ is stripped so "@start ..." or "@set ..." is parsed like the bare form.
            if (line.StartsWith("@", StringComparison.Ordinal)) line = line[1..].TrimStart();
            if (line.StartsWith("rem ", StringComparison.OrdinalIgnoreCase) || line.Equals("rem", StringComparison.OrdinalIgnoreCase)) continue;

            // "set /a" and "set /p" are skipped, and the quoted form set "X=1" is unwrapped. Lines
            // with no '=' or a leading '=' are ignored, as are names containing spaces or %.
            if (line.StartsWith("set ", StringComparison.OrdinalIgnoreCase))
            {
                var assignment = line[4..].Trim();
                if (assignment.StartsWith("/", StringComparison.Ordinal)) continue;
                if (assignment.Length >= 2 && assignment[0] == '"' && assignment[^1] == '"') assignment = assignment[1..^1];
                var equals = assignment.IndexOf('=');
                if (equals <= 0) continue;
                var name = assignment[..equals].Trim();
                var value = assignment[(equals + 1)..].Trim();
                if (name.Length == 0 || name.Contains('%') || name.Contains(' ')) continue;
                // GAME is forced to the caller's executable when one is given. A value using
                // either for-loop directory form is replaced entirely by the game directory.
                if (name.Equals("GAME", StringComparison.OrdinalIgnoreCase) && gameExe.Length > 0)
                    value = gameExe;
                else if (value.Contains("%%~dpI", StringComparison.OrdinalIgnoreCase) || value.Contains("%%~dp1", StringComparison.OrdinalIgnoreCase))
                    value = gameDirectory;
                else
                    value = ExpandValue(value);
                // Outer quotes are removed after expansion, so SET X="C:\a b" stores C:\a b.
                if (value.Length >= 2 && value[0] == '"' && value[^1] == '"') value = value[1..^1];
                variables[name] = value;
                continue;
            }

            // Control-flow and housekeeping commands are skipped whole, so a launch written inside
            // an if or for line is never picked up.
            if (line.StartsWith("if ", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("for ", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("echo ", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("echo.", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("mkdir ", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("cd ", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("pushd ", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("popd", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("pause", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("exit", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("goto ", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("setlocal", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("endlocal", StringComparison.OrdinalIgnoreCase))
                continue;

            // Text from the first unquoted '>' onward is dropped, so "a.exe -x > log.txt" keeps
            // "a.exe -x".
            var redirectIndex = IndexOfUnquoted(line, '>');
            if (redirectIndex >= 0)
                line = line[..redirectIndex].Trim();
            if (line.Length == 0) continue;

            // Tokens are split with quotes respected, then expanded; empty results are removed.
            var tokens = ParseCommandLine(line).Select(ExpandValue).Where(token => token.Length > 0).ToList();
            if (tokens.Count == 0) continue;
            // Example: start "Game" /D C:\G game.exe -x becomes [game.exe, -x]. The title is
            // dropped first, then /D together with its value. call only loses its own token.
            if (tokens[0].Equals("start", StringComparison.OrdinalIgnoreCase) || tokens[0].Equals("call", StringComparison.OrdinalIgnoreCase))
            {
                var isStart = tokens[0].Equals("start", StringComparison.OrdinalIgnoreCase);
                tokens.RemoveAt(0);
                if (tokens.Count > 0 && tokens[0].Length == 0) tokens.RemoveAt(0);
                if (isStart)
                {
                    // START takes a leading quoted argument as the window title; an empty "" yields no token.
                    var rest = line.StartsWith("start", StringComparison.OrdinalIgnoreCase) ? line[5..].TrimStart() : string.Empty;
                    if (rest.StartsWith('"') && !rest.StartsWith("\"\"", StringComparison.Ordinal) && tokens.Count > 0) tokens.RemoveAt(0);
                    // START switches come before the command; /D, /NODE and /AFFINITY take a value.
                    while (tokens.Count > 0 && tokens[0].StartsWith('/'))
                    {
                        var takesValue = tokens[0].Equals("/d", StringComparison.OrdinalIgnoreCase) || tokens[0].Equals("/node", StringComparison.OrdinalIgnoreCase) || tokens[0].Equals("/affinity", StringComparison.OrdinalIgnoreCase);
                        tokens.RemoveAt(0);
                        if (takesValue && tokens.Count > 0) tokens.RemoveAt(0);
                    }
                }
            }
            if (tokens.Count == 0) continue;
            // A first token without .exe is looked up on PATH; if that lookup fails the line is
            // skipped rather than treated as an error.
            if (!tokens[0].EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                var resolved = ResolvePathExecutable(tokens[0]);
                if (resolved == null) continue;
                tokens[0] = resolved;
            }

            // A relative executable is resolved against the script's folder, not the process's
            // current directory.
            var candidate = tokens[0];
            if (!Path.IsPathFullyQualified(candidate))
                candidate = Path.Combine(scriptDirectory, candidate);
            candidate = Path.GetFullPath(candidate);
            // The first launch-like line whose executable is missing aborts the whole read; later
            // lines are not tried.
            if (!File.Exists(candidate))
            {
                error = "脚本中的仓库 EXE 不存在：" + candidate;
                return false;
            }

            executable = candidate;
            arguments = NormalizeArguments(tokens.Skip(1));
            launchFound = true;
            break;
        }

        if (!launchFound)
        {
            error = "脚本中没有找到仓库 EXE 启动命令。";
            return false;
        }
        // This is re-applied after parsing so the caller's values override any SET of these names
        // in the script. The environment also carries every other SET seen before the launch line.
        if (gameExe.Length > 0) variables["GAME"] = gameExe;
        if (gameDirectory.Length > 0) variables["DARNER_GAME_DIR"] = gameDirectory;
        environment = NormalizeEnvironment(variables);
        return true;
    }

    /// <summary>
    /// Only bare names without a separator or dot are looked up. "notepad" returns the first PATH
    /// entry holding notepad.exe; "app.exe" or "tools\app" return null.
    /// </summary>
    private static string? ResolvePathExecutable(string name)
    {
        if (name.Length == 0 || name.Contains('\\') || name.Contains('/') || name.Contains('.')) return null;
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(directory.Trim('"'), name + ".exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Each double quote toggles quoting and escaped quotes get no special treatment. Returns -1
    /// when every target is quoted or absent.
    /// </summary>
    private static int IndexOfUnquoted(string text, char target)
    {
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '"') quoted = !quoted;
            else if (!quoted && text[i] == target) return i;
        }
        return -1;
    }

    /// <summary>
    /// Quotes toggle grouping and are left out of the tokens. For example, "C:\Program Files\g.exe"
    /// -a gives [C:\Program Files\g.exe, -a]. A bare "" produces no token.
    /// </summary>
    private static List<string> ParseCommandLine(string command)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        foreach (var ch in command)
        {
            if (ch == '"')
            {
                quoted = !quoted;
                continue;
            }
            if (!quoted && char.IsWhiteSpace(ch))
            {
                if (current.Length > 0)
                {
                    result.Add(current.ToString());
                    current.Clear();
                }
                continue;
            }
            current.Append(ch);
        }
        if (current.Length > 0) result.Add(current.ToString());
        return result;
    }

    /// <summary>
    /// Settings not set by the caller keep these defaults. Framegen 0 means no frame-generation
    /// setting; the default Fps of 1000 maps to an fps cap of "0" for leonida.exe.
    /// </summary>
    internal sealed class LocalLaunchPassThrough
    {
        internal int Framegen { get; init; }
        internal string Res { get; init; } = "1440";
        internal string Dlss { get; init; } = "quality";
        internal string FgType { get; init; } = "auto";
        internal int Fps { get; init; } = 1000;
        internal string RayTracing { get; init; } = "off";
        internal string TextureQuality { get; init; } = "high";
        internal string VSync { get; init; } = "off";
        internal bool SeriesS { get; init; }
        internal IReadOnlyList<KeyValuePair<string, string>> ExtraSets { get; init; } = [];
        internal IReadOnlyList<string> ExtraArgs { get; init; } = [];
    }

    // 把 UI 已知参数（profile/output 分辨率等）转成环境变量与命令行补充；
    // 用户显式传入的同名参数优先生效。
    private static readonly Regex EnvVarNamePattern = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);
    /// <summary>
    /// With no pass-through, only the expanded arguments and the cleaned environment are returned.
    /// HasFlag matches either an exact flag or "flag=" form, so an existing "--res=4k" stops --res
    /// from being added. ExtraArgs are appended last in both branches without that check.
    /// </summary>
    internal static (string[] Arguments, Dictionary<string, string> Environment) BuildEffectiveLaunch(
        string path, IEnumerable<string> arguments, string gameDir, string gameExe,
        IEnumerable<KeyValuePair<string, string>>? environment = null,
        LocalLaunchPassThrough? passThrough = null)
    {
        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var finalArgs = ExpandArguments(arguments, directory, gameDir, gameExe).ToList();
        bool HasFlag(string[] flags) => finalArgs.Any(arg => flags.Any(flag =>
            string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase) ||
            arg.StartsWith(flag + "=", StringComparison.OrdinalIgnoreCase)));
        var env = NormalizeEnvironment(environment);
        if (passThrough == null)
        {
            return (finalArgs.ToArray(), env);
        }
        // Only the file name is compared, case-insensitively; the folder does not matter.
        if (string.Equals(Path.GetFileName(path), "leonida.exe", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var kv in BuildLeonidaPassThroughEnv(passThrough))
                if (!env.ContainsKey(kv.Key)) env[kv.Key] = kv.Value;
            // leonida.exe receives "--console series-s", while other executables receive a bare
            // "--series-s".
            if (passThrough.SeriesS && !HasFlag(["--console", "--series-s"]))
            {
                finalArgs.Add("--console");
                finalArgs.Add("series-s");
            }
            foreach (var pair in passThrough.ExtraSets)
            {
                var name = pair.Key.Trim();
                // For leonida.exe, ExtraSets become environment variables only when the name is a
                // valid identifier and not already set. Other executables get them as "--set
                // KEY=VALUE" pairs, which need only a non-blank key.
                if (EnvVarNamePattern.IsMatch(name) && !env.ContainsKey(name)) env[name] = pair.Value;
            }
        }
        else
        {
            // Blank string options are skipped, while the defaults (1440, quality, auto) are added
            // unless already present. Framegen and Fps are emitted only when positive.
            if (!string.IsNullOrWhiteSpace(passThrough.Res) && !HasFlag(["--res"]))
            {
                finalArgs.Add("--res");
                finalArgs.Add(passThrough.Res);
            }
            if (!string.IsNullOrWhiteSpace(passThrough.Dlss) && !HasFlag(["--dlss"]))
            {
                finalArgs.Add("--dlss");
                finalArgs.Add(passThrough.Dlss);
            }
            if (!string.IsNullOrWhiteSpace(passThrough.FgType) && !HasFlag(["--fg-type"]))
            {
                finalArgs.Add("--fg-type");
                finalArgs.Add(passThrough.FgType);
            }
            if (passThrough.Framegen > 0 && !HasFlag(["--framegen"]))
            {
                finalArgs.Add("--framegen");
                finalArgs.Add(passThrough.Framegen.ToString(CultureInfo.InvariantCulture));
            }
            if (passThrough.Fps > 0 && !HasFlag(["--fps"]))
            {
                finalArgs.Add("--fps");
                finalArgs.Add(passThrough.Fps.ToString(CultureInfo.InvariantCulture));
            }
            if (passThrough.SeriesS && !HasFlag(["--series-s", "--console"]))
            {
                finalArgs.Add("--series-s");
            }
            foreach (var pair in passThrough.ExtraSets)
            {
                if (!string.IsNullOrWhiteSpace(pair.Key))
                {
                    finalArgs.Add("--set");
                    finalArgs.Add(pair.Key + "=" + pair.Value);
                }
            }
        }
        if (passThrough.ExtraArgs.Count > 0)
            finalArgs.AddRange(ExpandArguments(passThrough.ExtraArgs, directory, gameDir, gameExe));
        return (finalArgs.ToArray(), env);
    }

    private static Dictionary<string, string> BuildLeonidaPassThroughEnv(LocalLaunchPassThrough parameters)
    {
        var vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Presets map to fixed sizes; any value containing 'x', such as "3440x1440", passes
        // through as given. Anything else sets no output variable.
        var res = (parameters.Res ?? string.Empty).Trim().ToLowerInvariant();
        var output = res switch
        {
            "720" => "1280x720",
            "1080" => "1920x1080",
            "1440" or "1080to1440" => "2560x1440",
            "4k" => "3840x2160",
            _ when res.Contains('x', StringComparison.Ordinal) => res,
            _ => string.Empty
        };
        if (output.Length > 0) vars["LEONIDA_OUTPUT"] = output;

        // Unrecognized modes set nothing. "off" with res 1080to1440 gives output 2560x1440 and a
        // render scale of 0.75.
        switch ((parameters.Dlss ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "dlaa": vars["LEONIDA_UPSCALE"] = "dlss"; vars["LEONIDA_RENDER_SCALE"] = "1"; break;
            case "quality": vars["LEONIDA_UPSCALE"] = "dlss"; vars["LEONIDA_RENDER_SCALE"] = "0.6667"; break;
            case "balanced": vars["LEONIDA_UPSCALE"] = "dlss"; vars["LEONIDA_RENDER_SCALE"] = "0.6"; break;
            case "performance": vars["LEONIDA_UPSCALE"] = "dlss"; vars["LEONIDA_RENDER_SCALE"] = "0.5"; break;
            case "ultraperformance": vars["LEONIDA_UPSCALE"] = "dlss"; vars["LEONIDA_RENDER_SCALE"] = "0.3333"; break;
            case "off":
                if (res == "1080to1440") vars["LEONIDA_RENDER_SCALE"] = "0.75";
                break;
        }
        if (parameters.Framegen > 0)
        {
            var fg = parameters.FgType;
            // The "fsr"/"fsr4" check is case-sensitive. Any other type sets a frame count clamped
            // to 2..6, so Framegen 8 gives "6" and 1 gives "2".
            if (fg == "fsr" || fg == "fsr4") vars["LEONIDA_FSR_FRAMEGEN"] = "1";
            else vars["LEONIDA_FRAME_GEN"] = Math.Clamp(parameters.Framegen, 2, 6).ToString(CultureInfo.InvariantCulture);
        }
        // Always set: Fps 144 gives "144", while 0, 1000 and above all give "0".
        vars["LEONIDA_FPS_CAP"] = parameters.Fps <= 0 || parameters.Fps >= 1000 ? "0" : parameters.Fps.ToString(CultureInfo.InvariantCulture);
        // Any non-blank value other than "off" (any case) enables this variable.
        if (!string.Equals(parameters.RayTracing, "off", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(parameters.RayTracing))
            vars["LEONIDA_HW_RT"] = "1";
        // VSync "off" sets tearing to 1 and "on" sets it to 0; any other value leaves the variable
        // unset.
        if (string.Equals(parameters.VSync, "off", StringComparison.OrdinalIgnoreCase))
            vars["LEONIDA_TEARING"] = "1";
        else if (string.Equals(parameters.VSync, "on", StringComparison.OrdinalIgnoreCase))
            vars["LEONIDA_TEARING"] = "0";
        return vars;
    }

    /// <summary>
    /// Null gameDir or gameExe become empty strings, so their placeholders expand to nothing. The
    /// working directory is the executable's folder. Each argument goes through ArgumentList so the
    /// runtime quotes it separately, and environment entries overlay the inherited block.
    /// </summary>
    internal static ProcessStartInfo StartInfo(string path, IEnumerable<string> arguments, string? gameDir = null, string? gameExe = null, IEnumerable<KeyValuePair<string, string>>? environment = null, LocalLaunchPassThrough? passThrough = null)
    {
        var directory = Path.GetDirectoryName(path);
        var startInfo = new ProcessStartInfo(path) { WorkingDirectory = directory, UseShellExecute = false };
        var (finalArgs, finalEnv) = BuildEffectiveLaunch(path, arguments, gameDir ?? string.Empty, gameExe ?? string.Empty, environment, passThrough);
        foreach (var argument in finalArgs) startInfo.ArgumentList.Add(argument);
        foreach (var pair in finalEnv) startInfo.Environment[pair.Key] = pair.Value;
        return startInfo;
    }
}
