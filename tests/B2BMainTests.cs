/*
 * Exercises the main window's non-visual logic against a seeded example database in a per-test
 * temporary folder. It covers querying by area, words and SIC code, writing and reopening a saved
 * search file, bounded undo history, search expression parsing, and calls passed over the
 * automation channel to a registered handler. Each test builds its own state, and Dispose removes
 * the whole folder afterwards.
 */
using System.Text.Json;
using B2BMiner;
using Xunit;

namespace ProjectTests;

/// <summary>
/// B2BMiner's main-window jobs below the window: the synthetic example searched, a search saved
/// and reopened, undo history, the expression rules and the AI automation pipe.
/// </summary>
public sealed class B2BMainTests : IDisposable
{
    /// <summary>
    /// A fresh GUID-named folder for each test instance, so tests never share files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "b2b-main-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Only IOException is swallowed, so a folder still held open does not fail the test while any
    /// other error still surfaces.
    /// </summary>
    public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }

    Database Example()
    {
        // Opens a database rooted at Examples/0 and seeds example set 0 into it; the first test
        // expects that set to hold 180 rows.
        var db = new Database(Path.Combine(dir, "Examples", "0"), false);
        MainWindow.SeedExample(db, 0);
        return db;
    }

    /// <summary>
    /// A 12-mile circle around these coordinates; the area test expects 64 of the 180 seeded
    /// companies inside it, and every returned row must satisfy Contains.
    /// </summary>
    static readonly Area Barnsley = new() { Name = "Barnsley", Latitude = 53.55, Longitude = -1.48, RadiusMiles = 12 };

    [Fact]
    public void ExampleIsSearchedByAreaWordsAndSic()
    {
        var db = Example();
        MainWindow.SeedExample(db, 0); // a seeded folder is not seeded again
        Assert.Equal(180, db.Current!.Rows);
        // Query gives both a Total and the Rows themselves; the test checks the count and then
        // checks each row against the circle.
        var inArea = db.Query(new SearchSpec { Status = "Any", Areas = [Barnsley] }, 1000, default);
        Assert.Equal(64, inArea.Total);
        Assert.All(inArea.Rows, c => Assert.True(Barnsley.Contains(c.Latitude!.Value, c.Longitude!.Value)));
        // Words, SIC and area are all applied: engineering companies carry 25110, never 69201.
        var both = db.Query(new SearchSpec { Status = "Any", Words = "engineering", Sic = "25110", Areas = [Barnsley] }, 1000, default);
        // Each combined match must also appear among the area-only rows, which shows the area
        // filter still applies when words and SIC are added.
        Assert.True(both.Total > 0 && both.Rows.All(c => c.Name.Contains("Engineering") && inArea.Rows.Any(r => r.Number == c.Number)));
        // No area is set here, so a zero total shows that SIC 69201 on its own excludes every
        // engineering company.
        Assert.Equal(0, db.Query(new SearchSpec { Status = "Any", Words = "engineering", Sic = "69201" }, 1000, default).Total);
    }

    [Fact]
    public async Task SearchIsSavedReopenedAndTracked()
    {
        var db = Example();
        var spec = new SearchSpec { Status = "Any", Words = "services", Areas = [Barnsley] };
        // DataSearch is a separate copy of the spec, taken when the results were made; the
        // reopened file is expected not to ask for a refresh.
        var project = new Project { Search = spec, DataSearch = Files.Clone(spec), Data = db.Query(spec, 500, default), Notes = "call first" };
        // Saved in a folder outside the database, then registered under the test folder so that
        // RefreshPaths lists it.
        string file = Path.Combine(dir, "Elsewhere", "Barnsley services.b2bsearch");
        await MainWindow.WriteSearch(file, project);
        SavedSearches.Register(dir, file);
        var back = Files.Read(file);
        Assert.Equal(project.Data.Rows.Select(c => c.Number), back.Data.Rows.Select(c => c.Number));
        Assert.Equal(("Barnsley", "services", "call first"), (back.Search.Areas.Single().Name, back.Search.Words, back.Notes));
        Assert.False(back.ResultsNeedRefresh);
        // RefreshPaths is called once the database has a SavedLists folder.
        Directory.CreateDirectory(Path.Combine(db.Root, "SavedLists"));
        Assert.Contains(Path.GetFullPath(file), SavedSearches.RefreshPaths(dir, db.Root));
        // A cancelled save leaves the earlier file whole and no staging file behind.
        string before = File.ReadAllText(file);
        project.Notes = "changed";
        // An already-cancelled token makes WriteSearch throw before it replaces anything, and the
        // next two lines check for that.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => MainWindow.WriteSearch(file, project, new CancellationToken(true)));
        Assert.Equal(before, File.ReadAllText(file));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!));
    }

    [Fact]
    public void UndoHistoryKeepsCopiesAndItsLimits()
    {
        // Push must store copies: changing Search.Words after the last push does not alter the
        // popped state, which still reads step34.
        var history = new ProjectHistory();
        var project = new Project();
        for (int i = 0; i < 35; i++) { project.Search.Words = "step" + i; history.Push(project); }
        project.Search.Words = "edited after push";
        // 35 pushes leave 30 entries, so the five oldest were dropped.
        Assert.Equal(30, history.Count);
        Assert.Equal("step34", history.Pop().Search.Words);
        // A state that brings in a fourth distinct result set is dropped with all older ones.
        history.Clear();
        // Each push brings a new SearchResult instance, so five pushes make five distinct result
        // sets and only the newest three states survive.
        for (int i = 0; i < 5; i++) { project.Data = new SearchResult(); history.Push(project); }
        Assert.Equal(3, history.Count);
    }

    [Fact]
    public void ExpressionRules()
    {
        // Parentheses group the OR, and both a leading minus and NOT exclude; a quoted phrase is
        // matched as a whole.
        var e = new Expression("(engineering OR fabrication) -holdings NOT \"dormant company\"");
        // Fabrication meets the group with no excluded word; Holdings and the dormant phrase each
        // exclude; Services fails the group.
        Assert.True(e.Matches("Acme Fabrication Ltd"));
        Assert.False(e.Matches("Acme Engineering Holdings"));
        Assert.False(e.Matches("Fabrication Dormant Company"));
        Assert.False(e.Matches("Acme Services"));
        // An empty expression matches any text.
        Assert.True(new Expression("").Matches("anything"));
        // Matching "a" alone shows that AND binds tighter than OR, giving a OR (b AND c).
        Assert.True(new Expression("a OR b AND c").Matches("a"));
        // A dangling operator, an unclosed quote, unbalanced parentheses and a leading OR are all
        // refused when the Expression is built.
        foreach (string bad in new[] { "metal AND", "\"open", "(metal", "metal )", "OR metal" })
            Assert.Throws<ArgumentException>(() => new Expression(bad));
    }

    [Fact]
    public async Task AutomationPipeCarriesCallsAndRefusals()
    {
        string profile = Path.Combine(dir, "profile");
        var empty = JsonSerializer.SerializeToElement(new { });
        // Registers a handler for this profile for the life of the using block; b2b_inspect echoes
        // the probe flag and words, and every other name throws.
        using (var automation = new Automation(profile, (name, args, probe) => name == "b2b_inspect"
            ? Task.FromResult<object>(new { probe, words = args.GetProperty("words").GetString() })
            : throw new ArgumentException("Output path escapes the designated folder.")))
        {
            var result = await Automation.Call(profile, "b2b_inspect", JsonSerializer.SerializeToElement(new { words = "metal" }), true);
            Assert.True(result.GetProperty("probe").GetBoolean());
            Assert.Equal("metal", result.GetProperty("words").GetString());
            // The handler's ArgumentException reaches the caller as an InvalidOperationException
            // that keeps the handler's message.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Automation.Call(profile, "b2b_save", empty));
            Assert.Contains("escapes", refused.Message);
        }
        // Once the handler is disposed, nothing answers for the profile, so the same call fails.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Automation.Call(profile, "b2b_inspect", empty));
    }
}
