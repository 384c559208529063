namespace LauncherVI.Engine;

/// <summary>A build plus how it scored against the local GPUs. Higher
/// scores are more specific matches; the UI uses this to pick a
/// default and to explain the choice to the user.</summary>
internal sealed record RepositoryBuildMatch(
    RepositoryBuild Build,
    int Score,
    string Reason)
{
    /// <summary>Score levels, from the most specific match down to a
    /// build that carries no restriction at all.</summary>
    internal const int ModelMatch = 3;
    /// <summary>
    /// Select compares these numerically, so they must stay in this order and non-negative, since
    /// negative means no match.
    /// </summary>
    internal const int ArchitectureMatch = 2;
    internal const int VendorMatch = 1;
    internal const int Unrestricted = 0;
}

/// <summary>
/// Resolves which build a repository entry offers fits locally-detected
/// GPUs. Repository publishers often supply multiple builds — one per
/// known GPU vendor, architecture, or model — and the user expects the
/// one matching their hardware to be preselected.
///
/// <para>Scoring is model-most-specific: a model-restricted build only
/// matches its exact model, architecture-restricted builds match any
/// model in their architecture, vendor-restricted builds match any
/// architecture from that vendor, and unrestricted builds match
/// everything. <see cref="RepositoryBuildMatch.ModelMatch"/> and below
/// reflect this.</para>
///
/// <para>Negative scores represent "no match" — the build is filtered
/// out entirely. With no local GPU information (a host that detected
/// none, or every probe excluded), only unrestricted builds qualify.</para>
/// </summary>
internal static class RepositoryBuildMatcher
{
    /// <summary>Known GPU vendors in preference order; first entry has
    /// highest preference.</summary>
    internal static readonly string[] VendorOrder =
    {
        "Nvidia",
        "AMD",
        "Intel",
    };

    /// <summary>Finds the best-matching build for the local GPUs, or
    /// <see langword="null"/> if no advertised build applies.</summary>
    internal static RepositoryBuildMatch? Select(
        IReadOnlyList<RepositoryBuild> builds,
        IReadOnlyList<GpuAdapter> adapters)
    {
        RepositoryBuildMatch? best = null;
        foreach (RepositoryBuild build in builds)
        {
            int score = Score(build, adapters);
            // A negative score means no local GPU can use this build, so it is never chosen.
            if (score < 0)
            {
                continue;
            }

            // Strict greater-than keeps the earlier build on a tie, so the publisher's list order
            // decides between equally specific builds.
            if (best is null || score > best.Score)
            {
                best = new RepositoryBuildMatch(build, score, Reason(build, score));
            }
        }

        return best;
    }

    /// <summary>True if <paramref name="build"/> can be used by at least
    /// one of the local GPUs.</summary>
    internal static bool IsCompatible(
        RepositoryBuild build,
        IReadOnlyList<GpuAdapter> adapters) => Score(build, adapters) >= 0;

    /// <summary>True if at least one of the version's builds is
    /// compatible with the local machine. Versions with no builds are
    /// considered compatible.</summary>
    internal static bool IsVersionCompatible(
        RepositoryVersion version,
        IReadOnlyList<GpuAdapter> adapters)
    {
        // A version that advertises no builds has nothing to rule out, so it stays visible.
        if (version.Builds.Count == 0)
        {
            return true;
        }

        return Select(version.Builds, adapters) is not null;
    }

    /// <summary>Filters a flat
    /// <see cref="RepositoryVersion"/> list down to entries the local
    /// machine can actually use. <paramref name="alwaysInclude"/>
    /// pins specific versions through the filter regardless of
    /// compatibility.</summary>
    internal static IReadOnlyList<RepositoryVersion> FilterCompatibleVersions(
        IReadOnlyList<RepositoryVersion> versions,
        IReadOnlyList<GpuAdapter> adapters,
        Func<RepositoryVersion, bool>? alwaysInclude = null)
    {
        // An empty input is returned as the same instance rather than a copy.
        if (versions.Count == 0)
        {
            return versions;
        }

        List<RepositoryVersion> kept = new(versions.Count);
        foreach (RepositoryVersion v in versions)
        {
            // Pinned versions are kept before compatibility is checked, so they survive even when
            // no build fits.
            if (alwaysInclude is not null && alwaysInclude(v))
            {
                kept.Add(v);
                continue;
            }
            if (IsVersionCompatible(v, adapters))
            {
                kept.Add(v);
            }
        }

        return kept;
    }

