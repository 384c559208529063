using System.Text.Json.Serialization;

namespace LauncherVI;

/// <summary>
/// A validated, installed theme pack. Every relative path is relative to <see cref="RootPath"/>
/// and uses '/' separators. Instances are compared by reference.
/// </summary>
internal sealed class LauncherThemePack
{
    internal LauncherThemePack(
        string id,
        string displayName,
        string gameVariant,
        string? danmakuColorId,
        string? danmakuAccent,
        LauncherThemeLoadingTextLayout loadingTextLayout,
        int frameDurationMilliseconds,
        string? launcherIntroVideo,
        string? launcherIntroAudio,
        IReadOnlyList<string> gameLaunchAudioTracks,
        IReadOnlyList<string> launcherIntroFrames,
        IReadOnlyList<string> optionalFiles,
        IReadOnlyList<string> gameLaunchIntroFrames,
        IReadOnlyList<string> gameLaunchLoopFrames,
        IReadOnlyList<LauncherThemeSound> buttonSounds,
        string rootPath)
    {
        Id = id;
        DisplayName = displayName;
        GameVariant = gameVariant;
        DanmakuColorId = danmakuColorId;
        DanmakuAccent = danmakuAccent;
        LoadingTextLayout = loadingTextLayout;
        FrameDurationMilliseconds = frameDurationMilliseconds;
        LauncherIntroVideo = launcherIntroVideo;
        LauncherIntroAudio = launcherIntroAudio;
        GameLaunchAudioTracks = gameLaunchAudioTracks;
        LauncherIntroFrames = launcherIntroFrames;
        OptionalFiles = optionalFiles;
        GameLaunchIntroFrames = gameLaunchIntroFrames;
        GameLaunchLoopFrames = gameLaunchLoopFrames;
        ButtonSounds = buttonSounds;
        RootPath = rootPath;
    }

    internal string Id { get; }
    internal string DisplayName { get; }
    internal string GameVariant { get; }
    internal string? DanmakuColorId { get; }
    internal string? DanmakuAccent { get; }
    internal LauncherThemeLoadingTextLayout LoadingTextLayout { get; }
    internal int FrameDurationMilliseconds { get; }
    internal string? LauncherIntroVideo { get; }
    internal string? LauncherIntroAudio { get; }
    internal IReadOnlyList<string> GameLaunchAudioTracks { get; }
    internal IReadOnlyList<string> LauncherIntroFrames { get; }
    internal IReadOnlyList<string> OptionalFiles { get; }
    internal IReadOnlyList<string> GameLaunchIntroFrames { get; }
    internal IReadOnlyList<string> GameLaunchLoopFrames { get; }
    internal IReadOnlyList<LauncherThemeSound> ButtonSounds { get; }
    internal string RootPath { get; }

    /// <summary>
    /// True when the pack lists its variant's scene timeline (the Scaleform index for "vi"), the
    /// same files the store's validation accepts as a layered scene.
    /// </summary>
    internal bool SupportsLayeredScenePlayback =>
        (GameVariant switch
        {
            "iv" or "v-new" or "ol" => "media/timeline.json",
            "v" or "v-legacy" => "media/startup-scenes.json",
            "vi" => "media/scenes-v2/index.json",
            _ => null,
        }) is { } timeline && OptionalFiles.Contains(timeline, StringComparer.Ordinal);
}

/// <summary>
/// The theme.json document. Parsed with strict options, so every member is named exactly as it
/// appears in the file.
/// </summary>
internal sealed class LauncherThemeManifest
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; }
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = string.Empty;
    [JsonPropertyName("gameVariant")] public string? GameVariant { get; set; }
    [JsonPropertyName("danmakuColorId")] public string? DanmakuColorId { get; set; }
    [JsonPropertyName("danmakuAccent")] public string? DanmakuAccent { get; set; }
    [JsonPropertyName("loadingTextLayout")] public string? LoadingTextLayout { get; set; }
    [JsonPropertyName("frameDurationMilliseconds")] public int FrameDurationMilliseconds { get; set; }
    [JsonPropertyName("optionalFiles")] public List<string>? OptionalFiles { get; set; }
    [JsonPropertyName("launcherIntroFrames")] public List<string>? LauncherIntroFrames { get; set; }
    [JsonPropertyName("launcherIntroVideo")] public string? LauncherIntroVideo { get; set; }
    [JsonPropertyName("launcherIntroAudio")] public string? LauncherIntroAudio { get; set; }
    [JsonPropertyName("gameLaunchAudioTracks")] public List<string>? GameLaunchAudioTracks { get; set; }
    [JsonPropertyName("gameLaunchIntroFrames")] public List<string>? GameLaunchIntroFrames { get; set; }
    [JsonPropertyName("gameLaunchLoopFrames")] public List<string>? GameLaunchLoopFrames { get; set; }
    [JsonPropertyName("buttonSounds")] public List<LauncherThemeSoundManifest>? ButtonSounds { get; set; }
}

/// <summary>One entry of theme.json's buttonSounds.</summary>
internal sealed class LauncherThemeSoundManifest
{
    [JsonPropertyName("profileId")] public string ProfileId { get; set; } = string.Empty;
    [JsonPropertyName("profileLabel")] public string ProfileLabel { get; set; } = string.Empty;
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("label")] public string Label { get; set; } = string.Empty;
    [JsonPropertyName("file")] public string File { get; set; } = string.Empty;
}

/// <summary>A validated button sound; the path is relative to the pack root.</summary>
internal sealed record LauncherThemeSound(
    string ProfileId,
    string ProfileLabel,
    string Id,
    string Label,
    string RelativePath);

/// <summary>How the loading screen words its status line (theme.json "IV", "V" or "VI").</summary>
internal enum LauncherThemeLoadingTextLayout
{
    Iv,
    V,
    Vi,
}

/// <summary>What the settings page asks to preview.</summary>
internal enum LauncherThemePreviewKind
{
    LauncherIntro,
    GameLoading,
    // MainWindow compares against this name for the launcher intro.
    Launcher = LauncherIntro,
}

/// <summary>Why a catalogue download failed.</summary>
internal enum LauncherThemeDownloadFailure
{
    Network,
    Storage,
    SizeMismatch,
    HashMismatch,
}
