// Stand-in for the helper side of Site Checker's two Chrome hand-offs: the Chrome extensions with
// their native messaging hosts (BrowserHost/SiteCheckerBrowserHost.exe, MiningHost/
// SiteCheckerMiningHost.exe), which can't be had. There is no browser and no rendering: pages are
// fetched over plain HTTP. With a base address set, every request goes to that address instead
// (path and query kept, the Host header naming the original site), so a run here points at this machine.
// - Discover: reads BrowserBridge/plan.json, fetches the plan's result pages, parses them with
//   Discovery.Parse and writes Discovery/<id>.discovery and BrowserBridge/latest-run.txt, where
//   BrowserBridge.Latest reads them.
// - Mine: claims leases from BrowserMiningBroker, fetches each site (the homepage plus up to five
//   contact, legal or about pages) and submits BrowserPage results until the queue is empty or paused.
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using SiteChecker;
namespace BrowserHelperStub;
public sealed class BrowserHelper(Uri? route = null) : IDisposable {
    const string Agent = "SiteChecker-BrowserHelper-stand-in";
    readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = System.Net.DecompressionMethods.All }) { Timeout = Timeout.InfiniteTimeSpan, DefaultRequestHeaders = { { "User-Agent", Agent } } };
    /// <summary>Follows up to five redirects itself, so each hop goes through the base address too.</summary>
    async Task<(int Status, string Html, Uri Url)> Get(Uri url, int seconds, CancellationToken token) {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromSeconds(seconds));
        for (int hop = 0; ; hop++) {
            using var request = new HttpRequestMessage(HttpMethod.Get, route == null ? url : new Uri(route, url.PathAndQuery));
            if (route != null) request.Headers.Host = url.Authority;
            using var response = await client.SendAsync(request, deadline.Token);
            if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } next && hop < 5) { url = new Uri(url, next); continue; }
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(deadline.Token), url);
        }
    }
    /// <summary>
    /// Pages each query as Discovery.Run does (a query stops at a page with no next link or no new
    /// website). A failed, refused or unparsable page is kept as Paused and ends the run, as the
    /// extension pauses for the user's attention; what was collected is still handed back.
    /// </summary>
    public async Task<DiscoveryRun> Discover(string profile, CancellationToken token = default) {
        string bridge = Path.Combine(profile, "BrowserBridge");
        var run = JsonSerializer.Deserialize<DiscoveryRun>(File.ReadAllText(Path.Combine(bridge, "plan.json")))!; run.BrowserCollected = true;
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var query in run.Queries) {
            for (int page = 1, offset = 0; page <= run.MaxPages; page++) {
                var item = new DiscoveryPage { Query = query.Text, Page = page }; run.Pages.Add(item);
                var clock = Stopwatch.StartNew();
                try {
                    var (status, html, _) = await Get(Discovery.SearchUrl(query.Text, offset), 30, token);
                    item.HttpStatus = status; item.BrowserObservedBytes = System.Text.Encoding.UTF8.GetByteCount(html);
                    var (hits, next, exhausted) = Discovery.Parse(html, offset);
                    if (status != 200 || hits.Count == 0 && !exhausted) { item.Status = "Paused"; item.Message = $"HTTP {status}, search challenge or no usable links; paused for attention."; return Hand(profile, run); }
                    item.Results = hits; item.NewWebsites = hits.Count(h => known.Add(Discovery.HostKey(h.Website)));
                    item.NextOffset = next; item.HasNext = next is not null; item.Status = "Completed";
                    if (!item.HasNext || item.NewWebsites == 0) break;
                    offset = next!.Value;
                } catch (Exception error) when (error is HttpRequestException or OperationCanceledException) { item.Status = token.IsCancellationRequested ? "Stopped" : "Paused"; item.Message = error.Message; return Hand(profile, run); }
                finally { item.Seconds = clock.Elapsed.TotalSeconds; }
            }
        }
        return Hand(profile, run);
    }
    static DiscoveryRun Hand(string profile, DiscoveryRun run) {
        run.Save(Path.Combine(profile, "Discovery", run.Id + ".discovery"));
        File.WriteAllText(Path.Combine(profile, "BrowserBridge", "latest-run.txt"), run.Id);
        return run;
    }
    /// <summary>
    /// Starts the queue, as the extension's Start does, then claims as many leases as the broker
    /// gives (its worker limit), crawls them together, submits, and repeats until no claim is
    /// given. Returns the number of results the broker accepted; a refused submission (say, leases
    /// cleared for a VPN change) is dropped.
    /// </summary>
    public async Task<int> Mine(BrowserMiningBroker broker, CancellationToken token = default) {
        int accepted = 0; broker.Pause(false);
        while (true) {
            var claims = new List<JsonElement>();
            for (object? claim; (claim = broker.Claim()) != null;) claims.Add(JsonSerializer.SerializeToElement(claim));
            if (claims.Count == 0) return accepted;
            foreach (var result in await Task.WhenAll(claims.Select(claim => Crawl(claim, token))))
                try { broker.Submit(result); accepted++; } catch (InvalidDataException) { }
        }
    }
    async Task<BrowserMiningResult> Crawl(JsonElement claim, CancellationToken token) {
        var job = claim.GetProperty("Job").Deserialize<BrowserMiningJob>()!; var noMine = claim.GetProperty("NoMine").Deserialize<string[]>()!;
        var result = new BrowserMiningResult { PlanId = claim.GetProperty("PlanId").GetString()!, JobId = job.Id, Lease = job.Lease, Input = job.Url, UserAgent = Agent };
        using var crawl = CancellationTokenSource.CreateLinkedTokenSource(token); crawl.CancelAfter(TimeSpan.FromSeconds(claim.GetProperty("CrawlSeconds").GetInt32()));
        var clock = Stopwatch.StartNew(); var queue = new List<Uri> { new(job.Url) };
        try {
            for (int i = 0; i < queue.Count && result.Pages.Count < 6; i++) {
                var started = clock.Elapsed.TotalSeconds;
                var (status, html, url) = await Get(queue[i], claim.GetProperty("PageSeconds").GetInt32(), crawl.Token);
                // The broker takes only pages of the leased website, each at most 350,000 characters.
                if (url.Host.Replace("www.", "") != queue[0].Host.Replace("www.", "") || !BrowserMiningBroker.Allowed(url.AbsoluteUri, noMine)) throw new InvalidDataException("Redirected away from the website: " + url);
                // A homepage error is reported without its page, so it counts as a failed attempt on import.
                if (i == 0 && status is < 200 or > 299) { result.Outcome = "Failed"; result.Error = "HTTP " + status; break; }
                result.Pages.Add(new BrowserPage(url.AbsoluteUri, html.Length > 350_000 ? html[..350_000] : html, status, clock.Elapsed.TotalSeconds - started, Regex.Match(html, "<title[^>]*>([^<]*)", RegexOptions.IgnoreCase).Groups[1].Value.Trim()));
                if (i == 0)
                    queue.AddRange(Checker.Links(new Page(url, html)).Where(u => HtmlEvidence.PageType(u) is "Contact" or "Legal" or "About").OrderBy(u => HtmlEvidence.PageType(u) == "Contact" ? 0 : HtmlEvidence.PageType(u) == "Legal" ? 1 : 2).Take(5));
            }
            if (result.Outcome == "") result.Outcome = "Loaded";
        } catch (Exception error) when (error is HttpRequestException or OperationCanceledException or InvalidDataException) { result.Outcome = result.Pages.Count > 0 ? "Partial" : "Failed"; result.Error = error.Message; }
        result.Seconds = clock.Elapsed.TotalSeconds;
        return result;
    }
    public void Dispose() => client.Dispose();
}
