using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;

namespace LauncherV.Danmaku;

/// <summary>
/// The viewer's current chat ban: "muted until T".
/// </summary>
internal sealed record DanmakuMuteState(bool Muted, DateTimeOffset? ExpiresAt, bool Community)
{
    internal static readonly DanmakuMuteState Clean = new(false, null, false);

    internal bool Permanent => Muted && ExpiresAt is null;

    internal string Describe() => !Muted
        ? "可以发送"
        : Permanent
            ? Community ? "社区禁言（无到期时间）" : "禁言（无到期时间）"
            : string.Format(
                CultureInfo.InvariantCulture,
                "{0}至 {1:yyyy-MM-dd HH:mm}",
                Community ? "社区禁言 " : "禁言 ",
                ExpiresAt!.Value.ToLocalTime());

    /// <summary>
    /// Reads one mute snapshot body.  Only an explicit machine-readable
    /// negative is accepted: an absent or non-boolean <c>muted</c> field is a schema
    /// drift, never "clean" — the lifted mute must not be inferred from silence.
    /// </summary>
    internal static bool TryParse(string json, out DanmakuMuteState state)
    {
        // Every false return leaves state as Clean, so callers must check the result rather than
        // the state.
        state = Clean;
        // A chat ban is a tiny signal, so an empty or oversized/garbage body
        // is refused and must never surface as an exception.
        if (json.Length is 0 or > 512)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("muted", out var mute)
                || mute.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return false;
            }

            bool muted = mute.GetBoolean();
            string expiresAt = document.RootElement.TryGetProperty("expiresAt", out var expiry)
                && expiry.ValueKind == JsonValueKind.String
                    ? expiry.GetString() ?? string.Empty
                    : string.Empty;
            DateTimeOffset? mutedUntil = null;
            if (expiresAt.Length > 0)
            {
                // A present but unreadable stamp rejects the whole snapshot instead of being taken
                // as a mute with no end.
                if (!TryParseTimestamp(expiresAt, out var parsed))
                {
                    return false;
                }

                mutedUntil = parsed;
            }

            // A snapshot whose expiry already lapsed is the lifted mute:
            // honouring it verbatim would flash "禁言" into the cleared state.
            if (muted && mutedUntil is not null && mutedUntil.Value <= DateTimeOffset.Now)
            {
                state = Clean;
                return true;
            }

            // Only a timed mute can be a community mute; an unmuted or permanent snapshot always
            // comes out with Community false.
            bool community = muted && mutedUntil is not null
                && document.RootElement.TryGetProperty("source", out var source)
                && source.ValueKind == JsonValueKind.String
                && string.Equals(source.GetString(), "community", StringComparison.Ordinal);
            // The expiry is dropped when not muted, so an unmuted state never carries a stale
            // stamp, and a mute with no expiresAt becomes Permanent.
            state = new DanmakuMuteState(muted, muted ? mutedUntil : null, community);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parses an ISO-8601 stamp with the invariant culture; a zone-less stamp is
    /// read as UTC.  Blank input is rejected up front.
    /// </summary>
    internal static bool TryParseTimestamp(string value, out DateTimeOffset parsed)
    {
        parsed = default;
        // A stamp without a zone, such as "T10:00:00", is read as 10:00 at offset +00:00; a stamp
        // ending in "+08:00" keeps that offset.
        return !string.IsNullOrWhiteSpace(value)
            && DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.RoundtripKind,
                out parsed);
    }
}

/// <summary>
/// Serialised fan-out of the viewer's mute state to every viewer.
/// Sinks are invoked outside the hub lock, each guarded against exceptions.
/// </summary>
internal static class DanmakuMuteHub
{
    private static readonly object Sync = new();
    private static readonly List<Action<DanmakuMuteState>> Sinks = [];
    private static DanmakuMuteState _current = DanmakuMuteState.Clean;

    internal static DanmakuMuteState Current
    {
        get
        {
            lock (Sync)
            {
                // A mute whose local expiry passed before the next poll must not keep
                // a viewer silenced: prune to clean in place so every reader agrees.
                if (_current.Muted && _current.ExpiresAt is { } expiry && expiry <= DateTimeOffset.Now)
                {
                    // Sinks are not called for this change; they only see the cleared state on the
                    // next Publish.
                    _current = DanmakuMuteState.Clean;
                }

                return _current;
            }
        }
    }

    /// <summary>
    /// Drops any held mute back to the clean state.
    /// </summary>
    internal static void Reset()
    {
        lock (Sync)
        {
            _current = DanmakuMuteState.Clean;
        }
    }

    internal static IDisposable Observe(Action<DanmakuMuteState> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        DanmakuMuteState snapshot;
        lock (Sync)
        {
            // The same delegate can be added twice; it is then called twice per publish and needs
            // two disposals.
            Sinks.Add(sink);
            snapshot = _current;
        }

        try
        {
            // The first delivery runs outside the lock, so a slow sink never blocks publishers on
            // other threads.
            sink(snapshot);
        }
        catch (Exception)
        {
        }

        return new Subscription(sink);
    }

    internal static void Publish(DanmakuMuteState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        Action<DanmakuMuteState>[] snapshot;
        lock (Sync)
        {
            _current = state;
            // Sinks run on a copy, so a sink may subscribe or dispose during the fan-out without
            // changing the list being walked.
            snapshot = [.. Sinks];
        }

        foreach (var sink in snapshot)
        {
            try
            {
                sink(state);
            }
            catch (Exception)
            {
            }
        }
    }

    private sealed class Subscription(Action<DanmakuMuteState> sink) : IDisposable
    {
        private Action<DanmakuMuteState>? _sink = sink;

        public void Dispose()
        {
            // The exchange makes Dispose run its removal at most once, even when called twice or
            // from two threads.
            var released = Interlocked.Exchange(ref _sink, null);
            if (released is null)
            {
                return;
            }

            lock (Sync)
            {
                Sinks.Remove(released);
            }
        }
    }
}
