/*
 * Turns a phase name, turn and phase timestamps, output speeds and a language into a
 * DanmakuActivityReading: a label, the turn and phase ages, a pacing level from 0 to 4 and one
 * line of text. Describe is the entry point. It normalizes the phase, resolves the level through
 * ResolveLevel and SpeedGaugeTarget, splits the phase age into 4-second slots, and asks
 * PlanForSlot which pool each slot draws from: a first-slot egg, the rare pool or the age and
 * night rotation. ChooseText then picks a row with a hash seeded from the message id and the start
 * times, so repeated calls for the same slot give the same line. Long-turn reminders can replace
 * that line. All tables are static and read-only, and every row holds four language columns read
 * through At.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LauncherV.Danmaku
{
    // Sidebar activity line: label, elapsed times, pacing level and the rotating text,
    // all driven by the text tables below.
    internal static class DanmakuActivity
    {
        // Rotation slot = 4 s.
        internal const long SlotMs = 4000L;

        // Long-turn reminder window = 8 s.
        internal const long ReminderWindowMs = 8000L;

        // Rare drop odds 1 / 150.
        internal const uint RareOdds = 150u;

        // Gauge enter thresholds, tok/s.
        internal const double EnterLevel3Tps = 30.0;
        internal const double EnterLevel4Tps = 75.0;

        // Leave a level below 0.8× its enter threshold.
        internal const double SpeedExitRatio = 0.8;

        // Hysteresis dwell.
        internal const long SpeedMinDwellMs = 900;

        /// <summary>
        /// Phase age at which RotationPlan moves thinking to the one-minute pool.
        /// </summary>
        private const long MinuteMs = 60_000L;
        /// <summary>
        /// Length of one hour boundary in LongTurnReminder; turns at or past it only get the hourly
        /// reminder.
        /// </summary>
        private const long HourMs = 3_600_000L;

        // Phases whose copy ignores the elapsed runtime and plays the rotation pool.
        private static readonly HashSet<string> RotatingPhases = new()
        {
            "waiting", "thinking", "writing", "retry", "compaction",
        };

        // Phases whose level follows the output pacing.
        private static readonly HashSet<string> FlowPhases = new() { "thinking", "writing" };

        // Blocked on the user or a stop — level 0, still.
        private static readonly HashSet<string> StillPhases =
            new() { "approval", "question", "stopping" };

        // ---------- static labels: LanguageIndex 0 简 / 1 繁 / 2 英 / 3 和 ----------

        private static readonly string[][] Labels =
        {
            new string[] { "空闲", "空閒", "Idle", "待機" }, // LabelIdle
            new string[] { "等待回复", "等待回覆", "Waiting", "応答待ち" }, // LabelWaiting
            new string[] { "思考中", "思考中", "Thinking", "思考中" }, // LabelThinking
            new string[] { "输出中", "輸出中", "Writing", "出力中" }, // LabelWriting
            new string[] { "等待重试", "等待重試", "Retrying", "再試行待ち" }, // LabelRetry
            new string[] { "压缩上下文", "壓縮上下文", "Compacting", "文脈を圧縮中" }, // LabelCompaction
            new string[] { "调用工具中", "調用工具中", "Calling a tool", "ツール呼び出し中" }, // LabelTool
            new string[] { "查看技能", "查看技能", "Checking skills", "スキルを確認中" }, // LabelSkill
            new string[] { "等待确认", "等待確認", "Awaiting approval", "承認待ち" }, // LabelApproval
            new string[] { "等待回答", "等待回答", "Awaiting answer", "回答待ち" }, // LabelQuestion
            new string[] { "正在停止", "正在停止", "Stopping", "停止中" }, // LabelStopping
        };

        /// <summary>
        /// Row numbers into Labels, so they must follow the table's row order; LabelIndex maps any
        /// unmatched phase to LabelIdle.
        /// </summary>
        private const int LabelIdle = 0;
        private const int LabelWaiting = 1;
        private const int LabelThinking = 2;
        private const int LabelWriting = 3;
        private const int LabelRetry = 4;
        private const int LabelCompaction = 5;
        private const int LabelTool = 6;
        private const int LabelSkill = 7;
        private const int LabelApproval = 8;
        private const int LabelQuestion = 9;
        private const int LabelStopping = 10;

        // ---------- fixed lines for tool / skill ----------

        private static readonly string[][] FxTool =
        {
            new string[] { "让我看看“工具”", "讓我看看「工具」", "Let me check the “tool”", "「ツール」を見てみます" },
        };

        /// <summary>
        /// Describe reads only row 0 of this table and of FxTool, so tool and skill phases show one
        /// fixed line with no rotation or reminders.
        /// </summary>
        private static readonly string[][] FxSkill =
        {
            new string[] { "每天都会提升自己", "每天都會提升自己", "I get a little better every day", "毎日少しずつ成長します" },
        };

        // ---------- rotation pools ----------

        private static readonly string[][] PoolWaiting =
        {
            new string[] { "呼叫模型…", "呼叫模型…", "Calling the model…", "モデルを呼び出し中…" },
            new string[] { "模型在路上了", "模型在路上了", "Model’s on its way", "モデルが向かってるよ" },
            new string[] { "等它开口…", "等它開口…", "Waiting for a word…", "話し出すのを待ってるよ…" },
            new string[] { "它在组织语言", "它在組織語言", "Finding the right words", "言葉を整えてるところ" },
            new string[] { "叫醒模型中…", "叫醒模型中…", "Waking the model up…", "モデルを起こしてるよ…" },
            new string[] { "等它伸懒腰", "等它伸懶腰", "Letting it stretch", "背伸びが終わるのを待機中" },
            new string[] { "它打了个哈欠", "它打了個哈欠", "The model just yawned", "モデルがふわっとあくびした" },
            new string[] { "模型：来了来了", "模型：來了來了", "Model: on my way", "モデル「今行くよ〜」" },
            new string[] { "等它出字", "等它出字", "Waiting for the first words", "最初の文字を待ってるよ" },
            new string[] { "还在排队", "還在排隊", "Still in the queue", "まだ順番待ち中" },
            new string[] { "它在酝酿", "它在醞釀", "Something’s brewing", "いい答えを温めてるところ" },
            new string[] { "模型在喝水", "模型在喝水", "Model’s taking a sip", "モデルがひと口お水を飲み中" },
            new string[] { "等它热身", "等它熱身", "Letting it warm up", "ウォーミングアップ中" },
            new string[] { "模型在冥想", "模型在冥想", "Model’s meditating", "モデルが瞑想中" },
            new string[] { "等它眨个眼", "等它眨個眼", "Waiting for it to blink", "まばたき一回分だけ待ってね" },
            new string[] { "它说稍等", "它說稍等", "It says, “one moment”", "ちょっと待ってってさ" },
        };

        /// <summary>
        /// Base thinking pool. PoolFor also falls back to it for unmatched keys, and ChooseText
        /// uses it when a plan carries an empty pool.
        /// </summary>
        private static readonly string[][] PoolThinking =
        {
            new string[] { "嗯…让我捋捋", "嗯…讓我捋捋", "Hmm… let me untangle this", "うーん…ちょっと整理させて" },
            new string[] { "盘一下盘一下", "盤一下盤一下", "Let’s work through this", "よし、じっくり考えてみよう" },
            new string[] { "大脑转起来了", "大腦轉起來了", "Brain gears turning", "頭がフル回転してきた" },
            new string[] { "给我一秒", "給我一秒", "Give me a second", "ちょっと一秒だけ" },
            new string[] { "脑子在冒烟", "腦子在冒煙", "Brain’s working overtime", "頭から煙が出そう" },
            new string[] { "想呢想呢", "想呢想呢", "Thinking, thinking", "考えてるよ考えてるよ" },
            new string[] { "别催别催", "別催別催", "One thought at a time", "せかさないでね" },
            new string[] { "让我琢磨下", "讓我琢磨下", "Let me ponder that", "ちょっと考えさせて" },
            new string[] { "理一理逻辑", "理一理邏輯", "Sorting out the logic", "ロジックを整理中" },
            new string[] { "小脑瓜动一下", "小腦瓜動一下", "Putting my brain to work", "小さな頭を動かしてみよう" },
            new string[] { "让我理理", "讓我理理", "Let me sort this out", "ちょっと頭を整理するね" },
            new string[] { "翻翻脑子", "翻翻腦子", "Searching my memory", "記憶の引き出しを探り中" },
            new string[] { "脑内风暴中", "腦內風暴中", "Brainstorming", "脳内ブレスト中" },
            new string[] { "嗯…让我品品", "嗯…讓我品品", "Hmm… let that sink in", "うーん…じっくり味わってみる" },
            new string[] { "稍等，在想", "稍等，在想", "One moment, thinking", "ちょっと待って、考え中" },
            new string[] { "挠头…", "撓頭…", "Scratching my head…", "頭をかきかき…" },
            new string[] { "让子弹飞一会儿", "讓子彈飛一會兒", "Let’s see how this lands", "もうちょっと様子を見よう" },
            new string[] { "思路加载中", "思路載入中", "Thoughts loading", "アイデア読み込み中" },
            new string[] { "琢磨中", "琢磨中", "Mulling it over", "あれこれ考え中" },
            new string[] { "嗯…让我拆一下", "嗯…讓我拆一下", "Hmm… let me break it down", "うーん…分解してみよう" },
            new string[] { "脑内跑火车", "腦內跑火車", "All aboard the thought train", "思考列車が出発進行" },
            new string[] { "嗯…有点东西", "嗯…有點東西", "Hmm… there’s something here", "うーん…何か掴めそう" },
            new string[] { "小跑一下思路", "小跑一下思路", "Taking this idea for a jog", "思考を軽くジョギング中" },
            new string[] { "等下，有画面了", "等下，有畫面了", "Wait, I can picture it", "待って、イメージが見えてきた" },
            new string[] { "思考泡泡", "思考泡泡", "Thought bubbles", "思考のあわあわ" },
            new string[] { "脑电波传输中", "腦電波傳輸中", "Brainwaves incoming", "脳波を送信中" },
            new string[] { "脑子在煮咖啡", "腦子在煮咖啡", "Brain’s brewing coffee", "頭の中でコーヒーを淹れ中" },
            new string[] { "我打个腹稿", "我打個腹稿", "Drafting it in my head", "頭の中で下書き中" },
            new string[] { "嗯，来了来了", "嗯，來了來了", "Ah, it’s coming to me", "おっ、きたきた" },
            new string[] { "脑子冒泡泡", "腦子冒泡泡", "Ideas bubbling up", "アイデアがぽこぽこ浮かんできた" },
            new string[] { "冲了，拿下它", "衝了，拿下它", "Rolling up my sleeves", "よし、片づけるぞ" },
            new string[] { "闪个思路", "閃個思路", "A spark of an idea", "ひらめきがキラリ" },
            new string[] { "先捋一下逻辑", "先捋一下邏輯", "Let’s sort the logic first", "まずは筋道を整理しよう" },
            new string[] { "定位一下", "定位一下", "Pinpointing it", "ポイントを特定中" },
            new string[] { "排查一下", "排查一下", "Looking into it", "ちょっと調べてみるね" },
            new string[] { "loading 99%", "loading 99%", "loading 99%", "loading 99%" },
            new string[] { "思考.gif", "思考.gif", "thinking.gif", "思考.gif" },
            new string[] { "让我康康", "讓我康康", "Lemme take a look", "ちょっと見せてね" },
            new string[] { "嗯…有点意思", "嗯…有點意思", "Hmm… interesting", "うーん…なかなか面白い" },
            new string[] { "搓搓手想想", "搓搓手想想", "Warming up my brain", "手をこすって考え中" },
        };

        // Night extras, merged after the base thinking pool.
        private static readonly string[][] PoolNight =
        {
            new string[] { "修仙中…", "修仙中…", "Transcending bedtime…", "夜更かし修行中…" },
            new string[] { "深夜冒泡", "深夜冒泡", "A little late-night hello", "深夜にひょっこり" },
            new string[] { "你也是夜猫子呀", "你也是夜貓子呀", "You’re a night owl too?", "きみも夜型なんだね" },
            new string[] { "月亮不睡我不睡", "月亮不睡我不睡", "If the moon’s up, I’m up", "お月様が起きてるうちは起きてるよ" },
            new string[] { "夜里脑子慢，谅解", "夜裡腦子慢，諒解", "Late-night brain, go easy", "深夜モードで頭がゆっくりめ、許してね" },
            new string[] { "熬夜冠军上线", "熬夜冠軍上線", "Night owl champion online", "夜更かしチャンピオン参上" },
            new string[] { "困了，但能行", "困了，但能行", "Sleepy, but I’ve got this", "眠いけど、まだいける" },
            new string[] { "过了零点照样肝", "過了零點照樣肝", "Still going past midnight", "0時を過ぎてもまだまだ現役" },
            new string[] { "深夜档营业", "深夜檔營業", "Open for the night shift", "深夜シフト営業中" },
            new string[] { "星星都睡了", "星星都睡了", "Even the stars are asleep", "お星様ももう寝ちゃったよ" },
            new string[] { "凌晨还在死磕", "凌晨還在死磕", "Grinding into the small hours", "明け方まで粘り中" },
        };

        /// <summary>
        /// Used by RotationPlan once a thinking slot starts 30 s or more into the phase, and before
        /// the one-minute pool takes over.
        /// </summary>
        private static readonly string[][] PoolThinking30s =
        {
            new string[] { "嗯，让我细想想", "嗯，讓我細想想", "Let me think this through", "うーん、よく考えてみよう" },
            new string[] { "30 秒了，稳住别慌", "30 秒了，穩住別慌", "30 seconds in, staying cool", "30秒経過、落ち着いていこう" },
            new string[] { "别急，快出结果了", "別急，快出結果了", "Hang tight, nearly there", "焦らず待ってね、もう少し" },
            new string[] { "让我再捋一捋", "讓我再捋一捋", "Let me take another pass", "もう一度整理してみるね" },
            new string[] { "稳住，思路在线", "穩住，思路在線", "Locked in, still on track", "大丈夫、思考は途切れてないよ" },
            new string[] { "有眉目了", "有眉目了", "Getting somewhere", "だんだん見えてきた" },
            new string[] { "转圈圈…", "轉圈圈…", "Going in circles…", "ぐるぐる考え中…" },
            new string[] { "马上马上", "馬上馬上", "Any moment now", "もうすぐもうすぐ" },
            new string[] { "还在定位", "還在定位", "Still narrowing it down", "まだ絞り込み中" },
        };

        /// <summary>
        /// Thinking pool for slots that start between one and five minutes into the phase.
        /// </summary>
        private static readonly string[][] PoolThinking1m =
        {
            new string[] { "1 分钟，还在想", "1 分鐘，還在想", "One minute, still thinking", "1分経過、まだ考え中" },
            new string[] { "这题有点东西", "這題有點東西", "Now that’s a challenge", "この問い、なかなか手ごわい" },
            new string[] { "让我再钻研下", "讓我再鑽研下", "Let me dig a little deeper", "もう少し掘り下げさせて" },
            new string[] { "问题不简单", "問題不簡單", "There’s more to this", "一筋縄ではいかないね" },
            new string[] { "越挖越深了", "越挖越深了", "Going down the rabbit hole", "どんどん深掘りしてる" },
            new string[] { "脑细胞在燃烧", "腦細胞在燃燒", "Brain cells firing away", "脳細胞が燃えてる" },
            new string[] { "快拨云见日了", "快撥雲見日了", "Almost cracked it", "そろそろ霧が晴れそう" },
            new string[] { "这个有点绕…", "這個有點繞…", "This one’s a little twisty…", "ちょっとややこしいな…" },
            new string[] { "烧脑中…", "燒腦中…", "Giving my brain a workout…", "フル回転で考え中…" },
            new string[] { "别走，快了", "別走，快了", "Stay with me, almost there", "離れないでね、もうすぐ" },
        };

        /// <summary>
        /// Thinking pool for slots starting five minutes or more into the phase; this is the last
        /// age step.
        /// </summary>
        private static readonly string[][] PoolThinking5m =
        {
            new string[] { "5 分钟，大工程", "5 分鐘，大工程", "Five minutes. Quite a project", "5分経過、なかなかの大仕事" },
            new string[] { "这把我得认真", "這把我得認真", "Time to get serious", "ここは本気を出さないと" },
            new string[] { "确实有点绕", "確實有點繞", "This is a bit tricky", "たしかにちょっと複雑だ" },
            new string[] { "我在修仙", "我在修仙", "Reaching a higher plane", "悟りの境地に入りそう" },
            new string[] { "快好了，真的", "快好了，真的", "Almost there, promise", "もうすぐできる、ほんとに" },
            new string[] { "绕了地球一圈", "繞了地球一圈", "Took the scenic route", "思考が地球を一周してきた" },
            new string[] { "在收尾了", "在收尾了", "Wrapping things up", "仕上げに入ってるよ" },
            new string[] { "给我一首歌的时间", "給我一首歌的時間", "Give me one song’s worth", "もう一曲分だけ時間をちょうだい" },
            new string[] { "憋大招中", "憋大招中", "Preparing the big move", "大技を溜め中" },
            new string[] { "这个需求很简单（不是）", "這個需求很簡單（不是）", "Easy request. Or is it?", "簡単な依頼だよ（嘘）" },
        };

        /// <summary>
        /// Rotation pool for the writing phase, reached through PoolFor with no age or night
        /// variants.
        /// </summary>
        private static readonly string[][] PoolWriting =
        {
            new string[] { "组织语言中", "組織語言中", "Finding the words", "言葉をまとめ中" },
            new string[] { "码字中", "碼字中", "Typing away", "カタカタ入力中" },
            new string[] { "下笔如有神", "下筆如有神", "Words flowing like magic", "筆がスラスラ進むよ" },
            new string[] { "在写了在写了", "在寫了在寫了", "Writing, writing", "書いてるよ書いてるよ" },
            new string[] { "字斟句酌", "字斟句酌", "Choosing each word", "一語一語ていねいに選んでる" },
            new string[] { "一气呵成", "一氣呵成", "All in one flow", "一気に書き上げ中" },
            new string[] { "整理成人话", "整理成人話", "Putting it in plain words", "わかりやすく言い換え中" },
            new string[] { "把想法写下来", "把想法寫下來", "Putting ideas into words", "考えを文章にしてるよ" },
            new string[] { "敲字中", "敲字中", "Tapping away", "トントン打ち込み中" },
            new string[] { "马上写完", "馬上寫完", "Almost done writing", "もう少しで書き終わるよ" },
            new string[] { "娓娓道来", "娓娓道來", "Let me tell you", "じっくり説明してるよ" },
            new string[] { "奋笔疾书", "奮筆疾書", "Writing up a storm", "猛スピードで執筆中" },
            new string[] { "笔下生风", "筆下生風", "Words flying onto the page", "スイスイ書き進め中" },
            new string[] { "排个版", "排個版", "Tidying up the layout", "読みやすく整え中" },
        };

        /// <summary>
        /// Used for retry only when the call is not rate limited; otherwise PoolRateLimit replaces
        /// it.
        /// </summary>
        private static readonly string[][] PoolRetry =
        {
            new string[] { "稍等，重试中", "稍等，重試中", "Hang tight, retrying", "ちょっと待って、再試行中" },
            new string[] { "刚被拒了，退避一下", "剛被拒了，退避一下", "Turned away. Backing off", "弾かれたので少し待ってから再挑戦" },
            new string[] { "再敲一次门", "再敲一次門", "Knocking once more", "もう一回ノックしてみるよ" },
        };

        /// <summary>
        /// Chosen by RotationPlan for retry with rateLimited set. ResolveLevel also reports level 0
        /// for that combination.
        /// </summary>
        private static readonly string[][] PoolRateLimit =
        {
            new string[] { "被限流了，缓缓再试", "被限流了，緩緩再試", "Rate limited. Taking a break", "レート制限中、ひと息おいて再試行" },
            new string[] { "429 了，歇口气再来", "429 了，歇口氣再來", "429. A breather, then retry", "429だよ、少し休んでから再挑戦" },
            new string[] { "排队的人有点多", "排隊的人有點多", "Quite a queue today", "ただいま行列が長めです" },
        };

        /// <summary>
        /// Rotation pool for the compaction phase, looked up by PoolFor.
        /// </summary>
        private static readonly string[][] PoolCompaction =
        {
            new string[] { "收拾一下上下文…", "收拾一下上下文…", "Tidying up the context…", "コンテキストを片づけ中…" },
            new string[] { "整理背包中…", "整理背包中…", "Organizing my backpack…", "リュックの中を整理中…" },
            new string[] { "腾地方中", "騰地方中", "Making some room", "スペースを空けてるよ" },
            new string[] { "给记忆瘦个身", "給記憶瘦個身", "Trimming my memory", "記憶をスリム化中" },
            new string[] { "打包旧对话", "打包舊對話", "Packing up old chats", "前の会話をまとめ中" },
        };

        // ---------- special-day pools ----------

        private static readonly string[][] PoolWeekend =
        {
            new string[] { "周末摸鱼中", "週末摸魚中", "A little weekend chill", "週末まったり中" },
            new string[] { "周末也在！", "週末也在！", "Here on weekends too!", "週末もちゃんといるよ！" },
            new string[] { "放假也陪你", "放假也陪你", "Here on days off too", "お休みの日も一緒だよ" },
            new string[] { "周末不关机", "週末不關機", "No weekend shutdown", "週末も休まず稼働中" },
            new string[] { "周末偷着卷", "週末偷著卷", "Sneaky weekend grind", "週末にこっそり頑張り中" },
            new string[] { "周末也在卷？", "週末也在卷？", "Working on the weekend too?", "週末も頑張ってるの？" },
            new string[] { "周末模式 ON", "週末模式 ON", "Weekend mode ON", "週末モード ON" },
            new string[] { "周末在修 bug", "週末在修 bug", "Weekend bug fixing", "週末バグ退治中" },
            new string[] { "周末限定皮肤", "週末限定皮膚", "Weekend-exclusive look", "週末限定スキンだよ" },
        };

        /// <summary>
        /// Serves as a first-slot egg and, for a thinking turn that IsRareTurn marks rare, as the
        /// pool for every later slot of that phase.
        /// </summary>
        private static readonly string[][] PoolRare =
        {
            new string[] { "SSR！稀有彩蛋", "SSR！稀有彩蛋", "SSR! Rare Easter egg", "SSR！レア隠しメッセージ" },
            new string[] { "UR 掉落", "UR 掉落", "UR drop", "UR ドロップ！" },
            new string[] { "金色传说！", "金色傳說！", "Legendary drop!", "レジェンダリー演出！" },
            new string[] { "出金了！", "出金了！", "Gold drop!", "金枠きたー！" },
            new string[] { "彩蛋砸脸", "彩蛋砸臉", "An Easter egg found you", "隠しネタが降ってきた" },
            new string[] { "天选时刻", "天選時刻", "The chosen moment", "選ばれし瞬間" },
            new string[] { "你发现了隐藏款", "你發現了隱藏款", "You found the hidden edition", "シークレット枠を発見！" },
            new string[] { "触发隐藏对话", "觸發隱藏對話", "Secret chat unlocked", "隠しセリフ解放" },
            new string[] { "稀有度 MAX", "稀有度 MAX", "Rarity MAX", "レア度 MAX" },
            new string[] { "欧皇降临", "歐皇降臨", "Luck is on your side", "豪運降臨！" },
            new string[] { "暴击了", "暴擊了", "Critical hit", "クリティカルヒット！" },
            new string[] { "这波在大气层", "這波在大氣層", "Next-level thinking", "発想が大気圏レベル" },
        };

        // Fixed date → pool table ("MM-DD", ordinal).
        private static readonly Dictionary<string, string[][]> Holidays = new(StringComparer.Ordinal)
        {
            ["01-01"] = new string[][]
            {
                new string[] { "新年快乐！", "新年快樂！", "Happy New Year!", "あけましておめでとう！" },
                new string[] { "元旦快乐", "元旦快樂", "Happy New Year", "ハッピーニューイヤー" },
                new string[] { "新的一年，新的 bug", "新的一年，新的 bug", "New year, new bugs", "新しい年、新しいバグ" },
                new string[] { "新年第一行代码", "新年第一行程式碼", "First line of code this year", "今年最初の一行コード" },
                new string[] { "开工大吉", "開工大吉", "Here’s to a great start", "今年もいいスタートを切ろう" },
            },
            ["02-14"] = new string[][]
            {
                new string[] { "情人节也在敲代码", "情人節也在敲程式碼", "Coding on Valentine’s Day too", "バレンタインもコード書き中" },
                new string[] { "代码才是真爱", "程式碼才是真愛", "Code is true love", "コードこそ真実の愛" },
                new string[] { "今天不约会？", "今天不約會？", "No date today?", "今日はデートじゃないの？" },
                new string[] { "键盘就是玫瑰", "鍵盤就是玫瑰", "Keyboards are my roses", "キーボードが薔薇のかわり" },
            },
            ["03-14"] = new string[][]
            {
                new string[] { "π 节快乐", "π 節快樂", "Happy π Day", "円周率の日おめでとう" },
                new string[] { "3.1415926…", "3.1415926…", "3.1415926…", "3.1415926…" },
                new string[] { "今天的圆格外圆", "今天的圓格外圓", "Extra-round circles today", "今日の円はひときわ丸い" },
            },
            ["04-01"] = new string[][]
            {
                new string[] { "愚人节快乐", "愚人節快樂", "Happy April Fools’ Day", "エイプリルフールだよ" },
                new string[] { "这个 bug 是假的吧", "這個 bug 是假的吧", "This bug’s a prank, right?", "このバグ、ドッキリだよね？" },
                new string[] { "小心假报错", "小心假報錯", "Watch out for prank errors", "偽エラーに気をつけて" },
                new string[] { "骗你的，没报错", "騙你的，沒報錯", "Just kidding, no errors", "うそだよ、エラーなし！" },
            },
            ["05-01"] = new string[][]
            {
                new string[] { "劳动节还在卷", "勞動節還在卷", "Still working on Labor Day", "メーデーも頑張り中" },
                new string[] { "劳动最光荣", "勞動最光榮", "A little pride in the work", "働くって誇らしいね" },
                new string[] { "打工人打工魂", "打工人打工魂", "Worker mode: all in", "仕事魂、全開！" },
            },
            ["06-01"] = new string[][]
            {
                new string[] { "儿童节快乐", "兒童節快樂", "Happy Children’s Day", "子どもの日おめでとう" },
                new string[] { "谁还不是个宝宝", "誰還不是個寶寶", "We’re all kids at heart", "心はいつだって子どもだよ" },
                new string[] { "今天代码要写得可爱", "今天程式碼要寫得可愛", "Cute code only today", "今日はかわいく書こう" },
            },
            ["10-24"] = new string[][]
            {
                new string[] { "1024 程序员节快乐", "1024 程式設計師節快樂", "Happy 1024 Programmers’ Day", "1024 プログラマーの日おめでとう" },
                new string[] { "今天是程序员节", "今天是程式設計師節", "It’s Programmers’ Day", "今日はプログラマーの日" },
                new string[] { "1024，节日快乐", "1024，節日快樂", "1024, happy coding day", "1024、ハッピーコーディング！" },
                new string[] { "程序员节也在写代码", "程式設計師節也在寫程式碼", "Coding on our holiday too", "記念日もやっぱりコード書き" },
            },
            ["10-31"] = new string[][]
            {
                new string[] { "万圣节快乐", "萬聖節快樂", "Happy Halloween", "ハッピーハロウィーン" },
                new string[] { "不给糖就捣蛋", "不給糖就搗蛋", "Trick or treat", "トリック・オア・トリート" },
                new string[] { "代码也会吓人", "程式碼也會嚇人", "Code can be spooky too", "コードもたまにはホラーだよ" },
            },
            ["12-24"] = new string[][]
            {
                new string[] { "平安夜快乐", "平安夜快樂", "Happy Christmas Eve", "ハッピークリスマスイブ" },
                new string[] { "平安夜还在肝", "平安夜還在肝", "Shipping on Christmas Eve", "イブの夜も稼働中" },
                new string[] { "今晚写代码有礼物", "今晚寫程式碼有禮物", "Code tonight, gifts await", "今夜頑張ればプレゼントがあるかも" },
            },
            ["12-25"] = new string[][]
            {
                new string[] { "圣诞快乐", "聖誕快樂", "Merry Christmas", "メリークリスマス" },
                new string[] { "圣诞也陪你", "聖誕也陪你", "Here with you for Christmas", "クリスマスも一緒だよ" },
                new string[] { "圣诞限定彩蛋", "聖誕限定彩蛋", "A Christmas-only Easter egg", "クリスマス限定イースターエッグ" },
                new string[] { "麋鹿送代码来了", "麋鹿送程式碼來了", "Reindeer delivering code", "トナカイがコードを運んできたよ" },
            },
            ["12-31"] = new string[][]
            {
                new string[] { "跨年夜", "跨年夜", "New Year’s Eve", "大晦日だよ" },
                new string[] { "今年最后一把", "今年最後一把", "One last run this year", "今年ラストの一勝負" },
                new string[] { "准备跨年", "準備跨年", "Ready for the new year", "年越しの準備はいい？" },
                new string[] { "明年见！", "明年見！", "See you next year!", "また来年ね！" },
            },
        };

        // Spring Festival week: seven days starting at each lunar New Year's day.
        // Offline, table-driven.
        private static readonly (int Year, int Month, int Day)[] LunarNewYearStarts =
        {
            (2025, 1, 29), (2026, 2, 17), (2027, 2, 6), (2028, 1, 26),
            (2029, 2, 13), (2030, 2, 3), (2031, 1, 23), (2032, 2, 11),
            (2033, 1, 31), (2034, 2, 19), (2035, 2, 8),
        };

        // 12 Chinese zodiac animals keyed off the New Year start year.
        // Order: ZH 简 / ZH 繁 / EN / JA.
        private static readonly string[][] Zodiacs =
        {
            new string[] { "鼠", "鼠", "Rat", "子" },
            new string[] { "牛", "牛", "Ox", "丑" },
            new string[] { "虎", "虎", "Tiger", "寅" },
            new string[] { "兔", "兔", "Rabbit", "卯" },
            new string[] { "龙", "龍", "Dragon", "辰" },
            new string[] { "蛇", "蛇", "Snake", "巳" },
            new string[] { "马", "馬", "Horse", "午" },
            new string[] { "羊", "羊", "Goat", "未" },
            new string[] { "猴", "猴", "Monkey", "申" },
            new string[] { "鸡", "雞", "Rooster", "酉" },
            new string[] { "狗", "狗", "Dog", "戌" },
            new string[] { "猪", "豬", "Pig", "亥" },
        };

        // The 6-line base pool; "{animal}年大吉" is the template line on top of it.
        private static readonly string[][] PoolLunarNewYearBase =
        {
            new string[] { "春节快乐！", "春節快樂！", "Happy Lunar New Year!", "春節おめでとう！" },
            new string[] { "过年还在写代码", "過年還在寫程式碼", "Still coding over New Year", "お正月もコード書き中" },
            new string[] { "红包拿来", "紅包拿來", "Red envelopes, please", "お年玉ちょうだい〜" },
            new string[] { "新春快乐", "新春快樂", "Happy Spring Festival", "あけましておめでとう" },
            new string[] { "过年好", "過年好", "New Year greetings", "よいお年を過ごしてね" },
            new string[] { "代码也拜个年", "程式碼也拜個年", "The code says Happy New Year", "コードからも新年のご挨拶" },
        };

        // {animal} is replaced with the localized zodiac animal.
        private static readonly string[] LunarZodiacTemplate =
        {
            "{animal}年大吉", "{animal}年大吉", "Good luck in the Year of the {animal}", "{animal}年大吉！",
        };

        // ---------- long-turn reminders ----------

        private static readonly string[][] ReminderLong10m =
        {
            new string[] { "10 分钟了，这活不小", "10 分鐘了，這活不小", "Ten minutes. Quite a task", "10分経過、なかなかの大仕事だね" },
        };

        /// <summary>
        /// Returned only during the 8 s window that starts at exactly 30 minutes of turn age.
        /// </summary>
        private static readonly string[][] ReminderLong30m =
        {
            new string[] { "半小时了，喝口水？", "半小時了，喝口水？", "Half an hour. Water break?", "30分経ったよ、ひと口お水どう？" },
        };

        // "{hours}" is the floor of turnAge / 3600000.
        private static readonly string[][] ReminderLongHour =
        {
            new string[]
            {
                "已经连续干了 {hours} 小时，歇会儿？", "已經連續幹了 {hours} 小時，歇會兒？",
                "{hours} hours straight. Take a break?", "{hours}時間ぶっ通しだよ、ちょっと休む？",
            },
        };

        // Base pool entries then night pool entries, duplicates kept.
        private static readonly string[][] NightMerged = [.. PoolThinking, .. PoolNight];

        // Stale-clock guard for Local8: valid range is [2000-01-01T00:00:00Z, 2100-01-01T00:00:00Z].
        private static readonly long MinEpochMs = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        private static readonly long MaxEpochMs = new DateTimeOffset(2100, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        /// <summary>
        /// Clamps the epoch milliseconds into the 2000–2100 range and then views them at a fixed
        /// UTC+8 offset. Dates and hours for holidays, the Spring Festival week, weekends and night
        /// are therefore all China-time values. Out-of-range clocks land on a boundary date instead
        /// of throwing.
        /// </summary>
        private static DateTimeOffset Local8(long milliseconds) =>
            System.DateTimeOffset.FromUnixTimeMilliseconds(System.Math.Clamp(milliseconds, MinEpochMs, MaxEpochMs)).ToOffset(TimeSpan.FromHours(8));

        /// <summary>
        /// Expects a value already passed through Normalize; matching is ordinal and
        /// case-sensitive, so "Thinking" would map to LabelIdle.
        /// </summary>
        private static int LabelIndex(string phase) => phase switch
        {
            "waiting" => LabelWaiting,
            "thinking" => LabelThinking,
            "writing" => LabelWriting,
            "retry" => LabelRetry,
            "compaction" => LabelCompaction,
            "tool" => LabelTool,
            "skill" => LabelSkill,
            "approval" => LabelApproval,
            "question" => LabelQuestion,
            "stopping" => LabelStopping,
            _ => LabelIdle,
        };

        // Static label lookup.
        internal static string PhaseLabel(string phase, string language) =>
            At(Labels[LabelIndex(Normalize(phase))], DanmakuLocale.LanguageIndex(language));

        // True for every phase the activity line knows, "idle" included.
        internal static bool IsKnownPhase(string phase) =>
            phase is
                "waiting"
                or "thinking"
                or "writing"
                or "retry"
                or "compaction"
                or "tool"
                or "skill"
                or "approval"
                or "question"
                or "stopping"
                or "idle";

        /// <summary>
        /// Trims and lowercases with invariant rules, then maps anything unknown to "idle". For
        /// example, " Thinking " becomes "thinking", while null, the empty string or "rate-limit"
        /// become "idle".
        /// </summary>
        internal static string Normalize(string phase)
        {
            string normalized = (phase ?? string.Empty).Trim().ToLowerInvariant();
            return IsKnownPhase(normalized) ? normalized : "idle";
        }

        // tps → reported danmaku speed level (1–4).
        // Enter L3 when tps ≥ 30, enter L4 when tps ≥ 75. Leave L4 only below 60 tps
        // (0.8× enter 75) and leave L3 only below 24 tps (0.8× enter 30).
        // Missing, non-finite or non-positive speeds report level 1.
        internal static int SpeedGaugeTarget(double tps, int currentLevel)
        {
            // NaN, infinities, zero and negative speeds report level 1 whatever the current level
            // is, so a stall drops the gauge out of the hysteresis band at once.
            if (!double.IsFinite(tps) || tps <= 0)
            {
                return 1;
            }
            // A current level of 0 or 1 is lifted to 2, so any positive finite speed reports at
            // least level 2.
            int level = System.Math.Max(currentLevel, 2);
            // Entry checks run before exit checks, so one call can climb two levels. From level 2
            // at 80 tps, the first check sets 3 and the next sets 4.
            if (level < 3 && tps >= EnterLevel3Tps)
            {
                level = 3;
            }
            if (level < 4 && tps >= EnterLevel4Tps)
            {
                level = 4;
            }
            // Exit checks run in order, so one call can also fall two levels. From 4 at 20 tps,
            // the first drops to 3 because 20 < 60, and the next drops to 2 because 20 < 24. At
            // level 3 with 28 tps the level stays 3, since 28 is still at or above 24.
            if (level == 4 && tps < EnterLevel4Tps * SpeedExitRatio)
            {
                level = 3;
            }
            if (level == 3 && tps < EnterLevel3Tps * SpeedExitRatio)
            {
                level = 2;
            }
            return level;
        }

        /// <summary>
        /// Checks run in priority order: blocked phases and rate-limited retry give 0; non-flow
        /// phases give 1; then a valid server level; then the tps gauge; then fixed cps bands.
        /// Describe calls this without currentLevel, so there the gauge always starts from level 2.
        /// </summary>
        internal static int ResolveLevel(
            string phase,
            double? tps,
            double? cps,
            bool rateLimited,
            int? serverLevel = null,
            int currentLevel = 1)
        {
            string normalized = Normalize(phase);
            // Rate limiting stills the line only in the retry phase; for other phases rateLimited
            // has no effect here.
            if (StillPhases.Contains(normalized) || (normalized == "retry" && rateLimited))
            {
                return 0;
            }
            // Idle, tool, skill, waiting, retry without rate limit, and compaction all land here
            // at level 1.
            if (!FlowPhases.Contains(normalized))
            {
                return 1;
            }
            // A server level counts only within [0, 4]; 0 is a real still level.
            if (serverLevel is >= 0 and <= 4)
            {
                return serverLevel.Value;
            }
            // Any finite tps, even zero or negative, goes to the gauge, which returns 1 for
            // non-positive speeds; cps is then never consulted. Only a missing or non-finite tps
            // falls through to cps.
            if (tps is { } speed && double.IsFinite(speed))
            {
                return SpeedGaugeTarget(speed, currentLevel);
            }
            // The cps path has no hysteresis. Missing, non-finite or non-positive cps gives 1,
            // below 8 gives 2, below 24 gives 3, and anything higher gives 4. For example, cps 10
            // gives level 3.
            if (cps is not { } glyphs || !double.IsFinite(glyphs) || glyphs <= 0)
            {
                return 1;
            }
            if (glyphs < 8)
            {
                return 2;
            }
            if (glyphs < 24)
            {
                return 3;
            }
            return 4;
        }

        // Tail rate per level: 0 → 0.30, 1 → 0.50, 2 → 0.85–1.35, 3 → 1.35–2.00, 4 → 2.00–2.80.
        // Real tps scales the upper bands from 0/30/75 tps; without it the self-measured
        // cps scales them from 0/8/24.
        internal static double TargetTailRate(int level, double? tps = null, double? cps = null)
        {
            // Out-of-range levels are clamped first, so -1 uses the level-0 rate and 7 uses the
            // level-4 formula.
            int clamped = System.Math.Clamp(level, 0, 4);
            // A positive finite tps takes precedence over cps in every band; cps is used only when
            // tps is unusable.
            bool hasTps = tps is { } speed && double.IsFinite(speed) && speed > 0;
            bool hasCps = cps is { } glyphs && double.IsFinite(glyphs) && glyphs > 0;
            // Within each band the speed is scaled linearly and capped at the band's top. For
            // example, level 3 at 52.5 tps gives (52.5−30)/45 = 0.5, so 1.35 + 0.325 = 1.675.
            // Level 2 at cps 4 gives 0.85 + 0.5 × 0.5 = 1.1, and level 4 at 150 tps or more gives
            // 2.8. With neither speed, fixed midpoints are used: 1.0, 1.6 and 2.35.
            return clamped switch
            {
                0 => 0.3,
                1 => 0.5,
                2 => hasTps
                    ? 0.85 + 0.5 * System.Math.Clamp(tps!.Value / 30.0, 0.0, 1.0)
                    : hasCps
                        ? 0.85 + 0.5 * System.Math.Clamp(cps!.Value / 8.0, 0.0, 1.0)
                        : 1.0,
                3 => hasTps
                ? 1.35 + 0.65 * System.Math.Clamp((tps!.Value - 30.0) / 45.0, 0.0, 1.0)
                : hasCps
                    ? 1.35 + 0.65 * System.Math.Clamp((cps!.Value - 8.0) / 16.0, 0.0, 1.0)
                    : 1.6,
                _ => hasTps
                    ? 2.0 + 0.8 * System.Math.Clamp((tps!.Value - 75.0) / 75.0, 0.0, 1.0)
                    : hasCps
                        ? 2.0 + 0.8 * System.Math.Clamp((cps!.Value - 24.0) / 36.0, 0.0, 1.0)
                        : 2.35,
            };
        }

        // Builds the activity reading: label, turn and phase ages, pacing level and the
        // text for the current rotation slot.
        internal static DanmakuActivityReading Describe(
            string phase,
            long turnStartedAt,
            long phaseStartedAt,
            bool rateLimited,
            double? cps,
            bool firstThinking,
            string toolName,
            string messageId,
            long nowMs,
            string language,
            double? tps = null,
            int? serverLevel = null,
            int? resolvedLevel = null)
        {
            // Column index for every table row read below; At clamps it, so an out-of-range index
            // picks the nearest column.
            int lang = DanmakuLocale.LanguageIndex(language);

            // From here on only the normalized key is used, so unknown phases behave exactly like
            // idle.
            string key = Normalize(phase);
            int labelIndex = LabelIndex(key);
            long clock = nowMs;

            // The phase never starts before its turn.
            long phaseAt = phaseStartedAt > 0 ? phaseStartedAt : 0;
            // A missing turn start falls back to the phase start, so ages can still be measured
            // from whatever start is known.
            long turnAt = turnStartedAt > 0 ? turnStartedAt : phaseAt;
            // For example, turn 10 000 with phase 9 000 moves the phase start to 10 000, so the
            // phase age never exceeds the turn age.
            if (turnAt > 0 && phaseAt > 0)
            {
                phaseAt = System.Math.Max(turnAt, phaseAt);
            }

            // Idle reports zero ages and inactive, whatever the timestamps say.
            bool active = key != "idle";
            // The age stored as the reading's tool age is measured from the turn start, not the
            // phase start. Max(0, …) keeps a clock that reads earlier than the start at 0.
            long toolAge = active && turnAt > 0 ? System.Math.Max(0, clock - turnAt) : 0;
            long phaseAge = active && phaseAt > 0 ? System.Math.Max(0, clock - phaseAt) : 0;
            // Integer division gives the rotation slot. For example, a phase age of 9 500 ms is
            // slot 2, and the text changes every 4 000 ms.
            long slot = phaseAge / SlotMs;

            // An explicit resolved level wins; otherwise the pressure resolver decides.
            int level = resolvedLevel is >= 0 and <= 4
                ? resolvedLevel.Value
                : ResolveLevel(key, tps, cps, rateLimited, serverLevel);
            // The reading starts with empty text. Each branch below returns a with-copy that fills
            // Text, so early returns keep the label, ages and level.
            var result = new DanmakuActivityReading(
                At(Labels[labelIndex], lang), string.Empty, toolAge, phaseAge, level, active);

            // Tool and skill return their fixed line before any seed, egg or reminder logic runs.
            if (key is "tool" or "skill")
            {
                bool isTool = key == "tool";
                return result with { Text = At(isTool ? FxTool[0] : FxSkill[0], lang) };
            }

            // Approval, question, stopping and idle return here with empty text; only the five
            // rotating phases continue.
            if (!RotatingPhases.Contains(key))
            {
                return result;
            }

            // The seed and the rare drop key off the message and the turn start; the phase
            // start only varies the seed.
            uint seed = Seed(messageId, turnAt, phaseAt);

            // A turn can be rare only when firstThinking is set. PlanForSlot and FirstSlotEgg read
            // the flag only for the thinking phase.
            bool firstTurn = firstThinking;
            bool isRare = firstTurn && IsRareTurn(messageId, turnAt);

            // One context feeds both the current slot and its neighbours, so their plans come from
            // identical inputs and differ only by slot index.
            var context = new SlotContext
            {
                PhaseAt = phaseAt,
                Clock = clock,
                Key = key,
                FirstThinking = firstThinking,
                IsRare = isRare,
                RateLimited = rateLimited,
            };

            var plan = PlanForSlot(slot, in context);

            // Long-turn reminders override the rotation, except for a first-slot egg.
            if ((slot > 0 || !plan.IsEgg) && turnAt > 0)
            {
                // Reminders use the turn age, not the phase age. A long turn can therefore trigger
                // one while a fresh phase is still on slot 0, unless that slot shows an egg.
                long turnAge = System.Math.Max(0, clock - turnAt);
                // A non-null reminder replaces the rotation text completely, and the avoid logic
                // below is skipped.
                string? reminder = LongTurnReminder(turnAge, lang);
                if (reminder is not null)
                {
                    return result with { Text = reminder };
                }
            }

            // Only odd slots avoid repeats. Slot 3, for example, first computes what slots 2 and 4
            // would show and then skips those lines, so two adjacent slots share a line only when
            // the pool offers nothing else.
            var avoid = new List<string>();
            if (plan.FixedText == null && (slot & 1) == 1)
            {
                foreach (long other in new[] { slot - 1, slot + 1 })
                {
                    if (other < 0)
                    {
                        continue;
                    }
                    // Neighbour texts are computed with an empty avoid list, which is what those
                    // slots really show when they are even. A neighbour across an age threshold
                    // uses its own pool: in thinking, slot 7 starts at 28 s and draws from the
                    // base pool, while slot 8 starts at 32 s and draws from the 30-second pool.
                    var otherPlan = PlanForSlot(other, in context);
                    avoid.Add(ChooseText(otherPlan, other, seed, lang, System.Array.Empty<string>()));
                }
            }

            return result with { Text = ChooseText(plan, slot, seed, lang, avoid) };
        }

        // "m:ss" below an hour, "h:mm:ss" from an hour on; negative input gives a placeholder.
        internal static string FormatElapsed(long ms)
        {
            // Negative input returns the placeholder instead of a negative time.
            if (ms < 0)
            {
                return "–:––";
            }
            // Milliseconds are truncated, not rounded: 59 999 ms gives 0:59, and 3 725 000 ms
            // gives 3725 s, which formats as 1:02:05.
            long totalSeconds = ms / 1000;
            long hours = totalSeconds / 3600;
            long minutes = (totalSeconds / 60) % 60;
            long seconds = totalSeconds % 60;

            // Invariant formatting keeps digits and separators independent of the current culture.
            return hours <= 0
                ? System.FormattableString.Invariant($"{minutes}:{seconds:00}")
                : System.FormattableString.Invariant($"{hours}:{minutes:00}:{seconds:00}");
        }

        // First-slot eggs. Order: lunar-new-year → holiday → rare → weekend. Only
        // thinking with firstThinking true and a known slot time may get one.
        private static Plan? FirstSlotEgg(string phase, bool firstThinking, bool isRare, long? at)
        {
            // A null time means PlanForSlot found no usable phase start, so no date-based egg can
            // be chosen.
            if (phase != "thinking" || firstThinking == false || at is not { } second)
            {
                return null;
            }

            // Every date test below uses the UTC+8 view of the slot-0 time, which is the phase
            // start.
            var local = Local8(second);
            var newYearPool = LunarNewYearPool(local);
            if (newYearPool != null)
            {
                return new Plan(newYearPool, "lunar-new-year", null, true);
            }

            // Builds the "MM-DD" key used by Holidays. The month is zero-padded by hand and the
            // day through the format, so 14 March gives "03-14" and 25 December gives "12-25".
            string pooledKey = (local.Month < 10 ? "0" : string.Empty)
                + System.FormattableString.Invariant($"{local.Month}-{local.Day:00}");
            // Fixed-date holidays rank below the Spring Festival week and above the rare drop and
            // weekends.
            if (Holidays.TryGetValue(pooledKey, out var holidayPool))
            {
                return new Plan(holidayPool, "holiday", null, true);
            }
            if (isRare)
            {
                return new Plan(PoolRare, "rare", null, true);
            }
            // Weekends are the lowest-priority egg and only show when no holiday or rare drop
            // applies.
            var dayOfWeek = local.DayOfWeek;
            if (dayOfWeek == DayOfWeek.Saturday || dayOfWeek == DayOfWeek.Sunday)
            {
                return new Plan(PoolWeekend, "weekend", null, true);
            }
            return null;
        }

        // The 6-line base pool with the active zodiac's "{animal}年大吉". null outside
        // the Spring Festival weeks.
        private static string[][]? LunarNewYearPool(DateTimeOffset local)
        {
            // Only the calendar date counts; the time of day inside the UTC+8 view is dropped.
            var date = new System.DateOnly(local.Year, local.Month, local.Day);
            foreach (var start in LunarNewYearStarts)
            {
                var startDate = new System.DateOnly(start.Year, start.Month, start.Day);
                // Day distance from the table entry; 0 to 6 is inside that year's week. For
                // example, 2026-02-20 against 2026-02-17 gives 3.
                int offset = date.DayNumber - startDate.DayNumber;
                if (offset < 0 || offset >= 7)
                {
                    continue;
                }

                // The animal cycle is anchored so that (year − 4) mod 12 picks the row: 2026 gives
                // 2022 mod 12 = 6, the Horse row. The +12 keeps the remainder non-negative.
                int zodiacIndex = (((start.Year - 4) % 12) + 12) % 12;
                var zodiac = Zodiacs[zodiacIndex];
                // Fills each language column of the template with the matching column of the
                // zodiac row.
                var template = new string[]
                {
                    LunarZodiacTemplate[0].Replace("{animal}", zodiac[0], System.StringComparison.Ordinal),
                    LunarZodiacTemplate[1].Replace("{animal}", zodiac[1], System.StringComparison.Ordinal),
                    LunarZodiacTemplate[2].Replace("{animal}", zodiac[2], System.StringComparison.Ordinal),
                    LunarZodiacTemplate[3].Replace("{animal}", zodiac[3], System.StringComparison.Ordinal),
                };
                // Seven rows: the six base lines followed by the zodiac line. Dates outside every
                // listed week fall through to null.
                return [.. PoolLunarNewYearBase, template];
            }

            return null;
        }

        // Reminder for the first 8 s after the 10-minute, the 30-minute and every full-hour
        // mark of a turn.
        private static string? LongTurnReminder(long turnAgeMs, int lang)
        {
            // From one hour on, only the hourly reminder can fire. For example, 7 205 000 ms gives
            // boundaries 2 and a remainder of 5 000, which is under 8 000, so the text says 2
            // hours. At 7 210 000 the remainder is 10 000 and nothing is shown.
            if (turnAgeMs >= HourMs)
            {
                long boundaries = turnAgeMs / HourMs;
                if (turnAgeMs - boundaries * HourMs < ReminderWindowMs)
                {
                    string hours = System.FormattableString.Invariant($"{boundaries}");
                    return At(ReminderLongHour[0], lang).Replace("{hours}", hours, System.StringComparison.Ordinal);
                }
                return null;
            }

            // The window runs from 1 800 000 inclusive to 1 808 000 exclusive, so the 30-minute
            // reminder lasts 8 s.
            if (turnAgeMs is >= 1_800_000 and < (1_800_000 + ReminderWindowMs))
            {
                return At(ReminderLong30m[0], lang);
            }
            if (turnAgeMs is >= 600_000 and < (600_000 + ReminderWindowMs))
            {
                return At(ReminderLong10m[0], lang);
            }
            return null;
        }

        /// <summary>
        /// RotationPlan calls this only for non-thinking phases and the rate-limit key. The
        /// thinking age keys and the fallback point to the thinking pools.
        /// </summary>
        private static string[][] PoolFor(string key) => key switch
        {
            "waiting" => PoolWaiting,
            "writing" => PoolWriting,
            "retry" => PoolRetry,
            "compaction" => PoolCompaction,
            "rate-limit" => PoolRateLimit,
            "thinking-30s" => PoolThinking30s,
            "thinking-1m" => PoolThinking1m,
            "thinking-5m" => PoolThinking5m,
            _ => PoolThinking,
        };

        // Non-egg selection. retry+rateLimited uses PoolRateLimit. thinking uses the age
        // pools and, before 06:00 China time, the night extras merged with the base pool.
        private static Plan RotationPlan(string phase, long phaseAge, long? at, bool rateLimited)
        {
            // The rate-limit check comes first, so a rate-limited retry never uses PoolRetry.
            if (phase == "retry" && rateLimited)
            {
                return new Plan(PoolRateLimit, "rate-limit", null);
            }
            if (phase != "thinking")
            {
                return new Plan(PoolFor(phase), phase, null);
            }

            // Age steps are checked from the longest down, so the first match wins. The age passed
            // in is the slot start offset, so a phase at 31 s still sits in slot 7, starting at 28
            // s, and uses the base pool until 32 s.
            if (phaseAge >= 300_000)
            {
                return new Plan(PoolThinking5m, "thinking-5m", null);
            }
            if (phaseAge >= MinuteMs)
            {
                return new Plan(PoolThinking1m, "thinking-1m", null);
            }
            if (phaseAge >= 30_000)
            {
                return new Plan(PoolThinking30s, "thinking-30s", null);
            }
            // Night lines join only when the slot start falls between 00:00 and 05:59 in UTC+8 and
            // the phase is under 30 s old; the longer thinking pools take no night lines.
            if (at is long actionAt && Local8(actionAt).Hour < 6)
            {
                return new Plan(NightMerged, "thinking-night", null);
            }
            return new Plan(PoolThinking, "thinking", null);
        }

        // Plan for one rotation slot: a first-slot egg if any, the rare pool for a rare
        // thinking turn, the rotation plan otherwise.
        private static Plan PlanForSlot(long index, in SlotContext context)
        {
            // Each slot is planned from its own start, index × 4 000 ms, not from the current
            // phase age.
            long offset = index * SlotMs;
            // A missing or future phase start gives no wall-clock time, which turns off eggs and
            // the night pool for every slot.
            long? at = context.PhaseAt <= 0 || context.PhaseAt > context.Clock ? null : context.PhaseAt + offset;
            // Eggs are considered only for slot 0. A Spring Festival, holiday or weekend egg there
            // wins over the rare pool below.
            if (index == 0 && FirstSlotEgg(context.Key, context.FirstThinking, context.IsRare, at) is { } egg)
            {
                return egg;
            }
            // For a rare thinking turn, every slot without an egg uses PoolRare, replacing the age
            // and night pools. This includes slot 0 when FirstSlotEgg returned null.
            if (context.Key == "thinking" && context.IsRare)
            {
                return new Plan(PoolRare, "rare", null);
            }
            return RotationPlan(context.Key, offset, at, context.RateLimited);
        }

        /// <summary>
        /// Deterministic pick. The same plan, slot, seed and avoid list always give the same line,
        /// which keeps the text steady across repeated calls within a slot.
        /// </summary>
        private static string ChooseText(Plan plan, long slot, uint seed, int lang, IReadOnlyList<string> avoid)
        {
            string? fixedText = plan.FixedText;
            if (fixedText != null)
            {
                return fixedText;
            }

            // Pools of one or two rows start at a seed-based index and step by the slot number, so
            // two rows alternate slot by slot; the avoid list is not consulted.
            var pool = plan.Pool.Length > 0 ? plan.Pool : PoolThinking;
            if (pool.Length <= 2)
            {
                return At(pool[(int)((ulong)((long)MixSlot(seed, 0u) + System.Math.Max(0L, slot)) % (ulong)pool.Length)], lang);
            }

            // Only the low 32 bits of the slot enter the hash. The start index is then taken
            // modulo the pool length.
            uint start = MixSlot(seed, (uint)(slot & 0xFFFFFFFFL)) % (uint)pool.Length;
            for (int offset = 0; offset < pool.Length; offset++)
            {
                // Probes forward from the start and wraps around, returning the first row whose
                // localized text is not in the avoid list under ordinal comparison.
                string candidate = At(pool[(int)(((ulong)start + (uint)offset) % (uint)pool.Length)], lang);
                if (!avoid.Contains(candidate, System.StringComparer.Ordinal))
                {
                    return candidate;
                }
            }
            // When every row is avoided, the start row is used anyway, so a text is always
            // returned.
            return At(pool[(int)start], lang);
        }
        /// <summary>
        /// Depends only on the message id and turn start, not on the phase start, so every call
        /// within a turn gives the same answer. A hash divisible by 150 marks about one turn in
        /// 150, and a missing turn start is never rare.
        /// </summary>
        private static bool IsRareTurn(string messageId, long turnAt)
        {
            uint turnSeed = FoldClock(messageId) ^ FoldClock(turnAt);
            return turnAt > 0 && MixSlot(turnSeed, 24301u) % RareOdds == 0u;
        }
        /// <summary>
        /// Mixing in the phase start gives each phase of a turn its own order through the pools,
        /// while the message id and turn start keep that order stable within the phase.
        /// </summary>
        private static uint Seed(string messageId, long turnAt, long phaseAt) => MixSlot(FoldClock(messageId) ^ FoldClock(turnAt), FoldClock(phaseAt));

        /// <summary>
        /// Multiply and xor-shift mix of a seed and a slot into 32 bits. The uint arithmetic wraps
        /// instead of overflowing, which the hash relies on.
        /// </summary>
        internal static uint MixSlot(uint seed, uint slot)
        {
            uint hash = seed * 2654435761u ^ slot * 2246822507u;
            hash = (hash ^ (hash >> 15)) * 625341585u;
            hash = (hash ^ (hash >> 13)) * 2654435761u;
            return hash ^ (hash >> 16);
        }
        /// <summary>
        /// 32-bit FNV-1a over the string's UTF-16 code units, so equal message ids always fold to
        /// the same value.
        /// </summary>
        private static uint FoldClock(string text)
        {
            uint hash = 2166136261u;
            foreach (char value in text)
            {
                hash ^= value;
                hash *= 16777619u;
            }
            return hash;
        }
        /// <summary>
        /// Folds a 64-bit value into 32 bits by xoring the low half with the scaled high half.
        /// Negative values are read as their two's-complement bits, and values below 2^32 give high
        /// 0, so the low half passes through unchanged.
        /// </summary>
        private static uint FoldClock(long value)
        {
            ulong bits = (ulong)value;
            uint low = (uint)bits;
            uint high = (uint)(bits >> 32);
            return low ^ high * 668265261u;
        }

        /// <summary>
        /// Out-of-range language indexes pick the nearest column, and an empty row returns an empty
        /// string instead of throwing.
        /// </summary>
        private static string At(string[] row, int lang) => row.Length == 0 ? string.Empty : row[System.Math.Clamp(lang, 0, row.Length - 1)];

        /// <summary>
        /// IsEgg marks the first-slot eggs. Describe reads it so that a long-turn reminder does not
        /// replace an egg on slot 0.
        /// </summary>
        private readonly record struct Plan(string[][] Pool, string Detail, string? FixedText, bool IsEgg = false);

        /// <summary>
        /// Carries the inputs that PlanForSlot needs; it is passed with in, so the current slot and
        /// both neighbours read the same values.
        /// </summary>
        private struct SlotContext
        {
            /// <summary>
            /// PhaseAt is the phase start after Describe's clamp to the turn start, and Clock is
            /// nowMs. PlanForSlot compares the two to decide whether a slot has a wall-clock time.
            /// </summary>
            public long PhaseAt;
            public long Clock;
            public string Key;
            public bool FirstThinking;
            public bool IsRare;
            public bool RateLimited;
        }
    }
}
