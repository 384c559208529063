/*
 * Supplies the danmaku panel's UI text in four variants: Simplified Chinese, Traditional Chinese,
 * English and Japanese. Almost every text method passes its four literals to Pick, and GroupBadge
 * branches on Detect directly, so one language code always selects the same column everywhere.
 * Detect normalizes whatever code the caller passes and falls back to Simplified Chinese for empty
 * or unrecognised codes. Several methods splice caller values (counts, details, rule names, clock
 * or span strings) into each variant unchanged. The class holds no state, so calls can come in any
 * order and from anywhere.
 */
namespace LauncherV.Danmaku;

/// <summary>
/// 弹幕面板自己的文案表。
///
/// 宿主的 <c>PluginHostSession.Localize(zh, en, ja)</c> 只认中 / 英 / 日 三语，
/// 没有繁体分支——这里把繁体单独列出来，其它语种一律走宿主口径。
/// </summary>
internal static class DanmakuLocale
{
    /// <summary>
    /// Argument order is zhCn, zhHant, en, ja in every call below; because all four are strings,
    /// swapping two compiles fine and silently shows the wrong language. An unrecognised or null
    /// code gets zhCn. For example, "ja-JP" is detected as Ja and returns the fourth argument.
    /// </summary>
    internal static string Pick(string? language, string zhCn, string zhHant, string en, string ja) =>
        Detect(language) switch
        {
            Lang.ZhHant => zhHant,
            Lang.En => en,
            Lang.Ja => ja,
            _ => zhCn
        };

    /// <summary>
    /// Numeric form of the same detection, numbered 0 to 3 in Pick's argument order. For example,
    /// "zh-Hant" gives 1 and an empty string gives 0. If a language is ever added, this switch and
    /// Pick's switch must be changed together.
    /// </summary>
    internal static int LanguageIndex(string? language) => Detect(language) switch
    {
        Lang.ZhHant => 1,
        Lang.En => 2,
        Lang.Ja => 3,
        _ => 0
    };

    // ── 弹幕面板自己用到的文案 ──

    internal static string GuestName(string? language) => Pick(language, "游客", "訪客", "Guest", "ゲスト");
    internal static string MemberFallbackName(string? language) => Pick(language, "用户", "用戶", "Member", "ユーザー");
    internal static string AdminFallbackName(string? language) => Pick(language, "管理员", "管理員", "Admin", "管理者");
    /// <summary>
    /// The four forms differ from one another in script and spelling. Any comparison against this
    /// name has to go through this method with the same language code.
    /// </summary>
    internal static string BotName(string? language) => Pick(language, "哦鲸鲸", "哦鯨鯨", "Ohjingjing", "おクジラ");

    /// <summary>哪个群发的弹幕。英文不带「群」这个字。</summary>
    internal static string GroupBadge(string? language, int groupTag) => Detect(language) switch
    {
        Lang.En => $"G{groupTag}",
        Lang.Ja => $"{groupTag}群",
        _ => $"{groupTag}群"
    };

    /// <summary>点赞角标。</summary>
    internal static string LikeLabel(string? language) => Pick(language, "点赞", "按讚", "Like", "いいね");

    /// <summary>取消赞没成功、已恢复成已赞时的提示。</summary>
    internal static string LikeRolledBack(string? language) =>
        Pick(language, "取消点赞失败，已恢复", "取消按讚失敗，已恢復", "Couldn't remove the like; restored", "いいねを取り消せませんでした（元に戻しました）");

    /// <summary>禁言弹窗提交失败时的通用提示。</summary>
    internal static string ModerationDialogFailed(string? language) =>
        Pick(language, "禁言没有成功，请稍后重试", "禁言沒有成功，請稍後重試", "The mute didn't go through; try again", "ミュートできませんでした。後でもう一度お試しください");

    /// <summary>悬停顶栏时的「引用回复」链接——选中一条弹幕，下一条发送即带上引用。</summary>
    internal static string QuoteReplyLabel(string? language) => Pick(language, "引用回复", "引用回覆", "Quote reply", "引用返信");

    /// <summary>
    /// The Chinese and Japanese columns share the same characters here; only the English text
    /// differs.
    /// </summary>
    internal static string QuoteShortLabel(string? language) => Pick(language, "引用", "引用", "Quote", "引用");

