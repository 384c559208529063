/*
 * Plain data types that carry launch detection from parsing to the final profile. HelpPositional,
 * HelpOption, HelpCommand and HelpGrammar hold what LauncherProfile.ParseHelp reads from a
 * program's help text. LaunchShape, PreloadShape and WrapperScript hold the argument templates and
 * script choice derived from that grammar. LaunchProfile gathers the result of one DetectAsync
 * run. The helper types use init-only properties set once by the parser, while LaunchProfile has
 * public setters because DetectAsync fills it step by step.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LauncherVI.Engine;

internal sealed class HelpPositional
{
    internal string Name { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to true; ParsePositionals sets it false only for a token wrapped in square
    /// brackets, such as "[FILE]".
    /// </summary>
    internal bool Required { get; init; } = true;
    /// <summary>
    /// Set when the token ends in "...", so "[FILE]..." is optional and variadic.
    /// </summary>
    internal bool Variadic { get; init; }
}

internal sealed class HelpOption
{
    internal string Flag { get; init; } = string.Empty;
    /// <summary>
    /// The upper-case name inside angle brackets after the flag, e.g. "--jobs &lt;N&gt;" gives "N";
    /// empty for plain switches.
    /// </summary>
    internal string Value { get; init; } = string.Empty;
    internal string About { get; init; } = string.Empty;
    /// <summary>
    /// Split from a "[possible values: a, b]" annotation on commas, with blanks dropped;
    /// DeriveSeriesArgs checks it for "series-s".
    /// </summary>
    internal List<string> Values { get; init; } = [];
    internal string Default { get; init; } = string.Empty;
}

internal sealed class HelpCommand
{
    internal string Name { get; init; } = string.Empty;
    internal string About { get; init; } = string.Empty;
    internal List<HelpPositional> Positionals { get; init; } = [];
    internal List<HelpOption> Options { get; init; } = [];
    /// <summary>
    /// Copies HelpGrammar.Ok, so it is true only when a usage form was recognised in the sub-help
    /// text.
    /// </summary>
    internal bool Ok { get; init; }
}

internal sealed class HelpGrammar
{
    internal string Program { get; init; } = string.Empty;
    internal List<HelpPositional> Positionals { get; init; } = [];
    internal List<HelpOption> Options { get; init; } = [];
    internal List<HelpCommand> Commands { get; init; } = [];
    /// <summary>
    /// The bare lower-case word right after the program name on a one-line Usage; null when there
    /// is none.
    /// </summary>
    internal string? Subcommand { get; init; }
    internal bool Ok { get; init; }
}

internal sealed class LaunchShape
{
    internal List<string> Args { get; init; } = [];
    internal string Command { get; init; } = string.Empty;
    /// <summary>
    /// Ranks competing shapes in DeriveLaunchArgs, where the highest score wins.
    /// </summary>
    internal int Score { get; init; }
    /// <summary>
    /// Count of required positionals that do not name the title; DetectAsync treats the command
    /// line as directly usable only when this is zero.
    /// </summary>
    internal int Unfillable { get; init; }
}

internal sealed class PreloadShape
{
    internal List<string> ArgsTemplate { get; init; } = [];
    internal string Mode { get; init; } = string.Empty;
    internal string Note { get; init; } = string.Empty;
}

internal sealed class WrapperScript
{
    internal string Relative { get; init; } = string.Empty;
    internal string Absolute { get; init; } = string.Empty;
    internal string Name { get; init; } = string.Empty;
    /// <summary>
    /// Sum of the signals found by PickWrapper; DetectAsync accepts an unguarded wrapper only at 35
    /// or more.
    /// </summary>
    internal int Score { get; init; }
    internal List<string> Args { get; init; } = [];
}

internal sealed class LaunchProfile
{
    /// <summary>
    /// New profiles start at CurrentVersion, so every fresh detection carries the current schema
    /// number.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;
    /// <summary>
    /// Between 0 and 1: DetectAsync caps its score at 100 and divides by 100.
    /// </summary>
    public double Confidence { get; set; }
    public bool Guarded { get; set; }
    public bool Manual { get; set; }
    public string Repo { get; set; } = string.Empty;
    public string PortDir { get; set; } = string.Empty;
    public string ProbedAt { get; set; } = string.Empty;
    public List<string> Evidence { get; set; } = [];
    public string Entry { get; set; } = string.Empty;
    public string ProbeTarget { get; set; } = string.Empty;
    public AdapterLaunch? Launch { get; set; }
    public AdapterPreload? Preload { get; set; }
    public string ScriptEntry { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public List<string> Commands { get; set; } = [];
    public List<string> Flags { get; set; } = [];
    public List<string> EnvNames { get; set; } = [];
    /// <summary>
    /// Keys compare ordinally, so names that differ only in case are separate entries.
    /// </summary>
    public Dictionary<string, string> Env { get; set; } = new(StringComparer.Ordinal);
    public List<string> WrapperArgs { get; set; } = [];

    internal const int CurrentVersion = 3;
}
