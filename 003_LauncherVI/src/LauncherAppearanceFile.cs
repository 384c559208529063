/*
 * Reads and writes the launcher's appearance settings as indented JSON in a per-user file, whose
 * directory an environment variable can replace with a fully qualified path. Load may first copy
 * an appearance.json from beside the executable into that location, then reads a record of
 * nullable fields and takes defaults one field at a time for anything missing or out of range.
 * Save writes a uniquely named temporary file and then moves it over the destination. Path and
 * JSON errors become defaults or a false result.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LauncherVI;

internal static class LauncherAppearanceFile
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Because integer enum values
    /// are disallowed, a number in an enum field throws JsonException, and Load then returns every
    /// default.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(null, false) }
    };

    internal static LauncherAppearanceSettings Load()
    {
        LauncherAppearanceSettings defaults = LauncherAppearanceSettings.Defaults;
        try
        {
            string path = FilePath();
            MigrateLegacyFileIfNeeded(path);
            using FileStream stream = File.OpenRead(path);
            // A file over 4096 bytes is not parsed at all.
            if (stream.Length > 4 * 1024)
            {
                return defaults;
            }

            StoredAppearance? stored = JsonSerializer.Deserialize<StoredAppearance>(stream, Json);
            if (stored is null)
            {
                return defaults;
            }

            // An explicit ScaleMode wins. A file holding only UiScale, for example 110, is read as
            // Custom. With neither present, the default mode is used.
            AppearanceScaleMode scaleMode = stored.ScaleMode
                                            ?? (stored.UiScale.HasValue ? AppearanceScaleMode.Custom : defaults.ScaleMode);
            string? themePackId = stored.ActiveThemePackId;
            string? keySoundProfileId = stored.SelectedKeySoundProfileId;
            // Each stored value is checked on its own. A UiScale of 130 or a 65-character theme
            // pack id falls back to its default while the other fields are kept.
            return new LauncherAppearanceSettings(
                stored.Theme ?? defaults.Theme,
                stored.WindowStyle ?? defaults.WindowStyle,
                stored.Material ?? defaults.Material,
                LauncherAppearanceSettings.NormalizeMotionEffects(stored.MotionEffects),
                stored.UiScale is >= 75 and <= 125 ? stored.UiScale : defaults.UiScale,
                stored.WindowRatio ?? defaults.WindowRatio,
                scaleMode,
                themePackId is not null && themePackId.Length <= 64 ? themePackId : defaults.ActiveThemePackId,
                stored.UseLauncherIntro ?? defaults.UseLauncherIntro,
                stored.UseThemeColorOverride ?? defaults.UseThemeColorOverride,
                stored.UseGameLoadingScreen ?? defaults.UseGameLoadingScreen,
                keySoundProfileId is not null && keySoundProfileId.Length <= 64
                    ? keySoundProfileId
                    : defaults.SelectedKeySoundProfileId,
                stored.LoadingStatusBarScalePercent is >= 75 and <= 140
                    ? stored.LoadingStatusBarScalePercent.Value
                    : defaults.LoadingStatusBarScalePercent,
                stored.EnableSettingsRail ?? defaults.EnableSettingsRail,
                LauncherAppearanceSettings.NormalizePinnedSettingsPages(stored.PinnedSettingsPages),
                LauncherPalette.IsValidAccentPreset(stored.LauncherAccentId)
                    ? stored.LauncherAccentId
                    : defaults.LauncherAccentId,
                stored.RememberWindowBounds ?? defaults.RememberWindowBounds);
        }
        catch (Exception error) when (IsPathError(error) || error is JsonException)
        {
            // A missing file raises FileNotFoundException, an IOException, so it lands here too.
            // Other exception types propagate.
            return defaults;
        }
    }

    internal static bool Save(LauncherAppearanceSettings settings)
    {
        string? temp = null;
        try
        {
            string destination = FilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The temp file sits in the destination directory, so the move stays within one
            // directory.
            temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (FileStream stream = new(temp, FileMode.CreateNew))
            {
                JsonSerializer.Serialize(stream, settings, Json);
            }

            File.Move(temp, destination, overwrite: true);
            // Clearing temp tells the finally block that nothing is left to delete.
            temp = null;
            return true;
        }
        catch (Exception error) when (IsPathError(error))
        {
            // Only path errors become false. The finally block still removes the temp file for any
            // exception.
            return false;
        }
        finally
        {
            if (temp is not null)
            {
                try
                {
                    File.Delete(temp);
                }
                catch (Exception cleanupError) when (IsPathError(cleanupError))
                {
                }
            }
        }
    }

    internal static string FilePath()
    {
        string? overridePath = Environment.GetEnvironmentVariable("LAUNCHER_APPEARANCE_DIR");
        string directory;
        // A relative override is ignored and the per-user default is used instead.
        if (overridePath is not null && Path.IsPathFullyQualified(overridePath))
        {
            directory = overridePath;
        }
        else
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
            {
                // This IOException matches IsPathError, so Load returns defaults and Save returns
                // false.
                throw new IOException("Local application data is unavailable.");
            }
            directory = Path.Combine(root, "Solvovik", "LauncherVI");
        }

        return Path.Combine(directory, "appearance.json");
    }

    private static void MigrateLegacyFileIfNeeded(string destination)
    {
        // Migration is skipped whenever the variable is set, even to a relative value that
        // FilePath ignores, and whenever a per-user file already exists.
        if (Environment.GetEnvironmentVariable("LAUNCHER_APPEARANCE_DIR") is not null || File.Exists(destination)) return;

        string source = Path.Combine(AppContext.BaseDirectory, "appearance.json");
        // Comparing full paths ignoring case avoids copying the file onto itself when the
        // executable directory is the target directory.
        if (!File.Exists(source) ||
            string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        string directory = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(directory);
        // The source is copied to a temp file and then moved without overwrite. If another process
        // creates the destination first, that IOException is swallowed and the existing file is
        // kept.
        string temp = Path.Combine(directory, $"appearance-migration-{Guid.NewGuid():N}.tmp");
        try
        {
            File.Copy(source, temp);
            try { File.Move(temp, destination); }
            catch (IOException) when (File.Exists(destination)) { }
        }
        finally
        {
            // After a successful move the temp no longer exists, and deleting a missing file does
            // not throw.
            try { File.Delete(temp); }
            catch (Exception error) when (IsPathError(error)) { }
        }
    }

    /// <summary>
    /// These are the exception types treated as file-access failures throughout.
    /// </summary>
    private static bool IsPathError(Exception error) => error is IOException or UnauthorizedAccessException
        or ArgumentException or NotSupportedException or System.Security.SecurityException;

    /// <summary>
    /// Every member is nullable, so an absent property reads as null and Load can substitute the
    /// matching default.
    /// </summary>
    private sealed record StoredAppearance(
        AppearanceTheme? Theme,
        AppearanceWindowStyle? WindowStyle,
        AppearanceMaterial? Material,
        string? MotionEffects,
        int? UiScale,
        AppearanceAspectRatio? WindowRatio,
        AppearanceScaleMode? ScaleMode,
        string? ActiveThemePackId,
        bool? UseLauncherIntro,
        bool? UseThemeColorOverride,
        bool? UseGameLoadingScreen,
        string? SelectedKeySoundProfileId,
        int? LoadingStatusBarScalePercent,
        bool? EnableSettingsRail,
        string[]? PinnedSettingsPages,
        string? LauncherAccentId,
        bool? RememberWindowBounds = null);
}
