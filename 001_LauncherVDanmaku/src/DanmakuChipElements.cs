/*
 * Holds the parts of a built card and the logic that changes them after construction. HeadParts
 * carries the head line's elements from BuildHead to Compose, which passes them on to ChipVisual.
 * ChipVisual keeps every element whose colour, corners or text can change, so a theme switch, a
 * like update or a thinking change edits those elements in place instead of rebuilding the card.
 * ThinkingBadge is the collapsible thinking pill with its whale animation: Show fades it in, Hide
 * fades it out and records when it may be collapsed, and Collapse removes it and resets its
 * animated properties.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.System;
using Windows.UI;

namespace LauncherV.Danmaku;

internal static partial class DanmakuChip
{
    /// <summary>
    /// Result of BuildHead: the head grid, whether it holds anything, and each part ChipVisual
    /// needs later. A part not built for this message is null, and AvatarKind and BadgeText are
    /// description strings for Describe.
    /// </summary>
    private readonly record struct HeadParts(
        FrameworkElement Root,
        bool HasContent,
        Grid? AvatarFrame,
        TextBlock? AvatarInitial,
        TextBlock? NameText,
        TextBlock? TimeText,
        Button? QuoteButton,
        TextBlock? LikeCount,
        TextBlock? LikeHeart,
        FrameworkElement? LikePanel,
        (Border Badge, TextBlock Text, Windows.UI.Color Color)? GroupBadge,
        string AvatarKind,
        string BadgeText);

    /// <summary>
    /// Composed notice card. Keeps the leaf references needed to fix up text, like count and colours
    /// without rebuilding the card; <see cref="Describe"/> exposes the visual features for validation.
    /// </summary>
    internal sealed class ChipVisual
    {
        private readonly Border _card;
        private readonly Border? _stripe;
        private readonly Grid? _avatarFrame;
        private readonly TextBlock? _avatarInitial;
        private readonly TextBlock? _nameText;
        private readonly FrameworkElement? _body;
        private readonly List<Hyperlink> _bodyLinks;
        private readonly Border? _quoteBorder;
        private readonly TextBlock? _quoteText;
        private readonly TextBlock? _timeText;
        private readonly Button? _quoteButton;
        private readonly TextBlock? _likeCount;
        private readonly TextBlock? _likeHeart;
        private readonly FrameworkElement? _likePanel;
        private readonly ThinkingBadge? _thinking;
        private readonly List<FrameworkElement> _rankBadges;
        /// <summary>
        /// The raw group colour is kept beside the badge so ApplyTheme can re-run the theme's
        /// mapping from it.
        /// </summary>
        private readonly (Border Badge, TextBlock Text, Windows.UI.Color Color)? _groupBadge;
        private readonly List<(Border Border, TextBlock Text)> _answerPills;
        private readonly DanmakuMessage _message;
        private readonly DanmakuPalette _palette;
        private readonly double _zoom;
        private readonly bool _isHistory;
        /// <summary>
        /// Not readonly because ApplyTheme replaces it; hover and like painting always read the
        /// current value.
        /// </summary>
        private DanmakuTheme.CardAppearance _appearance;
        /// <summary>
        /// Tracks hover so SetHovered skips repeated events, and so ApplyTheme picks the hover
        /// border when the pointer is already over the card.
        /// </summary>
        private bool _pointerOver;

        internal ChipVisual(
            Border card,
            Border? stripe,
            Grid? avatarFrame,
            TextBlock? avatarInitial,
            TextBlock? nameText,
            FrameworkElement? body,
            List<Hyperlink> bodyLinks,
            Border? quoteBorder,
            TextBlock? quoteText,
            TextBlock? timeText,
            Button? quoteButton,
            TextBlock? likeCount,
            TextBlock? likeHeart,
            FrameworkElement? likePanel,
            ThinkingBadge? thinking,
            List<FrameworkElement> rankBadges,
            (Border Badge, TextBlock Text, Windows.UI.Color Color)? groupBadge,
            List<(Border Border, TextBlock Text)> answerPills,
            DanmakuMessage message,
            DanmakuPalette palette,
            DanmakuTheme.CardAppearance appearance,
            double zoom,
            bool isHistory,
            bool hasHead,
            bool likeable,
            int initialLikes,
            string avatar,
            string badges,
            string quote)
        {
            _card = card;
            _stripe = stripe;
            _avatarFrame = avatarFrame;
            _avatarInitial = avatarInitial;
            _nameText = nameText;
            _body = body;
            _bodyLinks = bodyLinks;
            _quoteBorder = quoteBorder;
            _quoteText = quoteText;
            _timeText = timeText;
            _quoteButton = quoteButton;
            _likeCount = likeCount;
            _likeHeart = likeHeart;
            _likePanel = likePanel;
            _thinking = thinking;
            _rankBadges = rankBadges;
            _groupBadge = groupBadge;
            _answerPills = answerPills;
            _message = message;
            _palette = palette;
            _appearance = appearance;
            _zoom = zoom;
            _isHistory = isHistory;
            Root = card;
            HasHead = hasHead;
            Likeable = likeable;
            HasQuote = quote.Length > 0;
            AvatarKind = avatar;
            BadgeText = badges;
            QuoteText = quote;
            HasLikePanel = likeCount is not null;
            // A negative starting like count is raised to 0.
            Likes = Math.Max(0, initialLikes);

            // Hover border changes are wired only for likeable cards; a moderation notice's card
            // has hit testing turned off.
            if (likeable)
            {
                card.PointerEntered += (_, _) => SetHovered(true);
                card.PointerExited += (_, _) => SetHovered(false);
            }

            // Paints the starting count and idle colour over BuildLike's placeholder. liked is
            // false here, so a new card never starts out liked.
            if (likeCount is not null)
            {
                UpdateLike(Likes, liked: false);
            }
        }

        internal FrameworkElement Root { get; }
        internal int Likes { get; private set; }
        internal bool HasLikePanel { get; }
        internal bool IsLiked { get; private set; }
        internal bool Likeable { get; }
        internal bool HasHead { get; }
        internal bool HasQuote { get; }
        internal bool HasThinking => _thinking is not null;
        internal ThinkingBadge? Thinking => _thinking;
        internal string AvatarKind { get; }
        internal string BadgeText { get; }
        internal string QuoteText { get; }

        private void SetHovered(bool hovered)
        {
            // Repeated enters or exits with the same state create no new brush.
            if (_pointerOver == hovered)
            {
                return;
            }

            _pointerOver = hovered;
            _card.BorderBrush = new SolidColorBrush(hovered ? _appearance.HoverBorder : _appearance.Border);
        }

        /// <summary>
        /// Re-skin the existing card in place for a theme flip: backgrounds, inks, rail and corners.
        /// Underlying text/time/likes are unchanged.
        /// </summary>
        internal void ApplyTheme(DanmakuTheme theme, double opacity)
        {
            // Resolves a new appearance from the stored palette and history flag with the given
            // opacity, stores it for hover and like painting, then repaints each kept element.
            // Null parts are skipped, so a card without a stripe, avatar, quote or likes needs no
            // special path. A stripe built earlier can be hidden when the new theme has none, but
            // a card built without a stripe never gains one.
            var appearance = theme.ResolveCard(_palette, opacity, _isHistory);
            _appearance = appearance;
            var square = theme.SquareCorners;

            _card.Background = new SolidColorBrush(appearance.Background);
            _card.BorderBrush = new SolidColorBrush(_pointerOver ? appearance.HoverBorder : appearance.Border);
            _card.CornerRadius = theme.CardRadius(_zoom);

            if (_stripe is not null)
            {
                if (appearance.Stripe is { } stripe)
                {
                    _stripe.Background = new SolidColorBrush(stripe);
                    _stripe.Visibility = Visibility.Visible;
                }
                else
                {
                    _stripe.Visibility = Visibility.Collapsed;
                }

                _stripe.CornerRadius = square ? new CornerRadius(0) : new CornerRadius(1.5);
            }

            if (_avatarFrame is not null)
            {
                _avatarFrame.Background = new SolidColorBrush(appearance.AvatarBackground);
                // 9 × Zoom is half of the 18 × Zoom avatar side, so the frame stays circular.
                _avatarFrame.CornerRadius = square ? new CornerRadius(0) : new CornerRadius(Math.Round(9 * _zoom, 1));
            }

            if (_avatarInitial is not null)
            {
                _avatarInitial.Foreground = new SolidColorBrush(appearance.AvatarInk);
            }

            if (_nameText is not null)
            {
                _nameText.Foreground = new SolidColorBrush(_message.IsGuest ? appearance.GuestNameInk : appearance.NameInk);
            }

            var bodyBrush = new SolidColorBrush(appearance.BodyInk);
            if (_body is TextBlock bodyText)
            {
                bodyText.Foreground = bodyBrush;
            }
            else if (_body is RichTextBlock richBody)
            {
                richBody.Foreground = bodyBrush;
            }

            if (_bodyLinks.Count > 0)
            {
                var linkBrush = new SolidColorBrush(appearance.LinkInk);
                foreach (var hyperlink in _bodyLinks)
                {
                    hyperlink.Foreground = linkBrush;
                }
            }

            if (_quoteBorder is not null)
            {
                _quoteBorder.Background = new SolidColorBrush(appearance.QuoteBackground);
                _quoteBorder.BorderBrush = new SolidColorBrush(appearance.QuoteBorder);
                _quoteBorder.CornerRadius = square
                    ? new CornerRadius(0)
                    : new CornerRadius(0, Math.Round(4 * _zoom, 1), Math.Round(4 * _zoom, 1), 0);
            }

            if (_quoteText is not null)
            {
                _quoteText.Foreground = new SolidColorBrush(appearance.QuoteInk);
            }

            if (_timeText is not null)
            {
                _timeText.Foreground = new SolidColorBrush(appearance.TimeInk);
            }

            if (_quoteButton is not null)
            {
                _quoteButton.BorderBrush = new SolidColorBrush(appearance.Border);
                _quoteButton.Foreground = new SolidColorBrush(appearance.TimeInk);
                _quoteButton.CornerRadius = theme.SmallRadius(_zoom);
            }

            // Rank badges that are Borders get new corners only; their gradient or palette colours
            // stay as built, and elements from the badge service are left alone.
            foreach (var badge in _rankBadges)
            {
                if (badge is Border border)
                {
                    border.CornerRadius = theme.SmallRadius(_zoom);
                }
            }

            if (_groupBadge is { } groupBadge)
            {
                var (fill, edge, ink) = theme.ResolveGroupTag(groupBadge.Color);
                groupBadge.Badge.Background = new SolidColorBrush(fill);
                groupBadge.Badge.BorderBrush = new SolidColorBrush(edge);
                groupBadge.Badge.CornerRadius = theme.SmallRadius(_zoom);
                groupBadge.Text.Foreground = new SolidColorBrush(ink);
            }

            foreach (var (border, text) in _answerPills)
            {
                border.Background = new SolidColorBrush(appearance.AnswerPillBackground);
                border.BorderBrush = new SolidColorBrush(appearance.AnswerPillBorder);
                border.CornerRadius = theme.SmallRadius(_zoom);
                text.Foreground = new SolidColorBrush(appearance.AnswerPillInk);
            }

            // The thinking row and like panel are repainted last; PaintLikes takes its colours
            // from the appearance stored above.
            _thinking?.ApplyTheme(appearance, square);
            if (_likeCount is not null)
            {
                PaintLikes();
            }
        }

        /// <summary>
        /// Sets the count as given and can only switch IsLiked on, so passing liked false keeps an
        /// earlier like. Without a like panel, painting is skipped but Likes is still updated for
        /// Describe.
        /// </summary>
        internal void UpdateLike(int count, bool liked)
        {
            Likes = count;
            if (liked)
            {
                IsLiked = true;
            }

            if (_likeCount is null || _likePanel is null)
            {
                return;
            }

            PaintLikes();
        }

        private void PaintLikes()
        {
            if (_likeCount is null || _likePanel is null)
            {
                return;
            }

            var liked = IsLiked;
            // Counts above 99 show as 99+ and negative counts as 0, so 150 shows 99+ and −3 shows
            // 0.
            _likeCount.Text = Likes > 99 ? "99+" : Math.Max(0, Likes).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The panel stays dimmed at 0.68 only while the count is zero and the card is not
            // liked.
            _likePanel.Opacity = liked || Likes > 0 ? 1 : 0.68;
            var brush = new SolidColorBrush(liked ? _appearance.LikeActive : _appearance.LikeIdle);
            _likeCount.Foreground = brush;
            if (_likeHeart is not null)
            {
                _likeHeart.Foreground = brush;
            }
        }

        /// <summary>
        /// Shows or fades the thinking row; does nothing when the card has none.
        /// </summary>
        internal void SetThinking(bool pending, string? text, int level = 1, double? tps = null, double? cps = null)
        {
            // Pending shows the row with the given label, level and rates; otherwise the row
            // starts its fade-out.
            if (_thinking is null)
            {
                return;
            }

            if (pending)
            {
                _thinking.Show(text, level, tps, cps);
            }
            else
            {
                _thinking.Hide();
            }
        }

        /// <summary>
        /// Refreshes the label and whale speed, and fades the row back in if it is hidden or fading
        /// out; does nothing for cards without a thinking row.
        /// </summary>
        internal void RepaintThinking(string? text, int level = 1, double? tps = null, double? cps = null)
        {
            _thinking?.Show(text, level, tps, cps);
        }

        /// <summary>
        /// Builds a one-line summary of head, avatar, badges, likes, quote and thinking state for
        /// checks; the quote is cut to 16 characters.
        /// </summary>
        internal string Describe()
        {
            string head = HasHead ? "有" : "无（显式匿名 / 管理公告）";
            string avatar = HasHead ? AvatarKind : "无";
            string like = HasLikePanel ? $"♥{Likes}" : "无";
            string quote = HasQuote ? $"有「{Shorten(QuoteText)}」" : "无";
            string thinking = HasThinking ? "有位置（默认收起）" : "无";
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "头行={0} 头像={1} 徽章={2} 点赞={3} 引用={4} 思考中={5}",
                head,
                avatar,
                BadgeText.Length > 0 ? BadgeText : "无",
                like,
                quote,
                thinking);
        }

        /// <summary>
        /// Cuts to 16 UTF-16 units plus an ellipsis, or 15 when the 16th unit opens a surrogate
        /// pair, so a pair is never split; a 20-unit quote becomes 16 units and the ellipsis.
        /// </summary>
        private static string Shorten(string text)
        {
            if (text.Length <= 16)
            {
                return text;
            }

            char last = text[15];
            return string.Concat(text.AsSpan(0, char.IsHighSurrogate(last) ? 15 : 16), "…");
        }
    }

    /// <summary>
    /// One thinking pill per card. _collapseAt is nonzero only during a fade-out, and then holds
    /// the tick after which the row may be collapsed.
    /// </summary>
    internal sealed class ThinkingBadge
    {
        /// <summary>
        /// Fade length in milliseconds for both directions; Hide adds a 20 ms margin before
        /// CanCollapse turns true.
        /// </summary>
        private const double FadeMs = 180;
        private readonly Border _row;
        private readonly TextBlock _label;
        private readonly DanmakuWhaleAnimation.WhalePlayer _whale;
        private readonly DanmakuTheme _theme;
        private readonly double _zoom;
        private long _collapseAt;

        internal ThinkingBadge(ChipStyle style, DanmakuTheme.CardAppearance appearance)
        {
            var zoom = style.Zoom;
            _theme = style.Theme;
            _zoom = zoom;
            // The whale is 18 by 14.4 at Zoom 1 and scales with Zoom.
            _whale = new DanmakuWhaleAnimation.WhalePlayer(Math.Round(18 * zoom, 1), Math.Round(14.4 * zoom, 1));
            _whale.SetInk(appearance.ThinkingInk);
            _label = new TextBlock
            {
                Text = DanmakuActivity.PhaseLabel("thinking", style.Language),
                FontSize = Math.Round(10.5 * zoom, 1),
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(appearance.ThinkingInk),
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };

            _row = new Border
            {
                Background = new SolidColorBrush(appearance.ThinkingBackground),
                BorderBrush = new SolidColorBrush(appearance.ThinkingBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = style.Theme.PillRadius(20 * zoom),
                Padding = new Thickness(
                    Math.Round(6 * zoom, 1),
                    Math.Round(2 * zoom, 1),
                    Math.Round(8 * zoom, 1),
                    Math.Round(2 * zoom, 1)),
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = Visibility.Collapsed,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = Math.Round(4 * zoom, 1),
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        _whale.Root,
                        _label,
                    },
                },
            };

            // Stadium shape: radius tracks the actual height. Avoid feedback loop by
            // only writing when the computed value differs by > 0.05 px.
            _row.SizeChanged += (_, _) => UpdateCornerRadius();
            // On load the radius is fitted to the real height, and the whale starts only if the
            // row is already visible.
            _row.Loaded += (_, _) =>
            {
                UpdateCornerRadius();
                if (_row.Visibility == Visibility.Visible)
                {
                    _whale.Start();
                }
            };
        }

        internal FrameworkElement Root => _row;
        /// <summary>
        /// True once a Hide fade has run for 200 ms (180 plus 20). Show resets _collapseAt to 0,
        /// which makes this false again.
        /// </summary>
        internal bool CanCollapse => _collapseAt > 0 && Environment.TickCount64 >= _collapseAt;
        internal string Text => _label.Text;

        internal void ApplyTheme(DanmakuTheme.CardAppearance appearance, bool squareCorners)
        {
            _row.Background = new SolidColorBrush(appearance.ThinkingBackground);
            _row.BorderBrush = new SolidColorBrush(appearance.ThinkingBorder);
            _label.Foreground = new SolidColorBrush(appearance.ThinkingInk);
            _whale.SetInk(appearance.ThinkingInk);
            UpdateCornerRadius();
        }

        private void UpdateCornerRadius()
        {
            // Before the first layout ActualHeight is 0, so the radius is computed from 20 × Zoom.
            double h = _row.ActualHeight > 0 ? _row.ActualHeight : 20 * _zoom;
            var r = _theme.PillRadius(h);
            if (Math.Abs(_row.CornerRadius.TopLeft - r.TopLeft) > 0.05)
            {
                _row.CornerRadius = r;
            }
        }

        internal void Show(string? text, int level = 1, double? tps = null, double? cps = null)
        {
            if (text is { Length: > 0 })
            {
                _label.Text = text;
            }

            // A pending fade-out counts as not visible: Show during it cancels the collapse and
            // fades the row in again from transparent.
            bool fadingOut = _collapseAt > 0;
            _collapseAt = 0;
            _whale.SetSpeed(level, tps, cps);
            // An already visible row that is not fading out gets no new fade-in, so repeated Show
            // calls only refresh the label and speed and restart the whale, without flickering.
            if (_row.Visibility == Visibility.Visible && !fadingOut)
            {
                _whale.Start();
                return;
            }

            _row.Visibility = Visibility.Visible;
            Animate(incoming: true);
            _whale.Start();
        }

        internal void Hide()
        {
            // The whale stops even when the row is already hidden; the fade and collapse time
            // apply only to a visible row.
            _whale.Stop();
            if (_row.Visibility != Visibility.Visible)
            {
                return;
            }

            Animate(incoming: false);
            _collapseAt = Environment.TickCount64 + (long)FadeMs + 20;
        }

        /// <summary>
        /// Hides at once with no animation. It clears the collapse time, collapses the row,
        /// restores full opacity, stops any opacity or translation animation and resets translation
        /// to zero, so the next Show starts from rest. If composition access throws one of the
        /// listed exceptions, the element-level reset above still stands.
        /// </summary>
        internal void Collapse()
        {
            _whale.Stop();
            _collapseAt = 0;
            _row.Visibility = Visibility.Collapsed;
            _row.Opacity = 1;
            try
            {
                Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.SetIsTranslationEnabled(_row, true);
                var visual = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(_row);
                visual.StopAnimation("Opacity");
                visual.StopAnimation("Translation");
                visual.Properties.InsertVector3("Translation", System.Numerics.Vector3.Zero);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
            }
        }

        /// <summary>
        /// Fades opacity over 180 ms, and on fade-in also slides the row up from 3 units below. If
        /// the composition calls throw one of the listed exceptions, the element's own Opacity is
        /// set to the end value instead, leaving the row fully visible or fully transparent.
        /// </summary>
        private void Animate(bool incoming)
        {
            try
            {
                Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.SetIsTranslationEnabled(_row, true);
                var visual = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(_row);
                var compositor = visual.Compositor;
                var opacity = compositor.CreateScalarKeyFrameAnimation();
                opacity.InsertKeyFrame(0, incoming ? 0f : 1f);
                opacity.InsertKeyFrame(1, incoming ? 1f : 0f);
                opacity.Duration = TimeSpan.FromMilliseconds(FadeMs);
                visual.StartAnimation("Opacity", opacity);

                if (incoming)
                {
                    var lift = compositor.CreateVector3KeyFrameAnimation();
                    lift.InsertKeyFrame(0, new System.Numerics.Vector3(0, 3, 0));
                    lift.InsertKeyFrame(1, System.Numerics.Vector3.Zero);
                    lift.Duration = TimeSpan.FromMilliseconds(FadeMs);
                    visual.StartAnimation("Translation", lift);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                _row.Opacity = incoming ? 1 : 0;
            }
        }

        private void StartWhale() => _whale.Start();

        private void StopWhale() => _whale.Stop();
    }
}
