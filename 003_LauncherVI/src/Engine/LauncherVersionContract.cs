/*
 * Turns a version's launch contract into concrete launch and precompile plans by expanding brace
 * placeholders against a context, the resolved settings and launcher preferences. Expand is the
 * core: it substitutes fixed context placeholders, then {setting:key} entries, then erases
 * leftover tokens, and the helpers and plan builders route their templates through it. Each plan
 * builder first runs a required-placeholder check, so an empty path such as the game directory
 * stops the build with a readable error instead of producing a broken command. It then resolves
 * settings once and reuses that dictionary for the executable, working directory, environment,
 * arguments and shader cache path. ApplySettings turns settings into environment variables or
 * arguments, and port-specific HOME and DATA_DIR variables are seeded last without replacing
 * values already present. A separate helper rewrites key=value menu files in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LauncherVI.Engine;

/// <summary>
/// 启动器对 version.json 启动契约的解释器：把占位符、设置、启动与预编译声明翻成启动计划。
/// </summary>
internal static class LauncherVersionContract
{
    /// <summary>
    /// 把契约模板里的占位符换成当前环境的实际值。
    /// 替换完后还剩下的 {xxx} 占位符整段替换为空。
    /// </summary>
    internal static string Expand(string? template, VersionContractContext context, IReadOnlyDictionary<string, string>? settings = null)
    {
        // Null or empty templates expand to an empty string, which callers treat as unset: they
        // drop the argument or environment entry, or fall back to a default.
        if (string.IsNullOrEmpty(template))
        {
            return string.Empty;
        }

        string result = template;
        // Each context placeholder is replaced case-insensitively, so {GameDir} and {gamedir}
        // expand the same way, and an empty context value simply erases the token.
        result = result.Replace("{installDir}", context.InstallDir, StringComparison.OrdinalIgnoreCase);
        result = result.Replace("{gameDir}", context.GameDir, StringComparison.OrdinalIgnoreCase);
        result = result.Replace("{gameExe}", context.GameExe, StringComparison.OrdinalIgnoreCase);
        result = result.Replace("{cacheDir}", context.CacheDir, StringComparison.OrdinalIgnoreCase);
        result = result.Replace("{dataDir}", context.DataDir, StringComparison.OrdinalIgnoreCase);
        result = result.Replace("{userCacheDir}", context.UserCacheDir, StringComparison.OrdinalIgnoreCase);
        result = result.Replace("{repoSlug}", context.RepoSlug, StringComparison.OrdinalIgnoreCase);
        // A non-positive job count becomes empty rather than "0", so a template like "-j{jobs}"
        // becomes "-j" when Jobs is 0.
        result = result.Replace("{jobs}", context.Jobs > 0 ? context.Jobs.ToString(CultureInfo.InvariantCulture) : string.Empty, StringComparison.OrdinalIgnoreCase);
        result = result.Replace("{mode}", context.Mode, StringComparison.OrdinalIgnoreCase);
        if (settings is not null && settings.Count > 0)
        {
            // Setting values are inserted after the fixed placeholders, so a brace token inside a
            // value is not expanded here and is erased if it matches the cleanup pattern below.
            foreach ((string key, string value) in settings)
            {
                result = result.Replace("{setting:" + key + "}", value, StringComparison.OrdinalIgnoreCase);
            }
        }
        // Cleanup runs only when both brace characters are present. It removes tokens made of
        // letters, colon, underscore, hyphen and dot, so an unknown {setting:missing} vanishes
        // while a token containing digits is left in place.
        if (result.Contains('{', StringComparison.Ordinal) && result.Contains('}', StringComparison.Ordinal))
        {
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\{[A-Za-z:_\-\.]+\}", string.Empty);
        }

        return result;
    }

    /// <summary>
    /// Expands a list of argument templates and keeps only non-empty results; a null list gives an
    /// empty result.
    /// </summary>
    internal static IReadOnlyList<string> ExpandAll(IEnumerable<string>? items, VersionContractContext context, IReadOnlyDictionary<string, string>? settings = null)
    {
        if (items is null)
        {
            return Array.Empty<string>();
        }

        List<string> result = new();
        foreach (string item in items)
        {
            string expanded = Expand(item, context, settings);
            // Example: ["--cache", "{setting:cache}"] with no cache setting expands the second
            // item to empty. Because that item was a lone placeholder and the last kept item
            // starts with "--", the "--cache" switch is removed too, leaving an empty list.
            if (expanded.Length > 0)
            {
                result.Add(expanded);
            }
            else if (item.Length > 0 && OnlyPlaceholder.IsMatch(item) && result.Count > 0 && result[^1].StartsWith("--", StringComparison.Ordinal))
            {
                // 整条参数就是一个占位符、而它被整段吞掉了：前面的开关一起删掉。
                result.RemoveAt(result.Count - 1);
            }
        }

        return result;
    }

    /// <summary>契约的必备占位符在当前环境下的展开值：键是占位符名、值是实际路径，OrdinalIgnoreCase。</summary>
    private static Dictionary<string, string> RequiredPlaceholders(VersionContractContext context) => new(StringComparer.OrdinalIgnoreCase)
    {
        ["installDir"] = context.InstallDir,
        ["gameDir"] = context.GameDir,
        ["gameExe"] = context.GameExe,
        ["cacheDir"] = context.CacheDir,
        ["dataDir"] = context.DataDir,
        ["userCacheDir"] = context.UserCacheDir,
        ["repoSlug"] = context.RepoSlug,
    };

    /// <summary>模板里引用了 values 中那些“为空的契约必备占位符”的占位符名。</summary>
    private static IEnumerable<string> EmptyPlaceholders(string? template, IReadOnlyDictionary<string, string> values)
    {
        // Names are yielded lazily, so a caller that returns on the first hit never scans the rest
        // of the template.
        if (string.IsNullOrEmpty(template))
        {
            yield break;
        }

        foreach (System.Text.RegularExpressions.Match match in PlaceholderToken.Matches(template))
        {
            string name = match.Groups[1].Value;
            // Only names present in the required map count. {setting:x}, {jobs} and {mode} are not
            // in that map, so they are never reported as missing even when they expand to empty.
            if (values.TryGetValue(name, out string? value) && value.Length == 0)
            {
                yield return name;
            }
        }
    }

    /// <summary>
    /// 占位符展开为空时的人话说明：游戏路径变量（{gameExe} / {gameDir}）有专门的说明，其他占位符给通用说明。
    /// </summary>
    internal static string GamePathVariableMessage(string name)
    {
        // Names are compared case-sensitively here, and EmptyPlaceholders returns the name as
        // written in the template, so {GameExe} gets the generic message.
        return name switch
        {
            "gameExe" => "这个版本要用游戏程序路径，但启动器没有记录到，请先在设置里指定游戏目录",
            "gameDir" => "这个版本要用游戏目录，但启动器没有记录到，请先在设置里指定游戏目录",
            _ => $"这个版本的启动命令要用 {name}，但启动器这一侧算出来是空的，请检查设置",
        };
    }

    /// <summary>必备占位符为空时的报错说明：人话说明 + 模板在 version.json 里的字段。</summary>
    private static string DescribeMissingPlaceholder(string name, string where)
    {
        // The tripled braces produce the placeholder name wrapped in literal braces, followed by
        // the version.json field it appears in.
        return $"{GamePathVariableMessage(name)}（占位符 {{{name}}}，出现在 {where}）";
    }

    /// <summary>
    /// launch 段里会参与展开的模板字段和它们在 version.json 里的字段名——报错要让人看得出出问题的是哪一条。
    /// </summary>
    private static IEnumerable<(string FieldName, string? Template)> LaunchCommandTemplates(RepositoryVersion version)
    {
        // The executable and working directory are yielded before the arguments, so when several
        // fields are broken the error names the first one in this order.
        yield return ("launch.executable", version.Launch.Executable);
        yield return ("launch.workingDirectory", version.Launch.WorkingDirectory);
        foreach (string argument in version.Launch.Arguments)
        {
            yield return ("launch.arguments", argument);
        }
    }

    /// <summary>
    /// shaderCache.precompile 段里会参与展开的模板字段。
    /// </summary>
    private static IEnumerable<(string FieldName, string? Template)> PrecompileCommandTemplates(RepositoryVersion version)
    {
        // A missing precompile section yields nothing, which makes DescribeUnbuildablePrecompile
        // report success.
        RepositoryPrecompileSpec? precompile = version.ShaderCache.Precompile;
        if (precompile is null)
        {
            yield break;
        }

        // The precompile executable comes from entryPoint rather than from a template, so only the
        // working directory and arguments are checked.
        yield return ("shaderCache.precompile.workingDirectory", precompile.WorkingDirectory);
        foreach (string argument in precompile.Arguments)
        {
            yield return ("shaderCache.precompile.arguments", argument);
        }
    }

    /// <summary>
    /// 启动命令（launch 段）的必备占位符检查。
    /// 返回空串表示检查通过。
    /// </summary>
    internal static string DescribeUnlaunchableCommand(RepositoryVersion version, VersionContractContext context)
    {
        // Returns on the first empty required placeholder found, so at most one problem is
        // reported per call.
        Dictionary<string, string> required = RequiredPlaceholders(context);
        foreach ((string fieldName, string? template) in LaunchCommandTemplates(version))
        {
            foreach (string name in EmptyPlaceholders(template, required))
            {
                return DescribeMissingPlaceholder(name, fieldName);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// 预编译命令（shaderCache.precompile 段）的必备占位符检查。
    /// 返回空串表示检查通过或仓库没有预编译契约。
    /// </summary>
    internal static string DescribeUnbuildablePrecompile(RepositoryVersion version, VersionContractContext context)
    {
        // Same first-hit rule as the launch check, applied to the precompile templates.
        Dictionary<string, string> required = RequiredPlaceholders(context);
        foreach ((string fieldName, string? template) in PrecompileCommandTemplates(version))
        {
            foreach (string name in EmptyPlaceholders(template, required))
            {
                return DescribeMissingPlaceholder(name, fieldName);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// 展开后会被丢掉的环境变量（引用了为空的契约必备占位符；可选占位符 {setting:x} 不算）。
    /// BuildLaunchEnvironment 会静默丢掉值为空的环境变量，这里每条给出一句说明。
    /// </summary>
    internal static IEnumerable<string> DescribeDroppedEnvironment(RepositoryVersion version, VersionContractContext context)
    {
        // Only the required map is consulted, so environment entries that vanish because of an
        // empty {setting:x} get no note here.
        var values = RequiredPlaceholders(context);
        foreach ((string name, string template) in version.Launch.Environment)
        {
            foreach (string missing in EmptyPlaceholders(template, values))
            {
                yield return $"环境变量 {name} 引用的占位符 {{{missing}}} 展开为空，这一条没有传给端口";
                // The break limits each environment variable to one note, even when it references
                // several empty placeholders.
                break;
            }
        }
    }

    /// <summary>
    /// 按 version.json 的 settings 数组解析当前设置值：覆盖值优先、否则用默认值，再展开其中的占位符。
    /// </summary>
    internal static IReadOnlyDictionary<string, string> ResolveSettings(RepositoryVersion version, VersionContractContext context)
    {
        // Keys are case-insensitive, which matches the case-insensitive {setting:key} replacement
        // in Expand.
        Dictionary<string, string> resolved = new(StringComparer.OrdinalIgnoreCase);
        foreach (RepositorySetting setting in version.Settings)
        {
            if (setting.Key.Length == 0)
            {
                continue;
            }

            // An override wins only when it is non-empty; an empty override falls back to the
            // default instead of clearing the setting.
            string candidate = context.Overrides.TryGetValue(setting.Key, out string? overrideValue) && overrideValue.Length > 0
                ? overrideValue
                : setting.DefaultValue;

            // Passing the partly built dictionary lets a default refer to settings declared
            // earlier in the array but not to later ones. A default of "{setting:root}/cache"
            // resolves only if root was listed first; otherwise the token is erased.
            resolved[setting.Key] = Expand(candidate, context, resolved);
        }

        return resolved;
    }

    /// <summary>
    /// 把启动器全局参数（分辨率/主机类型/画质/帧生成）按 settings 元数据翻成覆盖表：
    /// select 只取声明的选项，数值按区间夹紧，其余原样写入。
    /// </summary>
    internal static Dictionary<string, string> BuildLaunchOverrides(RepositoryVersion? version, IReadOnlyDictionary<string, string> profile, IReadOnlyDictionary<string, string> globalParams)
    {
        // Starts from a copy of the profile, so profile entries stay unless a global value below
        // replaces them, and profile keys without a matching setting are kept.
        Dictionary<string, string> overrides = new(profile, StringComparer.OrdinalIgnoreCase);
        if (version is null)
        {
            return overrides;
        }

        foreach (RepositorySetting setting in version.Settings)
        {
            string? globalValue = ResolveGlobalParam(globalParams, setting.Key);
            // Settings without a usable global value keep whatever the profile held.
            if (string.IsNullOrEmpty(globalValue))
            {
                continue;
            }

            // A select setting with no declared options skips this branch and falls through to the
            // last one, which writes the raw value.
            if (string.Equals(setting.Type, "select", StringComparison.OrdinalIgnoreCase) && setting.Options.Count > 0)
            {
                // An unmatched select value is skipped, leaving any profile value in place.
                if (TryMatchSelectOption(setting.Options, globalValue, out string matched))
                {
                    overrides[setting.Key] = matched;
                }
            }
            else if (string.Equals(setting.Type, "integer", StringComparison.OrdinalIgnoreCase) || string.Equals(setting.Type, "number", StringComparison.OrdinalIgnoreCase))
            {
                // Parsing uses the invariant culture, so "1.5" is accepted while "1,5" is rejected
                // and ignored.
                if (double.TryParse(globalValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double numeric))
                {
                    double clamped = numeric;
                    // Example: an integer setting with Min 30 and Max 144 clamps a global value of
                    // 200.4 to 144, and a value of 59.6 rounds to 60.
                    if (setting.Min is { } min && clamped < min) clamped = min;
                    if (setting.Max is { } max && clamped > max) clamped = max;
                    // Number settings keep at most three decimals, so 0.12345 is written as
                    // "0.123".
                    overrides[setting.Key] = string.Equals(setting.Type, "integer", StringComparison.OrdinalIgnoreCase)
                        ? ((int)Math.Round(clamped)).ToString(CultureInfo.InvariantCulture)
                        : clamped.ToString("0.###", CultureInfo.InvariantCulture);
                }
            }
            else
            {
                overrides[setting.Key] = globalValue;
            }
        }

        return overrides;
    }

    private static bool TryMatchSelectOption(IReadOnlyList<string> options, string candidate, out string matched)
    {
        // Matching tries an exact match first, then a case-insensitive match that returns the
        // option's own spelling, then the fixed alias table.
        if (options.Contains(candidate, StringComparer.Ordinal))
        {
            matched = candidate;
            return true;
        }

        string? insensitive = options.FirstOrDefault(option => string.Equals(option, candidate, StringComparison.OrdinalIgnoreCase));
        if (insensitive is not null)
        {
            matched = insensitive;
            return true;
        }

        string lower = candidate.ToLowerInvariant();
        // Example: the candidate "1080" with options ["1920x1080", "2560x1440"] misses
        // "1080to1440" and then matches "1920x1080". Aliases are tried in listed order and must
        // match an option exactly.
        ReadOnlySpan<string> aliases = lower switch
        {
            "1080" => ["1080to1440", "1920x1080"],
            "1440" or "1080to1440" => ["2560x1440"],
            "4k" => ["3840x2160"],
            _ => ReadOnlySpan<string>.Empty,
        };
        foreach (string alias in aliases)
        {
            if (options.Contains(alias, StringComparer.Ordinal))
            {
                matched = alias;
                return true;
            }
        }

        matched = string.Empty;
        return false;
    }

    private static string? ResolveGlobalParam(IReadOnlyDictionary<string, string> globalParams, string key)
    {
        // A direct key wins. The checks below map alternative global names onto specific setting
        // keys.
        if (globalParams.TryGetValue(key, out string? value) && value.Length > 0)
        {
            return value;
        }

        if (string.Equals(key, "resolution", StringComparison.OrdinalIgnoreCase)
            && globalParams.TryGetValue("res", out string? res) && res.Length > 0)
        {
            return res;
        }

        if (string.Equals(key, "console", StringComparison.OrdinalIgnoreCase)
            && globalParams.TryGetValue("seriesS", out string? series) && series.Length > 0)
        {
            // seriesS is treated as a flag: truthy values give "series-s" and anything else gives
            // "series-x".
            return IsTruthy(series) ? "series-s" : "series-x";
        }

        if (string.Equals(key, "fsrQuality", StringComparison.OrdinalIgnoreCase)
            && globalParams.TryGetValue("dlss", out string? dlss) && dlss.Length > 0)
        {
            return dlss;
        }

        if (string.Equals(key, "frameGeneration", StringComparison.OrdinalIgnoreCase)
            && globalParams.TryGetValue("framegen", out string? framegen) && int.TryParse(framegen, NumberStyles.Integer, CultureInfo.InvariantCulture, out int fg))
        {
            return fg > 0 ? "1" : "0";
        }

        return null;
    }

    /// <summary>
    /// 构建版本要求的进程环境变量：把 version.json launch.environment 模板（含 {setting:key}、{dataDir}、{cacheDir}）展开后写入，值为空的丢掉。
    /// </summary>
    internal static Dictionary<string, string> BuildLaunchEnvironment(RepositoryVersion version, VersionContractContext context, IReadOnlyDictionary<string, string>? resolvedSettings = null)
    {
        // Settings that were already resolved are reused when given, so BuildLaunchPlan does not
        // resolve them a second time.
        IReadOnlyDictionary<string, string> settings = resolvedSettings ?? ResolveSettings(version, context);
        Dictionary<string, string> environment = new(StringComparer.Ordinal);
        foreach ((string name, string template) in version.Launch.Environment)
        {
            string value = Expand(template, context, settings);
            // Entries with an empty name or an empty expanded value are dropped;
            // DescribeDroppedEnvironment explains this only for required placeholders.
            if (name.Length > 0 && value.Length > 0)
            {
                environment[name] = value;
            }
        }

        return environment;
    }

    /// <summary>契约启动会用到游戏路径变量 {gameExe}/{gameDir}。</summary>
    internal static bool NeedsGamePath(RepositoryVersion version)
    {
        // Checks every template a launch expands, including setting defaults and the shader cache
        // default path, because any of them can bring in a game path.
        return ReferencesGamePlaceholder(version.Launch.Arguments)
            || ReferencesGamePlaceholder(version.Launch.Environment.Values)
            || ReferencesGamePlaceholder(version.Launch.WorkingDirectory)
            || ReferencesGamePlaceholder(version.ShaderCache.DefaultPath)
            || PrecompileNeedsGamePath(version)
            || version.Settings.Any(setting => ReferencesGamePlaceholder(setting.DefaultValue));
    }

    /// <summary>预编译契约会用到游戏路径变量 {gameExe}/{gameDir}。</summary>
    internal static bool PrecompileNeedsGamePath(RepositoryVersion version)
    {
        RepositoryPrecompileSpec? precompile = version.ShaderCache.Precompile;
        if (precompile is null)
        {
            return false;
        }

        return ReferencesGamePlaceholder(precompile.Arguments)
            || ReferencesGamePlaceholder(precompile.Environment.Values)
            || ReferencesGamePlaceholder(precompile.WorkingDirectory);
    }

    internal static bool ReferencesGamePlaceholder(IEnumerable<string>? templates)
    {
        if (templates is null)
        {
            return false;
        }

        // Stops at the first template that references a game path.
        foreach (string? template in templates)
        {
            if (ReferencesGamePlaceholder(template))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>模板是否会展开成游戏路径（{gameExe}/{gameDir}，大小写不敏感）。</summary>
    internal static bool ReferencesGamePlaceholder(string? template)
    {
        // This is a substring test: the placeholder must be written with its braces, but case does
        // not matter.
        return !string.IsNullOrEmpty(template)
            && (template.Contains("{gameExe}", StringComparison.OrdinalIgnoreCase) || template.Contains("{gameDir}", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>构建本机启动计划：把 version.json launch 契约（模板）按占位符展开成一次启动。</summary>
    internal static LaunchPlan? BuildLaunchPlan(RepositoryVersion version, VersionContractContext context, out string error)
    {
        return BuildLaunchPlan(version, context, out error, extras: null);
    }

    /// <summary>
    /// 同上，额外接收启动器本机偏好（额外参数 / 环境变量 / 帧生成 / 只影响 GUI 的开关）。
    /// </summary>
    internal static LaunchPlan? BuildLaunchPlan(RepositoryVersion version, VersionContractContext context, out string error, ContractLaunchExtras? extras)
    {
        error = string.Empty;
        RepositoryLaunchSpec launch = version.Launch;
        // The placeholder check runs before the empty-executable check. An executable template of
        // just {gameExe} with no game path therefore gets the missing-placeholder message.
        string commandProblem = DescribeUnlaunchableCommand(version, context);
        if (commandProblem.Length > 0)
        {
            error = commandProblem;
            return null;
        }
        if (launch.Executable.Length == 0)
        {
            error = "version.json 没有声明启动程序";
            return null;
        }

        IReadOnlyDictionary<string, string> settings = ResolveSettings(version, context);

        // Expanded with the resolved settings, so the executable may come from a {setting:key}.
        string exe = Expand(launch.Executable, context, settings);
        if (exe.Length == 0)
        {
            error = "version.json 的启动程序占位符展开为空";
            return null;
        }

        // 契约里的相对路径一律相对安装根目录解释——和预编译计划同一套规则。
        if (!Path.IsPathFullyQualified(exe))
        {
            // Example: "bin/port.exe" with InstallDir "C:\Games\X" becomes
            // "C:\Games\X\bin/port.exe" before normalisation.
            exe = Path.Combine(context.InstallDir, exe);
        }

        // GetFullPath collapses "." and ".." segments and normalises separators, whether the path
        // was relative or absolute.
        exe = Path.GetFullPath(exe);
        string workdir = Expand(launch.WorkingDirectory, context, settings);
        if (workdir.Length == 0)
        {
            // 契约不指定工作目录时，回退到可执行文件所在目录
            workdir = Path.GetDirectoryName(exe) ?? context.InstallDir;
        }
        else if (!Path.IsPathFullyQualified(workdir))
        {
            workdir = Path.Combine(context.InstallDir, workdir);
        }

        // ApplyPresetSettings=false：只保留 path 类型的设置，其他设置不再翻成参数/环境变量。
        bool applyPreset = extras?.ApplyPresetSettings ?? true;

        // 先算出环境变量，再把契约 settings 翻成环境变量/参数，最后展开参数模板。
        Dictionary<string, string> env = BuildLaunchEnvironment(version, context, settings);
        // ApplySettings writes into env after the template environment, so a setting applied as an
        // environment variable replaces a template entry of the same name.
        ApplySettings(version, context, settings, env, out List<string> contractArguments, applyPreset);

        // Final argument order: expanded template arguments, then arguments derived from settings,
        // then launcher extras.
        var finalArguments = new List<string>();
        foreach (string item in ExpandAll(launch.Arguments, context, settings))
        {
            finalArguments.Add(item);
        }
        finalArguments.AddRange(contractArguments);

        var notes = new List<string>();
        // The cache note from the context comes first, ahead of the dropped-environment notes.
        if (context.CacheNote.Length > 0)
        {
            notes.Add(context.CacheNote);
        }
        // 契约空占位符的环境变量会被上面的 BuildLaunchEnvironment 静默丢掉——先在计划备注里点明。
        notes.AddRange(DescribeDroppedEnvironment(version, context));

        // 启动器本机偏好（额外参数 / 环境变量 / Framegen / --set）追加进同一份启动计划。
        if (extras is not null && !extras.GuiOnly)
        {
            if (extras.Env is not null)
            {
                foreach ((string name, string value) in extras.Env)
                {
                    // Launcher environment extras never replace a variable that the contract or
                    // its settings already set.
                    if (name.Length > 0 && value.Length > 0 && !env.ContainsKey(name))
                    {
                        env[name] = value;
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(extras.Note))
            {
                notes.Add(extras.Note);
            }
            // Example: Framegen 2 with an fgType setting and no framegen setting appends
            // "--framegen" "2". If a framegen setting exists, or if neither fgType nor dlss is
            // declared, nothing is added.
            if (extras.Framegen > 0)
            {
                // 契约自己声明了 framegen 设置时，--framegen 只认契约；否则只有声明了 fgType/dlss 的仓库才加 --framegen。
                if (version.Settings.All(setting => !string.Equals(setting.Key, "framegen", StringComparison.OrdinalIgnoreCase)))
                {
                    if (version.Settings.Any(setting => string.Equals(setting.Key, "fgType", StringComparison.OrdinalIgnoreCase) || string.Equals(setting.Key, "dlss", StringComparison.OrdinalIgnoreCase)))
                    {
                        finalArguments.Add("--framegen");
                        finalArguments.Add(extras.Framegen.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }

            // Each pair becomes two arguments, so ("fov", "90") gives "--set" "fov=90". Repeated
            // keys each produce their own pair, in order.
            if (extras.SupportsSet && extras.Sets.Count > 0)
            {
                foreach ((string key, string value) in extras.Sets)
                {
                    finalArguments.Add("--set");
                    finalArguments.Add($"{key}={value}");
                }
            }
            else if (!extras.SupportsSet && extras.Sets.Count > 0)
            {
                var envNames = new List<string>();
                foreach ((string key, string value) in extras.Sets)
                {
                    // Only keys shaped like environment variable names are forwarded, and they
                    // overwrite existing entries, unlike extras.Env above. The note lists the
                    // names that were passed, or says the extras were ignored.
                    if (EnvName.IsMatch(key))
                    {
                        env[key] = value;
                        envNames.Add(key);
                    }
                }

                notes.Add(envNames.Count > 0
                    ? "该仓库不支持 --set 开关，已改为环境变量传入：" + string.Join("、", envNames)
                    : "该仓库不支持 --set 开关，额外的参数已忽略");
            }

            foreach (string raw in extras.Args)
            {
                // Extra arguments are expanded too. One that becomes empty is skipped by itself,
                // without the switch removal that ExpandAll does.
                string item = Expand(raw, context, settings);
                if (item.Length > 0)
                {
                    finalArguments.Add(item);
                }
            }
        }

        // Shader cache variables are applied after everything else, including when GuiOnly skips
        // the extras. The contract's cache variable is therefore overwritten, while HOME and
        // DATA_DIR are filled only if still absent.
        string shaderCacheDir = ResolveShaderCacheDir(version, context, settings);
        ApplyShaderCacheEnvironment(version, env, shaderCacheDir, exe, context.DataDir);

        return new LaunchPlan
        {
            Exe = exe,
            Args = finalArguments,
            Workdir = workdir,
            Env = env,
            Notes = notes,
        };
    }

    /// <summary>契约 shaderCache.precompile → 独立预编译计划。</summary>
    internal static PrecompilePlan? BuildPrecompilePlan(RepositoryVersion version, VersionContractContext context, out string error)
    {
        error = string.Empty;
        RepositoryPrecompileSpec? precompile = version.ShaderCache.Precompile;
        if (precompile is null)
        {
            error = "version.json 没有声明预编译契约";
            return null;
        }
        // The precompile program is located through entryPoint, which is checked before
        // placeholders, so a missing entryPoint takes precedence over missing-placeholder errors.
        string? entryPoint = version.Executable?.EntryPoint;
        if (entryPoint is null || entryPoint.Length == 0)
        {
            error = "version.json 没有声明 entryPoint，无法定位预编译程序";
            return null;
        }
        string commandProblem = DescribeUnbuildablePrecompile(version, context);
        if (commandProblem.Length > 0)
        {
            error = commandProblem;
            return null;
        }

        IReadOnlyDictionary<string, string> settings = ResolveSettings(version, context);
        // The entryPoint is always joined to the install root, and the result is not passed
        // through GetFullPath as the launch executable is.
        string exe = Path.Combine(context.InstallDir, entryPoint);

        string workdir = Expand(precompile.WorkingDirectory, context, settings);
        if (workdir.Length == 0)
        {
            // With no working directory, the install root is used, whereas the launch plan uses
            // the executable's directory.
            workdir = context.InstallDir;
        }
        else if (!Path.IsPathFullyQualified(workdir))
        {
            workdir = Path.Combine(context.InstallDir, workdir);
        }

        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach ((string name, string template) in precompile.Environment)
        {
            string value = Expand(template, context, settings);
            if (name.Length > 0 && value.Length > 0)
            {
                env[name] = value;
            }
        }

        // Settings still map onto precompile environment variables; the setting-derived arguments
        // are discarded. applyPresets keeps its default of true, so every setting type is applied.
        ApplySettings(version, context, settings, env, out _);

        string cacheDir = ResolveShaderCacheDir(version, context, settings);
        if (cacheDir.Length == 0)
        {
            cacheDir = context.CacheDir;
        }

        // The same cache and port data variables are seeded as for a launch, using the precompile
        // executable's name for the HOME and DATA_DIR prefix.
        ApplyShaderCacheEnvironment(version, env, cacheDir, exe, context.DataDir);

        var noteLines = new List<string>
        {
            "契约：version.json shaderCache.precompile（" + entryPoint + "）",
        };
        if (context.CacheNote.Length > 0)
        {
            noteLines.Add(context.CacheNote);
        }

        // Precompile arguments use the same lone-placeholder switch removal as launch arguments.
        IReadOnlyList<string> arguments = ExpandAll(precompile.Arguments, context, settings);

        // Notes are joined into one newline-separated string here, while LaunchPlan keeps them as
        // a list.
        return new PrecompilePlan
        {
            Exe = exe,
            Args = arguments.ToList(),
            Workdir = workdir,
            Env = env,
            CacheDir = cacheDir,
            Notes = string.Join("\n", noteLines),
            RequireBeforeLaunch = precompile.RequireBeforeLaunch,
        };
    }

    /// <summary>从可执行文件名推导端口的环境变量名前缀：只保留字母、数字和 _ 且转大写（Darner.exe → DARNER）。</summary>
    internal static string PortEnvPrefix(string portExe)
    {
        // An empty path uses "port" as the stem. Example: "My-Port 2.exe" gives the stem "MY-PORT
        // 2", and keeping only letters, digits and underscores yields "MYPORT2".
        string stem = Path.GetFileNameWithoutExtension(portExe.Length > 0 ? portExe : "port").ToUpperInvariant();
        var chars = new char[stem.Length];
        int count = 0;
        foreach (char c in stem)
        {
            if (char.IsLetterOrDigit(c) || c == '_')
            {
                chars[count++] = c;
            }
        }

        // If no character survives, a fixed fallback prefix is used, so derived names are never
        // just "_HOME" or "_DATA_DIR".
        return count == 0 ? "DARNER" : new string(chars, 0, count);
    }

    private static void ApplyShaderCacheEnvironment(RepositoryVersion version, Dictionary<string, string> env, string cacheDir, string portExe, string? contextDataDir = null)
    {
        // The contract's cache variable is set whenever both its name and the directory are
        // non-empty, replacing any earlier value.
        string variable = version.ShaderCache.EnvironmentVariable;
        if (variable.Length > 0 && cacheDir.Length > 0)
        {
            env[variable] = cacheDir;
        }

        // 端口的数据目录（<XXX>_HOME）和数据包根（<XXX>_DATA_DIR）都播种进去；用户已自己指定时不覆盖。
        string dataDir = !string.IsNullOrWhiteSpace(contextDataDir) ? contextDataDir! : LauncherPaths.DataDir;
        // Example: portExe "C:\X\port.exe" gives PORT_HOME set to the data directory and
        // PORT_DATA_DIR set to that directory plus "data".
        string homeKey = HomeEnvKey(portExe);
        if (homeKey.Length > 0 && !env.ContainsKey(homeKey))
        {
            env[homeKey] = dataDir;
        }

        string dataDirKey = DataDirEnvKey(portExe);
        if (dataDirKey.Length > 0 && !env.ContainsKey(dataDirKey))
        {
            env[dataDirKey] = Path.Combine(dataDir, "data");
        }
    }

    /// <summary>端口数据目录环境变量名（<XXX>_HOME），由端口可执行文件名派生。</summary>
    internal static string HomeEnvKey(string portExe) => PortEnvPrefix(portExe) + "_HOME";

    /// <summary>端口数据包根目录环境变量名（<XXX>_DATA_DIR），由端口可执行文件名派生。</summary>
    internal static string DataDirEnvKey(string portExe) => PortEnvPrefix(portExe) + "_DATA_DIR";

    internal static string ResolveShaderCacheDir(RepositoryVersion version, VersionContractContext context, IReadOnlyDictionary<string, string> settings)
    {
        // Priority: the setting named by SettingKey when it is non-empty, then the expanded
        // DefaultPath, then the context CacheDir.
        string settingKey = version.ShaderCache.SettingKey;
        if (settingKey.Length > 0 && settings.TryGetValue(settingKey, out string? configured) && configured.Length > 0)
        {
            return configured;
        }

        string expanded = Expand(version.ShaderCache.DefaultPath, context, settings);
        return expanded.Length > 0 ? expanded : context.CacheDir;
    }

    private static void ApplySettings(RepositoryVersion version, VersionContractContext context, IReadOnlyDictionary<string, string> settings, Dictionary<string, string> environment, out List<string> arguments, bool applyPresets = true)
    {
        arguments = new List<string>();

        foreach (RepositorySetting setting in version.Settings)
        {
            // Only settings with a non-empty resolved value are applied; an empty value suppresses
            // both environment and argument output.
            if (setting.Key.Length == 0 || !settings.TryGetValue(setting.Key, out string? value) || value.Length == 0)
            {
                continue;
            }

            // With presets off, path-typed settings are still applied and every other type is
            // skipped.
            if (!applyPresets && !string.Equals(setting.Type, "path", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            RepositorySettingApply apply = setting.Apply;
            if (apply.Kind.Length == 0)
            {
                continue;
            }

            // Kinds are compared case-insensitively, and unknown kinds produce nothing.
            if (string.Equals(apply.Kind, "environment", StringComparison.OrdinalIgnoreCase))
            {
                if (apply.Name.Length > 0)
                {
                    environment[apply.Name] = value;
                }
            }
            else if (string.Equals(apply.Kind, "argument", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(setting.Type, "boolean", StringComparison.OrdinalIgnoreCase))
                {
                    // Boolean arguments: a truthy value adds a single flag taken from Value, or
                    // from Name if Value is empty, and a false value adds nothing. Name "--vsync"
                    // with the value "on" adds "--vsync".
                    if (IsTruthy(value))
                    {
                        string flag = apply.Value.Length > 0 ? apply.Value : apply.Name;
                        if (flag.Length > 0)
                        {
                            arguments.Add(flag);
                        }
                    }
                }
                else if (apply.Name.Length > 0)
                {
                    // Named non-boolean settings emit a pair, using the expanded Value template if
                    // present and otherwise the setting value. Name "--width" with the setting
                    // 1920 gives "--width" "1920".
                    arguments.Add(apply.Name);
                    arguments.Add(apply.Value.Length > 0 ? Expand(apply.Value, context, settings) : value);
                }
                else if (apply.Value.Length > 0)
                {
                    // Without a Name, the expanded Value template becomes one argument by itself.
                    arguments.Add(Expand(apply.Value, context, settings));
                }
            }
        }
    }

    /// <summary>
    /// The comparison is case-sensitive and covers a fixed list, so "Yes" or "ON" count as false.
    /// </summary>
    private static bool IsTruthy(string value) => value is "1" or "true" or "True" or "TRUE" or "yes" or "on";

    /// <summary>
    /// 把键=值文件里指定键的值改成 updates 里的值：值已一致的行不动，有改动才以无 BOM 的 UTF-8 写回。
    /// 返回每条改动的说明；文件不存在或读写失败时返回空列表。
    /// </summary>
    internal static IReadOnlyList<string> SyncMenuSettingsFile(string filePath, IReadOnlyDictionary<string, string> updates)
    {
        // A blank path, no updates or a missing file returns an empty list without touching the
        // disk.
        if (string.IsNullOrWhiteSpace(filePath) || updates.Count == 0 || !File.Exists(filePath))
        {
            return Array.Empty<string>();
        }

        var changes = new List<string>();
        try
        {
            // The file is read as UTF-8 and written back without a BOM, so a file that had a BOM
            // loses it once a line changes.
            string[] lines = File.ReadAllLines(filePath, System.Text.Encoding.UTF8);
            bool changed = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string raw = lines[i];
                string trimmed = raw.TrimStart();
                // Blank lines and lines whose first non-space character is '#' are left as they
                // are.
                if (trimmed.Length == 0 || trimmed.StartsWith('#'))
                {
                    continue;
                }
                int separator = raw.IndexOf('=');
                // Lines with no '=' or that start with '=' are left untouched.
                if (separator <= 0)
                {
                    continue;
                }
                // The key is trimmed but the value is everything after the first '=' without
                // trimming. For example, "key = 1" compared with "1" sees " 1", so the line is
                // rewritten as "key=1".
                string key = raw[..separator].Trim();
                if (!updates.TryGetValue(key, out string? wanted))
                {
                    continue;
                }
                string current = raw[(separator + 1)..];
                if (string.Equals(current, wanted, StringComparison.Ordinal))
                {
                    continue;
                }
                // A rewritten line loses its original indentation and any spacing around '='.
                lines[i] = key + "=" + wanted;
                // Example: current "0" and wanted "" record "key: 0 → (取消)".
                changes.Add($"{key}: {(current.Length == 0 ? "(空)" : current)} → {(wanted.Length == 0 ? "(取消)" : wanted)}");
                changed = true;
            }
            if (changed)
            {
                // The file is written only if a line changed. Keys in updates that never appear in
                // the file are not appended.
                File.WriteAllLines(filePath, lines, new System.Text.UTF8Encoding(false));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On an I/O or permission failure, changes already collected are discarded and an
            // empty list is returned.
            return Array.Empty<string>();
        }

        return changes;
    }

    /// <summary>
    /// Converts a JSON default into the string form used by settings: booleans in lowercase and
    /// numbers in invariant formatting.
    /// </summary>
    internal static string NormalizeDefault(System.Text.Json.Nodes.JsonNode? node)
    {
        if (node is null)
        {
            return string.Empty;
        }

        if (node is System.Text.Json.Nodes.JsonValue jv)
        {
            // Order matters: 3 is read as an int and gives "3", 2.5 fails the int read and gives
            // "2.5", and a number too large for int falls through to double.
            if (jv.TryGetValue(out bool b))
            {
                return b ? "true" : "false";
            }
            if (jv.TryGetValue(out int i))
            {
                return i.ToString(CultureInfo.InvariantCulture);
            }
            if (jv.TryGetValue(out double d))
            {
                return d.ToString("0.###", CultureInfo.InvariantCulture);
            }
            if (jv.TryGetValue(out string? s))
            {
                return s ?? string.Empty;
            }
        }

        // Arrays, objects and values that fail every read above are returned as their JSON text.
        return node.ToJsonString();
    }

    /// <summary>
    /// Captures the name inside braces, digits included, for the required-placeholder checks.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PlaceholderToken = new(
        @"\{([A-Za-z0-9_:\-\.]+)\}",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    // 整条就是一个占位符。
    private static readonly System.Text.RegularExpressions.Regex OnlyPlaceholder = new(
        @"\A\{[A-Za-z:_\-\.]+\}\z",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// A conventional environment variable name: a letter or underscore first, then letters, digits
    /// or underscores.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex EnvName = new(
        @"^[A-Za-z_][A-Za-z0-9_]*$",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Launcher-side additions to a launch plan. When GuiOnly is set, BuildLaunchPlan ignores every
    /// member, including Env, Args, Sets, Note and Framegen.
    /// </summary>
    internal sealed class ContractLaunchExtras
    {
        /// <summary>
        /// A positive value asks for "--framegen" under the rules in BuildLaunchPlan; zero or less
        /// adds nothing.
        /// </summary>
        internal int Framegen { get; init; }
        internal bool GuiOnly { get; init; }
        internal IReadOnlyDictionary<string, string>? Env { get; init; }
        /// <summary>
        /// An ordered list rather than a dictionary, so the --set pairs keep their order. When they
        /// become environment variables instead, the last value for a key wins.
        /// </summary>
        internal IReadOnlyList<KeyValuePair<string, string>> Sets { get; init; } = Array.Empty<KeyValuePair<string, string>>();
        internal IReadOnlyList<string> Args { get; init; } = Array.Empty<string>();
        internal string? Note { get; init; }
        /// <summary>false=只应用 path 类型的契约 settings，其他设置不翻成参数/环境变量。</summary>
        internal bool ApplyPresetSettings { get; init; } = true;
        /// <summary>false=端口不认 --set：改为环境变量传入，绝不输出必失败的 --set 参数。</summary>
        internal bool SupportsSet { get; init; } = true;
    }
}
