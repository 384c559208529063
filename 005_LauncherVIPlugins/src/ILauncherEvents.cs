namespace LauncherVI.Plugins;

/// <summary>Changes a plugin can react to instead of polling: UI language, and the repository selection.</summary>
public interface ILauncherEvents
{
    /// <summary>
    /// Subscribe here instead of polling ILauncherInfo.Language or SelectedRepository.
    /// </summary>
    event EventHandler<LanguageChangedEventArgs>? LanguageChanged;
    event EventHandler<RepositoryChangedEventArgs>? RepositoryChanged;
}
