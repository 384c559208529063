using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace LauncherVI.Engine;

/// <summary>larp package hardware resolution and failure recovery.</summary>
internal static class LauncherLarpLaunch
{
    /// <summary>Launch evidence visible to the recovery policy, aggregate only, never session-specific details.</summary>
    [Flags]
    internal enum Failure
    {
        None = 0,
        /// <summary>The OS removed the Direct3D device (<c>DXGI_ERROR_DEVICE_REMOVED</c>, <c>0x887A0005</c>):
        /// the GPU dropped off while the game kept rendering. A timeout reset by the display driver is the
        /// ordinary cause.</summary>
        DeviceLost = 1,
        /// <summary>A GPU allocation was refused (<c>E_OUTOFMEMORY</c> / <c>0x8007000e</c>): the device itself
        /// is alive, which is what separates this from a removal.</summary>
        OutOfMemory = 2,
        /// <summary>The graphics driver cannot provide a capability the package requires
        /// (for example enhanced barriers). Retrying with a smaller VRAM budget cannot help,
        /// so this never triggers the recovery re-launch.</summary>
        DriverCapability = 4,
        /// <summary>Windows could not back the commitment the game asked for (os error 1455,
        /// <c>ERROR_COMMITMENT_LIMIT</c>, a page file that is too small, or <c>0x800705AA</c>, insufficient system
        /// resources). Not a driver failure and not a VRAM budget problem: the remedy is memory, never a
        /// lower resolution.</summary>
        CommitExhausted = 8,
    }

    internal sealed class Output
    {
        private int _failures;
        internal Failure Failures => (Failure)Volatile.Read(ref _failures);
        /// <summary>
        /// Flags only accumulate: concurrent stdout/stderr readers OR them in atomically, and
        /// nothing clears them.
        /// </summary>
        internal void Observe(string line) => Interlocked.Or(ref _failures, (int)Classify(line));
    }

    /// <summary>Recognises the known GPU/display-driver failures in larp's own output.</summary>
    internal static Failure Classify(string line)
    {
        // The GPU advisor's conclusions (including the model's report, which names a failure it is configuring
        // rather than observing) are not evidence of device loss and drive no recovery decision.
        if (line.TrimStart().StartsWith("[advisor]", StringComparison.OrdinalIgnoreCase))
            return Failure.None;
        // Order matters: a line matching several patterns gets only the first class, e.g. one
        // naming both os error 1455 and E_OUTOFMEMORY is CommitExhausted.
        if (Contains(line, "enhanced barriers") && (Contains(line, "require") || Contains(line, "not support")))
            return Failure.DriverCapability;
        if (Contains(line, "os error 1455") || Contains(line, "error_commitment_limit")
            || Contains(line, "页面文件太小") || Contains(line, "paging file is too small")
            || Contains(line, "commit headroom fell below") || Contains(line, "0x800705aa")
            || Contains(line, "insufficient system resources"))
            return Failure.CommitExhausted;
        if (Contains(line, "E_OUTOFMEMORY") || Contains(line, "out of video memory") || Contains(line, "0x8007000e"))
            return Failure.OutOfMemory;
        // && binds tighter than ||, so "device removed" counts only together with 0x887a0005,
        // while either host GPU phrase counts on its own.
        return Contains(line, "host GPU failure") || Contains(line, "host GPU device removed")
            || Contains(line, "device removed") && Contains(line, "0x887a0005")
            ? Failure.DeviceLost : Failure.None;
    }

