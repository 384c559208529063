/*
 * Masks machine-specific paths, the user name and credential-like text in diagnostic strings, and
 * builds a plain-text crash report from launch details. SanitizeText collects path-to-placeholder
 * pairs through AddReplacement and replaces them longest first. It then masks the user-name
 * segment and applies the three secret patterns in a fixed order. BuildCrashReport writes its
 * sections in a set order and passes the diagnosis, command, environment values, notes and log
 * lines through SanitizeText with the game directory. Version, OS, GPU and repository lines are
 * written as given.
 */
namespace LauncherVI.Engine;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal static class LauncherDiagnostics
{
    /// <summary>
    /// Matches "Bearer" followed by a token of base64 or URL-safe characters plus trailing "="
    /// padding, and the whole match becomes "Bearer &lt;REDACTED&gt;".
    /// </summary>
    private static readonly Regex BearerTokenPattern = new(
        @"Bearer\s+[A-Za-z0-9\-._~+/]+=*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Group 1 keeps the option prefix, such as "--token=" or "-password:", so only the value in
    /// group 2 is replaced; the value ends at the first whitespace.
    /// </summary>
    private static readonly Regex CliSecretPattern = new(
        @"(--?(?:token|secret|password|api[-_]?key)\s*[=:]\s*)(\S+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The value runs until a line break, ';' or '&amp;', so "token=abc&amp;x=1" becomes
    /// "token=&lt;REDACTED&gt;&amp;x=1".
    /// </summary>
    private static readonly Regex KeyValueSecretPattern = new(
        @"((?:token|authorization|cookie)\s*[=:]\s*)([^\r\n;&]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    internal static string SanitizeText(
        string? text,
        string? gameDir = null,
        string? localAppData = null,
        string? userProfile = null,
        string? tempDir = null,
        string? userName = null)
    {
        // Null and empty input both return an empty string, so callers never receive null.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var result = text;
        var replacements = new List<(string OriginalPath, string Token)>();
        AddReplacement(gameDir, "<GAME_DIR>", ref replacements);
        // Only a null argument falls back to the current process's folder. An empty string skips
        // the fallback and is then dropped by AddReplacement.
        AddReplacement(localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "<LOCALAPPDATA>", ref replacements);
        AddReplacement(tempDir ?? Path.GetTempPath(), "<TEMP>", ref replacements);
        AddReplacement(userProfile ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "<USER_PROFILE>", ref replacements);

        // Longest paths go first so a nested path gets its own token: "C:\Users\a\Games\X" becomes
        // "<GAME_DIR>", not "<USER_PROFILE>\Games\X". The sort is stable, so on equal paths
        // DistinctBy keeps the entry added earliest, and the game directory wins.
        foreach (var (path, token) in replacements.OrderByDescending(static pair => pair.OriginalPath.Length).DistinctBy(static pair => pair.OriginalPath, StringComparer.OrdinalIgnoreCase))
        {
            result = result.Replace(path, token, StringComparison.OrdinalIgnoreCase);
        }

        var resolvedUserName = string.IsNullOrWhiteSpace(userName)
            ? Environment.UserName
            : userName.Trim();
        // Single-character names are skipped, because they would match many unrelated path
        // segments.
        if (resolvedUserName.Length >= 2)
        {
            // The name is replaced only when it sits between separators on both sides, so the same
            // letters inside other words stay intact.
            result = result.Replace(
                $"\\{resolvedUserName}\\",
                "\\<USER>\\",
                StringComparison.OrdinalIgnoreCase);
            result = result.Replace(
                $"/{resolvedUserName}/",
                "/<USER>/",
                StringComparison.OrdinalIgnoreCase);
        }

        // Runs before KeyValueSecretPattern. "Authorization: Bearer x" first becomes
        // "Authorization: Bearer <REDACTED>" and then "Authorization: <REDACTED>".
        result = BearerTokenPattern.Replace(result, "Bearer <REDACTED>");
        result = CliSecretPattern.Replace(result, "$1<REDACTED>");
        result = KeyValueSecretPattern.Replace(result, "$1<REDACTED>");

        return result;
    }

    internal static string BuildCrashReport(
        string launcherVersion,
        string repo,
        string portVersion,
        int exitCode,
        string diagnosisSummary,
        string exePath,
        IReadOnlyList<string> args,
        IReadOnlyDictionary<string, string> env,
        IReadOnlyList<string> notes,
        string gpuSummary,
        IReadOnlyList<string> recentLogLines,
        string? gameDir = null)
    {
        // Only gameDir is passed, so the other paths fall back to the current environment's
        // folders.
        string Sanitize(string? value) => SanitizeText(value, gameDir);

        var builder = new StringBuilder();
        builder.AppendLine("=== Launcher VI Diagnostic Report ===");
        builder.AppendLine($"Time (UTC): {DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Launcher: {launcherVersion}");
        builder.AppendLine($"OS: {Environment.OSVersion}");
        builder.AppendLine($"GPU: {(string.IsNullOrWhiteSpace(gpuSummary) ? "Unknown" : gpuSummary)}");
        builder.AppendLine($"Repository: {(string.IsNullOrWhiteSpace(repo) ? "(none)" : repo)}");
        builder.AppendLine($"Port Version: {(string.IsNullOrWhiteSpace(portVersion) ? "(none)" : portVersion)}");
        // Hex shows the two's-complement bits, so -1 prints as "0xFFFFFFFF (-1)".
        builder.AppendLine($"Exit Code: 0x{exitCode:X8} ({exitCode.ToString(CultureInfo.InvariantCulture)})");
        builder.AppendLine();

        builder.AppendLine("[Diagnosis]");
        builder.AppendLine(Sanitize(diagnosisSummary));
        builder.AppendLine();

        builder.AppendLine("[Launch Command]");
        // The executable is always quoted, while each argument is sanitized first and then quoted
        // only if QuoteArg requires it.
        var exe = string.IsNullOrWhiteSpace(exePath) ? "(unknown)" : $"\"{Sanitize(exePath)}\"";
        var quotedArgs = args is { Count: > 0 }
            ? string.Join(' ', args.Select(arg => QuoteArg(Sanitize(arg))))
            : string.Empty;
        builder.AppendLine(quotedArgs.Length > 0 ? $"{exe} {quotedArgs}" : exe);
        builder.AppendLine();

        builder.AppendLine("[Launch Environment]");
        if (env is { Count: > 0 })
        {
            // Sorted by key, ignoring case, so the output order is stable. Only the values are
            // sanitized.
            foreach (var item in env.OrderBy(static item => item.Key, StringComparer.OrdinalIgnoreCase))
            {
                builder.AppendLine($"{item.Key}={Sanitize(item.Value)}");
            }
        }
        else
        {
            builder.AppendLine("(none)");
        }
        builder.AppendLine();

        // The Notes section is left out entirely when there are no notes, while the other sections
        // print a placeholder instead.
        if (notes is { Count: > 0 })
        {
            builder.AppendLine("[Notes]");
            foreach (var note in notes)
            {
                builder.AppendLine($"- {Sanitize(note)}");
            }
            builder.AppendLine();
        }

        builder.AppendLine("[Recent Launcher Log]");
        if (recentLogLines is { Count: > 0 })
        {
            // Only the last 50 log lines are kept.
            foreach (var line in recentLogLines.TakeLast(50))
            {
                builder.AppendLine(Sanitize(line));
            }
        }
        else
        {
            builder.AppendLine("(empty)");
        }

        // TrimEnd drops the trailing newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Wraps empty values and values containing whitespace in double quotes, and leaves other
    /// values unchanged.
    /// </summary>
    private static string QuoteArg(string value)
    {
        return value.Length == 0 || value.Any(char.IsWhiteSpace)
            ? $"\"{value}\""
            : value;
    }

    private static void AddReplacement(
        string? path,
        string token,
        ref List<(string OriginalPath, string Token)> replacements)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Trailing separators are removed so "C:\Games\" also matches "C:\Games" in text.
        var normalized = path.Trim().TrimEnd('\\', '/');
        if (normalized.Length == 0)
        {
            return;
        }

        replacements.Add((normalized, token));
        // Adds a forward-slash form, such as "C:/Games", only when it differs from the original.
        var alternate = normalized.Replace('\\', '/');
        if (!string.Equals(alternate, normalized, StringComparison.Ordinal))
        {
            replacements.Add((alternate, token));
        }
    }
}

/// <summary>
/// Ok reports success and Message describes the result. NeedsProxy defaults to false.
/// </summary>
internal readonly record struct RepositoryExtraInstallOutcome(bool Ok, string Message, bool NeedsProxy = false);
