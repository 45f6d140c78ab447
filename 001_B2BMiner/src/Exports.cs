using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace B2BMiner;

/// <summary>
/// The company table as CSV or XLSX, and the versioned research feed.
/// </summary>
public static class Exports
{
    static readonly string[] Header = ["Company number", "Company name", "Status", "Incorporated", "Company type", "SIC", "Registered office", "Postcode", "Companies at address", "Address review", "Latitude", "Longitude", "Position source", "Snapshot", "Presence", "Research role", "Companies House record"];
    // Columns 8, 10 and 11 hold numbers, written as numbers rather than text.
    static readonly int[] Numeric = [8, 10, 11];
    static string Inv(double? value) => value?.ToString("R", CultureInfo.InvariantCulture) ?? "";
    static string[] Values(Company c) => [c.Number, c.Name, c.Status, c.Incorporated, c.Type, c.Sic, c.Address, c.Postcode, c.AddressCount.ToString(CultureInfo.InvariantCulture), c.AddressReview, Inv(c.Latitude), Inv(c.Longitude), c.PositionSource, c.Snapshot, c.Presence, c.ResearchRole, "https://find-and-update.company-information.service.gov.uk/company/" + c.Number];
    /// <summary>
    /// Text cells pass through SiteChecker.Csv.Cell, which guards against formula injection; the
    /// BOM lets spreadsheet programs read the file as UTF-8.
    /// </summary>
    public static void Csv(string path, IEnumerable<Company> rows) =>
        File.WriteAllLines(path, new[] { Header }.Concat(rows.Select(Values)).Select((r, line) => string.Join(",", r.Select((v, i) => line > 0 && Numeric.Contains(i) ? v : SiteChecker.Csv.Cell(v)))), new UTF8Encoding(true));
    /// <summary>
    /// One "Companies" sheet. The stylesheet's cell format 1 (bold header) and 2 (body) are the ones
    /// LeafletDocuments.AddWorkbook uses for the sheets it appends.
    /// </summary>
    public static void Xlsx(string path, IEnumerable<Company> rows)
    {
        using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbook = document.AddWorkbookPart(); workbook.Workbook = new S.Workbook(new S.Sheets());
        workbook.AddNewPart<WorkbookStylesPart>().Stylesheet = new S.Stylesheet(
            new S.Fonts(new S.Font(), new S.Font(new S.Bold())) { Count = 2 },
            new S.Fills(new S.Fill(new S.PatternFill { PatternType = S.PatternValues.None }), new S.Fill(new S.PatternFill { PatternType = S.PatternValues.Gray125 })) { Count = 2 },
            new S.Borders(new S.Border()) { Count = 1 },
            new S.CellFormats(new S.CellFormat(),
                new S.CellFormat(new S.Alignment { WrapText = true, Vertical = S.VerticalAlignmentValues.Top }) { FontId = 1, ApplyFont = true, ApplyAlignment = true },
                new S.CellFormat(new S.Alignment { Vertical = S.VerticalAlignmentValues.Top }) { ApplyAlignment = true }) { Count = 3 });
        var part = workbook.AddNewPart<WorksheetPart>(); var data = new S.SheetData(); uint row = 0;
        foreach (var values in new[] { Header }.Concat(rows.Select(Values)))
        {
            var cells = new S.Row { RowIndex = ++row };
            for (var i = 0; i < values.Length; i++)
            {
                var reference = (char)('A' + i) + row.ToString(CultureInfo.InvariantCulture);
                cells.Append(row > 1 && Numeric.Contains(i) && values[i].Length > 0
                    ? new S.Cell(new S.CellValue(values[i])) { DataType = S.CellValues.Number, StyleIndex = 2U, CellReference = reference }
                    : new S.Cell(new S.InlineString(new S.Text(values[i]) { Space = SpaceProcessingModeValues.Preserve })) { DataType = S.CellValues.InlineString, StyleIndex = row == 1 ? 1U : 2U, CellReference = reference });
            }
            data.Append(cells);
        }
        part.Worksheet = new S.Worksheet(new S.SheetViews(new S.SheetView(new S.Pane { VerticalSplit = 1, TopLeftCell = "A2", State = S.PaneStateValues.Frozen, ActivePane = S.PaneValues.BottomLeft }) { WorkbookViewId = 0U }), data);
        part.Worksheet.Append(new S.AutoFilter { Reference = "A1:" + (char)('A' + Header.Length - 1) + row });
        workbook.Workbook.GetFirstChild<S.Sheets>()!.Append(new S.Sheet { Name = "Companies", SheetId = 1U, Id = workbook.GetIdOfPart(part) });
        part.Worksheet.Save(); workbook.Workbook.Save();
    }
    /// <summary>
    /// completeSelection is true only when the data belongs to the current criteria, is not cut
    /// short, and no candidate of an area search is left without a position.
    /// </summary>
    public static void Feed(string path, Project project) => Files.Write(path, new
    {
        format = "b2b-research-feed", version = 1, product = project.Product, exportedUtc = DateTimeOffset.UtcNow.ToString("O"),
        project = new { project.Id, project.Name, project.Revision, project.RefreshedUtc }, synthetic = project.ExampleIndex.HasValue,
        search = project.Search, snapshot = project.Data.Snapshot, rolling = project.Data.Rolling,
        total = project.Data.Total, candidates = project.Data.Candidates, unlocated = project.Data.Unlocated, truncated = project.Data.Truncated,
        completeSelection = !project.ResultsNeedRefresh && !project.Data.Truncated && project.Data.Unlocated == 0,
        companies = project.Data.Rows, changes = project.Changes, sourceNote = CompanyList.SourceNote
    });
}

public static partial class CompanyListDocuments
{
    /// <summary>
    /// The company rows through the same writer as the XLSX export.
    /// </summary>
    public static void Xlsx(string path, IReadOnlyList<Company> rows) => Exports.Xlsx(path, rows);
}
