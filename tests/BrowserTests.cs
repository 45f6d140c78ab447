/*
 * Drives the browser helper against a local HTTP listener to test two flows. In the first, a
 * discovery plan of search queries per area yields collected websites that come back as the latest
 * run. In the second, a mining run's fetched pages become findings and a comparison CSV.
 * BrowserBridge and BrowserMiningBroker write plans under a profile folder, the helper works
 * through them, and the tests read back what was recorded. Each test uses its own temporary
 * folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BrowserHelperStub;
using SiteChecker;
using Xunit;

namespace ProjectTests;

/// <summary>Site Checker's two Chrome hand-offs, run through the browser-helper stand-in against a local HTTP listener.</summary>
public class BrowserTests
{
    static string Folder() => Directory.CreateTempSubdirectory("browser-tests-").FullName;

    /// <summary>Answers every host on a free local port; the helper's base address points there and the Host header names the site.</summary>
    static (HttpListener, Uri) Serve(Func<HttpListenerRequest, string?> page)
    {
        // Binding to port 0 lets the OS pick a free port, which is read and then released so
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        // The + wildcard prefix accepts any Host header, so one listener answers for every site
        // name.
        var listener = new HttpListener(); listener.Prefixes.Add($"http://+:{port}/"); listener.Start();
        // The loop serves requests until GetContextAsync throws, which happens once the listener
        // is disposed; a null page is sent as a 404.
        _ = Task.Run(async () => { while (true) { HttpListenerContext c; try { c = await listener.GetContextAsync(); } catch { return; } var html = page(c.Request); c.Response.StatusCode = html == null ? 404 : 200; var bytes = Encoding.UTF8.GetBytes(html ?? "Not found"); await c.Response.OutputStream.WriteAsync(bytes); c.Response.Close(); } });
        return (listener, new Uri($"http://localhost:{port}/"));
    }

    [Fact]
    public async Task ChromeDiscoveryPlanComesBackAsTheLatestRun()
    {
        var profile = Folder();
        // Two areas on separate lines give two queries; with 2 as the last argument the run ends
        // with four completed pages, two per area.
        BrowserBridge.Prepare(profile, Discovery.Plan("printers", "Leeds\nWakefield"), 2);
        // Page one of each query links a printer, a directory (excluded by Parse) and the next page; page two one more printer.
        var (server, address) = Serve(r => { var area = r.QueryString["q"]!.Split(' ')[1].ToLowerInvariant();
            return r.QueryString["start"] == "0" ? $"<a href=\"https://{area}-print.example/\"><h3>{area} Print</h3></a><a href=\"/url?q=https://www.yell.com/x\"><h3>Yell</h3></a><a href=\"/search?q=x&amp;start=10\">Next</a>" : $"<a href=\"https://www.{area}-litho.example/about\"><h3>{area} Litho</h3></a>"; });
        // Disposing the server after Discover ends its serving loop.
        using (server) using (var helper = new BrowserHelper(address)) await helper.Discover(profile);
        var run = BrowserBridge.Latest(profile);
        Assert.True(run.BrowserCollected);
        // The order follows the plan, each area's first-page site before its second-page site, and
        // the directory link is absent.
        Assert.Equal(["https://leeds-print.example/", "https://leeds-litho.example/", "https://wakefield-print.example/", "https://wakefield-litho.example/"], run.Websites);
        Assert.Equal(4, run.Pages.Count(p => p.Status == "Completed"));
        Assert.Empty(run.RemainingAreas);
    }

    [Fact]
    public void BridgeRefusesBadPlansAndRunReferences()
    {
        var profile = Folder();
        Assert.Throws<ArgumentException>(() => BrowserBridge.Prepare(profile, [], 1));
        // An empty plan and a count of 11 are both refused.
        Assert.Throws<ArgumentException>(() => BrowserBridge.Prepare(profile, Discovery.Plan("printers", "Leeds"), 11));
        BrowserBridge.Prepare(profile, Discovery.Plan("printers", "Leeds"), 1);
        // Points the latest-run marker outside the bridge folder, and Latest must refuse it as bad
        // data.
        File.WriteAllText(Path.Combine(profile, "BrowserBridge", "latest-run.txt"), "../../elsewhere");
        Assert.Throws<InvalidDataException>(() => BrowserBridge.Latest(profile));
    }

    [Fact]
    public async Task ChromeMiningRunIsServedAndItsEvidenceImported()
    {
        var broker = new BrowserMiningBroker(Folder());
        // Two jobs: one site with pages, and one host that the listener answers only with 404.
        var plan = new BrowserMiningPlan { MasterId = Guid.NewGuid().ToString("N"), Connection = "VPN ON", NoMine = ["creditsafe.com"], Jobs = [new() { Url = "http://alba-print.example/" }, new() { Url = "http://gone-print.example/" }] };
        broker.Prepare(plan);
        // Routes by Host header and path; the gallery page and every other request get null, which
        // is sent as a 404.
        var (server, address) = Serve(r => (r.UserHostName, r.Url!.AbsolutePath) switch {
            ("alba-print.example", "/") => "<title>Alba Print</title><a href=\"/contact-us\">Contact</a><a href=\"/gallery\">Gallery</a>",
            ("alba-print.example", "/contact-us") => "<footer>Alba Print Limited. Company number 00123456</footer>",
            _ => null });
        // Mine returns 2, one per job, and both jobs are marked done even though one of them
        // fails.
        using (server) using (var helper = new BrowserHelper(address)) Assert.Equal(2, await helper.Mine(broker));
        Assert.All(broker.Current()!.Jobs, j => Assert.True(j.Done));
        var results = broker.Results(plan).ToDictionary(r => r.Input);
        var alba = results["http://alba-print.example/"];
        // The home and contact pages loaded; the gallery answered 404 and is not counted among the
        // pages.
        Assert.Equal(("Loaded", 2, "Failed"), (alba.Outcome, alba.Pages.Count, results["http://gone-print.example/"].Outcome));
        // As MainWindow.ImportBrowserEvidence takes them: the pages through Checker.Analyse, then the comparison CSV.
        var finding = new Finding();
        Checker.Analyse(finding, alba.Pages.Select(p => new Page(new Uri(p.Url), p.Html)).ToList());
        Assert.Contains("00123456", finding.Numbers);
        // Write puts comparison.csv in the plan's run folder, and each row starts with the quoted
        // input URL, the plan's Connection label and the outcome.
        BrowserComparison.Write(broker, plan);
        var csv = File.ReadAllLines(Path.Combine(broker.RunFolder(plan.Id), "comparison.csv"));
        Assert.Contains(csv, line => line.StartsWith("\"http://alba-print.example/\",\"VPN ON\",\"Loaded\""));
        Assert.Contains(csv, line => line.StartsWith("\"http://gone-print.example/\",\"VPN ON\",\"Failed\""));
    }
}