    /// <summary>原弹幕已找不到（被自动清理了）时的顶栏文案。</summary>
    internal static string UnavailableQuote(string? language) =>
        Pick(language, "引用回复（原弹幕不可用）", "引用回覆（原彈幕無法使用）", "Quoted message unavailable", "引用元の弾幕を表示できません");

    /// <summary>
    /// Returns the label alone, with no separator or name attached. Whatever follows it has to be
    /// added by the caller.
    /// </summary>
    internal static string ReplyPrefix(string? language) => Pick(language, "回复", "回覆", "Replying to", "返信先");

    /// <summary>输入条上方的引用预览条里，取消引用按钮的提示。</summary>
    internal static string ClearQuoteLabel(string? language) =>
        Pick(language, "取消引用", "取消引用", "Cancel quote", "引用を解除");

    /// <summary>
    /// Show and Hide form a pair. The caller picks one from the feed's current visibility, so each
    /// label describes the action, not the state.
    /// </summary>
    internal static string ShowFeedTooltip(string? language) => Pick(language, "显示弹幕", "顯示彈幕", "Show danmaku", "弾幕を表示");
    internal static string HideFeedTooltip(string? language) => Pick(language, "隐藏弹幕", "隱藏彈幕", "Hide danmaku", "弾幕を非表示");
    /// <summary>
    /// Collapsing the dock differs from hiding the feed: the text states that danmaku stay visible
    /// while only the input bar folds away.
    /// </summary>
    internal static string CollapseDockTooltip(string? language) =>
        Pick(language, "收起输入栏（弹幕保持显示）", "收合輸入列（彈幕保持顯示）", "Collapse input bar (keep danmaku visible)", "入力バーをたたむ（弾幕は表示したまま）");
    internal static string ExpandDockTooltip(string? language) =>
        Pick(language, "展开弹幕输入栏", "展開彈幕輸入列", "Expand danmaku input bar", "弾幕入力バーを開く");
    /// <summary>
    /// Only the English form carries a leading space. The Chinese and Japanese forms open with a
    /// full-width parenthesis, which needs none.
    /// </summary>
    internal static string FeedHiddenSuffix(string? language) => Pick(language, "（已隐藏）", "（已隱藏）", " (Hidden)", "（非表示）");

    internal static string HistoryTitle(string? language) => Pick(language, "历史弹幕", "歷史彈幕", "Danmaku history", "弾幕履歴");
    /// <summary>
    /// Title of the style panel. Its section headings come from the PreferenceColorsHeading,
    /// PreferenceBadgesHeading and PreferenceTagsHeading methods below.
    /// </summary>
    internal static string StyleTitle(string? language) => Pick(language, "弹幕样式", "彈幕樣式", "Danmaku style", "弾幕スタイル");

    internal static string SendLabel(string? language) => Pick(language, "发送", "傳送", "Send", "送信");
    /// <summary>
    /// ClosedNotice and ReconnectingNotice describe two different feed states; only the
    /// reconnecting text ends in an ellipsis, which marks it as still in progress.
    /// </summary>
    internal static string ClosedNotice(string? language) => Pick(language, "实时弹幕已关闭", "即時彈幕已關閉", "Live danmaku is closed", "リアルタイム弾幕は停止中です");
    internal static string ReconnectingNotice(string? language) => Pick(language, "弹幕重连中…", "彈幕重連中…", "Reconnecting danmaku…", "弾幕に再接続中…");

    /// <summary>滚轮往上翻看历史时顶栏显示这条。</summary>
    internal static string WheelPreviewHint(string? language, int backCount) => backCount > 0
        ? Pick(language, $"滚轮预览（-{backCount}）· 点击回实时", $"滾輪預覽（-{backCount}）· 點擊回即時",
            $"Preview (-{backCount}) · Back to live", $"プレビュー（-{backCount}）· ライブへ")
        : Pick(language, "滚轮预览 · 向下滚回实时", "滾輪預覽 · 向下滾回即時", "Preview · Scroll down for live", "プレビュー · 下スクロールでライブへ");

    // ── 弹幕样式面板（样式 / 颜色 / 身份）──

    /// <summary> 弹幕颜色 </summary>
    internal static string PreferenceColorsHeading(string? language) =>
        Pick(language, "弹幕颜色", "彈幕顏色", "Danmaku color", "弾幕カラー");

    /// <summary> 装备身份标签 </summary>
    internal static string PreferenceBadgesHeading(string? language) =>
        Pick(language, "装备身份标签", "裝備身分標籤", "Equipped titles", "装着中の肩書き");

