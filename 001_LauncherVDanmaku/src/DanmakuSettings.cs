/*
 * Loads the plugin's options from the host store into typed properties, each clamped or validated
 * into its allowed range. The constructor calls Reload, so an instance reflects the store when it
 * is built and again after each Reload. EnsureDefaultsWritten seeds only the keys that are absent
 * and saves once. IsBlocked and Describe work from the values last loaded, not from the store. The
 * moderation filter key is seeded here but not read by Reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LauncherVI.Plugins;

namespace LauncherV.Danmaku;

internal sealed class DanmakuSettings
{
    internal const string DefaultStreamUrl = "https://danmaku.example/api/danmaku/events";
    private const string KeyFontScale = "fontScale";
    private const string KeyOpacity = "opacity";
    private const string KeyLanes = "lanes";
    private const string KeySpeed = "speed";
    private const string KeyShowGuests = "showGuests";
    private const string KeyBlockedWords = "blockedWords";
    private const string KeyStreamUrl = "streamUrl";
    /// <summary>
    /// These two keys are visible to other classes, unlike the rest.
    /// </summary>
    internal const string KeyGroupTag = "groupTag";
    internal const string KeyModerationFilter = "moderationFilter";
    private readonly IPluginSettings _store;

    internal DanmakuSettings(IPluginSettings store)
    {
        _store = store;
        Reload();
    }

    /// <summary>字号倍率（50%–200%），默认 100%（即原来的 14px）。</summary>
    internal double FontScale { get; private set; } = 100;
    /// <summary>
    /// Example: a scale of 150 gives 14 × 1.5 = 21, and 75 gives 10.5. The result is rounded to one
    /// decimal place.
    /// </summary>
    internal double FontSize => Math.Round(14d * (FontScale / 100d), 1);
    internal double Opacity { get; private set; } = 0.72;
    /// <summary>0 表示自动（按舞台高度算）；>0 强制轨道条数（最多 24）。</summary>
    internal int Lanes { get; private set; }
    /// <summary>弹幕从右到左的速度（像素/秒）。快了看着费劲，慢了堵成一坨；默认 220。</summary>
    internal double Speed { get; private set; } = 220;
    internal bool ShowGuests { get; private set; } = true;
    internal IReadOnlyList<string> BlockedWords { get; private set; } = Array.Empty<string>();
    internal string StreamUrl { get; private set; } = DefaultStreamUrl;
    /// <summary>
    /// 管理员自动显示组标签：0 = 关闭（默认）；1–8 = 自动显示模式下钉到哪个组标签。
    /// </summary>
    internal int GroupTag { get; private set; }

    internal void Reload()
    {
        // Values outside a range are pulled to the nearest bound, so a speed of 1000 becomes 600
        // and 30 becomes 60. A NaN becomes the minimum.
        FontScale = Clamp(_store.GetNumber(KeyFontScale, 100), 50, 200);
        Opacity = Clamp(_store.GetNumber(KeyOpacity, 0.72), 0, 1);
        // The cast truncates, so a stored 3.7 gives 3 lanes.
        Lanes = (int)Clamp(_store.GetNumber(KeyLanes, 0), 0, 24);
        Speed = Clamp(_store.GetNumber(KeySpeed, 220), 60, 600);
        ShowGuests = _store.GetFlag(KeyShowGuests, true);
        var rawWords = _store.Get(KeyBlockedWords, string.Empty);
        // Words are split on ASCII comma, full-width comma, pipe and newline, then trimmed, and
        // blanks are dropped. Example: "foo, ，bar|\n" gives ["foo","bar"].
        BlockedWords = rawWords.Split([',', '，', '|', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(word => word.Length > 0).ToArray();
        var url = _store.Get(KeyStreamUrl, DefaultStreamUrl).Trim();
        StreamUrl = url.Length > 0 && Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp)
            ? url : DefaultStreamUrl;
        GroupTag = (int)Clamp(_store.GetNumber(KeyGroupTag, 0), 0, 8);
    }

    /// <summary>装入时把首次可见的默认值写一遍，之后接口就会在设置页里正常展示它们。</summary>
    internal void EnsureDefaultsWritten()
    {
        // 只补缺失的键。
        var changed = false;
        // The "\0" default acts as a marker: a key counts as missing only when Get returns exactly
        // that marker, so stored values, including empty strings, are left untouched. Save runs
        // once at the end, and only if a key was added.
        if (_store.Get(KeyFontScale, "\0") == "\0") { _store.SetNumber(KeyFontScale, 100); changed = true; }
        if (_store.Get(KeyOpacity, "\0") == "\0") { _store.SetNumber(KeyOpacity, 0.72); changed = true; }
        if (_store.Get(KeyLanes, "\0") == "\0") { _store.SetNumber(KeyLanes, 0); changed = true; }
        if (_store.Get(KeySpeed, "\0") == "\0") { _store.SetNumber(KeySpeed, 220); changed = true; }
        if (_store.Get(KeyShowGuests, "\0") == "\0") { _store.SetFlag(KeyShowGuests, true); changed = true; }
        if (_store.Get(KeyBlockedWords, "\0") == "\0") { _store.Set(KeyBlockedWords, string.Empty); changed = true; }
        if (_store.Get(KeyStreamUrl, "\0") == "\0") { _store.Set(KeyStreamUrl, DefaultStreamUrl); changed = true; }
        if (_store.Get(KeyGroupTag, "\0") == "\0") { _store.SetNumber(KeyGroupTag, 0); changed = true; }
        if (_store.Get(KeyModerationFilter, "\0") == "\0") { _store.Set(KeyModerationFilter, "pending"); changed = true; }
        if (changed) _store.Save();
    }

    /// <summary>屏蔽词命中则不上墙（子串、忽略大小写）。</summary>
    internal bool IsBlocked(string text)
    {
        // An empty list never blocks anything. Example: the word "Spam" matches "this is SPAM!"
        // and stops at the first hit.
        foreach (var word in BlockedWords)
        {
            if (text.Contains(word, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static double Clamp(double value, double min, double max) =>
        double.IsNaN(value) ? min : Math.Min(max, Math.Max(min, value));

    /// <summary>
    /// Invariant culture keeps the decimal separator fixed. A Lanes value of 0 is shown as the
    /// automatic label. The stream URL and group tag are not included.
    /// </summary>
    internal string Describe() => string.Format(CultureInfo.InvariantCulture,
        "字号 {0:0}% · 透明度 {1:0.##} · 轨道 {2} · 速度 {3:0}px/s · 游客 {4} · 屏蔽词 {5} 个",
        FontScale, Opacity, Lanes == 0 ? "自动" : Lanes.ToString(CultureInfo.InvariantCulture),
        Speed, ShowGuests ? "显示" : "隐藏", BlockedWords.Count);
}
