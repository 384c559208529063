namespace LauncherV.Danmaku;

/// <summary>
/// The Hub's one engine turn: pending while generation is open.
/// A pending turn with no Activity renders the shared think cycle; an Activity
/// projection renders that turn's own live work.
/// Absent/not pending ⇒ nothing rendered.
/// </summary>
internal sealed record DanmakuThinkingState(
    string MessageId,
    bool Pending,
    string Phase,
    DanmakuActivitySnapshot? Activity = null,
    // milliseconds to ADD to a local timestamp to read it on the Hub's clock.
    long ServerClockOffsetMs = 0);
