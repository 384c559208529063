/*
 * Checks the engine's file and process foundations: settings recovery, path containment, log
 * sessions, job states, reading a PE subsystem, series-s argument handling and runtime start.
 * Tests that touch the data directory first call EngineDataDir.Use. It points the data and
 * connection environment variables at a fresh temporary folder and resets the cached paths and
 * settings. That state is process-wide, so the collection disables parallel runs.
 */
using LauncherVI.Engine;
using Xunit;

namespace LauncherVI.Tests.Engine;

/// <summary>Engine tests share process-wide state (the data directory), so they run one at a time.</summary>
[CollectionDefinition("Engine data dir", DisableParallelization = true)]
public sealed class EngineDataDirCollection
{
}

/// <summary>Points the launcher's data directory (LAUNCHER_DATA_DIR) at a fresh temporary folder.</summary>
internal static class EngineDataDir
{
    /// <summary>
    /// The environment variables are set before LauncherPaths.Reset and
    /// LauncherSettingsStore.Reload, so both pick up the new folder.
    /// </summary>
    internal static string Use()
    {
        // A new GUID on each call keeps every test's files apart.
        var dir = Path.Combine(Path.GetTempPath(), "launchervi-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("LAUNCHER_DATA_DIR", dir);
        Environment.SetEnvironmentVariable("LAUNCHER_CONNECTION_DIR", dir);
        LauncherPaths.Reset();
        LauncherSettingsStore.Reload();
        return dir;
    }
}

[Collection("Engine data dir")]
public sealed class EngineFoundationTests
{
    [Fact]
    public void CorruptSettingsFileIsMovedAsideAndDefaultsLoad()
    {
        var dir = EngineDataDir.Use();
        // Unparseable JSON must not make Load throw.
        File.WriteAllText(LauncherPaths.SettingsFile, "{ not json");

        var settings = LauncherSettingsStore.Load();

        Assert.NotNull(settings);
        Assert.Equal(string.Empty, settings.GameDir);
        Assert.False(File.Exists(LauncherPaths.SettingsFile));
        // The bad file is renamed with a corrupt- suffix rather than deleted, so exactly one such
        // file remains.
        Assert.Single(Directory.GetFiles(dir, "settings.json.corrupt-*"));
    }

    [Fact]
    public void TryResolveFileInsideRefusesAnEscape()
    {
        var dir = EngineDataDir.Use();
        var root = Directory.CreateDirectory(Path.Combine(dir, "port")).FullName;
        File.WriteAllText(Path.Combine(root, "game.exe"), "x");
        File.WriteAllText(Path.Combine(dir, "outside.exe"), "x");

        Assert.True(LauncherPaths.TryResolveFileInside(root, "game.exe", out var inside));
        Assert.Equal(Path.Combine(root, "game.exe"), inside);
        // A relative ../ path and an absolute path to a file outside the root are both refused,
        // even though the file exists.
        Assert.False(LauncherPaths.TryResolveFileInside(root, "../outside.exe", out _));
        Assert.False(LauncherPaths.TryResolveFileInside(root, Path.Combine(dir, "outside.exe"), out _));
    }

    [Fact]
    public void LogSessionsSplitPreviousRunFromCurrentRun()
    {
        EngineDataDir.Use();
        Directory.CreateDirectory(LauncherPaths.LogDir);
        // What an earlier launcher run left behind.
        File.WriteAllText(LauncherPaths.LogFile, "==== session 2026-01-01T00:00:00.0000000Z pid=1\n2026-01-01 00:00:00.000 INFO [old] earlier run\n");

        // The earlier session in the file has a header line and one entry; these two writes form
        // the current session.
        LauncherLog.Write("new", "this run");
        LauncherLog.Warn("new", "careful");
        var sessions = LauncherLog.ReadSessions(50, 64 * 1024);

        // The previous session's start time comes from its header line and is read as UTC.
        Assert.Equal(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), sessions.Previous.At.ToUniversalTime());
        Assert.Equal(["2026-01-01 00:00:00.000 INFO [old] earlier run"], sessions.Previous.Lines);
        Assert.Equal(2, sessions.Current.Lines.Count);
        Assert.True(LauncherLog.TryParseLevel(sessions.Current.Lines[1], out var level));
        Assert.Equal(LauncherLogLevel.Warn, level);