    /// <summary>
    /// Once per launch: when a run of the package failed with device removal or VRAM exhaustion, re-launch
    /// with frame generation off, a stream budget sized to the card and DRED enabled. Only the package's run
    /// verb is eligible; other verbs are one-shot commands whose failures the caller reports.
    /// </summary>
    internal static LaunchPlan? RecoveryPlan(LaunchPlan plan, GpuAdapter? gpu, int exitCode, Failure failures, bool alreadyRetried)
    {
        // There is no retry after a clean exit, a previous retry, a non-package exe or a verb
        // other than run.
        if (alreadyRetried || exitCode == 0 || !IsPackage(plan.Exe) || !plan.Args.Contains("run", StringComparer.Ordinal))
            return null;
        // A capability failure is deterministic: the driver lacks a mandatory package interface. Re-running with a
        // smaller VRAM budget repeats the same failure. Commitment exhaustion is equally deterministic: treating it
        // as device loss lowers the resolution while the page file stays exactly as small.
        if ((failures & Failure.DriverCapability) != 0 || (failures & Failure.CommitExhausted) != 0) return null;
        // The exit code itself can carry the failure: E_OUTOFMEMORY, or DXGI device removed/hung/reset
        // (0x887A0005 to 0x887A0007).
        var code = unchecked((uint)exitCode);
        if (code == 0x8007000E) failures |= Failure.OutOfMemory;
        else if (code is >= 0x887A0005 and <= 0x887A0007) failures |= Failure.DeviceLost;
        // With no evidence from either the output or the exit code, the failure is reported rather
        // than retried.
        if (failures == Failure.None) return null;
        var args = new List<string>(plan.Args);
        var budgetIndex = args.FindIndex(argument => argument == "--stream-budget" || argument.StartsWith("--stream-budget=", StringComparison.Ordinal));
        // Cards reporting 1 to 6144 MiB get 1600. Unknown, zero or larger cards get 2000.
        var target = gpu is { DedicatedMemoryMiB: > 0 and <= 6144 } ? 1600 : 2000;
        // The budget is appended when absent; in either the separate or the "=" form it is only
        // ever lowered. A trailing flag with no value is left unchanged.
        if (budgetIndex < 0) args.AddRange(["--stream-budget", target.ToString(CultureInfo.InvariantCulture)]);
        else if (args[budgetIndex] == "--stream-budget" && budgetIndex + 1 < args.Count)
            args[budgetIndex + 1] = LowerBudget(args[budgetIndex + 1], target);
        else if (args[budgetIndex].StartsWith("--stream-budget=", StringComparison.Ordinal))
            args[budgetIndex] = "--stream-budget=" + LowerBudget(args[budgetIndex][16..], target);
        var env = CopyEnvironment(plan);
        // Frame generation is forced off, overriding any plan value. DRED is added only when
        // neither the plan nor the process environment sets it.
        env["LARP_FRAME_GENERATION"] = "off";
        // Device Removed Extended Data, unless already configured.
        AddDefault(env, "LARP_D3D12_DRED", "1");
        return CopyPlan(plan, args, env, plan.Notes);
    }

