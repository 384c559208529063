/*
 * Tests how launching turns settings and an adapter into a launch plan, fails a job at the
 * game-path check, explains exit codes and crash logs, detects a port's profile and runs a tracked
 * process. Each test that writes files calls EngineDataDir.Use first. The job tests start their
 * jobs on the shared LauncherRuntime.Jobs, so the class joins the non-parallel collection.
 */
using LauncherVI.Engine;
using LauncherVI.Tests.Engine;
using Xunit;

namespace LauncherVI.Tests.MainWindow;

[Collection("Engine data dir")]
public sealed class LaunchTests
{
    [Fact]
    public void LaunchPlanForAnInstalledBuildFillsArgumentsEnvironmentAndPlaceholders()
    {
        var dir = EngineDataDir.Use();
        var portDir = Directory.CreateDirectory(Path.Combine(dir, "ports", "demo")).FullName;
        File.WriteAllText(Path.Combine(portDir, "port.exe"), "x");
        var settings = LauncherSettingsStore.Load();
        settings.GameDir = Path.Combine(dir, "game");
        // BuildLaunch later reads the object returned here, since the set and the argument added
        // below appear in the plan.
        var parameters = settings.EffectiveParamsFor("owner/demo");
        parameters.ExtraSets.Add(new LaunchSetEntry { Name = "FAST_BOOT", Value = "1", Enabled = true });
        parameters.ExtraArgs.Add("--log={gameDir}");
        var adapter = new LauncherAdapter
        {
            Repo = "owner/demo",
            Env = { ["PORT_HOME"] = "{portDir}" },
            Launch = new AdapterLaunch
            {
                Exe = "port.exe",
                ArgsTemplate = [new LaunchTemplateItem { Literal = "{gameExe}" }],
                AlwaysArgs = [new LaunchTemplateItem { Literal = "--fps={fps}" }],
                SupportsSet = false,
                CacheEnvKeys = ["SHADER_CACHE"],
            },
        };
        var installed = new InstalledPort { Repo = "owner/demo", PortDir = portDir, Exe = "port.exe", Version = "1.0" };
        var gameExe = Path.Combine(settings.GameDir, "game_scarlett_master.exe");

        // The last argument is the cache path, which fills each CacheEnvKeys variable.
        var plan = LauncherLaunch.BuildLaunch(adapter, settings, installed, gameExe, "/cache/demo");

        Assert.NotNull(plan);
        Assert.Equal(Path.Combine(portDir, "port.exe"), plan.Exe);
        Assert.Equal(portDir, plan.Workdir);
        // Arguments come in order: the template with {gameExe} replaced, then the always-present
        // --fps taken from the effective parameters, then extra arguments with {gameDir} filled in
        // from settings.
        Assert.Equal([gameExe, "--fps=" + parameters.Fps, "--log=" + settings.GameDir], plan.Args);
        Assert.Equal(portDir, plan.Env["PORT_HOME"]);
        Assert.Equal("/cache/demo", plan.Env["SHADER_CACHE"]);
        // The port takes no --set switch, so the set travels as an environment variable.
        Assert.Equal("1", plan.Env["FAST_BOOT"]);
        Assert.Contains(plan.Notes, note => note.Contains("FAST_BOOT"));
    }

    [Fact]
    public void LaunchStoppedByTheGamePathPreflightEndsItsJobFailed()
    {
        EngineDataDir.Use();
        var job = LauncherRuntime.Jobs.Start("launch", "启动游戏", "owner/demo");

        // The game directory is unset, as PreflightGamePathAsync finds it.
        global::LauncherVI.MainWindow.FailGamePathPreflight(job, LauncherRuntime.Settings);

        Assert.Equal(LauncherJobState.Failed, job.Snapshot().State);
        // The job ends Failed and carries the unset-game-directory message as its error.
        Assert.Equal("未设置游戏目录", job.Snapshot().Error);
    }

