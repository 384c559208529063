/*
 * Supporting pieces for the launcher. It starts a separate report process and streams JSON
 * progress lines to it over standard input, and reads the build version from assembly metadata. It
 * resolves UI text from an embedded per-language table, using an override or the OS culture with
 * Simplified Chinese fallbacks. It also models the remote configuration: greetings match a weekday
 * and time window that may cross midnight, and a fetched document is accepted only if it passes
 * shape checks, with the embedded default as the alternative.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.VisualBasic;

namespace LauncherVI;

/// <summary>Hosts the Star Scout report in a separate info-host process, fed with progress lines over standard input.</summary>
sealed class StarScoutReportHost : IDisposable
{
    /// <summary>
    /// The process and the writer over its standard input are owned together and released only in
    /// Dispose.
    /// </summary>
    private readonly Process _process;
    private readonly StreamWriter _writer;
    private bool _disposed;

    private StarScoutReportHost(Process process, StreamWriter writer)
    {
        _process = process;
        _writer = writer;
    }

    /// <summary>
    /// Looks for the executable beside the launcher, then in an info-host subfolder. Returns null
    /// if neither exists, if Process.Start gives nothing, or if anything throws, so callers must
    /// treat null as running without a report window.
    /// </summary>
    internal static StarScoutReportHost? TryStart()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "LauncherVI.InfoHost.exe");
            if (!File.Exists(path))
                path = Path.Combine(AppContext.BaseDirectory, "info-host", "LauncherVI.InfoHost.exe");
            if (!File.Exists(path))
                return null;
            // Tell the child which theme to render, following the launcher's own theme setting.
            var themeSwitch = LauncherAppearanceFile.Load().Theme == AppearanceTheme.Light ? "--theme=Light" : "--theme=Dark";
            var process = Process.Start(new ProcessStartInfo(path, "--star-scout-report " + themeSwitch)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(path) ?? AppContext.BaseDirectory,
            });
            if (process == null)
                return null;
            // UTF8Encoding(false) writes no byte order mark, so the first JSON line reaches the
            // child unprefixed. AutoFlush pushes each line out as soon as it is written.
            var writer = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            return new StarScoutReportHost(process, writer);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes one JSON object per line, for example
    /// {"percent":42.5,"text":"…","done":false,"ok":true}. Write errors, such as a child that has
    /// already exited, are swallowed so reporting never interrupts the caller. Does nothing after
    /// Dispose.
    /// </summary>
    internal void SendProgress(double percent, string text)
    {
        if (_disposed)
            return;

        try
        {
            var line = JsonSerializer.Serialize(new { percent, text, done = false, ok = true });
            _writer.WriteLine(line);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The final line always carries percent 100 and done true, and ok is passed through from the
    /// caller.
    /// </summary>
    internal void Complete(bool ok, string text)
    {
        if (_disposed)
            return;

        try
        {
            var line = JsonSerializer.Serialize(new { percent = 100, text, done = true, ok });
            _writer.WriteLine(line);
            _writer.Flush();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Idempotent through _disposed. Disposing the writer closes the child's standard input.
    /// Disposing the Process object releases the handle but does not terminate the child.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        try { _writer.Dispose(); } catch { }
        try { _process.Dispose(); } catch { }
    }
}

/// <summary>Version this binary was built from, read from its own assembly metadata.</summary>
static class LauncherBuildInfo
{
    internal static string Version { get; } = typeof(LauncherBuildInfo).Assembly.GetName().Version?.ToString(4) ?? "0.0.0.0";
    /// <summary>
    /// An informational version is preferred only when it is non-empty, otherwise the four-part
    /// Version is used.
    /// </summary>
    internal static string DisplayVersion { get; } =
        typeof(LauncherBuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion is { Length: > 0 } value
            ? value
            : Version;
}

// Translations for the built-in UI, chosen by the OS display language. Unknown languages (and any missing
// string) fall back to the Simplified Chinese strings, so the launcher is never half-translated.
sealed class LauncherText
{
    /// <summary>
    /// Kept so SetLanguage can detect again from the OS culture when an override is cleared.
    /// </summary>
    private readonly CultureInfo _culture;
    internal string Language { get; private set; }
    internal string LanguageOverride { get; private set; }
    internal LauncherText(CultureInfo culture)
        : this(culture, string.Empty)
    {
    }

    /// <summary>
    /// Outer key is a language code and inner key is a string id. Field initializers run before the
    /// constructor body, so this is already loaded when NormalizeOverride uses it.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _strings = LauncherData.ReadResource<Dictionary<string, Dictionary<string, string>>>("LauncherVI.Strings");

    internal LauncherText(CultureInfo culture, string languageOverride)
    {
        _culture = culture;
        LanguageOverride = NormalizeOverride(languageOverride, _strings);
        Language = LanguageOverride.Length > 0 ? LanguageOverride : DetectLanguage(culture);
    }

    /// <summary>
    /// zh-Hant-prefixed names and zh-TW, zh-HK and zh-MO map to zh-Hant. English and Japanese map
    /// by two-letter code, and everything else becomes zh-CN, including zh-Hans-HK and fr-FR.
    /// </summary>
    private static string DetectLanguage(CultureInfo culture)
    {
        if (culture.Name.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) || culture.Name is "zh-TW" or "zh-HK" or "zh-MO")
            return "zh-Hant";
        return culture.TwoLetterISOLanguageName switch
        {
            "en" => "en",
            "ja" => "ja",
            _ => "zh-CN",
        };
    }

    /// <summary>
    /// Only choices that have a string table are offered, in LanguageChoices order.
    /// </summary>
    internal IReadOnlyList<(string Code, string Name)> AvailableLanguages()
    {
        return LanguageChoices.Where(choice => _strings.ContainsKey(choice.Code)).ToArray();
    }

    /// <summary>
    /// Returns true if either the override or the effective language changed. On an English OS,
    /// clearing an "en" override returns true even though Language stays "en", because the stored
    /// override goes from "en" to "".
    /// </summary>
    internal bool SetLanguage(string languageOverride)
    {
        var normalized = NormalizeOverride(languageOverride, _strings);
        var effective = normalized.Length > 0 ? normalized : DetectLanguage(_culture);
        if (normalized == LanguageOverride && effective == Language)
            return false;

        LanguageOverride = normalized;
        Language = effective;
        return true;
    }

    /// <summary>
    /// Matches codes case-insensitively after trimming and returns the canonical casing, so " EN "
    /// becomes "en". Unknown codes become "", which means follow the OS.
    /// </summary>
    internal static string NormalizeLanguage(string? languageOverride)
    {
        if (string.IsNullOrWhiteSpace(languageOverride))
            return string.Empty;

        var trimmed = languageOverride.Trim();
        foreach (var choice in LanguageChoices)
        {
            if (string.Equals(choice.Code, trimmed, StringComparison.OrdinalIgnoreCase))
                return choice.Code;
        }
        return string.Empty;
    }

    /// <summary>
    /// A known code without a string table is also turned into "".
    /// </summary>
    private static string NormalizeOverride(string? languageOverride, Dictionary<string, Dictionary<string, string>> strings)
    {
        var normalized = NormalizeLanguage(languageOverride);
        return normalized.Length > 0 && strings.ContainsKey(normalized) ? normalized : string.Empty;
    }

    internal string Get(string key)
    {
        // The lookup tries the current language, then zh-CN, then the key itself. The zh-CN table
        // is read with the indexer, so the resource must contain it.
        var text = _strings.GetValueOrDefault(Language)?.GetValueOrDefault(key) ?? _strings["zh-CN"].GetValueOrDefault(key) ?? key;
        return TranslateChinese(text);
    }

    /// <summary>Translation of a remote greeting entry, falling back to its Chinese source text.</summary>
    internal string Greeting(LauncherGreeting entry)
    {
        // Translations are keyed by the effective language code, and an empty translation counts
        // as missing.
        var translated = entry.Translations?.GetValueOrDefault(Language);
        return translated is { Length: > 0 } ? translated : TranslateChinese(entry.Text);
    }

    private string TranslateChinese(string value)
    {
        // Only zh-Hant converts. Other languages get their text unchanged.
        if (Language != "zh-Hant")
            return value;
        try
        {
            return Strings.StrConv(value, VbStrConv.TraditionalChinese, 0) ?? value;
        }
        catch (ArgumentException)
        {
            // Conversion not available on this system: keep the Simplified Chinese string.
            return value;
        }
    }

    /// <summary>
    /// This order is the order AvailableLanguages returns.
    /// </summary>
    private static readonly (string Code, string Name)[] LanguageChoices =
    [
        ("zh-CN", "简体中文"),
        ("zh-Hant", "繁體中文"),
        ("en", "English"),
        ("ja", "日本語"),
    ];
}

// Remote configuration: third-party game sources, real-time greetings and the background theme.
// The embedded default document is used until a fetched one is available.
sealed record LauncherRepository(string Id, string Name, bool Enabled);

/// <summary>One real-time greeting: <see cref="Start"/>/<see cref="End"/> form the daily window ("" both = all day).</summary>
sealed record LauncherGreeting(
    string Id,
    string Text,
    Dictionary<string, string>? Translations,
    int[]? Days,
    string Start,
    string End,
    bool Enabled)
{
    /// <summary>Whether the greeting applies at <paramref name="localTime"/> (the user's clock).</summary>
    internal bool Matches(DateTime localTime)
    {
        // A null Days never matches, while an empty Days array means every weekday.
        if (!Enabled || string.IsNullOrWhiteSpace(Text) || Days == null)
            return false;
        var weekday = (int)localTime.DayOfWeek;
        // Both empty means all day. If only one is empty, the parse below fails and the greeting
        // never matches.
        if (Start == "" && End == "")
            return Days.Length == 0 || Days.Contains(weekday);

        // A window with equal start and end is rejected rather than read as all day.
        if (!TimeOnly.TryParseExact(Start, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
            || !TimeOnly.TryParseExact(End, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end)
            || start == end)
            return false;

        var clock = TimeOnly.FromDateTime(localTime);
        // The same-day window is half-open, so 09:00–12:00 matches at 09:00 but not at 12:00.
        if (start < end)
            return clock >= start && clock < end && (Days.Length == 0 || Days.Contains(weekday));

        // Midnight-crossing window (e.g. 22:00-06:00): Days names the day the window BEGINS, so before
        // the midnight crossing the matching weekday belongs to yesterday.
        if (clock < end)
            weekday = (weekday + 6) % 7;
        else if (clock < start)
            return false;
        // Example with 22:00–06:00 and Days [5], which is Friday. At Friday 23:00 the weekday
        // stays 5 and it matches. At Saturday 03:00 the weekday goes from 6 to 5 and it matches.
        // At Friday 12:00 the time is neither before 06:00 nor after 22:00, so it returns false
        // earlier.
        return Days.Length == 0 || Days.Contains(weekday);
    }
}

sealed record LauncherBackground(string Color, string ImageUrl);

sealed record LauncherConfiguration(
    int Version,
    LauncherRepository[] Repositories,
    LauncherGreeting[] Greetings,
    LauncherBackground Background)
{
    internal static LauncherConfiguration BuiltIn() => LauncherData.ReadResource<LauncherConfiguration>("LauncherVI.DefaultConfig");

    internal static async Task<LauncherConfiguration?> FetchAsync(CancellationToken cancellation)
    {
        var origin = LauncherData.ServiceOrigin("LAUNCHER_CONFIG_ORIGIN", "https://launcher.vi.portal.example");
        // Linked to the caller's token with a 6-second limit, so either one cancels the request.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        attempt.CancelAfter(TimeSpan.FromSeconds(6));
        // 384 * 1024 is 393,216 bytes.
        var bytes = await LauncherData.GetPublicAsync(new Uri(origin, "/api/launcher/config"), 384 * 1024, attempt.Token);
        var parsed = JsonSerializer.Deserialize<LauncherConfiguration>(bytes, LauncherData.Json);
        // Only version 1 is accepted, with at most 200 repositories and 200 greetings and a
        // background present. The length patterns also reject null arrays. Any other shape gives
        // null, while exceptions from the request or parsing propagate to the caller.
        return parsed is { Version: 1, Repositories.Length: <= 200, Greetings.Length: <= 200, Background: not null }
            ? parsed
            : null;
    }
}
