/*
 * Exercises the danmaku client from the outside: the event stream, blocked-word settings, sending,
 * likes, moderation, mention search, word review, recent and history reads, the preference hub,
 * the mute state and the plugin manifest. Every network call goes through the private Handler,
 * whose delegate picks a canned JSON reply for each request and often records what was asked. This
 * lets a test check both the outcome and the exact order of requests. Http and Account wrap the
 * same handler, so anonymous and signed-in calls reach one delegate and one record. Settings is an
 * in-memory dictionary, and Log discards everything.
 */
using System.Net;
using System.Text;
using LauncherV.Danmaku;
using LauncherVI.Plugins;
using Xunit;

namespace LauncherVI.Tests.Danmaku;

public sealed class DanmakuTests
{
    /// <summary>
    /// The stream and actions receive this through a delegate, and the send test's expected
    /// requests show public-channel endpoints built on this URL's host.
    /// </summary>
    private const string StreamUrl = "http://localhost/api/danmaku/events";
    /// <summary>
    /// Fixed id that several replies echo back, so assertions can check that the client carried it
    /// through unchanged.
    /// </summary>
    private const string MessageId = "0f8fad5b-d9cb-469f-a165-70867728950e";
    /// <summary>
    /// A 48-character nonce; the tests only check that it is passed on verbatim in the request that
    /// follows.
    /// </summary>
    private static readonly string Nonce = new('a', 48);

    [Fact]
    public async Task StreamTurnsServerSentEventsIntoMessagesLikesRemovalsAndThinking()
    {
        // One body covers every event shape in order: a comment line that yields nothing, a
        // message under the default event, two likes, a remove, and an ai-thinking event last. The
        // thinking event comes last so that awaiting it means the earlier events have already been
        // dispatched.
        var sse = ": hello\n\n"
            + $"data: {{\"id\":\"{MessageId}\",\"text\":\"晚上好\",\"nickname\":\"阿鲸\"}}\n\n"
            + "event: like\n" + $"data: {{\"id\":\"{MessageId}\",\"count\":3}}\n\n"
            + "event: like\n" + $"data: {{\"id\":\"{MessageId}\",\"count\":0}}\n\n"
            + "event: remove\n" + "data: {\"id\":\"a\",\"ids\":[\"b\",\" \"]}\n\n"
            + "event: ai-thinking\n" + $"data: {{\"messageId\":\"{MessageId}\",\"pending\":true,\"phase\":\"thinking\"}}\n\n";
        // Any request to the stream gets this whole canned body.
        var http = new Http(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(sse, Encoding.UTF8, "text/event-stream"),
        });
        using var stream = new DanmakuStream(new Log(), http, () => StreamUrl);
        var messages = new List<DanmakuMessage>();
        var likes = new List<DanmakuLikeCount>();
        var removed = new List<string>();
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // ThinkingChanged, so the assertions don't run inside the event callback.
        var thinking = new TaskCompletionSource<DanmakuThinkingState>(TaskCreationOptions.RunContinuationsAsynchronously);
        stream.Received += messages.Add;
        stream.LikeReceived += likes.Add;
        stream.Removed += removed.Add;
        stream.ThinkingChanged += state => thinking.TrySetResult(state);
        stream.Start();

