/*
 * Render and ToPlainText share the same line rules. Render builds the display text while recording
 * character offsets for inline spans, headings and fenced lines, then sets the text on the box and
 * applies formats range by range. ToPlainText applies the same prefix rewriting but deletes the
 * inline markers, producing a flat string. CreateBox supplies the read-only themed box that Render
 * fills. In both methods, fence state toggles on any line whose trimmed start is three backticks.
 */
using System.Text;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace LauncherVI;

// Renders the small markdown subset user guides use into a RichEditBox. WinUI controls carry no
// markdown parser, so headings, bold, inline/fenced code and bullets are styled through run
// formats instead. Fenced code is kept verbatim so guide text with markdown-like characters
// inside commands is never re-interpreted.
internal static class LauncherMarkdown
{
    /// <summary>
    /// The box is read-only, without spell checking, and between 180 pixels and maxHeight tall. It
    /// has 6-pixel corners when the theme is rounded.
    /// </summary>
    internal static RichEditBox CreateBox(LauncherDialogTheme theme, double maxHeight = 320)
    {
        var box = new RichEditBox
        {
            IsReadOnly = true,
            IsSpellCheckEnabled = false,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 180,
            MaxHeight = maxHeight
        };
        box.Background = new SolidColorBrush(theme.Surface);
        box.Foreground = new SolidColorBrush(theme.Text);
        box.BorderBrush = new SolidColorBrush(theme.Line);
        box.BorderThickness = new Thickness(1);
        box.CornerRadius = new CornerRadius(theme.Rounded ? 6 : 0);
        box.Padding = new Thickness(10, 8, 10, 8);
        box.FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        box.FontSize = 13;
        return box;
    }

    internal static int Render(RichEditBox box, string markdown)
    {
        // A null input becomes empty, and CRLF is normalized so that splitting on '\n' works. The
        // outer Trim drops leading and trailing blank lines.
        var clean = (markdown ?? string.Empty).Replace("\r\n", "\n").Trim();
        var sb = new StringBuilder(clean.Length);
        // Offsets are builder positions. They are valid as document positions because the
        // builder's text is exactly what SetText receives.
        var spans = new List<(int Start, int Length, bool Bold, bool Code)>();
        var headings = new List<(int Start, int Length, int Level)>();
        var codeBlocks = new List<(int Start, int Length)>();
        var inFence = false;

        foreach (var raw in clean.Split('\n'))
        {
            var line = raw.TrimEnd();
            // The fence line itself is dropped, including any text after the backticks, such as a
            // language tag.
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                inFence = !inFence;
                continue;
            }
            var lineStart = sb.Length;
            string body;
            if (inFence)
            {
                // Fenced lines keep their indentation and are never scanned for bold or code
                // markers.
                body = line;
                codeBlocks.Add((lineStart, body.Length));
            }
            else
            {
                // Heading offsets cover only the text after the hash prefix. Bullets become "• "
                // and quotes become a bar. SplitInline runs on the rewritten body, so its offsets
                // already include that prefix.
                if (line.StartsWith("### ", StringComparison.Ordinal)) { body = line[4..]; headings.Add((lineStart, body.Length, 3)); }
                else if (line.StartsWith("## ", StringComparison.Ordinal)) { body = line[3..]; headings.Add((lineStart, body.Length, 2)); }
                else if (line.StartsWith("# ", StringComparison.Ordinal)) { body = line[2..]; headings.Add((lineStart, body.Length, 1)); }
                else if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
                    body = "• " + line[2..];
                else if (line.StartsWith("> ", StringComparison.Ordinal))
                    body = "｜" + line[2..];
                else
                    body = line;
                SplitInline(body, lineStart, spans);
            }
            // Each line adds its body plus exactly one '\n', so the next lineStart lands right
            // after it.
            sb.Append(body).Append('\n');
        }

