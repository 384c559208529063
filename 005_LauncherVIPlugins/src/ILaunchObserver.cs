/*
 * Three game-session callbacks: launching and started take LaunchSessionInfo, while exit takes
 * GameExitInfo.
 */
namespace LauncherVI.Plugins;

/// <summary>Launch and exit signals.</summary>
public interface ILaunchObserver
{
    void OnGameLaunching(LaunchSessionInfo session);
    void OnGameStarted(LaunchSessionInfo session);

    void OnGameExited(GameExitInfo session);
}
