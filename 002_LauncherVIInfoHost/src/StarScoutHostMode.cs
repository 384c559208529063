namespace LauncherVI.InfoHost;

/// <summary>How the host feeds the Star Scout report window: not at all (a notice), from a scripted demo, or from JSON lines on stdin.</summary>
internal enum StarScoutHostMode
{
    None,
    Demo,
    Stdin
}
