/*
 * Tests leaflet round planning on example rounds. The cases are a plan built from straight-line
 * distances, the same plan routed through a local routing engine for an installed road dataset, a
 * round saved and reopened, the workbook sheets added to an existing file, and refusal of a road
 * pack that does not match. All tests share one collection with parallel runs turned off, because
 * the offline test changes an environment variable for the whole process.
 */
using System.Text.Json;
using B2BMiner;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;
namespace ProjectTests;

// Leaflet rounds and the offline road data (001_B2BMiner: Leaflet*.cs, RoadPack*.cs). The offline
// test points LocalApplicationData (on Linux, XDG_DATA_HOME) at a temporary folder, so these tests
// run apart from all others.
[CollectionDefinition("Leaflet rounds", DisableParallelization = true)]
public class LeafletCollection;

[Collection("Leaflet rounds")]
public class LeafletTests
{
    static string Temp() => Directory.CreateTempSubdirectory("leaflet-").FullName;

    [Theory]
    [InlineData(true, 35)]   // driver and dropper: base, 3 × (meeting point, 9 doors, back to vehicle), return
    [InlineData(false, 29)]  // person only: base, 27 doors, return
    public async Task ExampleRoundInStraightLines(bool driver, int steps)
    {
        var round = LeafletExamples.Create(driver);
        // Adding a lower-cased copy of an existing target returns 0, so numbers match regardless
        // of case and the duplicate is ignored.
        Assert.Equal(0, LeafletPlanner.Add(round, [new Company { Number = round.Targets[0].Number.ToLowerInvariant() }], "Again"));
        var plan = await LeafletPlanner.Calculate(round, null, CancellationToken.None);
        // The example has 30 companies and 27 doors in 3 areas.
        Assert.Equal((30, 27, 3, steps), (plan.Companies, plan.Doors, plan.Areas, plan.Steps.Count));
        Assert.Equal("Straight-line planning estimate", plan.Basis);
        // Drop numbers run from 1 to 27 in step order, one for each door.
        Assert.Equal(Enumerable.Range(1, 27), plan.Steps.Where(s => s.Drop > 0).Select(s => s.Drop));
        // Each leg is the straight line from the previous stop plus 40 m at a door.
        for (int i = 1; i < plan.Steps.Count; i++)
            Assert.Equal(Geo.Miles(plan.Steps[i - 1].Point.Latitude, plan.Steps[i - 1].Point.Longitude, plan.Steps[i].Point.Latitude, plan.Steps[i].Point.Longitude) + (plan.Steps[i].Drop > 0 ? 40 / 1609.344 : 0), plan.Steps[i].Miles, 9);
        // The ordered route is never longer than the starting order, within a small floating-point
        // allowance.
        Assert.True(plan.DrivingMiles + plan.LocalMiles <= plan.StartingDrivingMiles + plan.StartingLocalMiles + 1e-7);
        Assert.Equal((1.35m, 30m), (plan.LeafletCost, plan.PostalCost));
        // The total adds only the leaflet cost to vehicle and labour, not the postal figure.
        Assert.Equal(plan.VehicleCost + plan.LabourCost + 1.35m, plan.Total);
        // Labour is hours × people × 12, rounded to pence with halves away from zero; a driver
        // makes it two people.
        Assert.Equal(Math.Round((decimal)(plan.Hours * (driver ? 2 : 1) * 12), 2, MidpointRounding.AwayFromZero), plan.LabourCost);
        Assert.Equal(("Return to base", "S1 2HE"), (plan.Steps[^1].Action, plan.Steps[^1].Place));
        // The first leg's navigation link uses driving when there is a driver and bicycling
        // otherwise.
        Assert.EndsWith("&travelmode=" + (driver ? "driving" : "bicycling"), plan.Steps[1].NavigateUrl);
    }

