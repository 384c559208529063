/*
 * Immutable record of a mod migration: migrated and skipped counts, migrated mod names, and
 * warnings.
 */
namespace LauncherVI;

internal sealed record ModMigrationSummary(
    int MigratedCount,
    int SkippedCount,
    IReadOnlyList<string> MigratedModNames,
    IReadOnlyList<string> Warnings);
