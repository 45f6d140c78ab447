/*
 * Tests Site Checker's engine classes against web traffic faked per request: Web maps each
 * request's URI to a response that Page builds. Snapshot lazily writes one SQLite companies table
 * on first use, and the reference, import and registry tests share it. The collection attribute
 * makes these tests run one at a time. The static constructor points the winsqlite3 import at the
 * SQLite bundled with Microsoft.Data.Sqlite, so SqliteImport and the reference tests can open
 * databases on any platform.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SharedDesktop;
using SiteChecker;
using Xunit;

namespace ProjectTests;

/// <summary>
/// Site Checker jobs through its own engine classes, with websites answered by a fake handler.
/// RegistryTests stops a worker pool 70 ms after it starts, so these run alone, after the others.
/// </summary>
[CollectionDefinition(nameof(SiteCheckerTests), DisableParallelization = true)]
[Collection(nameof(SiteCheckerTests))]
public class SiteCheckerTests
{
    /// <summary>
    /// Hands the handler only the request URI, so each test routes by host or path.
    /// </summary>
    static FakeHttp Web(Func<Uri, HttpResponseMessage> answer) => new(request => answer(request.RequestUri!));
    static HttpResponseMessage Page(string body, string type = "text/html", HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, type) };
    /// <summary>
    /// The footer carries company number 00654321, which is also in Snapshot, so checking this page
    /// can produce a number match.
    /// </summary>
    const string Printer = "<footer>Acorn Print Ltd, company number 00654321</footer><p>Commercial printing services for businesses across Leeds and Yorkshire since 1990.</p>";
    static string Folder() { var dir = Path.Combine(Path.GetTempPath(), "sitechecker-tests-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

    /// <summary>A small Companies House snapshot in B2BMiner's companies table layout.</summary>
    static readonly Lazy<string> Snapshot = new(() =>
    {
        // CompanyReference.Source is asserted to contain this file name.
        var path = Path.Combine(Folder(), "Synthetic test snapshot.sqlite");
        using var c = new SqliteConnection("Data Source=" + path + ";Pooling=False"); c.Open();
        using var create = c.CreateCommand(); create.CommandText = "CREATE TABLE companies(number TEXT PRIMARY KEY,name TEXT,status TEXT,incorporated TEXT,type TEXT,sic TEXT,address TEXT,postcode TEXT,address_key TEXT,previous TEXT)"; create.ExecuteNonQuery();
        // The rows cover a matching-rule case each: two names that differ only by LTD or LIMITED
        // with different statuses, an SC-prefixed number, an ampersand name for equivalent-name
        // matching, and a banking SIC code for the financial sector check.
        foreach (var (number, name, status, sic) in new[] { ("00123456", "NORTHSTAR PRINT LIMITED", "Active", "18129 - Printing n.e.c."), ("SC123456", "1ST CLASS PRINT LTD", "Active", ""), ("00000001", "SAME LTD", "Active", ""), ("00000002", "SAME LIMITED", "Dissolved", ""), ("00654321", "ACORN PRINT LTD", "Active", "18129 - Printing n.e.c."), ("09666509", "IMAGE & PULP LTD", "Active", ""), ("01026167", "BARCLAYS BANK PLC", "Active", "64191 - Banks") })
        {
            // Every row gets the same address and postcode, so only number, name, status and SIC
            // vary.
            using var insert = c.CreateCommand(); insert.CommandText = "INSERT INTO companies(number,name,status,sic,address,postcode) VALUES($n,$name,$s,$sic,'1 Example Street, Leeds','LS1 1AA')";
            insert.Parameters.AddWithValue("$n", number); insert.Parameters.AddWithValue("$name", name); insert.Parameters.AddWithValue("$s", status); insert.Parameters.AddWithValue("$sic", sic); insert.ExecuteNonQuery();
        }
        return path;
    });

    [Fact]
    public async Task WebsiteBatchIsCheckedAssessedAndGrouped()
    {
        // printer.example gets the Printer page and every other host a 503, so one site loads and
        // the other fails.
        using var checker = new Checker(Web(u => u.Host == "printer.example" ? Page(Printer) : Page("down", status: HttpStatusCode.ServiceUnavailable)));
        var reference = new CompanyReference(Snapshot.Value); var delivered = new List<Finding>();
        // Work may run on several pool threads at once, so it records into a concurrent bag.
        // Delivery only ever runs on the window thread, so a plain list suffices.
        using var window = new OneThread(); var workThreads = new System.Collections.Concurrent.ConcurrentBag<int>(); var deliverThreads = new List<int>();
        // Joined as MainWindow.Run joins them, on a one-thread context as the window's: check, assess, then classify on delivery.
        await window.Run(() => WorkerPool.Run(["printer.example", "https://broken.example/"], 2, () => 10, async (s, ct) => { workThreads.Add(Environment.CurrentManagedThreadId); var f = await checker.Check(s, 5, 10, ct); reference.Assess(f); workThreads.Add(Environment.CurrentManagedThreadId); return f; },
            f => { ResearchOutput.Classify(f, ResearchOutput.DefaultTerms, ResearchOutput.DefaultSics); delivered.Add(f); deliverThreads.Add(Environment.CurrentManagedThreadId); return Task.CompletedTask; }, _ => { }, default, 10));
        // No check or assessment ran on the window's thread, at its start or after its awaits.
        Assert.DoesNotContain(window.Thread.ManagedThreadId, workThreads);
        // Every delivery, and so every Classify, ran on the window's thread.
        Assert.All(deliverThreads, id => Assert.Equal(window.Thread.ManagedThreadId, id));
        var printer = delivered.Single(f => f.Input == "printer.example"); var broken = delivered.Single(f => f.Input != "printer.example");
        // The loaded printer site shows the footer number, so it goes to the research list.
        Assert.Equal(("Loaded", "00654321", "Research list"), (printer.FetchStatus, printer.Numbers, printer.OutputGroup));
        Assert.StartsWith("Number matched", printer.RegistryStatus);
        // A failed fetch is never assessed against the registry and goes to the discard group.
        Assert.Equal(("Failed", "Discard"), (broken.FetchStatus, broken.OutputGroup));
        Assert.StartsWith("Not assessed", broken.RegistryStatus);
    }

    /// <summary>A synchronization context with one thread of its own, as a window's dispatcher has.</summary>
    sealed class OneThread : SynchronizationContext, IDisposable
    {
        /// <summary>
        /// Callbacks posted from any thread queue here until the owning thread runs them, in order.
        /// </summary>
        readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> queue = [];
        public Thread Thread { get; }
        /// <summary>
        /// The thread installs this context on itself, so awaits inside posted callbacks resume
        /// here. It then blocks on the queue until CompleteAdding.
        /// </summary>
        public OneThread() { Thread = new(() => { SetSynchronizationContext(this); foreach (var (call, state) in queue.GetConsumingEnumerable()) call(state); }); Thread.Start(); }
        public override void Post(SendOrPostCallback call, object? state) => queue.Add((call, state));
        /// <summary>
        /// Runs start on the owning thread and reports its completion or exception through the
        /// returned task.
        /// </summary>
        public Task Run(Func<Task> start) { var done = new TaskCompletionSource(); Post(async _ => { try { await start(); done.SetResult(); } catch (Exception e) { done.SetException(e); } }, null); return done.Task; }
        /// <summary>
        /// Ends the consuming loop, and the thread exits once the queued callbacks have run.
        /// </summary>
        public void Dispose() => queue.CompleteAdding();
    }

    [Fact]
    public async Task PdfWhoseHelperCannotStartFailsOnlyThatSite()
    {
        // No SiteChecker.exe helper sits beside the test program.
        using var checker = new Checker(Web(_ => new(HttpStatusCode.OK) { Content = new ByteArrayContent([37, 80, 68, 70]) { Headers = { ContentType = new("application/pdf") } } }));
        // The response is a PDF by content type, which Check passes to a helper process.
        var f = await checker.Check("https://fixture.example/legal.pdf", 2, 5);
        Assert.Equal("Failed", f.FetchStatus);
        // The failure is recorded on the finding rather than thrown, so only this site fails.
        Assert.Contains("helper could not start", f.FailureReasons);
    }

    [Fact]
    public async Task CompanyNumberFindsRegistryNameAndCandidateSite()
    {
        // The search feed lists the registry page first and then a candidate website.
        const string rss = "<rss><channel><item><link>https://find-and-update.company-information.service.gov.uk/company/00654321</link></item><item><link>https://printer.example/</link></item></channel></rss>";
        using var checker = new Checker(Web(u => u.Host switch { "find-and-update.company-information.service.gov.uk" when u.AbsolutePath == "/company/00654321" => Page("<h1>ACORN PRINT LTD</h1>"), "www.bing.com" => Page(rss, "application/rss+xml"), "printer.example" => Page(Printer), _ => Page("", status: HttpStatusCode.NotFound) }));
        // "654321" is padded to eight digits, giving the registry address for 00654321.
        var (name, registry, candidates) = await checker.Lookup("654321", 10, default);
        Assert.Equal(("ACORN PRINT LTD", "https://find-and-update.company-information.service.gov.uk/company/00654321"), (name, registry));
        // The registry link is not offered as a candidate; only the other site is.
        Assert.Equal(["https://printer.example/"], candidates);
        // Checking the candidate finds the same company number on its footer.
        Assert.Contains("00654321", (await checker.Check(candidates[0], 5, 10)).Numbers.Split("; "));
    }

    [Fact]
    public async Task DiscoveryPausesOnChallengeThenResumesAndSaves()
    {
        // The first response is a traffic challenge and every later one is a results page, so the
        // run pauses once and then succeeds.
        int calls = 0;
        using var discovery = new Discovery(Web(u => Page(Interlocked.Increment(ref calls) == 1 ? "<p>Our systems have detected unusual traffic</p>" : "<a href='/url?q=https://www.printer.example/about'><h3>Printer</h3></a><a href='/url?q=https://www.yell.com/x'><h3>Directory</h3></a>")));
        // The areas are separated by a semicolon, giving two queries for "printers".
        var run = new DiscoveryRun { Queries = Discovery.Plan("printers", "Leeds; York") };
        await discovery.Run(run, () => { }, default, 0);
        // The challenge marks the only page fetched as Paused, and neither area counts as done.
        Assert.Equal(("Paused", 2), (run.Pages.Single().Status, run.RemainingAreas.Count));
        // Running the same object again resumes where it paused.
        await discovery.Run(run, () => { }, default, 0);
        var path = Path.Combine(Folder(), run.Id + ".discovery"); run.Save(path);
        var saved = DiscoveryRun.Load(path);
        // The result link loses its www prefix and path, and the directory link is dropped.
        Assert.Equal(["https://printer.example/"], saved.Websites);
        Assert.Empty(saved.RemainingAreas);
    }

    static SiteCheckerTests() =>
        // The import binds Windows' winsqlite3; here the SQLite that Microsoft.Data.Sqlite ships stands in.
        NativeLibrary.SetDllImportResolver(typeof(SqliteImport).Assembly, (name, assembly, path) => name == "winsqlite3" ? NativeLibrary.Load("e_sqlite3", assembly, path) : 0);

    [Fact]
    public void ListAndSqliteProspectsImport()
    {
        // The quoted field keeps its comma, and the header line comes back as the first row.
        Assert.Equal(["website", "printer.example", "00654321"], Csv.Read("website,name\nprinter.example,Acorn\n00654321,\"Birch, Labels\"").Select(r => r[0]));
        var path = Path.Combine(Folder(), "prospects.sqlite");
        using (var c = new SqliteConnection("Data Source=" + path + ";Pooling=False"))
        {
            c.Open(); using var fill = c.CreateCommand();
            // Record 1 has a website, record 2 has one only in the websites table, record 3 has a
            // short company number, and record 4 has an unusable website.
            fill.CommandText = "CREATE TABLE records(record_id TEXT, website TEXT, company_number TEXT, name TEXT); CREATE TABLE websites(record_id TEXT, website TEXT);" +
                "INSERT INTO records VALUES('1','www.printer.example',NULL,'Acorn'),('2',NULL,NULL,'Birch'),('3',NULL,'654321','Cedar'),('4','not a site',NULL,'Nothing'); INSERT INTO websites VALUES('2','birch.example');";
            fill.ExecuteNonQuery();
        }
        var import = SqliteImport.Read(path);
        // Sites become https URLs with a trailing slash, numbers are padded to eight digits, and
        // record 4 is left out.
        Assert.Equal(["https://www.printer.example/", "https://birch.example/", "00654321"], import.Records.Select(r => r.Input));
        // All four source rows are counted, one is rejected, and the remaining columns stay
        // available as fields.
        Assert.Equal((4, 1, "Cedar"), (import.SourceCount, import.Rejected.Count, import.Records[2].Fields["name"]));
        // A JSON file passed as a database is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SqliteImport.Read(Path.Combine(AppContext.BaseDirectory, "NoMineDomains.json")));
    }

    [Fact]
    public void ExampleResultsSaveAndOpen()
    {
        var path = Path.Combine(Folder(), "results.sitecheck");
        // One example set gives two findings, which are saved and read back as a session.
        DesktopSettings.AtomicSave(path, new Session(6, "", 5, [.. SiteChecker.Tests.Examples(1)]));
        var opened = JsonSerializer.Deserialize<Session>(File.ReadAllText(path))!;
        Assert.Equal(2, opened.Results.Count);
        // Example findings from both sets have fetch statuses beginning "Synthetic".
        Assert.All(opened.Results.Concat(SiteChecker.Tests.Examples(2)), f => Assert.StartsWith("Synthetic", f.FetchStatus));
        Assert.Equal(2, ResearchOutput.Latest(opened.Results).Count());
    }

    [Fact]
    public void LatestRowIsTheNewestInstantAcrossTheClockChange()
    {
        // When the clocks go back, 01:30 BST (00:30 UTC) comes before 01:10 GMT.
        var before = new Finding { Input = "printer.example", CheckedAt = "2026-10-25T01:30:00+01:00" }; var after = new Finding { Input = "printer.example", CheckedAt = "2026-10-25T01:10:00+00:00" };
        // Instants are compared, not clock readings: 01:30+01:00 is 00:30 UTC, and 01:10+00:00 is
        // 01:10 UTC, forty minutes later.
        Assert.Same(after, ResearchOutput.Latest([before, after]).Single());
    }

    [Fact]
    public void CompaniesHouseBrowserResultsImportAndExport()
    {
        // The self-test writes PASS.txt and the fixture.json that the store below reads.
        var folder = Folder(); CHMasterTests.Run(folder);
        Assert.True(File.Exists(Path.Combine(folder, "PASS.txt")));
        // As --test-ch-snapshot does it, into a fresh folder.
        var preview = Folder(); var master = new CHMasterStore(preview, Path.Combine(folder, "fixture.json"));
        // The preview export writes a CSV beside the JSON, and it mentions No Mine.
        master.ExportFiles(Path.Combine(preview, "snapshot-mining-preview.json"));
        Assert.Contains("https://printer.example/", master.Mining.Pending);
        // An excluded host never reaches the pending queue.
        Assert.DoesNotContain(master.Mining.Pending, s => s.Contains("creditsafe"));
        Assert.Contains("No Mine", File.ReadAllText(Path.Combine(preview, "snapshot-mining-preview.csv")));
    }

    [Fact]
    public void MiningQueueSelfTestPasses() => MiningTests.Run();

    [Fact]
    public async Task CompanyReferenceRulesHold()
    {
        // Points RegistryTests at the synthetic snapshot through the environment variable before
        // it runs.
        Environment.SetEnvironmentVariable("SITECHECKER_REFERENCE_TESTS", Snapshot.Value);
        await RegistryTests.Run();
        var reference = new CompanyReference(Snapshot.Value);
        Assert.Contains("Synthetic test snapshot", reference.Source);
        // "image and pulp ltd" matches IMAGE & PULP LTD through the equivalent-name rule, not an
        // exact match.
        var f = new Finding { Names = "image and pulp ltd" }; reference.Assess(f);
        Assert.StartsWith("Name matched", f.RegistryStatus); Assert.Contains("equivalent", f.RegistryMatches);
        // The number belongs to the row with a banking SIC code, so its match is assessed as
        // financial.
        f = new Finding { Numbers = "01026167" }; reference.Assess(f);
        Assert.StartsWith("Financial", ResearchOutput.Matches(f).Single().SectorAssessment);
        // "&" and "and", "LIMITED" and "LTD", and case and full stops all give the same key.
        Assert.Equal(CompanyReference.EquivalentNameKey("Example & Co Limited"), CompanyReference.EquivalentNameKey("EXAMPLE AND CO. LTD"));
        // A file that is not a SQLite snapshot cannot be opened as a reference.
        Assert.ThrowsAny<Exception>(() => new CompanyReference(Path.Combine(AppContext.BaseDirectory, "NoMineDomains.json")));
    }

    [Fact]
    public void SiteKeysMergeVariants()
    {
        // The key drops the scheme, www prefix, path and case, leaving the bare host.
        Assert.Equal("site:printer.example", SiteQueue.Key("http://WWW.Printer.example/contact"));
        // Numbers are keyed after padding to eight digits.
        Assert.Equal("company:00654321", SiteQueue.Key("654321"));
        // One entry remains per key: the www and https forms of the site collapse, and so do the
        // short and padded numbers.
        Assert.Equal(["https://printer.example", "654321"], SiteQueue.Unique(["www.printer.example", "https://printer.example", "654321", "00654321"]));
    }

    [Fact]
    public void ExtractionAndGroupingSelfTestsPass()
    {
        // The built-in self-tests throw on their first failed rule.
        IdentityRuleTests.Run(); ContextPrecedenceTests.Run(); ResearchOutputTests.Run(); BrowserMiningTests.Run();
    }

    [Fact]
    public Task WorkerPoolCpuGateAndTimingSelfTestPasses() => ConcurrencyTests.Run();
}
