namespace LauncherVI.Plugins;

/// <summary>Processor, OS and load readings.</summary>
public interface ISystemService
{
    /// <summary>
    /// These are fixed facts; ReadLoad gives the changing readings.
    /// </summary>
    int ProcessorCount { get; }
    string OsVersion { get; }

    /// <summary>Whole-system CPU load and physical memory.</summary>
    MachineLoad ReadLoad();
}