    /// <summary>Lowers a budget value to at most <paramref name="target"/>; anything unparsable stays as it is.</summary>
    private static string LowerBudget(string current, int target)
    {
        // NumberStyles.None rejects signs, spaces and separators. With target 1600, "3000" becomes
        // "1600", while "1200" and "auto" stay unchanged.
        if (!int.TryParse(current, NumberStyles.None, CultureInfo.InvariantCulture, out var budget) || budget <= 0) return current;
        return Math.Min(budget, target).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A package is a <c>larp.exe</c> next to a <c>shader-replace</c> folder.</summary>
    internal static bool IsPackage(string exe)
    {
        if (!string.Equals(Path.GetFileName(exe), "larp.exe", StringComparison.OrdinalIgnoreCase)) return false;
        var directory = Path.GetDirectoryName(exe);
        return directory is { Length: > 0 } && Directory.Exists(Path.Combine(directory, "shader-replace"));
    }

    /// <summary>The single adapter with at least 4 GiB of dedicated memory, or the only adapter there is.</summary>
    internal static GpuAdapter? SelectGpu(IReadOnlyList<GpuAdapter> adapters)
    {
        // Taking two is enough to tell whether exactly one adapter qualifies. Two strong adapters
        // give null.
        var candidates = adapters.Where(adapter => adapter.DedicatedMemoryMiB >= 4096).Take(2).ToArray();
        if (candidates.Length == 1) return candidates[0];
        return adapters.Count == 1 ? adapters[0] : null;
    }

    /// <summary>Shader heap size for NVIDIA cards by dedicated memory; 0 elsewhere.</summary>
    internal static int ShaderHeapMiB(GpuAdapter? gpu)
    {
        // The vendor match is exact and case-sensitive.
        if (gpu is null || gpu.Vendor != "Nvidia") return 0;
        // The thresholds are 11.5 and 7.5 GiB, so a card reporting 12288 gets 2048 and one
        // reporting 8192 gets 1024.
        return gpu.DedicatedMemoryMiB switch
        {
            >= 11776 => 2048,
            >= 7680 => 1024,
            _ => 0
        };
    }

    /// <summary>Merges bundled runtime paths and resolved quality/preset values into <paramref name="plan"/>.</summary>
    internal static LaunchPlan Prepare(LaunchPlan plan, GpuAdapter? gpu, string gameExe, string dataDir)
    {
        if (!IsPackage(plan.Exe)) return plan;
        var args = new List<string>(plan.Args);
        var env = CopyEnvironment(plan);
        var notes = new List<string>(plan.Notes);
        var workDir = Path.GetDirectoryName(plan.Exe)!;
        // Default run arguments are filled in only when the plan has none and the game exe exists.
        if (args.Count == 0 && File.Exists(gameExe))
        {
            args.AddRange(["run", gameExe, "--execute"]);
            AddDefault(env, "LARP_GAME_DIR", Path.GetDirectoryName(gameExe)!);
            AddDefault(env, "LARP_DATA_DIR", dataDir);
            AddDefault(env, "LARP_HOME", dataDir);
            notes.Add("larp: configured the game executable from the selected game directory");
        }
        // Only the run verb launches the game; other verbs are one-shot commands.
        if (!args.Contains("run", StringComparer.Ordinal)) return plan;
        // Bundled runtime delivery: the package ships its own AMD and NVIDIA DLSS runtimes.
        // An explicitly configured path still wins.
        AddBundledRuntime(env, workDir, "dlss", "nvngx_dlss.dll", "LARP_DLSS_PATH");
        AddBundledRuntime(env, workDir, "fsr", "amd_fidelityfx_loader_dx12.dll",
            "LARP_FSR_PATH", "amd_fidelityfx_upscaler_dx12.dll");
        if (env.TryGetValue("LARP_UPSCALER_SCALE", out var requestedScale))
        {
            // Quality tier names map to their per-axis input scale; any other value passes through.
            var scale = requestedScale.Trim().ToLowerInvariant() switch
            {
                "native" => "1",
                "ultra quality" => "0.77",
                "quality" => "0.667",
                "balanced" => "0.58",
                "performance" => "0.5",
                "ultra performance" => "0.333",
                _ => requestedScale
            };
            env["LARP_UPSCALER_SCALE"] = scale;
        }
        return CopyPlan(plan, args, env, notes);
    }

    /// <summary>
    /// Merges the seed lines into the pipeline cache list at <paramref name="existingPath"/>, dropping blank and
    /// duplicate lines, and rewrites the list through a temporary file. Returns how many lines the list already
    /// held and how many were imported from the seed.
    /// </summary>
    internal static (int Before, int After) MergePipelineListFile(string existingPath, string seedPath)
    {
        var linesOut = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var preexisting = 0;
        if (File.Exists(existingPath))
        {
            foreach (var raw in File.ReadLines(existingPath))
            {
                var trimmed = raw.Trim();
                if (trimmed.Length == 0) continue;
                // The existing list is deduplicated too, so Before counts unique non-blank lines,
                // not file lines.
                if (seen.Add(trimmed))
                {
                    linesOut.Add(trimmed);
                    preexisting++;
                }
            }
        }

        var imported = 0;
        if (File.Exists(seedPath))
        {
            foreach (var raw in File.ReadLines(seedPath))
            {
                var trimmed = raw.Trim();
                if (trimmed.Length == 0) continue;
                if (!seen.Add(trimmed)) continue;
                linesOut.Add(trimmed);
                imported++;
            }
        }

        // The file is rewritten only when the seed added lines or no list exists yet. A missing
        // list with an empty seed leaves an empty file.
        if (imported > 0 || !File.Exists(existingPath))
        {
            var dir = Path.GetDirectoryName(existingPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The temp file sits beside the target, so Move replaces it in one step and a failed
            // write leaves the old list intact.
            var temp = existingPath + $".merge-{Guid.NewGuid():N}.tmp";
            try
            {
                // The output uses LF endings with a trailing newline and no BOM.
                var payload = linesOut.Count > 0 ? string.Join('\n', linesOut) + "\n" : string.Empty;
                File.WriteAllText(temp, payload, new UTF8Encoding(false));
                File.Move(temp, existingPath, overwrite: true);
            }
            finally
            {
                // The temp file remains only if the write or move failed. Delete errors are
                // swallowed so the original exception propagates.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        // The second value is the number of lines imported from the seed, not the total after
        // merging.
        return (preexisting, imported);
    }

    internal static PrecompilePlan PreparePrecompile(PrecompilePlan plan, GpuAdapter? gpu, string gameExe, string dataDir, int jobs)
    {
        if (!IsPackage(plan.Exe)) return plan;
        var args = new List<string>(plan.Args);
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in plan.Env) env[key] = value;
        if (args.Count == 0 && File.Exists(gameExe)) args.AddRange(["run", gameExe, "--execute"]);
        // Unlike Prepare, the game directory is set whenever the exe exists, even if args were
        // given.
        if (File.Exists(gameExe)) AddDefault(env, "LARP_GAME_DIR", Path.GetDirectoryName(gameExe)!);
        AddDefault(env, "LARP_DATA_DIR", dataDir);
        AddDefault(env, "LARP_HOME", dataDir);
        // Both cache directories point at the plan's cache folder.
        if (plan.CacheDir.Length > 0)
        {
            // These override plan values rather than acting as defaults.
            env["LARP_CACHE_DIR"] = plan.CacheDir;
            env["LARP_PIPELINE_CACHE_DIR"] = plan.CacheDir;
        }
        // Preload the pipeline list, optionally with a given number of threads.
        env["LARP_PRELOAD"] = "1";
        // The thread count is skipped when the plan env already sets it; a process-environment
        // value is not checked here.
        if (jobs > 0 && !env.ContainsKey("LARP_PRELOAD_THREADS")) env["LARP_PRELOAD_THREADS"] = jobs.ToString(CultureInfo.InvariantCulture);

        return new PrecompilePlan
        {
            Exe = plan.Exe,
            Args = args,
            Env = env,
            Workdir = plan.Workdir,
            CacheDir = plan.CacheDir,
            Notes = plan.Notes,
            RequireBeforeLaunch = plan.RequireBeforeLaunch
        };
    }

    /// <summary>Whether <paramref name="args"/> hold <paramref name="name"/> as a flag or as <c>name=value</c>.</summary>
    private static bool HasOption(IEnumerable<string> args, string name)
    {
        return args.Any(arg => arg == name || arg.StartsWith(name + "=", StringComparison.Ordinal));
    }

    /// <summary>
    /// Whether a per-game <c>settings.ini</c> under <paramref name="dataDir"/> holds an upscaler choice other
    /// than the default. A directory that cannot be read counts as a choice.
    /// </summary>
    private static bool HasSavedUpscaler(string dataDir)
    {
        if (!Directory.Exists(dataDir)) return false;
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(dataDir).Take(64))
            {
                var name = Path.GetFileName(directory);
                // Only folders with 8-hex-digit names are checked, at most 64 folders and 256
                // lines each.
                if (name.Length != 8 || !name.All(Uri.IsHexDigit)) continue;
                var settings = Path.Combine(directory, "settings.ini");
                if (!File.Exists(settings)) continue;
                foreach (var line in File.ReadLines(settings).Take(256))
                {
                    var split = line.Split('=', 2, StringSplitOptions.TrimEntries);
                    if (split.Length != 2 || !split[0].Equals("upscaler", StringComparison.OrdinalIgnoreCase)) continue;
                    // "default" is the value a fresh install writes, not a choice.
                    if (!split[1].Split(';', 2)[0].Trim().Equals("default", StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Points <paramref name="variable"/> at a bundled runtime folder unless one is already configured. An existing
    /// environment value wins, such as for custom development runtimes.
    /// </summary>
    private static bool AddBundledRuntime(Dictionary<string, string> env, string bin, string subdir, string file, string variable, string? companionFile = null)
    {
        // The plan env is checked before the process environment.
        var configured = env.GetValueOrDefault(variable) ?? Environment.GetEnvironmentVariable(variable);
        var candidate = configured ?? Path.Combine(bin, subdir);
        if (candidate.Length == 0
            || !File.Exists(Path.Combine(candidate, file))
            || companionFile is not null && !File.Exists(Path.Combine(candidate, companionFile))) return false;
        // A configured path is validated but never written back. The bundled path is added only
        // when no value exists anywhere.
        return configured is not null || AddDefault(env, variable, candidate);
    }

    private static bool AddDefault(Dictionary<string, string> env, string name, string value)
    {
        // A process environment value wins. Returns false when the variable is set there or
        // already in env.
        return Environment.GetEnvironmentVariable(name) is null && env.TryAdd(name, value);
    }

    private static bool Contains(string text, string value)
    {
        return text.Contains(value, StringComparison.OrdinalIgnoreCase);
    }

    private static Dictionary<string, string> CopyEnvironment(LaunchPlan plan)
    {
        // Keys compare case-insensitively, matching Windows environment names.
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in plan.Env) env[key] = value;
        return env;
    }

    private static LaunchPlan CopyPlan(LaunchPlan plan, List<string> args, Dictionary<string, string> env, List<string> notes)
    {
        return new LaunchPlan
        {
            Exe = plan.Exe,
            Workdir = plan.Workdir,
            Args = args,
            Env = env,
            Context = plan.Context,
            Notes = notes
        };
    }
}
