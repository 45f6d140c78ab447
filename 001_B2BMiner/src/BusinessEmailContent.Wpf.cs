/*
 * Converts between the saved MailWording model and the WPF FlowDocument shown in the rich editor.
 * Document and Restore build paragraphs and lists from Blocks, recursing into lists. Capture,
 * CaptureBlocks and AddInlines walk the editor's content back into MailBlocks and MailRuns. A
 * heading is marked by KeepWithNext and a size taken from Sizes, which is what Restore and
 * ApplyStyle set and what StyleIndex reads back, so headings survive a round trip.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace B2BMiner;

/// <summary>The rich editor half of BusinessEmailContent: FlowDocument to and from MailBlocks.</summary>
public static partial class BusinessEmailContent
{
    public static FlowDocument Document(MailWording wording)
    {
        var document = new FlowDocument { FontFamily = new FontFamily("Arial"), FontSize = 16, PagePadding = new Thickness(8) };
        // With no saved Blocks, Body is split at blank lines, meaning a newline, optional spaces
        // or tabs, then one or more newlines. For example "Hi\r\n\r\nThanks" becomes
        // "Hi\n\nThanks" and then two plain paragraphs, while a single newline stays inside its
        // paragraph's text.
        foreach (var block in wording.Blocks.Count > 0 ? wording.Blocks : Regex.Split(wording.Body.Replace("\r\n", "\n"), @"\n[ \t]*\n+").Select(text => new MailBlock { Runs = [new MailRun(text, false, false, false)] })) document.Blocks.Add(Restore(block, 0));
        return document;
    }
    static Block Restore(MailBlock block, int depth)
    {
        // The depth limit bounds the recursion through nested lists read from a saved file.
        if (depth > 12) throw new InvalidDataException("The saved message structure is too deeply nested.");
        if (block.Kind is "ul" or "ol")
        {
            var list = new System.Windows.Documents.List { MarkerStyle = block.Kind == "ol" ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc };
            // Each child block becomes its own list item.
            foreach (var child in block.Children) { var item = new System.Windows.Documents.ListItem(); item.Blocks.Add(Restore(child, depth + 1)); list.ListItems.Add(item); }
            return list;
        }
        // Any Kind not found in Styles gives -1, which is clamped to 0, the plain paragraph level.
        var level = Array.FindIndex(Styles, s => s.Equals(block.Kind, StringComparison.OrdinalIgnoreCase)); level = Math.Max(0, level);
        var paragraph = new Paragraph { KeepWithNext = level > 0, FontSize = Sizes[level], FontWeight = level > 0 ? FontWeights.Bold : FontWeights.Normal, Margin = new Thickness(0, 0, 0, 14) };
        foreach (var run in block.Runs)
        {
            var inline = new System.Windows.Documents.Run(run.Text) { FontWeight = run.Bold ? FontWeights.Bold : FontWeights.Normal, FontStyle = run.Italic ? FontStyles.Italic : FontStyles.Normal };
            if (run.Underline) inline.TextDecorations = TextDecorations.Underline;
            // A run is linked only when WebUrl accepts its Url; otherwise the text is kept and the
            // address is dropped.
            if (WebUrl(run.Url)) paragraph.Inlines.Add(new Hyperlink(inline) { NavigateUri = new Uri(run.Url) });
            else paragraph.Inlines.Add(inline);
        }
        return paragraph;
    }
    public static System.Collections.Generic.List<MailBlock> Capture(FlowDocument document) => CaptureBlocks(document.Blocks);
    internal static int StyleIndex(Paragraph? paragraph) {
        // KeepWithNext is the heading marker, so a paragraph without it is always level 0.
        if (paragraph?.KeepWithNext != true) return 0;
        var size = paragraph.Inlines.FirstInline?.FontSize ?? paragraph.FontSize;
        // The search starts at index 1 with a 0.1 tolerance. A size matching no heading entry
        // gives -1 and falls back to 0, so a heading whose size was changed by hand is captured as
        // a plain paragraph.
        return Math.Max(0, Array.FindIndex(Sizes, 1, value => Math.Abs(value - size) < .1));
    }
    static System.Collections.Generic.List<MailBlock> CaptureBlocks(BlockCollection blocks)
    {
        var result = new System.Collections.Generic.List<MailBlock>();
        foreach (var block in blocks)
        {
            if (block is Paragraph paragraph)
            {
                int style = StyleIndex(paragraph);
                // Level 0 is saved as "p" and level n as "h" followed by n, for example 2 becomes
                // "h2".
                var model = new MailBlock { Kind = style == 0 ? "p" : "h" + style, Runs = new System.Collections.Generic.List<MailRun>() };
                AddInlines(paragraph.Inlines, model.Runs);
                result.Add(model);
            }
            else if (block is System.Windows.Documents.List list)
                result.Add(new MailBlock { Kind = list.MarkerStyle == TextMarkerStyle.Decimal ? "ol" : "ul", Children = list.ListItems.SelectMany(item => CaptureBlocks(item.Blocks)).ToList() });
            else if (block is Section section) result.AddRange(CaptureBlocks(section.Blocks));
            else result.Add(new MailBlock { Runs = [new MailRun(new TextRange(block.ContentStart, block.ContentEnd).Text, false, false, false)] });
        }
        return result;
    }
    public static void ApplyStyle(RichTextBox editor, int style)
    {
        if (style < 0 || style >= Styles.Length) return;
        // BeginChange and EndChange group all paragraph edits into one undo step, and finally
        // closes the group even if a step throws.
        editor.BeginChange();
        try {
            for (var p = editor.Selection.Start; p != null && p.CompareTo(editor.Selection.End) <= 0;)
            {
                var paragraph = p.Paragraph;
                if (paragraph == null) break;
                var range = new TextRange(paragraph.ContentStart, paragraph.ContentEnd);
                // These are the three properties that StyleIndex and Restore read, so they must
                // stay in step with them.
                range.ApplyPropertyValue(Paragraph.KeepWithNextProperty, style > 0);
                range.ApplyPropertyValue(TextElement.FontSizeProperty, Sizes[style]);
                range.ApplyPropertyValue(TextElement.FontWeightProperty, style > 0 ? FontWeights.Bold : FontWeights.Normal);
                var next = paragraph.ContentEnd.GetNextInsertionPosition(LogicalDirection.Forward);
                // The loop stops when there is no next position or it does not move forward, which
                // prevents an endless loop at the end of the document.
                if (next == null || next.CompareTo(p) <= 0) break;
                p = next;
            }
        } finally { editor.EndChange(); }
        editor.Focus();
    }
    static void AddInlines(InlineCollection inlines, System.Collections.Generic.List<MailRun> runs, string url = "")
    {
        foreach (var inline in inlines)
        {
            // A weight of 600 (SemiBold) or heavier counts as bold, and the run inherits the url
            // of any enclosing Hyperlink.
            if (inline is System.Windows.Documents.Run inputRun) runs.Add(new MailRun(inputRun.Text, inputRun.FontWeight.ToOpenTypeWeight() >= 600, inputRun.FontStyle == FontStyles.Italic, inputRun.TextDecorations?.Contains(TextDecorations.Underline[0]) == true, url));
            else if (inline is System.Windows.Documents.LineBreak) runs.Add(new MailRun("\n", false, false, false));
            else if (inline is Hyperlink link) AddInlines(link.Inlines, runs, WebUrl(link.NavigateUri?.AbsoluteUri ?? "") ? link.NavigateUri!.AbsoluteUri : "");
            else if (inline is Span span) AddInlines(span.Inlines, runs, url);
        }
    }
}
