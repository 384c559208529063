/*
 * Three log levels; only Error can carry an optional exception.
 */
namespace LauncherVI.Plugins;

/// <summary>Per-plugin log.</summary>
public interface IPluginLog
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? error = null);
}
