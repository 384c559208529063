namespace LauncherVI;

/// <summary>A source of community FPS figures for a repository on a given graphics card.</summary>
internal interface IFpsEstimateSource
{
    RepoFpsEstimate? TryEstimate(string? selectedRepo, string? gpuName);
}
