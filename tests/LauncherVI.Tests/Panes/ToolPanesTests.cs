/*
 * Covers the engine code behind the tool panes: the disk scan for a game install, reading and
 * running the shader precompile tool, building a local repository's launch command, and reading
 * the game folder from victory.toml. Most tests write under the data folder in the shared
 * collection. The scan test instead creates a uniquely named folder under a drive root or /tmp and
 * deletes it in finally. The precompile run uses small shell scripts as the tool, so it returns
 * early on Windows.
 */
using LauncherVI.Engine;
using LauncherVI.Tests.Engine;
using Xunit;

namespace LauncherVI.Tests.Panes;

[Collection("Engine data dir")]
public sealed class ToolPanesTests
{
    [Fact]
    public void ScanFindsAMadeUpInstallTwoLevelsBelowADriveRoot()
    {
        // The pane scans drive roots two levels deep, so the install sits at <root>/<folder>/<install>.
        var top = OperatingSystem.IsWindows() ? Path.GetPathRoot(Path.GetTempPath())! : "/tmp";
        // A GUID in the name keeps runs from colliding and from finding a folder left by another
        // run.
        var install = Path.Combine(top, "launchervi-scan-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(install);
        try
        {
            File.WriteAllText(Path.Combine(install, LauncherScan.GameExeName), "x");
            // Scans two levels deep with a 20-second limit; the found list must contain the new
            // folder.
            var result = LauncherScan.FindGameDirs(2, 6000, TimeSpan.FromSeconds(20), null, CancellationToken.None);
            Assert.Contains(install, result.Found);
        }
        finally { Directory.Delete(install, true); }
    }

    /// <summary>
    /// Traced from the cases: "file 3 of 12" gives 3/12 = 25; a stated byte percentage (62.5) wins
    /// over the file count; "step 4 / 4" gives 75, not 100; and "all made" gives 100.
    /// </summary>
    [Theory]
    [InlineData("[info] file 3 of 12 (25%, 62.5% of bytes)", 62.5)]
    [InlineData("compiled file 3 of 12", 25)]
    [InlineData("prepare step 4 / 4", 75)]
    [InlineData("host pipelines: all made", 100)]
    public void PrecompileProgressIsReadFromToolOutput(string line, double percent)
        => Assert.Equal(percent, LauncherPrecompileParsing.ParseProgress(line)!.Value.Percent);

    [Fact]
    public void UnknownOutputHasNoProgress()
        => Assert.Null(LauncherPrecompileParsing.ParseProgress("loading textures"));

    private static string Script(string dir, string body)
    {
        var path = Path.Combine(dir, "precompile.sh");
        // The shebang line lets the script run directly as the tool's executable.
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // SetUnixFileMode adds the execute bit and is not supported on Windows, which is why only
        // the Unix-only test calls Script.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public async Task PrecompileRunsTheToolAndReportsItsOutcome()
    {
        if (OperatingSystem.IsWindows()) return;
        var root = EngineDataDir.Use();
        // The job is started for owner/port, so ForRepo can be checked after the run.
        var job = LauncherRuntime.Jobs.Start("precompile", "owner/port", "owner/port");
        var plan = new PrecompilePlan
        {
            Exe = Script(root, "echo \"$1\"; echo 'file 1 of 2'; echo 'file 2 of 2'; exit 0"),
            Args = ["--cache"],
            Workdir = root,
            CacheDir = Path.Combine(root, "cache")
        };
        var reports = new List<PrecompileProgress>();
        // SyncProgress reports inline instead of posting like Progress<T>, so every report is
        // already in the list when the await returns.
        var (success, _, cacheDir, exitCode) = await LauncherPrecompile.RunPlanAsync(job, plan, CancellationToken.None, new SyncProgress(reports.Add));
        Assert.True(success);
        Assert.Equal(0, exitCode);
        Assert.Equal(plan.CacheDir, cacheDir);
        // "file 2 of 2" from the script must come through as 100 percent.
        Assert.Contains(reports, report => report.Percent == 100);
        // The job must still be the one registered for the repository after the run ends.
        Assert.Same(job, LauncherRuntime.Jobs.ForRepo("owner/port"));

        // This script writes to stderr and exits with code 3.
        var failing = new PrecompilePlan { Exe = Script(root, "echo 'error: out of memory' >&2; exit 3"), Workdir = root, CacheDir = plan.CacheDir };
        var (failed, message, _, code) = await LauncherPrecompile.RunPlanAsync(job, failing, CancellationToken.None);
        // The first element is the success flag, so false is expected; the message must carry the
        // stderr text.
        Assert.False(failed);
        Assert.Equal(3, code);
        Assert.Contains("out of memory", message);
    }

    private sealed class SyncProgress(Action<PrecompileProgress> report) : IProgress<PrecompileProgress>
    {
        public void Report(PrecompileProgress value) => report(value);
    }

    [Fact]
    public void LocalRepositoryPreviewExpandsArgumentsAndKeepsTheUsersEnvironment()
    {
        var root = EngineDataDir.Use();
        var exe = Path.Combine(root, "local", "runner.exe");
        var settings = LauncherRuntime.Settings;
        // Res is set to 2160 to show that pass-through does not replace the explicit --res=1080
        // argument.
        settings.Params.Res = "2160";
        // As LaunchParamsPane.UpdatePreview builds the "@local" preview with pass-through on.
        var (args, env) = LauncherLocalRepository.BuildEffectiveLaunch(
            exe, ["--game", "{gameExe}", "--res=1080"], Path.Combine(root, "game"), Path.Combine(root, "game", "game.exe"),
            new Dictionary<string, string> { ["DXVK_HUD"] = "fps" }, LauncherLaunch.BuildLocalPassThrough(settings.Params));

        // {gameExe} is replaced with the game executable path, and the first three arguments keep
        // their order.
        Assert.Equal(["--game", Path.Combine(root, "game", "game.exe"), "--res=1080"], args.Take(3));
        Assert.DoesNotContain("2160", args);
        // --dlss is added from settings.Params by the pass-through.
        Assert.Contains("--dlss", args);
        // The user's DXVK_HUD value survives into the environment.
        Assert.Equal("fps", env["DXVK_HUD"]);
    }

    [Fact]
    public void LocalRepositoryReadsALaunchFileWithAByteOrderMarkAndAStartLineWithATitle()
    {
        var dir = EngineDataDir.Use();
        var exe = Path.Combine(dir, "game.exe");
        File.WriteAllText(exe, "x");
        // UTF8Encoding(true) writes a byte order mark in front of the JSON, which the reader must
        // skip.
        File.WriteAllText(Path.Combine(dir, "launch.json"), "{\"args\":[\"-windowed\"]}", new System.Text.UTF8Encoding(true));
        var script = Path.Combine(dir, "run.cmd");
        // The quoted text after start is the window title, so the executable is game.exe next to
        // the script and -windowed is its argument.
        File.WriteAllText(script, "start \"My Game\" game.exe -windowed\r\n");

        Assert.True(LauncherLocalRepository.TryDetectArguments(exe, out var detected, out _));
        Assert.Equal(["-windowed"], detected);
        // The error out value is used as the assertion message.
        Assert.True(LauncherLocalRepository.TryReadBatchScript(script, "", out var executable, out var arguments, out _, out var error), error);
        Assert.Equal(exe, executable);
        Assert.Equal(["-windowed"], arguments);
    }

    [Fact]
    public void VictoryTomlKeepsAnApostropheInADoubleQuotedGameDir()
    {
        var dir = EngineDataDir.Use();
        // A TOML double-quoted string may contain an apostrophe as-is, so the path must be read
        // whole.
        var game = Directory.CreateDirectory(Path.Combine(dir, "Bob's Games")).FullName;
        File.WriteAllText(Path.Combine(dir, "victory.toml"), $"game_dir = \"{game}\"\n");

        Assert.Equal(game, LauncherScan.ReadVictoryToml(dir));
    }
}