    /// <summary> 身份标签 </summary>
    internal static string PreferenceTagsHeading(string? language) =>
        Pick(language, "身份标签", "身分標籤", "Titles", "肩書き");

    /// <summary>
    /// First of the save-state messages. Saving, Saved, SaveQueued and SaveFailed describe the
    /// progress and outcome of a single save.
    /// </summary>
    internal static string PreferenceSaving(string? language) => Pick(language, "正在保存…", "正在儲存…", "Saving…", "保存中…");

    /// <summary>保存成功后的说明——明确告诉用户这个值和账号设置是同一份。</summary>
    internal static string PreferenceSaved(string? language) =>
        Pick(language, "已同步到账号（设置 → 账号 里也是这个值）",
            "已同步到帳號（設定 → 帳號 裡也是這個值）",
            "Synced to your account (same value as Settings → Account)",
            "アカウントに同期しました（設定 → アカウント も同じ値）");

    /// <summary>
    /// Distinct from a failure: the wording tells the user the change is kept and will be sent
    /// later, so it must not be swapped with PreferenceSaveFailed.
    /// </summary>
    internal static string PreferenceSaveQueued(string? language) =>
        Pick(language, "当前离线：这一笔已排队，恢复后自动同步",
            "目前離線：這一筆已排隊，恢復後自動同步",
            "Offline: queued, it will sync automatically when the network is back",
            "オフライン：送信待ちに入れました。復帰後に自動同期します");

    /// <summary>
    /// Carries no detail text. Unlike ModerationLoadFailed, it takes no parameter to append a
    /// reason.
    /// </summary>
    internal static string PreferenceSaveFailed(string? language) => Pick(language, "保存失败", "儲存失敗", "Save failed", "保存に失敗しました");

    /// <summary>
    /// Loading and LoadFailed cover the read side of the account style, separate from the save
    /// messages above.
    /// </summary>
    internal static string PreferenceLoading(string? language) =>
        Pick(language, "正在读取账号样式…", "正在讀取帳號樣式…", "Reading your account style…", "アカウントのスタイルを読み込み中…");

    internal static string PreferenceLoadFailed(string? language) =>
        Pick(language, "读取账号样式失败", "讀取帳號樣式失敗", "Could not read your account style", "アカウントのスタイルを読み込めませんでした");

    /// <summary>
    /// Offline read state: the panel shows previously read values, so the text says they may be
    /// stale rather than reporting an error.
    /// </summary>
    internal static string PreferenceOfflineUsingLast(string? language) =>
        Pick(language, "当前离线，显示的是上次读到的样式", "目前離線，顯示的是上次讀到的樣式",
            "Offline: showing the style read last time", "オフライン：前回読み込んだスタイルを表示中");

    /// <summary>启动器账号都没登录时——样式属于账号，要登录才有值。</summary>
    internal static string PreferenceSignInRequired(string? language) =>
        Pick(language, "尚未登录启动器账号", "尚未登入啟動器帳號", "Sign in to the launcher account first", "ランチャーのアカウントにログインしてください");

    /// <summary>
    /// Neutral wording for when the sync state is unknown: it states only that the value is shared
    /// with the account settings page, and claims neither saved nor failed.
    /// </summary>
    internal static string PreferenceSyncUnknown(string? language) =>
        Pick(language, "与「设置 → 账号」共用的账号弹幕偏好", "與「設定 → 帳號」共用的帳號彈幕偏好",
            "Shared with Settings → Account", "「設定 → アカウント」と共通の外観設定");

    /// <summary>账号令牌取不到时的提示——面板还能开，但存不了。</summary>
    internal static string PreferencesReadOnly(string? language) =>
        Pick(language, "账号令牌不可用，暂时只能看不能改", "帳號權杖不可用，暫時只能看不能改",
            "The account token is unavailable, so this is read-only for now", "アカウントトークンが使えないため、今は閲覧のみです");

    /// <summary>
    /// 内置身份标签的显示名（关键词形 id，比如 <c>owner</c>）。
    /// 这里只管内置那几档，其余照旧显示原名。
    /// </summary>
    internal static string RankTagName(string? language, string key) => key switch
    {
        "owner" => Pick(language, "站长", "站長", "Owner", "管理者"),
        "admin" => Pick(language, "管理", "管理", "Admin", "運営"),
        "moderator" => Pick(language, "纪委", "紀委", "Moderator", "モデレーター"),
        "sponsor" => Pick(language, "共创", "共創", "Sponsor", "スポンサー"),
        "star-scout" => Pick(language, "星探", "星探", "Star scout", "スカウト"),
        "vice-city" => Pick(language, "罪都", "罪都", "Vice City", "バイスシティ"),
        _ => key
    };