    [Fact]
    public void ExitCodeAndCrashLogOfAMadeUpCrashAreDescribed()
    {
        var dir = EngineDataDir.Use();
        var gameData = Directory.CreateDirectory(Path.Combine(dir, "gamedata", "0A1B2C3D")).FullName;
        var started = DateTime.Now;
        var unix = DateTimeOffset.Now.ToUnixTimeSeconds();
        // Two records, one an hour before the start and one at the current time, so the scan has
        // to choose by time.
        File.WriteAllText(Path.Combine(gameData, "crashes.log"),
            $"unix time {unix - 3600}, process 7\nunhandled exception 0xc0000094 at old.dll+0x10\n"
            + $"unix time {unix}, process 8\nunhandled exception 0xc0000005 at game.exe+0x1234\n  #0 game!World::Tick\n");
        // The scan looks for the log under the GAME_DATA_DIR variable in the plan's environment.
        var plan = new LaunchPlan { Exe = "port.exe", Env = { ["GAME_DATA_DIR"] = Path.Combine(dir, "gamedata") } };

        // The signed code -1073741819 read as unsigned is 0xC0000005, which counts as a crash;
        // 12345 does not, and it gets a generic title built from the number.
        var access = LauncherLaunch.DescribeExitCode(-1073741819);
        var unknown = LauncherLaunch.DescribeExitCode(12345);
        var crash = LauncherLaunch.ScanGameCrashLog(plan, started);

        Assert.Equal(0xC0000005u, access.Code);
        Assert.True(access.IsCrash);
        Assert.False(unknown.IsCrash);
        Assert.Equal("代码 12345", unknown.Title);
        Assert.NotNull(crash);
        Assert.Equal("crashes.log", crash.Name);
        // Only the record written after the start counts.
        Assert.Contains("0xc0000005", crash.Exception);
        Assert.Contains("World::Tick", crash.Frame);
    }

    [Fact]
    public void AScriptThatOnlyChecksForAMissingArgumentStillTakesTheGame()
    {
        // The script jumps away when the first argument is empty but otherwise passes it to the
        // engine, and that still counts as taking the game.
        var taken = LauncherProfile.ScriptTakesGameArg("@echo off\r\nif \"%~1\"==\"\" goto build\r\nengine.exe \"%~1\"\r\n");

        Assert.NotNull(taken);
    }

    [Fact]
    public async Task ProfileDetectionAndTrackedStartUseAStandInPortProgram()
    {
        // The port here is a shell script marked executable with Unix file modes, which only runs
        // this way outside Windows.
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        var dir = EngineDataDir.Use();
        var portDir = Directory.CreateDirectory(Path.Combine(dir, "ports", "standin")).FullName;
        var exe = Path.Combine(portDir, "port.exe");
        // The script answers --help with a usage line; otherwise it echoes its first argument and
        // PORT_MODE to stdout, writes a progress line to stderr and exits with 3.
        File.WriteAllText(exe,
            "#!/bin/sh\n"
            + "if [ \"$1\" = \"--help\" ]; then echo 'Usage: port.exe run <game.exe> [--fullscreen]'; exit 0; fi\n"
            + "echo \"start $1 mode=$PORT_MODE\"\necho 'compiling shaders 3/10' 1>&2\nexit 3\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var profile = await LauncherProfile.DetectAsync(portDir, "port.exe", null, "owner/standin");
        var store = new LauncherProfileStore(Path.Combine(dir, "profiles.json"));
        // Nothing is stored yet, so the profile is not fresh; after Set it is fresh for the same
        // folder.
        Assert.False(store.IsFresh("owner/standin", portDir));
        store.Set("owner/standin", profile);

        Assert.Equal("port.exe", profile.Entry);
        Assert.True(store.IsFresh("owner/standin", portDir));

        var job = LauncherRuntime.Jobs.Start("launch", "启动游戏", "owner/standin");
        // Lines from both output streams go through the callback into the job log, as the last
        // asserts check.
        using var process = LauncherExe.StartTracked(exe, ["game.exe"], portDir,
            new Dictionary<string, string> { ["PORT_MODE"] = "test" }, line => job.Log(line, "info"));
        await process.WaitForExitAsync();
        process.WaitForExit();

        Assert.Equal(3, process.ExitCode);
        var lines = job.Snapshot().Logs.Select(entry => entry.Text).ToList();
        Assert.Contains("start game.exe mode=test", lines);
        Assert.Contains("compiling shaders 3/10", lines);
    }
}
