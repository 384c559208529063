/*
 * Turns a display-language tag and a string key into localized PortWatch UI text. Pick first
 * reduces the tag through Normalize to one of four forms, then looks the key up in that language's
 * table. A key that a table does not list comes back unchanged, so it shows on screen as its own
 * name.
 */
using System;

namespace LauncherVI;

/// <summary>
/// PortWatch UI strings, keyed by display-language tag.
/// Tags: zh-CN (default), zh-Hant (zh-Hant, zh-TW, zh-HK), en, ja.
/// </summary>
internal static class PortWatchStrings
{
    /// <summary>
    /// The "watchingFormat" result holds a {0} placeholder that the caller must fill, for example
    /// with string.Format.
    /// </summary>
    public static string Pick(string lang, string key)
    {
        // Normalization happens before the switch, so regional tags such as "en-GB" or "zh-TW"
        // reach the right table.
        var l = Normalize(lang);
        // The discard arm is the simplified Chinese table, which also catches any tag Normalize
        // maps to "zh-CN".
        return l switch
        {
            "zh-Hant" => key switch
            {
                "playabilityTitle" => "PortWatch 可玩性榜單",
                "fpsTitle" => "倉庫 FPS 估算",
                "watchingFormat" => "· {0} 人在看",
                "noRepoSelected" => "未選擇倉庫",
                "loading" => "正在同步資料…",
                "offline" => "暫時無法連線",
                "testers" => "名測試者",
                "samples" => "份樣本",
                "noData" => "暫無資料",
                "resetLayout" => "重設卡片位置",
                _ => key,
            },
            "en" => key switch
            {
                "playabilityTitle" => "PortWatch Playability",
                "fpsTitle" => "Repository FPS Estimate",
                "watchingFormat" => "· {0} watching",
                "noRepoSelected" => "No repository selected",
                "loading" => "Syncing data…",
                "offline" => "Offline",
                "testers" => "testers",
                "samples" => "samples",
                "noData" => "No data yet",
                "resetLayout" => "Reset card positions",
                _ => key,
            },
            "ja" => key switch
            {
                "playabilityTitle" => "PortWatch プレイ可能ランキング",
                "fpsTitle" => "リポジトリ FPS 予測",
                "watchingFormat" => "· {0} 人が閲覧中",
                "noRepoSelected" => "リポジトリ未選択",
                "loading" => "データを同期中…",
                "offline" => "オフライン",
                "testers" => "人のテスター",
                "samples" => "件のサンプル",
                "noData" => "データなし",
                "resetLayout" => "カード位置をリセット",
                _ => key,
            },
            _ => key switch
            {
                "playabilityTitle" => "PortWatch 可玩性榜单",
                "fpsTitle" => "仓库 FPS 估算",
                "watchingFormat" => "· {0} 人在看",
                "noRepoSelected" => "未选择仓库",
                "loading" => "正在同步数据…",
                "offline" => "暂时无法连接",
                "testers" => "名测试者",
                "samples" => "份样本",
                "noData" => "暂无数据",
                "resetLayout" => "复位卡片位置",
                _ => key,
            },
        };
    }

    /// <summary>
    /// Matches by case-insensitive prefix after trimming, so " EN-us " gives "en" and "ja-JP" gives
    /// "ja".
    /// </summary>
    private static string Normalize(string lang)
    {
        // Null, empty and whitespace-only tags all fall back to the default simplified Chinese.
        if (string.IsNullOrWhiteSpace(lang)) return "zh-CN";
        var t = lang.Trim();
        // These three prefixes all map to the traditional Chinese table.
        if (t.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase)) return "zh-Hant";
        if (t.StartsWith("ja", StringComparison.OrdinalIgnoreCase)) return "ja";
        if (t.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return "en";
        // Any other tag, including "zh-Hans" or "fr", uses the default table.
        return "zh-CN";
    }
}