    // ── 发言身份的显式切换（输入条旁边那枚按钮）──

    /// <summary>已开启——当前会以账号（启动器账号）的身份发送。</summary>
    internal static string UseAccountOn(string? language) =>
        Pick(language, "已切换为账号身份发言", "已切換為帳號身分發言", "Now posting as your launcher account", "アカウント名義で投稿します");

    /// <summary>已关闭——当前匿名发送（即便已登录）。</summary>
    internal static string UseAccountOff(string? language) =>
        Pick(language, "已切换为匿名发言", "已切換為匿名發言", "Now posting anonymously", "匿名で投稿します");

    // ── 哦鲸鲸「正在处理」面板 ──

    /// <summary>折叠条上的焦点范围开关：显示本轮处理的总耗时与平均速度。</summary>
    internal static string ActivityTurn(string? language) => Pick(language, "本轮", "本輪", "Turn", "全体");

    /// <summary>折叠条上的焦点范围开关：显示最近完成或正在进行那一步的耗时与速度。</summary>
    internal static string ActivityStep(string? language) => Pick(language, "本步", "本步", "Step", "ステップ");

    /// <summary>处理步骤的生成速度，tok/s 是通用口径，不翻译。</summary>
    internal static string ActivitySpeedTps(string? language, double tps)
    {
        // Math.Round defaults to round-half-to-even, so 12.5 becomes "12" and 13.5 becomes "14".
        // The "0" format drops all decimals, and the invariant culture keeps the output in ASCII
        // digits whatever the UI culture is.
        string n = Math.Round(tps).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        // All four variants are identical, so the language has no effect here. For example, 41.6
        // gives "42 tok/s".
        return Pick(language, $"{n} tok/s", $"{n} tok/s", $"{n} tok/s", $"{n} tok/s");
    }

    /// <summary>字符 / 秒兜底速度，模型没返回 token 用量时使用。</summary>
    internal static string ActivitySpeedCps(string? language, double cps)
    {
        // Rounds in the same way as ActivitySpeedTps, so 7.5 gives "8" and 6.5 gives "6".
        string n = Math.Round(cps).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        // Only the English column switches the unit to "ch/s"; both Chinese forms and the Japanese
        // form use 字/秒. For example, 7.2 gives "7 ch/s" in English.
        return Pick(language, $"{n} 字/秒", $"{n} 字/秒", $"{n} ch/s", $"{n} 字/秒");
    }

    /// <summary>同时处理多条弹幕时的徽标。</summary>
    internal static string ActivityPending(string? language, int count) =>
        Pick(language, $"同时处理 {count} 条", $"同時處理 {count} 條",
            $"{count} pending", $"{count} 件を処理中");

    /// <summary>折叠条的提示，说明点开能看到处理明细。</summary>
    internal static string ActivityOpenHint(string? language) =>
        Pick(language, "查看哦鲸鲸的处理详情 · 点击切换本轮 / 本步",
            "檢視哦鯨鯨的處理詳情 · 點擊切換本輪 / 本步",
            "View Ohjingjing activity details · click to switch Turn / Step",
            "哦鲸鲸の処理の詳細 · クリックで全体 / ステップを切り替え");

    // ── @ 提及成员的建议列表 ──

    internal static string MentionOnline(string? language) => Pick(language, "在线", "線上", "Online", "オンライン");
    /// <summary>
    /// Online and Offline are the status labels shown beside each suggested member.
    /// </summary>
    internal static string MentionOffline(string? language) => Pick(language, "离线", "離線", "Offline", "オフライン");
    /// <summary>
    /// Loading, Empty and Unavailable are three different list states: still fetching, fetched with
    /// zero matches, and the lookup itself not available.
    /// </summary>
    internal static string MentionLoading(string? language) => Pick(language, "正在加载…", "正在載入…", "Loading…", "読み込み中…");
    internal static string MentionEmpty(string? language) => Pick(language, "没有匹配", "沒有符合", "No matching users", "一致するユーザーはいません");
    internal static string MentionUnavailable(string? language) => Pick(language, "暂时无法查找", "暫時無法查找", "Search unavailable", "検索できません");
    /// <summary>
    /// Role badge for a member in the suggestion list. It is a separate string from RankTagName's
    /// "moderator" entry, so changing one does not change the other.
    /// </summary>
    internal static string MentionRoleBadge(string? language) => Pick(language, "弹幕纪委", "彈幕紀委", "Chat moderator", "弾幕モデレーター");

