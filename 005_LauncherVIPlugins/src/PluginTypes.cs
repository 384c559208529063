using Microsoft.UI.Xaml;
using Windows.UI;

namespace LauncherVI.Plugins;

/// <summary>One command a plugin offers; the host runs <see cref="Execute"/>.</summary>
public sealed class PluginCommand
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public Action? Execute { get; init; }
}

/// <summary>A widget a plugin builds in code: a node tree once (<see cref="Body"/>) or per instance (<see cref="Render"/>).</summary>
public sealed class WidgetDescriptor
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, string>? Titles { get; init; }
    public string Glyph { get; init; } = string.Empty;
    public Func<IWidgetContext, UiNode?>? Render { get; init; }
    public UiNode? Body { get; init; }
    public double PreferredWidth { get; init; }
    public double PreferredHeight { get; init; }
}

/// <summary>A plugin widget as the host hands it to a surface.</summary>
public sealed class HostWidgetContribution
{
    public string PluginId { get; init; } = string.Empty;
    public string WidgetId { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Glyph { get; init; } = string.Empty;
    public Func<IWidgetContext, UiNode?>? Render { get; init; }
    public UiNode? Body { get; init; }
    public Action<string> ExecuteCommand { get; init; } = _ => { };
    public double PreferredWidth { get; init; }
    public double PreferredHeight { get; init; }
}

/// <summary>A host element a surface may move.</summary>
public sealed class HostMovableElement
{
    public string Id { get; init; } = string.Empty;
    public FrameworkElement? Element { get; init; }
}

/// <summary>The slot one widget instance was given.</summary>
public sealed class WidgetPlacement
{
    public string InstanceId { get; init; } = string.Empty;
    public string PluginId { get; init; } = string.Empty;
    public string WidgetId { get; init; } = string.Empty;
    public double Width { get; init; }
    public double Height { get; init; }
}

/// <summary>A node of the data tree a plugin draws with; <see cref="UiNodeRenderer"/> turns it into elements.</summary>
public sealed class UiNode
{
    public string? Kind { get; set; }
    public string? Text { get; set; }
    public string? Orientation { get; set; }
    public string? Tone { get; set; }
    public string? Weight { get; set; }
    public string? Command { get; set; }
    public string Glyph { get; set; } = string.Empty;
    public double Value { get; set; }
    public double Spacing { get; set; }
    public double FontSize { get; set; }
    public List<UiNode> Children { get; set; } = new();
}

/// <summary>The launcher's effective look, for plugins that paint their own content.</summary>
public sealed class ThemeSnapshot
{
    public string ThemePackId { get; init; } = string.Empty;
    public string ThemePackName { get; init; } = string.Empty;
    public bool IsDark { get; init; }
    public bool HighContrast { get; init; }
    public bool Rounded { get; init; }
    public string WindowStyle { get; init; } = string.Empty;
    public string Material { get; init; } = string.Empty;
    public string MotionEffects { get; init; } = string.Empty;
    public double UiScale { get; init; } = 1;
    public string AccentHex { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, Color> Palette { get; init; } = new Dictionary<string, Color>();
}

public sealed class ThemeChangedEventArgs : EventArgs
{
    public ThemeChangedEventArgs(ThemeSnapshot snapshot) => Snapshot = snapshot;
    public ThemeSnapshot Snapshot { get; }
}

public sealed class ThemePackInfo
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Author { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string AccentHex { get; init; } = string.Empty;
    public bool IsActive { get; init; }
}

public sealed class LanguageChangedEventArgs : EventArgs
{
    public LanguageChangedEventArgs(string language) => Language = language;
    public string Language { get; }
}

public sealed class RepositoryChangedEventArgs : EventArgs
{
    public RepositoryChangedEventArgs(string? repositoryId) => RepositoryId = repositoryId;
    public string? RepositoryId { get; }
}

public sealed class SaveSlotInfo
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Modified { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    public bool IsActive { get; init; }
}

public sealed class JobInfo
{
    public string Id { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public double Percent { get; init; }
}

/// <summary>Whole-system load; -1 in a field means unknown.</summary>
public readonly record struct MachineLoad(double CpuPercent, double MemoryUsed, double MemoryTotal);

/// <summary>A standalone mod a plugin contributes, as listed on the settings page.</summary>
public sealed class ModDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

/// <summary>What a mod sees of one launch. Arguments and Environment are copies of the plan's.</summary>
public sealed class ModLaunchContext
{
    public string RepositoryId { get; init; } = string.Empty;
    public string RepositoryName { get; init; } = string.Empty;
    public string RepositoryVersion { get; init; } = string.Empty;
    public string GameExecutable { get; init; } = string.Empty;
    public string GameDirectory { get; init; } = string.Empty;
    public string[] Arguments { get; init; } = Array.Empty<string>();
    public Dictionary<string, string> Environment { get; init; } = new();
    public IPluginSettings Settings { get; init; } = null!;
    public IPluginLog Log { get; init; } = null!;
}

/// <summary>What a mod adds to one launch.</summary>
public sealed class ModContribution
{
    public IReadOnlyList<string> Arguments { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, string> Environment { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<ModFileAction> Files { get; init; } = Array.Empty<ModFileAction>();
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    public bool IsEmpty => Arguments.Count == 0 && Environment.Count == 0 && Files.Count == 0 && Notes.Count == 0;
}

/// <summary>One file operation in the game folder; <see cref="RelativeTarget"/> is relative to the game directory.</summary>
public sealed class ModFileAction
{
    public ModFileActionKind Kind { get; init; }
    public string? RelativeTarget { get; init; }
    public string? SourcePath { get; init; }
    public bool Overwrite { get; init; }
}

public sealed class LaunchSessionInfo
{
    public string RepositoryId { get; init; } = string.Empty;
    public string RepositoryName { get; init; } = string.Empty;
    public string RepositoryVersion { get; init; } = string.Empty;
    public string GameExecutable { get; init; } = string.Empty;
    public int ProcessId { get; init; }
}

public sealed class GameExitInfo
{
    public string RepositoryId { get; init; } = string.Empty;
    public int ExitCode { get; init; }
    public TimeSpan Duration { get; init; }
}

/// <summary>One filter of a file dialog, e.g. ("Theme packs", ["*.vitheme"]).</summary>
public sealed record FilePickerFilter(string Label, IReadOnlyList<string> Patterns);

/// <summary>Rank badges drawn the launcher's way.</summary>
public interface IRankBadgeService
{
    FrameworkElement? Create(string rankId, string? colorId, double fontSize);
}

/// <summary>A surface a plugin draws on the launcher's stage.</summary>
public interface ISurfaceProvider
{
    FrameworkElement? CreateSurface(ISurfaceContext context);
}
