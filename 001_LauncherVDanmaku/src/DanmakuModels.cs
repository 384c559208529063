/*
 * Defines small immutable records for danmaku data, plus a static lookup that turns a page key and
 * a language into a localized label and an absolute URL. TryResolvePage finds the key in a fixed
 * table and picks a label through NormalizeLocale. Relative paths are joined to a caller-supplied
 * origin or the default one, while absolute entries are returned unchanged. The table is built
 * once at type initialization and only read afterwards.
 */
namespace LauncherV.Danmaku;

internal sealed record DanmakuLink(int Start, int End, string Url);

internal sealed record DanmakuCitation(string Label, string Url);

internal static class DanmakuAnswerLinks
{
    private const string DefaultOrigin = "https://portal.example";

    /// <summary>
    /// Keys use an ordinal comparer, so lookups are case-sensitive and "Home" would not find
    /// "home". Each Path is either a site-relative path or fragment starting with "/", or a full
    /// https URL. Some keys share a target, such as "repos" with "repo.cgbj" and "login" with
    /// "register".
    /// </summary>
    private static readonly Dictionary<string, (string Path, string ZhHans, string ZhHant, string En, string Ja)> Pages =
        new(StringComparer.Ordinal)
        {
            ["home"] = ("/", "首页", "首頁", "Home", "ホーム"),
            ["roadmap"] = ("/#gameplay-progress", "移植进度", "移植進度", "Progress", "移植進捗"),
            ["news"] = ("/#timeline", "新闻时间线", "新聞時間線", "Timeline", "ニュース"),
            ["repos"] = ("/#dashboard", "工程档案", "工程檔案", "Archive", "開発記録"),
            ["repo.cgbj"] = ("/#dashboard", "工程档案", "工程檔案", "Archive", "開発記録"),
            ["config-check"] = ("/can-i-run/", "配置预估", "配置預估", "PC Check", "動作目安"),
            ["about"] = ("/about/", "关于本站", "關於本站", "About", "サイト情報"),
            ["login"] = ("https://account.portal.example/", "登录", "登錄", "Sign in", "ログイン"),
            ["register"] = ("https://account.portal.example/", "注册", "註冊", "Register", "アカウント作成"),
            ["groups"] = ("/#qqMenu", "QQ 交流群", "QQ 交流群", "QQ Groups", "QQ グループ"),
            ["credits"] = ("/thanks/", "鸣谢", "鳴謝", "Credits", "謝辞"),
            ["downloads"] = ("/#downloads", "下载区", "下載區", "Downloads", "ダウンロード"),
            ["download-catalog"] = ("/download/", "文件下载", "檔案下載", "File Downloads", "ファイルダウンロード"),
            ["countdown"] = ("/#community-event", "社区倒计时", "社群倒數計時", "Community Countdown", "コミュニティのカウントダウン"),
            ["traffic"] = ("/#trafficBoard", "访问统计", "瀏覽統計", "Site Traffic", "アクセス統計"),
            ["music"] = ("/#musicToggle", "音乐播放器", "音樂播放器", "Music Player", "音楽プレーヤー"),
            ["maintenance"] = ("/api/site-maintenance", "公开维护资料", "公開維護資料", "Public maintenance notes", "公開メンテナンス資料"),
            ["obs"] = ("/obs/", "OBS 配置", "OBS 配置", "OBS Setup", "OBS 設定"),
            ["rss"] = ("/rss.xml", "RSS 订阅", "RSS 訂閱", "RSS Feed", "RSS 購読"),
            ["feedback"] = ("/feedback/", "反馈建议", "反饋建議", "Feedback", "フィードバック"),
            ["mirror"] = ("https://mirror.portal.example/", "备用站", "備用站", "Mirror Site", "ミラーサイト"),
            ["announcements"] = ("/community-rating/", "社区自评", "社區自評", "Community Ratings", "コミュニティ評価"),
            ["component.menu"] = ("/#siteMenu", "网站菜单", "網站選單", "Site menu", "サイトメニュー"),
            ["component.live-chat"] = ("/#danmakuToggle", "实时弹幕", "即時彈幕", "Live danmaku", "リアルタイム弾幕"),
            ["component.chat-history"] = ("/#danmakuHistoryToggle", "历史弹幕", "歷史彈幕", "Danmaku history", "弾幕履歴"),
            ["component.style"] = ("/#danmakuOptions", "弹幕样式", "彈幕樣式", "Danmaku style", "弾幕スタイル"),
            ["component.scoring"] = ("/#portScoreDialog", "评分规则", "評分規則", "Scoring rules", "評価基準"),
            ["component.hardware-form"] = ("/can-i-run/#hardwareConfigTitle", "选择电脑配置", "選擇電腦配置", "Select hardware", "構成を選択"),
            ["component.hardware-targets"] = ("/can-i-run/#hardwareTargets", "目标配置表", "目標配置表", "Target table", "目標別の基準値"),
            ["component.hardware-results"] = ("/can-i-run/#hardwareResults", "对照结果", "對照結果", "Comparison results", "比較結果"),
            ["component.evidence"] = ("/about/#evidence", "证据说明", "證據說明", "Evidence guide", "根拠の説明"),
            ["component.sources"] = ("/about/#sources", "公开来源", "公開來源", "Public sources", "公開情報源"),
            ["component.feedback-form"] = ("/feedback/#feedbackForm", "反馈表单", "反饋表單", "Feedback form", "フィードバックフォーム"),
            ["component.obs-progress"] = ("/obs/#obsConfigProgress", "OBS 移植进度", "OBS 移植進度", "OBS progress", "OBS 移植進捗"),
            ["component.obs-timeline"] = ("/obs/#obsConfigTimeline", "OBS 时间线", "OBS 時間線", "OBS timeline", "OBS タイムライン"),
            ["component.obs-archive"] = ("/obs/#obsConfigArchive", "OBS 工程档案", "OBS 工程檔案", "OBS archive", "OBS 開発記録"),
            ["component.obs-danmaku"] = ("/obs/#obsConfigDanmaku", "OBS 实时弹幕", "OBS 即時彈幕", "OBS danmaku", "OBS 弾幕"),
            ["component.obs-online"] = ("/obs/#obsConfigOnline", "OBS 在线人数", "OBS 線上人數", "OBS online", "OBS オンライン人数")
        };