    /// <summary>这一位现在不能被提及（离线 / 正在撤回）。</summary>
    internal static string MentionPendingHint(string? language) =>
        Pick(language, "这一位现在不能 @", "這一位現在不能 @", "This person cannot be mentioned now", "このユーザーは今メンションできません");

    /// <summary>建议列表底部的提示。</summary>
    internal static string MentionSelectHint(string? language) =>
        Pick(language, "Enter 选中", "Enter 選取", "Press Enter to select", "Enter で選択");

    // ── 弹幕管理（纪委）──

    /// <summary>「管」角标的字符，英文用 M。</summary>
    internal static string ModerationEntryGlyph(string? language) => Pick(language, "管", "管", "M", "管");

    /// <summary>顶栏入口的提示。</summary>
    internal static string ModerationEntryTitle(string? language) => Pick(language, "弹幕管理", "彈幕管理", "Danmaku moderation", "弾幕管理");

    /// <summary>有待复核的弹幕时提示『N 条待复核』。</summary>
    internal static string ModerationEntryPending(string? language, int count) =>
        Pick(language, $"{count} 条待复核", $"{count} 條待覆核", $"{count} pending", $"{count} 件の審査待ち");

    /// <summary>
    /// The two tab labels of the moderation panel. The Review tab pairs with the status filters
    /// below, and the Mutes tab pairs with ModerationEmptyMutes and the lift strings.
    /// </summary>
    internal static string ModerationTabReview(string? language) => Pick(language, "人工复核", "人工覆核", "Word review", "ワード審査");
    internal static string ModerationTabMutes(string? language) => Pick(language, "禁言管理", "禁言管理", "Mutes", "ミュート管理");
    internal static string ModerationRefresh(string? language) => Pick(language, "刷新", "重新整理", "Refresh", "更新");
    /// <summary>
    /// Has the same text as MentionLoading in most languages but is a separate method, so the two
    /// can be changed independently.
    /// </summary>
    internal static string ModerationLoading(string? language) => Pick(language, "正在读取…", "正在讀取…", "Loading…", "読み込み中…");

    /// <summary>读取失败的单行提示——同一段话，重试按钮是另一段，不合成一句。</summary>
    internal static string ModerationLoadFailed(string? language, string detail) =>
        Pick(language, "读取失败：" + detail, "讀取失敗：" + detail, "Could not load: " + detail, "読み込み失敗：" + detail);

    /// <summary>
    /// Retry is its own string, kept apart from ModerationLoadFailed's sentence, so the button
    /// label never gets merged into the error text.
    /// </summary>
    internal static string ModerationRetry(string? language) => Pick(language, "重试", "重試", "Retry", "再試行");

    /// <summary>状态筛选。</summary>
    internal static string ModerationFilterPending(string? language) => Pick(language, "待复核", "待覆核", "Pending", "審査待ち");
    /// <summary>
    /// These filter labels repeat the ModerationStatus texts below word for word, but they are
    /// separate methods; editing one set leaves the other unchanged.
    /// </summary>
    internal static string ModerationFilterReleased(string? language) => Pick(language, "已放行", "已放行", "Released", "公開済み");
    internal static string ModerationFilterBanned(string? language) => Pick(language, "已封禁", "已封禁", "Banned", "封禁済み");

    /// <summary>
    /// One empty-state text per view: the pending filter, the released or banned filters, and the
    /// mutes tab.
    /// </summary>
    internal static string ModerationEmptyPending(string? language) => Pick(language, "暂无待复核弹幕", "暫無待覆核彈幕", "No pending word reviews", "審査待ちの弾幕はありません");
    internal static string ModerationEmptyDecided(string? language) => Pick(language, "暂无已决断的记录", "暫無已決斷的記錄", "No decided records yet", "決裁済みの記録はありません");
    internal static string ModerationEmptyMutes(string? language) => Pick(language, "当前没有生效中的禁言", "目前沒有生效中的禁言", "No active mutes", "有効なミュートはありません");

