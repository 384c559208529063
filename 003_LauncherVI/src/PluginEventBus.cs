using LauncherVI.Engine;
using LauncherVI.Plugins;

namespace LauncherVI;

/// <summary>Launcher changes pushed to plugins. Each handler runs on its own guard, so one throwing plugin
/// does not keep the others from hearing about it.</summary>
internal sealed class PluginEventBus : ILauncherEvents
{
    public event EventHandler<LanguageChangedEventArgs>? LanguageChanged;
    public event EventHandler<RepositoryChangedEventArgs>? RepositoryChanged;

    internal void RaiseLanguageChanged(string language)
        => Raise(LanguageChanged, new LanguageChangedEventArgs(language ?? string.Empty));

    internal void RaiseRepositoryChanged(string? repositoryId)
        => Raise(RepositoryChanged, new RepositoryChangedEventArgs(repositoryId));

    private void Raise<T>(EventHandler<T>? handler, T args)
    {
        if (handler is null)
        {
            return;
        }
        foreach (EventHandler<T> single in handler.GetInvocationList())
        {
            try
            {
                single(this, args);
            }
            catch (Exception error)
            {
                LauncherLog.Write("plugins", $"{typeof(T).Name} 回调失败：{error.Message}");
            }
        }
    }
}
