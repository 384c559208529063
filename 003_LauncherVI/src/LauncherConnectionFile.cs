using System.Text.Json;
using System.Text.Json.Serialization;

namespace LauncherVI;

/// <summary>
/// Reads and writes the connection settings. Code-defined defaults preserve
/// current behaviour; %LOCALAPPDATA%\Solvovik\LauncherVI\connection.json is optional.
/// Saves use temp-file + atomic replace and never leave a partially written file.
/// </summary>
internal static class LauncherConnectionFile
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    internal static LauncherConnectionSettings Load()
    {
        try
        {
            using FileStream stream = File.OpenRead(FilePath());
            // Files over 4096 bytes are not parsed at all and give the defaults.
            if (stream.Length > 4096)
            {
                return LauncherConnectionSettings.Defaults;
            }

            // A JSON null literal deserializes to null and also falls back to the defaults; loaded
            // values pass through the same Normalize as Apply.
            return JsonSerializer.Deserialize<LauncherConnectionSettings>(stream, Json)?.Normalize()
                   ?? LauncherConnectionSettings.Defaults;
        }
        catch (Exception error) when (IsFileError(error) || error is JsonException)
        {
            return LauncherConnectionSettings.Defaults;
        }
    }

    /// <summary>Persists settings atomically; returns whether they reached disk.</summary>
    internal static bool Save(LauncherConnectionSettings settings)
    {
        string? temporaryPath = null;
        try
        {
            string filePath = FilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            // A GUID name with CreateNew gives each save its own temp file, so concurrent saves
            // cannot write into the same one.
            using (FileStream stream = new($"{filePath}.{Guid.NewGuid():N}.tmp", FileMode.CreateNew))
            {
                // Set only after the file exists, so the finally block deletes only a file this
                // call created.
                temporaryPath = stream.Name;
                JsonSerializer.Serialize(stream, settings, Json);
            }

            // File.Move(overwrite) replaces atomically on Windows, so there is no
            // delete-then-move gap where the settings file could be missing.
            File.Move(temporaryPath, filePath, overwrite: true);
            // Cleared after the move so the finally block does not delete the file that is now in
            // place.
            temporaryPath = null;
            return true;
        }
        catch (Exception error) when (IsFileError(error))
        {
            return false;
        }
        finally
        {
            if (temporaryPath is not null)
            {
                try
                {
                    File.Delete(temporaryPath);
                }
                catch (Exception error) when (IsFileError(error))
                {
                    // The failed attempt's temp file is orphaned at worst; the
                    // caller already reports the save as failed.
                }
            }
        }
    }

    private static string FilePath()
    {
        // The override is used only when it is a fully qualified path; a relative value is ignored
        // and the local data folder is used.
        string? overrideDirectory = Environment.GetEnvironmentVariable("LAUNCHER_CONNECTION_DIR");
        string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string directory;
        if (overrideDirectory is not null && Path.IsPathFullyQualified(overrideDirectory))
        {
            directory = overrideDirectory;
        }
        else if (!string.IsNullOrWhiteSpace(localApplicationData) && Path.IsPathFullyQualified(localApplicationData))
        {
            directory = Path.Combine(localApplicationData, "Solvovik", "LauncherVI");
        }
        else
        {
            // Load and Save catch this as a file error, giving the defaults or a false return.
            throw new IOException("Local application data is unavailable.");
        }

        return Path.Combine(directory, "connection.json");
    }

    /// <summary>
    /// ArgumentException and NotSupportedException cover malformed paths, for example from the
    /// override variable.
    /// </summary>
    private static bool IsFileError(Exception error)
        => error is IOException or UnauthorizedAccessException or ArgumentException
           or NotSupportedException or System.Security.SecurityException;
}
