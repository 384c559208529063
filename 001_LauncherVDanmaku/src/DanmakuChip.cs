/*
 * Builds the WinUI element tree for one danmaku message card, either as a live chip or as a
 * history card, and returns a ChipVisual that keeps the leaf elements for later restyling. Build
 * and BuildHistoryItem both go through Compose. Compose stacks the head line, quote, body, answer
 * links and thinking row in a grid, then wraps them in a padded, bordered card sized from
 * ChipStyle's zoom. Avatar bitmaps come from the configured origin and live in static caches
 * shared by every card: one AI image per origin authority, and a bounded per-member cache with a
 * failure cooldown. Body links and answer pills reach the system launcher only for absolute http
 * or https addresses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using LauncherVI.Plugins;

namespace LauncherV.Danmaku;

internal static partial class DanmakuChip
{
    /// <summary>
    /// Font size at which Zoom is exactly 1. Every spacing and secondary font in ChipStyle scales
    /// by FontSize divided by this value, so a FontSize of 21 gives a zoom of 1.5.
    /// </summary>
    private const double BaseFontSize = 14;
    /// <summary>
    /// Multiplied by Zoom to give Rem, so at FontSize 14 one rem is 15 units.
    /// </summary>
    private const double RemBase = 15;
    internal const string ThinkingText = "哦鲸鲸思考中…";

    /// <summary>
    /// Sizing and feature switches for one card. Every derived size is a fixed multiple of Zoom or
    /// FontSize rounded to one decimal. For example, FontSize 21 gives Zoom 1.5, PadX 16.5, Avatar
    /// 27 and HeadFont 17.2 (0.82 × 21 = 17.22).
    /// </summary>
    internal readonly record struct ChipStyle
    {
        internal required DanmakuTheme Theme { get; init; }
        internal required double FontSize { get; init; }
        internal required double Opacity { get; init; }
        internal bool ShowAvatars { get; init; }
        internal bool ShowBadges { get; init; }
        /// <summary>
        /// Optional provider of ready-made badge elements; when it returns an element for a tag,
        /// BuildBadge uses that element instead of drawing its own pill.
        /// </summary>
        internal IRankBadgeService? Badges { get; init; }
        internal bool ShowLikes { get; init; }
        /// <summary>
        /// Base address that avatars and answer pages are resolved against. Unless it parses as an
        /// absolute http or https URI without user info, no avatar image is requested.
        /// </summary>
        internal string Origin { get; init; }
        internal string Language { get; init; }
        /// <summary>
        /// Receives short log lines about link launches and avatar address failures; when null,
        /// nothing is reported.
        /// </summary>
        internal Action<string>? Note { get; init; }

        // When positive, replaces the head line font size derived from FontSize.
        internal double HeadFontOverride { get; init; }

        internal bool SquareCorners => Theme.SquareCorners;
        internal double Zoom => FontSize / BaseFontSize;
        internal double Rem => RemBase * Zoom;
        internal double RowGap => Math.Round(4 * Zoom, 1);
        internal double PadX => Math.Round(11 * Zoom, 1);
        internal double PadY => Math.Round(8 * Zoom, 1);
        internal double CardPadX => Math.Round(10 * Zoom, 1);
        internal double CardPadY => Math.Round(8 * Zoom, 1);
        internal double CardFont => Math.Round(0.92 * FontSize, 1);
        internal double HeadFont => HeadFontOverride > 0 ? HeadFontOverride : Math.Round(0.82 * FontSize, 1);
        internal double TimeFont => Math.Round(0.72 * FontSize, 1);
        internal double HeadGap => Math.Round(5 * Zoom, 1);
        internal double Avatar => Math.Round(18 * Zoom, 1);
        internal double AvatarFont => Math.Round(10 * Zoom, 1);
        internal double LikeFont => Math.Round(10.5 * Zoom, 1);
        internal double HeartFont => Math.Round(11.5 * Zoom, 1);
        internal double QuoteFont => Math.Round(11 * Zoom, 1);
        /// <summary>
        /// Width of the quote's left rule, never thinner than 2 units: at Zoom 0.6 the scaled 1.5
        /// is raised to 2.0.
        /// </summary>
        internal double QuoteRule => Math.Max(2.0, Math.Round(2.5 * Zoom, 1));
    }

    /// <summary>
    /// Static description of one rank badge: the tag key it matches, its label, its text and border
    /// colours, and gradient stops given as an offset plus a packed 0xRRGGBB value.
    /// </summary>
    private sealed record BadgeSpec(string Key, string Label, Color Ink, Color Border, IReadOnlyList<(double Offset, uint Hex)> Stops);

    // Rank tags that render as head badges, in display order; tags outside this set stay hidden.
    private static readonly BadgeSpec[] Badges =
    [
        new("owner", "站长", Color.FromArgb(255, 255, 247, 243), Color.FromArgb(255, 217, 137, 133), [(0, 0x4C101E), (0.12, 0x77182E), (0.24, 0x9E263F), (0.30, 0xAB4B48), (0.38, 0x8E1B32), (0.50, 0x651424), (0.62, 0xA22640), (0.70, 0xA94C48), (0.84, 0x78172B), (1, 0x9A2943)]),
        new("admin", "管理", Color.FromArgb(255, 16, 36, 58), Color.FromArgb(255, 212, 230, 242), [(0, 0x6F98BD), (0.12, 0x86B1D8), (0.24, 0xC7DEEF), (0.30, 0xEAF5FB), (0.38, 0xA9CBE5), (0.50, 0x7398BC), (0.62, 0x9FC5E2), (0.70, 0xD9EBF6), (0.84, 0x6B91B8), (1, 0xA6C8E2)]),
        new("moderator", "纪委", Color.FromArgb(255, 42, 27, 56), Color.FromArgb(255, 229, 214, 239), [(0, 0x9B82AE), (0.12, 0xB39CC3), (0.24, 0xD6C5E1), (0.30, 0xF4EEF8), (0.38, 0xB8A0CA), (0.50, 0xA28AB5), (0.62, 0xDECEE8), (0.70, 0xF0E8F5), (0.84, 0x9A80AF), (1, 0xC8B5D7)]),
        new("sponsor", "共创", Color.FromArgb(255, 43, 26, 0), Color.FromArgb(255, 247, 227, 161), [(0, 0xB9852D), (0.12, 0xC9942C), (0.24, 0xF6DD8A), (0.30, 0xFFF4C4), (0.38, 0xD9A93B), (0.50, 0xBB8831), (0.62, 0xF3D47A), (0.70, 0xFFE9A6), (0.84, 0xB07D12), (1, 0xE8BD55)]),
        new("star-scout", "星探", Color.FromArgb(255, 255, 240, 255), Color.FromArgb(255, 233, 166, 255), [(0, 0x3F145F), (0.12, 0x63228B), (0.24, 0xB65BE0), (0.30, 0xF0B6FF), (0.38, 0x7E30AD), (0.50, 0x4B176D), (0.62, 0xCF73EE), (0.70, 0xF6C9FF), (0.84, 0x5C1D83), (1, 0xA948CA)]),
        new("vice-city", "罪都", Color.FromArgb(255, 116, 51, 75), Color.FromArgb(255, 243, 209, 127), [(0, 0xDC7699), (0.23, 0xF4A1C0), (0.39, 0xFFE7A0), (0.46, 0xFFF4D1), (0.58, 0xE994B1), (0.76, 0xF6C86F), (1, 0xDA7899)]),
        new("ai", "AI 纪委", Color.FromArgb(255, 255, 241, 199), Color.FromArgb(255, 217, 173, 101), [(0, 0x131F59), (0.14, 0x243D9B), (0.26, 0x3955BF), (0.33, 0x5E472A), (0.40, 0x2D468E), (0.52, 0x192E76), (0.65, 0x364FBA), (0.72, 0x694F32), (0.81, 0x243D9B), (1, 0x182A70)]),
    ];

    // Member-group tag colours, indexed by group tag minus one.
    private static readonly Color[] GroupTagColors =
    [
        Color.FromArgb(255, 0xC0, 0x92, 0xF5),
        Color.FromArgb(255, 0x6E, 0x9F, 0xF5),
        Color.FromArgb(255, 0x81, 0xF5, 0xCC),
        Color.FromArgb(255, 0xF5, 0xBE, 0x6D),
        Color.FromArgb(255, 0xF5, 0x70, 0x72),
        Color.FromArgb(255, 0xF5, 0x85, 0xB9),
        Color.FromArgb(255, 0xA4, 0xBA, 0xF5),
        Color.FromArgb(255, 0xF5, 0x89, 0x66),
    ];

    // One decoded image per origin; reused across cards.
    private const string AiAvatarPath = "/assets/ohjingjing-avatar.webp";
    // After a failure the same URI is held back for a while instead of re-requested per chip.
    private const long AvatarFailureCooldownMs = 60_000;
    /// <summary>
    /// Shared AI avatar bitmap for the current origin; null until first requested and again after a
    /// load failure.
    /// </summary>
    private static BitmapImage? _aiAvatar;
    /// <summary>
    /// Authority (scheme, host, port) the cached AI bitmap belongs to; a request with a different
    /// authority discards the bitmap.
    /// </summary>
    private static string _aiAvatarOrigin = string.Empty;
    /// <summary>
    /// Environment.TickCount64 value before which no new AI avatar request is made; zero means no
    /// cooldown.
    /// </summary>
    private static long _aiAvatarRetryAfter;
    // Member avatars differ per author, so they get a bounded cache that evicts the oldest entry first.
    private const int MemberAvatarCacheLimit = 128;
    /// <summary>
    /// Member bitmaps keyed by origin authority plus avatar hash, compared ordinally.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> MemberAvatarCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys in the order they were added to MemberAvatarCache; eviction dequeues from the front, so
    /// the oldest insertion is removed first.
    /// </summary>
    private static readonly Queue<string> MemberAvatarOrder = new();

    // uri -> expiry tick of the failure cooldown; kept apart from MemberAvatarCache.
    private static readonly Dictionary<string, long> FailedMemberAvatars = new(StringComparer.Ordinal);

    /// <summary>
    /// Live chip: no time text and no quote button, the quote placed above the body, body wrapping
    /// chosen by the caller, and the width capped at maxWidth when it is finite.
    /// </summary>
    internal static ChipVisual Build(
        DanmakuMessage message,
        DanmakuPalette palette,
        ChipStyle style,
        double maxWidth,
        bool wrap,
        string quoteText) =>
        Compose(message, palette, style, maxWidth, wrap, quoteText, history: false, timeText: string.Empty, null);

    /// <summary>
    /// History card: unbounded width, wrapped text, the press time in UTC+8, an optional quote
    /// button in the head line and the quoted text placed below the body.
    /// </summary>
    internal static ChipVisual BuildHistoryItem(
        DanmakuMessage message,
        DanmakuPalette palette,
        ChipStyle style,
        string quoteText,
        Action<DanmakuMessage>? onQuote = null) =>
        Compose(message, palette, style, double.PositiveInfinity, wrap: true, quoteText, history: true, FormatTime(message.CreatedAt), onQuote);

    /// <summary>First display glyph — an astral code point, never a stray UTF-16 half.</summary>
    internal static string InitialOf(string text) =>
        text.Length == 0 ? "游" :
        char.IsHighSurrogate(text[0]) && text.Length > 1 ? text.Substring(0, 2) : text.Substring(0, 1);

    /// <summary>昵称 or its identity fallback — what the head line and avatar initial show.</summary>
    internal static string DisplayName(DanmakuMessage message, string? language = null) =>
        message.Nickname.Length > 0 ? message.Nickname :
        message.IsAi ? DanmakuLocale.BotName(language) :
        message.Member ? DanmakuLocale.MemberFallbackName(language) :
        message.Admin || message.Staff.Length > 0 ? DanmakuLocale.AdminFallbackName(language) :
        DanmakuLocale.GuestName(language);

    // Anonymous messages and moderation notices show neither avatar nor name.
    private static bool IsAnonymous(DanmakuMessage message) => message.Anonymous || message.IsModeration;

    // Rows top to bottom: head line, live quote, body, answer links, history quote, thinking row.
    // A theme stripe, when present, runs down the left edge.
    private static ChipVisual Compose(
        DanmakuMessage message,
        DanmakuPalette palette,
        ChipStyle style,
        double maxWidth,
        bool wrap,
        string quoteText,
        bool history,
        string timeText,
        Action<DanmakuMessage>? onQuote)
    {
        // The appearance is resolved once from theme, palette, opacity and history flag, and each
        // element below takes its brushes from it; ChipVisual.ApplyTheme later repaints the same
        // elements from a fresh appearance. Rows are appended through AddRow, so a row's index is
        // simply the order in which its block runs.
        var theme = style.Theme;
        var appearance = theme.ResolveCard(palette, style.Opacity, history);
        // Moderation notices take no likes; this flag later turns off hit testing for the whole
        // card.
        bool likeable = !message.IsModeration;
        bool anonymous = IsAnonymous(message);
        // RowSpacing puts RowGap between rows, which is 4 units at Zoom 1.
        var rows = new Grid { RowSpacing = style.RowGap };
        int row = 0;
        // The builders fill these lists as they create elements, and ChipVisual receives them so
        // ApplyTheme can reach the rank badges, answer pills and body hyperlinks later.
        var rankBadges = new List<FrameworkElement>();
        var answerPills = new List<(Border Border, TextBlock Text)>();
        var bodyLinks = new List<Hyperlink>();

        // Appends an Auto-height row and places the element in it. The post-increment keeps row
        // numbers consecutive when optional rows are skipped.
        void AddRow(FrameworkElement element)
        {
            rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(element, row++);
            rows.Children.Add(element);
        }

        var head = BuildHead(message, palette, style, appearance, maxWidth, anonymous, history, timeText, onQuote, rankBadges);
        // A head with nothing in it adds no row, so the body becomes row 0 and no empty gap
        // appears above it.
        if (head.HasContent)
        {
            AddRow(head.Root);
        }

        Border? quoteBorder = null;
        TextBlock? quoteBlock = null;
        // Live chips show the quote above the body, while history cards show it below the body and
        // answer links. Whichever quote is built is the one ChipVisual restyles.
        if (quoteText.Length > 0 && !history)
        {
            var (border, text) = BuildQuote(quoteText, style, appearance);
            quoteBorder = border;
            quoteBlock = text;
            AddRow(border);
        }

        var body = BuildBody(message, style, appearance, wrap, history, bodyLinks);
        AddRow(body);

        // Only AI answers with a page or at least one citation get a links row.
        // BuildAnswerLinksRow still returns null when nothing resolves or every URL is empty or a
        // duplicate.
        if (message.IsAi && (message.Page.Length > 0 || message.Citations.Count > 0))
        {
            var links = BuildAnswerLinksRow(message, style, appearance, answerPills);
            if (links is not null)
            {
                AddRow(links);
            }
        }

        if (quoteText.Length > 0 && history)
        {
            var (border, text) = BuildQuote(quoteText, style, appearance);
            quoteBorder = border;
            quoteBlock = text;
            AddRow(border);
        }

        ThinkingBadge? thinking = null;
        // Every live chip except a moderation notice reserves a thinking row. ThinkingBadge builds
        // it collapsed, and it appears only when shown through ChipVisual.
        if (!history && !message.IsModeration)
        {
            thinking = new ThinkingBadge(style, appearance);
            AddRow(thinking.Root);
        }

        Border? stripe = null;
        FrameworkElement content = rows;
        // A theme stripe turns the content into a two-column grid, with the 3-unit stripe in an
        // Auto column and the rows in a star column. The stripe's right margin is 8 × Zoom; with
        // its width that makes the 11 × Zoom that BuildHead subtracts when sizing the name.
        if (appearance.Stripe is { } stripeColor)
        {
            stripe = new Border
            {
                Width = 3,
                Background = new SolidColorBrush(stripeColor),
                CornerRadius = style.SquareCorners ? new CornerRadius(0) : new CornerRadius(1.5),
                Margin = new Thickness(0, 1, Math.Round(8 * style.Zoom, 1), 1),
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            var framed = new Grid();
            framed.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            framed.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(stripe, 0);
            Grid.SetColumn(rows, 1);
            framed.Children.Add(stripe);
            framed.Children.Add(rows);
            content = framed;
        }

        // History cards use the card paddings and live chips the chip paddings: at Zoom 1 that is
        // 10 by 8 versus 11 by 8 units.
        double padX = history ? style.CardPadX : style.PadX;
        double padY = history ? style.CardPadY : style.PadY;
        var card = new Border
        {
            Background = new SolidColorBrush(appearance.Background),
            BorderBrush = new SolidColorBrush(appearance.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = theme.CardRadius(style.Zoom),
            Padding = new Thickness(padX, padY, padX, padY),
            IsHitTestVisible = likeable,
            Child = content,
        };
        // Live chips are at least 108 × Zoom wide (108 at Zoom 1, 162 at Zoom 1.5); history cards
        // have no minimum.
        if (!history)
        {
            card.MinWidth = Math.Round(108 * style.Zoom, 1);
        }

        // History cards pass positive infinity here, which leaves MaxWidth unset.
        if (double.IsFinite(maxWidth))
        {
            card.MaxWidth = maxWidth;
        }

        // The accessible name is the display name plus the raw message text, set even for
        // anonymous messages whose name is not drawn.
        AutomationProperties.SetName(card, DisplayName(message, style.Language) + ": " + message.Text);
        // Argument order must match the ChipVisual constructor. hasHead is passed as !anonymous
        // rather than head.HasContent, so the card reports a head whenever the author is not
        // hidden.
        return new ChipVisual(
            card,
            stripe,
            head.AvatarFrame,
            head.AvatarInitial,
            head.NameText,
            body,
            bodyLinks,
            quoteBorder,
            quoteBlock,
            head.TimeText,
            head.QuoteButton,
            head.LikeCount,
            head.LikeHeart,
            head.LikePanel,
            thinking,
            rankBadges,
            head.GroupBadge,
            answerPills,
            message,
            palette,
            appearance,
            style.Zoom,
            history,
            !anonymous,
            likeable,
            message.Likes,
            head.AvatarKind,
            head.BadgeText,
            quoteText);
    }

    /// <summary>
    /// Lays out the head in three columns: avatar, name and badges on the left (Auto), an optional
    /// history time in the star column, and the like panel or quote button plus like on the right
    /// (Auto). While adding left-side elements it sums their widths and counts them for the
    /// name-width step at the end. rankBadges receives each rank badge for later restyling.
    /// </summary>
    private static HeadParts BuildHead(
        DanmakuMessage message,
        DanmakuPalette palette,
        ChipStyle style,
        DanmakuTheme.CardAppearance appearance,
        double maxWidth,
        bool anonymous,
        bool history,
        string timeText,
        Action<DanmakuMessage>? onQuote,
        List<FrameworkElement> rankBadges)
    {
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The middle star column never shrinks below 10 units.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 10 });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = style.HeadGap,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // AvatarKind and BadgeText are plain descriptions reported by ChipVisual.Describe; they
        // keep these defaults when no avatar or badge is added.
        string avatarKind = "无";
        string badgeText = string.Empty;
        double badgeWidth = 0;
        int badgeCount = 0;
        Grid? avatarFrame = null;
        TextBlock? avatarInitial = null;
        TextBlock? nameView = null;
        (Border Badge, TextBlock Text, Windows.UI.Color Color)? groupBadge = null;
        if (!anonymous)
        {
            var display = DisplayName(message, style.Language);
            // Avatars are drawn only for members and the AI; all other authors show just the name.
            if (style.ShowAvatars && (message.Member || message.IsAi))
            {
                (avatarFrame, avatarInitial, avatarKind) = BuildAvatar(message, display, style, appearance);
                left.Children.Add(avatarFrame);
                // Widths are summed only for fixed-size parts. The name counts toward badgeCount
                // but not badgeWidth, because its width is what the end step solves for.
                badgeWidth += style.Avatar;
                badgeCount++;
            }

            var nameBlock = new TextBlock
            {
                Text = display,
                FontSize = style.HeadFont,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(message.IsGuest ? appearance.GuestNameInk : appearance.NameInk),
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            nameView = nameBlock;
            left.Children.Add(nameBlock);
            badgeCount++;

            if (style.ShowBadges)
            {
                foreach (var tag in ResolveBadges(message))
                {
                    // A sponsor tag can follow the message colour. Its colour id is the message
                    // colour, or default when that is blank, and it goes to the badge service and
                    // switches BuildBadge to palette colours.
                    bool followColor = tag.Key is "sponsor" && message.SponsorTagFollowColor;
                    string? sponsorColorId = followColor
                        ? string.IsNullOrWhiteSpace(message.Color) ? "default" : message.Color
                        : null;
                    var badge = BuildBadge(tag, style, palette, followColor, sponsorColorId);
                    // Measuring with unlimited space yields the badge's natural width before
                    // layout, so that width can come out of the name's budget.
                    badge.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
                    badgeWidth += badge.DesiredSize.Width;
                    badgeCount++;
                    left.Children.Add(badge);
                    rankBadges.Add(badge);
                    // Labels of all added badges are joined with + in the order added, for
                    // Describe.
                    badgeText = badgeText.Length == 0 ? tag.Label : badgeText + "+" + tag.Label;
                }
            }
        }

        // Group badges sit outside the anonymity check, so an anonymous message with a group tag
        // from 1 to 8 still shows one; AI messages and moderation notices never do. Tag 1 takes
        // the first colour and tag 8 the last.
        if (style.ShowBadges && message.GroupTag is >= 1 and <= 8 && !message.IsAi && !message.IsModeration)
        {
            var color = GroupTagColors[Math.Clamp(message.GroupTag - 1, 0, GroupTagColors.Length - 1)];
            var (badge, text) = BuildGroupTagBadge(message.GroupTag, color, style);
            badge.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            badgeWidth += badge.DesiredSize.Width;
            badgeCount++;
            left.Children.Add(badge);
            groupBadge = (badge, text, color);
            string key = $"{message.GroupTag}群";
            badgeText = badgeText.Length == 0 ? key : badgeText + "+" + key;
        }

        Grid.SetColumn(left, 0);
        head.Children.Add(left);

        FrameworkElement? like = null;
        TextBlock? likeCount = null;
        TextBlock? likeHeart = null;
        // The like panel is built and measured before placement because its width also comes off
        // the name budget, whether it ends up alone or beside the quote button.
        if (style.ShowLikes && !message.IsModeration)
        {
            (like, likeCount, likeHeart) = BuildLike(style, appearance);
            like.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        }

        Button? quoteBtn = null;
        // History cards with a quote handler get a compact quote button next to the like count.
        if (history && onQuote is not null && !message.IsModeration)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = Math.Round(6 * style.Zoom, 1),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var quote = new Button
            {
                Content = DanmakuLocale.QuoteShortLabel(style.Language),
                FontSize = style.TimeFont,
                Padding = new Thickness(Math.Round(6 * style.Zoom, 1), 1, Math.Round(6 * style.Zoom, 1), 1),
                MinWidth = 0,
                MinHeight = 0,
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(appearance.Border),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                Foreground = new SolidColorBrush(appearance.TimeInk),
                CornerRadius = style.Theme.SmallRadius(style.Zoom),
                VerticalAlignment = VerticalAlignment.Center,
            };
            quoteBtn = quote;
            // The grid reacts to taps for its own gesture quoting; a button tap must not double-quote.
            quote.Tapped += (_, args) => args.Handled = true;
            // The message is copied to a local so the click handler hands this card's message to
            // onQuote.
            var captured = message;
            quote.Click += (_, _) => onQuote(captured);
            row.Children.Add(quote);
            if (like is not null)
            {
                row.Children.Add(like);
            }

            Grid.SetColumn(row, 2);
            head.Children.Add(row);
        }
        else if (like is not null)
        {
            Grid.SetColumn(like, 2);
            head.Children.Add(like);
        }

        TextBlock? time = null;
        // Time text appears only on history cards and only when FormatTime produced something, so
        // an unparsable timestamp leaves the middle column empty.
        if (history && timeText.Length > 0)
        {
            time = new TextBlock
            {
                Text = timeText,
                FontSize = style.TimeFont,
                Foreground = new SolidColorBrush(appearance.TimeInk),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(style.HeadGap, 0, style.HeadGap, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            Grid.SetColumn(time, 1);
            head.Children.Add(time);
        }

        // Long display names shrink to what the fixed-side widgets leave free rather than pushing
        // the heart off the row.
        if (nameView is not null && double.IsFinite(maxWidth))
        {
            // Worked example at Zoom 1 in a 400-unit chip with a stripe, an avatar and one 30-unit
            // badge. The stripe takes 11, badgeWidth is 18 + 30 = 48, and badgeCount 3 gives gaps
            // of 2 × 5 + 5 = 15. So free = 400 − 22 − 11 − 48 − 15 = 304, and a 30-unit like panel
            // leaves 274. The name never gets less than 28 units.
            double stripe = appearance.Stripe is null ? 0 : 11 * style.Zoom;
            double gaps = Math.Max(0, badgeCount - 1) * style.HeadGap + style.HeadGap;
            double free = maxWidth - style.PadX * 2 - stripe - badgeWidth - gaps;
            if (like is not null)
            {
                free -= like.DesiredSize.Width;
            }

            nameView.MaxWidth = Math.Max(28.0, free);
        }

        // The head counts as having content when anything went into the left side, the middle or
        // the right. An anonymous message with likes off, no group badge and no time or quote
        // button returns false.
        bool hasHead = badgeCount > 0 || like is not null || time is not null || quoteBtn is not null;
        return new HeadParts(head, hasHead, avatarFrame, avatarInitial, nameView, time, quoteBtn, likeCount, likeHeart, like, groupBadge, avatarKind, badgeText);
    }

    // The answer body: plain text unless the message carries links. Link spans render as
    // link-coloured Hyperlinks that hand the URL to the system handler; everything else stays
    // normal text.
    private static FrameworkElement BuildBody(
        DanmakuMessage message,
        ChipStyle style,
        DanmakuTheme.CardAppearance appearance,
        bool wrap,
        bool history,
        List<Hyperlink> bodyLinks)
    {
        // Body text uses the full chip font on live chips and 0.92 × FontSize on history cards
        // (12.9 at FontSize 14). Without links it returns a plain TextBlock. With links it walks
        // message.Links in order: a Run for text before each span, a Hyperlink for the span, and a
        // final Run for the rest. Spans are sliced straight from message.Text, so they must be
        // ascending and lie inside the text.
        double textSize = history ? style.CardFont : style.FontSize;
        var body = new SolidColorBrush(appearance.BodyInk);
        if (message.Links.Count == 0)
        {
            return new TextBlock
            {
                Text = message.Text,
                FontSize = textSize,
                FontWeight = message.IsModeration ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                Foreground = body,
                IsTextSelectionEnabled = false,
            };
        }

        var linkBrush = new SolidColorBrush(appearance.LinkInk);
        var paragraph = new Paragraph();
        // Shared by this body's hyperlinks and its Tapped handler: a link click sets it, and the
        // next tap on the block clears it.
        bool linkJustClicked = false;
        int cursor = 0;
        foreach (var link in message.Links)
        {
            if (link.Start > cursor)
            {
                // For 20 characters of text with one link from 5 to 12, this yields Run [0,5),
                // Hyperlink [5,12) and, after the loop, Run [12,20).
                paragraph.Inlines.Add(new Run { Text = message.Text[cursor..link.Start] });
            }

            var hyperlink = new Hyperlink { Foreground = linkBrush, UnderlineStyle = UnderlineStyle.Single };
            hyperlink.Inlines.Add(new Run { Text = message.Text[link.Start..link.End] });
            // Each hyperlink captures its own URL; LaunchUriSafe drops anything that is not an
            // absolute http or https address.
            string capturedUrl = link.Url;
            hyperlink.Click += (_, _) =>
            {
                linkJustClicked = true;
                LaunchUriSafe(capturedUrl, style.Note);
            };
            // Kept so ApplyTheme can repaint each link with the new link colour.
            bodyLinks.Add(hyperlink);
            paragraph.Inlines.Add(hyperlink);
            cursor = link.End;
        }

        if (cursor < message.Text.Length)
        {
            paragraph.Inlines.Add(new Run { Text = message.Text[cursor..] });
        }

        var rich = new RichTextBlock
        {
            FontSize = textSize,
            FontWeight = message.IsModeration ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Foreground = body,
            IsTextSelectionEnabled = false,
        };
        rich.Blocks.Add(paragraph);
        // Suppress the built-in Tapped quote gesture when the tap came from a Hyperlink. The
        // Hyperlink's Click fires before this Tapped handler in the same pointer dispatch.
        rich.Tapped += (_, args) =>
        {
            if (!linkJustClicked)
            {
                return;
            }
            linkJustClicked = false;
            args.Handled = true;
        };
        return rich;
    }

    /// <summary>
    /// Gathers the resolved page link and every citation, skipping empty URLs and any URL already
    /// seen (case-insensitive), then lays them out as pills three per row; five entries give rows
    /// of 3 and 2. Each pill shows its label trimmed at 136 × Zoom and the URL as a tooltip.
    /// Returns null when no entry is left.
    /// </summary>
    private static FrameworkElement? BuildAnswerLinksRow(
        DanmakuMessage message,
        ChipStyle style,
        DanmakuTheme.CardAppearance appearance,
        List<(Border Border, TextBlock Text)> answerPills)
    {
        var entries = new List<(string Label, string Url)>(6);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The page is added first, so it wins over a citation with the same URL; TryResolvePage
        // decides its label and URL from the page value, origin and language.
        if (message.Page.Length > 0 && DanmakuAnswerLinks.TryResolvePage(message.Page, style.Origin, style.Language, out string pageLabel, out string pageUrl))
        {
            if (seen.Add(pageUrl))
            {
                entries.Add((pageLabel, pageUrl));
            }
        }

        foreach (var citation in message.Citations)
        {
            if (citation.Url.Length == 0 || !seen.Add(citation.Url))
            {
                continue;
            }
            entries.Add((citation.Label, citation.Url));
        }

        if (entries.Count == 0)
        {
            return null;
        }

        var host = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = Math.Round(4 * style.Zoom, 1),
            Margin = new Thickness(0, Math.Round(2 * style.Zoom, 1), 0, 0),
        };
        double pillFont = Math.Round(11 * style.Zoom, 1);
        const int PerRow = 3;
        for (int rowStart = 0; rowStart < entries.Count; rowStart += PerRow)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Math.Round(5 * style.Zoom, 1) };
            int rowEnd = Math.Min(entries.Count, rowStart + PerRow);
            for (int i = rowStart; i < rowEnd; i++)
            {
                var (label, url) = entries[i];
                var text = new TextBlock
                {
                    Text = label,
                    FontSize = pillFont,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(appearance.AnswerPillInk),
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = Math.Round(136 * style.Zoom, 1),
                };
                var pill = new Border
                {
                    Background = new SolidColorBrush(appearance.AnswerPillBackground),
                    BorderBrush = new SolidColorBrush(appearance.AnswerPillBorder),
                    BorderThickness = new Thickness(1),
                    CornerRadius = style.Theme.SmallRadius(style.Zoom),
                    Padding = new Thickness(
                        Math.Round(6 * style.Zoom, 1),
                        Math.Round(2 * style.Zoom, 1),
                        Math.Round(6 * style.Zoom, 1),
                        Math.Round(2 * style.Zoom, 1)),
                    Child = text,
                };
                ToolTipService.SetToolTip(pill, url);
                string capturedUrl = url;
                pill.Tapped += (_, args) =>
                {
                    // Marking the tap handled stops it from bubbling further up the card's element
                    // tree before the URL is opened.
                    args.Handled = true;
                    LaunchUriSafe(capturedUrl, style.Note);
                };
                answerPills.Add((pill, text));
                row.Children.Add(pill);
            }
            host.Children.Add(row);
        }

        return host;
    }

    /// <summary>
    /// Rejects anything that is not an absolute http or https URI, so file paths, custom schemes
    /// and relative strings are silently ignored. Accepted URIs are launched without awaiting, and
    /// the task reports its own outcome through the note callback.
    /// </summary>
    private static void LaunchUriSafe(string url, Action<string>? note)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }
        _ = LaunchUriObservedAsync(uri, note);
    }

    // Observes the launch result so a failed or unhandled hand-off is logged instead of dropped.
    internal static async Task LaunchUriObservedAsync(Uri target, Action<string>? log)
    {
        // Launches with the application picker requested, so the system asks which app should open
        // the link. A COMException, ArgumentException or InvalidOperationException is logged with
        // its type name, and a false result is logged apart from success.
        bool launched;
        try
        {
            launched = await Launcher.LaunchUriAsync(
                target,
                new LauncherOptions { DisplayApplicationPicker = true });
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or InvalidOperationException)
        {
            log?.Invoke($"弹幕答案：打开链接失败（{ex.GetType().Name}）");
            return;
        }

        log?.Invoke(launched
            ? "弹幕答案：链接已发送给系统处理"
            : "弹幕答案：链接未被处理（没有可打开它的应用）");
    }

    /// <summary>
    /// Builds a frame of Avatar size holding the name's initial, then layers the image on top when
    /// an image source resolves. The returned kind text tells Describe whether the avatar is only
    /// the initial, an AI image or a member image. For the AI the hash is ignored and the shared AI
    /// image is used.
    /// </summary>
    private static (Grid Root, TextBlock Initial, string Kind) BuildAvatar(
        DanmakuMessage message,
        string display,
        ChipStyle style,
        DanmakuTheme.CardAppearance appearance)
    {
        var initial = new TextBlock
        {
            Text = InitialOf(display),
            FontSize = style.AvatarFont,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(appearance.AvatarInk),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var frame = new Grid
        {
            Width = style.Avatar,
            Height = style.Avatar,
            Background = new SolidColorBrush(appearance.AvatarBackground),
            CornerRadius = style.SquareCorners ? new CornerRadius(0) : new CornerRadius(style.Avatar / 2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        frame.Children.Add(initial);
        var source = ResolveAvatarSource(style.Origin, message.IsAi, message.Member ? message.Avatar : string.Empty, style.Note);
        if (source is null)
        {
            return (frame, initial, "首字「" + InitialOf(display) + "」");
        }

        // The initial glyph is painted first and the real bitmap layered over it, so a decode
        // failure or a slow image leaves the initial underneath instead of a blank.
        var image = new Image { Stretch = Stretch.UniformToFill, Visibility = Visibility.Collapsed };
        image.ImageOpened += (_, _) => image.Visibility = Visibility.Visible;
        image.ImageFailed += (_, _) => image.Visibility = Visibility.Collapsed;
        image.Source = source;
        // A BitmapImage whose pixel size resolves synchronously (already cached / local) opens
        // before the handler above is attached, so reveal it directly in that case.
        if (source is BitmapImage bmp && bmp.PixelWidth > 0)
        {
            image.Visibility = Visibility.Visible;
        }

        frame.Children.Add(image);
        return (frame, initial, message.IsAi ? "AI 图（首字兜底）" : "成员图（首字兜底）");
    }

    // Only absolute http(s) origins without user info become image requests; anything else
    // keeps the initial.
    internal static ImageSource? ResolveAvatarSource(string origin, bool isAi, string avatarHash, Action<string>? note = null)
    {
        // The AI always uses the shared AI image. A member needs a 32-character hash accepted by
        // DanmakuMessage.IsLowerHex; anything else, including an empty hash, returns null so only
        // the initial shows.
        if (isAi)
        {
            return AiAvatarSource(origin, note);
        }

        return avatarHash.Length == 32 && DanmakuMessage.IsLowerHex(avatarHash, 32)
            ? MemberAvatarSource(origin, avatarHash, note)
            : null;
    }

    /// <summary>
    /// Accepts only a non-empty absolute URI with an http or https scheme and no user info; on
    /// every rejection origin stays null and the method returns false.
    /// </summary>
    private static bool TryParseSafeHttpOrigin(string originText, out Uri? origin)
    {
        origin = null;
        if (originText.Length == 0 || !Uri.TryCreate(originText, UriKind.Absolute, out var parsedOrigin))
        {
            return false;
        }
        if (parsedOrigin.Scheme != Uri.UriSchemeHttps && parsedOrigin.Scheme != Uri.UriSchemeHttp)
        {
            return false;
        }
        if (!string.IsNullOrEmpty(parsedOrigin.UserInfo))
        {
            return false;
        }
        origin = parsedOrigin;
        return true;
    }

    /// <summary>
    /// Keeps one AI bitmap per origin authority. The steps run in order: reset state when the
    /// authority changed, refuse during a failure cooldown, reuse the cached bitmap, otherwise
    /// create one for the fixed path. A load failure clears the bitmap and starts a 60-second
    /// cooldown, but only if the authority is unchanged since the request, so a late failure from
    /// an old origin cannot block the new one.
    /// </summary>
    private static ImageSource? AiAvatarSource(string originText, Action<string>? note)
    {
        if (!TryParseSafeHttpOrigin(originText, out var origin) || origin is null)
        {
            return null;
        }

        // GetLeftPart(Authority) keeps scheme, host and port and drops any path, so two origins
        // that differ only in path share one bitmap.
        string authority = origin.GetLeftPart(UriPartial.Authority);
        if (!string.Equals(_aiAvatarOrigin, authority, StringComparison.OrdinalIgnoreCase))
        {
            // Origin changed: reset the backoff along with the cache and try the new origin right away.
            _aiAvatar = null;
            _aiAvatarOrigin = authority;
            _aiAvatarRetryAfter = 0;
        }

        if (Environment.TickCount64 < _aiAvatarRetryAfter)
        {
            return null;
        }

        if (_aiAvatar is not null)
        {
            return _aiAvatar;
        }

        try
        {
            // Decoded at 36 pixels wide whatever the on-screen size; at Zoom 1 the avatar is 18
            // units, so this is twice its displayed width.
            var decoded = new BitmapImage
            {
                UriSource = new Uri(origin, AiAvatarPath),
                DecodePixelWidth = 36,
            };
            string failedOrigin = authority;
            decoded.ImageFailed += (_, _) =>
            {
                if (string.Equals(_aiAvatarOrigin, failedOrigin, StringComparison.OrdinalIgnoreCase))
                {
                    _aiAvatar = null;
                    _aiAvatarRetryAfter = Environment.TickCount64 + AvatarFailureCooldownMs;
                }
            };
            _aiAvatar = decoded;
            return _aiAvatar;
        }
        catch (Exception ex) when (ex is UriFormatException or ArgumentException)
        {
            // A malformed combined address also starts the cooldown, so the same bad origin is not
            // retried for 60 seconds.
            _aiAvatarRetryAfter = Environment.TickCount64 + AvatarFailureCooldownMs;
            note?.Invoke("AI 头像：地址不成立（" + ex.GetType().Name + "），保留首字兜底");
            return null;
        }
    }

    /// <summary>
    /// Keeps one bitmap per origin authority and avatar hash. An expired failure entry is removed
    /// and the request goes ahead, and a cached bitmap is reused. Otherwise a new bitmap is
    /// created, the cache is trimmed below its 128-entry limit from the oldest insertion, and the
    /// new key is recorded as newest.
    /// </summary>
    private static ImageSource? MemberAvatarSource(string originText, string avatarHash, Action<string>? note)
    {
        if (!TryParseSafeHttpOrigin(originText, out var origin) || origin is null)
        {
            return null;
        }

        // Keyed by origin and hash; a key still in its failure cooldown is not requested again.
        string key = origin.GetLeftPart(UriPartial.Authority) + "|" + avatarHash;
        if (FailedMemberAvatars.TryGetValue(key, out long expiresAt))
        {
            if (Environment.TickCount64 < expiresAt) return null;
            FailedMemberAvatars.Remove(key);
        }
        if (MemberAvatarCache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        try
        {
            var decoded = new BitmapImage
            {
                UriSource = new Uri(origin, "/api/danmaku/avatar/" + avatarHash + ".png"),
                DecodePixelWidth = 36,
            };
            string capturedKey = key;
            decoded.ImageFailed += (_, _) =>
            {
                // Bound the negative cache too, then record the cooldown and drop the failed bitmap.
                if (FailedMemberAvatars.Count >= 256) FailedMemberAvatars.Clear();
                // The cooldown runs from the failure time: a failure at tick T blocks the key
                // until T + 60 000 ms.
                FailedMemberAvatars[capturedKey] = Environment.TickCount64 + AvatarFailureCooldownMs;
                MemberAvatarCache.Remove(capturedKey);
            };
            // With 128 entries cached, a new key first makes the loop remove the oldest keys until
            // the count is 127; the new entry brings it back to 128.
            if (MemberAvatarCache.Count >= MemberAvatarCacheLimit)
            {
                // The order queue can hold keys already removed by a failure handler, so the loop
                // also stops once the queue is empty.
                while (MemberAvatarOrder.Count > 0 && MemberAvatarCache.Count >= MemberAvatarCacheLimit)
                {
                    MemberAvatarCache.Remove(MemberAvatarOrder.Dequeue());
                }
            }
            MemberAvatarCache[key] = decoded;
            MemberAvatarOrder.Enqueue(key);
            return decoded;
        }
        catch (Exception ex) when (ex is UriFormatException or ArgumentException)
        {
            note?.Invoke("成员头像：地址不成立（" + ex.GetType().Name + "），保留首字兜底");
            return null;
        }
    }

    /// <summary>
    /// AI messages get exactly the ai badge and their rank tags are ignored. Other messages get one
    /// badge per VisibleRankTags entry that matches a known key, in the order the tags are listed;
    /// unknown tags yield nothing.
    /// </summary>
    private static IEnumerable<BadgeSpec> ResolveBadges(DanmakuMessage message)
    {
        if (message.IsAi)
        {
            // Find cannot return null here because the ai key is in the Badges table.
            yield return Find("ai")!;
            yield break;
        }

        foreach (var key in message.VisibleRankTags)
        {
            var spec = Find(key);
            if (spec is not null)
            {
                yield return spec;
            }
        }
    }

    /// <summary>
    /// Linear, case-sensitive ordinal lookup over the seven specs; returns null when no key
    /// matches.
    /// </summary>
    private static BadgeSpec? Find(string key)
    {
        foreach (var badge in Badges)
        {
            if (string.Equals(badge.Key, key, StringComparison.Ordinal))
            {
                return badge;
            }
        }

        return null;
    }

    // The badge service may supply its own element; otherwise a gradient pill, or the message's
    // palette when a sponsor tag follows the message colour.
    private static FrameworkElement BuildBadge(
        BadgeSpec spec,
        ChipStyle style,
        DanmakuPalette palette,
        bool followColor,
        string? sponsorColorId)
    {
        // Badge text is 0.84 × HeadFont: with FontSize 14, HeadFont is 11.5 and the badge font
        // 9.7. The badge service gets the same size, so provided and drawn badges share one text
        // size.
        double badgeFont = Math.Round(0.84 * style.HeadFont, 1);
        var provided = style.Badges?.Create(spec.Key, sponsorColorId, badgeFont);
        if (provided is not null)
        {
            // A provided element only gets its vertical alignment set; its colours and corners
            // come from the provider, and ApplyTheme reshapes only badges that are Borders.
            provided.VerticalAlignment = VerticalAlignment.Center;
            return provided;
        }

        Brush background;
        Color edge;
        Color ink;
        if (followColor)
        {
            // Following the message colour uses the palette's surface at alpha 245 of 255, plus
            // the palette border and ink.
            background = new SolidColorBrush(Color.FromArgb(245, palette.Surface.R, palette.Surface.G, palette.Surface.B));
            edge = palette.Border;
            ink = palette.Ink;
        }
        else
        {
            // The gradient runs left to right with a slight downward tilt, from (0,0) to (1,0.2)
            // relative to the badge.
            var gradient = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0.2),
            };
            // Each stop's packed value is split into red, green and blue bytes by shifting 16, 8
            // and 0 bits and truncating to a byte; every stop is fully opaque.
            foreach (var (offset, hex) in spec.Stops)
            {
                gradient.GradientStops.Add(new GradientStop
                {
                    Offset = offset,
                    Color = Color.FromArgb(255, (byte)(hex >> 16), (byte)(hex >> 8), (byte)hex),
                });
            }

            background = gradient;
            edge = spec.Border;
            ink = spec.Ink;
        }

        return new Border
        {
            Background = background,
            BorderBrush = new SolidColorBrush(edge),
            BorderThickness = new Thickness(1),
            CornerRadius = style.Theme.SmallRadius(style.Zoom),
            Padding = new Thickness(
                Math.Round(4 * style.Zoom, 1),
                Math.Round(1 * style.Zoom, 1),
                Math.Round(4 * style.Zoom, 1),
                Math.Round(1 * style.Zoom, 1)),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = spec.Label,
                FontSize = badgeFont,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ink),
                TextWrapping = TextWrapping.NoWrap,
            },
        };
    }

    /// <summary>
    /// The theme maps the raw group colour to fill, edge and ink. ApplyTheme repeats that mapping
    /// from the stored raw colour, so the badge follows theme changes.
    /// </summary>
    private static (Border Badge, TextBlock Text) BuildGroupTagBadge(int groupTag, Color rawColor, ChipStyle style)
    {
        var (fill, edge, ink) = style.Theme.ResolveGroupTag(rawColor);
        double badgeFont = Math.Round(0.84 * style.HeadFont, 1);
        var text = new TextBlock
        {
            Text = DanmakuLocale.GroupBadge(style.Language, groupTag),
            FontSize = badgeFont,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(ink),
            TextWrapping = TextWrapping.NoWrap,
        };
        var badge = new Border
        {
            Background = new SolidColorBrush(fill),
            BorderBrush = new SolidColorBrush(edge),
            BorderThickness = new Thickness(1),
            CornerRadius = style.Theme.SmallRadius(style.Zoom),
            Padding = new Thickness(
                Math.Round(4.5 * style.Zoom, 1),
                Math.Round(1 * style.Zoom, 1),
                Math.Round(4.5 * style.Zoom, 1),
                Math.Round(1 * style.Zoom, 1)),
            VerticalAlignment = VerticalAlignment.Center,
            Child = text,
        };
        return (badge, text);
    }

    /// <summary>
    /// Builds the heart and count in the idle colour at 0.68 opacity with a placeholder count of 0;
    /// ChipVisual paints the real count and colour right after construction. The count's MinWidth
    /// is 1.4 × LikeFont, which is 14.7 units at Zoom 1.
    /// </summary>
    private static (FrameworkElement Panel, TextBlock Count, TextBlock Heart) BuildLike(ChipStyle style, DanmakuTheme.CardAppearance appearance)
    {
        var idle = new SolidColorBrush(appearance.LikeIdle);
        var heart = new TextBlock
        {
            Text = "♥",
            FontSize = style.HeartFont,
            FontFamily = new FontFamily("Segoe UI Symbol, Segoe UI"),
            Foreground = idle,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var count = new TextBlock
        {
            Text = "0",
            FontSize = style.LikeFont,
            MinWidth = style.LikeFont * 1.4,
            Foreground = idle,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = Math.Round(2.5 * style.Zoom, 1),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Opacity = 0.68,
        };
        panel.Children.Add(heart);
        panel.Children.Add(count);
        return (panel, count, heart);
    }

    /// <summary>
    /// Single-line quote trimmed with an ellipsis, in a box whose only border is a left rule of
    /// QuoteRule width; only the right-hand corners are rounded unless the theme asks for square
    /// corners.
    /// </summary>
    private static (Border Border, TextBlock Text) BuildQuote(string text, ChipStyle style, DanmakuTheme.CardAppearance appearance)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = style.QuoteFont,
            FontWeight = FontWeights.Normal,
            Foreground = new SolidColorBrush(appearance.QuoteInk),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var border = new Border
        {
            Background = new SolidColorBrush(appearance.QuoteBackground),
            BorderBrush = new SolidColorBrush(appearance.QuoteBorder),
            BorderThickness = new Thickness(style.QuoteRule, 0, 0, 0),
            CornerRadius = style.SquareCorners
                ? new CornerRadius(0)
                : new CornerRadius(0, Math.Round(4 * style.Zoom, 1), Math.Round(4 * style.Zoom, 1), 0),
            Padding = new Thickness(
                Math.Round(7 * style.Zoom, 1),
                Math.Round(3 * style.Zoom, 1),
                Math.Round(6 * style.Zoom, 1),
                Math.Round(3 * style.Zoom, 1)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = label,
        };
        return (border, label);
    }

    // Press time shown in UTC+8; an unparsable timestamp shows nothing.
    private static string FormatTime(string createdAt) =>
        DateTimeOffset.TryParse(createdAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToOffset(TimeSpan.FromHours(8)).ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)
            : string.Empty;
}
