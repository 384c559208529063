/*
 * Result records for mute, lift-mute and mute-list requests, plus a mute record built from JSON.
 * TryParse accepts only a JSON object with a non-empty id. It reads the two timestamps through
 * DanmakuMuteState.TryParseTimestamp and takes the message id and text from a nested object.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace LauncherV.Danmaku;

/// <summary>
/// Outcome of a mute request, with the mute record when one was returned.
/// </summary>
internal sealed record DanmakuMuteActionResult(bool Ok, DanmakuMuteRecord? Mute, string Detail, DanmakuAdminOutcome Outcome)
{
    /// <summary>
    /// Backs Duration when the result was built without a mute record.
    /// </summary>
    private readonly string _duration = string.Empty;

    /// <summary>A result known only by whether it muted and for how long.</summary>
    internal DanmakuMuteActionResult(bool muted, string duration)
        : this(muted, null, string.Empty, muted ? DanmakuAdminOutcome.Ok : DanmakuAdminOutcome.NotHandled)
        => _duration = duration ?? string.Empty;

    internal bool Muted => Ok;
    /// <summary>
    /// The record's duration wins when it is non-empty; for example, a record with "10m" beats a
    /// stored "5m", and a null record or an empty duration falls back to the stored value.
    /// </summary>
    internal string Duration => Mute?.Duration is { Length: > 0 } span ? span : _duration;
}

/// <summary>
/// Outcome of a request to lift a mute.
/// </summary>
internal sealed record DanmakuLiftMuteResult(bool Ok, string Detail, DanmakuAdminOutcome Outcome);

/// <summary>
/// Read-model: current mutes.
/// </summary>
internal sealed record DanmakuMutesResult(
    bool Ok,
    IReadOnlyList<DanmakuMuteRecord> Mutes,
    string Detail,
    DanmakuAdminOutcome Outcome);

internal sealed record DanmakuMuteRecord(
    string Id,
    string Duration,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? ExpiresAt,
    string MessageId,
    string MessageText)
{
    /// <summary>
    /// Permanent mutes arrive without an expiresAt.
    /// </summary>
    internal bool Permanent => ExpiresAt is null;

    /// <summary>
    /// On any false return, record stays null.
    /// </summary>
    internal static bool TryParse(JsonElement entry, out DanmakuMuteRecord? record)
    {
        record = null;
        if (entry.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var id = DanmakuAdminJson.Text(entry, "id");
        // Entries without an id are rejected rather than stored with an empty key.
        if (id.Length == 0)
        {
            return false;
        }

        DateTimeOffset? expiresAt = null;
        // An expiresAt that is missing, not a string or unparsable stays null, which makes the
        // record count as Permanent.
        if (entry.TryGetProperty("expiresAt", out var exp)
            && exp.ValueKind == JsonValueKind.String
            && DanmakuMuteState.TryParseTimestamp(exp.GetString() ?? string.Empty, out var parsedExp))
        {
            expiresAt = parsedExp;
        }

        DateTimeOffset? createdAt = null;
        if (entry.TryGetProperty("createdAt", out var cr)
            && cr.ValueKind == JsonValueKind.String
            && DanmakuMuteState.TryParseTimestamp(cr.GetString() ?? string.Empty, out var parsedCr))
        {
            createdAt = parsedCr;
        }

        var messageId = string.Empty;
        var messageText = string.Empty;
        // Without a message object, both message fields stay empty strings.
        if (entry.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.Object)
        {
            messageId = DanmakuAdminJson.Text(message, "id");
            messageText = DanmakuAdminJson.Text(message, "text");
        }

        record = new DanmakuMuteRecord(
            id,
            DanmakuAdminJson.Text(entry, "duration"),
            createdAt,
            expiresAt,
            messageId,
            messageText);
        return true;
    }
}