    /// <summary>
    /// Per-record status labels, drawn from the same three states as the filters above.
    /// </summary>
    internal static string ModerationStatusPending(string? language) => Pick(language, "待复核", "待覆核", "Pending", "審査待ち");
    internal static string ModerationStatusReleased(string? language) => Pick(language, "已放行", "已放行", "Released", "公開済み");
    internal static string ModerationStatusBanned(string? language) => Pick(language, "已封禁", "已封禁", "Banned", "封禁済み");

    /// <summary>命中的是哪条自定义词规则——纪委靠这条复核。</summary>
    internal static string ModerationRule(string? language, string rule) =>
        Pick(language, "命中规则：" + rule, "命中規則：" + rule, "Matched rule: " + rule, "一致ルール：" + rule);

    /// <summary>
    /// Release is a direct action, while ModerationBan ends in an ellipsis because it opens the
    /// dialog first.
    /// </summary>
    internal static string ModerationRelease(string? language) => Pick(language, "放行", "放行", "Release", "公開");

    /// <summary>封禁按钮，点开弹窗。</summary>
    internal static string ModerationBan(string? language) => Pick(language, "封禁…", "封禁…", "Ban…", "封禁…");

    /// <summary>管理成员面板的『管理』入口——和行内 hover 的『封禁…』是两个入口，共用一套弹窗。</summary>
    internal static string ModerationBanAction(string? language) => Pick(language, "管理封禁…", "管理封禁…", "Moderate…", "管理封禁…");
    /// <summary>
    /// Tells the moderator the order of steps the dialog expects: choose a duration first, then
    /// confirm.
    /// </summary>
    internal static string ModerationBanHint(string? language) =>
        Pick(language, "先选禁言时长，再确认", "先選禁言時長，再確認", "Pick a mute duration, then confirm", "ミュート期間を選んでから確定します");
    /// <summary>
    /// Describes a record that was banned without a mute, as opposed to ModerationPermanent or a
    /// timed mute.
    /// </summary>
    internal static string ModerationBanNoMute(string? language) =>
        Pick(language, "仅封禁（未禁言）", "僅封禁（未禁言）", "Banned (not muted)", "封禁のみ（ミュートなし）");

    /// <summary>
    /// Lifting a mute is a two-step flow: the question from ModerationLiftConfirm, then the Yes and
    /// No buttons, then ModerationLifted as the result.
    /// </summary>
    internal static string ModerationLift(string? language) => Pick(language, "解除禁言", "解除禁言", "Lift mute", "ミュート解除");
    internal static string ModerationLiftConfirm(string? language) =>
        Pick(language, "确认解除这条禁言？", "確認解除這條禁言？", "Lift this mute?", "このミュートを解除しますか？");
    internal static string ModerationLiftYes(string? language) => Pick(language, "解除", "解除", "Lift", "解除");
    internal static string ModerationLiftNo(string? language) => Pick(language, "取消", "取消", "Cancel", "キャンセル");
    internal static string ModerationLifted(string? language) => Pick(language, "已解除禁言", "已解除禁言", "Mute lifted", "ミュートを解除しました");

    /// <summary>禁言到期时间——只给北京时间，带上脚注，免得有人当成本地时间。</summary>
    internal static string ModerationMuteUntil(string? language, string clock) =>
        Pick(language, "到期 " + clock, "到期 " + clock, "Until " + clock, "期限 " + clock);
    /// <summary>
    /// Used in place of ModerationMuteUntil when a mute has no end time.
    /// </summary>
    internal static string ModerationPermanent(string? language) => Pick(language, "永久禁言", "永久禁言", "Permanently muted", "永久ミュート");
    /// <summary>
    /// Footnote label that goes with ModerationMuteUntil. That method inserts the caller's clock
    /// string verbatim and adds no time zone itself, so this label is the only marker of the zone.
    /// </summary>
    internal static string ModerationBeiJingTime(string? language) => Pick(language, "北京时间", "北京時間", "Beijing time", "北京時間");

    /// <summary>
    /// Title, action and dismiss texts for the notice about a newly arrived pending review.
    /// </summary>
    internal static string ModerationPeekTitle(string? language) => Pick(language, "新待复核弹幕", "新待覆核彈幕", "New pending review", "審査待ちの新着");
    internal static string ModerationPeekGo(string? language) => Pick(language, "去复核", "去覆核", "Open queue", "審査へ");
    internal static string ModerationPeekClose(string? language) => Pick(language, "关闭提醒", "關閉提醒", "Dismiss", "通知を閉じる");