        // A one-line limit keeps only the last line of the current session and marks it Truncated.
        var tail = LauncherLog.ReadSessions(1, 64 * 1024).Current;
        Assert.True(tail.Truncated);
        Assert.EndsWith("careful", Assert.Single(tail.Lines));
    }

    [Fact]
    public void JobStateGoesFromRunningToCancelledOrDone()
    {
        EngineDataDir.Use();
        var jobs = new LauncherJobManager();
        // A running job can be found by its repo until it is cancelled.
        var cancelled = jobs.Start("download", "owner/repo 1.0", "owner/repo");
        Assert.Equal(LauncherJobState.Running, cancelled.State);
        Assert.Same(cancelled, jobs.ForRepo("owner/repo"));

        cancelled.Cancel();
        Assert.Equal(LauncherJobState.Cancelled, cancelled.State);
        Assert.True(cancelled.Token.IsCancellationRequested);
        Assert.Null(jobs.ForRepo("owner/repo"));
        // Calling Finish after Cancel leaves the state Cancelled.
        cancelled.Finish();
        Assert.Equal(LauncherJobState.Cancelled, cancelled.State);

        var finished = jobs.Start("precompile", "owner/repo", "owner/repo");
        for (var line = 0; line < 500; line++) finished.Log("port output " + line, "debug");
        finished.Finish();
        Assert.Equal(LauncherJobState.Done, finished.State);
        // Finishing a job sets its progress to 100 percent.
        Assert.Equal(100, finished.Snapshot().Progress.Percent);
        // Debug lines past the disk-log quota still stay in the job's buffer.
        Assert.Equal(500, finished.Snapshot().Logs.Count);
    }

    [Fact]
    public void SubsystemIsReadFromThePeOptionalHeader()
    {
        var dir = EngineDataDir.Use();
        // The smallest image the reader needs: a DOS header whose 0x3C field points to 0x40, the
        // 4-byte PE signature, the 20-byte file header, and 96 bytes of the optional header.
        var image = new byte[0x40 + 24 + 96];
        image[0] = (byte)'M';
        image[1] = (byte)'Z';
        image[0x3C] = 0x40;
        "PE\0\0"u8.CopyTo(image.AsSpan(0x40));
        // Offset 68 into the optional header is the Subsystem field, and the value 2 means Windows
        // GUI.
        image[0x40 + 24 + 68] = 2;
        var gui = Path.Combine(dir, "gui.exe");
        File.WriteAllBytes(gui, image);
        var text = Path.Combine(dir, "run.bat");
        File.WriteAllText(text, "@echo off");

        Assert.Equal("gui", LauncherExe.ReadSubsystem(gui));
        // A file without the MZ signature reads as unknown instead of throwing.
        Assert.Equal("unknown", LauncherExe.ReadSubsystem(text));
    }

    [Fact]
    public void SeriesSCountsOnlyBeforeTheSeparator()
    {
        var adapter = new LauncherAdapter();

        // --series-s counts only before the -- separator. WithSeriesS inserts it just before the
        // separator and keeps the later copy as a passed-through argument.
        Assert.True(LauncherLaunch.HasSeriesS(["--series-s", "--", "x"], adapter));
        Assert.False(LauncherLaunch.HasSeriesS(["-a", "--", "--series-s"], adapter));
        Assert.Equal(["-a", "--series-s", "--", "--series-s"], LauncherLaunch.WithSeriesS(["-a", "--", "--series-s"], adapter));
    }

    [Fact]
    public void RuntimeStartRunsAgainstTemporaryDataDirectory()
    {
        var dir = EngineDataDir.Use();

        // Start takes the data directory from the environment that Use set, and in a fresh folder
        // the catalog reports UsingSeed.
        LauncherRuntime.Start();

        Assert.Equal(dir, LauncherPaths.DataDir);
        Assert.NotNull(LauncherRuntime.Catalog);
        Assert.True(LauncherRuntime.Catalog.UsingSeed);
        Assert.Contains(LauncherLog.ReadSessions(200, 64 * 1024).Current.Lines, line => line.Contains("[runtime]"));
    }
}
