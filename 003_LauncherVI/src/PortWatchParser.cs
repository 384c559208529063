/*
 * Turns JSON text about builds, testers and frame-rate samples into snapshot objects, and
 * estimates the frame rate a chosen repository's build should reach on the local graphics card.
 * ParseCommunity and ParseSamples each write one part of a shared PortWatchSnapshot, and
 * EstimateForSelectedRepo reads both parts, so it can fill more fields only after both have run.
 * ParseSiteStats instead returns a separate SiteStatsSnapshot, which EstimateFromSiteStats reads.
 * Both estimators find the repo's entry by exact name and then by a normalized slug. They read the
 * local card from the registry unless an override is given, then match it against GPU names by
 * fuzzy token scoring or against the relative score table.
 */
using System.Text.Json;

namespace LauncherVI;

internal static partial class PortWatchParser
{
    /// <summary>
    /// Relative speed per card name, on a scale where RTX 4070 is 100; MatchGpuScore returns the
    /// first key found as a whole-token run, so order matters. A longer variant must stay above its
    /// shorter base name: "RTX 5070" also matches inside "RTX 5070 TI", because the character after
    /// it is a space. Keys are uppercase with single spaces, the same form NormalizeGpu produces.
    /// </summary>
    private static readonly (string KeyUpper, double Score)[] s_gpuRelativeScores =
    [
        ("RTX 5090", 215), ("RTX 5080", 165), ("RTX 5070 TI", 142), ("RTX 5070", 118), ("RTX 5060 TI", 95), ("RTX 5060", 78),
        ("RTX 4090", 182), ("RTX 4080 SUPER", 148), ("RTX 4080", 145), ("RTX 4070 TI SUPER", 128), ("RTX 4070 TI", 120),
        ("RTX 4070 SUPER", 113), ("RTX 4070", 100), ("RTX 4060 TI", 78), ("RTX 4060", 66), ("RTX 4050", 48),
        ("RTX 3090 TI", 122), ("RTX 3090", 114), ("RTX 3080 TI", 112), ("RTX 3080", 102), ("RTX 3070 TI", 86), ("RTX 3070", 80),
        ("RTX 3060 TI", 72), ("RTX 3060", 56), ("RTX 3050", 38),
        ("RTX 2080 TI", 78), ("RTX 2080 SUPER", 68), ("RTX 2080", 64), ("RTX 2070 SUPER", 60), ("RTX 2070", 53), ("RTX 2060 SUPER", 52), ("RTX 2060", 46),
        ("GTX 1660 TI", 38), ("GTX 1660 SUPER", 38), ("GTX 1660", 34), ("GTX 1650", 24), ("GTX 1080 TI", 56), ("GTX 1080", 44), ("GTX 1070 TI", 40), ("GTX 1070", 36), ("GTX 1060", 26),
        ("RX 9070 XT", 138), ("RX 9070", 118),
        ("RX 7900 XTX", 148), ("RX 7900 XT", 128), ("RX 7900 GRE", 110), ("RX 7800 XT", 104), ("RX 7700 XT", 90), ("RX 7600 XT", 64), ("RX 7600", 60),
        ("RX 6950 XT", 112), ("RX 6900 XT", 104), ("RX 6800 XT", 98), ("RX 6800", 86), ("RX 6750 XT", 74), ("RX 6700 XT", 70), ("RX 6650 XT", 58), ("RX 6600 XT", 55), ("RX 6600", 48),
        ("RX 5700 XT", 52), ("RX 5700", 46), ("RX 5600 XT", 42),
        ("ARC B580", 68), ("ARC B570", 58), ("ARC A770", 62), ("ARC A750", 58), ("ARC A580", 48), ("ARC A380", 25),
        ("890M", 28), ("780M", 24), ("680M", 18),
    ];