    /// <summary>推送连不上时改为定时轮询，这条告诉面板目前是退化模式。</summary>
    internal static string ModerationPollingHint(string? language) =>
        Pick(language, "实时推送不可用，已改为定时轮询", "即時推送不可用，已改為定時輪詢",
            "Live push unavailable; polling every 20 s", "リアルタイム配信が使えないため定期取得に切り替えました");

    // ── 封禁弹窗 ──

    internal static string ModerationDialogMessageTitle(string? language) => Pick(language, "封禁这条弹幕并禁言", "封禁這條彈幕並禁言", "Ban this message and mute the sender", "この弾幕を封禁してミュート");
    /// <summary>
    /// Dialog title for the review-queue entry point. The title a few lines up serves the in-feed
    /// message entry point, and both open the same dialog.
    /// </summary>
    internal static string ModerationDialogReviewTitle(string? language) => Pick(language, "封禁待复核弹幕并禁言", "封禁待覆核彈幕並禁言", "Ban this pending message and mute the sender", "審査待ちの弾幕を封禁してミュート");
    internal static string ModerationDialogDuration(string? language) => Pick(language, "禁言时长", "禁言時長", "Mute duration", "ミュート期間");
    internal static string ModerationDialogCustom(string? language) => Pick(language, "自定义时长", "自訂時長", "Custom duration", "カスタム期間");
    /// <summary>
    /// The ranges appear only as text here; nothing in this class checks them. 4320 hours equals
    /// 180 days, so both modes describe the same maximum.
    /// </summary>
    internal static string ModerationDialogHours(string? language) => Pick(language, "按小时（1–4320）", "按小時（1–4320）", "Hours (1–4320)", "時間（1–4320）");
    internal static string ModerationDialogDays(string? language) => Pick(language, "按天（1–180）", "按天（1–180）", "Days (1–180)", "日（1–180）");
    internal static string ModerationDialogConfirm(string? language) => Pick(language, "确认封禁并禁言", "確認封禁並禁言", "Ban and mute", "封禁とミュートを実行");
    /// <summary>
    /// Replaces the confirm label while a request is in flight.
    /// </summary>
    internal static string ModerationDialogSubmitting(string? language) => Pick(language, "提交中…", "提交中…", "Submitting…", "送信中…");
    internal static string ModerationDialogCancel(string? language) => Pick(language, "取消", "取消", "Cancel", "キャンセル");
    /// <summary>
    /// Label for the sender line shown inside the dialog.
    /// </summary>
    internal static string ModerationDialogSender(string? language) => Pick(language, "作者", "作者", "Sender", "投稿者");

    /// <summary>禁言时长没填 / 超出范围时的校验提示。</summary>
    internal static string ModerationDialogBadDuration(string? language) =>
        Pick(language, "请选择有效的禁言时长", "請選擇有效的禁言時長", "Choose a valid mute duration", "有効なミュート期間を選んでください");
    /// <summary>
    /// A cancel is reported as a plain "canceled", kept apart from the request-failed and
    /// open-failed messages that follow.
    /// </summary>
    internal static string ModerationDialogCanceled(string? language) => Pick(language, "已取消", "已取消", "Canceled", "キャンセルしました");
    internal static string ModerationDialogRequestFailed(string? language) =>
        Pick(language, "请求失败，请重试", "請求失敗，請重試", "Request failed, please retry", "リクエストに失敗しました。再試行してください");
    internal static string ModerationDialogOpenFailed(string? language) =>
        Pick(language, "弹窗打开失败，请重试", "彈窗開啟失敗，請重試", "Could not open the dialog, please retry", "ダイアログを開けませんでした。再試行してください");
    /// <summary>读取中点「取消」——不是失败，是自己选的，文案不写『读取失败』。</summary>
    internal static string ModerationLoadCanceled(string? language) => Pick(language, "已取消", "已取消", "Canceled", "キャンセルしました");

    /// <summary>读取失败但没有可直接展示的 detail 时的兜底。</summary>
    internal static string ModerationLoadFailedGeneric(string? language) =>
        Pick(language, "读取失败", "讀取失敗", "Could not load", "読み込みに失敗しました");