    /// <summary>True when <paramref name="build"/> is compatible with
    /// the optional GPU vendor preference. Empty preference and empty
    /// build vendors are both wildcards.</summary>
    internal static bool MatchesSelectedVendors(
        RepositoryBuild build,
        IReadOnlyList<string> vendors)
    {
        if (vendors.Count == 0 || build.Vendors.Count == 0)
        {
            return true;
        }

        foreach (string vendor in build.Vendors)
        {
            if (vendors.Contains(vendor, StringComparer.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Filters versions against the vendor preference. Entries
    /// with no builds are always retained.
    /// <paramref name="alwaysInclude"/> keeps selected versions
    /// visible regardless of the vendor preference.
    /// </summary>
    internal static IReadOnlyList<RepositoryVersion> FilterVersionsByVendors(
        IReadOnlyList<RepositoryVersion> versions,
        IReadOnlyList<string> vendors,
        Func<RepositoryVersion, bool>? alwaysInclude = null)
    {
        // With no vendor preference, nothing is filtered and the input list itself is returned.
        if (versions.Count == 0 || vendors.Count == 0)
        {
            return versions;
        }

        List<RepositoryVersion> kept = new(versions.Count);
        foreach (RepositoryVersion version in versions)
        {
            if (alwaysInclude is not null && alwaysInclude(version))
            {
                kept.Add(version);
                continue;
            }

            if (version.Builds.Count == 0 || version.Builds.Any(
                build => MatchesSelectedVendors(build, vendors)))
            {
                kept.Add(version);
            }
        }

        return kept;
    }

    /// <summary>Chooses the first build that lists the first selected
    /// vendor it can find. Unrestricted builds remain the final
    /// fallback.</summary>
    internal static RepositoryBuild? SelectByVendors(
        IReadOnlyList<RepositoryBuild> builds,
        IReadOnlyList<string> vendors)
    {
        if (builds.Count == 0)
        {
            return null;
        }

        // The vendor loop is outermost, so preference order beats build order: a later build for
        // the first vendor wins over an earlier build for the second.
        foreach (string vendor in vendors)
        {
            foreach (RepositoryBuild build in builds)
            {
                if (build.Vendors.Contains(vendor, StringComparer.OrdinalIgnoreCase))
                {
                    return build;
                }
            }
        }

        // Also reached directly when the preference is empty.
        foreach (RepositoryBuild build in builds)
        {
            if (build.IsUnrestricted)
            {
                return build;
            }
        }

        return null;
    }

    /// <summary>Returns the most-specific score the build qualifies for,
    /// or negative when no local GPU qualifies. With an empty adapter
    /// list — no GPU matched any probe — only unrestricted builds pass.</summary>
    internal static int Score(
        RepositoryBuild build,
        IReadOnlyList<GpuAdapter> adapters)
    {
        // With no adapters there is nothing to compare restrictions against.
        if (adapters.Count == 0)
        {
            return build.IsUnrestricted ? RepositoryBuildMatch.Unrestricted : -1;
        }

        int best = -1;
        foreach (GpuAdapter adapter in adapters)
        {
            // Each adapter is judged separately; a vendor restriction excludes adapters from other
            // vendors.
            if (build.Vendors.Count > 0 && !build.Vendors.Contains(adapter.Vendor, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            int vendorScore = build.Vendors.Count > 0
                ? RepositoryBuildMatch.VendorMatch
                : RepositoryBuildMatch.Unrestricted;

            if (build.Architectures.Count > 0)
            {
                // An adapter with no reported architecture cannot satisfy an architecture
                // restriction.
                if (adapter.Architecture.Length == 0 || !build.Architectures.Contains(adapter.Architecture, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Each restriction that passes raises the score and overwrites the previous level.
                // A build restricted by vendor, architecture and model scores 3 only if all three
                // pass for the same adapter.
                vendorScore = RepositoryBuildMatch.ArchitectureMatch;
            }

            if (build.Models.Count > 0)
            {
                if (adapter.Model.Length == 0 || !MatchesModel(build.Models, adapter.Model))
                {
                    continue;
                }

                vendorScore = RepositoryBuildMatch.ModelMatch;
            }

            // On multi-GPU machines the most specific adapter sets the score.
            best = Math.Max(best, vendorScore);
        }

        return best;
    }

    /// <summary>
    /// Case-insensitive substring match in either direction. For example, candidate "X100" matches
    /// model "Card X100 Pro", and model "X100" matches candidate "X100 Pro".
    /// </summary>
    private static bool MatchesModel(IReadOnlyList<string> models, string model)
        => models.Any(
            candidate =>
                model.Contains(candidate, StringComparison.OrdinalIgnoreCase)
                || candidate.Contains(model, StringComparison.OrdinalIgnoreCase));

    private static string Reason(RepositoryBuild build, int score)
    {
        // Anything other than the three restricted levels is reported as universal.
        return score switch
        {
            RepositoryBuildMatch.ModelMatch => "model",
            RepositoryBuildMatch.ArchitectureMatch => "architecture",
            RepositoryBuildMatch.VendorMatch => "vendor",
            _ => "universal",
        };
    }
}
