/*
 * Builds the help and about screen: the user guide is read from a per-language markdown file,
 * turned into native text blocks by a small line-based parser, and followed by a card of build and
 * licence details. Refresh is the entry point; it rebuilds everything into one scrolling stack and
 * skips the work when the language has not changed since the last build. Markdown walks the lines,
 * collecting plain text into paragraphs and table rows until another kind of line flushes them,
 * while Rich and Inlines turn each piece of text into runs styled for bold and code.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

// Help and About page — the markdown user guide rendered as native blocks,
// then the build/licence/copyright block.
namespace MultiSyncStudio;

public sealed class HelpPage : IPage
{
    private readonly MainWindow _w;
    private Core Core => _w.Core;
    private readonly ScrollViewer _root;
    private readonly StackPanel _body;
    /// <summary>
    /// Language code the current content was built for; it starts empty so the first Refresh always
    /// builds.
    /// </summary>
    private string _built;
    public FrameworkElement Root => _root;

    public HelpPage(MainWindow w)
    {
        _w = w;
        _root = new ScrollViewer();
        _body = new StackPanel { Spacing = 14, Padding = new Thickness(24, 20, 24, 24), MaxWidth = 1100,
                                 HorizontalAlignment = HorizontalAlignment.Left };
        _built = "";
        _root.Content = _body;
    }


    public void Refresh()
    {
        // A rebuild happens only when the language changed or the stack is still empty, so
        // repeated visits reuse the existing controls.
        if (_built == Core.Settings.Language && _body.Children.Count > 0) return;
        _built = Core.Settings.Language;
        _body.Children.Clear();
        _body.Children.Add(Ui.Title(Core.T("help")));

        var guide = Path.Combine(AppContext.BaseDirectory, "help", "guide." + Core.Settings.Language + ".md");
        // Falls back to the Russian guide when no file exists for the current language; if that is
        // missing too, the card holds an empty panel.
        if (!File.Exists(guide)) guide = Path.Combine(AppContext.BaseDirectory, "help", "guide.ru.md");
        var md = File.Exists(guide) ? File.ReadAllText(guide) : "";
        _body.Children.Add(Ui.Card(Markdown(md), new Thickness(20, 16, 20, 16)));

        var head = Ui.Label(Core.T("about"), 14, FontWeights.SemiBold, Ui.Dim);
        head.Margin = new Thickness(0, 6, 0, 0);
        _body.Children.Add(head);
        _body.Children.Add(Ui.Card(About(), new Thickness(20, 16, 20, 16)));
    }

    private UIElement About()
    {
        var col = Ui.Column(8,
            Ui.Label("MultiSync Studio", 17, FontWeights.SemiBold),
            Ui.Hint(Core.T("about_tagline")));
        var grid = Ui.Columns("110", "*");
        // Each call appends one auto-height row with the translated key in column 0 and the value
        // in column 1, so row indexes must follow the order of calls.
        void pair(int row, string key, FrameworkElement value)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(Ui.At(Ui.Label(Core.T(key), 12, color: Ui.Dim), 0, row));
            grid.Children.Add(Ui.At(value, 1, row));
        }
        grid.RowSpacing = 6;
        pair(0, "about_version", new TextBlock { Text = Core.Version, FontFamily = Ui.Mono, FontSize = 12 });
        pair(1, "about_author", Ui.Label(Core.T("about_author_name"), 12));
        pair(2, "about_email", new HyperlinkButton { Content = "support@product.example",
                                                     NavigateUri = new Uri("mailto:support@product.example"), Padding = new Thickness(0) });
        pair(3, "about_site", new HyperlinkButton
        {
            Content = "product.example",
            NavigateUri = new Uri(Core.Settings.Language == "ru" ? "https://product.example/ru/" : "https://product.example/"),
            Padding = new Thickness(0)
        });
        pair(4, "about_media", new TextBlock { Text = Core.MediaBackend, FontFamily = Ui.Mono, FontSize = 12 });
        grid.Margin = new Thickness(0, 6, 0, 0);
        col.Children.Add(grid);
        var licences = Ui.Hint(Core.T("about_licences_native").Replace("SwiftUI", "WinUI"));   // WinUI 3, not SwiftUI
        licences.Margin = new Thickness(0, 6, 0, 0);
        col.Children.Add(licences);
        col.Children.Add(Ui.Button(Core.T("about_notices"), () =>
        {
            var f = Path.Combine(AppContext.BaseDirectory, "licenses", "THIRD_PARTY_NOTICES.md");
            // Nothing happens when the notices file is absent from the install folder.
            if (File.Exists(f)) Process.Start(new ProcessStartInfo { FileName = "notepad.exe", Arguments = "\"" + f + "\"", UseShellExecute = true });
        }));
        col.Children.Add(Ui.Label(Core.T("about_rights", DateTime.Now.Year),
                                   11, color: Ui.Dim));
        return col;
    }

    // === Minimal markdown: headings, bullets, numbered lists, tables, bold/code ===

    private static UIElement Markdown(string text)
    {
        var col = new StackPanel { Spacing = 8 };
        var para = new List<string>();
        var table = new List<string[]>();
        void flushPara()
        {
            if (para.Count == 0) return;
            col.Children.Add(Rich(string.Join(" ", para), 14));
            para.Clear();
        }
        void flushTable()
        {
            if (table.Count == 0) return;
            var grid = Ui.Columns("200", "*");
            grid.RowSpacing = 4;
            for (int r = 0; r < table.Count; r++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Only the first two columns are shown; row 0 is rendered bold as the header and
                // every second-column cell is dimmed.
                for (int c = 0; c < Math.Min(2, table[r].Length); c++)
                {
                    var cell = Rich(table[r][c], 13, r == 0);
                    if (c > 0) cell.Foreground = Ui.Dim;
                    grid.Children.Add(Ui.At(cell, c, r));
                }
            }
            col.Children.Add(grid);
            table.Clear();
        }

        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            // Three leading spaces make one indent level, so six spaces give level 2 and a
            // 44-pixel left margin on a list item; tabs are not counted.
            int indent = raw.TakeWhile(ch => ch == ' ').Count() / 3;
            if (line.StartsWith("|"))
            {
                flushPara();
                var cells = line.Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                // Separator rows such as |---|:--:| consist only of dashes, colons and spaces and
                // are dropped; a row of all empty cells is dropped the same way.
                if (!cells.All(c => c.All(ch => "-: ".Contains(ch)))) table.Add(cells);
                continue;
            }
            // Any line that does not start with a pipe ends the current table.
            flushTable();
            if (line.Length == 0) { flushPara(); continue; }
            if (line.StartsWith("#"))
            {
                flushPara();
                int level = line.TakeWhile(ch => ch == '#').Count();
                // The number of leading hashes picks the size: one gives 22, two give 17, anything
                // deeper 15, so "### Sync" becomes a 15-point bold heading with an 8-pixel top
                // gap.
                var heading = Rich(line[level..].Trim(), level == 2 ? 17 : level == 1 ? 22 : 15, true);
                heading.Margin = new Thickness(0, level == 1 ? 0 : 8, 0, 0);
                col.Children.Add(heading);
                continue;
            }
            var bullet = Regex.Match(line, @"^(\d+\.|[-*])\s+(.*)$");
            if (bullet.Success)
            {
                flushPara();
                // Numbered items keep their own marker, so "2. Copy" shows "2.", while "-" and "*"
                // become a bullet dot.
                var marker = bullet.Groups[1].Value is "-" or "*" ? "•" : bullet.Groups[1].Value;
                var host = Ui.Columns("22", "*");
                host.Margin = new Thickness(indent * 22, 0, 0, 0);
                var m = Ui.Label(marker, 14, color: Ui.Dim);
                m.VerticalAlignment = VerticalAlignment.Top;
                m.HorizontalAlignment = HorizontalAlignment.Right;
                host.Children.Add(Ui.At(m, 0, 0));
                host.Children.Add(Ui.At(Rich(bullet.Groups[2].Value, 14), 1, 0));
                col.Children.Add(host);
                continue;
            }
            // Indented continuation lines join the preceding list item.
            if (raw.StartsWith(" ") && para.Count == 0
                && col.Children.LastOrDefault() is Grid lastGrid
                && lastGrid.Children.LastOrDefault() is RichTextBlock rich)
            {
                // Rich always puts exactly one paragraph into its block, so Blocks[0] holds the
                // item's text and the continuation is appended after a space.
                var p = (Paragraph)rich.Blocks[0];
                p.Inlines.Add(new Run { Text = " " });
                foreach (var run in Inlines(line)) p.Inlines.Add(run);
                continue;
            }
            // Consecutive plain lines gather here and are joined with single spaces on flush, so
            // soft-wrapped source lines form one paragraph.
            para.Add(line);
        }
        // The text may end without a blank line, so any pending paragraph and table are emitted
        // here.
        flushPara();
        flushTable();
        return col;
    }

    /// A text block supporting inline **bold**, `code`.
    private static RichTextBlock Rich(string text, double size, bool bold = false)
    {
        var p = new Paragraph();
        foreach (var run in Inlines(text)) p.Inlines.Add(run);
        var block = new RichTextBlock
        {
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        };
        if (bold) block.FontWeight = FontWeights.SemiBold;
        block.Blocks.Add(p);
        return block;
    }

    private static IEnumerable<Inline> Inlines(string text)
    {
        // Alternatives are tried in order: bold pair, code span, a run free of asterisks and
        // backticks, else one lone asterisk or backtick kept as text; "a **b** `c`" yields "a ",
        // bold "b", " ", mono "c", and an unclosed "**x" yields "*", "*", "x".
        foreach (Match m in Regex.Matches(text, @"\*\*(.+?)\*\*|`([^`]+)`|([^*`]+|[*`])"))
        {
            if (m.Groups[1].Success)
                yield return new Run { Text = m.Groups[1].Value, FontWeight = FontWeights.SemiBold };
            else if (m.Groups[2].Success)
                yield return new Run { Text = m.Groups[2].Value, FontFamily = Ui.Mono };
            else
                yield return new Run { Text = m.Groups[3].Value };
        }
    }
}
