/*
 * Covers the launcher's startup paths. It parses protocol links taken from either the raw command
 * line or the argument array, and hands a request over a named pipe to a server started in the
 * same process. It runs the launcher's console-host mode as a child process that must echo stdin
 * to stdout, and saves and reloads the close-action preference, including its older boolean form.
 * The tests share no state; the pipe test sets its own pipe name before the server starts.
 */
using System.Diagnostics;
using Xunit;

namespace LauncherVI.Tests.Startup;

public sealed class StartupTests
{
    [Fact]
    public void ProtocolLinksParse()
    {
        // The link arrives in the argument array with an empty raw command line. The query maps
        // onto the record's positions as target, version, build and repo, and "game%20one" must
        // come out percent-decoded as "game one".
        Assert.True(LauncherProtocol.TryGetRequest(
            string.Empty,
            ["LauncherVI.exe", "solvovikvi://launch?repo=vice-port&version=1.2.0&build=nvidia&target=game%20one"],
            out var full));
        Assert.Equal(new LauncherProtocolRequest(LauncherProtocolActivation.Launch, "game one", "1.2.0", "nvidia", "vice-port"), full);

        // The link may also arrive quoted in the raw command line. An unknown action still returns
        // true, so it counts as a protocol request, but with Activation None.
        Assert.True(LauncherProtocol.TryGetRequest("\"solvovikvi://frobnicate?repo=x\"", ["LauncherVI.exe"], out var unknown));
        Assert.Equal(LauncherProtocolActivation.None, unknown.Activation);

        // The bare scheme with no action and no query yields the shared Open request.
        Assert.True(LauncherProtocol.TryGetRequest(string.Empty, ["LauncherVI.exe", "solvovikvi://"], out var bare));
        Assert.Equal(LauncherProtocolRequest.Open, bare);

        // An ordinary switch is not a protocol link, so the call returns false.
        Assert.False(LauncherProtocol.TryGetRequest(string.Empty, ["LauncherVI.exe", "--console-host"], out _));
    }

    [Fact]
    public async Task SingleInstanceRequestReachesTheOwner()
    {
        // A unique name keeps this server and client apart from any running launcher or parallel
        // test run. It is set before RunServerAsync starts listening.
        LauncherSingleInstance.PipeName = "LauncherVI.Tests." + Guid.NewGuid().ToString("N");
        using var stop = new CancellationTokenSource();
        // The callback completes this source with the first request it gets; TrySetResult ignores
        // any later ones.
        var received = new TaskCompletionSource<LauncherProtocolRequest>();
        var server = LauncherSingleInstance.RunServerAsync(request => received.TrySetResult(request), stop.Token);
        var sent = new LauncherProtocolRequest(LauncherProtocolActivation.Select, null, "2.0", null, "repo-a");

        // TrySendRequest blocks for up to 5000 ms, so it runs on the pool while the server loop
        // keeps going.
        var delivered = await Task.Run(() => LauncherSingleInstance.TrySendRequest(sent, 5000));

        Assert.True(delivered);
        Assert.Equal(sent, await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        stop.Cancel();
        // Cancelling must end the server task; the timeout turns a hang into a test failure.
        await server.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void ConsoleHostCopiesStandardInputToOutput()
    {
        var launcher = Path.Combine(AppContext.BaseDirectory, "LauncherVI.dll");
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each item as its own argument, so no quoting is needed.
        foreach (var argument in new[] { launcher, "--console-host", "-", "title" }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Non-ASCII text checks the encoding survives the round trip. Closing stdin gives the host
        // the end of input it needs before it can exit.
        process.StandardInput.Write("第一行\nsecond\n");
        process.StandardInput.Close();

        // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
        // child.
        var output = process.StandardOutput.ReadToEnd();

        Assert.True(process.WaitForExit(20000));
        Assert.Equal(0, process.ExitCode);
        Assert.Equal("第一行\nsecond\n", output.Replace("\r\n", "\n"));
    }

    [Fact]
    public void TrayPreferenceSavesAndLoads()
    {
        var dir = Path.Combine(Path.GetTempPath(), "launchervi-tests", Guid.NewGuid().ToString("N"));
        var path = Path.Combine(dir, "tray-preferences.json");

        // With no file on disk yet, the preference reads as Ask.
        Assert.Equal(LauncherCloseAction.Ask, LauncherTrayPreferences.CloseAction(path));
        Assert.True(LauncherTrayPreferences.SaveCloseAction(LauncherCloseAction.Exit, path));
        Assert.Equal(LauncherCloseAction.Exit, LauncherTrayPreferences.CloseAction(path));

        // An older install stored only the boolean; it still means minimise to the tray.
        File.WriteAllText(path, "{\"skipClosePrompt\":true}");
        Assert.Equal(LauncherCloseAction.Tray, LauncherTrayPreferences.CloseAction(path));
        Directory.Delete(dir, true);
    }
}
