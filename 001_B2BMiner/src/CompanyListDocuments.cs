/*
 * Renders a CompanyList into one file per requested format in a single directory. HTML goes to
 * CompanyMail, PDF to a PDFsharp layout, DOCX to an Open XML body, and XLSX to a workbook writer.
 * The Word and PDF paths both write the title, provenance, optional introduction and round
 * summary, then each entry's heading and lines, along with a Companies House source note. The PDF
 * path runs under a shared lock because it installs and uses a process-wide font resolver. Its
 * local helpers share the current page and vertical cursor, so a page must exist before any text
 * is measured.
 */
using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Style = DocumentFormat.OpenXml.Wordprocessing.Style;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;

namespace B2BMiner;

public static partial class CompanyListDocuments
{
    /// <summary>
    /// Returns the written paths in the order the formats first appear, with duplicates dropped by
    /// Distinct. All formats share one base name, for example "Leaflet round.pdf" and "Leaflet
    /// round.docx" when the list has a round.
    /// </summary>
    public static IReadOnlyList<string> Create(string directory, CompanyList list, string introduction,
        IEnumerable<string> formats, CancellationToken token = default)
    {
        Directory.CreateDirectory(directory);
        var files = new List<string>();
        foreach (var format in formats.Distinct())
        {
            token.ThrowIfCancellationRequested();
            var path = Path.Combine(directory,
                (list.Round == null ? "Company list." : "Leaflet round.") + format.ToLowerInvariant());
            switch (format)
            {
                case "HTML": File.WriteAllText(path, CompanyMail.Html(list, introduction),
                    new UTF8Encoding(false)); break;
                case "PDF": Pdf(path, list, introduction, token); break;
                case "DOCX": Docx(path, list, introduction, token); break;
                case "XLSX":
                    Xlsx(path, list.Rows);
                    if (list.Round != null) LeafletDocuments.AddWorkbook(path, list.Round);
                    break;
                // Matching is case-sensitive, so "pdf" lands here; files already written for
                // earlier formats stay on disk and are not returned.
                default: throw new ArgumentException("Choose HTML, PDF, DOCX or XLSX.");
            }
            files.Add(path);
        }
        return files;
    }

    /// <summary>
    /// Yields four display lines: the number with status and incorporation, the address, the SIC
    /// text, and the register page address built from the company number.
    /// </summary>
    private static IEnumerable<string> Details(Company company)
    {
        yield return $"Company number {company.Number} · {company.Status} · incorporated {company.Incorporated}";
        yield return company.Address;
        yield return company.Sic;
        yield return "https://find-and-update.company-information.service.gov.uk/company/" + company.Number;
    }

    public static void Docx(string path, CompanyList list, string introduction, CancellationToken token = default)
    {
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        var styles = main.AddNewPart<StyleDefinitionsPart>();
        // Font sizes are in half-points, so Normal is 11 pt, Title 18 pt and Heading1 13 pt.
        styles.Styles = new Styles(Style("Normal", 22, false), Style("Title", 36, true), Style("Heading1", 26, true));
        var body = new Body();
        main.Document = new Document(body);
        Write(list.Title, "Title", true);
        Write(list.Provenance);
        Write("Source: Companies House. Registered offices may differ from trading premises. This is a dated copy of the observed company records.");
        if (introduction.Length > 0) Write(introduction);
        if (list.Round != null)
        {
            Write(list.Round.Summary); Write(list.Round.Quality);
        }
        foreach (var (heading, lines) in list.Entries)
        {
            token.ThrowIfCancellationRequested();
            Write(heading, "Heading1", true);
            var bodyLines = lines.ToArray();
            // Every line except the last carries KeepNext, so Word keeps an entry's lines on one
            // page with their heading where it can.
            for (var i = 0; i < bodyLines.Length; i++) Write(bodyLines[i], "Normal", i < bodyLines.Length - 1);
        }
        // Units are twentieths of a point: 11906 by 16838 is A4 portrait, and 1080 gives
        // three-quarter-inch margins.
        body.Append(new SectionProperties(
            new PageSize { Width = 11906, Height = 16838 },
            new PageMargin { Top = 1080, Bottom = 1080, Left = 1080, Right = 1080, Header = 360, Footer = 360, Gutter = 0 }));
        main.Document.Save();

        // Keeping with the next paragraph stops a heading ending a full page alone.
        void Write(string value, string style = "Normal", bool keepNext = false)
        {
            var properties = new ParagraphProperties(new ParagraphStyleId { Val = style });
            if (keepNext) properties.Append(new KeepNext());
            // After spacing is also in twentieths of a point, giving 10 pt under the title and 5
            // pt elsewhere.
            properties.Append(new KeepLines(), new SpacingBetweenLines { After = style == "Title" ? "200" : "100" });
            var paragraph = new Paragraph(properties);
            foreach (var line in value.Replace("\r", "").Split('\n'))
            {
                // Newlines in the value become line breaks inside one paragraph rather than
                // separate paragraphs, so the style and keep settings apply to the whole block.
                if (paragraph.Elements<Run>().Any()) paragraph.Append(new Run(new Break()));
                paragraph.Append(new Run(new Text(line) { Space = SpaceProcessingModeValues.Preserve }));
            }
            body.Append(paragraph);
        }
    }

