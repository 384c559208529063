/*
 * Checks how the info host reads the one-line JSON notices it is sent, and when it agrees to run
 * at all. ParseNotice first gets a line shaped like the launcher's own, then lines that break a
 * size, format, null or command rule. Each rejection has to come as InvalidDataException, except
 * malformed JSON, which stays a JsonException. HasLiveSession gets argument lists that combine a
 * session name with a parent process id.
 */
using System.Diagnostics;
using System.Text.Json;
using LauncherVI.InfoHost;
using Xunit;

namespace LauncherVI.Tests.InfoHost;

// The launcher's own LauncherVI.Program would otherwise be found first.
using Program = LauncherVI.InfoHost.Program;

public class InfoHostProtocolTests
{
    // The line the launcher's LauncherInfoWindowClient writes (its InfoHostMessage, serialised with defaults).
    private static string Notice(string title = "Port update", string detail = "2 repositories updated.", string accent = "#FF8000", string[]? buttons = null) =>
        JsonSerializer.Serialize(new
        {
            Command = "Notice", Title = title, Detail = detail, NoticeId = Guid.NewGuid().ToString("N"),
            Buttons = buttons ?? [], IsLocal = true, AutoDismiss = true, PublishedAt = "", Muted = true,
            Theme = "Dark", Material = "MicaAlt", WindowStyle = "Windows11", Accent = accent,
        });

    [Fact]
    public void LauncherNoticeLineParses()
    {
        var message = InfoApplication.ParseNotice(Notice(buttons: ["Open", "Later"]));

        Assert.Equal("Port update", message.Title);
        Assert.Equal("2 repositories updated.", message.Detail);
        Assert.Equal(["Open", "Later"], message.Buttons);
        Assert.Equal("MicaAlt", message.Material);
        Assert.Equal("#FF8000", message.Accent);
    }

    /// <summary>
    /// Each row breaks one limit while every other field stays valid, so the rejection can only
    /// come from that field.
    /// </summary>
    [Theory]
    [InlineData(257, 0, "#FF8000", 0)]  // title over 256
    [InlineData(10, 4097, "#FF8000", 0)] // detail over 4096
    [InlineData(10, 0, "#FF8000FF", 0)] // accent is "#RRGGBB" only
    [InlineData(10, 0, "FF8000", 0)]
    [InlineData(10, 0, "#FF8000", 3)]   // at most two buttons
    public void OutOfLimitNoticeIsRejected(int titleLength, int detailLength, string accent, int buttons)
    {
        var line = Notice(new string('t', titleLength), new string('d', detailLength), accent, Enumerable.Repeat("b", buttons).ToArray());

        Assert.Throws<InvalidDataException>(() => InfoApplication.ParseNotice(line));
    }

    [Fact]
    public void NoticeAtTheLimitsIsAccepted()
    {
        // Exactly 256 title characters, 4096 detail characters and two buttons all pass, so the
        // limits are inclusive.
        var message = InfoApplication.ParseNotice(Notice(new string('t', 256), new string('d', 4096), buttons: ["Open", "Later"]));

        Assert.Equal(4096, message.Detail.Length);
    }

    [Fact]
    public void ExplicitNullsAndOtherCommandsAreRejected()
    {
        // Omitted fields are allowed, but an explicit null for Detail or Accent is refused, as is
        // any command other than Notice.
        Assert.Throws<InvalidDataException>(() => InfoApplication.ParseNotice("""{"Command":"Notice","Title":"t","Detail":null,"NoticeId":"n"}"""));
        Assert.Throws<InvalidDataException>(() => InfoApplication.ParseNotice("""{"Command":"Notice","Title":"t","NoticeId":"n","Accent":null}"""));
        Assert.Throws<InvalidDataException>(() => InfoApplication.ParseNotice("""{"Command":"Close","Title":"t","NoticeId":"n"}"""));
        // Malformed JSON is not wrapped and reaches the caller as a JsonException.
        Assert.Throws<JsonException>(() => InfoApplication.ParseNotice("{"));
    }

    [Fact]
    public void HostRunsOnlyForAWellFormedSessionAndALiveParent()
    {
        var session = "DordanixGo.Info." + Guid.NewGuid().ToString("N");
        var self = Environment.ProcessId.ToString();
        // A short process is started and awaited only to get the id of one that has already
        // exited; its output is redirected so it does not print into the test run.
        using var exited = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        exited.WaitForExit();

        // Extra option arguments after the session and the parent id are allowed.
        Assert.True(Program.HasLiveSession([session, self, "--theme=Dark"]));
        Assert.False(Program.HasLiveSession(["Other.Info." + Guid.NewGuid().ToString("N"), self]));
        // The session suffix must be a GUID in "N" form, so the hyphenated "D" form fails, as do a
        // different prefix, a missing parent id and a parent that has exited.
        Assert.False(Program.HasLiveSession(["DordanixGo.Info." + Guid.NewGuid().ToString("D"), self]));
        Assert.False(Program.HasLiveSession([session]));
        Assert.False(Program.HasLiveSession([session, exited.Id.ToString()]));
    }
}
