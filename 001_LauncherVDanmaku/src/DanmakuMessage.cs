/*
 * Turns one JSON event string into an immutable chat, AI or moderation message, with every field
 * bounded and checked before display. TryParse reads the root object through small helpers that
 * fall back to empty or default values when a property is missing or has the wrong type, so a bad
 * field is dropped without losing the message. The whole message is rejected only for empty or
 * oversized input, a non-object root, empty text, or a JSON or element-access exception.
 * Decorations (rank tags, avatar, group tag, donor border) are kept only when the member,
 * anonymous and kind fields allow them. Links are checked against the exact text span they cover,
 * and citations against page keys or https URLs. StaffKey and VisibleRankTags work out the display
 * identity from the stored fields each time they are read.
 */
using System.Globalization;
using System.Text.Json;

namespace LauncherV.Danmaku;

/// <summary>A validated Danmaku data-plane message ready for display.</summary>
internal sealed record DanmakuMessage(
    string Id,
    string Text,
    string Nickname,
    string Color,
    bool IsGuest)
{
    /// <summary>
    /// Lengths count UTF-16 chars. Text and nickname are truncated. Mentions and citations stop at
    /// their cap, but more than MaxLinks links discards every link.
    /// </summary>
    private const int MaxTextLength = 200;
    private const int MaxNicknameLength = 24;
    private const int MaxMentions = 5;
    private const int MaxLinks = 3;
    private const int MaxCitations = 5;
    private const string AiKind = "ai";
    private const string ModerationKind = "moderation";
    private const string AiColor = "ai-blue";

    /// <summary>Event discriminator: "ai" / "moderation" / empty = chat.</summary>
    internal string Kind { get; init; } = string.Empty;

    /// <summary>Message id an AI event replies to (empty for chat).</summary>
    internal string ReplyTo { get; init; } = string.Empty;

    /// <summary>User uid; negative when the server withholds it from non-admins.</summary>
    internal int Uid { get; init; } = -1;

    /// <summary>Legacy administrator flag retained for compatibility with older backends.</summary>
    internal bool Admin { get; init; }

    /// <summary>Canonical staff level: owner, admin, moderator, or empty for anyone else.</summary>
    internal string Staff { get; init; } = string.Empty;

    /// <summary>Complimentary supporter identity, separate from donation membership.</summary>
    internal bool Member { get; init; }

    /// <summary>True only for a confirmed donation.</summary>
    internal bool Sponsor { get; init; }

    /// <summary>Anonymizes the public identity.</summary>
    internal bool Anonymous { get; init; }

    /// <summary>This machine liked the message (kept in the history cache).</summary>
    internal bool LikedByMe { get; init; }

    /// <summary>
    /// An explicit "none" hides all decoration in VisibleRankTags, while an empty RankTag falls
    /// back to the staff and sponsor derivation.
    /// </summary>
    internal const string RankTagNone = "none";
    /// <summary>
    /// IsKnownRankTag matches against these keys ordinally, and ReadRankTagList sizes its list by
    /// their count.
    /// </summary>
    internal static readonly string[] RankTagKeys = [
        "owner", "admin", "moderator", "sponsor", "star-scout", "vice-city"];
    /// <summary>
    /// Needs exactly length chars, all lowercase hex digits, so uppercase hex fails; TryParse uses
    /// it with 32 for the avatar.
    /// </summary>
    internal static bool IsLowerHex(string value, int length) => value.Length == length && value.All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9');

    /// <summary>Rank decoration key owned by a member. "none" hides them.</summary>
    internal string RankTag { get; init; } = string.Empty;

    /// <summary>Ordered multi-tag decoration; null when the message carries no tag list.</summary>
    internal IReadOnlyList<string>? RankTags { get; init; }

    /// <summary>Tags this client may display.</summary>
    internal IReadOnlyList<string> VisibleRankTags
    {
        // Precedence: a tag list wins even when empty, then "none" hides, then the single tag,
        // else staff plus sponsor; e.g. no tags, Staff "admin", Sponsor true gives ["admin",
        // "sponsor"].
        get
        {
            if (RankTags is { } tags) return tags;
            if (string.Equals(RankTag, RankTagNone, StringComparison.Ordinal)) return [];
            if (RankTag.Length > 0) return [RankTag];
            string staff = StaffKey;
            return staff.Length == 0 ? (Sponsor ? ["sponsor"] : [])
                : Sponsor ? [staff, "sponsor"] : [staff];
        }
    }

    /// <summary>Canonical staff key, or empty when this message has no verified staff identity.</summary>
    internal string StaffKey
    {
        // AI and moderation events never show a staff identity.
        get
        {
            if (IsModeration || IsAi) return string.Empty;
            // Trimming and lowercasing let " Admin " count as "admin"; any other level, including
            // the "staff" placeholder TryParse can set, falls back to the legacy Admin flag.
            string level = Staff.Trim().ToLowerInvariant();
            if (level is "owner" or "admin" or "moderator") return level;
            return Admin ? "admin" : string.Empty;
        }
    }

    /// <summary>Published avatar identity advertised by the client. Members only.</summary>
    internal string Avatar { get; init; } = string.Empty;

    /// <summary>Nickname-tag group for supporters.</summary>
    internal int GroupTag { get; init; }

    /// <summary>Server permission for a donor-only group-color nickname border.</summary>
    internal bool SponsorTagFollowColor { get; init; }

    /// <summary>Total account donation likes.</summary>
    internal int Likes { get; init; }

    /// <summary>uid set an AI message cites (empty for chat).</summary>
    internal IReadOnlyList<int> Mentions { get; init; } = [];

    /// <summary>Server timestamp.</summary>
    internal string CreatedAt { get; init; } = string.Empty;

    /// <summary>Validated destinations for user-authored URL spans. Empty means plain text.</summary>
    internal IReadOnlyList<DanmakuLink> Links { get; init; } = [];

    /// <summary>Distinct sources an AI message cites; absent for chat/errors.</summary>
    internal IReadOnlyList<DanmakuCitation> Citations { get; init; } = [];

    /// <summary>Page key of an AI message; absent for plain chat.</summary>
    internal string Page { get; init; } = string.Empty;
    /// <summary>
    /// Kind is matched exactly, so "AI" is neither AI nor moderation, and because it is non-empty
    /// it is not plain chat either.
    /// </summary>
    internal bool IsAi => string.Equals(Kind, AiKind, StringComparison.Ordinal);
    internal bool IsModeration => string.Equals(Kind, ModerationKind, StringComparison.Ordinal);

    /// <summary>True for the proxy's visually established AI sender.</summary>
    internal bool IsAiReply => IsAi && Uid == 0 &&
        ReplyTo.Length > 0 &&
        string.Equals(Color, AiColor, StringComparison.Ordinal) &&
        (Nickname == "哦鲸鲸" || Nickname == "哦鯨鯨");

    /// <summary>
    /// A key must be 1 to 25 chars, start with a lowercase ASCII letter and continue with lowercase
    /// letters, '-' or '.', so digits and uppercase fail.
    /// </summary>
    internal static bool IsValidPageKey(string value)
    {
        if (value.Length is 0 or > 25) return false;
        if (value[0] is < 'a' or > 'z') return false;
        for (int i = 1; i < value.Length; i++)
        {
            char character = value[i];
            if (character is not ((>= 'a' and <= 'z') or '-' or '.')) return false;
        }
        return true;
    }

    internal static bool TryParse(string json, out DanmakuMessage? message)
    {
        message = null;
        // The UTF-16 length is checked before parsing so that input over 8192 chars is never
        // parsed.
        if (json.Length is 0 or > 8192) return false;

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;

            JsonElement root = document.RootElement;
            string text = ReadString(root, "text");
            // The untrimmed text is kept because the link check below compares it with the
            // normalized text.
            string normalizedText = text.Trim();
            if (normalizedText.Length == 0) return false;
            if (normalizedText.Length > MaxTextLength)
                normalizedText = SafeTruncate(normalizedText, MaxTextLength);

            string nickname = ReadString(root, "nickname").Trim();
            // An empty nickname is allowed and does not reject the message.
            if (nickname.Length > MaxNicknameLength) nickname = SafeTruncate(nickname, MaxNicknameLength);

            string id = ReadId(root);
            // A missing or unusable id becomes a new 32-hex-digit GUID, so every message has an
            // id, but parsing the same JSON twice yields different ids.
            if (id.Length == 0) id = Guid.NewGuid().ToString("N");

            string kind = ReadString(root, "kind");

            bool member = ReadFlag(root, "member");
            bool admin = ReadFlag(root, "admin");
            string staff = ReadString(root, "staff");
            // A boolean staff:true with no level string stores the placeholder "staff". This keeps
            // the sender out of guest status, but StaffKey does not recognize it.
            if (staff.Length == 0 && ReadFlag(root, "staff")) staff = "staff";
            bool sponsor = ReadFlag(root, "sponsor");
            bool anonymous = ReadFlag(root, "anonymous");

            // Typed decoration (optional, additive): absent on server builds that
            // predate it. Both keys at once are ignored.
            string rankTag = string.Empty;
            IReadOnlyList<string>? rankTags = null;
            bool hasRankTag = root.TryGetProperty("rankTag", out JsonElement rankTagValue);
            bool hasRankTags = root.TryGetProperty("rankTags", out JsonElement rankTagsValue);
            // Rank tags are read only for non-anonymous member chat, and only when exactly one of
            // the two keys is present; otherwise both stay unset.
            if (member && !anonymous && kind.Length == 0 && !(hasRankTag && hasRankTags))
            {
                // An invalid list comes back null, and rankTag stays empty, so display falls back
                // to the staff and sponsor derivation.
                if (hasRankTags) rankTags = ReadRankTagList(rankTagsValue);
                else if (hasRankTag && rankTagValue.ValueKind == JsonValueKind.String)
                {
                    string value = rankTagValue.GetString() ?? string.Empty;
                    // An unknown single tag is dropped to empty instead of failing the message.
                    if (IsKnownRankTag(value) || string.Equals(value, RankTagNone,
                        StringComparison.Ordinal))
                        rankTag = value;
                }
            }

            bool isModeration = string.Equals(kind, ModerationKind,
                StringComparison.Ordinal);
            bool isAi = string.Equals(kind, AiKind, StringComparison.Ordinal);
            // A guest has no identity flag and is plain chat; any non-empty kind never counts as a
            // guest.
            bool isGuest = !member && !admin && staff.Length == 0 &&
                !sponsor && kind.Length == 0;
            string rawAvatar = ReadString(root, "avatar");
            string avatar = member && IsLowerHex(rawAvatar, 32) ? rawAvatar : string.Empty;
            int rawGroupTag = ReadInt(root, "groupTag", 0);
            // Kept only in 1..8 and never for AI or moderation; e.g. 9 becomes 0, and the string
            // "3" becomes 3 through ReadInt.
            int groupTag = isModeration || isAi || rawGroupTag is < 1 or > 8 ? 0 : rawGroupTag;
            bool sponsorTagFollowColor = ReadFlag(root, "sponsorTagFollowColor");
            // With a tag list, entitlement means the list contains "sponsor". Without one, a
            // single "sponsor" tag counts, or no tag plus the sponsor flag; a "none" tag with the
            // sponsor flag gives false.
            bool sponsorTagEntitled = rankTags?.Contains("sponsor", StringComparer.Ordinal)
                ?? (string.Equals(rankTag, "sponsor", StringComparison.Ordinal) ||
                    (rankTag.Length == 0 && sponsor));
            // The stored SponsorTagFollowColor is this combined result, not the raw flag.
            bool supporterGroupEntitled = member && !anonymous &&
                sponsorTagFollowColor && sponsorTagEntitled;
            // Link spans index the raw text, so links are read only for plain chat whose text was
            // not changed by trimming or truncation.
            IReadOnlyList<DanmakuLink> links = kind.Length == 0 &&
                string.Equals(normalizedText, text, StringComparison.Ordinal)
                ? ReadLinks(root, normalizedText) : [];
            string page = ReadString(root, "page");
            string sourceKey = isAi && IsValidPageKey(page) ? page : string.Empty;
            // Only AI events carry citations; chat and moderation get an empty list.
            IReadOnlyList <DanmakuCitation> citations = isAi ? ReadCitations(root) : [];

            {
                message = new DanmakuMessage(
                    id,
                    normalizedText,
                    nickname,
                    ReadString(root, "color"),
                    isGuest) {
                Kind = kind,
                ReplyTo = ReadString(root, "replyTo"),
                Uid = ReadInt(root, "uid", -1),
                Admin = admin,
                Staff = staff,
                Member = member,
                Sponsor = sponsor,
                Anonymous = anonymous,
                RankTag = rankTag,
                RankTags = rankTags,
                Likes = ReadInt(root, "likes", 0),
                Mentions = ReadMentions(root),
                CreatedAt = ReadString(root, "createdAt"),
                Avatar = avatar,
                GroupTag = groupTag,
                SponsorTagFollowColor = supporterGroupEntitled,
                Links = links,
                Page = sourceKey,
                Citations = citations };
                return true;
            }
        }
        catch (JsonException)
        {
            // Malformed JSON rejects the message instead of throwing.
            return false;
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException while reading elements also rejects the message instead
            // of propagating to the caller.
            return false;
        }
    }

    /// <summary>
    /// Numbers, null and other non-string values read as empty.
    /// </summary>
    private static string ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Accepts a JSON number or a numeric string. Fractions, out-of-range values and other kinds
    /// give the fallback; e.g. "42" gives 42, and 3.5 gives the fallback.
    /// </summary>
    private static int ReadInt(JsonElement root, string name, int fallback) =>
        root.TryGetProperty(name, out JsonElement value) ? value.ValueKind switch
        {
            JsonValueKind.Number => value.TryGetInt32(out int number) ? number : fallback,
            JsonValueKind.String when int.TryParse(value.GetString(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int number) => number,
            _ => fallback
        } : fallback;

    /// <summary>
    /// Bare ints and objects with an int uid are accepted; other items are skipped, and reading
    /// stops once five are collected.
    /// </summary>
    private static IReadOnlyList<int> ReadMentions(JsonElement root)
    {
        if (!root.TryGetProperty("mentions", out JsonElement value) ||
            value.ValueKind != JsonValueKind.Array) return [];

        var mentions = new List<int>();
        foreach (JsonElement item in value.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out int uid))
                mentions.Add(uid);
            else if (item.ValueKind == JsonValueKind.Object &&
                item.TryGetProperty("uid", out JsonElement wrapped) &&
                wrapped.ValueKind == JsonValueKind.Number && wrapped.TryGetInt32(out int wrappedUid))
                mentions.Add(wrappedUid);
            if (mentions.Count >= MaxMentions) break;
        }
        return mentions;
    }

    /// <summary>
    /// All or nothing: a non-string, unknown or duplicate item makes the whole list null, and an
    /// empty array gives an empty list.
    /// </summary>
    private static IReadOnlyList<string>? ReadRankTagList(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) return null;
        var tags = new List<string>(RankTagKeys.Length);
        foreach (JsonElement item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) return null;
            string key = item.GetString() ?? string.Empty;
            // Duplicates and unknown keys are protocol contradictions, not fallback inputs.
            if (!IsKnownRankTag(key) || tags.Contains(key, StringComparer.Ordinal)) return null;
            tags.Add(key);
            if (tags.Count > RankTagKeys.Length) return null;
        }
        return tags;
    }

    private static bool IsKnownRankTag(string value)
    {
        foreach (string key in RankTagKeys)
            if (string.Equals(key, value, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// All or nothing: one bad entry discards every link. Spans must run in order without overlap
    /// and stay inside the text.
    /// </summary>
    private static IReadOnlyList<DanmakuLink> ReadLinks(JsonElement root, string text)
    {
        if (!root.TryGetProperty("links", out JsonElement value) ||
            value.ValueKind != JsonValueKind.Array) return [];

        var links = new List<DanmakuLink>(MaxLinks);
        int previousEnd = 0;
        foreach (JsonElement item in value.EnumerateArray())
        {
            if (links.Count >= MaxLinks || item.ValueKind != JsonValueKind.Object) return [];
            if (!item.TryGetProperty("start", out JsonElement startValue) ||
                startValue.ValueKind != JsonValueKind.Number ||
                !startValue.TryGetInt32(out int start) ||
                !item.TryGetProperty("end", out JsonElement endValue) ||
                endValue.ValueKind != JsonValueKind.Number ||
                !endValue.TryGetInt32(out int end)) return [];
            // With text length 20, spans [0,5) then [5,9) pass, but [4,9) after [0,5) overlaps and
            // drops all links.
            if (start < previousEnd || end <= start || end > text.Length) return [];

            string url = ReadString(item, "url");
            // An empty URL, or one longer than 1024 chars, drops every link.
            if (url.Length == 0 || url.Length > 1024) return [];

            string label = text[start..end];
            if (!IsCleanLinkLabel(label)) return [];
            // Only absolute http or https URLs without user info are accepted.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? parsed) ||
                (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) ||
                !string.IsNullOrEmpty(parsed.UserInfo)) return [];
            // A label without a scheme is checked as https. It is then compared with the declared
            // URL on scheme, host, port, path, query and fragment, so the visible text must name
            // the same destination; a bare label therefore never matches an http URL.
            string explicitUrl = label.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                label.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? label : "https://" + label;
            if (!Uri.TryCreate(explicitUrl, UriKind.Absolute,
                out Uri? wrappedWithConfidentChat) || Uri.Compare(parsed, wrappedWithConfidentChat,
                    UriComponents.Scheme | UriComponents.Host | UriComponents.Port |
                    UriComponents.Path | UriComponents.Query | UriComponents.Fragment,
                    UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0) return [];

            // The normalized absolute form is stored, not the URL string as sent.
            links.Add(new DanmakuLink(start, end, parsed.AbsoluteUri));
            previousEnd = end;
        }
        return links;
    }

    /// <summary>
    /// Whitespace, control chars, backslash and Unicode format chars such as zero-width or
    /// direction marks are rejected; an empty label also fails.
    /// </summary>
    private static bool IsCleanLinkLabel(string label)
    {
        foreach (char character in label)
            if (char.IsWhiteSpace(character) || char.IsControl(character) ||
                character == '\\' ||
                CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.Format)
                return false;
        return label.Length > 0;
    }

    /// <summary>
    /// Unlike links, a bad entry is skipped on its own, and reading stops once five citations are
    /// accepted.
    /// </summary>
    private static IReadOnlyList<DanmakuCitation> ReadCitations(JsonElement root)
    {
        if (!root.TryGetProperty("citations", out JsonElement value) ||
            value.ValueKind != JsonValueKind.Array) return [];

        var citations = new List<DanmakuCitation>(MaxCitations);
        foreach (JsonElement item in value.EnumerateArray())
        {
            if (citations.Count >= MaxCitations) break;
            if (item.ValueKind != JsonValueKind.Object) continue;
            string page = ReadString(item, "page");
            // A page entry is resolved only through DanmakuAnswerLinks. If it cannot be resolved
            // it is skipped and never falls through to its url.
            if (page.Length > 0)
            {
                if (IsValidPageKey(page) && DanmakuAnswerLinks.TryResolvePage(page,
                    "https://launcher.example/", "zh-CN", out string pageLabel,
                    out string pageUrl)) citations.Add(new DanmakuCitation(pageLabel,
                    pageUrl));
                continue;
            }
            string url = ReadString(item, "url").Trim();
            if (url.Length == 0 || url.Length > 1024 || ContainsInvalidUrlChars(url)) continue;
            // Citation URLs must be https with a host and no user info.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
                uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) ||
                uri.Host.Length == 0) continue;

            string label = ReadString(item, "label").Trim();
            if (label.Length == 0)
                label = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                    ? uri.Host[4..] : uri.Host;
            else if (label.Length > 32) label = label[..32];
            citations.Add(new DanmakuCitation(label, uri.AbsoluteUri));
        }
        return citations;
    }

    /// <summary>
    /// Rejects the same classes as IsCleanLinkLabel, plus quote, angle brackets and backtick.
    /// </summary>
    private static bool ContainsInvalidUrlChars(string value)
    {
        foreach (char character in value)
            if (char.IsWhiteSpace(character) || char.IsControl(character) || character is
                '"' or '<' or '>' or '\\' or '`' ||
                CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.Format) return true;
        return false;
    }

    private static string SafeTruncate(string value, int maxChars)
    {
        if (value.Length <= maxChars) return value;
        int length = maxChars;
        // Keeps a surrogate pair whole; e.g. with max 200 and a high surrogate at index 199, 199
        // chars are returned.
        if (length > 0 && char.IsHighSurrogate(value[length - 1])) length--;
        return value[..length];
    }

    /// <summary>
    /// Only JSON true counts; the string "true" or the number 1 give false.
    /// </summary>
    private static bool ReadFlag(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;

    private static string ReadId(JsonElement root)
    {
        if (!root.TryGetProperty("id", out JsonElement value)) return string.Empty;

        // A numeric id keeps its raw JSON text, so 12 becomes "12" and 1.0 stays "1.0".
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Appends one of three fixed suffixes, checked in this order: AI reply, then guest, otherwise
    /// member.
    /// </summary>
    public override string ToString() => $"{Text}（{(IsAiReply ? "AI 回复" : IsGuest ? "游客" : "成员")}）";
}
