/*
 * Writes timestamped, level-tagged lines into a RichTextBox or TextBox passed as a plain object.
 * Per-box state is kept in dictionaries keyed by reference. For a RichTextBox, every line goes
 * into a history capped at MaxRichLines, so ApplyFilter can redraw the document showing one level
 * only. A TextBox just receives appended text, with no history and no filter. Auto-scroll is on
 * for each box until SetAutoScroll turns it off. Appended fires after a line reaches either kind
 * of box.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SyvoTix.App.Services;

public static class PageLog
{
    /// <summary>
    /// One history entry for a rich box. Color is a string that AppendRichLine parses with
    /// ColorConverter. ColorizeBody paints the message in the level color as well as the level
    /// chip.
    /// </summary>
    private sealed class LogLine
    {
        public DateTime Time;
        public string Level = "";
        public string Body = "";
        public string Color = "";
        public bool ColorizeBody;
    }

    private const int MaxRichLines = 2000;
    /// <summary>
    /// Reference equality means two boxes are never merged, even if a type overrides Equals.
    /// </summary>
    private static readonly Dictionary<object, List<LogLine>> _history = new(ReferenceEqualityComparer.Instance);
    private static readonly Dictionary<object, string?> _filter = new(ReferenceEqualityComparer.Instance);
    private static readonly Dictionary<object, bool> _autoScroll = new(ReferenceEqualityComparer.Instance);

    public static event Action<object>? Appended;

    /// <summary>
    /// Warnings and errors color their whole message, while info and success color only the level
    /// chip.
    /// </summary>
    public static void Info(object logBox, string message) => Append(logBox, "INFO", message, "#006EE8", false);
    public static void Success(object logBox, string message) => Append(logBox, "OK", message, "#10B981", false);
    public static void Warning(object logBox, string message) => Append(logBox, "WARN", message, "#F59E0B", true);
    public static void Error(object logBox, string message) => Append(logBox, "ERROR", message, "#EF4444", true);

    public static void SetAutoScroll(object logBox, bool enabled)
    {
        if (logBox is null) return;
        _autoScroll[logBox] = enabled;
    }

    public static void ApplyFilter(object logBox, string? level)
    {
        if (logBox is null) return;
        // A null or empty level removes the filter. Any other level is compared case-insensitively
        // with LogLine.Level, so "warn" shows WARN lines.
        _filter[logBox] = string.IsNullOrEmpty(level) ? null : level;
        if (logBox is RichTextBox rich) Rebuild(rich);
    }

    public static void Clear(object logBox)
    {
        if (logBox is null) return;
        // Only the history is dropped, so the box keeps its filter and auto-scroll settings.
        _history.Remove(logBox);
        if (logBox is RichTextBox rich) rich.Document.Blocks.Clear();
        else if (logBox is TextBox box) box.Clear();
    }

    public static string GetText(object logBox)
    {
        if (logBox is RichTextBox rich) return new TextRange(rich.Document.ContentStart, rich.Document.ContentEnd).Text;
        if (logBox is TextBox box) return box.Text;
        return "";
    }

    private static void Append(object logBox, string level, string body, string color, bool colorizeBody)
    {
        if (logBox is null) return;

        var line = new LogLine
        {
            Time = DateTime.Now,
            Level = level,
            Body = body,
            Color = color,
            ColorizeBody = colorizeBody
        };

        if (logBox is RichTextBox rich)
        {
            // Creates the history list on first use. The trim below keeps the newest lines: at
            // 2001 entries, RemoveRange(0, 1) drops the oldest.
            var history = _history.TryGetValue(rich, out var h) ? h : (_history[rich] = new List<LogLine>());
            history.Add(line);
            if (history.Count > MaxRichLines) history.RemoveRange(0, history.Count - MaxRichLines);
            // Lines hidden by the filter are still stored, so changing the filter later brings
            // them back.
            if (Matches(rich, line)) AppendRichLine(rich, line);
        }
        else if (logBox is TextBox box)
        {
            box.AppendText($"[{line.Time:HH:mm:ss.fff}] [{level}] {body}\n");
            // A box with no auto-scroll entry counts as enabled.
            if (!_autoScroll.TryGetValue(box, out var auto) || auto)
                box.ScrollToEnd();
        }
        else return;

        // Unsupported box types return before this line, so listeners only hear about rich or
        // plain text boxes.
        Appended?.Invoke(logBox);
    }

    private static bool Matches(object logBox, LogLine line)
    {
        if (!_filter.TryGetValue(logBox, out var filter) || string.IsNullOrEmpty(filter)) return true;
        return string.Equals(line.Level, filter, StringComparison.OrdinalIgnoreCase);
    }

    private static void Rebuild(RichTextBox rich)
    {
        // Replays the matching history from scratch, then scrolls to the end whatever the
        // auto-scroll setting.
        rich.Document.Blocks.Clear();
        if (!_history.TryGetValue(rich, out var history)) return;
        foreach (var line in history)
            if (Matches(rich, line)) AppendRichLine(rich, line);
        rich.ScrollToEnd();
    }

    private static void AppendRichLine(RichTextBox rich, LogLine line)
    {
        // The level chip uses the level color at alpha 56/255. The timestamp uses the box's
        // foreground at alpha 140, or black when the foreground is not a solid brush.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(line.Color));
        brush.Freeze();
        var chipBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(56, brush.Color.R, brush.Color.G, brush.Color.B));
        chipBrush.Freeze();
        var fg = (rich.Foreground as SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Black;
        var dimBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(140, fg.R, fg.G, fg.B));
        dimBrush.Freeze();

        var para = new Paragraph
        {
            Margin = new Thickness(0),
            LineHeight = 17
        };
        para.Inlines.Add(new Run($"[{line.Time:HH:mm:ss.fff}] ")
        {
            Foreground = dimBrush,
            FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas, monospace")
        });
        para.Inlines.Add(new Run($" {line.Level} ")
        {
            Foreground = brush,
            Background = chipBrush,
            FontWeight = FontWeights.SemiBold,
            FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas, monospace")
        });
        para.Inlines.Add(new Run($" {line.Body}")
        {
            Foreground = line.ColorizeBody ? brush : rich.Foreground
        });
        rich.Document.Blocks.Add(para);

        // The document is trimmed separately from the history because the document holds only
        // lines that passed the filter.
        while (rich.Document.Blocks.Count > MaxRichLines && rich.Document.Blocks.FirstBlock is not null)
            rich.Document.Blocks.Remove(rich.Document.Blocks.FirstBlock);

        if (!_autoScroll.TryGetValue(rich, out var auto) || auto) rich.ScrollToEnd();
    }
}
