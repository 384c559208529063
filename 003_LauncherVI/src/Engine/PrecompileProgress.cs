namespace LauncherVI.Engine;

/// <summary>着色器预编译的一次进度。</summary>
internal readonly record struct PrecompileProgress(
    double Percent,
    int Current,
    int Total,
    string Note,
    int Shaders = 0,
    int Pipelines = 0,
    int PipelineTotal = 0,
    int? MinutesLeft = null);