        // The ten-second ceiling turns a stalled stream into a test failure rather than a hang.
        var state = await thinking.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var message = Assert.Single(messages);
        Assert.Equal((MessageId, "晚上好", "阿鲸"), (message.Id, message.Text, message.Nickname));
        // Only the count-3 like shows up; the like with count 0 is expected to raise nothing.
        Assert.Equal(new DanmakuLikeCount(MessageId, 3), Assert.Single(likes));
        // The remove event's top-level id and its ids array are merged in order, and the
        // whitespace-only entry is dropped.
        Assert.Equal(new[] { "a", "b" }, removed);
        Assert.Equal((MessageId, true, "thinking"), (state.MessageId, state.Pending, state.Phase));
    }

    [Fact]
    public void BlockedWordsSplitOnEverySeparatorAndMatchIgnoringCase()
    {
        // The value mixes a full-width comma, a pipe and a newline with padding spaces. Each acts
        // as a separator, entries are trimmed, and the empty piece after the last newline is
        // dropped.
        var settings = new DanmakuSettings(new Settings { ["blockedWords"] = "剧透，Spoiler| 广告 \n" });

        Assert.Equal(new[] { "剧透", "Spoiler", "广告" }, settings.BlockedWords);
        // Matching is a case-insensitive substring test, so SPOILER in the text matches the stored
        // Spoiler.
        Assert.True(settings.IsBlocked("这是 SPOILER 警告"));
        Assert.True(settings.IsBlocked("看广告"));
        Assert.False(settings.IsBlocked("正常弹幕"));
    }

    [Fact]
    public async Task SendTakesNonceThenPostsAndFallsBackToThePublicChannelAfterA404()
    {
        var seen = new List<string>();
        string? posted = null;
        // The launcher-channel nonce answers 404, which must send the client to the public nonce
        // and then the public POST. Any other request gets a 500, so a wrong route fails the test.
        var handler = new Handler(request =>
        {
            seen.Add(request.Method + " " + request.RequestUri);
            var url = request.RequestUri!.ToString();
            if (url.EndsWith("/api/launcher/danmaku/nonce", StringComparison.Ordinal))
                return Json(HttpStatusCode.NotFound, "{\"error\":\"not_found\"}");
            if (url == "http://localhost/api/danmaku/nonce")
                return Json(HttpStatusCode.OK, $"{{\"nonce\":\"{Nonce}\"}}");
            if (url == "http://localhost/api/danmaku" && request.Method == HttpMethod.Post)
            {
                // Captures the posted body so its exact field list can be checked after the send.
                posted = request.Content!.ReadAsStringAsync().Result;
                return Json(HttpStatusCode.Created, $"{{\"id\":\"{MessageId}\",\"text\":\"你好\",\"member\":true}}");
            }
            return Json(HttpStatusCode.InternalServerError, "{}");
        });
        // Passing an Account makes the signed-in launcher channel available, and the expected
        // request list shows it is tried first.
        using var actions = new DanmakuActions(new Log(), new Http(handler), new Settings(), () => StreamUrl, new Account(handler));

        // The text has padding and a colour is requested. The assertions show the text is trimmed
        // and the colour is not sent on the public channel.
        var result = await actions.SendAsync("  你好  ", color: "mint");

        Assert.True(result.Ok);
        Assert.False(result.UsedLauncherChannel);
        Assert.Equal(MessageId, result.Message!.Id);
        // Launcher nonce, then public nonce, then public POST. No launcher-channel POST follows
        // the 404.
        Assert.Equal(new[]
        {
            "GET https://console.danmaku-site.example/api/launcher/danmaku/nonce",
            "GET http://localhost/api/danmaku/nonce",
            "POST http://localhost/api/danmaku",
        }, seen);
        // The public channel carries neither colour nor rank tags.
        using var body = System.Text.Json.JsonDocument.Parse(posted!);
        // Exactly two fields, text then nonce, with the trimmed text; the requested colour must
        // not appear.
        Assert.Equal(new[] { "text:你好", "nonce:" + Nonce },
            body.RootElement.EnumerateObject().Select(p => p.Name + ":" + p.Value.GetString()));
    }

    [Fact]
    public async Task SendReportsAMuteFromTheNonceAndAnUnreachableServerAsOffline()
    {
        // Every request, including the nonce request, gets 403 with code muted, and the send must
        // report Muted from that reply.
        var muted = new Handler(_ => Json(HttpStatusCode.Forbidden, "{\"code\":\"muted\",\"expiresAt\":\"2999-01-01T00:00:00Z\"}"));
        using var mutedActions = new DanmakuActions(new Log(), new Http(muted), new Settings(), () => StreamUrl);
        Assert.Equal(DanmakuSendOutcome.Muted, (await mutedActions.SendAsync("hi")).Outcome);

        // A thrown HttpRequestException simulates an unreachable server. The outcome must be
        // Offline, with the exception message kept in Detail.
        var down = new Handler(_ => throw new HttpRequestException("connection refused"));
        using var downActions = new DanmakuActions(new Log(), new Http(down), new Settings(), () => StreamUrl);
        var offline = await downActions.SendAsync("hi");
        Assert.Equal(DanmakuSendOutcome.Offline, offline.Outcome);
        Assert.Contains("connection refused", offline.Detail);
    }

    [Fact]
    public async Task ALikeTheServerTookCountsAsOkAndARepeatIsAlreadyLiked()
    {
        // The server answers every like with count 7. The second LikeAsync for the same id must be
        // recognised as a repeat, AlreadyLiked, and still count as Ok.
        var handler = new Handler(_ => Json(HttpStatusCode.OK, "{\"count\":7}"));
        using var actions = new DanmakuActions(new Log(), new Http(handler), new Settings(), () => StreamUrl);

        var first = await actions.LikeAsync(MessageId);
        var again = await actions.LikeAsync(MessageId);

        Assert.Equal((DanmakuLikeOutcome.Liked, 7, true), (first.Outcome, first.Count, first.Ok));
        Assert.Equal((DanmakuLikeOutcome.AlreadyLiked, true), (again.Outcome, again.Ok));
        // Builds an Expired result directly to show that Ok is false for that outcome.
        Assert.False(new DanmakuLikeResult(DanmakuLikeOutcome.Expired).Ok);
    }

    [Fact]
    public async Task StatusGrantsModerationAndTheDialogMuteTakesAnAdminNonceThenPostsTheMute()
    {
        var seen = new List<string>();
        string? posted = null;
        // Any request other than status or the admin nonce is treated as the mute POST, and its
        // body is captured.
        var handler = new Handler(request =>
        {
            var path = request.RequestUri!.PathAndQuery;
            seen.Add(request.Method + " " + path);
            if (path == "/api/launcher/danmaku/status") return Json(HttpStatusCode.OK, "{\"canModerate\":true}");
            if (path == "/api/launcher/danmaku/admin/nonce?action=mute") return Json(HttpStatusCode.OK, $"{{\"nonce\":\"{Nonce}\"}}");
            posted = request.Content!.ReadAsStringAsync().Result;
            return Json(HttpStatusCode.Created, "{}");
        });
        using var actions = new DanmakuActions(new Log(), new Http(handler), new Settings(), () => StreamUrl, new Account(handler));
        var granted = 0;
        // Counts capability-change notifications; the status reply must raise exactly one.
        actions.ModerationCapabilityChanged += (_, _) => granted++;

        await actions.RefreshStatusAsync();
        // Only the nonce, message id and duration reach the posted body; the other two arguments
        // do not appear in it.
        var muted = await actions.SubmitMuteUserAsync(new DanmakuMuteUserRequest(MessageId, "message", "7d", ""), default);

        Assert.Equal((1, true, true), (granted, actions.CanModerate, muted.Ok));
        // The admin nonce is requested with action=mute before the mute is posted to the mutes
        // endpoint.
        Assert.Equal(new[] { "GET /api/launcher/danmaku/status", "GET /api/launcher/danmaku/admin/nonce?action=mute", "POST /api/launcher/danmaku/admin/mutes" }, seen);
        // An exact string match pins the field order as well: nonce, then messageId, then
        // duration.
        Assert.Equal($"{{\"nonce\":\"{Nonce}\",\"messageId\":\"{MessageId}\",\"duration\":\"7d\"}}", posted);
    }

    [Fact]
    public async Task MentionSearchReadsEntriesDropsNamelessOnesAndAnswersARepeatFromCache()
    {
        var seen = new List<string>();
        var handler = new Handler(request =>
        {
            seen.Add(request.RequestUri!.PathAndQuery);
            // Three entries: uid 0 online, uid 7 carrying an unavailableReason, and uid 8 with an
            // empty nickname that must be dropped.
            return Json(HttpStatusCode.OK, "{\"entries\":[{\"uid\":0,\"nickname\":\"哦鲸鲸\",\"online\":true},"
                + "{\"uid\":7,\"nickname\":\"阿鲸\",\"online\":true,\"unavailableReason\":\"muted\"},{\"uid\":8,\"nickname\":\"\"}]}");
        });
        using var actions = new DanmakuActions(new Log(), new Http(handler), new Settings(), () => StreamUrl);

        // The query is trimmed, so both calls search the same term. The second call is answered
        // from cache, and only one request is made, with the term percent-encoded as UTF-8.
        var first = await actions.SearchMentionsAsync(" 鲸 ");
        var again = await actions.SearchMentionsAsync("鲸");

        Assert.Equal(DanmakuMentionsOutcome.Ok, first.Outcome);
        // A uid of 0 reads as a bot, and an unavailableReason makes an entry unavailable.
        Assert.Equal(new[] { (0, true, true), (7, false, false) }, first.Entries.Select(e => (e.Uid, e.IsBot, e.Available)));
        // The same instance, not just an equal one, shows that the cached result object itself is
        // returned.
        Assert.Same(first, again);
        Assert.Equal(new[] { "/api/danmaku/mentions?q=%E9%B2%B8" }, seen);
    }

    [Fact]
    public async Task APreferenceSaveTheServerCouldNotTakeIsQueuedAndSentBeforeTheNextDanmaku()
    {
        var puts = new List<string>();
        // The first PUT gets 503, and later ones get 200 with the stored preferences.
        var handler = new Handler(request =>
        {
            puts.Add(request.Content!.ReadAsStringAsync().Result);
            return puts.Count == 1
                ? Json(HttpStatusCode.ServiceUnavailable, "{}")
                : Json(HttpStatusCode.OK, "{\"preferences\":{\"color\":\"mint\",\"rankTags\":[\"sponsor\"]}}");
        });
        using var actions = new DanmakuActions(new Log(), new Http(handler), new Settings(), () => StreamUrl, new Account(handler));
        var hub = new DanmakuPreferenceHub(actions, new Log());
        var changes = new List<DanmakuPreferenceChangeOrigin>();
        hub.Changed += (_, args) => changes.Add(args.Origin);

        var saved = await hub.SaveAsync("mint", new[] { "sponsor" });
        // The 503 is not Ok, but the write is queued rather than lost.
        Assert.Equal((false, true, true), (saved.Ok, saved.Queued, hub.HasPendingWrite));

        // The queued write is replayed here, before the next send; the replayed PUT body must
        // equal the first.
        await hub.RefreshBeforeSendAsync();

        Assert.False(hub.HasPendingWrite);
        Assert.Equal(("mint", "sponsor"), (hub.Snapshot!.SelectedColor, Assert.Single(hub.Snapshot.SelectedRankTags!)));
        // Across the failed save and its replay, exactly one Changed event is raised, with Local
        // origin.
        Assert.Equal(new[] { DanmakuPreferenceChangeOrigin.Local }, changes);
        Assert.Equal(2, puts.Count);
        Assert.Equal(puts[0], puts[1]);
    }

    [Fact]
    public async Task APreferenceSaveThatAnAccountSwitchOvertakesIsNeitherQueuedNorCachedForTheNewAccount()
    {
        DanmakuPreferenceHub? hub = null;
        var puts = 0;
        // Every request invalidates the hub while it is still in flight, as an account switch
        // would, before the reply is returned.
        var handler = new Handler(_ =>
        {
            hub!.Invalidate("account switched");
            return ++puts == 1
                ? Json(HttpStatusCode.ServiceUnavailable, "{}")
                : Json(HttpStatusCode.OK, "{\"preferences\":{\"color\":\"mint\"}}");
        });
        using var actions = new DanmakuActions(new Log(), new Http(handler), new Settings(), () => StreamUrl, new Account(handler));
        hub = new DanmakuPreferenceHub(actions, new Log());

        var failed = await hub.SaveAsync("mint", null);
        // A 503 would normally queue the write, but the invalidation during the request leaves it
        // neither queued nor pending.
        Assert.Equal((false, false), (failed.Queued, hub.HasPendingWrite));

        Assert.True((await hub.SaveAsync("mint", null)).Ok);
        // Even a successful save that invalidation overtook leaves no snapshot cached.
        Assert.Null(hub.Snapshot);
    }

    [Fact]
    public async Task TheWordReviewQueueListsHeldMessagesAndTellsABanWithoutMuteFromAPermanentOne()
    {
        // The status path grants moderation, and every other request gets one page of three
        // records. The first uses id and matchedWord and carries a muted sanction, the second uses
        // messageId and word with no sanction, and the third has no id and must be dropped.
        var handler = new Handler(request => request.RequestUri!.AbsolutePath.EndsWith("/status", StringComparison.Ordinal)
            ? Json(HttpStatusCode.OK, "{\"canModerate\":true}")
            : Json(HttpStatusCode.OK, $"{{\"records\":[{{\"id\":\"{MessageId}\",\"matchedWord\":\"广告\",\"status\":\"banned\",\"sanction\":{{\"muted\":true}}}},"
                + "{\"messageId\":\"m2\",\"word\":\"剧透\",\"status\":\"banned\"},{\"text\":\"no id\"}],\"nextCursor\":\"c2\",\"hasMore\":true}"));
        using var actions = new DanmakuActions(new Log(), new Http(handler), new Settings(), () => StreamUrl, new Account(handler));
        await actions.RefreshStatusAsync();

        var page = await actions.ListWordReviewsAsync("all");

        Assert.Equal((true, "c2", true), (page.Ok, page.NextCursor, page.HasMore));
        // A banned record with a muted sanction counts as permanent, and one banned without a
        // sanction is a ban without mute.
        Assert.Equal(new[] { (MessageId, "广告", true, false), ("m2", "剧透", false, true) },
            page.Records.Select(r => (r.Id, r.MatchedWord, r.Permanent, r.BanWithoutMute)));
        // An unrecognised filter value yields Rejected.
        Assert.Equal(DanmakuAdminOutcome.Rejected, (await actions.ListWordReviewsAsync("odd")).Outcome);
    }

    [Fact]
    public async Task RecentKeepsTheNewestUpToTheLimitAndTurnsThemNewestFirstWhileHistoryStaysAsSent()
    {
        // Ids differ only in the final digit n, and so do the texts.
        static string Item(int n) => $"{{\"id\":\"0f8fad5b-d9cb-469f-a165-70867728950{n}\",\"text\":\"t{n}\"}}";
        var body = "{\"messages\":[" + Item(1) + "," + Item(2) + "," + Item(3) + "],\"partial\":true}";
        using var actions = new DanmakuActions(new Log(), new Http(_ => Json(HttpStatusCode.OK, body)), new Settings(), () => StreamUrl);

        // Both calls get the same three messages with a limit of 2. Recent keeps the newest two,
        // t2 and t3, and reverses them; history keeps the first two in server order.
        var recent = await actions.GetRecentAsync(2);
        var history = await actions.GetHistoryAsync(2);

        // The partial flag from the body is passed through.
        Assert.Equal((true, true), (recent.Ok, recent.Partial));
        Assert.Equal(new[] { "t3", "t2" }, recent.Messages.Select(m => m.Text));
        Assert.Equal(new[] { "t1", "t2" }, history.Messages.Select(m => m.Text));
    }

    [Fact]
    public async Task MuteStateReadsTheSnapshotAndLiftsItselfWhenTheCountdownEnds()
    {
        // A future expiry with source community gives a timed, non-permanent community mute.
        Assert.True(DanmakuMuteState.TryParse("{\"muted\":true,\"expiresAt\":\"2999-01-01T00:00:00Z\",\"source\":\"community\"}", out var timed));
        Assert.Equal((true, false, true), (timed.Muted, timed.Permanent, timed.Community));
        // Muted with no expiry reads as permanent.
        Assert.True(DanmakuMuteState.TryParse("{\"muted\":true}", out var forever));
        Assert.True(forever.Permanent);
        // Without a muted field the parse fails.
        Assert.False(DanmakuMuteState.TryParse("{\"expiresAt\":\"2999-01-01T00:00:00Z\"}", out _));
        // An expiry already in the past still parses, but reads as not muted.
        Assert.True(DanmakuMuteState.TryParse("{\"muted\":true,\"expiresAt\":\"2000-01-01T00:00:00Z\"}", out var lapsed));
        Assert.False(lapsed.Muted);

        var seen = new List<DanmakuMuteState>();
        // Observe returns a disposable, and leaving the using block unsubscribes.
        using (DanmakuMuteHub.Observe(seen.Add))
        {
            // The mute is due to end in 300 ms; after a 500 ms wait, Current must already report
            // it lifted.
            DanmakuMuteHub.Publish(new DanmakuMuteState(true, DateTimeOffset.Now.AddMilliseconds(300), false));
            Assert.True(DanmakuMuteHub.Current.Muted);
            await Task.Delay(500);
            Assert.False(DanmakuMuteHub.Current.Muted);
        }
        // The last notification the observer received is still the mute, so the countdown's end
        // changes Current without notifying this observer.
        Assert.True(seen.Last().Muted);
        // DanmakuMuteHub is static, so its state is cleared for the other tests.
        DanmakuMuteHub.Reset();
    }

    [Fact]
    public void ManifestIsLoadableNamesTheOverlayEntryAndMatchesTheCodeDefaults()
    {
        // Walks up from the test output folder until the solution file is found, so the manifest
        // is read from the source tree.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (folder is not null && !File.Exists(Path.Combine(folder.FullName, "LauncherVI.sln"))) folder = folder.Parent;
        var json = File.ReadAllText(Path.Combine(folder!.FullName, "001_LauncherVDanmaku", "plugin.json"));
        var manifest = System.Text.Json.JsonSerializer.Deserialize<PluginManifest>(json,
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))!;

        // The refusal text serves as the assertion message and explains why the manifest would be
        // refused.
        Assert.True(manifest.IsLoadable(out var refusal), refusal);
        Assert.True(manifest.Overlay);
        Assert.Empty(manifest.UnknownCapabilities());
        var assembly = typeof(DanmakuSettings).Assembly;
        Assert.Equal(assembly.GetName().Name + ".dll", manifest.EntryAssembly);
        // The manifest's entry type must be found in the danmaku assembly and must implement both
        // the plugin and the overlay interfaces.
        var entry = assembly.GetType(manifest.EntryType)!;
        Assert.True(typeof(ILauncherPlugin).IsAssignableFrom(entry) && typeof(IOverlaySurfaceProvider).IsAssignableFrom(entry));

        var written = new Settings();
        // Every key the code writes as a default must exist in the manifest schema with the same
        // default text; keys found only in the schema are not checked.
        new DanmakuSettings(written).EnsureDefaultsWritten();
        var schema = manifest.Settings!.UsableFields().ToDictionary(f => f.Key, f => f.DefaultText());
        foreach (var (key, value) in written) Assert.Equal((key, value), (key, schema[key]));
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string body)
        => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Calls the delegate synchronously for each request. An exception from the delegate propagates
    /// out of the send, which is how the offline test simulates a refused connection.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(answer(request));
    }

    private sealed class Http(HttpMessageHandler handler) : IHttpAccess
    {
        public Http(Func<HttpRequestMessage, HttpResponseMessage> answer) : this(new Handler(answer)) { }
        /// <summary>
        /// disposeHandler: false keeps the shared handler alive when each client is disposed, so
        /// one handler serves every client.
        /// </summary>
        public HttpClient CreateClient() => new(handler, disposeHandler: false);
        public string DescribeRoute() => "test";
    }

    /// <summary>
    /// Always signed in, and its authorized clients share the test's handler, so signed-in requests
    /// reach the same delegate. Changed never fires.
    /// </summary>
    private sealed class Account(HttpMessageHandler handler) : IPluginAccount
    {
        public bool SignedIn => true;
        public string DisplayName => "tester";
        public string AvatarUrl => string.Empty;
        public string BadgeId => string.Empty;
        public HttpClient? CreateAuthorizedClient() => new(handler, disposeHandler: false);
        public event EventHandler Changed { add { } remove { } }
    }

    /// <summary>
    /// GetFlag treats only the exact string true as set. GetNumber parses with the current culture,
    /// while SetNumber writes in the invariant culture.
    /// </summary>
    private sealed class Settings : Dictionary<string, string>, IPluginSettings
    {
        public string Get(string key, string defaultValue = "") => TryGetValue(key, out var v) ? v : defaultValue;
        public double GetNumber(string key, double defaultValue = 0) => TryGetValue(key, out var v) && double.TryParse(v, out var d) ? d : defaultValue;
        public bool GetFlag(string key, bool defaultValue = false) => TryGetValue(key, out var v) ? v == "true" : defaultValue;
        public void Set(string key, string value) => this[key] = value;
        public void SetNumber(string key, double value) => this[key] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public void SetFlag(string key, bool value) => this[key] = value ? "true" : "false";
        public void Save() { }
    }

    private sealed class Log : IPluginLog
    {
        public void Info(string message) { }
        public void Warn(string message) { }
        public void Error(string message, Exception? error = null) { }
    }
}