    [Fact]
    public async Task OfflineRoundRoutesThroughTheEngine()
    {
        // Elsewhere XDG_DATA_HOME does not move LocalApplicationData, and the test would replace the user's road manifest.
        if (!OperatingSystem.IsLinux()) return;
        // An unset variable is recorded as empty and restored as unset in the finally.
        string home = Temp(), dataset = Path.Combine(home, "dataset"), before = Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? "";
        Directory.CreateDirectory(Path.Combine(dataset, "graph"));
        File.WriteAllText(Path.Combine(dataset, "validated.json"), "{}");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            // A minimal dataset folder with a graph folder and validated.json; the manifest names
            // it along with the engine version and import time the engine must report.
            Files.Write(RoadDataPack.OwnManifest, new RoadInstallation { Directory = dataset, EngineVersion = "11.1", GraphImportDate = "2026-11-20T10:00:00Z", SourceDate = "2026-11-19" });
            var round = LeafletExamples.Create(true);
            round.Settings.OfflineRoads = true;
            var straight = await LeafletPlanner.Calculate(LeafletExamples.Create(true), null, CancellationToken.None);
            // This engine reports the same version and import time as the manifest, so it is
            // accepted.
            var engine = await Stubs.RoutingEngine.Start("11.1", "2026-11-20T10:00:00Z");
            LeafletPlan plan;
            try { plan = await LeafletPlanner.Calculate(round, null, CancellationToken.None); }
            finally { await engine.StopAsync(); }
            Assert.Equal("Installed offline UK mapped distances · OSM source 2026-11-19 · GraphHopper 11.1", plan.Basis);
            // Total miles agree with the straight-line plan to 6 decimal places.
            Assert.Equal(straight.DrivingMiles + straight.LocalMiles, plan.DrivingMiles + plan.LocalMiles, 6);
            Assert.Contains("OpenStreetMap", plan.Quality);
            // An engine serving another graph on the port is refused.
            engine = await Stubs.RoutingEngine.Start("11.1", "2025-01-01T00:00:00Z");
            try { Assert.StartsWith("Another road dataset", (await Assert.ThrowsAsync<IOException>(() => LeafletPlanner.Calculate(round, null, CancellationToken.None))).Message); }
            finally { await engine.StopAsync(); }
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", before.Length == 0 ? null : before); }
    }

    [Fact]
    public async Task SavedRoundReopensAndIsValidated()
    {
        var round = LeafletExamples.Create(false);
        round.Plan = await LeafletPlanner.Calculate(round, null, CancellationToken.None);
        string file = Path.Combine(Temp(), "round.leafletround");
        Files.Write(file, round);
        // Read back with the same JSON options used to write it, then validated.
        var reopened = JsonSerializer.Deserialize<LeafletRound>(File.ReadAllText(file), Files.Json)!;
        reopened.Validate();
        Assert.Equal(round.Targets.Select(t => (t.Number, t.Area, t.Company.Latitude)), reopened.Targets.Select(t => (t.Number, t.Area, t.Company.Latitude)));
        Assert.Equal(("Cycling", 10d, 27), (reopened.Settings.LocalMode, reopened.Settings.LocalMph, reopened.Plan!.Doors));
        // Giving the second target the first target's number makes Validate throw.
        reopened.Targets[1].Company.Number = reopened.Targets[0].Number;
        Assert.Throws<ArgumentException>(reopened.Validate);
    }

    [Fact]
    public async Task WorkbookGetsItineraryAndCostSheets()
    {
        var plan = await LeafletPlanner.Calculate(LeafletExamples.Create(true), null, CancellationToken.None);
        string file = Path.Combine(Temp(), "Leaflet round.xlsx");
        using (var created = SpreadsheetDocument.Create(file, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
        {
            var part = created.AddWorkbookPart();
            part.Workbook = new Workbook(new Sheets());
            // The file is created with an empty sheet list and a minimal stylesheet, then closed
            // before AddWorkbook opens it.
            part.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(new Fonts(new Font()), new Fills(new Fill()), new Borders(new Border()), new CellFormats(new CellFormat(), new CellFormat(), new CellFormat()));
        }
        LeafletDocuments.AddWorkbook(file, plan);
        using var document = SpreadsheetDocument.Open(file, false);
        var sheets = document.WorkbookPart!.Workbook.Sheets!.Elements<Sheet>().ToList();
        Assert.Equal([("Itinerary", 1u), ("Round costs and basis", 2u)], sheets.Select(s => (s.Name!.Value!, s.SheetId!.Value)));
        var itinerary = ((WorksheetPart)document.WorkbookPart.GetPartById(sheets[0].Id!)).Worksheet;
        // 36 rows are one header plus the 35 steps of the driver round, and the autofilter spans
        // all 12 columns of them.
        Assert.Equal(36, itinerary.Descendants<Row>().Count());
        Assert.Equal("A1:L36", itinerary.GetFirstChild<AutoFilter>()!.Reference!.Value);
        Assert.Equal("Step", itinerary.Descendants<Cell>().First().InnerText);
        // The whole package must pass Open XML validation with no errors.
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(document));
    }

    [Fact]
    public void RoadPackNotMatchingThePinIsRefused()
    {
        string pack = Temp();
        // A manifest with only Version 1 set does not match the pinned pack, so Inspect refuses it
        // with an IOException.
        File.WriteAllText(Path.Combine(pack, "roadpack.json"), JsonSerializer.Serialize(new RoadPackManifest { Version = 1 }));
        Assert.StartsWith("This is not the verified UK road pack", Assert.Throws<IOException>(() => RoadDataPack.Inspect(pack)).Message);
    }
}
