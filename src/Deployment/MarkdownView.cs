/*
 * Turns a Markdown string into WPF elements: a vertical StackPanel holding one element per block
 * (paragraph, heading, fenced code, quote, list row or rule), whose text comes from a recursive
 * inline parser. Render normalizes line endings and splits the text into lines. RenderBlocks walks
 * those lines by index, and each Append method consumes a run of lines and returns the index after
 * it, so the loop resumes there. Quotes feed their stripped lines back into RenderBlocks, and
 * emphasis, strikethrough and link labels feed their inner text back into ParseInlines, so nesting
 * comes from recursion. Links only accept http, https or mailto and open through the shell when
 * clicked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace FenneVel.Deployment;

/// <summary>Small native Markdown renderer.</summary>
internal static class MarkdownView
{
    /// <summary>
    /// Frozen brushes cannot be modified and can be used from any thread, so each static instance
    /// is shared by every element this class builds.
    /// </summary>
    private static readonly Brush Ink = Frozen(Color.FromRgb(38, 51, 76));
    private static readonly Brush Muted = Frozen(Color.FromRgb(103, 115, 138));
    private static readonly Brush CodeInk = Frozen(Color.FromRgb(54, 66, 92));
    private static readonly Brush CodeBackground = Frozen(Color.FromRgb(236, 239, 247));
    private static readonly Brush QuoteBackground = Frozen(Color.FromRgb(243, 245, 251));
    private static readonly Brush Rule = Frozen(Color.FromRgb(223, 227, 237));
    /// <summary>
    /// WPF treats the comma-separated names as a fallback chain and uses the first font that is
    /// installed.
    /// </summary>
    private static readonly FontFamily Mono = new("Consolas, Cascadia Mono, Courier New");
    /// <summary>
    /// Allows up to three leading spaces, then one to six hashes and required white space. "#Title"
    /// is not a heading, but "## Setup ##" gives level 2 and the text "Setup ##", which
    /// TrailingHashes then trims.
    /// </summary>
    private static readonly Regex HeadingPattern = new(@"^\s{0,3}(#{1,6})\s+(.*?)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Matched against the left-trimmed line. It needs three or more of the same character, with
    /// spaces allowed between them, so "***" and "- - -" both qualify.
    /// </summary>
    private static readonly Regex RulePattern = new(@"^([-*_])(?:\s*\1){2,}$", RegexOptions.Compiled);
    /// <summary>
    /// Groups are indentation, marker (a bullet -, * or +, or up to nine digits followed by '.' or
    /// ')') and item text. For example, "  2) Next" gives "  ", "2)" and "Next".
    /// </summary>
    private static readonly Regex ListPattern = new(@"^(\s*)([-*+]|\d{1,9}[.)])\s+(.*)$", RegexOptions.Compiled);
    private static readonly Regex TrailingHashes = new(@"\s+#+\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Cuts a link address at its first space or tab, so a quoted title after the address is
    /// dropped.
    /// </summary>
    private static readonly char[] LinkSeparators = [' ', '\t'];

    internal static FrameworkElement Render(string markdown)
    {
        StackPanel root = new();
        // "\r\n" is replaced before a lone '\r', so a CRLF pair becomes one break rather than an
        // extra empty line. Null input ends up as an empty panel.
        string[] lines = (markdown ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        RenderBlocks(lines, root);
        return root;
    }

    /// <summary>
    /// The order of the tests matters: a rule is tested before a list, so "* * *" becomes a rule
    /// instead of a bullet whose text is "* *". Every branch advances index, which keeps the loop
    /// finite.
    /// </summary>
    private static void RenderBlocks(IReadOnlyList<string> lines, Panel panel)
    {
        int index = 0;
        while (index < lines.Count)
        {
            string raw = lines[index];
            // Fence, rule and quote tests use the trimmed line. Heading and list tests use the raw
            // line because their patterns handle indentation themselves, and lists need it for
            // nesting.
            string line = raw.TrimStart();
            // Blank lines render nothing. They only separate blocks.
            if (string.IsNullOrWhiteSpace(raw)) { index++; continue; }
            if (IsFence(line, out string fence)) index = AppendCode(lines, index, fence, panel);
            else if (TryHeading(raw, out int level, out string heading)) { AppendHeading(panel, level, heading); index++; }
            else if (RulePattern.IsMatch(line)) { panel.Children.Add(new Border { Height = 1, Background = Rule, Margin = new Thickness(0, 2, 0, 14) }); index++; }
            else if (line.StartsWith(">", StringComparison.Ordinal)) index = AppendQuote(lines, index, panel);
            else if (ListPattern.IsMatch(raw)) index = AppendList(lines, index, panel);
            else index = AppendParagraph(lines, index, panel);
        }
    }

    /// <summary>
    /// Repeats the tests RenderBlocks uses, so a paragraph stops at a line that would start another
    /// block even without a blank line between them. The two must be kept in step.
    /// </summary>
    private static bool StartsBlock(string line)
    {
        string trimmed = line.TrimStart();
        return IsFence(trimmed, out _) || TryHeading(line, out _, out _) || RulePattern.IsMatch(trimmed)
            || trimmed.StartsWith(">", StringComparison.Ordinal) || ListPattern.IsMatch(line);
    }

    /// <summary>
    /// Joins consecutive non-blank lines into one string. If the previous raw line ends in two
    /// spaces, the join uses '\n', which ParseInlines turns into a LineBreak; otherwise it uses a
    /// space. For example, "one  " then "two" gives "one\ntwo".
    /// </summary>
    private static int AppendParagraph(IReadOnlyList<string> lines, int start, Panel panel)
    {
        StringBuilder text = new();
        int index = start;
        for (; index < lines.Count && !string.IsNullOrWhiteSpace(lines[index]); index++)
        {
            // The first line is never tested, because RenderBlocks already ruled it out as a block
            // start, and consuming it guarantees progress.
            if (index > start && StartsBlock(lines[index])) break;
            if (text.Length > 0) text.Append(lines[index - 1].EndsWith("  ", StringComparison.Ordinal) ? '\n' : ' ');
            text.Append(lines[index].Trim());
        }
        TextBlock block = new() { TextWrapping = TextWrapping.Wrap, LineHeight = 23, Foreground = Ink, Margin = new Thickness(0, 0, 0, 12) };
        ParseInlines(text.ToString(), block.Inlines);
        panel.Children.Add(block);
        return index;
    }

    /// <summary>
    /// On success, level is the hash count and text has any closing hash run removed.
    /// </summary>
    private static bool TryHeading(string line, out int level, out string text)
    {
        Match match = HeadingPattern.Match(line);
        if (!match.Success)
        {
            level = 0;
            text = string.Empty;
            return false;
        }
        level = match.Groups[1].Value.Length;
        text = TrailingHashes.Replace(match.Groups[2].Value, string.Empty).Trim();
        return true;
    }

    private static void AppendHeading(Panel panel, int level, string text)
    {
        // Indexed directly by level, so slot 0 only pads the array. Level 1 gets size 23 and a
        // line height of Math.Round(31.05), which is 31.
        double[] sizes = [0, 23, 19, 16.5, 15, 14, 13.5];
        double size = sizes[Math.Clamp(level, 1, 6)];
        TextBlock block = new()
        {
            FontSize = size,
            FontWeight = FontWeights.Bold,
            Foreground = Ink,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = Math.Round(size * 1.35),
            Margin = new Thickness(0, panel.Children.Count == 0 ? 0 : 16, 0, 8)
        };
        ParseInlines(text, block.Inlines);
        panel.Children.Add(block);
    }

    /// <summary>
    /// Expects an already trimmed line. The whole run of backticks or tildes becomes the fence, and
    /// any text after it, such as a language name, is ignored.
    /// </summary>
    private static bool IsFence(string trimmed, out string fence)
    {
        fence = string.Empty;
        if (trimmed.Length == 0 || trimmed[0] is not ('`' or '~')) return false;
        char marker = trimmed[0];
        int width = 0;
        while (width < trimmed.Length && trimmed[width] == marker) width++;
        if (width < 3) return false;
        fence = new string(marker, width);
        return true;
    }

    private static int AppendCode(IReadOnlyList<string> lines, int start, string fence, Panel panel)
    {
        int index = start + 1;
        List<string> code = [];
        // A closing line must start with the same fence string after trimming. A longer run of the
        // same character closes the block, but a shorter run or the other character does not.
        while (index < lines.Count && !lines[index].TrimStart().StartsWith(fence, StringComparison.Ordinal))
        {
            // Code lines keep their indentation and get no inline parsing.
            code.Add(lines[index]);
            index++;
        }
        // Skips the closing fence only if one was found. An unclosed fence runs to the end of the
        // document.
        if (index < lines.Count) index++;
        panel.Children.Add(new Border
        {
            Background = CodeBackground,
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 2, 0, 14),
            Child = new TextBlock
            {
                Text = string.Join("\n", code),
                FontFamily = Mono,
                FontSize = 12.5,
                Foreground = CodeInk,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19
            }
        });
        return index;
    }

    /// <summary>
    /// Collects consecutive lines that start with '&gt;' after optional indentation, removing the
    /// '&gt;' and one following space. A blank or unmarked line ends the quote. The collected lines
    /// render recursively, so "&gt;&gt; x" gives a quote inside a quote.
    /// </summary>
    private static int AppendQuote(IReadOnlyList<string> lines, int start, Panel panel)
    {
        List<string> quoted = [];
        int index = start;
        while (index < lines.Count)
        {
            string trimmed = lines[index].TrimStart();
            if (!trimmed.StartsWith(">", StringComparison.Ordinal)) break;
            string text = trimmed[1..];
            if (text.StartsWith(" ", StringComparison.Ordinal)) text = text[1..];
            quoted.Add(text);
            index++;
        }
        StackPanel inner = new();
        RenderBlocks(quoted, inner);
        panel.Children.Add(new Border
        {
            Background = QuoteBackground,
            BorderBrush = ModernUI.Blue,
            BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(0, 6, 6, 0),
            Padding = new Thickness(14, 8, 12, 0),
            Margin = new Thickness(0, 0, 0, 14),
            Child = inner
        });
        return index;
    }

    /// <summary>
    /// Each matching line starts an item. Following lines that are non-blank, not list lines
    /// themselves, and start with two spaces or a tab are appended to it with a space. The list
    /// ends at any other line, including a blank one.
    /// </summary>
    private static int AppendList(IReadOnlyList<string> lines, int start, Panel panel)
    {
        int index = start;
        while (index < lines.Count)
        {
            Match match = ListPattern.Match(lines[index]);
            if (!match.Success) break;
            // Tabs count as four columns and every two columns is one nesting level. For example,
            // "\t- x" has indent 4 and level 2.
            int indent = match.Groups[1].Value.Replace("\t", "    ").Length;
            string marker = match.Groups[2].Value;
            StringBuilder item = new(match.Groups[3].Value.Trim());
            index++;
            while (index < lines.Count && !string.IsNullOrWhiteSpace(lines[index])
                && !ListPattern.IsMatch(lines[index])
                && (lines[index].StartsWith("  ", StringComparison.Ordinal) || lines[index].StartsWith('\t')))
            {
                item.Append(' ').Append(lines[index].Trim());
                index++;
            }
            // Items go straight into the panel as separate rows with no list container, so an
            // ordered item shows the number exactly as written.
            AppendListItem(panel, indent / 2, marker, item.ToString());
        }
        return index;
    }

    private static void AppendListItem(Panel panel, int level, string marker, string text)
    {
        // Depth is capped at 3, which is a 54-unit left margin.
        level = Math.Clamp(level, 0, 3);
        // Task markers "[ ] " and "[x] " or "[X] " swap the marker for a box glyph and are removed
        // from the text. This also applies to ordered items.
        if (text.StartsWith("[ ] ", StringComparison.Ordinal)) { marker = "☐"; text = text[4..]; }
        else if (text.StartsWith("[x] ", StringComparison.OrdinalIgnoreCase)) { marker = "☑"; text = text[4..]; }
        bool ordered = char.IsDigit(marker[0]);
        // Every bullet character (-, * or +) displays as "•". An ordered marker such as "3." keeps
        // its text and uses the accent brush.
        if (!ordered && marker != "☑" && marker != "☐") marker = "•";

        Grid row = new() { Margin = new Thickness(level * 18, 0, 0, 7) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        TextBlock bullet = new() { Text = marker, Foreground = ordered ? ModernUI.Blue : Muted, FontWeight = FontWeights.SemiBold, FontSize = 14, LineHeight = 22, VerticalAlignment = VerticalAlignment.Top };
        TextBlock content = new() { TextWrapping = TextWrapping.Wrap, LineHeight = 22, Foreground = Ink };
        ParseInlines(text, content.Inlines);
        Grid.SetColumn(bullet, 0);
        Grid.SetColumn(content, 1);
        row.Children.Add(bullet);
        row.Children.Add(content);
        panel.Children.Add(row);
    }

    /// <summary>
    /// Plain characters collect in pending until a construct is recognized. Each Try method returns
    /// false without moving index when it fails, so the character is then kept literally. Escapes
    /// are checked first, so "\*" never opens emphasis.
    /// </summary>
    private static void ParseInlines(string text, InlineCollection target)
    {
        StringBuilder pending = new();
        int index = 0;
        while (index < text.Length)
        {
            char ch = text[index];
            if (ch == '\\' && index + 1 < text.Length && IsEscapable(text[index + 1]))
            {
                pending.Append(text[index + 1]);
                index += 2;
                continue;
            }
            if (ch == '\n')
            {
                Flush(pending, target);
                target.Add(new LineBreak());
                index++;
                continue;
            }
            if (ch == '`' && TryCodeSpan(text, index, pending, target, ref index)) continue;
            if (ch == '~' && index + 1 < text.Length && text[index + 1] == '~' && TryStrike(text, index, pending, target, ref index)) continue;
            if (ch == '[' && TryLink(text, index, pending, target, ref index)) continue;
            if (ch == '<' && TryAutoLink(text, index, pending, target, ref index)) continue;
            if ((ch == 'h' || ch == 'H') && TryBareLink(text, index, pending, target, ref index)) continue;
            // A '_' right after a letter or digit cannot open emphasis, so snake_case names stay
            // literal. A '*' has no such restriction.
            if ((ch == '*' || ch == '_') && (ch != '_' || index == 0 || !char.IsLetterOrDigit(text[index - 1]))
                && TryEmphasis(text, index, pending, target, ref index)) continue;
            pending.Append(ch);
            index++;
        }
        Flush(pending, target);
    }

    /// <summary>
    /// The closing marker must be the same number of backticks as the opening run. For example,
    /// "``a`b``" gives the span "a`b". The content is not parsed further, so markers inside it stay
    /// literal.
    /// </summary>
    private static bool TryCodeSpan(string text, int start, StringBuilder pending, InlineCollection target, ref int next)
    {
        int width = RunLength(text, start, '`');
        string marker = new('`', width);
        int end = text.IndexOf(marker, start + width, StringComparison.Ordinal);
        if (end < 0) return false;
        Flush(pending, target);
        // A '\n' from a hard break becomes a space, since a code span stays on one line.
        string value = text[(start + width)..end].Replace('\n', ' ');
        target.Add(new Run(value) { FontFamily = Mono, FontSize = 12.5, Foreground = CodeInk, Background = CodeBackground });
        next = end + width;
        return true;
    }

    /// <summary>
    /// The caller has already checked for "~~". The span ends at the next "~~", and the text
    /// between is parsed recursively.
    /// </summary>
    private static bool TryStrike(string text, int start, StringBuilder pending, InlineCollection target, ref int next)
    {
        int end = text.IndexOf("~~", start + 2, StringComparison.Ordinal);
        if (end < 0) return false;
        Flush(pending, target);
        Span span = new() { TextDecorations = TextDecorations.Strikethrough };
        ParseInlines(text[(start + 2)..end], span.Inlines);
        target.Add(span);
        next = end + 2;
        return true;
    }

    private static bool TryEmphasis(string text, int start, StringBuilder pending, InlineCollection target, ref int next)
    {
        char marker = text[start];
        int available = RunLength(text, start, marker);
        // Runs longer than three count as three. For example, "***x***" is bold italic.
        int width = available >= 3 ? 3 : available == 2 ? 2 : 1;
        // A marker followed by white space, as in "2 * 3 * 4", opens nothing.
        if (start + width < text.Length && char.IsWhiteSpace(text[start + width])) return false;
        // The closing run must have exactly the opening width. In "**a*b**" the single '*' is
        // skipped and the text becomes bold "a*b"; the inner '*' stays literal because it has no
        // closing partner.
        int end = FindClosing(text, start + width, marker, width);
        if (end < 0) return false;
        Flush(pending, target);
        string content = text[(start + width)..end];
        if (width == 3)
        {
            Bold bold = new();
            Italic italic = new();
            ParseInlines(content, italic.Inlines);
            bold.Inlines.Add(italic);
            target.Add(bold);
        }
        else if (width == 2)
        {
            Bold bold = new();
            ParseInlines(content, bold.Inlines);
            target.Add(bold);
        }
        else
        {
            Italic italic = new();
            ParseInlines(content, italic.Inlines);
            target.Add(italic);
        }
        next = end + width;
        return true;
    }

    private static bool TryLink(string text, int start, StringBuilder pending, InlineCollection target, ref int next)
    {
        // The label runs up to the ']' that closes this bracket, skipping paired and escaped
        // brackets, and a '(' must follow it. The address ends at the first ')'.
        int separator = start + 1;
        for (int depth = 0; separator < text.Length; separator++)
        {
            if (text[separator] == '\\') separator++;
            else if (text[separator] == '[') depth++;
            else if (text[separator] == ']' && depth-- == 0) break;
        }
        if (separator + 1 >= text.Length || text[separator + 1] != '(') return false;
        int close = text.IndexOf(')', separator + 2);
        if (close < 0) return false;
        string label = text[(start + 1)..separator];
        string address = text[(separator + 2)..close].Trim();
        // Angle brackets around the address are removed before the title is cut off.
        if (address.StartsWith("<", StringComparison.Ordinal) && address.EndsWith(">", StringComparison.Ordinal))
            address = address[1..^1];
        int titleSeparator = address.IndexOfAny(LinkSeparators);
        if (titleSeparator > 0) address = address[..titleSeparator];
        // A rejected address makes '[' literal, and the rest of the text is then parsed as
        // ordinary text.
        if (!TryCreateUri(address, out Uri? uri)) return false;
        Flush(pending, target);
        Hyperlink link = new() { NavigateUri = uri, Foreground = ModernUI.Blue, Cursor = Cursors.Hand, ToolTip = uri!.AbsoluteUri };
        link.RequestNavigate += OnNavigate;
        // The label goes through the inline parser, so emphasis and code work inside link text.
        ParseInlines(label, link.Inlines);
        target.Add(link);
        next = close + 1;
        return true;
    }

    /// <summary>
    /// Takes everything up to the next '&gt;' and requires it to be an absolute http, https or
    /// mailto address. Otherwise '&lt;' stays literal. The raw text becomes the link label.
    /// </summary>
    private static bool TryAutoLink(string text, int start, StringBuilder pending, InlineCollection target, ref int next)
    {
        int end = text.IndexOf('>', start + 1);
        if (end < 0) return false;
        string raw = text[(start + 1)..end];
        if (!TryCreateUri(raw, out Uri? uri)) return false;
        Flush(pending, target);
        Hyperlink link = new() { NavigateUri = uri, Foreground = ModernUI.Blue, Cursor = Cursors.Hand, ToolTip = uri!.AbsoluteUri };
        link.Inlines.Add(new Run(raw));
        link.RequestNavigate += OnNavigate;
        target.Add(link);
        next = end + 1;
        return true;
    }

    private static bool TryBareLink(string text, int start, StringBuilder pending, InlineCollection target, ref int next)
    {
        // A preceding letter, digit or underscore means the 'h' is inside a word, so no link
        // starts there.
        if (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] == '_'))
            return false;
        int end = start;
        while (end < text.Length && !char.IsWhiteSpace(text[end]) && text[end] is not ('<' or '>' or ')' or ']' or '"')) end++;
        // Trailing sentence punctuation, including full-width forms, is removed so a closing
        // period is not part of the address.
        string raw = text[start..end].TrimEnd('.', ',', ';', ':', '!', '?', '。', '，', '；', '：', '！', '？');
        if (!raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return false;
        if (!TryCreateUri(raw, out Uri? uri)) return false;
        Flush(pending, target);
        Hyperlink link = new() { NavigateUri = uri, Foreground = ModernUI.Blue, Cursor = Cursors.Hand, ToolTip = uri!.AbsoluteUri };
        link.Inlines.Add(new Run(raw));
        link.RequestNavigate += OnNavigate;
        target.Add(link);
        // Only the kept text is consumed. The trimmed punctuation is read as plain text on the
        // next iterations.
        next = start + raw.Length;
        return true;
    }

    /// <summary>Finds an unescaped closing marker of exactly the requested width.</summary>
    private static int FindClosing(string text, int start, char marker, int width)
    {
        // Skips escaped markers, and jumps past a whole run of the wrong width so a longer run
        // cannot match from its middle. The bound leaves room for width characters.
        for (int index = start; index <= text.Length - width; index++)
        {
            if (text[index] != marker || (index > 0 && text[index - 1] == '\\')) continue;
            int run = RunLength(text, index, marker);
            if (run == width) return index;
            index += run - 1;
        }
        return -1;
    }

    /// <summary>
    /// Returns 0 when start is at the end or holds a different character.
    /// </summary>
    private static int RunLength(string text, int start, char marker)
    {
        int index = start;
        while (index < text.Length && text[index] == marker) index++;
        return index - start;
    }

    /// <summary>
    /// Emits the buffered text as one Run before a styled inline is added, which keeps the order.
    /// An empty buffer adds nothing, so no empty Runs appear.
    /// </summary>
    private static void Flush(StringBuilder pending, InlineCollection target)
    {
        if (pending.Length == 0) return;
        target.Add(new Run(pending.ToString()));
        pending.Clear();
    }

    /// <summary>
    /// Accepts only absolute http, https or mailto URIs. Relative paths and any other scheme give
    /// false and a null uri.
    /// </summary>
    private static bool TryCreateUri(string value, out Uri? uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out uri)
            && uri is not null
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto))
            return true;
        uri = null;
        return false;
    }

    private static void OnNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // The scheme is checked again before the address is handed to the shell, which opens
            // it with the default handler. Launch failures are ignored.
            if (e.Uri.Scheme == Uri.UriSchemeHttp || e.Uri.Scheme == Uri.UriSchemeHttps || e.Uri.Scheme == Uri.UriSchemeMailto)
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception) { }
        // The event is marked handled in every case, which stops it from routing further.
        e.Handled = true;
    }

    /// <summary>
    /// A backslash before one of these characters is dropped. Before any other character the
    /// backslash stays as text.
    /// </summary>
    private static bool IsEscapable(char value) => "\\`*_{}[]()#+-.!>~|".Contains(value);

    /// <summary>
    /// Builds a solid brush and freezes it so the shared static fields cannot be changed.
    /// </summary>
    private static Brush Frozen(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }
}