        // Trailing newlines are trimmed only at the end, so every recorded offset stays valid.
        box.Document.SetText(TextSetOptions.None, sb.ToString().TrimEnd('\n'));
        var document = box.Document;
        // The three passes run in order: spans, then headings, then code blocks, and later passes
        // overwrite earlier ones. For example, a code span inside a heading has bold turned off by
        // its span and turned back on by the heading.
        foreach (var (start, length, bold, code) in spans)
        {
            // Zero-length entries, such as a bare "# " line or an empty fenced line, are skipped.
            if (length <= 0) continue;
            var range = document.GetRange(start, start + length);
            range.CharacterFormat.Bold = bold ? FormatEffect.On : FormatEffect.Off;
            if (code)
            {
                range.CharacterFormat.Name = "Consolas";
                range.CharacterFormat.Size = 12f;
            }
        }
        foreach (var (start, length, level) in headings)
        {
            if (length <= 0) continue;
            var range = document.GetRange(start, start + length);
            range.CharacterFormat.Bold = FormatEffect.On;
            range.CharacterFormat.Size = level switch { 1 => 17f, 2 => 15f, _ => 14f };
        }
        foreach (var (start, length) in codeBlocks)
        {
            if (length <= 0) continue;
            var range = document.GetRange(start, start + length);
            range.CharacterFormat.Name = "Consolas";
            range.CharacterFormat.Size = 12f;
        }
        // The returned length counts the final newline that was trimmed before SetText.
        return sb.Length;
    }

    // Splits a rendered line into styled spans for **bold** and `code`. Tokens carry their
    // markers so the displayed text keeps the classic markdown look while the formats apply.
    // Unbalanced markers are left as plain text.
    private static void SplitInline(string line, int lineStart, List<(int Start, int Length, bool Bold, bool Code)> spans)
    {
        var index = 0;
        while (index < line.Length)
        {
            var boldStart = line.IndexOf("**", index, StringComparison.Ordinal);
            var codeStart = line.IndexOf('`', index);
            // Whichever marker appears first wins. In "a `x` **b**", the backtick at index 2 is
            // handled before the bold marker at index 6.
            bool boldFirst = boldStart >= 0 && (codeStart < 0 || boldStart < codeStart);
            if (boldFirst)
            {
                var boldEnd = line.IndexOf("**", boldStart + 2, StringComparison.Ordinal);
                // An unclosed "**" ends the scan, so any later backtick pair on that line also
                // stays plain.
                if (boldEnd < 0) break;
                var bodyStart = boldStart + 2;
                var bodyLength = boldEnd - bodyStart;
                // For "run **fast** now" at lineStart 10, boldStart is 4 and bodyLength is 4, so
                // the span is (14, 8), covering "**fast**" including its markers. An empty pair
                // "****" adds nothing.
                if (bodyLength > 0) spans.Add((lineStart + bodyStart - 2, bodyLength + 4, true, false));
                index = boldEnd + 2;
                continue;
            }
            if (codeStart < 0) break;
            var codeEnd = line.IndexOf('`', codeStart + 1);
            if (codeEnd < 0) break;
            var codeLength = codeEnd - codeStart - 1;
            // For "use `ls` here", codeStart is 4 and codeEnd is 7, so the span starts at
            // lineStart + 4 with length 4, backticks included.
            if (codeLength > 0) spans.Add((lineStart + codeStart, codeLength + 2, false, true));
            index = codeEnd + 1;
        }
    }

    internal static string ToPlainText(string markdown)
    {
        // Null, empty or whitespace-only input returns an empty string.
        if (string.IsNullOrWhiteSpace(markdown)) return string.Empty;
        var sb = new StringBuilder(markdown.Length);
        var inFence = false;

        // There is no outer Trim here, unlike Render, so leading blank lines are kept, while
        // trailing newlines are removed at the end.
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                inFence = !inFence;
                continue;
            }
            if (!inFence)
            {
                if (line.StartsWith("### ", StringComparison.Ordinal)) line = line[4..];
                else if (line.StartsWith("## ", StringComparison.Ordinal)) line = line[3..];
                else if (line.StartsWith("# ", StringComparison.Ordinal)) line = line[2..];
                else if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
                    line = "• " + line[2..];
                else if (line.StartsWith("> ", StringComparison.Ordinal))
                    line = "｜" + line[2..];
                // Every "**" and backtick is deleted, even unbalanced ones that Render would leave
                // visible. Fenced lines keep theirs.
                line = line.Replace("**", string.Empty).Replace("`", string.Empty);
            }
            sb.Append(line).Append('\n');
        }
        return sb.ToString().TrimEnd('\n');
    }
}
