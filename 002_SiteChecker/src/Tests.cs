/*
 * Holds the in-app self-tests, the offline example rows and the record for a single-page
 * connection test. Tests.Run runs each engine suite in sequence. ConcurrencyTests drives a Checker
 * against an in-memory HttpMessageHandler that delays response headers or the first body read, and
 * uses it to check crawl timing, redirects, legacy session defaults, the CPU ramp policy and
 * WorkerPool scheduling. Its checks collect PASS lines, and the file is written only after every
 * check has passed. ConnectionTestResult gathers the outcome of one connection test, formats it as
 * a text report and saves it under a profile folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace SiteChecker;

/// <summary>
/// The in-app self-tests (--test and --verify) and the offline example rows.
/// </summary>
public static class Tests
{
    /// <summary>
    /// Runs every engine self-test in turn; the first failure propagates and the later tests do
    /// not run. Each test writes its own PASS file beside the executable.
    /// </summary>
    public static async Task Run()
    {
        MiningTests.Run(); BrowserMiningTests.Run(); IdentityRuleTests.Run(); ContextPrecedenceTests.Run(); ResearchOutputTests.Run();
        // The async suites are awaited one after another, so they never overlap, and they start
        // only after the synchronous suites have passed.
        await RegistryTests.Run(); await ReviewFixTests.Run(); await ConcurrencyTests.Run();
    }
    /// <summary>
    /// Kind 1 gives two rows with company and contact evidence; kind 2 gives rows without a company
    /// or with partial checks. Every FetchStatus starts with "Synthetic", so the rows are never
    /// classified and show in every output view.
    /// </summary>
    public static IEnumerable<Finding> Examples(int kind)
    {
        // The timestamp is taken once, when enumeration starts, so every row from one enumeration
        // shares the same CheckedAt in round-trip "O" format.
        var at = DateTimeOffset.Now.ToString("O");
        const string note = "Synthetic example: offline data, no request was sent.";
        if (kind == 1)
        {
            yield return new() { Input = "https://acorn-print.example", CheckedAt = at, FinalUrl = "https://acorn-print.example/", FetchStatus = "Synthetic — loaded", Company = "Company evidence found", Names = "Acorn Print Ltd", Numbers = "00123456", Emails = "sales@acorn-print.example", Phones = "0113 496 0000", ContactPages = "https://acorn-print.example/contact", Addresses = "1 Example Street, Leeds LS1 1AA", About = "Commercial printing services for local businesses.\nSource: https://acorn-print.example/about", Evidence = "https://acorn-print.example/contact — company mention: Acorn Print Ltd [Contact; footer; Operator candidate; weight 10]", RegistryStatus = "Synthetic — Number matched in example data", Notes = note, HasOperatorEvidence = true };
            yield return new() { Input = "00654321", CheckedAt = at, FinalUrl = "https://birch-labels.example/", FetchStatus = "Synthetic — registry loaded", Company = "Company number matched on candidate", Names = "BIRCH LABELS LIMITED", Numbers = "00654321", Emails = "info@birch-labels.example", ContactPages = "https://birch-labels.example/contact-us", About = "Label printing and finishing.\nSource: https://birch-labels.example/", Evidence = "https://find-and-update.company-information.service.gov.uk/company/00654321", RegistryStatus = "Synthetic — Number matched in example data", Notes = note };
        }
        else
        {
            yield return new() { Input = "https://no-company.example", CheckedAt = at, FinalUrl = "https://no-company.example/", FetchStatus = "Synthetic — loaded", Company = "No company", About = "A site that names no company.\nSource: https://no-company.example/", RegistryStatus = "Synthetic — No match in example data", Notes = note };
            // This failure text uses the same "Connection/response" wording that the
            // header-timeout check in ConcurrencyTests looks for.
            yield return new() { Input = "https://partial.example", CheckedAt = at, FinalUrl = "https://partial.example/", FetchStatus = "Synthetic — partial", Company = "Inconclusive — partial check", FailureReasons = "https://partial.example/contact: Connection/response headers exceeded 5s", RegistryStatus = "Synthetic — not assessed", Notes = note };
        }
    }
}

public static class ConcurrencyTests
{
    public static async Task Run()
    {
        var checks = new List<string>();
        // Any false check throws with its message and ends the run, so the PASS file at the end
        // exists only if every earlier check succeeded.
        void ok(bool v, string s) { if (!v) throw new Exception(s); checks.Add("PASS " + s); }
        // The fake handler answers every request in memory, so these timing checks send no network
        // traffic.
        using var engine = new Checker(new Handler());
        var big = await engine.Check("https://fixture.example/body", 1, 3);
        ok(big.FetchStatus == "Loaded" && big.LoadSeconds >= 1.4 && big.ConnectSeconds < 1, "body download gets crawl time beyond connection allowance");
        // "/headers" waits 1500 ms inside SendAsync before returning any response, so no connect
        // time is recorded and the failure reason must name the connection/response stage.
        var headers = await engine.Check("https://fixture.example/headers", 1, 3);
        ok(headers.FetchStatus == "Timed out" && headers.ConnectSeconds == null && headers.FailureReasons.Contains("Connection/response"), "response/header connection timeout has separate reason");
        var slow = await engine.Check("https://fixture.example/body", 1, 1);
        ok(slow.FetchStatus == "Timed out" && slow.ConnectSeconds != null && slow.LoadSeconds == null && slow.FailureReasons.Contains("Crawl allowance"), "slow homepage body is bounded by crawl allowance");
        var productive = await engine.Check("https://fixture.example/linked", 1, 3);
        ok(productive.FetchStatus == "Loaded" && productive.About.Contains("about-body"), "linked-page download uses remaining crawl allowance");
        var homepageEarned = await engine.Check("https://fixture.example/linked", 1, 1);
        ok(homepageEarned.FetchStatus == "Loaded" && homepageEarned.Names.Contains("Fixture") && homepageEarned.TimeExtensions > 0, "productive homepage earns enough time for a slow linked page");
        // The "/chain" homepage links three "contact-body" pages, each delayed 1500 ms on first
        // read. The crawl must stop in under 4 seconds in total yet keep the "Fixture" name from
        // the homepage.
        var bounded = await engine.Check("https://fixture.example/chain", 1, 1);
        ok(bounded.FetchStatus == "Time exhausted with evidence" && bounded.TotalSeconds < 4 && bounded.Names.Contains("Fixture"), "productive crawl still stops at three-times-base ceiling and retains evidence");
        // The handler answers "/redirect" with a 302 to other.example/body, so the result must
        // record the 302 in the trail, the new final URL and the host change.
        var redirect = await engine.Check("https://fixture.example/redirect", 1, 3);
        ok(redirect.HostChanged && redirect.RedirectTrail.Contains("302") && redirect.FinalUrl.Contains("other.example"), "redirect chain and changed host retained");

        // The JSON omits CrawlSeconds and MaxWorkers, so the check confirms that deserialising an
        // old session fills them with 30 and 32.
        var legacy = System.Text.Json.JsonSerializer.Deserialize<Session>("{\"Version\":1,\"Input\":\"example.test\",\"Seconds\":5,\"Results\":[]}");
        ok(legacy?.CrawlSeconds == 30 && legacy.MaxWorkers == 32, "legacy sessions receive crawl/worker defaults");

        var policy = new CpuPolicy(8, 60);
        // Trace of the policy: readings of 20 return 1 and then 2, readings of 60 and 80 both
        // return 0, and the next 20 returns 1 again instead of jumping back to 2.
        ok(policy.Update(20) == 1 && policy.Update(20) == 2 && policy.Update(60) == 0 && policy.Update(80) == 0 && policy.Update(20) == 1, "CPU ramp, 60 percent pause, gradual resume");
        ok(policy.Update(null) == 0, "missing CPU reading pauses new work");

        int active = 0, peak = 0; var results = new List<Finding>();
        var items = Enumerable.Range(0, 12).Select(i => i.ToString()).ToArray();
        // The compare-exchange loop raises peak only when this job's count is higher, and it
        // retries if another worker changed peak in between, so the highest concurrency is never
        // lost.
        async Task<Finding> slowRun(string s, CancellationToken ct) { int n = Interlocked.Increment(ref active); int o; do { o = peak; } while (n > o && Interlocked.CompareExchange(ref peak, n, o) != o); await Task.Delay(100, ct); Interlocked.Decrement(ref active); return new Finding { Input = s }; }
        double? cpu() => 10;
        // The CPU reading is fixed at 10 so launches are never paused. Twelve items on 4 workers
        // must give a peak between 2 and 4, with each input delivered exactly once.
        await WorkerPool.Run(items, 4, cpu, slowRun, r => { results.Add(r); return Task.CompletedTask; }, _ => { }, default, 20);
        ok(peak > 1 && peak <= 4 && results.Select(r => r.Input).Distinct().Count() == 12, "parallel bounded workers deliver every result once");

        // The token cancels after 200 ms while the CPU reading stays at 90. No job may start, and
        // more than one sample shows the pool kept polling until cancellation ended it.
        int samples = 0, starts = 0; using var cancel = new CancellationTokenSource(200);
        double? highCpu() { samples++; return 90; }
        Task<Finding> neverCalled(string s, CancellationToken ct) { starts++; return Task.FromResult(new Finding { Input = s }); }
        await WorkerPool.Run(new[] { "a", "b" }, 2, highCpu, neverCalled, _ => Task.CompletedTask, _ => { }, cancel.Token, 20);
        ok(starts == 0 && samples > 1, "high CPU launch pause remains cancellable");
        results.Clear();
        // Stop fires at 170 ms while each job needs 400 ms. Three workers should leave at most
        // three started jobs, and since a cancelled job would report "Cancelled", the check shows
        // those jobs ran to completion.
        using var stopping = new CancellationTokenSource(170);
        async Task<Finding> graceful(string s, CancellationToken ct)
        {
            try { await Task.Delay(400, ct); return new Finding { Input = s }; }
            catch (OperationCanceledException) { return new Finding { Input = s, FetchStatus = "Cancelled" }; }
        }
        Task record(Finding r) { results.Add(r); return Task.CompletedTask; }
        var gracefulItems = Enumerable.Range(0, 50).Select(i => i.ToString()).ToArray();
        await WorkerPool.Run(gracefulItems, 3, () => 10, graceful, record, _ => { }, stopping.Token, 20);
        ok(results.Count > 0 && results.Count <= 3 && results.All(r => r.FetchStatus != "Cancelled"), "Graceful Stop starts no further work and drains active jobs without cancellation");
        var cpuProbe = new SystemCpu();
        // The first reading is discarded; the second, taken 150 ms later, must fall between 0 and
        // 100.
        _ = cpuProbe.Read(); await Task.Delay(150); var real = cpuProbe.Read(); ok(real is >= 0 and <= 100, "real Windows CPU sampling returns valid percentage");
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "CONCURRENCY-PASS.txt"), checks);
    }
    /// <summary>
    /// Only the first ReadAsync waits; later reads return immediately from the buffered bytes. The
    /// wait honours the token, so a timeout cuts the delay short.
    /// </summary>
    private sealed class SlowStream(string body, int ms) : MemoryStream(Encoding.UTF8.GetBytes(body))
    { private bool waited; public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default) { if (!waited) { waited = true; await Task.Delay(ms, token); } return await base.ReadAsync(buffer, token); } }
    private sealed class Handler : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken token)
        {
            var p = r.RequestUri!.AbsolutePath;
            // "/headers" does not contain "body", so after its 1500 ms delay it falls through to
            // the plain StringContent response below.
            if (p == "/headers") await Task.Delay(1500, token); if (p == "/redirect") return new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("https://other.example/body") } };
            if (p == "/chain") return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<h1>Fixture Ltd</h1><a href='/contact-body-1'>Contact</a><a href='/contact-body-2'>Contact</a><a href='/contact-body-3'>Contact</a>", Encoding.UTF8, "text/html") };
            // Any path other than "/linked" gets the company paragraph, including "/about-body"
            // and the "contact-body" pages.
            var body = p == "/linked" ? "<h1>Fixture Ltd</h1><a href='/about-body'>About</a>" : "<h1>Fixture Ltd</h1><p>A test company serving businesses with printed products and services.</p>";
            // Paths containing "body" are streamed slowly, while the others return at once. Both
            // kinds are labelled text/html.
            var c = p.Contains("body") ? (HttpContent)new StreamContent(new SlowStream(body, 1500)) : new StringContent(body); c.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/html");
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = c };
        }
    }
}
public sealed class ConnectionTestResult
{
    public string Url { get; set; } = "";
    /// <summary>
    /// Started is captured when the object is created, not when the report is built.
    /// </summary>
    public string Started { get; set; } = DateTimeOffset.Now.ToString("O");
    public int? HttpStatus { get; set; }
    public int? ProxyTunnelStatus { get; set; }
    public long BodyBytes { get; set; }
    public double Seconds { get; set; }
    public string Title { get; set; } = "";
    public string Redirect { get; set; } = "";
    public string Outcome { get; set; } = "";
    /// <summary>
    /// Null statuses print as "not received" or "not reported", and BodyBytes is formatted with
    /// thousands separators.
    /// </summary>
    public string Report() => $"PC CONNECTION SINGLE-PAGE TEST\n{Started}\nURL: {Url}\n{Outcome}\nHTTP status: {HttpStatus?.ToString() ?? "not received"}\nProxy tunnel status: {ProxyTunnelStatus?.ToString() ?? "not reported"}\nResponse body: {BodyBytes:N0} bytes\nElapsed: {Seconds:F2} seconds\nPage title: {Title}\nRedirect (not followed): {Redirect}\n\nOne page only. No redirects, images, scripts, linked pages or automatic retries. Body bytes exclude HTTP headers, CONNECT, TLS and provider overhead. This test is separate from discovery-run totals.\n";
    /// <summary>
    /// Creates the ConnectionTests folder if it is missing, names the file from the UTC time to the
    /// millisecond, and returns the full path written.
    /// </summary>
    public string Save(string profile) { var dir = Path.Combine(profile, "ConnectionTests"); Directory.CreateDirectory(dir); var path = Path.Combine(dir, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".txt"); File.WriteAllText(path, Report()); return path; }
}
