/*
 * Renders a LeafletPlan three ways: as plain text, as a single HTML page with inline styles, and
 * as two worksheets added to a spreadsheet file that already exists. The text and HTML forms share
 * a similar layout: name, local preparation time, introduction, summary, quality notes, numbered
 * steps and a closing source note. Only steps after the first get a navigation link. AddWorkbook
 * opens the file for editing, appends each sheet through Sheet, and then saves the workbook, while
 * Inv keeps numbers culture-neutral.
 */
using System.Globalization;
using System.Net;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace B2BMiner;

public static class LeafletDocuments
{
    /// <summary>
    /// Steps are separated by blank lines and each step's Details lines are joined with newlines,
    /// so steps 1 and 2 give "1. …" then "2. …\nNavigate: url"; step 1 never gets a Navigate line.
    /// </summary>
    public static string Plain(LeafletPlan plan, string introduction) =>
        $"{plan.Name}\nPrepared {plan.Prepared.ToLocalTime():d MMM yyyy HH:mm}\n\n{introduction}\n\n{plan.Summary}\n\n{plan.Quality}\n\n" +
        string.Join("\n\n", plan.Steps.Select(s => s.Number + ". " + string.Join("\n", s.Details()) + (s.Number > 1 ? "\nNavigate: " + s.NavigateUrl : ""))) +
        "\n\nSource: Companies House. Registered offices may differ from trading premises. This is a dated copy of the observed company records.";

    public static string Html(LeafletPlan plan, string introduction)
    {
        // Every value taken from the plan goes through H, including the link href, so characters
        // such as <, & or quotes cannot break the markup.
        string H(string value) => WebUtility.HtmlEncode(value);
        var html = new StringBuilder("<!doctype html><html lang=\"en-GB\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>")
            .Append(H(plan.Name)).Append("</title></head><body style=\"margin:0;background:#f0f3f5;color:#182b36;font:16px Arial,sans-serif\"><div style=\"max-width:680px;margin:auto;padding:18px;overflow-wrap:anywhere\">")
            .Append("<h1 style=\"font-size:24px\">").Append(H(plan.Name)).Append("</h1><p>Prepared ").Append(H(plan.Prepared.ToLocalTime().ToString("d MMM yyyy HH:mm"))).Append("</p>")
            .Append("<p style=\"white-space:pre-wrap\">").Append(H(introduction)).Append("</p><p style=\"white-space:pre-wrap;line-height:1.6\">").Append(H(plan.Summary)).Append("</p><p style=\"font-size:13px;line-height:1.5\">").Append(H(plan.Quality)).Append("</p>");
        foreach (var step in plan.Steps)
        {
            html.Append("<div style=\"background:white;border:1px solid #d7e0e4;border-radius:8px;padding:16px;margin:14px 0\">")
                .Append("<h2 style=\"font-size:19px;margin:0 0 10px\">").Append(step.Number).Append(". ").Append(H(step.Action)).Append("</h2><p style=\"line-height:1.6;white-space:pre-wrap\">")
                .Append(H(string.Join("\n", step.Details()))).Append("</p>");
            if (step.Number > 1) html.Append("<p><a style=\"display:inline-block;padding:10px 0\" href=\"").Append(H(step.NavigateUrl)).Append("\">Navigate this leg</a></p>");
            html.Append("</div>");
        }
        return html.Append("<p style=\"font-size:12px;line-height:1.5\">").Append(H("Source: Companies House. Registered offices may differ from trading premises. This is a dated copy of the observed company records.")).Append("</p></div></body></html>").ToString();
    }

