/*
 * Turns saved launch settings and repository descriptions into launch plans, and reads the
 * evidence left behind when a launched game exits. Two paths build a plan: the version-contract
 * path (BuildContractContext and BuildContractLaunchPlan, handed to LauncherVersionContract) and
 * the adapter path (BuildContext, ExpandTemplate and GuardHolds, then BuildLaunch).
 * ReconcileParams, SyncRuntimeMenuSettings and the Series S helpers adjust parameters or finished
 * argument lists around those plans. After exit, DescribeExitCode, ScanVictoryLog and
 * ScanGameCrashLog turn the exit code and recent log files into diagnoses. The only mutable shared
 * state is the last logged missing-game-path message.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LauncherVI.Engine;

/// <summary>
/// LauncherLaunch.cs的主类作用说明：
/// 实现 LauncherLaunch.cs 所属启动器模块中的核心类或页面行为。
/// 调用关系：由本目录内的页面、运行时门面或同命名空间服务创建使用，并可能调用仓库、构建缓存或日志模块。
/// 边界：负责本文件声明的启动说明快照；不负责其他文件未声明的安装、发布或运行环境改写。
/// </summary>
internal static partial class LauncherLaunch
{
    /// <summary>
    /// Matches {name} placeholders made of letters, digits and underscores; Fill replaces each one
    /// from the context.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{([a-zA-Z0-9_]+)\}", RegexOptions.Compiled);
    /// <summary>
    /// Captures a key, an optional comparison operator and the rest of the text. Two-character
    /// operators come first in the alternation, so "fps&gt;=60" yields key "fps", op "&gt;=", raw
    /// "60" and not "&gt;" plus "=60". With no operator, any trailing text is captured but
    /// GuardHolds ignores it.
    /// </summary>
    private static readonly Regex GuardPattern = new(@"^([a-zA-Z0-9_]+)\s*(>=|<=|!=|==|>|<)?\s*(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts names that start with a letter or underscore and continue with letters, digits or
    /// underscores. BuildLaunch moves --set entries into the environment only when their names pass
    /// this test.
    /// </summary>
    private static readonly Regex EnvName = new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);
    /// <summary>
    /// Holds the last missing-game-path reason that BuildLaunch logged, so repeated builds with the
    /// same reason log it once. It is read and written through Volatile because builds may run on
    /// different threads.
    /// </summary>
    private static string? _missingGamePathNote;

    /// <summary>
    /// Keyed by the exit code reinterpreted as unsigned, which is how DescribeExitCode looks it up.
    /// Negative process exit codes therefore match their hexadecimal status entries.
    /// </summary>
    private static readonly Dictionary<uint, (string Title, string Hint)> ExitText = new()
    {
        [0x887A0005] = ("DXGI_ERROR_DEVICE_REMOVED", "图形设备已失效。是否为显存不足需要结合本次运行日志判断。"),
        [0x887A0006] = ("DXGI_ERROR_DEVICE_HUNG", "图形设备在执行命令时停止响应。"),
        [78] = ("显卡硬件不支持（代码 78 / 0x4E）", "当前显卡不支持端口所需的 DX12 特性（例如 larp 需要 SM 6.6 的 Mesh Shaders 与 SV_Barycentrics；GTX 10 系、RX 5000 / Vega 与多数核显不受支持）"),
        [0x887A0007] = ("DXGI_ERROR_DEVICE_RESET", "图形设备被重置。"),
        [0x80000003] = ("EXCEPTION_BREAKPOINT（0x80000003）", "游戏或运行时主动触发断点：常见于游戏调用了运行时未实现的接口（例如 larp 的 --unimplemented trap），或内存申请失败后自行中断；若在系统初始化（System Init）阶段立刻崩，且端口日志里是「0 title, N missing」，则是随附标题 DLL 没有和游戏程序放在一起"),
        [0xC0000005] = ("EXCEPTION_ACCESS_VIOLATION（0xC0000005）", "访问冲突，多为驱动或运行时读写非法地址"),
        [0xC00000FD] = ("STACK_OVERFLOW（0xC00000FD）", "栈溢出"),
        [0xC0000409] = ("FAST_FAIL（0xC0000409）", "进程被 abort() / __fastfail 终止：安全 Cookie 被改写，或 C/C++ 运行时判定无法继续；若端口日志里出现「页面文件太小 / os error 1455 / commit headroom」，就是系统提交内存（RAM + 页面文件）耗尽，先把页面文件调大再试"),
        [0xC0000094] = ("EXCEPTION_INT_DIVIDE_BY_ZERO（0xC0000094）", "整数除零"),
        [0xC0000135] = ("STATUS_DLL_NOT_FOUND（0xC0000135）", "缺少依赖 DLL：游戏镜像引用的某个 DLL 端口没有提供 shim（常见于尚不支持的商业游戏）；若是端口或预编译程序自己缺运行库（VC++ / MinGW，例如 libstdc++-6.dll），补装该版本的可选文件即可"),
        [0xC000007B] = ("STATUS_INVALID_IMAGE_FORMAT（0xC000007B）", "无效映像：多半是 32/64 位不匹配或缺 DLL（常见于缺 VC++ / MinGW 运行库）；请确认端口与它依赖的 DLL 位数一致，或补装该版本的可选文件"),
        [0xC0000139] = ("STATUS_ENTRYPOINT_NOT_FOUND（0xC0000139）", "DLL 入口点不匹配"),
        [0xC0000142] = ("STATUS_DLL_INIT_FAILED（0xC0000142）", "DLL 初始化失败")
    };

    /// <summary>
    /// A placeholder whose key is missing from the context becomes empty text, not an error. For
    /// example, "--res={res}" with res=1080 gives "--res=1080", and with no res key it gives
    /// "--res=".
    /// </summary>
    internal static string Fill(string template, IReadOnlyDictionary<string, string> context)
    {
        return Placeholder.Replace(template, match =>
            context.TryGetValue(match.Groups[1].Value, out var value) ? value : string.Empty);
    }

    /// <summary>
    /// Drops null entries (the property pattern fails on null), disabled entries and entries with
    /// blank names. Each survivor is returned as a new entry with a trimmed name, so the caller's
    /// settings are never modified. A blank value becomes "1", which lets a bare name act as a
    /// flag. Values themselves are not trimmed.
    /// </summary>
    internal static List<LaunchSetEntry> EnabledSets(IEnumerable<LaunchSetEntry>? sets)
    {
        return (sets ?? Array.Empty<LaunchSetEntry>())
            .Where(entry => entry is { Enabled: true } && !string.IsNullOrWhiteSpace(entry.Name))
            .Select(entry => new LaunchSetEntry
            {
                Name = entry.Name.Trim(),
                Value = string.IsNullOrWhiteSpace(entry.Value) ? "1" : entry.Value,
                Enabled = true
            }).ToList();
    }

    /// <summary>
    /// Builds the context the version contract resolves its paths and overrides from. The cache
    /// directory is computed once and then reused for both CacheDir and the explanation in
    /// CacheNote.
    /// </summary>
    internal static VersionContractContext BuildContractContext(
        InstalledPort installed,
        LauncherSettings settings,
        RepositoryVersion? version = null)
    {
        LaunchParamsSettings parameters = settings.EffectiveParamsFor(installed.Repo);
        // Preset keys are matched case-insensitively and are filled only when the player enabled
        // OverrideGameSettings; otherwise an empty map is passed. Numbers use the invariant
        // culture, and seriesS is written as "true"/"false", unlike the "1"/"0" that BuildContext
        // uses.
        Dictionary<string, string> presetOverrides = parameters.OverrideGameSettings
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["res"] = parameters.Res,
                ["dlss"] = parameters.Dlss,
                ["fgType"] = parameters.FgType,
                ["framegen"] = parameters.Framegen.ToString(CultureInfo.InvariantCulture),
                ["fps"] = parameters.Fps.ToString(CultureInfo.InvariantCulture),
                ["raytracing"] = parameters.RayTracing,
                ["textureQuality"] = parameters.TextureQuality,
                ["vsync"] = parameters.VSync,
                ["seriesS"] = parameters.SeriesS ? "true" : "false"
            }
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string cacheDir = LauncherPrecompile.PortCacheDir(settings, installed.Repo);
        return new VersionContractContext
        {
            InstallDir = installed.PortDir,
            GameDir = settings.GameDir,
            GameExe = LauncherRuntime.GameExePath(),
            CacheDir = cacheDir,
            CacheNote = LauncherPrecompile.DescribeCacheChoice(settings, cacheDir, installed.Repo),
            DataDir = LauncherPaths.DataDir,
            UserCacheDir = LauncherPaths.CacheDir,
            RepoSlug = LauncherPaths.RepoSegment(installed.Repo),
            Jobs = settings.Precompile.Jobs,
            Mode = settings.Precompile.Mode,
            Overrides = LauncherVersionContract.BuildLaunchOverrides(
                version,
                settings.LaunchProfileFor(installed.Repo),
                presetOverrides)
        };
    }
    /// <summary>
    /// 作用：按版本清单的“启动合同”构建启动计画。版本清单会说明可执行文件、参数、环境变量和写入路径。
    /// 参数：version 当前版本；settings 启动器设置；installed 本地已安装版本。
    /// 返回：生成的启动计画；无法启动时由 error 返回原因。
    /// 边界：后端把启动还原参数写进本地版本记录，玩家侧只选择分辨率、升频等仓库版本明确提供的项目，
    /// 不拼接游戏隐藏菜单参数；这里不启动程序，也不改写清单里的固定参数。
    /// </summary>
    internal static LaunchPlan? BuildContractLaunchPlan(
        RepositoryVersion? version,
        LauncherSettings settings,
        InstalledPort installed,
        LauncherAdapter? adapter,
        out string error)
    {
        // The context is built before the null check, because BuildContractContext accepts a null
        // version.
        LaunchParamsSettings parameters = settings.EffectiveParamsFor(installed.Repo);
        VersionContractContext context = BuildContractContext(installed, settings, version);
        // Detected from the executable name, not from the repository, so any contract that
        // launches leonida.exe takes the environment-variable route for graphics settings.
        bool leonida = IsLeonidaContract(version, installed);
        bool presetActive = parameters.OverrideGameSettings;
        // When no adapter launch section exists, --set is assumed to be supported for every
        // runtime except Leonida. Framegen is forced to 0 when presets are off, so no frame
        // generation count leaks through.
        LauncherVersionContract.ContractLaunchExtras extras = new()
        {
            ApplyPresetSettings = presetActive,
            Framegen = presetActive ? parameters.Framegen : 0,
            SupportsSet = adapter?.Launch?.SupportsSet ?? !leonida,
            GuiOnly = adapter?.Launch?.GuiOnly == true,
            Sets = EnabledSets(parameters.ExtraSets)
                .Select(entry => new KeyValuePair<string, string>(entry.Name, entry.Value))
                .ToList(),
            // 附加启动参数表示明确的本机命令行覆盖，即使玩家关闭了游戏预设也要传到运行环境。
            Args = parameters.ExtraArgs,
            // Leonida 的画面参数走环境变量（leonida --help）。
            Env = presetActive && leonida ? BuildLeonidaParamEnv(parameters) : null,
            Note = presetActive && leonida
                ? "画面参数已通过 LEONIDA_* 环境变量传入（该运行时不使用 --res / --dlss / --set 命令行开关）"
                : (!presetActive
                    ? "未注入画面与 S/X 模式预设环境变量，由游戏内菜单自由设置（可在「启动参数」中开启覆盖）"
                    : null)
        };
        // The extras are built first, but a missing version still fails here with an error message
        // and no plan.
        if (version is null)
        {
            error = "version.json 没有声明启动程序";
            return null;
        }
        return LauncherVersionContract.BuildLaunchPlan(version, context, out error, extras);
    }

    /// <summary>
    /// 本地化仓库没有版本清单；启动计划会把玩家保存的参数交给运行程序解释，避免把包含空格的值拆开。
    /// </summary>
    internal static LauncherLocalRepository.LocalLaunchPassThrough BuildLocalPassThrough(LaunchParamsSettings parameters)
    {
        // Copies every preset field whether or not OverrideGameSettings is on, and leaves
        // interpretation to the local runtime. ExtraArgs is spread into a new collection, so later
        // edits to the settings do not change the plan.
        return new LauncherLocalRepository.LocalLaunchPassThrough
        {
            Res = parameters.Res,
            Dlss = parameters.Dlss,
            FgType = parameters.FgType,
            Framegen = parameters.Framegen,
            Fps = parameters.Fps,
            RayTracing = parameters.RayTracing,
            TextureQuality = parameters.TextureQuality,
            VSync = parameters.VSync,
            SeriesS = parameters.SeriesS,
            ExtraSets = EnabledSets(parameters.ExtraSets)
                .Select(entry => new KeyValuePair<string, string>(entry.Name, entry.Value))
                .ToList(),
            // 这是本地版启动参数的完整 argv 数组，保留空格和额外空参数的边界。
            ExtraArgs = [.. parameters.ExtraArgs]
        };
    }

    /// <summary>
    /// Takes the contract's Launch.Executable when it is non-empty. Otherwise it takes the
    /// version's Executable.EntryPoint, and finally the installed exe name. Only the file name
    /// after the last "/" or "\" is compared, case-insensitively, so "bin/Leonida.EXE" counts.
    /// </summary>
    private static bool IsLeonidaContract(RepositoryVersion? version, InstalledPort installed)
    {
        var entry = version is not null && version.Launch.Executable.Length > 0
            ? version.Launch.Executable
            : version?.Executable?.EntryPoint ?? installed.Exe;
        int separator = entry.LastIndexOfAny(['/', '\\']);
        string fileName = separator < 0 ? entry : entry[(separator + 1)..];
        return string.Equals(fileName, "leonida.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps the preset to LEONIDA_* variables. Each key is written only when the preset gives it a
    /// meaning, except LEONIDA_FPS_CAP, which is always set.
    /// </summary>
    internal static Dictionary<string, string> BuildLeonidaParamEnv(LaunchParamsSettings parameters)
    {
        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        string res = (parameters.Res ?? string.Empty).Trim().ToLowerInvariant();
        // Input is trimmed and lower-cased first, so "4K" works. A custom value containing "x",
        // such as "1920x1200", passes through unchanged. Any other unknown value sets no
        // LEONIDA_OUTPUT.
        string size = res switch { "720" => "1280x720", "1080" => "1920x1080", "1440" or "1080to1440" => "2560x1440", "4k" => "3840x2160", _ => res.Contains('x', StringComparison.Ordinal) ? res : string.Empty };
        if (size.Length > 0) env["LEONIDA_OUTPUT"] = size;

        string dlss = (parameters.Dlss ?? string.Empty).Trim().ToLowerInvariant();
        // Each named mode sets the upscaler plus a render scale. An unrecognised dlss value sets
        // neither key.
        switch (dlss)
        {
            case "dlaa":
                env["LEONIDA_UPSCALE"] = "dlss"; env["LEONIDA_RENDER_SCALE"] = "1"; break;
            case "quality":
                env["LEONIDA_UPSCALE"] = "dlss"; env["LEONIDA_RENDER_SCALE"] = "0.6667"; break;
            case "balanced":
                env["LEONIDA_UPSCALE"] = "dlss"; env["LEONIDA_RENDER_SCALE"] = "0.6"; break;
            case "performance":
                env["LEONIDA_UPSCALE"] = "dlss"; env["LEONIDA_RENDER_SCALE"] = "0.5"; break;
            case "ultraperformance":
                env["LEONIDA_UPSCALE"] = "dlss"; env["LEONIDA_RENDER_SCALE"] = "0.3333"; break;
            case "off":
                // With upscaling off, "1080to1440" still renders at 0.75 scale: output 2560x1440
                // times 0.75 gives 1920x1080.
                if (res == "1080to1440") env["LEONIDA_RENDER_SCALE"] = "0.75";
                break;
        }

        // fsr and fsr4 only switch their own frame generation on. Every other type sends the count
        // clamped to 2..6, so Framegen 1 becomes "2" and 8 becomes "6".
        if (parameters.Framegen > 0)
        {
            bool fsrType = parameters.FgType is "fsr" or "fsr4";
            if (fsrType)
            {
                env["LEONIDA_FSR_FRAMEGEN"] = "1";
            }
            else
            {
                env["LEONIDA_FRAME_GEN"] = Math.Clamp(parameters.Framegen, 2, 6).ToString(CultureInfo.InvariantCulture);
            }
        }

        // Zero, negative and values of 1000 or more all become "0"; for example, 144 stays "144"
        // and 1000 becomes "0".
        env["LEONIDA_FPS_CAP"] = parameters.Fps <= 0 || parameters.Fps >= 1000 ? "0" : parameters.Fps.ToString(CultureInfo.InvariantCulture);

        // Any ray tracing value other than blank or "off", in any case, enables hardware ray
        // tracing.
        if (!string.Equals(parameters.RayTracing, "off", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(parameters.RayTracing))
        {
            env["LEONIDA_HW_RT"] = "1";
        }

        // Only exact "off" or "on" (ignoring case) sets LEONIDA_TEARING; any other VSync value
        // leaves the key unset.
        if (string.Equals(parameters.VSync, "off", StringComparison.OrdinalIgnoreCase))
            env["LEONIDA_TEARING"] = "1"; // 关闭垂直同步 → 允许撕裂/高帧率显示
        else if (string.Equals(parameters.VSync, "on", StringComparison.OrdinalIgnoreCase))
            env["LEONIDA_TEARING"] = "0";

        // 纹理质量刻意不映射：Leonida 的 --help 列表里没有对应的开关/环境变量，硬塞一个不存在的键只会成为死代码。
        return env;
    }

    /// <summary>
    /// Writes the preset into a runtime's menu settings file so its in-game menu starts from the
    /// launcher's values. The runtime is recognised only from the plan's exe file name, and unknown
    /// executables return an empty list without touching any file.
    /// </summary>
    internal static IReadOnlyList<string> SyncRuntimeMenuSettings(
        LaunchPlan plan,
        LaunchParamsSettings parameters,
        string defaultDataDir)
    {
        string runtime = Path.GetFileName(plan.Exe).ToLowerInvariant() switch
        {
            "darner.exe" => "darner",
            "victory.exe" => "victory",
            "leonida.exe" => "leonida",
            _ => string.Empty
        };
        if (runtime.Length == 0)
        {
            return Array.Empty<string>();
        }

        string prefix = runtime.ToUpperInvariant();
        // The file path comes from PREFIX_MENU_FILE in the plan environment. Otherwise it is
        // PREFIX_HOME or defaultDataDir joined with "<runtime>-settings.txt". For example,
        // victory.exe with neither variable set writes defaultDataDir/victory-settings.txt.
        string filePath = plan.Env.TryGetValue(prefix + "_MENU_FILE", out var menuFile) && menuFile.Length > 0
            ? menuFile
            : Path.Combine(
                plan.Env.TryGetValue(prefix + "_HOME", out var runtimeHome) && runtimeHome.Length > 0
                    ? runtimeHome
                    : defaultDataDir,
                runtime + "-settings.txt");

        Dictionary<string, string> values = new(StringComparer.Ordinal);
        // Leonida reuses the LEONIDA_* values already in the plan, skipping the five path
        // variables so directories are not stored as menu settings. The console choice is then
        // added.
        if (runtime == "leonida")
        {
            foreach ((string key, string value) in plan.Env)
            {
                bool serviceSetting = key.StartsWith("LEONIDA_", StringComparison.Ordinal)
                    && key is not "LEONIDA_HOME" and not "LEONIDA_DATA_DIR"
                        and not "LEONIDA_CACHE_DIR" and not "LEONIDA_GAME_DIR"
                        and not "LEONIDA_MENU_FILE";
                if (serviceSetting)
                {
                    values[key] = value;
                }
            }

            values["LEONIDA_MENU_CONSOLE"] = parameters.SeriesS ? "series-s" : "series-x";
        }
        else
        {
            values[prefix + "_MENU_RES"] = parameters.Res;
            values[prefix + "_MENU_DLSS"] = parameters.Dlss;
            values[prefix + "_MENU_FG_TYPE"] = parameters.FgType;
            // A framegen count of 0 or less is stored as empty text, not "0".
            values[prefix + "_MENU_FRAMEGEN"] = parameters.Framegen <= 0
                ? string.Empty
                : parameters.Framegen.ToString(CultureInfo.InvariantCulture);
            values[prefix + "_MENU_FPS"] = parameters.Fps.ToString(CultureInfo.InvariantCulture);
            values[prefix + "_MENU_CONSOLE"] = parameters.SeriesS ? "series-s" : "series-x";
            // The S-mode resolution is written only when SeriesS is on, and it follows the dlss
            // mode: "performance" gives 540, and unknown modes give 720.
            if (parameters.SeriesS)
            {
                values[prefix + "_MENU_S_RES"] = parameters.Dlss.ToLowerInvariant() switch
                {
                    "ultraperformance" => "360",
                    "performance" => "540",
                    "balanced" => "626",
                    _ => "720"
                };
            }

            // Ray tracing collapses to three values: high/ultra give hardware, low/medium give
            // software, and anything else gives off.
            values[prefix + "_MENU_RT"] = parameters.RayTracing.ToLowerInvariant() switch
            {
                "high" or "ultra" => "hardware",
                "low" or "medium" => "software",
                _ => "off"
            };
        }

        return LauncherVersionContract.SyncMenuSettingsFile(filePath, values);
    }

    /// <summary>
    /// 解释启动面板的点击条件。
    /// 支持 key、!=、==、<、<=、>、>= 与无运算符的真值判断；这里不读取文件，也不任意执行条件。
    /// </summary>
    internal static bool GuardHolds(string expression, IReadOnlyDictionary<string, string> context)
    {
        // Parses with the invariant culture and Float style, so "1.5" reads the same in every
        // locale. Null or unparseable text gives null.
        double? Number(string? value) =>
            value is not null && double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double number)
                ? number
                : null;

        string text = (expression ?? string.Empty).Trim();
        // An empty or whitespace condition always holds, and text that does not fit GuardPattern
        // never holds.
        if (text.Length == 0)
        {
            return true;
        }

        var match = GuardPattern.Match(text);
        if (!match.Success)
        {
            return false;
        }

        string key = match.Groups[1].Value;
        string op = match.Groups[2].Value;
        string raw = match.Groups[3].Value.Trim();
        // A key missing from the context is treated as empty text, so "fps>=60" is false when fps
        // is absent.
        context.TryGetValue(key, out var actual);
        actual ??= string.Empty;
        if (op.Length == 0)
        {
            // 只有键：值非空且不是 0/false 才算成立。
            return actual.Length > 0 && actual != "0"
                && !string.Equals(actual, "false", StringComparison.OrdinalIgnoreCase);
        }

        // The ordering operators need both sides to be numeric, otherwise they are false. == and
        // != compare the raw text ordinally, so fps "60.0" == 60 is false. For example, fps "120"
        // makes "fps>=60" true.
        double? lhs = Number(actual);
        double? rhs = Number(raw);
        return op switch
        {
            ">" => lhs is not null && rhs is not null && lhs.Value > rhs.Value,
            "<" => lhs is not null && rhs is not null && lhs.Value < rhs.Value,
            ">=" => lhs is not null && rhs is not null && lhs.Value >= rhs.Value,
            "<=" => lhs is not null && rhs is not null && lhs.Value <= rhs.Value,
            "==" => string.Equals(actual, raw, StringComparison.Ordinal),
            "!=" => !string.Equals(actual, raw, StringComparison.Ordinal),
            _ => false
        };
    }

    /// <summary>
    /// Flattens template items into argv, recursing into nested Args groups. A group's When
    /// condition gates all of its children.
    /// </summary>
    internal static List<string> ExpandTemplate(IEnumerable<LaunchTemplateItem> template, IReadOnlyDictionary<string, string> context)
    {
        var output = new List<string>();
        void Push(LaunchTemplateItem item)
        {
            // A literal is handled before When is checked, so a literal item is emitted whatever
            // its condition. Literals that fill to empty text are dropped.
            if (item.Literal is not null)
            {
                string text = Fill(item.Literal, context);
                if (text.Length > 0)
                    output.Add(text);
                return;
            }

            if (item.When is not null && !GuardHolds(item.When, context))
                return;
            if (item.Args is not null)
            {
                foreach (var nested in item.Args)
                    Push(nested);
                return;
            }

            if (item.Arg is null)
                return;
            // An empty flag suppresses its value as well. An empty value leaves the flag on its
            // own. For example, Arg "--fps" with Value "{fps}" and fps "60" gives ["--fps","60"].
            string arg = Fill(item.Arg, context);
            if (arg.Length == 0)
                return;
            output.Add(arg);
            if (item.Value is null)
                return;
            string value = Fill(item.Value, context);
            if (value.Length > 0)
                output.Add(value);
        }

        foreach (var item in template ?? Array.Empty<LaunchTemplateItem>())
            Push(item);
        return output;
    }

    /// <summary>
    /// Produces the placeholder context for adapter templates. Keys are case-sensitive, unlike the
    /// case-insensitive preset map in BuildContractContext. Settings come from the installed repo
    /// when one is given, otherwise from the adapter's repo.
    /// </summary>
    internal static Dictionary<string, string> BuildContext(
        LauncherAdapter adapter,
        LauncherSettings settings,
        InstalledPort? installed,
        string gameExe,
        string cacheDir)
    {
        var parameters = settings.EffectiveParamsFor(installed?.Repo ?? adapter.Repo);
        var precompile = settings.Precompile;
        string dlss = parameters.Dlss;
        int framegen = parameters.Framegen;
        string fgType = parameters.FgType;
        int fps = parameters.Fps;
        // The Leonida variant maps "ultraperformance" to "performance" and passes every other dlss
        // value through.
        string dlssLeonida = dlss == "ultraperformance" ? "performance" : dlss;
        bool fsrType = fgType is "fsr" or "fsr4";
        // Only "4k" maps to 3840x2160; every other res, including 720 and 1080, becomes 2560x1440.
        string resLeonida = parameters.Res == "4k" ? "3840x2160" : "2560x1440";
        // An explicit GameDir wins. Otherwise the directory of gameExe is used, so gameDir is
        // empty only when both are empty.
        string gameDir = settings.GameDir.Length > 0
            ? settings.GameDir
            : (gameExe.Length == 0
                ? string.Empty
                : Path.GetDirectoryName(gameExe) ?? string.Empty);

        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["gameExe"] = gameExe,
            ["gameDir"] = gameDir,
            ["portDir"] = installed?.PortDir ?? string.Empty,
            ["portExe"] = installed is null ? string.Empty : Path.Combine(installed.PortDir, installed.Exe),
            ["cacheDir"] = cacheDir,
            ["dataDir"] = LauncherPaths.DataDir,
            ["repo"] = adapter.Repo,
            ["res"] = parameters.Res,
            ["resLeonida"] = resLeonida,
            ["dlss"] = dlss,
            ["dlssLeonida"] = dlssLeonida,
            ["framegen"] = framegen.ToString(CultureInfo.InvariantCulture),
            ["framegenOn"] = framegen > 0 && !fsrType ? "1" : "0",
            ["fsrFramegenOn"] = framegen > 0 && fsrType ? "1" : "0",
            ["fgType"] = fgType,
            ["fps"] = fps.ToString(CultureInfo.InvariantCulture),
            ["fpsIntervalUs"] = fps > 0 ? ((int)Math.Round(1000000d / fps)).ToString(CultureInfo.InvariantCulture) : "0",
            ["raytracing"] = parameters.RayTracing,
            ["raytracingOn"] = parameters.RayTracing == "off" ? "0" : "1",
            ["textureQuality"] = parameters.TextureQuality,
            ["vsync"] = parameters.VSync,
            ["vsyncOn"] = parameters.VSync == "off" ? "0" : "1",
            ["seriesS"] = parameters.SeriesS ? "1" : "0",
            ["jobs"] = precompile.Jobs.ToString(CultureInfo.InvariantCulture),
            ["mode"] = precompile.Mode
        };
    }

    /// <summary>
    /// Corrects the settings in place against the adapter's parameter specs and returns one note
    /// per changed value. Specs with blank keys, and keys whose current value reads as empty
    /// (including keys ParamValue does not know), are skipped.
    /// </summary>
    internal static List<string> ReconcileParams(LauncherAdapter adapter, LaunchParamsSettings parameters)
    {
        var notes = new List<string>();
        foreach (var spec in adapter.Params)
        {
            if (spec.Key.Length == 0)
            {
                continue;
            }
            string value = ParamValue(parameters, spec.Key);
            if (value.Length == 0)
            {
                continue;
            }

            string? corrected = null;
            // A select value that is not among the options is replaced by the string default when
            // that default is one of the options, otherwise by the first option.
            if (spec.Type == "select" && spec.Options.Count > 0)
            {
                if (!spec.Options.Contains(value, StringComparer.Ordinal))
                {
                    string fallback = ReadDefault(spec);
                    corrected = spec.Options.Contains(fallback, StringComparer.Ordinal)
                        ? fallback : spec.Options[0];
                }
            }
            else if (spec.Type is "number" or "bool" &&
                double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double current))
            {
                double clamped = current;
                if (spec.Min is { } min && clamped < min) clamped = min;
                if (spec.Max is { } max && clamped > max) clamped = max;
                if (Math.Abs(clamped - current) > double.Epsilon)
                    corrected = clamped.ToString("0.###", CultureInfo.InvariantCulture);
            }
            if (corrected is null || corrected == value)
            {
                continue;
            }
            // The note is added only when the value could be stored. A non-integer correction such
            // as "2.5" for framegen or fps is rejected by SetParamValue and produces no note.
            if (SetParamValue(parameters, spec.Key, corrected))
            {
                string label = spec.Label.Length > 0 ? spec.Label : spec.Key;
                notes.Add($"{label}: {value} → {corrected}");
            }
        }
        return notes;
    }

    /// <summary>
    /// Reads settings by the same key names SetParamValue writes. seriesS is rendered as
    /// "true"/"false" so that it round-trips through SetParamValue.
    /// </summary>
    private static string ParamValue(LaunchParamsSettings parameters, string key) => key switch
    {
        "res" => parameters.Res,
        "dlss" => parameters.Dlss,
        "fgType" => parameters.FgType,
        "framegen" => parameters.Framegen.ToString(CultureInfo.InvariantCulture),
        "fps" => parameters.Fps.ToString(CultureInfo.InvariantCulture),
        "raytracing" => parameters.RayTracing,
        "textureQuality" => parameters.TextureQuality,
        "vsync" => parameters.VSync,
        "seriesS" => parameters.SeriesS ? "true" : "false",
        _ => string.Empty
    };

    /// <summary>
    /// Returns false for unknown keys and for framegen or fps text that is not an invariant-culture
    /// integer, leaving the setting unchanged. seriesS becomes true only for exact "true".
    /// </summary>
    private static bool SetParamValue(LaunchParamsSettings parameters, string key, string value)
    {
        switch (key)
        {
            case "res": parameters.Res = value; return true;
            case "dlss": parameters.Dlss = value; return true;
            case "fgType": parameters.FgType = value; return true;
            case "framegen":
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var frame)) return false;
                parameters.Framegen = frame; return true;
            case "fps":
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fps)) return false;
                parameters.Fps = fps; return true;
            case "raytracing": parameters.RayTracing = value; return true;
            case "textureQuality": parameters.TextureQuality = value; return true;
            case "vsync": parameters.VSync = value; return true;
            case "seriesS": parameters.SeriesS = value == "true"; return true;
            default: return false;
        }
    }

    /// <summary>
    /// Only a JSON string default is used. Any other default yields empty text, so ReconcileParams
    /// falls back to the first option unless empty text is itself an option.
    /// </summary>
    private static string ReadDefault(AdapterParam spec)
    {
        if (spec.Default is System.Text.Json.Nodes.JsonValue jv
            && jv.TryGetValue<string>(out var text) && text is not null)
        {
            return text;
        }
        return string.Empty;
    }

    internal static LaunchPlan? BuildLaunch(
        LauncherAdapter adapter,
        LauncherSettings settings,
        InstalledPort installed,
        string gameExe,
        string cacheDir)
    {
        // Adapters without a launch section fail by throwing, not by returning null.
        var launch = adapter.Launch ?? throw new InvalidOperationException("该仓库没有启动配置");
        var context = BuildContext(adapter, settings, installed, gameExe, cacheDir);
        // If the templates need a game path that is not known, no plan is built. The reason is
        // logged only when it differs from the last one logged.
        string missingGamePath = DescribeMissingGamePath(launch, context);
        if (missingGamePath.Length > 0)
        {
            // 同一原因只记一条日志，避免刷屏。
            if (!string.Equals(Volatile.Read(ref _missingGamePathNote), missingGamePath, StringComparison.Ordinal))
            {
                Volatile.Write(ref _missingGamePathNote, missingGamePath);
                LauncherLog.Write("launch", "没有启动：" + missingGamePath);
            }
            return null;
        }

        // Argument order is ArgsTemplate, AlwaysArgs, then --set pairs, then the player's extra
        // arguments. GuiOnly launches keep only the two template parts.
        var args = new List<string>();
        args.AddRange(ExpandTemplate(launch.ArgsTemplate, context));
        args.AddRange(ExpandTemplate(launch.AlwaysArgs, context));
        var parameters = settings.EffectiveParamsFor(installed.Repo);
        var activeSets = EnabledSets(parameters.ExtraSets);
        if (!launch.GuiOnly)
        {
            if (launch.SupportsSet && activeSets.Count > 0)
            {
                foreach (var extra in activeSets)
                {
                    args.Add("--set");
                    args.Add($"{extra.Name}={extra.Value}");
                }
            }
            // Extra arguments are filled from the context too, so they may use placeholders, and
            // any argument that fills to empty text is dropped.
            foreach (var raw in parameters.ExtraArgs)
            {
                string arg = Fill(raw, context);
                if (arg.Length > 0) args.Add(arg);
            }
        }

        // Later writes override earlier ones in this order: adapter env, launch env, preset env
        // params, cache keys, then moved sets. Preset env params are applied only when
        // OverrideGameSettings is on and their filled value is non-empty.
        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in adapter.Env)
            env[key] = Fill(value, context);
        foreach (var (key, value) in launch.Env)
            env[key] = Fill(value, context);
        if (parameters.OverrideGameSettings)
        {
            foreach (var (key, value) in launch.EnvParams)
            {
                string text = Fill(value, context);
                if (text.Length > 0)
                    env[key] = text;
            }
        }

        if (cacheDir.Length > 0)
        {
            foreach (var key in launch.CacheEnvKeys)
                env[key] = cacheDir;
        }

        var notes = new List<string>();

        // When --set is unsupported, sets become environment variables instead; this happens even
        // for GuiOnly launches. Names failing EnvName, such as "a.b", are dropped. Either way, a
        // note explains what happened.
        if (!launch.SupportsSet && activeSets.Count > 0)
        {
            var moved = new List<string>();
            foreach (var extra in activeSets)
            {
                string name = extra.Name.Trim();
                if (!EnvName.IsMatch(name))
                    continue;
                env[name] = extra.Value;
                moved.Add(name);
            }
            notes.Add(moved.Count > 0
                ? $"该仓库不支持 --set 开关，已改为环境变量传入：{string.Join("、", moved)}"
                : "该仓库不支持 --set 开关，额外的参数已忽略");
        }

        // Workdir is the exe's directory, falling back to PortDir when no directory can be taken
        // from the path.
        string exePath = ResolvePortExe(adapter, installed);
        return new LaunchPlan
        {
            Exe = exePath,
            Args = args,
            Env = env,
            Workdir = Path.GetDirectoryName(exePath) ?? installed.PortDir,
            Context = context,
            Notes = notes
        };
    }

    /// <summary>
    /// Checks gameExe before gameDir and reports only a missing value that the argument templates
    /// actually reference. A missing path that the templates never mention does not block launch.
    /// </summary>
    private static string DescribeMissingGamePath(AdapterLaunch launch, IReadOnlyDictionary<string, string> context)
    {
        foreach (string key in new[] { "gameExe", "gameDir" })
        {
            if (context.TryGetValue(key, out var value) && value.Length > 0)
            {
                continue;
            }
            if (TemplateMentions(launch.ArgsTemplate, key) || TemplateMentions(launch.AlwaysArgs, key))
            {
                return LauncherVersionContract.GamePathVariableMessage(key) + "（占位符 {" + key + "}，出现在适配清单的启动参数里）";
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Launch.exe 是运行程序相对安装目录的路径（支持 dist/bin/foo.exe 这类嵌套位置）；
    /// 优先它，不存在时退回安装记录里的程序名，其余文件一律不再猜。
    /// </summary>
    internal static string ResolvePortExe(LauncherAdapter adapter, InstalledPort installed)
    {
        // Returns empty text when there is no install record or port directory. Otherwise it tries
        // the declared launch path and then the installed exe name.
        string declared = adapter.Launch?.Exe ?? string.Empty;
        if (installed is null || installed.PortDir.Length == 0)
        {
            return string.Empty;
        }
        if (declared.Length > 0
            && LauncherPaths.TryResolveFileInside(installed.PortDir, declared, out string resolved))
        {
            return resolved;
        }
        // 没提示文件名而本体恰好叫这个名字时复用（不会扫一次目录）。
        return LauncherPaths.TryResolveFileInside(installed.PortDir, installed.Exe, out string byFileName)
            ? byFileName : string.Empty;
    }

    /// <summary>
    /// Checked in this order, and the first file that exists in the game directory wins without any
    /// scoring.
    /// </summary>
    private static readonly string[] PreferredGameExes =
    {
        // 出现在真实游戏安装目录中的可执行文件名。
        "game_scarlett_master.exe",
        "GTA6.exe",
        "gtavi.exe",
        "Game.exe",
        "gta6.exe"
    };

    /// <summary>
    /// 手动定位失败和路径变化时重新寻找安装目录中的游戏程序；无法判断时返回空值并等用户选择 EXE 路径。
    /// </summary>
    internal static string FindGameExe(string gameDir, string explicitPath = "")
    {
        // Name score: +30 for the first pattern, −40 for the helper-style pattern, and both apply
        // when a name matches both.
        double Score(string name)
        {
            double score = 0;
            if (Regex.IsMatch(name, "scarlett|gta|americas|leonida", RegexOptions.IgnoreCase))
                score += 30;
            if (Regex.IsMatch(name, "launcher|setup|crash|unins|vc_?redist|dxsetup|helper|service|test|bench", RegexOptions.IgnoreCase))
                score -= 40;
            return score;
        }

        if (explicitPath.Length > 0 && File.Exists(explicitPath))
        {
            return explicitPath;
        }
        if (gameDir.Length == 0 || !Directory.Exists(gameDir))
        {
            return string.Empty;
        }
        foreach (string name in PreferredGameExes)
        {
            string full = Path.Combine(gameDir, name);
            if (File.Exists(full))
            {
                return full;
            }
        }

        var candidates = new List<(string Path, double Score)>();
        try
        {
            foreach (string file in Directory.EnumerateFiles(gameDir, "*.exe"))
            {
                long size = 0;
                try
                {
                    size = new FileInfo(file).Length;
                }
                catch (IOException)
                {
                }
                // Larger files score higher by 2·log10(size). For example, a 50 MB file adds about
                // 15.4, and a file whose size cannot be read counts as 1 byte and adds 0.
                candidates.Add((file, Score(Path.GetFileName(file)) + Math.Log10(Math.Max(1, size)) * 2));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
        return candidates.Count > 0
            ? candidates.OrderByDescending(item => item.Score).First().Path
            : string.Empty;
    }

    internal static ExitDiagnosis DescribeExitCode(int exitCode)
    {
        // The unchecked cast turns a negative exit code into its status value: −1073741819 becomes
        // 0xC0000005 and matches the table.
        uint code = unchecked((uint)exitCode);
        if (ExitText.TryGetValue(code, out var known))
        {
            return new ExitDiagnosis { Code = code, Title = known.Title, Hint = known.Hint };
        }
        // Unlisted codes at or above 0xC0000000, the error-severity range of Windows status codes,
        // are shown in hex. Smaller codes are shown in decimal, for example "代码 1".
        if (code >= 0xC0000000)
        {
            return new ExitDiagnosis { Code = code, Title = $"0x{code:X}", Hint = "系统异常退出码" };
        }
        return new ExitDiagnosis { Code = code, Title = $"代码 {code}", Hint = string.Empty };
    }

    /// <summary>
    /// Looks for memory-allocation evidence in the runtime's recent .log files, by default under
    /// LocalApplicationData/victory/logs. since should be local time, because File.GetLastWriteTime
    /// returns local time. Returns null when no directory, readable file or match exists.
    /// </summary>
    internal static VictoryLogEvidence? ScanVictoryLog(DateTime since, string? baseDir = null)
    {
        string directory = baseDir
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "victory", "logs");
        if (!Directory.Exists(directory))
        {
            return null;
        }
        List<(string File, string Name, DateTime Modified)> candidates;
        try
        {
            // 日志目录里可能留有较早的记录，
            // 这里只取启动前 5 秒之后写入的文件，避免把多天前的记录当成本次崩溃原因。
            candidates = Directory.EnumerateFiles(directory, "*.log")
                .Select(file =>
                {
                    try
                    {
                        return (File: file, Name: Path.GetFileName(file), Modified: File.GetLastWriteTime(file));
                    }
                    catch (IOException)
                    {
                        // A file whose timestamp cannot be read gets DateTime.MinValue and is then
                        // filtered out.
                        return (File: file, Name: Path.GetFileName(file), Modified: DateTime.MinValue);
                    }
                })
                .Where(item => item.Modified >= since.AddSeconds(-5))
                .OrderByDescending(item => item.Modified)
                .Take(3)
                .ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        foreach (var item in candidates)
        {
            string text;
            try
            {
                // ReadWrite sharing lets the reader open a log the game may still hold open. Only
                // the last 512 KB (524288 bytes) is read, to keep large logs cheap.
                using var stream = new FileStream(item.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long start = Math.Max(0, stream.Length - 512 * 1024);
                stream.Seek(start, SeekOrigin.Begin);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                text = reader.ReadToEnd();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            // The first of the (at most three, newest first) files to contain either pattern is
            // returned. The error text runs from "error=" up to a newline or "(", and is then
            // trimmed.
            var refused = Regex.Match(text, "XMemVirtualAlloc refused size=(\\d+)[^\\n]*?error=([^\\n(]+)");
            var memory = Regex.Match(text, @"total_mb=(\d+) available_mb=(\d+)");
            if (refused.Success || memory.Success)
            {
                // The refused size is converted from bytes to MB and rounded: 268435456 bytes
                // gives 256. A field with no match is 0 or empty.
                return new VictoryLogEvidence
                {
                    File = item.File,
                    Name = item.Name,
                    RefusedMb = refused.Success && long.TryParse(refused.Groups[1].Value, out long sizeBytes)
                        ? (int)Math.Round(sizeBytes / 1048576d)
                        : 0,
                    Error = refused.Success ? refused.Groups[2].Value.Trim() : string.Empty,
                    TotalMb = memory.Success && int.TryParse(memory.Groups[1].Value, out int total) ? total : 0,
                    AvailableMb = memory.Success && int.TryParse(memory.Groups[2].Value, out int available) ? available : 0
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Collects crashes.log and temp/game_*.crash.log from each direct subdirectory of the game
    /// data directory. A crashes.log wins over other logs, then the newest. Only the last 256 KB is
    /// parsed.
    /// </summary>
    internal static GameCrashEvidence? ScanGameCrashLog(LaunchPlan plan, DateTime since)
    {
        string dataDir = GameDataDir(plan);
        if (dataDir.Length == 0 || !Directory.Exists(dataDir))
        {
            return null;
        }
        List<(string File, string Name, DateTime Modified)> candidates;
        try
        {
            candidates = new List<(string File, string Name, DateTime Modified)>();
            foreach (string instance in Directory.EnumerateDirectories(dataDir))
            {
                string crashes = Path.Combine(instance, "crashes.log");
                if (File.Exists(crashes))
                {
                    candidates.Add((crashes, Path.GetFileName(crashes), File.GetLastWriteTime(crashes)));
                }
                string temp = Path.Combine(instance, "temp");
                if (Directory.Exists(temp))
                {
                    foreach (string file in Directory.EnumerateFiles(temp, "game_*.crash.log"))
                    {
                        candidates.Add((file, Path.GetFileName(file), File.GetLastWriteTime(file)));
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        // 只采信本次启动之后写入的文件，避免旧记录误导本次失败的判断。
        var candidate = candidates
            .Where(item => item.Modified >= since.AddSeconds(-5))
            .OrderBy(item => Path.GetFileName(item.Item1) == "crashes.log" ? 0 : 1)
            .ThenByDescending(item => item.Modified)
            .FirstOrDefault();
        // When no file qualifies, FirstOrDefault returns a default tuple whose File is null, which
        // this check catches.
        if (string.IsNullOrEmpty(candidate.File))
        {
            return null;
        }
        string text;
        try
        {
            using var stream = new FileStream(candidate.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long start = Math.Max(0, stream.Length - 256 * 1024);
            stream.Seek(start, SeekOrigin.Begin);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            text = reader.ReadToEnd();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        var (exceptionText, frame) = LauncherPortLog.ParseGameCrashEvidence(text, since);
        return new GameCrashEvidence { File = candidate.File, Name = candidate.Name, Exception = exceptionText, Frame = frame };
    }

    /// <summary>
    /// 取启动计划里以 _DATA_DIR 结尾的环境变量作为游戏数据目录，没有时退回启动器数据目录；
    /// 这里只读，不会在这之前创建目录。
    /// </summary>
    private static string GameDataDir(LaunchPlan? plan)
    {
        // Matching is ordinal and case-sensitive, and variables with empty values are passed over.
        if (plan is not null)
        {
            foreach (var (key, value) in plan.Env)
            {
                if (value.Length > 0 && key.EndsWith("_DATA_DIR", StringComparison.Ordinal))
                {
                    return value;
                }
            }
        }
        return LauncherPaths.DataDir;
    }

    /// <summary>
    /// Series S counts as supported when the launch section declares its own Series arguments or
    /// either template refers to seriesS.
    /// </summary>
    internal static bool SupportsSeriesS(LauncherAdapter adapter)
    {
        var launch = adapter.Launch;
        if (launch is null)
        {
            return false;
        }
        if (launch.SeriesArgs.Count > 0)
        {
            return true;
        }
        return TemplateMentions(launch.ArgsTemplate, "seriesS") || TemplateMentions(launch.AlwaysArgs, "seriesS");
    }

    /// <summary>
    /// Literal, Arg and Value must contain the {key} placeholder. When needs only a plain
    /// substring, so "seriesS==1" counts. Nested Args groups are searched recursively.
    /// </summary>
    private static bool TemplateMentions(IEnumerable<LaunchTemplateItem> items, string key)
    {
        foreach (var item in items)
        {
            if (item.Literal is not null && item.Literal.Contains("{" + key + "}", StringComparison.Ordinal))
                return true;
            if (item.When is not null && item.When.Contains(key, StringComparison.Ordinal))
                return true;
            if (item.Arg is not null && item.Arg.Contains("{" + key + "}", StringComparison.Ordinal))
                return true;
            if (item.Value is not null && item.Value.Contains("{" + key + "}", StringComparison.Ordinal))
                return true;
            if (item.Args is not null && TemplateMentions(item.Args, key))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns a new list, so callers may change it. An adapter without declared Series arguments
    /// gets the single default "--series-s".
    /// </summary>
    internal static List<string> SeriesArgs(LauncherAdapter adapter)
    {
        var source = adapter.Launch?.SeriesArgs ?? new List<string>();
        return source.Count > 0
            ? source.Select(arg => arg).ToList()
            : new List<string> { "--series-s" };
    }

    /// <summary>
    /// args 在第一个 "--" 之前已经带着任一 Series S 参数时为 true。
    /// </summary>
    internal static bool HasSeriesS(List<string> args, LauncherAdapter adapter)
    {
        // Matching ignores case and stops at the first "--", so ["--", "--series-s"] returns
        // false.
        var seriesArgs = SeriesArgs(adapter);
        int separator = args.IndexOf("--");
        var options = separator >= 0 ? args.Take(separator) : args;
        return options.Any(arg => seriesArgs.Contains(arg, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 把 Series S 真实启动参数并到实机参数前面。
    /// 参数值可能被带到 -- 之后；这种情况下必须插到 -- 之前，否则 Series S 会失效。
    /// </summary>
    internal static List<string> WithSeriesS(IReadOnlyList<string> args, LauncherAdapter adapter)
    {
        // Works on a copy and changes nothing if a Series argument is already present. For
        // example, ["-x","--","game"] becomes ["-x","--series-s","--","game"].
        var result = new List<string>(args);
        if (HasSeriesS(result, adapter))
        {
            return result;
        }

        var seriesArgs = SeriesArgs(adapter);
        int separator = result.IndexOf("--");
        if (separator >= 0)
        {
            result.InsertRange(separator, seriesArgs);
        }
        else
        {
            result.AddRange(seriesArgs);
        }
        return result;
    }

    /// <summary>
    /// Builds display text only, not a string for a shell. Empty input shows "（无）".
    /// </summary>
    internal static string DescribeArgv(IEnumerable<string> args)
    {
        var values = args.ToList();
        return values.Count == 0
            ? "（无）"
            : string.Join(' ', values.Select(Quote));
    }

    /// <summary>
    /// Wraps values containing whitespace in double quotes. Inner quotes are not escaped, and empty
    /// values stay empty.
    /// </summary>
    private static string Quote(string value) =>
        value.Length > 0 && value.Any(char.IsWhiteSpace)
            ? "\"" + value + "\""
            : value;

    /// <summary>
    /// 返回当前所选已安装仓库版本里某个扩展的就绪状态；
    /// 本地仓库、未安装或找不到对应版本时返回 NotApplicable。
    /// </summary>
    internal static RepositoryExtras.ExtraReadiness SelectedExtraReadiness(string extraId)
    {
        // Reads the currently selected repository from runtime settings, not from a parameter, so
        // the result follows the UI selection.
        var settings = LauncherRuntime.Settings;
        string repo = settings.Ui.SelectedRepo;
        if (repo.Length == 0 || repo == "@local")
        {
            return RepositoryExtras.ExtraReadiness.NotApplicable;
        }
        InstalledPort? installed = LauncherRuntime.InstalledFor(repo);
        if (installed is null)
        {
            return RepositoryExtras.ExtraReadiness.NotApplicable;
        }
        RepositoryRecord? record = LauncherRuntime.RepositoryCatalog?.Find(repo);
        // The installed version is matched by name ignoring case, and the first match is used.
        RepositoryVersion? version = record?.Versions.FirstOrDefault(
            item => string.Equals(item.Name, installed.Version, StringComparison.OrdinalIgnoreCase));
        if (version is null)
        {
            return RepositoryExtras.ExtraReadiness.NotApplicable;
        }
        var context = BuildContractContext(installed, settings, version);
        return RepositoryExtras.CheckExtraReadiness(
            version,
            context,
            settings.LaunchProfileFor(repo),
            extraId);
    }

    /// <summary>
    /// Case-insensitive: fsr and fsr4 map to "fsr", dlss maps to "dlss", and any other type has no
    /// extra and returns null.
    /// </summary>
    internal static string? ExtraIdForFramegenType(string fgType) =>
        string.Equals(fgType, "fsr", StringComparison.OrdinalIgnoreCase)
        || string.Equals(fgType, "fsr4", StringComparison.OrdinalIgnoreCase)
            ? "fsr"
            : (string.Equals(fgType, "dlss", StringComparison.OrdinalIgnoreCase)
                ? "dlss"
                : null);

    /// <summary>
    /// Joins up to two lines: the localized advisory, then a readiness hint. The readiness hint is
    /// added only when the feature is enabled, an extra id is given, and the extra is pending
    /// download or skipped. The upper-cased extra id is the format argument, and the result is
    /// empty text when nothing applies.
    /// </summary>
    internal static string CombineAdvisoryWithExtraReadiness(
        string? advisoryKey,
        string extraId,
        bool enabled,
        Func<string, string> loc)
    {
        var parts = new List<string>(2);
        if (advisoryKey is not null)
        {
            parts.Add(loc(advisoryKey));
        }
        if (enabled && extraId.Length > 0)
        {
            RepositoryExtras.ExtraReadiness readiness = SelectedExtraReadiness(extraId);
            if (readiness == RepositoryExtras.ExtraReadiness.PendingDownload)
            {
                parts.Add(string.Format(
                    CultureInfo.CurrentCulture,
                    loc("launchParamsExtraPendingHint"),
                    extraId.ToUpperInvariant()));
            }
            else if (readiness == RepositoryExtras.ExtraReadiness.Skipped)
            {
                parts.Add(string.Format(
                    CultureInfo.CurrentCulture,
                    loc("launchParamsExtraSkippedHint"),
                    extraId.ToUpperInvariant()));
            }
        }
        return string.Join(Environment.NewLine, parts);
    }
}
