/*
 * Exercises downloading, locating, exporting and document writing against fake web answers. Each
 * test points the static Sources.Http at a FakeHttp through Serve, then asserts both on what the
 * code returns and on the "METHOD URL BODY" lines that the fake recorded. A later Serve call
 * replaces the earlier one, so requests after it go to the new fake only. Installed builds a real
 * Database from a small generated CSV in a fresh temporary folder, and Row builds Company records
 * directly for the export tests.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using B2BMiner;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;
namespace ProjectTests;

// B2BMiner data sources, exports and documents (001_B2BMiner: Sources, Exports, AreaPostcodes,
// TileCache, CompanyListDocuments, Verification). Sources.Http is one shared client, so the tests
// that replace it run in this one class, one after another.
public class B2BDataTests
{
    /// <summary>
    /// The fake is returned so that the test can read its Requests list after the calls under test.
    /// </summary>
    static FakeHttp Serve(Func<HttpRequestMessage, HttpResponseMessage> answer) { var fake = new FakeHttp(answer); Sources.Http = new HttpClient(fake); return fake; }
    static HttpResponseMessage Text(string body, HttpStatusCode status = HttpStatusCode.OK) => new(status) { Content = new StringContent(body, Encoding.UTF8) };
    static string Temp() => Directory.CreateTempSubdirectory("b2bdata-").FullName;
    /// <summary>
    /// The generated rows in Installed and the zipped release both follow this column order.
    /// </summary>
    const string Header = "CompanyNumber,CompanyName,CompanyStatus,IncorporationDate,RegAddress.AddressLine1,RegAddress.PostCode\n";
    /// <summary>
    /// Writes one company per postcode, numbered from 1, and imports it as snapshot 2026-10-01. For
    /// example, ("ZZ01 1AA", "ZZ02 1AA") gives 00000001 "Example 0" and 00000002 "Example 1", both
    /// incorporated "01/02/2020".
    /// </summary>
    static Database Installed(string root, params string[] postcodes)
    {
        var csv = Path.Combine(root, "companies.csv");
        File.WriteAllText(csv, Header + string.Concat(postcodes.Select((p, i) => $"{i + 1:00000000},Example {i},Active,01/02/2020,{i + 1} Road,{p}\n")));
        var db = new Database(Path.Combine(root, "Data")); db.Import(csv, "2026-10-01", new Progress<Work>(), CancellationToken.None); return db;
    }
    /// <summary>
    /// A null latitude also nulls the longitude, which makes the row unlocated. Otherwise the
    /// longitude is fixed at -1.5, which the export assertions rely on.
    /// </summary>
    static Company Row(string number, string name, double? latitude) => new() { Number = number, Name = name, Status = "Active", Incorporated = "2020-02-01", Address = "1 Road, S63 0QZ", Postcode = "S630QZ", Latitude = latitude, Longitude = latitude is null ? null : -1.5, AddressCount = 2, Snapshot = "2026-10-01" };

    [Fact]
    public async Task MonthlyReleaseIsFoundDownloadedAndInstalled()
    {
        // The archive is opened with leaveOpen set to true, so the stream stays readable after the
        // archive is disposed and written out. Its two rows use two date forms, "01/02/2020" and
        // "2021-03-04".
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry("BasicCompanyData-2026-11-01-part1_1.csv").Open()))
            writer.Write(Header + "00000001,First Ltd,Active,01/02/2020,1 Road,S63 0QZ\nSC000002,Second Ltd,Active,2021-03-04,2 Road,S63 0QY\n");
        // Captured by the fake below, so setting it later makes the announced Content-Length 100
        // bytes longer than the body actually sent.
        var short_ = false;
        // Listing requests ending in .html get a page with two dated links, and every other
        // request gets the zip bytes.
        var fake = Serve(q => q.RequestUri!.AbsolutePath.EndsWith(".html")
            ? Text("<a href=\"BasicCompanyDataAsOneFile-2026-10-01.zip\">Oct</a> <a href=\"BasicCompanyDataAsOneFile-2026-11-01.zip\">Nov</a>")
            : new(HttpStatusCode.OK) { Content = new ByteArrayContent(zip.ToArray()) { Headers = { ContentLength = zip.Length + (short_ ? 100 : 0) } } });
        var release = await Sources.Latest();
        // Of the two linked dates, the later one (2026-11-01) is chosen, and the relative link is
        // turned into an absolute download URL.
        Assert.Equal(new Release("2026-11-01", "https://download.companieshouse.gov.uk/BasicCompanyDataAsOneFile-2026-11-01.zip"), release);
        var db = new Database(Path.Combine(Temp(), "Data"));
        var path = await Sources.Download(release, db.Root, new Progress<Work>(), CancellationToken.None);
        Assert.Equal(2, db.Import(path, release.Date, new Progress<Work>(), CancellationToken.None).Rows);
        Assert.Equal("2026-11-01", db.Current!.Date);
        // A body shorter than its announced length is never moved into place.
        File.Delete(path); short_ = true;
        await Assert.ThrowsAsync<IOException>(() => Sources.Download(release, db.Root, new Progress<Work>(), CancellationToken.None));
        Assert.False(File.Exists(path));
        // A listing without a dated one-file link gives no release at all.
        Serve(_ => Text("<a href=\"BasicCompanyData-part1.zip\">part</a>"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Sources.Latest());
        // A PC on the Thai Buddhist calendar still stores Gregorian incorporation dates.
        var culture = CultureInfo.CurrentCulture; CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        // Restoring the culture in finally keeps the Thai calendar from leaking into later tests
        // on the same thread.
        try { Assert.Equal("2020-02-01", Installed(Temp(), "S63 0QZ").Query(new SearchSpec { Status = "Any" }, 10, CancellationToken.None).Rows[0].Incorporated); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task PostcodesAreLocatedAndPositionsCached()
    {
        // Single GET lookups find only S630QZ and answer 404 for anything else. The bulk POST
        // answer locates ZZ011AA, and ZZ021AA comes back with a null result.
        var fake = Serve(q => q.Method == HttpMethod.Get
            ? q.RequestUri!.AbsolutePath.EndsWith("/S630QZ") ? Text("{\"status\":200,\"result\":{\"postcode\":\"S63 0QZ\",\"latitude\":53.54,\"longitude\":-1.32}}") : Text("{\"status\":404,\"error\":\"Postcode not found\"}", HttpStatusCode.NotFound)
            : Text("{\"status\":200,\"result\":[{\"query\":\"ZZ011AA\",\"result\":{\"latitude\":53.4,\"longitude\":-1.5}},{\"query\":\"ZZ021AA\",\"result\":null}]}"));
        // Lower-case input with a space still matches the lookup path, which expects the postcode
        // upper-cased and without the space.
        Assert.Equal((53.54, -1.32), await Sources.Locate("s63 0qz"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Sources.Locate("ZZ99 9ZZ"));
        var db = Installed(Temp(), "ZZ01 1AA", "ZZ02 1AA", "BT1 1AA");
        // The 5-mile circle is centred exactly on the position that the bulk answer gives ZZ01
        // 1AA.
        var search = new SearchSpec { Areas = [new Area { Latitude = 53.4, Longitude = -1.5, RadiusMiles = 5 }] };
        // Only one postcode gains a position: ZZ021AA stays unknown, and the BT postcode is never
        // sent.
        Assert.Equal(1, await Sources.PositionCandidates(db, search, new Progress<Work>(), CancellationToken.None));
        // One bulk request, without the Northern Ireland postcode.
        Assert.Matches("^POST https://api.postcodes.io/postcodes .*ZZ011AA.*ZZ021AA", fake.Requests[^1]);
        Assert.DoesNotContain("BT11AA", fake.Requests[^1]);
        Assert.Equal(["00000001"], db.Query(search, 100).Rows.Select(r => r.Number));
        // The located postcode is in geo and the unknown one in lookup_failures, so neither is asked again.
        var requests = fake.Requests.Count;
        Assert.Equal(0, await Sources.PositionCandidates(db, search, new Progress<Work>(), CancellationToken.None));
        Assert.Equal(requests, fake.Requests.Count);
    }

    [Fact]
    public async Task OnsPagesLoadIntoGeoAndCoverageIsReused()
    {
        // Count-only queries get 3. Page queries get three features, and the third of them has
        // null coordinates.
        var fake = Serve(q => Text(q.RequestUri!.Query.Contains("returnCountOnly") ? "{\"count\":3}"
            : "{\"features\":[{\"attributes\":{\"PCDS\":\"S63 0QZ\",\"LAT\":53.54,\"LONG\":-1.32}},{\"attributes\":{\"PCDS\":\"S63 0QY\",\"LAT\":53.55,\"LONG\":-1.33}},{\"attributes\":{\"PCDS\":\"S63 9ZZ\",\"LAT\":null,\"LONG\":null}}]}"));
        var db = new Database(Temp());
        var area = new Area { Name = "S63", Latitude = 53.54, Longitude = -1.32, RadiusMiles = 1 };
        // Two postcodes load because the feature with null latitude and longitude is dropped.
        Assert.Equal(2, await AreaPostcodes.Load(db, [area], new Progress<Work>()));
        Assert.StartsWith("https://services1.arcgis.com/", fake.Requests[0].Split(' ')[1]);
        // Postcodes are stored without spaces, and S63 9ZZ is absent.
        using (var c = db.Cache()) using (var q = c.CreateCommand()) { q.CommandText = "SELECT group_concat(postcode) FROM geo"; Assert.Equal("S630QY,S630QZ", q.ExecuteScalar()); }
        Assert.True(AreaPostcodes.Covered(db, [area]));
        Assert.Equal(0, await AreaPostcodes.Load(db, [area], new Progress<Work>()));
        // The two recorded requests are the count and the page from the first load, so the covered
        // reload sent nothing.
        Assert.Equal(2, fake.Requests.Count);
        // An error object in an HTTP 200 answer fails the load.
        Serve(_ => Text("{\"error\":{\"code\":400}}"));
        // This area lies elsewhere, so it is not covered and the load must reach the fake.
        await Assert.ThrowsAsync<IOException>(() => AreaPostcodes.Load(db, [new Area { Latitude = 52, Longitude = -1 }], new Progress<Work>()));
    }

    [Fact]
    public async Task TileIsFetchedOnceThenServedFromCache()
    {
        // Arbitrary bytes served as the tile body and compared byte for byte on both reads.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2];
        var fake = Serve(_ => new(HttpStatusCode.OK) { Content = new ByteArrayContent(png) });
        var tiles = new TileCache(Temp());
        Assert.Equal(png, await tiles.Get(false, 3, 4, 5, CancellationToken.None));
        Assert.Equal(png, await tiles.Get(false, 3, 4, 5, CancellationToken.None));
        // The single recorded request shows that the second Get came from the cache. The arguments
        // 3, 4, 5 appear in the URL path in that order.
        Assert.Equal(["GET https://tile.openstreetmap.org/3/4/5.png"], fake.Requests);
    }

    [Fact]
    public void CompaniesExportAsCsvXlsxAndFeed()
    {
        var dir = Temp();
        // The first name starts with "=" to test formula neutralising. The second name holds
        // quotes to test CSV quoting.
        Company[] rows = [Row("00000001", "=HYPERLINK(\"x\")", 53.5), Row("00000002", "Plain \"Quoted\" Ltd", null)];
        Exports.Csv(Path.Combine(dir, "c.csv"), rows);
        var csv = SiteChecker.Csv.Read(File.ReadAllText(Path.Combine(dir, "c.csv")));
        // Three records means a header plus two rows. The formula gains a leading apostrophe.
        // Column index 11 holds the longitude: -1.5 for the located row, and empty for the
        // unlocated one.
        Assert.Equal((3, "Company number", "'=HYPERLINK(\"x\")", "-1.5", ""), (csv.Count, csv[0][0], csv[1][1], csv[1][11], csv[2][11]));
        Exports.Xlsx(Path.Combine(dir, "c.xlsx"), rows);
        using (var book = SpreadsheetDocument.Open(Path.Combine(dir, "c.xlsx"), false))
        {
            Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(book));
            var cells = book.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<Cell>().ToDictionary(c => c.CellReference!.Value!);
            // A2 keeps the company number's leading zeros as text. K2 holds the latitude 53.5 as a
            // numeric cell.
            Assert.Equal(("00000001", "Plain \"Quoted\" Ltd", "53.5", CellValues.Number), (cells["A2"].InnerText, cells["B3"].InnerText, cells["K2"].InnerText, cells["K2"].DataType!.Value));
        }
        var search = new SearchSpec { Areas = [new Area()] };
        // DataSearch starts as a clone of Search, so the data matches the current search until
        // Search is edited.
        var project = new Project { Search = search, DataSearch = Files.Clone(search), Data = new SearchResult { Rows = [.. rows], Total = 2, Snapshot = "2026-10-01" } };
        // Writes the feed afresh each time, checks that both companies are listed, and returns the
        // completeSelection flag.
        bool Complete() { Exports.Feed(Path.Combine(dir, "f.json"), project); using var feed = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "f.json"))); Assert.Equal(2, feed.RootElement.GetProperty("companies").GetArrayLength()); return feed.RootElement.GetProperty("completeSelection").GetBoolean(); }
        Assert.True(Complete());
        // Each line undoes the previous change, so every false result comes from exactly one
        // cause: unlocated rows, truncation, or a search edited since the data was taken.
        project.Data.Unlocated = 1; Assert.False(Complete());
        project.Data.Unlocated = 0; project.Data.Truncated = true; Assert.False(Complete());
        project.Data.Truncated = false; project.Search.Words = "changed"; Assert.False(Complete());
    }

    [Fact]
    public async Task CompanyListDocumentsAreWrittenAndOpen()
    {
        var dir = Temp();
        // The title and message contain "<", ">" and "&" so that escaping in each format can be
        // checked.
        var list = new CompanyList("Engineering <S63>", DateTimeOffset.UtcNow, "2026-10-01", [Row("00000001", "Alpha & Sons Ltd", 53.5), Row("00000002", "Beta Ltd", null)]);
        var files = CompanyListDocuments.Create(dir, list, "Hello <team>", ["HTML", "PDF", "DOCX", "XLSX"]);
        // The files come back in the order the formats were requested.
        Assert.Equal(["html", "pdf", "docx", "xlsx"], files.Select(f => Path.GetExtension(f)[1..]));
        var html = File.ReadAllText(files[0]);
        Assert.Contains("<h1 style=\"font-size:24px\">Engineering &lt;S63&gt;</h1>", html);
        Assert.Contains("Alpha &amp; Sons Ltd", html); Assert.Contains("Hello &lt;team&gt;", html);
        // The unlocated company still gets its register link.
        Assert.Contains("href=\"https://find-and-update.company-information.service.gov.uk/company/00000002\"", html);
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(files[1])) Assert.Contains("Beta Ltd", string.Concat(pdf.GetPages().Select(p => p.Text)));
        using (var docx = WordprocessingDocument.Open(files[2], false)) Assert.Contains("Alpha & Sons Ltd", docx.MainDocumentPart!.Document!.InnerText);
        // A leaflet round adds its two sheets to the company sheet, on the same cell formats.
        var round = (await LeafletPlanner.Calculate(LeafletExamples.Create(true), null, CancellationToken.None)).AsCompanyList();
        // With the formats in this order, xlsx[0] is the workbook and xlsx[1] is the HTML page.
        var xlsx = CompanyListDocuments.Create(Path.Combine(dir, "round"), round, "", ["XLSX", "HTML"]);
        using var book = SpreadsheetDocument.Open(xlsx[0], false);
        Assert.Equal(["Companies", "Itinerary", "Round costs and basis"], book.WorkbookPart!.Workbook.Sheets!.Elements<Sheet>().Select(s => s.Name!.Value!));
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(book));
        Assert.Contains("Navigate this leg", File.ReadAllText(xlsx[1]));
    }

    [Fact]
    public void CoreSelfCheckPasses()
    {
        var root = Temp();
        var result = Verification.Core(root);
        // On failure, the contents of core-failed.json become the assertion message, so the
        // failing check is shown in the test output.
        Assert.True(result == 0, File.Exists(Path.Combine(root, "core-failed.json")) ? File.ReadAllText(Path.Combine(root, "core-failed.json")) : "");
        using var pass = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "core-pass.json")));
        Assert.Contains(pass.RootElement.GetProperty("checks").EnumerateArray(), c => c.GetString() == "Oval search selects exactly the companies inside");
    }
}