    private static Style Style(string id, int size, bool bold)
    {
        var properties = new StyleRunProperties(new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri" });
        if (bold) properties.Append(new Bold());
        properties.Append(new Color { Val = "000000" }, new FontSize { Val = size.ToString(CultureInfo.InvariantCulture) });
        return new Style(new StyleName { Val = id }, properties)
        {
            // Only Normal is marked as the default paragraph style.
            Type = StyleValues.Paragraph, StyleId = id, Default = id == "Normal"
        };
    }

    public static void Pdf(string path, CompanyList list, string introduction, CancellationToken token = default)
    {
        lock (FontGate)
        {
            // The resolver is global to PDFsharp; ??= keeps any resolver already installed rather
            // than replacing it.
            GlobalFontSettings.FontResolver ??= new Fonts();
            using var pdf = new PdfDocument();
            pdf.Info.Title = list.Title; pdf.Info.Author = "B2B Contact Miner";
            XGraphics? page = null;
            var y = 0.0; var pageNumber = 0;
            var font = new XFont("B2B-Noto", 10); var bold = new XFont("B2B-Noto", 13, XFontStyleEx.Bold);
            var title = new XFont("B2B-Noto", 20, XFontStyleEx.Bold); var small = new XFont("B2B-Noto", 8);
            try
            {
                // NewPage must run first because WrappedPdfLines measures text with the current
                // page's graphics.
                NewPage(); Write(list.Title, title, 26, 8);
                Write(list.Provenance, small, 12);
                if (introduction.Length > 0) Write(introduction, font, 15);
                if (list.Round != null) { Write(list.Round.Summary, font, 15); Write(list.Round.Quality, small, 12); }
                foreach (var (heading, lines) in list.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    // Estimates the heading block as 18 pt per wrapped heading line plus 60,
                    // capped at 180, and starts a new page if the block would pass the 780 bottom
                    // limit. A one-line heading at y 700 needs 78 and stays; at y 710 it would
                    // reach 788 and moves.
                    if (y + Math.Min(180, WrappedPdfLines(heading, bold).Count * 18 + 60) > 780) NewPage();
                    Write(heading, bold, 18);
                    foreach (var line in lines) Write(line, font, 15, 4);
                    y += 12;
                }
                Write("Source: Companies House. Registered offices may differ from trading premises. This is a dated copy of the observed company records.", small, 12);
                // Graphics are disposed before saving and the field is cleared so the finally
                // block does not dispose it twice; finally covers cancellation and failure.
                page?.Dispose(); page = null;
                pdf.Save(path);
            }
            finally { page?.Dispose(); }

            void NewPage()
            {
                page?.Dispose();
                var pdfPage = pdf.AddPage();
                pdfPage.Size = PdfSharp.PageSize.A4;
                page = XGraphics.FromPdfPage(pdfPage);
                // Coordinates are points on a 595 by 842 A4 page; text starts at 48, and the
                // footer number sits at 812, below the 780 text limit.
                y = 48; pageNumber++;
                page.DrawString("Companies House list · " + pageNumber, small, XBrushes.Gray, new XPoint(42, 812));
            }
            // Greedily packs words into lines up to 510 points, the width left between the
            // 42-point margins. A word too wide on its own is split rune by rune, and its tail
            // stays in the current line for the next word.
            List<string> WrappedPdfLines(string text, XFont font)
            {
                var lines = new List<string>();
                foreach (var paragraph in text.Replace("\r", "").Split('\n'))
                {
                    var current = "";
                    foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var candidate = current.Length == 0 ? word : current + " " + word;
                        if (page!.MeasureString(candidate, font).Width <= 510) { current = candidate; continue; }
                        if (current.Length > 0) { lines.Add(current); current = ""; }
                        foreach (var rune in word.EnumerateRunes())
                        {
                            var next = current + rune;
                            if (current.Length > 0 && page!.MeasureString(next, font).Width > 510)
                            {
                                lines.Add(current); current = "";
                            }
                            current += rune;
                        }
                    }
                    // An empty paragraph still adds an empty line, so blank lines in the text keep
                    // their height.
                    lines.Add(current);
                }
                return lines;
            }
            void Write(string text, XFont font, double lineHeight, double after = 6)
            {
                foreach (var line in WrappedPdfLines(text, font))
                {
                    // Pagination is checked per wrapped line, so a long paragraph can continue on
                    // the next page.
                    if (y + lineHeight > 780) NewPage();
                    page!.DrawString(line, font, XBrushes.Black, new XPoint(42, y));
                    y += lineHeight;
                }
                y += after;
            }
        }
    }

    // PDFsharp's cached font binding is not safe under concurrent access.
    // Generation is rare, so it is serialized.
    private static readonly object FontGate = new();

    /// <summary>
    /// Every family maps to the same face, and GetFont reads the regular Noto Sans file for any
    /// face name; the flags ask PDFsharp to simulate bold and italic.
    /// </summary>
    private sealed class Fonts : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
            new("B2B-Noto", bold, italic);
        public byte[] GetFont(string faceName) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory,
            "Fonts", "NotoSans-Regular.ttf"));
    }
}
