namespace LauncherVI.Plugins;

/// <summary>Plugin-owned files. Paths are relative to the plugin's data directory.</summary>
public interface IStorageService
{
    string Directory { get; }

    /// <summary>
    /// Turns a path relative to Directory into a full path.
    /// </summary>
    string Resolve(string relativePath);
    /// <summary>
    /// False reports failure, and text is only meaningful when the result is true.
    /// </summary>
    bool TryReadText(string relativePath, out string text);
    bool TryWriteText(string relativePath, string text);
    bool TryDelete(string relativePath);
    bool Exists(string relativePath);
}