    public static void AddWorkbook(string path, LeafletPlan plan)
    {
        // Editing mode needs a file that already has a workbook part and a Sheets element, which
        // the null-forgiving reads assume; its stylesheet must also define the cell styles 1 and 2
        // that Sheet uses.
        using var document = SpreadsheetDocument.Open(path, true);
        var workbook = document.WorkbookPart!;
        var sheets = workbook.Workbook.GetFirstChild<Sheets>()!;
        // Each itinerary row has twelve values, matching the twelve headers and twelve widths; a
        // zero Drop leaves the leaflet-stop cell blank, and step 1 has no navigation URL.
        Sheet(workbook, sheets, "Itinerary", new[] { new[] { "Step", "ETA", "Area", "Action", "Travel", "Address", "Company numbers", "Companies", "Leg miles", "Leg minutes", "Leaflet stop", "Navigation URL" } }
            .Concat(plan.Steps.Select(s => new[] { s.Number.ToString(), s.Time, s.Area, s.Action, s.Mode, s.Place, string.Join(" / ", s.Companies.Select(c => c.Number)), s.CompanyNames, Inv(s.Miles), Inv(s.Minutes), s.Drop > 0 ? s.Drop.ToString() : "", s.Number > 1 ? s.NavigateUrl : "" })), new[] { 9d, 12, 22, 40, 16, 62, 30, 48, 15, 15, 15, 60 });
        // Prepared uses the round-trip "O" format, which keeps the full timestamp and offset
        // rather than the local display time used in text and HTML; fuel cost is fixed to two
        // decimals.
        Sheet(workbook, sheets, "Round costs and basis", new[]
        {
            new[] { "Item", "Value" },
            new[] { "Round", plan.Name }, new[] { "Prepared", plan.Prepared.ToString("O") }, new[] { "Summary", plan.Summary }, new[] { "Basis and limits", plan.Quality },
            new[] { "Style", plan.Settings.Style }, new[] { "Local mode", plan.Settings.LocalMode }, new[] { "Route ordering", plan.Settings.RouteOrder }, new[] { "Mileage saving", plan.OptimisationNote },
            new[] { "Fuel pence / driving mile (included)", Inv(plan.Settings.FuelPencePerMile) }, new[] { "Fuel cost (£)", plan.FuelCost.ToString("0.00", CultureInfo.InvariantCulture) },
            new[] { "People", plan.Settings.People.ToString() }, new[] { "Driving mph", Inv(plan.Settings.DrivingMph) }, new[] { "Local mph", Inv(plan.Settings.LocalMph) },
            new[] { "£ / person / hour", Inv(plan.Settings.CostPerPersonHour) }, new[] { "£ / vehicle mile", Inv(plan.Settings.CostPerVehicleMile) }, new[] { "Pence / leaflet", Inv(plan.Settings.LeafletPence) },
            new[] { "£ / posted letter", Inv(plan.Settings.PostalPounds) }, new[] { "Seconds / door", Inv(plan.Settings.SecondsPerDoor) }, new[] { "Extra metres / door", Inv(plan.Settings.ExtraMetresPerDoor) },
            new[] { "Companies House", "Source: Companies House. Registered offices may differ from trading premises. This is a dated copy of the observed company records." }
        }, new[] { 28d, 100 });
        workbook.Workbook.Save();
    }

    private static void Sheet(WorkbookPart workbook, Sheets sheets, string name, IEnumerable<string[]> rows, double[] widths)
    {
        var part = workbook.AddNewPart<WorksheetPart>();
        var data = new SheetData();
        uint row = 0;
        foreach (var values in rows)
        {
            var cells = new Row { RowIndex = ++row };
            int column = 0;
            foreach (var value in values)
                cells.Append(new Cell(new InlineString(new Text(value) { Space = SpaceProcessingModeValues.Preserve })) { DataType = CellValues.InlineString, StyleIndex = row == 1 ? 1U : 2U, CellReference = ((char)('A' + column++)).ToString() + row });
            if (row == 1) { cells.Height = 32; cells.CustomHeight = true; }
            data.Append(cells);
        }
        var columns = new Columns();
        for (uint i = 0; i < widths.Length; i++) columns.Append(new Column { Min = i + 1, Max = i + 1, Width = widths[i], CustomWidth = true });
        // SheetViews, Columns and SheetData are added in the child order the spreadsheet schema
        // requires; the frozen pane splits below row 1, so the header stays visible.
        part.Worksheet = new Worksheet(new SheetViews(new SheetView(new Pane { VerticalSplit = 1, TopLeftCell = "A2", State = PaneStateValues.Frozen, ActivePane = PaneValues.BottomLeft }) { WorkbookViewId = 0U }), columns, data);
        if (name == "Itinerary") part.Worksheet.Append(new AutoFilter { Reference = "A1:L" + row });
        // SheetId is one more than the number of sheets already listed: in a workbook with one
        // sheet, the itinerary gets 2 and the costs sheet 3.
        sheets.Append(new Sheet { Name = name, SheetId = (uint)(sheets.ChildElements.Count + 1), Id = workbook.GetIdOfPart(part) });
        part.Worksheet.Save();
    }

    /// <summary>
    /// Uses at most three decimals, drops trailing zeros and always uses a dot: 2.5 gives "2.5", 12
    /// gives "12", 1.23456 gives "1.235".
    /// </summary>
    internal static string Inv(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
