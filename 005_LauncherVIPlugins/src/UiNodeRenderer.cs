/*
 * Turns a plugin-described UiNode tree into WinUI elements by dispatching on each node's Kind, and
 * stacks render their children by calling Render again. Colours come only from the injected brush
 * lookup, keyed by shell brush names. Button clicks go only to the optional command callback. An
 * unknown kind renders as a small bracketed label instead of throwing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace LauncherVI.Plugins;

/// <summary>Node tree in -> WinUI element tree out. No network, no files, no plugin point: it only draws what the plugin already said in data.</summary>
public sealed class UiNodeRenderer
{
    /// <summary>
    /// Maps shell brush keys such as "accent", "muted", "line" or "soft" to brushes; every coloured
    /// element asks it.
    /// </summary>
    private readonly Func<string, Brush> _brush;
    /// <summary>
    /// Null disables every button, since RenderButton wires clicks only when this is set.
    /// </summary>
    private readonly Action<string>? _command;

    /// <param name="command">Receives a button's command id; when null buttons render disabled.</param>
    public UiNodeRenderer(Func<string, Brush> brush, Action<string>? command = null)
    {
        _brush = brush;
        _command = command;
    }

    /// <summary>
    /// Returns null only for a null node; any other node, including one of unknown kind, yields an
    /// element.
    /// </summary>
    public UIElement? Render(UiNode node)
    {
        if (node is null)
        {
            return null;
        }

        // Kind is trimmed and lower-cased, so " Stack " matches "stack"; a null Kind becomes empty
        // and renders as "[]". A spacer with Value 0 or less gets height 8.
        return (node.Kind ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "stack" => RenderStack(node),
            "text" => RenderText(node),
            "icon" => RenderIcon(node),
            "progress" => RenderProgress(node),
            "button" => RenderButton(node),
            "divider" => new Border { Height = 1, Background = _brush("line"), VerticalAlignment = VerticalAlignment.Center },
            "spacer" => new Border { Height = node.Value > 0 ? node.Value : 8 },
            var other => new TextBlock { Text = "[" + other + "]", FontSize = 10, Foreground = _brush("muted") },
        };
    }

    private UIElement RenderStack(UiNode node)
    {
        // Any other orientation, including null, gives a vertical stack.
        bool horizontal = string.Equals(node.Orientation, "horizontal", StringComparison.OrdinalIgnoreCase);
        StackPanel panel = new StackPanel { Orientation = horizontal ? Orientation.Horizontal : Orientation.Vertical, Spacing = node.Spacing, VerticalAlignment = VerticalAlignment.Center };
        foreach (UiNode child in node.Children)
        {
            // Recursion handles nested stacks, and null children are skipped so they leave no gap.
            UIElement? element = Render(child);
            if (element is not null)
            {
                panel.Children.Add(element);
            }
        }

        return panel;
    }

    private UIElement RenderText(UiNode node)
    {
        // A FontSize of 0 or less falls back to 12; text wraps to at most three lines and then
        // ends in an ellipsis.
        TextBlock text = new TextBlock
        {
            Text = node.Text ?? string.Empty,
            FontSize = node.FontSize > 0 ? node.FontSize : 12,
            Foreground = _brush(ToneToKey(node.Tone)),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 3,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Any weight other than bold or semibold, including null, renders as normal.
        text.FontWeight = (node.Weight ?? string.Empty).ToLowerInvariant() switch
        {
            "bold" => Microsoft.UI.Text.FontWeights.Bold,
            "semibold" => Microsoft.UI.Text.FontWeights.SemiBold,
            _ => Microsoft.UI.Text.FontWeights.Normal,
        };

        return text;
    }

    /// <summary>
    /// An empty Glyph falls back to a default glyph, and a non-positive FontSize falls back to 14.
    /// </summary>
    private UIElement RenderIcon(UiNode node) => new FontIcon
    {
        Glyph = node.Glyph.Length > 0 ? node.Glyph : "\uE8A5",
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        FontSize = node.FontSize > 0 ? node.FontSize : 14,
        Foreground = _brush(ToneToKey(node.Tone)),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// The value is clamped to the bar's 0 to 100 range, so 140 shows a full bar and -5 an empty
    /// one.
    /// </summary>
    private UIElement RenderProgress(UiNode node) => new ProgressBar
    {
        Minimum = 0,
        Maximum = 100,
        Value = Math.Clamp(node.Value, 0, 100),
        Height = 3,
        Foreground = _brush("accent")
    };

    private UIElement RenderButton(UiNode node)
    {
        Button button = new Button
        {
            Content = node.Text ?? string.Empty,
            FontSize = node.FontSize > 0 ? node.FontSize : 11,
            MinHeight = 0,
            Padding = new Thickness(9, 3, 9, 3),
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(0),
            Background = _brush("soft"),
            Foreground = _brush("accent")
        };

        // The button is clickable only with a non-empty command id and a callback; the lambda
        // captures this local id.
        string command = node.Command ?? string.Empty;
        if (command.Length > 0 && _command is not null)
        {
            button.Click += (_, _) => _command(command);
        }
        else
        {
            button.IsEnabled = false;
        }

        return button;
    }

    /// <summary>Node tones map onto shell brush keys, nothing more, so a plugin tone can only ever be one of the existing colours.</summary>
    private static string ToneToKey(string? tone) => (tone ?? string.Empty).ToLowerInvariant() switch
    {
        "muted" => "muted",
        "accent" => "accent",
        "danger" => "danger",
        _ => "text",
    };
}