    /// <summary>
    /// Returns false with both outputs set to empty for a null or empty key or an unknown key;
    /// otherwise it fills both and returns true.
    /// </summary>
    internal static bool TryResolvePage(string pageKey, string origin, string language, out string label, out string url)
    {
        label = string.Empty;
        url = string.Empty;
        if (string.IsNullOrEmpty(pageKey)
            || !Pages.TryGetValue(pageKey, out var page))
        {
            return false;
        }

        var locale = NormalizeLocale(language);
        // NormalizeLocale yields "zh-Hant", "en", "ja" or "zh-CN", and "zh-CN" has no arm here, so
        // it takes the default simplified label. For example, "ja-JP" becomes "ja" and "home"
        // resolves to "ホーム".
        label = locale switch
        {
            "zh-Hant" => page.ZhHant,
            "en" => page.En,
            "ja" => page.Ja,
            _ => page.ZhHans
        };
        // Absolute entries ignore the origin entirely; the prefix test ignores case but only
        // recognizes https.
        if (page.Path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = page.Path;
            return true;
        }
        var normalizedOrigin = string.IsNullOrWhiteSpace(origin) ? DefaultOrigin : origin.TrimEnd('/');
        url = normalizedOrigin + page.Path;
        return true;
    }

    private static string NormalizeLocale(string language)
    {
        // A null language is treated as empty and ends up as "zh-CN". Trimming and lowercasing
        // make "  EN-us" match the "en" check.
        var normalized = (language ?? string.Empty).Trim().ToLowerInvariant();
        // Any tag beginning "zh-hant" (such as "zh-hant-tw") matches by prefix, while the region
        // tags match only exactly. "zh-hans" falls through to the default.
        if (normalized.StartsWith("zh-hant", StringComparison.Ordinal)
            || normalized is "zh-tw" or "zh-hk" or "zh-mo")
        {
            return "zh-Hant";
        }
        // These are plain prefix tests, so any tag starting with these letters, like "en-GB" or
        // "ja-JP", maps to the bare language.
        if (normalized.StartsWith("en", StringComparison.Ordinal)) return "en";
        if (normalized.StartsWith("ja", StringComparison.Ordinal)) return "ja";
        return "zh-CN";
    }
}

internal sealed record DanmakuLikeCount(string MessageId, int Count);

/// <summary>
/// Tps and Level are optional and default to null, so callers may omit them.
/// </summary>
internal sealed record DanmakuActivitySnapshot(
    string Phase,
    long TurnStartedAt,
    long PhaseStartedAt,
    bool RateLimited,
    double? Cps,
    bool FirstThinking,
    string ToolName,
    double? Tps = null,
    int? Level = null);