    /// <summary>封禁成功后的结果提示。</summary>
    internal static string ModerationDialogDone(string? language, string span) =>
        Pick(language, "已禁言（" + span + "）", "已禁言（" + span + "）", "Muted (" + span + ")", "ミュートしました（" + span + "）");
    /// <summary>
    /// Permanent counterpart of ModerationDialogDone, which needs a span string to insert.
    /// </summary>
    internal static string ModerationDialogDonePermanent(string? language) =>
        Pick(language, "已永久禁言", "已永久禁言", "Permanently muted", "永久ミュートしました");
    /// <summary>
    /// Result text when the dialog ends in a release rather than a ban.
    /// </summary>
    internal static string ModerationDialogReleased(string? language) => Pick(language, "已放行", "已放行", "Released", "公開しました");

    /// <summary>对方是管理 / 站长：只封消息、不禁言。必须把这一跳讲明白——否则纪委会以为禁言已生效。</summary>
    internal static string ModerationDialogProtected(string? language) =>
        Pick(language, "对方是管理身份：弹幕已封禁，发送者不禁言",
            "對方是管理身分：彈幕已封禁，發送者不禁言",
            "The sender is staff: message banned, no mute applied",
            "相手は運営のため、弾幕のみ封禁しました（ミュートなし）");
    /// <summary>
    /// One of three outcomes where the ban succeeds but no new mute is applied: the sender is staff
    /// (the text above), the sender is already muted (this one), or there is no target to mute (the
    /// one below).
    /// </summary>
    internal static string ModerationDialogAlreadyMuted(string? language) =>
        Pick(language, "该发送者已在禁言中，沿用现有禁言",
            "該發送者已在禁言中，沿用現有禁言",
            "That sender is already muted; the existing mute stays",
            "送信者は既にミュート中です（既存の設定を維持）");
    /// <summary>
    /// The message names the cause, a guest with no device id, so the moderator knows why no mute
    /// was applied.
    /// </summary>
    internal static string ModerationDialogNoSubject(string? language) =>
        Pick(language, "拿不到发送对象（访客尚无设备标识）：只封禁了这条弹幕",
            "拿不到發送對象（訪客尚無裝置標識）：只封禁了這條彈幕",
            "No mute target (the guest has no device id yet): only the message was banned",
            "ミュート対象を特定できません（端末識別子なし）：弾幕のみ封禁しました");

    /// <summary>没有弹幕管理权限——有 detail 就原样显示。</summary>
    internal static string ModerationForbidden(string? language, string detail) =>
        detail.Length > 0 ? detail : Pick(language, "当前账号没有弹幕管理权限", "目前帳號沒有彈幕管理權限",
            "This account has no danmaku moderation rights", "このアカウントには弾幕管理権限がありません");

    /// <summary>
    /// Maps a free-form language code to one of four columns. Order matters: the English and
    /// Japanese prefix tests run before the Traditional Chinese substring tests.
    /// </summary>
    private static Lang Detect(string? code)
    {
        // Null, empty and whitespace-only codes all land on Simplified Chinese.
        if (string.IsNullOrWhiteSpace(code)) return Lang.ZhCn;
        // Trimming and invariant lowercasing make " EN-us" and "en-US" compare alike under the
        // ordinal tests that follow.
        string normalized = code.Trim().ToLowerInvariant();
        // This runs before the substring tests, so "en-HK" is detected as English, not as
        // Traditional Chinese.
        if (normalized.StartsWith("en", StringComparison.Ordinal)) return Lang.En;
        if (normalized.StartsWith("ja", StringComparison.Ordinal)) return Lang.Ja;
        // These are substring tests, not checks on tag parts: any normalized code containing one
        // of the four letter pairs anywhere lands here, so "zh-tw", "zh_tw" and "zh-hant-hk" all
        // give ZhHant.
        if (normalized.Contains("hant", StringComparison.Ordinal) || normalized.Contains("tw", StringComparison.Ordinal) ||
            normalized.Contains("hk", StringComparison.Ordinal) || normalized.Contains("mo", StringComparison.Ordinal))
        {
            return Lang.ZhHant;
        }
        // Everything left ends here, including "zh", "zh-cn", "zh-hans" and unrelated codes such
        // as "fr".
        return Lang.ZhCn;
    }

    /// <summary>
    /// The declaration order happens to match LanguageIndex's 0 to 3, but LanguageIndex maps each
    /// case explicitly rather than casting, so reordering this enum would not change its numbers.
    /// </summary>
    private enum Lang { ZhCn, ZhHant, En, Ja }
}