    /// <summary>
    /// Returns the non-negative integer under "n" in a top-level object, or null when the root is
    /// not an object, the property is missing, or the value is not a number, not an integer, out of
    /// Int32 range or negative. Malformed JSON is not caught here; the parse exception reaches the
    /// caller.
    /// </summary>
    public static int? ParseLiveViewers(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("n", out var n) &&
            n.ValueKind == JsonValueKind.Number &&
            n.TryGetInt32(out var v) && v >= 0)
        {
            return v;
        }
        return null;
    }

    /// <summary>
    /// Fills the totals and build lists of target from a community payload whose "builds" is an
    /// object keyed by build id. Each build's score comes from lab.score, falling back to siteScore
    /// when that is missing or not above zero. A build is kept only if it has a positive score or
    /// at least one tester.
    /// </summary>
    public static void ParseCommunity(string json, PortWatchSnapshot target)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (root.TryGetProperty("totals", out var totals) && totals.ValueKind == JsonValueKind.Object)
        {
            // ReadInt gives 0 for a missing or non-integer field, so an absent count reads as
            // zero, not as unknown.
            target.TotalTesters = ReadInt(totals, "testers");
            target.TotalReports = ReadInt(totals, "reports");
        }

        // AllBuilds is replaced on every call, even when "builds" is absent, so an earlier parse
        // does not leave stale entries.
        var all = new List<PlayabilityBuildEntry>();
        if (root.TryGetProperty("builds", out var builds) && builds.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in builds.EnumerateObject())
            {
                var buildId = prop.Name;
                var b = prop.Value;
                if (b.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var status = ReadString(b, "status");
                double score = 0;
                var reached = string.Empty;
                if (b.TryGetProperty("lab", out var lab) && lab.ValueKind == JsonValueKind.Object)
                {
                    score = ReadDouble(lab, "score") ?? 0;
                    reached = ReadString(lab, "reached");
                }

                if (score <= 0)
                {
                    score = ReadDouble(b, "siteScore") ?? 0;
                }

                // Fps stays null unless gta.fps is a number; zero and negative values are kept as
                // they are.
                double? fps = null;
                if (b.TryGetProperty("gta", out var gta) && gta.ValueKind == JsonValueKind.Object)
                {
                    fps = ReadDouble(gta, "fps");
                }

                var testers = ReadInt(b, "testers");
                // A build with neither a score nor any tester carries nothing to rank or show, so
                // it is dropped.
                if (score <= 0 && testers <= 0)
                {
                    continue;
                }

                all.Add(new PlayabilityBuildEntry
                {
                    Id = buildId,
                    Name = ReadString(b, "name", buildId),
                    Repo = ReadString(b, "repo"),
                    Status = status,
                    Score = Math.Clamp(score, 0, 100),
                    Fps = fps,
                    Testers = testers,
                    Reached = reached
                });
            }
        }

        target.AllBuilds = all;
        // Sorting by a descending boolean puts builds not marked "retired" (true) ahead of retired
        // ones (false); inside each group higher score wins, then more testers. For example, a
        // retired build scoring 95 ranks below an active one scoring 40, and only the first three
        // are kept.
        target.TopBuilds = all
            .OrderByDescending(b => !string.Equals(b.Status, "retired", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(b => b.Score)
            .ThenByDescending(b => b.Testers)
            .Take(3)
            .ToList();
    }

    /// <summary>
    /// Replaces target.LabSamples with the GPU name list and the per-build frame-rate points. Each
    /// point's GPU index is a position in that list. "builds" may be an object whose values are
    /// build records or a plain array of records; any other kind yields no builds.
    /// </summary>
    public static void ParseSamples(string json, PortWatchSnapshot target)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var gpus = new LabSamplesData();
        if (root.TryGetProperty("gpus", out var gpusEl) && gpusEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var gpu in gpusEl.EnumerateArray())
            {
                if (gpu.ValueKind == JsonValueKind.String)
                {
                    // Non-string entries are skipped, which shifts the positions of the later
                    // names. A null string is stored as empty, so it keeps its slot.
                    gpus.Gpus.Add(gpu.GetString() ?? string.Empty);
                }
            }
        }

        if (root.TryGetProperty("builds", out var buildsEl))
        {
            var buildStream = buildsEl.ValueKind switch
            {
                JsonValueKind.Object => buildsEl.EnumerateObject().Select(p => p.Value),
                JsonValueKind.Array => buildsEl.EnumerateArray().Select(p => p),
                _ => Enumerable.Empty<JsonElement>()
            };

            foreach (var entry in buildStream)
            {
                if (entry.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var build = new LabBuildSamples
                {
                    Id = ReadString(entry, "id"),
                    Name = ReadString(entry, "name", ReadString(entry, "id"))
                };

                // Only one mode's tuple list is read per build; points from other modes are
                // ignored.
                if (entry.TryGetProperty("modes", out var modes) && modes.ValueKind == JsonValueKind.Object)
                {
                    // Prefer "off"; fall back to the first array-valued mode if absent.
                    JsonElement mod = default;
                    if (modes.TryGetProperty("off", out var off) && off.ValueKind == JsonValueKind.Array)
                    {
                        mod = off;
                    }
                    else
                    {
                        foreach (var prop in modes.EnumerateObject())
                        {
                            if (prop.Value.ValueKind == JsonValueKind.Array)
                            {
                                mod = prop.Value;
                                break;
                            }
                        }
                    }

                    if (mod.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var tuple in mod.EnumerateArray())
                        {
                            // Each tuple needs at least six items: item 0 is the GPU index, item 5
                            // the average fps and an optional item 6 the 1% low. For example, [2,
                            // x, x, x, x, 58.3, 41.0] becomes the point (2, 58.3, 41.0).
                            if (tuple.ValueKind != JsonValueKind.Array || tuple.GetArrayLength() < 6)
                            {
                                continue;
                            }

                            if (tuple[0].ValueKind != JsonValueKind.Number ||
                                tuple[5].ValueKind != JsonValueKind.Number)
                            {
                                continue;
                            }

                            // The GPU index is not checked against the Gpus list;
                            // EstimateForSelectedRepo only looks up points whose index equals a
                            // matched list position, so an out-of-range index simply never
                            // matches.
                            var gpuIdx = tuple[0].GetInt32();
                            var avgFps = tuple[5].GetDouble();
                            // Averages outside the range from just above 0 up to 400 are treated
                            // as unusable and skipped; the same bound is used throughout this
                            // class.
                            if (avgFps <= 0 || avgFps > 400)
                            {
                                continue;
                            }

                            double? low1 = null;
                            if (tuple.GetArrayLength() >= 7 && tuple[6].ValueKind == JsonValueKind.Number)
                            {
                                low1 = tuple[6].GetDouble();
                            }

                            build.Points.Add((gpuIdx, avgFps, low1));
                        }
                    }
                }

                // Builds with no valid points are left out, so every stored build has at least one
                // sample.
                if (build.Points.Count > 0)
                {
                    gpus.Builds.Add(build);
                }
            }
        }

        target.LabSamples = gpus;
    }

    /// <summary>
    /// Merges repo statistics from up to five top-level containers into one entry per repo, matched
    /// without regard to case. Returns null for empty or whitespace text or a non-object root;
    /// malformed JSON still throws from JsonDocument.Parse.
    /// </summary>
    public static SiteStatsSnapshot? ParseSiteStats(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var snapshot = new SiteStatsSnapshot();
        if (root.TryGetProperty("totals", out var totals) && totals.ValueKind == JsonValueKind.Object)
        {
            snapshot.TotalDevices = ReadInt(totals, "devices");
            snapshot.TotalSamples = ReadInt(totals, "samples");
            snapshot.StarScouts = ReadInt(totals, "starScouts");
            // When starScouts is missing or not positive, the device total stands in for it.
            if (snapshot.StarScouts <= 0)
            {
                snapshot.StarScouts = snapshot.TotalDevices;
            }
        }

        var repoMap = new Dictionary<string, SiteRepoStatsEntry>(StringComparer.OrdinalIgnoreCase);

        // Each container may be an object whose property names are repo names, or an array of
        // objects carrying a "repo" field. In both cases a record's own "repo" value wins over the
        // key, and records that resolve to an empty name are skipped. Every call adds to the
        // shared repoMap.
        void mergeContainer(JsonElement container)
        {
            IEnumerable<(string Key, JsonElement El)> entries = container.ValueKind switch
            {
                JsonValueKind.Object => container.EnumerateObject().Select(p => (p.Name, p.Value)),
                JsonValueKind.Array => container.EnumerateArray().Select(el => (ReadString(el, "repo"), el)),
                _ => Array.Empty<(string, JsonElement)>()
            };

            foreach (var (key, el) in entries)
            {
                if (el.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var repo = ReadString(el, "repo", key);
                if (repo.Length == 0)
                {
                    continue;
                }

                if (!repoMap.TryGetValue(repo, out var entry))
                {
                    entry = new SiteRepoStatsEntry { Repo = repo };
                    repoMap[repo] = entry;
                }

                var build = ReadString(el, "build");
                // The first non-empty build name seen for a repo wins; later containers cannot
                // overwrite it.
                if (build.Length > 0 && entry.Build.Length == 0)
                {
                    entry.Build = build;
                }

                // When no "build" string was found, the first non-blank string in a "builds" array
                // is used instead.
                if (entry.Build.Length == 0 && el.TryGetProperty("builds", out var builds) && builds.ValueKind == JsonValueKind.Array)
                {
                    foreach (var b in builds.EnumerateArray())
                    {
                        if (b.ValueKind == JsonValueKind.String)
                        {
                            var name = (b.GetString() ?? string.Empty).Trim();
                            if (name.Length > 0)
                            {
                                entry.Build = name;
                                break;
                            }
                        }
                    }
                }

                // Field names differ between containers, so each value takes the first alias
                // present as a number. Samples and testers take the largest of their aliases,
                // since a missing alias reads as 0.
                var avgFps = ReadDouble(el, "avgFps") ?? ReadDouble(el, "medianFps") ?? ReadDouble(el, "fps");
                var low1 = ReadDouble(el, "low1Fps") ?? ReadDouble(el, "low1");
                var refFps = ReadDouble(el, "refFps");
                var refLow1 = ReadDouble(el, "refLow1Fps");
                var samples = Math.Max(ReadInt(el, "samples"), Math.Max(ReadInt(el, "sampleCount"), ReadInt(el, "count")));
                var testers = Math.Max(ReadInt(el, "testers"), Math.Max(ReadInt(el, "devices"), ReadInt(el, "deviceCount")));

                var gpu = ReadString(el, "gpu");
                // A record naming a GPU becomes a per-GPU row and does not touch the repo-level
                // averages. Its sample count is raised to at least 1, and a 1% low outside the
                // range from above 0 to 400 is dropped.
                if (gpu.Length > 0 && avgFps.HasValue && avgFps.Value > 0 && avgFps.Value <= 400)
                {
                    entry.ByGpu.Add(new SiteRepoGpuStatsEntry
                    {
                        Gpu = gpu,
                        AvgFps = avgFps.Value,
                        Low1Fps = low1 is > 0 and <= 400 ? low1 : null,
                        Samples = Math.Max(1, samples)
                    });
                }
                else
                {
                    if (avgFps.HasValue && avgFps.Value > 0 && avgFps.Value <= 400)
                    {
                        // Compared with entry.Samples before it is raised below, so a record
                        // replaces the stored average only when it has at least as many samples as
                        // the largest record seen so far. For example, with 12 stored samples, a
                        // record with 20 replaces the average and one with 5 does not. Ties favour
                        // the later record.
                        if (!entry.AvgFps.HasValue || samples >= entry.Samples)
                        {
                            entry.AvgFps = avgFps;
                            // An invalid low from the winning record keeps the previous low rather
                            // than clearing it.
                            entry.Low1Fps = low1 is > 0 and <= 400 ? low1 : entry.Low1Fps;
                        }
                    }

                    if (refFps.HasValue && refFps.Value > 0 && refFps.Value <= 400)
                    {
                        if (!entry.RefFps.HasValue || samples >= entry.Samples)
                        {
                            entry.RefFps = refFps;
                            // RefLow1Fps is only replaced by a valid value, so it may come from an
                            // earlier record than RefFps.
                            if (refLow1 is > 0 and <= 400)
                            {
                                entry.RefLow1Fps = refLow1;
                            }
                        }
                    }

                    // Samples and testers are raised to the running maximum only after the
                    // comparisons above have used the old value.
                    if (samples > entry.Samples)
                    {
                        entry.Samples = samples;
                    }

                    if (testers > entry.Testers)
                    {
                        entry.Testers = testers;
                    }
                }

                // Only the first of these three properties that exists is read; if "topGpus" is
                // present but not an array, "byGpu" and "gpus" are not tried.
                if (el.TryGetProperty("topGpus", out var topGpus) || el.TryGetProperty("byGpu", out topGpus) || el.TryGetProperty("gpus", out topGpus))
                {
                    if (topGpus.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var gpuEl in topGpus.EnumerateArray())
                        {
                            if (gpuEl.ValueKind != JsonValueKind.Object)
                            {
                                continue;
                            }

                            // The GPU name comes from "gpu", falling back to "name"; rows without
                            // a name or with an fps outside the range from above 0 to 400 are
                            // skipped.
                            var gName = ReadString(gpuEl, "gpu", ReadString(gpuEl, "name"));
                            var gFps = ReadDouble(gpuEl, "avgFps") ?? ReadDouble(gpuEl, "medianFps") ?? ReadDouble(gpuEl, "fps");
                            if (gName.Length == 0 || !gFps.HasValue || gFps.Value <= 0 || gFps.Value > 400)
                            {
                                continue;
                            }

                            var gLow = ReadDouble(gpuEl, "low1Fps") ?? ReadDouble(gpuEl, "low1");
                            var gSamples = Math.Max(1, Math.Max(ReadInt(gpuEl, "samples"), ReadInt(gpuEl, "count")));
                            // Rows are appended without removing duplicates, so the same GPU can
                            // appear more than once; MatchGpuIndex then picks the first best
                            // match.
                            entry.ByGpu.Add(new SiteRepoGpuStatsEntry
                            {
                                Gpu = gName,
                                AvgFps = gFps.Value,
                                Low1Fps = gLow is > 0 and <= 400 ? gLow : null,
                                Samples = gSamples
                            });
                        }
                    }
                }
            }
        }

        // Containers are merged in this fixed order, which decides which record supplies the first
        // build name and wins sample-count ties.
        if (root.TryGetProperty("repos", out var repos))
        {
            mergeContainer(repos);
        }

        if (root.TryGetProperty("repoStats", out var repoStats))
        {
            mergeContainer(repoStats);
        }

        if (root.TryGetProperty("benchmarks", out var benchmarks))
        {
            mergeContainer(benchmarks);
        }

        if (root.TryGetProperty("builds", out var buildsMap))
        {
            mergeContainer(buildsMap);
        }

        if (root.TryGetProperty("gpuBenchmarks", out var gpuBenchmarks))
        {
            mergeContainer(gpuBenchmarks);
        }

        snapshot.Repos = repoMap.Values.ToList();
        return snapshot;
    }

    /// <summary>
    /// Returns null when no stats are loaded, the repo is blank, no entry matches, or no tier below
    /// yields an fps. The tiers are tried in order: a per-GPU row matching the card, the repo's
    /// reference fps scaled by the card's relative score, and finally the repo's plain average.
    /// </summary>
    public static RepoFpsEstimate? EstimateFromSiteStats(SiteStatsSnapshot? stats, string selectedRepo, string? gpuOverride)
    {
        if (stats is null || stats.Repos.Count == 0)
        {
            return null;
        }

        var repo = (selectedRepo ?? string.Empty).Trim();
        if (repo.Length == 0)
        {
            return null;
        }

        var entry = stats.Repos.FirstOrDefault(r => string.Equals(r.Repo, repo, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            // Fallback match on the last path segment with case and punctuation removed, so
            // "Owner/My-Port" finds an entry stored as "someone/my_port".
            var normSlug = NormalizeSlug(ExtractRepoSlug(repo));
            if (normSlug.Length > 0)
            {
                entry = stats.Repos.FirstOrDefault(r => string.Equals(NormalizeSlug(ExtractRepoSlug(r.Repo)), normSlug, StringComparison.Ordinal));
            }
        }

        if (entry is null)
        {
            return null;
        }

        // An override takes precedence over the registry; when there is no override and detection
        // fails, DetectLocalGpu returns an empty string, so both GPU-based tiers are skipped.
        var detectedGpu = !string.IsNullOrWhiteSpace(gpuOverride)
            ? gpuOverride.Trim()
            : DetectLocalGpu();

        var result = new RepoFpsEstimate
        {
            SelectedRepo = repo,
            DetectedGpu = detectedGpu,
            MatchedBuildName = entry.Build.Length > 0 ? entry.Build : entry.Repo,
            TestersCount = entry.Testers > 0 ? entry.Testers : stats.TotalDevices
        };

        if (entry.ByGpu.Count > 0 && detectedGpu.Length > 0)
        {
            var gpus = entry.ByGpu.Select(g => g.Gpu).ToList();
            var idx = MatchGpuIndex(gpus, detectedGpu);
            if (idx >= 0)
            {
                var gpuRow = entry.ByGpu[idx];
                result.MatchedGpu = gpuRow.Gpu;
                result.MedianFps = Math.Round(gpuRow.AvgFps, 1);
                result.MedianLow1 = gpuRow.Low1Fps.HasValue ? Math.Round(gpuRow.Low1Fps.Value, 1) : null;
                result.SampleCount = gpuRow.Samples;
                return result;
            }
        }

        // Repo-level reference FPS: scale to the detected card by its relative
        // score, where 100 is the reference card.
        if (entry.RefFps is > 0 && detectedGpu.Length > 0)
        {
            var localScore = MatchGpuScore(detectedGpu);
            if (localScore is > 0)
            {
                // Scores are relative to 100, so a card scoring 145 with a reference fps of 60
                // gives 60 × 1.45 = 87.0; the result is held between 1 and 400.
                var factor = localScore.Value / 100.0;
                result.MatchedGpu = detectedGpu;
                result.MedianFps = Math.Clamp(Math.Round(entry.RefFps.Value * factor, 1), 1, 400);
                if (entry.RefLow1Fps is > 0)
                {
                    result.MedianLow1 = Math.Clamp(Math.Round(entry.RefLow1Fps.Value * factor, 1), 1, 400);
                }
                result.SampleCount = entry.Samples;
                return result;
            }
        }

        // The last tier is not tied to any card, so MatchedGpu is left unset.
        if (entry.AvgFps is > 0)
        {
            result.MedianFps = Math.Round(entry.AvgFps.Value, 1);
            result.MedianLow1 = entry.Low1Fps.HasValue ? Math.Round(entry.Low1Fps.Value, 1) : null;
            result.SampleCount = entry.Samples;
            return result;
        }

        return null;
    }

    /// <summary>
    /// Resolves expected FPS for the play-button page: match the user's GPU to
    /// the lab sample GPU list, then take the median of the build's samples for that GPU.
    /// </summary>
    public static RepoFpsEstimate? EstimateForSelectedRepo(PortWatchSnapshot snap, string selectedRepo, string? gpuOverride)
    {
        // selectedRepo is declared non-nullable but is still guarded against null before trimming.
        var repo = (selectedRepo ?? string.Empty).Trim();
        var detectedGpu = !string.IsNullOrWhiteSpace(gpuOverride)
            ? gpuOverride.Trim()
            : DetectLocalGpu();

        // This method never returns null: it returns the partly filled result at the first step
        // that fails, so callers must check MedianFps and MatchedGpu rather than null.
        var result = new RepoFpsEstimate
        {
            SelectedRepo = repo,
            DetectedGpu = detectedGpu,
            TestersCount = snap.TotalTesters
        };

        if (repo.Length == 0)
        {
            return result;
        }

        // The community build is used both to override the tester count and to help
        // FindSampleBuild find the lab build by id or name.
        var community = FindCommunityBuildForRepo(snap.AllBuilds, repo);
        if (community is not null && community.Testers > 0)
        {
            result.TestersCount = community.Testers;
        }

        var samples = snap.LabSamples;
        if (samples is null || samples.Gpus.Count == 0 || samples.Builds.Count == 0)
        {
            return result;
        }

        var sampleBuild = FindSampleBuild(samples.Builds, community, repo);
        if (sampleBuild is null)
        {
            return result;
        }

        result.MatchedBuildName = sampleBuild.Name;

        // An empty detected name skips matching, and the result keeps the build name but has no
        // GPU or fps.
        var gpuIdx = detectedGpu.Length > 0
            ? MatchGpuIndex(samples.Gpus, detectedGpu)
            : -1;
        if (gpuIdx < 0)
        {
            return result;
        }

        result.MatchedGpu = samples.Gpus[gpuIdx];

        // Points are selected by their stored GPU index, which refers to the same Gpus list that
        // MatchGpuIndex searched.
        var row = sampleBuild.Points.Where(p => p.Gpu == gpuIdx).ToList();
        if (row.Count == 0)
        {
            return result;
        }

        result.MedianFps = Math.Round(Median(row.Select(p => p.Fps)), 1);
        // Only positive lows take part, so the low median can be based on fewer points than
        // SampleCount.
        var low1 = row.Where(p => p.Low1 is > 0).Select(p => p.Low1!.Value).ToList();
        if (low1.Count > 0)
        {
            result.MedianLow1 = Math.Round(Median(low1), 1);
        }

        result.SampleCount = row.Count;
        return result;
    }

    /// <summary>
    /// Finds the community entry for a repo: first an exact, case-insensitive Repo match, then a
    /// slug match against each entry's repo slug, id or display name, in list order.
    /// </summary>
    private static PlayabilityBuildEntry? FindCommunityBuildForRepo(
        IReadOnlyList<PlayabilityBuildEntry> builds,
        string selectedRepo)
    {
        if (builds.Count == 0)
        {
            return null;
        }

        var byRepo = builds.FirstOrDefault(b =>
            b.Repo.Length > 0 && string.Equals(b.Repo, selectedRepo, StringComparison.OrdinalIgnoreCase));
        if (byRepo is not null)
        {
            return byRepo;
        }

        var slug = ExtractRepoSlug(selectedRepo);
        var normSlug = NormalizeSlug(slug);
        if (normSlug.Length == 0)
        {
            return null;
        }

        return builds.FirstOrDefault(b =>
            string.Equals(NormalizeSlug(ExtractRepoSlug(b.Repo)), normSlug, StringComparison.Ordinal) ||
            string.Equals(NormalizeSlug(b.Id), normSlug, StringComparison.Ordinal) ||
            string.Equals(NormalizeSlug(b.Name), normSlug, StringComparison.Ordinal));
    }

    /// <summary>
    /// Finds the lab build by the community entry's id or name first, then by matching the repo
    /// slug to each lab build's id or name. Returns null when nothing matches or the slug
    /// normalizes to empty.
    /// </summary>
    private static LabBuildSamples? FindSampleBuild(
        IReadOnlyList<LabBuildSamples> builds,
        PlayabilityBuildEntry? community,
        string selectedRepo)
    {
        if (community is not null)
        {
            var byCommunityName = builds.FirstOrDefault(b =>
                string.Equals(b.Id, community.Id, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(b.Name, community.Name, StringComparison.OrdinalIgnoreCase));
            if (byCommunityName is not null)
            {
                return byCommunityName;
            }
        }

        var slug = ExtractRepoSlug(selectedRepo);
        var normSlug = NormalizeSlug(slug);
        if (normSlug.Length == 0)
        {
            return null;
        }

        return builds.FirstOrDefault(b =>
            string.Equals(NormalizeSlug(b.Id), normSlug, StringComparison.Ordinal) ||
            string.Equals(NormalizeSlug(b.Name), normSlug, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the text after the last slash, as in "owner/name" giving "name"; with no slash, or a
    /// trailing slash as in "owner/", the whole string is returned.
    /// </summary>
    private static string ExtractRepoSlug(string repo)
    {
        if (string.IsNullOrWhiteSpace(repo))
        {
            return string.Empty;
        }

        var slash = repo.LastIndexOf('/');
        return slash >= 0 && slash < repo.Length - 1 ? repo[(slash + 1)..] : repo;
    }

    private static string NormalizeSlug(string text)
    {
        // Uppercases before removing characters because NonAlnumRegex keeps only A–Z and digits;
        // for example "my-port_v2" becomes "MYPORTV2".
        return NonAlnumRegex().Replace((text ?? string.Empty).ToUpperInvariant(), string.Empty);
    }

    /// <summary>
    /// Reads adapter descriptions from the registry under the class key below and returns the most
    /// likely real card, or an empty string when the key is missing, no adapter qualifies, or any
    /// registry access throws.
    /// </summary>
    internal static string DetectLocalGpu()
    {
        try
        {
            using var display = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (display is null)
            {
                return string.Empty;
            }

            var candidates = new List<string>();
            foreach (var sub in display.GetSubKeyNames())
            {
                // Only four-digit subkeys such as "0000" are read; other subkeys under this class
                // key are skipped.
                if (sub.Length != 4 || !sub.All(char.IsDigit))
                {
                    continue;
                }

                using var key = display.OpenSubKey(sub);
                if (key?.GetValue("DriverDesc") is not string name || string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                if (IsVirtualAdapter(name))
                {
                    continue;
                }

                candidates.Add(name.Trim());
            }

            // OrderByDescending is stable, so among equal priorities the adapter enumerated first
            // wins. For example, "NVIDIA GeForce RTX 3060" (100) is chosen over "AMD Radeon(TM)
            // Graphics" (60).
            return candidates
                .OrderByDescending(GpuPriority)
                .FirstOrDefault() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Excludes adapters whose description contains any of these fragments in any case, so that
    /// software display drivers are not reported as the card.
    /// </summary>
    private static bool IsVirtualAdapter(string name)
    {
        var lower = name.ToLowerInvariant();
        return lower.Contains("microsoft basic") ||
               lower.Contains("parsec") ||
               lower.Contains("virtual") ||
               lower.Contains("oray") ||
               lower.Contains("idd") ||
               lower.Contains("remote");
    }

    /// <summary>
    /// Ranks candidate adapters: gaming brand lines first, then names that give only a vendor, then
    /// anything else at 20.
    /// </summary>
    private static int GpuPriority(string name)
    {
        var upper = name.ToUpperInvariant();
        if (upper.Contains("RTX") || upper.Contains("GTX"))
        {
            return 100;
        }

        // "RX " includes the trailing space so that names merely containing the letters RX are not
        // ranked as Radeon cards.
        if (upper.Contains("RX ") || upper.Contains("RADEON RX"))
        {
            return 95;
        }

        if (upper.Contains("ARC"))
        {
            return 85;
        }

        if (upper.Contains("NVIDIA"))
        {
            return 70;
        }

        if (upper.Contains("RADEON"))
        {
            return 60;
        }

        return 20;
    }

    /// <summary>
    /// Relative score (0–100+ scale) for marketing GPU names when comparing
    /// a local card against a reference GPU. Higher = faster.
    /// Longest keys first so "RTX 5070 TI" wins over "RTX 5070".
    /// </summary>
    internal static double? MatchGpuScore(string rawGpu)
    {
        if (string.IsNullOrWhiteSpace(rawGpu))
        {
            return null;
        }

        var isLaptop = rawGpu.ToUpperInvariant().Contains("LAPTOP", StringComparison.Ordinal) ||
                       rawGpu.ToUpperInvariant().Contains("MOBILE", StringComparison.Ordinal) ||
                       rawGpu.ToUpperInvariant().Contains("MAX-Q", StringComparison.Ordinal);

        var normalized = NormalizeGpu(rawGpu);
        if (normalized.Length == 0)
        {
            return null;
        }

        foreach (var (key, score) in s_gpuRelativeScores)
        {
            if (!ContainsTokenSequence(normalized, key))
            {
                continue;
            }

            // Keys ending in M are integrated parts whose score already reflects laptop use, so
            // only other keys get the 0.78 laptop factor; for example, a laptop RTX 4070 scores
            // 100 × 0.78 = 78.
            var discount = key.EndsWith('M');
            return isLaptop && !discount ? Math.Round(score * 0.78, 1) : score;
        }

        return null;
    }

    /// <summary>
    /// Reports whether sequence occurs in normalized bounded by the string ends or spaces, checking
    /// every occurrence. "RTX 5090" thus matches "RTX 5090 D" but not "RTX 50900".
    /// </summary>
    private static bool ContainsTokenSequence(string normalized, string sequence)
    {
        for (var idx = normalized.IndexOf(sequence, StringComparison.Ordinal); idx >= 0;
             idx = normalized.IndexOf(sequence, idx + 1, StringComparison.Ordinal))
        {
            var left = idx == 0 || normalized[idx - 1] == ' ';
            var right = idx + sequence.Length == normalized.Length || normalized[idx + sequence.Length] == ' ';
            if (left && right)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the index of the best-matching GPU name, or -1. An exact normalized match returns at
    /// once. Otherwise containment scores 80 or 70 plus the shorter string's length, and a match on
    /// two or more shared tokens scores 25 per token minus 4 per token of length difference. For
    /// example, "RTX 4070 TI" against "RTX 4070" scores 80 + 8 = 88.
    /// </summary>
    internal static int MatchGpuIndex(IReadOnlyList<string> gpus, string rawGpu)
    {
        var normalized = NormalizeGpu(rawGpu);
        if (normalized.Length == 0)
        {
            return -1;
        }

        var bestIdx = -1;
        var bestScore = 0;

        for (var i = 0; i < gpus.Count; i++)
        {
            var candidate = NormalizeGpu(gpus[i]);
            if (candidate.Length == 0)
            {
                continue;
            }

            if (normalized == candidate)
            {
                return i;
            }

            var score = 0;
            if (normalized.Contains(candidate, StringComparison.Ordinal))
            {
                score = 80 + candidate.Length;
            }
            else if (candidate.Contains(normalized, StringComparison.Ordinal))
            {
                score = 70 + normalized.Length;
            }
            else
            {
                var aTokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var bTokens = candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var common = aTokens.Intersect(bTokens, StringComparer.Ordinal).Count();
                if (common >= 2)
                {
                    // Two shared tokens with token counts 3 and 2 give 50 − 4 = 46, which passes
                    // the 40 threshold; a count gap of three or more drops two shared tokens below
                    // it.
                    score = (common * 25) - Math.Abs(aTokens.Length - bTokens.Length) * 4;
                }
            }

            // A strictly greater score is needed to replace the best, so on ties the earlier list
            // entry wins.
            if (score > bestScore)
            {
                bestScore = score;
                bestIdx = i;
            }
        }

        return bestScore >= 40 ? bestIdx : -1;
    }

    /// <summary>
    /// Uppercases, blanks vendor and filler words, turns punctuation into spaces and collapses runs
    /// of spaces. For example, "NVIDIA GeForce RTX 4070 Ti SUPER" becomes "RTX 4070 TI SUPER", the
    /// form used by the score table keys.
    /// </summary>
    private static string NormalizeGpu(string raw)
    {
        var upper = raw.ToUpperInvariant();
        upper = NoiseWordsRegex().Replace(upper, " ");
        upper = NonAlnumRegex().Replace(upper, " ");
        upper = MultiSpaceRegex().Replace(upper, " ").Trim();
        return upper;
    }

    private static double Median(IEnumerable<double> values)
    {
        // Sorts a copy of the values; an even count averages the two middle values, as in 30, 40,
        // 50, 70 giving 45, and an empty input returns 0.
        var arr = values.OrderBy(v => v).ToArray();
        if (arr.Length == 0)
        {
            return 0;
        }

        var mid = arr.Length / 2;
        return arr.Length % 2 == 1 ? arr[mid] : (arr[mid - 1] + arr[mid]) / 2.0;
    }

    private static string ReadString(JsonElement obj, string prop, string fallback = "")
    {
        // Returns the trimmed string, or the fallback when the property is missing or not a
        // string; the fallback itself is not trimmed.
        return obj.TryGetProperty(prop, out var el) && el.ValueKind == JsonValueKind.String
            ? (el.GetString() ?? fallback).Trim()
            : fallback;
    }

    private static int ReadInt(JsonElement obj, string prop)
    {
        // Yields 0 for a missing property, a non-number, a fraction or a value outside Int32
        // range, so callers cannot tell an absent count from a zero count.
        return obj.TryGetProperty(prop, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v)
            ? v
            : 0;
    }

    private static double? ReadDouble(JsonElement obj, string prop)
    {
        // Yields null rather than 0 when the property is missing or not a number, so callers can
        // chain aliases with ??.
        return obj.TryGetProperty(prop, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var v)
            ? v
            : null;
    }

    /// <summary>
    /// Word boundaries keep these words from being removed from inside longer tokens; IgnoreCase is
    /// set although NormalizeGpu already uppercases its input.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(NVIDIA|GEFORCE|AMD|RADEON|INTEL|GRAPHICS|SERIES|LAPTOP|GPU|EDITION|FOUNDERS)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex NoiseWordsRegex();

    /// <summary>
    /// Matches runs of characters other than uppercase letters and digits, so input must be
    /// uppercased first or lowercase letters are removed too.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("[^A-Z0-9]+")]
    private static partial System.Text.RegularExpressions.Regex NonAlnumRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
    private static partial System.Text.RegularExpressions.Regex MultiSpaceRegex();
}
