using Windows.Media.Core;
using Windows.Media.Playback;

namespace LauncherVI;

/// <summary>
/// Plays a theme pack's button sounds. One MediaPlayer is kept per sound file, so a repeated
/// sound restarts instead of stacking. Preload may run on a worker thread.
/// </summary>
internal sealed class LauncherThemeSoundPlayer : IDisposable
{
    private readonly object _gate = new();
    private readonly Dictionary<string, MediaPlayer> _players = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    /// <summary>
    /// Plays the sound <paramref name="actionId"/> of <paramref name="profileId"/>. False when the
    /// pack has no such sound, its file is gone, or playback fails.
    /// </summary>
    internal bool Play(LauncherThemePack? pack, string profileId, string actionId)
    {
        if (pack is null || FindSound(pack, profileId, actionId) is not { } sound)
            return false;
        try
        {
            if (GetPlayer(pack, sound) is not { } player)
                return false;
            player.PlaybackSession.Position = TimeSpan.Zero;
            player.Play();
            return true;
        }
        catch (Exception error) when (IsPlaybackError(error))
        {
            return false;
        }
    }

    /// <summary>Opens every sound of one profile so the first press plays without delay.</summary>
    internal void Preload(LauncherThemePack pack, string profileId)
    {
        foreach (var sound in pack.ButtonSounds)
        {
            if (!string.Equals(sound.ProfileId, profileId, StringComparison.Ordinal))
                continue;
            try
            {
                GetPlayer(pack, sound);
            }
            catch (Exception error) when (IsPlaybackError(error))
            {
            }
        }
    }

    private static LauncherThemeSound? FindSound(LauncherThemePack pack, string profileId, string actionId) =>
        pack.ButtonSounds.FirstOrDefault(sound =>
            string.Equals(sound.ProfileId, profileId, StringComparison.Ordinal)
            && string.Equals(sound.Id, actionId, StringComparison.Ordinal));

    private MediaPlayer? GetPlayer(LauncherThemePack pack, LauncherThemeSound sound)
    {
        var path = Path.GetFullPath(Path.Combine(
            pack.RootPath,
            sound.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
        lock (_gate)
        {
            if (_disposed || !File.Exists(path))
                return null;
            if (_players.TryGetValue(path, out var existing))
                return existing;
            var player = new MediaPlayer
            {
                AutoPlay = false,
                AudioCategory = MediaPlayerAudioCategory.SoundEffects,
            };
            player.CommandManager.IsEnabled = false;
            player.Source = MediaSource.CreateFromUri(new Uri(path, UriKind.Absolute));
            _players[path] = player;
            return player;
        }
    }

    private static bool IsPlaybackError(Exception error) =>
        error is InvalidOperationException or IOException or UnauthorizedAccessException
            or System.Runtime.InteropServices.COMException or ArgumentException;

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            foreach (var player in _players.Values)
            {
                try { player.Dispose(); }
                catch (Exception error) when (IsPlaybackError(error)) { }
            }
            _players.Clear();
        }
    }
}
