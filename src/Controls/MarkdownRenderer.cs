/*
 * Turns a Markdown-like string into a themed WPF FlowDocument. Render walks the lines once with a
 * shared index and tests each trimmed line against block rules in a fixed order: heading, math,
 * figure, quote, table, then list. Any other line is buffered as paragraph text. The branches that
 * take several lines move the index themselves. All block text passes through AddInlines, which
 * BuildTable and InlineText also use, so emphasis and code spans look the same everywhere.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BBTT.Services;

namespace BBTT.Controls;

/// <summary>
/// Renders the constrained Markdown subset used by lesson/drill text into a
/// FlowDocument: paragraphs, **bold**, *italic*, inline `code`, headings, pull-note blockquotes
/// (> ...), pipe tables, bullet/numbered lists, and a standalone [[figure:...]] embed.
/// </summary>
public static partial class MarkdownRenderer
{
    /// <summary>
    /// The whole pattern is one capture group, so Split keeps the matched spans. For example, "a
    /// **b** `c`" yields "a ", "**b**", " ", "`c`" and possibly empty strings, which AddInlines
    /// skips. Italic needs a non-space, non-asterisk first character, so a stray "* " is left as
    /// text.
    /// </summary>
    [GeneratedRegex("(\\*\\*[^*]+\\*\\*|\\*[^*\\s][^*]*\\*|`[^`]+`)")]
    private static partial Regex InlineRegex();
    /// <summary>
    /// Matches only a whole line of the form [[kind:argument]], where kind is word characters and
    /// the argument holds no ']'.
    /// </summary>
    [GeneratedRegex("^\\[\\[(\\w+):([^\\]]*)\\]\\]$")]
    private static partial Regex FigureRegex();
    /// <summary>
    /// The base font size scales the line height and every heading size. With the default of 15,
    /// the line height is 23.25.
    /// </summary>
    public static FlowDocument Render(string markdown, double fontSize = 15)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = fontSize,
            PagePadding = new Thickness(4, 0, 12, 24),
            LineHeight = fontSize * 1.55,
            TextAlignment = TextAlignment.Left
        };
        // Resource references look up the brush by key and keep tracking it, so a theme change
        // recolours a document that is already rendered.
        doc.SetResourceReference(FlowDocument.ForegroundProperty, "TextBrush");
        doc.SetResourceReference(FlowDocument.BackgroundProperty, "SurfaceBrush");

        string[] lines = markdown.Replace("\r\n", "\n").Split('\n');
        int i = 0;
        // Plain lines gathered since the last block. FlushPara joins them with spaces, so wrapped
        // source lines become one flowing paragraph.
        var para = new List<string>();

        void FlushPara()
        {
            // FlushPara runs before every block, on blank lines and at the end of input, so an
            // empty buffer has to be a no-op.
            if (para.Count == 0) return;
            var p = new Paragraph { Margin = new Thickness(0, 0, 0, 12) };
            AddInlines(p.Inlines, string.Join(" ", para));
            doc.Blocks.Add(p);
            para.Clear();
        }

        while (i < lines.Length)
        {
            string raw = lines[i];
            string line = raw.TrimEnd().TrimStart();

            if (line.Length == 0)
            {
                FlushPara();
                i++;
                continue;
            }

            // headings
            if (line.StartsWith("#"))
            {
                FlushPara();
                // Counts the leading '#' characters, so "### Parts" gives level 3 and the text
                // "Parts". Any line starting with '#' becomes a heading.
                int level = line.TakeWhile(c => c == '#').Count();
                string text = line[level..].Trim();
                // Levels 1, 2 and 3+ get 1.75x, 1.35x and 1.12x the base size, which is 26.25,
                // 20.25 and 16.8 at size 15. Only levels 1 and 2 take the accent colour.
                var p = new Paragraph
                {
                    FontWeight = FontWeights.SemiBold,
                    FontSize = level == 1 ? fontSize * 1.75 : level == 2 ? fontSize * 1.35 : fontSize * 1.12,
                    Margin = new Thickness(0, level == 1 ? 4 : 14, 0, 8)
                };
                p.SetResourceReference(TextElement.ForegroundProperty, level <= 2 ? "AccentBrush" : "TextBrush");
                AddInlines(p.Inlines, text);
                doc.Blocks.Add(p);
                i++;
                continue;
            }

            // math block  $$ expression $$  - rendered in a math-serif, centred box
            if (line.StartsWith("$$"))
            {
                FlushPara();
                // '$' and space characters are trimmed from both ends, so "$$ V = IR $$" shows "V
                // = IR" as one plain run with no inline formatting.
                var mb = new Paragraph(new Run(line.Trim('$', ' ')))
                {
                    FontFamily = new FontFamily("Cambria Math, Cambria, Segoe UI"),
                    FontSize = fontSize * 1.3,
                    TextAlignment = TextAlignment.Center,
                    Padding = new Thickness(8),
                    Margin = new Thickness(0, 4, 0, 14)
                };
                mb.SetResourceReference(TextElement.BackgroundProperty, "SurfaceAltBrush");
                doc.Blocks.Add(mb);
                i++;
                continue;
            }

            // figure embed
            var fm = FigureRegex().Match(line);
            if (fm.Success)
            {
                FlushPara();
                // FigureRenderer builds the visual, and the BlockUIContainer hosts that element
                // inside the flow document.
                var fig = ParseFigure(fm.Groups[1].Value, fm.Groups[2].Value);
                var container = new BlockUIContainer(FigureRenderer.Render(fig))
                    { Margin = new Thickness(0, 6, 0, 14) };
                doc.Blocks.Add(container);
                i++;
                continue;
            }

            // pull-note / safety blockquote
            if (line.StartsWith(">"))
            {
                FlushPara();
                var quote = new List<string>();
                // Takes every consecutive line that starts with '>' after leading spaces. When the
                // loop ends, the index already sits on the next line, so this branch does not
                // increment it.
                while (i < lines.Length && lines[i].TrimStart().StartsWith(">"))
                {
                    quote.Add(lines[i].TrimStart().TrimStart('>').Trim());
                    i++;
                }
                string qt = string.Join(" ", quote);
                // The colour comes from the opening bold phrase, ignoring case. "**Warning" or
                // "**Danger" gives DangerBrush, "**Common mistake" gives WarningBrush, and
                // anything else gives AccentBrush.
                string style = qt.StartsWith("**Warning", StringComparison.OrdinalIgnoreCase)
                               || qt.StartsWith("**Danger", StringComparison.OrdinalIgnoreCase) ? "DangerBrush"
                             : qt.StartsWith("**Common mistake", StringComparison.OrdinalIgnoreCase) ? "WarningBrush"
                             : "AccentBrush";
                var p = new Paragraph
                {
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 4, 0, 14),
                    BorderThickness = new Thickness(4, 0, 0, 0)
                };
                p.SetResourceReference(Block.BorderBrushProperty, style);
                p.SetResourceReference(TextElement.BackgroundProperty, "SurfaceAltBrush");
                AddInlines(p.Inlines, qt);
                doc.Blocks.Add(p);
                continue;
            }

            // table
            if (line.StartsWith("|"))
            {
                FlushPara();
                var rows = new List<string[]>();
                while (i < lines.Length && lines[i].TrimStart().StartsWith("|"))
                {
                    // Outer pipes are trimmed before splitting, so "| A | B |" gives the cells "A"
                    // and "B".
                    string[] cells = lines[i].Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                    // A row whose cells are all non-empty and made only of '-' and ':' is dropped,
                    // for example "|---|:--:|".
                    if (!cells.All(c => c.Length > 0 && c.All(ch => ch == '-' || ch == ':'))) // skip separator row
                        rows.Add(cells);
                    i++;
                }
                doc.Blocks.Add(BuildTable(rows));
                continue;
            }

            // lists
            bool bullet = line.StartsWith("- ") || line.StartsWith("* ");
            // An ordered item starts with digits, then '.' or ')', then a space, as in "1. " or
            // "2) ".
            bool ordered = Regex.IsMatch(line, @"^\d+[.)] ");
            if (bullet || ordered)
            {
                FlushPara();
                var list = new List
                {
                    MarkerStyle = bullet ? TextMarkerStyle.Disc : TextMarkerStyle.Decimal,
                    Margin = new Thickness(0, 0, 0, 12),
                    Padding = new Thickness(22, 0, 0, 0)
                };
                // The list keeps only consecutive lines of the kind it began with. A blank line,
                // plain text, or a switch between bullets and numbers ends it, and the outer loop
                // then handles that line.
                while (i < lines.Length)
                {
                    string l = lines[i].Trim();
                    bool matches = bullet ? (l.StartsWith("- ") || l.StartsWith("* "))
                                          : Regex.IsMatch(l, @"^\d+[.)] ");
                    if (!matches) break;
                    // Source numbers are discarded and the Decimal marker counts by position, so
                    // "3. a" followed by "7. b" displays as 1 and 2.
                    string content = bullet ? l[2..] : Regex.Replace(l, @"^\d+[.)] ", "");
                    var p = new Paragraph { Margin = new Thickness(0, 0, 0, 4) };
                    AddInlines(p.Inlines, content);
                    list.ListItems.Add(new ListItem(p));
                    i++;
                }
                doc.Blocks.Add(list);
                continue;
            }

            para.Add(line);
            i++;
        }
        FlushPara();

        return doc;
    }

    // Parses [[kind:argument]] into a Figure; the argument holds comma-separated values
    // (for a scope embed: waveform name, timebase label, volts label).
    private static Models.Figure ParseFigure(string kind, string arg)
    {
        // Symbol and unknown kinds use the raw argument, so commas inside it are not treated as
        // separators.
        string[] parts = arg.Split(',').Select(s => s.Trim()).ToArray();
        // For gate, the first part is the name and the rest are numbers, with unparsable ones
        // becoming 0; "and,1,0" gives the name "and" and the values 1 and 0. Scope fills missing
        // parts with defaults, so "square" alone gives square, 1 ms/div and 2 V/div. Series and
        // parallel read every part with Eng.TryParseAny, also using 0 when a part fails.
        return kind switch
        {
            "symbol" => new Models.Figure { Kind = "symbol", Name = arg.Trim(), Text = "caption" },
            "colorbands" => new Models.Figure { Kind = "colorbands", Labels = parts },
            "blocks" => new Models.Figure { Kind = "blocks", Labels = parts },
            "gate" => new Models.Figure { Kind = "gate", Name = parts[0],
                                           Values = parts.Skip(1).Select(p => double.TryParse(p, out double v) ? v : 0).ToArray() },
            "scope" => new Models.Figure { Kind = "scope", Name = parts.ElementAtOrDefault(0) ?? "sine",
                                            Values = new double[] { 2, 3 },
                                            Labels = new[] { parts.ElementAtOrDefault(1) ?? "1 ms/div",
                                                              parts.ElementAtOrDefault(2) ?? "2 V/div" } },
            "series" => new Models.Figure { Kind = "series",
                                             Values = parts.Select(p => Eng.TryParseAny(p, out double d) ? d : 0).ToArray(),
                                             Index = 1 },
            "parallel" => new Models.Figure { Kind = "parallel",
                                               Values = parts.Select(p => Eng.TryParseAny(p, out double d) ? d : 0).ToArray() },
            _ => new Models.Figure { Kind = kind, Name = arg }
        };
    }

    private static Table BuildTable(List<string[]> rows)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 16),
                                BorderThickness = new Thickness(1) };
        table.SetResourceReference(Block.BorderBrushProperty, "BorderBrush");
        // The table is as wide as its longest row, and shorter rows are padded with empty cells. A
        // list with no rows gives no columns.
        int cols = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
        for (int c = 0; c < cols; c++) table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        for (int r = 0; r < rows.Count; r++)
        {
            var row = new TableRow();
            if (r == 0) { row.SetResourceReference(TextElement.BackgroundProperty, "SurfaceAltBrush");
                          row.FontWeight = FontWeights.SemiBold; }
            for (int c = 0; c < cols; c++)
            {
                var cellPara = new Paragraph { Margin = new Thickness(0) };
                AddInlines(cellPara.Inlines, c < rows[r].Length ? rows[r][c] : "");
                var cell = new TableCell(cellPara)
                {
                    Padding = new Thickness(8, 5, 8, 5),
                    BorderThickness = new Thickness(0, 0, 1, 1)
                };
                cell.SetResourceReference(TableCell.BorderBrushProperty, "BorderBrush");
                row.Cells.Add(cell);
            }
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        return table;
    }

    public static void AddInlines(InlineCollection target, string text)
    {
        // Markers do not nest: a span is formatted by its outer markers only, and any markers
        // inside it stay literal text.
        foreach (string token in InlineRegex().Split(text))
        {
            if (token.Length == 0) continue;
            // Bold is tested before italic because a "**x**" token would also pass the
            // single-asterisk test. The length checks let a bare "**", "`" or "*" through as plain
            // text.
            if (token.StartsWith("**") && token.EndsWith("**") && token.Length > 4)
                target.Add(new Bold(new Run(token[2..^2])));
            else if (token.StartsWith("`") && token.EndsWith("`") && token.Length > 2)
            {
                var run = new Run(token[1..^1]) { FontFamily = new FontFamily("Cascadia Mono, Consolas") };
                run.SetResourceReference(TextElement.BackgroundProperty, "SurfaceAltBrush");
                target.Add(run);
            }
            else if (token.StartsWith("*") && token.EndsWith("*") && token.Length > 2)
                target.Add(new Italic(new Run(token[1..^1])));
            else
                target.Add(new Run(token));
        }
    }

    // Lightweight standalone label/control usage of the same inline subset (hints, notes).
    public static TextBlock InlineText(string text, double size = 14)
    {
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = size };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        AddInlines(tb.Inlines, text);
        return tb;
    }
}
