/*
 * Holds the launcher's saved configuration, read and written as JSON (computed members carry
 * JsonIgnore): the game folder, the deploy and shader roots, global and per-repo launch
 * parameters, per-repo launch profiles as string maps, install records, and shader and
 * pipeline-warm markers keyed by repo. Path helpers fall back to folders under GameDir when no
 * explicit root is stored. A repo's launch parameters and its saved profile are copied both ways
 * by SyncParamsToLaunchProfile and SyncLaunchProfileToParams. Most members dereference the nested
 * objects and collections without null checks, so Normalize is meant to run after loading to
 * refill nulls, trim text and clamp values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace LauncherVI.Engine;

sealed class LauncherSettings
{
    // Bumped when a migration is added below; Normalize upgrades older files.
    internal const int SchemaVersion = 1;
    internal const int PipelineWarmAttemptLimit = 2;

    /// <summary>
    /// A new object starts at the current schema, and Normalize overwrites the value with
    /// SchemaVersion whatever was loaded.
    /// </summary>
    public int Schema { get; set; } = SchemaVersion;

    // Game folder the launcher starts from.
    public string GameDir { get; set; } = string.Empty;

    /// <summary>
    /// Written by SetGameDirectory: the fixed exe name whenever a folder is set, empty when the
    /// folder is cleared.
    /// </summary>
    public string GameExe { get; set; } = string.Empty;

    // Where the launcher deploys repos. Empty = auto <GameDir>\repo.
    public string DeployRoot { get; set; } = string.Empty;

    // Where the launcher puts its own shader cache directory. Empty = auto
    // <GameDir>\cache.
    public string ShaderRoot { get; set; } = string.Empty;

    public LaunchParamsSettings Params { get; set; } = new LaunchParamsSettings();

    public Dictionary<string, LaunchParamsSettings> RepoParams { get; set; } =
        new Dictionary<string, LaunchParamsSettings>(StringComparer.OrdinalIgnoreCase);

    public PrecompileSettings Precompile { get; set; } = new PrecompileSettings();

    public BuildSettings Build { get; set; } = new BuildSettings();

    public CloudSettings Cloud { get; set; } = new CloudSettings();

    public UiSettings Ui { get; set; } = new UiSettings();

    public LaunchSettings Launch { get; set; } = new LaunchSettings();

    public UpdateSettings Updates { get; set; } = new UpdateSettings();

    public SaveSettings Saves { get; set; } = new SaveSettings();

    /// <summary>
    /// Keyed case-insensitively by repo, like the other per-repo maps below.
    /// </summary>
    public Dictionary<string, CloneEntry> Clones { get; set; } =
        new Dictionary<string, CloneEntry>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by repo. Normalize drops entries without a PortDir and sets each entry's Repo to its
    /// key, so lookups by key and by entry.Repo agree.
    /// </summary>
    public Dictionary<string, InstalledPort> Installed { get; set; } =
        new Dictionary<string, InstalledPort>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Kept in step with Installed by MarkInstalled and UnmarkInstalled.
    /// </summary>
    public Dictionary<string, string> SeenVersions { get; set; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public LaunchStats Stats { get; set; } = new LaunchStats();

    public TelemetrySettings Telemetry { get; set; } = new TelemetrySettings();

    [JsonIgnore]
    internal bool HasGameDirectory => !string.IsNullOrWhiteSpace(GameDir);

    /// <summary>
    /// Whitespace or empty input gives an empty string, not a relative path. For example, ' D:\Game
    /// ' becomes 'D:\Game\repo'.
    /// </summary>
    internal static string DefaultDeployRootFor(string gameDir) =>
        string.IsNullOrWhiteSpace(gameDir) ? string.Empty : Path.Combine(gameDir.Trim(), "repo");

    internal static string DefaultShaderRootFor(string gameDir) =>
        string.IsNullOrWhiteSpace(gameDir) ? string.Empty : Path.Combine(gameDir.Trim(), "cache");

    [JsonIgnore]
    internal string EffectivePortsDir =>
        string.IsNullOrWhiteSpace(DeployRoot) ? DefaultDeployRootFor(GameDir) : DeployRoot;

    [JsonIgnore]
    internal string EffectiveShaderDir =>
        string.IsNullOrWhiteSpace(ShaderRoot) ? DefaultShaderRootFor(GameDir) : ShaderRoot;

    /// <summary>
    /// Returns true only if it filled at least one empty root. For example, with DeployRoot set and
    /// ShaderRoot empty, ShaderRoot becomes '&lt;dir&gt;\cache' and the result is true. The filled
    /// values are stored explicitly, so a later call with another folder leaves them where they
    /// are.
    /// </summary>
    internal bool SetGameDirectory(string gameDir)
    {
        // Empty selection clears the binding without guessing a new folder.
        var normalized = (gameDir ?? string.Empty).Trim();
        GameDir = normalized;
        // The same literal as LauncherScan.GameExeName.
        GameExe = normalized.Length > 0 ? "game_scarlett_master.exe" : string.Empty;
        if (normalized.Length == 0)
            return false;
        // First successful choice can follow into fresh deploy/cache folders
        // when those are still empty. Explicit user values always stay put.
        var followed = false;
        if (string.IsNullOrWhiteSpace(DeployRoot))
        {
            DeployRoot = DefaultDeployRootFor(normalized);
            followed = true;
        }
        if (string.IsNullOrWhiteSpace(ShaderRoot))
        {
            ShaderRoot = DefaultShaderRootFor(normalized);
            followed = true;
        }
        return followed;
    }

    /// <summary>
    /// Builds '&lt;root&gt;\&lt;repo segment&gt;\&lt;version segment&gt;\&lt;build segment&gt;', so
    /// each build of a version gets its own folder. The result is empty when no root can be worked
    /// out.
    /// </summary>
    internal string RepoDirFor(string repo, string version, string buildId)
    {
        var root = EffectivePortsDir;
        if (root.Length == 0) return string.Empty;
        return Path.Combine(root, LauncherPaths.RepoSegment(repo), LauncherPaths.SafeSegment(version),
            LauncherPaths.SafeSegment(buildId));
    }

    /// <summary>
    /// Has no build segment, so every build of one version shares a shader folder.
    /// </summary>
    internal string ShaderDirFor(string repo, string version)
    {
        var root = EffectiveShaderDir;
        if (root.Length == 0) return string.Empty;
        return Path.Combine(root, LauncherPaths.RepoSegment(repo), LauncherPaths.SafeSegment(version));
    }

    // Launch profile answers remembered per repo.
    internal IReadOnlyDictionary<string, string> LaunchProfileFor(string repo) =>
        repo.Length > 0 && Ui.LaunchProfiles.TryGetValue(repo, out var profile)
            ? profile : EmptyLaunchProfile;

    /// <summary>
    /// Keys starting with 'extra.' don't count, so a profile that holds only extra.* answers
    /// reports as no profile.
    /// </summary>
    internal bool HasLaunchProfile(string repo) =>
        repo.Length > 0 && Ui.LaunchProfiles.TryGetValue(repo, out var profile) && profile.Keys.Any(key => !key.StartsWith("extra.", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Replaces the repo's whole profile rather than merging. Empty keys and blank values are
    /// dropped, and when nothing is left the profile is removed instead of being stored empty.
    /// </summary>
    internal void SaveLaunchProfile(string repo, IReadOnlyDictionary<string, string> values)
    {
        if (repo.Length == 0) return;
        var profile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in values)
            if (item.Key.Length > 0 && !string.IsNullOrWhiteSpace(item.Value))
                profile[item.Key] = item.Value;
        if (profile.Count == 0) Ui.LaunchProfiles.Remove(repo);
        else Ui.LaunchProfiles[repo] = profile;
    }

    internal void ClearLaunchProfile(string repo)
    {
        if (repo.Length > 0) Ui.LaunchProfiles.Remove(repo);
    }

    // Per-repo launch-parameter override. @local never receives one.
    internal static bool SupportsRepoParamsOverride(string repo) =>
        !string.IsNullOrWhiteSpace(repo) &&
        !string.Equals(repo, "@local", StringComparison.OrdinalIgnoreCase);

    internal bool HasRepoParamsOverride(string repo)
    {
        // The key is trimmed here as in the other override methods, so ' owner/repo ' finds the
        // entry stored under 'owner/repo'.
        return SupportsRepoParamsOverride(repo) &&
               RepoParams.ContainsKey(repo.Trim());
    }

    /// <summary>
    /// Returns the stored object itself, either the repo override or the global Params, so writes
    /// made through the result, as SyncLaunchProfileToParams does, change the saved settings
    /// directly.
    /// </summary>
    internal LaunchParamsSettings EffectiveParamsFor(string repo)
    {
        if (!SupportsRepoParamsOverride(repo) ||
            !RepoParams.TryGetValue(repo.Trim(), out var repoParams) ||
            repoParams == null)
            return Params;
        return repoParams;
    }

    /// <summary>
    /// Enabling copies the current global Params only when no override exists yet, so an override
    /// that is already there keeps its own values. Either way the profile is then re-synced so it
    /// shows the parameters now in effect.
    /// </summary>
    internal void SetRepoParamsOverride(string repo, bool enabled)
    {
        if (!SupportsRepoParamsOverride(repo)) return;
        var cleanRepo = repo.Trim();
        if (enabled)
        {
            if (!RepoParams.ContainsKey(cleanRepo))
                RepoParams[cleanRepo] = Params.Clone();
            SyncParamsToLaunchProfile(cleanRepo);
        }
        else
        {
            // Original global values remain in Params for the next enable.
            RepoParams.Remove(cleanRepo);
            SyncParamsToLaunchProfile(cleanRepo);
        }
    }

    // Mirror current params into the repo's saved launch profile so Run keeps
    // launching from the dialog values.
    internal void SyncParamsToLaunchProfile(string? targetRepo = null)
    {
        var repo = (targetRepo ?? Ui.SelectedRepo).Trim();
        if (repo.Length == 0 ||
            !Ui.LaunchProfiles.TryGetValue(repo, out var profile)) return;
        var p = EffectiveParamsFor(repo);
        if (profile.ContainsKey("resolution")) profile["resolution"] = p.Res;
        if (profile.ContainsKey("res")) profile["res"] = p.Res;
        if (profile.ContainsKey("dlss")) profile["dlss"] = p.Dlss;
        // fsrQuality is updated only for these three modes; any other Dlss value leaves it as it
        // was.
        if (profile.ContainsKey("fsrQuality") &&
            (p.Dlss == "quality" || p.Dlss == "balanced" || p.Dlss == "performance"))
            profile["fsrQuality"] = p.Dlss;
        if (profile.ContainsKey("fgType")) profile["fgType"] = p.FgType;
        // One Framegen value feeds two keys: Framegen 3 writes framegen '3' and frameGeneration
        // '1'.
        if (profile.ContainsKey("framegen"))
            profile["framegen"] = p.Framegen.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (profile.ContainsKey("frameGeneration"))
            profile["frameGeneration"] = p.Framegen > 0 ? "1" : "0";
        if (profile.ContainsKey("fps"))
            profile["fps"] = p.Fps.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (profile.ContainsKey("raytracing")) profile["raytracing"] = p.RayTracing;
        if (profile.ContainsKey("textureQuality")) profile["textureQuality"] = p.TextureQuality;
        if (profile.ContainsKey("vsync")) profile["vsync"] = p.VSync;
        if (profile.ContainsKey("seriesS")) profile["seriesS"] = p.SeriesS ? "true" : "false";
        if (profile.ContainsKey("console")) profile["console"] = p.SeriesS ? "series-s" : "series-x";
    }

    /// <summary>
    /// The reverse of SyncParamsToLaunchProfile. It does nothing when another repo is selected;
    /// with no repo selected, any repo's profile is applied. Profile values are copied into the
    /// parameters without checking them against the option sets.
    /// </summary>
    internal void SyncLaunchProfileToParams(string repo)
    {
        if (repo.Length == 0) return;
        if (Ui.SelectedRepo.Length > 0 && !string.Equals(Ui.SelectedRepo, repo, StringComparison.OrdinalIgnoreCase)) return;
        if (!Ui.LaunchProfiles.TryGetValue(repo, out var profile)) return;
        var p = EffectiveParamsFor(repo);
        // 'resolution' is tried before 'res'. An empty 'resolution' value leaves Res unchanged
        // even when 'res' is set, because the second lookup is skipped. Known sizes map to short
        // names: '2560x1440' becomes '1440'.
        if ((profile.TryGetValue("resolution", out var res) || profile.TryGetValue("res", out res)) && res.Length > 0) p.Res = res switch
        {
            "1920x1080" => "1080",
            "2560x1440" => "1440",
            "3840x2160" => "4k",
            _ => res
        };
        if ((profile.TryGetValue("dlss", out var dlss) || profile.TryGetValue("fsrQuality", out dlss)) && dlss.Length > 0) p.Dlss = dlss;
        if (profile.TryGetValue("fgType", out var fg) && fg.Length > 0) p.FgType = fg;
        // A numeric framegen value takes precedence. If it is missing or doesn't parse, the
        // boolean frameGeneration key is used instead.
        if (profile.TryGetValue("framegen", out var framegen) &&
            int.TryParse(framegen, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var fgVal))
        {
            p.Framegen = fgVal;
            p.FramegenReady = fgVal > 0;
        }
        else if (profile.TryGetValue("frameGeneration", out var frameGeneration))
        {
            var enabled = string.Equals(frameGeneration, "1", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(frameGeneration, "true", StringComparison.OrdinalIgnoreCase);
            // An enabled flag keeps the current multiplier if it is at least 2, or else sets 2:
            // Framegen 0 becomes 2, and Framegen 4 stays 4.
            p.Framegen = enabled ? Math.Max(2, p.Framegen) : 0;
            p.FramegenReady = enabled;
        }
        if (profile.TryGetValue("fps", out var fps) &&
            int.TryParse(fps, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var fpsVal)) p.Fps = fpsVal;
        if (profile.TryGetValue("raytracing", out var ray) && ray.Length > 0) p.RayTracing = ray;
        if (profile.TryGetValue("textureQuality", out var tex) && tex.Length > 0) p.TextureQuality = tex;
        if (profile.TryGetValue("vsync", out var vs) && vs.Length > 0) p.VSync = vs;
        // seriesS takes precedence over console; 'true' or '1' selects Series S.
        if (profile.TryGetValue("seriesS", out var sx))
            p.SeriesS = string.Equals(sx, "true", StringComparison.OrdinalIgnoreCase) || sx == "1";
        else if (profile.TryGetValue("console", out var cs) && cs.Length > 0)
            p.SeriesS = string.Equals(cs, "series-s", StringComparison.OrdinalIgnoreCase);
    }

    // Shader-present check per repo@version: a release counts as compiled
    // only once its marker for that version has been recorded.
    internal bool IsShaderCompiled(string repo, string version)
    {
        // Marks have the form 'version|timestamp', as written by MarkShaderCompiled. Matching on
        // the prefix with the separator keeps version '1.2' from matching a mark '1.20|...'. There
        // is one mark per repo, so marking a new version replaces the old one.
        return repo.Length > 0 && version.Length > 0 &&
               Precompile.Compiled.TryGetValue(repo, out var mark) &&
               mark.StartsWith(version + "|", StringComparison.OrdinalIgnoreCase);
    }

    internal bool IsPrecompileUnsupported(string repo, string version)
    {
        // Unlike the compiled mark, this is an exact, case-insensitive match on the bare version.
        return repo.Length > 0 && version.Length > 0 &&
               Precompile.Unsupported.TryGetValue(repo, out var mark) &&
               string.Equals(mark, version, StringComparison.OrdinalIgnoreCase);
    }

    internal void MarkPrecompileUnsupported(string repo, string version)
    {
        if (repo.Length == 0 || version.Length == 0) return;
        Precompile.Unsupported[repo] = version;
    }

    internal bool ShadersUsable(string repo, string version)
        => IsShaderCompiled(repo, version) || IsPrecompileUnsupported(repo, version);

    internal void MarkShaderCompiled(string repo, string version)
    {
        if (repo.Length == 0 || version.Length == 0) return;
        // The timestamp uses the UTC round-trip ('o') format. Only the part before '|' is ever
        // compared.
        Precompile.Compiled[repo] = $"{version}|{DateTime.UtcNow:o}";
    }

    /// <summary>
    /// With no version, both markers for the repo are cleared. With a version, the compiled mark is
    /// removed only if it belongs to that version, but the unsupported mark is removed whatever
    /// version it holds.
    /// </summary>
    internal void ForgetShaderCompiled(string repo, string version = "")
    {
        if (repo.Length == 0) return;
        if (version.Length == 0)
        {
            Precompile.Compiled.Remove(repo);
            Precompile.Unsupported.Remove(repo);
            return;
        }
        if (IsShaderCompiled(repo, version))
            Precompile.Compiled.Remove(repo);
        Precompile.Unsupported.Remove(repo);
    }

    // Pipeline-warm marker helpers, per repo@version. Each record tracks the
    // attempt count and the pipeline-cache index stamp; a stamp mismatch no
    // longer counts as warm.
    // One-shot: the next recorded attempt is not counted.
    internal static bool SkipNextWarmAttemptCredit { get; set; }

    private static bool TryParsePipelineWarmMark(string? raw, out LauncherPipelineWarmup.WarmRecord mark)
        => LauncherPipelineWarmup.WarmRecord.TryParse(raw, out mark);

    private static string EncodePipelineWarmMark(
        string version,
        int attempts,
        bool warmed,
        LauncherPipelineWarmup.IndexStamp index)
        => new LauncherPipelineWarmup.WarmRecord(version, attempts, warmed, index).Encode();

    /// <summary>
    /// Reads the stamp from disk on each call, so any check that uses it reflects the cache folder
    /// as it is now.
    /// </summary>
    internal LauncherPipelineWarmup.IndexStamp CurrentPipelineIndex(string repo)
        => LauncherPipelineWarmup.IndexStamp.Read(
            PipelineWarmupDir(repo),
            LauncherPipelineWarmup.IsLarpRepo(repo));

    /// <summary>
    /// Unknown when there is no mark, when the mark doesn't parse, or when it belongs to a
    /// different version.
    /// </summary>
    internal LauncherPipelineWarmup.IndexStamp RecordedPipelineIndex(string repo, string version)
    {
        if (repo.Length == 0 || version.Length == 0)
            return LauncherPipelineWarmup.IndexStamp.Unknown;
        return Precompile.PipelineWarm.TryGetValue(repo, out var mark) &&
               TryParsePipelineWarmMark(mark, out var parsed) &&
               string.Equals(parsed.Version, version, StringComparison.OrdinalIgnoreCase)
            ? parsed.Index
            : LauncherPipelineWarmup.IndexStamp.Unknown;
    }

    /// <summary>
    /// Larp repos use the port cache folder itself; other repos use its 'pipelines' subfolder.
    /// </summary>
    internal string PipelineWarmupDir(string repo)
        => LauncherPipelineWarmup.IsLarpRepo(repo)
            ? LauncherPrecompile.PortCacheDir(this, repo)
            : Path.Combine(LauncherPrecompile.PortCacheDir(this, repo), "pipelines");

    internal bool IsPipelineWarm(string repo, string version)
    {
        if (repo.Length == 0 || version.Length == 0) return false;
        return Precompile.PipelineWarm.TryGetValue(repo, out var mark) &&
               TryParsePipelineWarmMark(mark, out var parsed) &&
               parsed.IsWarmFor(version, CurrentPipelineIndex(repo));
    }

    /// <summary>
    /// A mark for another version counts as 0, so switching versions starts the count again.
    /// </summary>
    internal int PipelineWarmAttempts(string repo, string version)
    {
        if (repo.Length == 0 || version.Length == 0) return 0;
        return Precompile.PipelineWarm.TryGetValue(repo, out var mark) &&
               TryParsePipelineWarmMark(mark, out var parsed) &&
               string.Equals(parsed.Version, version, StringComparison.OrdinalIgnoreCase)
            ? parsed.Attempts
            : 0;
    }

    /// <summary>
    /// Returns the new count. With the skip flag set, the flag is cleared and the current count
    /// comes back with nothing written.
    /// </summary>
    internal int RecordPipelineWarmAttempt(string repo, string version)
    {
        if (repo.Length == 0 || version.Length == 0) return 0;
        if (SkipNextWarmAttemptCredit)
        {
            SkipNextWarmAttemptCredit = false;
            return PipelineWarmAttempts(repo, version);
        }
        var currentIndex = CurrentPipelineIndex(repo);
        var warmed = false;
        var attempts = 0;
        if (Precompile.PipelineWarm.TryGetValue(repo, out var existing) &&
            TryParsePipelineWarmMark(existing, out var parsed) &&
            string.Equals(parsed.Version, version, StringComparison.OrdinalIgnoreCase))
        {
            attempts = parsed.Attempts;
            // The warm flag survives only if the stored stamp still equals the current one. A mark
            // for another version starts at 0 attempts and not warm.
            warmed = parsed.Warmed && parsed.Index == currentIndex;
        }
        // Capped at 99. For example, a mark for the same version with 1 attempt, warmed and with
        // an unchanged stamp, becomes 2 attempts and stays warmed.
        attempts = Math.Min(attempts + 1, 99);
        Precompile.PipelineWarm[repo] = EncodePipelineWarmMark(
            version,
            attempts,
            warmed,
            currentIndex);
        return attempts;
    }

    /// <summary>
    /// Keeps the attempt count for the same version, or 0 for a new one, and records the current
    /// stamp alongside the warm flag.
    /// </summary>
    internal void MarkPipelineWarmed(string repo, string version)
    {
        if (repo.Length == 0 || version.Length == 0) return;
        Precompile.PipelineWarm[repo] = EncodePipelineWarmMark(
            version,
            PipelineWarmAttempts(repo, version),
            true,
            CurrentPipelineIndex(repo));
    }

    // Installed lookup by repo.
    internal InstalledPort? FindInstalled(string? repo)
    {
        // Null or blank repos return null without a lookup.
        return !string.IsNullOrWhiteSpace(repo) && Installed.TryGetValue(repo, out var found) ? found : null;
    }

    internal void MarkInstalled(InstalledPort entry)
    {
        // Entries are keyed by their Repo, and a later entry for the same repo replaces the
        // earlier one. Its version becomes the one last seen for the repo.
        Installed[entry.Repo] = entry;
        SeenVersions[entry.Repo] = entry.Version;
    }

    internal void UnmarkInstalled(string repo)
    {
        // Also drops the last-seen version, so the repo is treated as never installed.
        Installed.Remove(repo);
        SeenVersions.Remove(repo);
    }

    // Bring a loaded / default settings object to the current schema.
    //   - every enum-string field is clamped to its allowed values so a
    //     hand-edited or stale settings.json never produces an unknown
    //     dropdown selection downstream;
    //   - paths are trimmed;
    //   - collection entries that are null, empty, or whitespace are dropped;
    //   - numeric settings and argument lists are capped to bounded sizes.
    internal LauncherSettings Normalize()
    {
        // Returns this, so a call can be chained straight after loading. Paths are trimmed before
        // the legacy cache migration below, so its emptiness test on ShaderRoot sees the trimmed
        // value.
        Schema = SchemaVersion;

        // Text inputs.
        GameDir = Clean(GameDir);
        GameExe = Clean(GameExe);
        DeployRoot = Clean(DeployRoot);
        ShaderRoot = Clean(ShaderRoot);

        if (Params == null) Params = new LaunchParamsSettings();
        NormalizeLaunchParams(Params);
        var repoParams = new Dictionary<string, LaunchParamsSettings>(StringComparer.OrdinalIgnoreCase);
        // The first 64 entries are taken before filtering, so entries dropped afterwards still
        // count toward the 64. Keys that trim to the same value collapse, and the later one wins.
        foreach (var entry in (RepoParams ?? new Dictionary<string, LaunchParamsSettings>()).Take(64))
        {
            var key = Clean(entry.Key);
            if (!SupportsRepoParamsOverride(key) || entry.Value == null) continue;
            NormalizeLaunchParams(entry.Value);
            repoParams[key] = entry.Value;
        }
        RepoParams = repoParams;

        if (Precompile == null) Precompile = new PrecompileSettings();
        Precompile.CacheMode = Precompile.CacheMode is "shared" or "perPort" ? Precompile.CacheMode : "perPort";
        // The older Precompile.CacheDir moves into ShaderRoot only when ShaderRoot is empty, but
        // it is cleared either way, so this runs at most once per file.
        var legacyCacheDir = Clean(Precompile.CacheDir);
        if (legacyCacheDir.Length > 0)
        {
            if (string.IsNullOrWhiteSpace(ShaderRoot)) ShaderRoot = legacyCacheDir;
            Precompile.CacheDir = string.Empty;
        }
        Precompile.Jobs = Math.Clamp(Precompile.Jobs, 0, 256);
        Precompile.Mode = LauncherOptionSets.PrecompileModeValues.Contains(Precompile.Mode, StringComparer.Ordinal) ? Precompile.Mode : "auto";
        Precompile.ExtraArgs = (Precompile.ExtraArgs ?? new List<string>())
            .Where(arg => !string.IsNullOrWhiteSpace(arg)).Take(64).ToList();

        // Precompile default migrations: v1 enables precompile on launch,
        // v2 stops clearing on version change, v3 drops older compile marks.
        if (Precompile.DefaultsVersion < 1)
        {
            Precompile.OnLaunch = true;
            Precompile.DefaultsVersion = 1;
        }
        if (Precompile.DefaultsVersion < 2)
        {
            Precompile.ClearOnVersionChange = false;
            Precompile.DefaultsVersion = 2;
        }
        if (Precompile.DefaultsVersion < 3)
        {
            // Null-safe, because the null refill for Compiled comes only after the migrations.
            Precompile.Compiled?.Clear();
            Precompile.DefaultsVersion = 3;
        }

        if (Precompile.Compiled == null)
            Precompile.Compiled = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The array copy allows entries to be removed while iterating; blank marks and marks that
        // don't parse are dropped.
        foreach (var key in Precompile.Compiled.ToArray())
            if (string.IsNullOrWhiteSpace(key.Value))
                Precompile.Compiled.Remove(key.Key);
        if (Precompile.PipelineWarm == null)
            Precompile.PipelineWarm = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in Precompile.PipelineWarm.ToArray())
            if (!TryParsePipelineWarmMark(key.Value, out _))
                Precompile.PipelineWarm.Remove(key.Key);

        if (Build == null) Build = new BuildSettings();
        Build.SourceMode = Build.SourceMode is "auto" or "git" or "zip" ? Build.SourceMode : "auto";
        Build.Jobs = Math.Clamp(Build.Jobs, 0, 256);
        Build.TargetDir = Clean(Build.TargetDir);
        Build.Rustflags = Clean(Build.Rustflags);

        if (Cloud == null) Cloud = new CloudSettings();

        if (Ui == null) Ui = new UiSettings();
        Ui.SelectedRepo = Clean(Ui.SelectedRepo);
        Ui.CustomRepositoryExecutable = Clean(Ui.CustomRepositoryExecutable);
        // Arguments are kept only while a custom executable is set.
        Ui.CustomRepositoryArguments = Ui.CustomRepositoryExecutable.Length > 0
            ? LauncherLocalRepository.NormalizeArguments(Ui.CustomRepositoryArguments)
            : Array.Empty<string>();
        Ui.SelectedVersion = Clean(Ui.SelectedVersion);
        Ui.Language = LauncherText.NormalizeLanguage(Ui.Language);
        if (Ui.LaunchProfiles == null)
            Ui.LaunchProfiles = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        // Each profile is rebuilt under its trimmed key from its first 64 entries. Blank names and
        // values are dropped, and a profile left empty is removed.
        foreach (var repoProfile in Ui.LaunchProfiles.ToArray())
        {
            var key = Clean(repoProfile.Key);
            if (key.Length == 0 || repoProfile.Value == null || repoProfile.Value.Count == 0)
            {
                Ui.LaunchProfiles.Remove(repoProfile.Key);
                continue;
            }

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in repoProfile.Value.Take(64))
            {
                var name = Clean(value.Key);
                var answer = Clean(value.Value);
                if (name.Length > 0 && answer.Length > 0) values[name] = answer;
            }
            Ui.LaunchProfiles.Remove(repoProfile.Key);
            if (values.Count > 0) Ui.LaunchProfiles[key] = values;
        }
        // Keep font / spacing inside the range the UI was authored against.
        Ui.Scale = double.IsFinite(Ui.Scale) ? Math.Clamp(Ui.Scale, 0.8, 1.25) : 1.0;

        if (Launch == null) Launch = new LaunchSettings();
        if (Launch.SilentOverrides == null)
            Launch.SilentOverrides = new Dictionary<string, SilentOverride>(StringComparer.OrdinalIgnoreCase);
        // Drop entries whose Exe is empty — they cannot be launched.
        foreach (var kv in Launch.SilentOverrides.ToArray())
        {
            var (key, entry) = kv;
            // Arguments are trimmed of blanks and capped at 32 per entry.
            if (entry == null || string.IsNullOrWhiteSpace(entry.Exe))
                Launch.SilentOverrides.Remove(key);
            else
                entry.ArgsTemplate = (entry.ArgsTemplate ?? new List<string>())
                    .Where(arg => !string.IsNullOrWhiteSpace(arg)).Take(32).ToList();
        }

        if (Updates == null) Updates = new UpdateSettings();
        // Kept between 5 minutes and one day.
        Updates.IntervalMinutes = Math.Clamp(Updates.IntervalMinutes, 5, 1440);
        Updates.LastCheckAt = Clean(Updates.LastCheckAt);
        Updates.SkippedTag = Clean(Updates.SkippedTag);
        Updates.NotesRepo = GithubApi.IsValidRepo(Updates.NotesRepo) ? Updates.NotesRepo : "JalneNo/LauncherVI";
        if (Saves == null) Saves = new SaveSettings();
        Saves.Dir = Clean(Saves.Dir);
        Saves.BackupDir = Clean(Saves.BackupDir);
        Saves.KeepBackups = Math.Clamp(Saves.KeepBackups, 0, 200);
        Saves.ActiveSlot = Clean(Saves.ActiveSlot);
        if (Saves.ActiveSlots == null) Saves.ActiveSlots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Rebuilt with a case-insensitive comparer; null becomes an empty map.
        Saves.PendingSlotSources = new Dictionary<string, string>(
            Saves.PendingSlotSources ?? new(), StringComparer.OrdinalIgnoreCase);
        if (Clones == null) Clones = new Dictionary<string, CloneEntry>(StringComparer.OrdinalIgnoreCase);
        if (Installed == null) Installed = new Dictionary<string, InstalledPort>(StringComparer.OrdinalIgnoreCase);
        if (SeenVersions == null) SeenVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (Stats == null) Stats = new LaunchStats();

        // Telemetry state. Unknown consent values fold to "unset"; a missing
        // telemetry object is a fresh install.
        if (Telemetry == null) Telemetry = new TelemetrySettings();
        // Matched in lower case after trimming, so ' Accepted ' becomes 'accepted'.
        var consent = Clean(Telemetry.ConsentState).ToLowerInvariant();
        Telemetry.ConsentState = consent is "accepted" or "declined" or "unset"
            ? consent : "unset";
        Telemetry.ConsentVersion = Math.Clamp(Telemetry.ConsentVersion, 0, 1000);

        // Drop any installed entry without a port folder, and keep each
        // entry's repo in step with its key.
        foreach (var kv in Installed.ToArray())
        {
            // MarkInstalled stores entries under entry.Repo, so the key is treated as the
            // authority when the two differ.
            var (key, entry) = kv;
            if (entry == null || string.IsNullOrWhiteSpace(entry.PortDir))
                Installed.Remove(key);
            else if (!string.Equals(entry.Repo, key, StringComparison.Ordinal))
                entry.Repo = key;
        }

        return this;
    }

    /// <summary>
    /// Each value outside its option set is replaced by a fixed default, such as Res '1440' and
    /// Dlss 'quality'.
    /// </summary>
    private static void NormalizeLaunchParams(LaunchParamsSettings p)
    {
        p.Res = LauncherOptionSets.ResValues.Contains(Clean(p.Res), StringComparer.Ordinal) ? Clean(p.Res) : "1440";
        p.Dlss = LauncherOptionSets.DlssValues.Contains(p.Dlss, StringComparer.Ordinal) ? p.Dlss : "quality";
        p.Framegen = Math.Clamp(p.Framegen, 0, 6);
        p.FgType = LauncherOptionSets.FgTypeValues.Contains(p.FgType, StringComparer.Ordinal) ? p.FgType : "auto";
        p.RayTracing = LauncherOptionSets.RayTracingValues.Contains(p.RayTracing, StringComparer.Ordinal) ? p.RayTracing : "off";
        p.TextureQuality = LauncherOptionSets.TextureQualityValues.Contains(p.TextureQuality, StringComparer.Ordinal) ? p.TextureQuality : "high";
        p.VSync = LauncherOptionSets.VSyncValues.Contains(p.VSync, StringComparer.Ordinal) ? p.VSync : "off";
        // Zero or negative means 1000, and then the value is clamped to 30–1000: 20 becomes 30,
        // and -5 becomes 1000.
        p.Fps = Math.Clamp(p.Fps <= 0 ? 1000 : p.Fps, 30, 1000);
        p.ExtraSets = (p.ExtraSets ?? new()).Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Name)).Take(64).ToList();
        foreach (var entry in p.ExtraSets)
        {
            entry.Name = Clean(entry.Name);
            // Nameless entries have already been dropped. A blank value becomes '1'.
            entry.Value = string.IsNullOrWhiteSpace(entry.Value) ? "1" : Clean(entry.Value);
        }
        p.ExtraArgs = (p.ExtraArgs ?? new List<string>())
            .Where(arg => !string.IsNullOrWhiteSpace(arg)).Take(64).ToList();
    }

    /// <summary>
    /// Maps null to an empty string, so the trimmed fields are never null after Normalize.
    /// </summary>
    private static string Clean(string? value) => value?.Trim() ?? string.Empty;

    /// <summary>
    /// One shared empty map that LaunchProfileFor returns when there is no profile, so callers
    /// never get null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyLaunchProfile =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
