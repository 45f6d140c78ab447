/*
 * Holds the saved state of a search discovery run: the trade/area queries, a page limit, a byte
 * budget and one page record per request attempt, with its byte counts, results and status. Run
 * totals, remaining areas and the deduplicated website list are computed from the page list each
 * time they are read and are never stored. Save writes the whole run through
 * DesktopSettings.AtomicSave. Load reads a run back, rejects files that fail the size and range
 * checks, and marks pages left "In progress" as interrupted. Report builds a text summary from the
 * same data.
 */
using System.Text.Json;
using SharedDesktop;

namespace SiteChecker;

/// <summary>
/// Text is the key that pages store in Query and that RemainingAreas matches against; for example,
/// "plumber" and "Leeds" give "plumber Leeds".
/// </summary>
public sealed record DiscoveryQuery(string Trade, string Area) { public string Text => Trade + " " + Area; }
public sealed record SearchHit(string Website, string Title, string ResultUrl);
/// <summary>Unsaved box text of the discovery window, restored only for the run it belongs to.</summary>
public sealed record DiscoveryDraft(string RunId, string Trades, string Areas, string Pages, string Budget);
public sealed class DiscoveryPage
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Query { get; set; } = "";
    public int Page { get; set; }
    public long BodyBytes { get; set; }
    public long HeaderBytesEstimate { get; set; }
    public long RequestBytesEstimate { get; set; }
    public long MeasuredBytes => BodyBytes + HeaderBytesEstimate + RequestBytesEstimate;
    public int HttpStatus { get; set; }
    public double Seconds { get; set; }
    public string Status { get; set; } = "In progress";
    public string Started { get; set; } = DateTimeOffset.Now.ToString("O");
    public string Message { get; set; } = "";
    public List<SearchHit> Results { get; set; } = [];
    public int NewWebsites { get; set; }
    public bool HasNext { get; set; }
    public int? NextOffset { get; set; }
    public long BrowserObservedBytes { get; set; }
    /// <summary>
    /// The browser count is used when it is positive. For example, 0 browser bytes with 12,000
    /// body, 800 header and 300 request bytes displays 13,100.
    /// </summary>
    public long DisplayBytes => BrowserObservedBytes > 0 ? BrowserObservedBytes : MeasuredBytes;
}
public sealed class DiscoveryRun
{
    public int Version { get; set; } = 1; public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Created { get; set; } = DateTimeOffset.Now.ToString("O");
    public List<DiscoveryQuery> Queries { get; set; } = []; public int MaxPages { get; set; } = 3; public long BudgetBytes { get; set; } = 100_000_000;
    public double? ProviderStartMb { get; set; }
    public double? ProviderEndMb { get; set; }
    public bool BrowserCollected { get; set; }
    public List<DiscoveryPage> Pages { get; set; } = [];
    public long MeasuredBytes => Pages.Sum(p => p.MeasuredBytes);
    public List<string> RemainingAreas
    {
        get
        {
            // A query counts as finished once a Completed page for it had no next page, found no
            // new websites, or reached MaxPages. The match ignores case.
            var completed = Pages.Where(p => p.Status == "Completed" && (!p.HasNext || p.NewWebsites == 0 || p.Page >= MaxPages)).Select(p => p.Query).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Areas are grouped case-insensitively. An area stays listed while any of its queries
            // is unfinished; for example, with "plumber Leeds" finished and "roofer Leeds" not,
            // Leeds remains.
            return Queries.GroupBy(q => q.Area, StringComparer.OrdinalIgnoreCase).Where(g => g.Any(q => !completed.Contains(q.Text))).Select(g => g.Key).ToList();
        }
    }
    /// <summary>
    /// Keeps one URL per Discovery.HostKey. Ordering descending on the https test puts https URLs
    /// first, so an https URL wins over an http one for the same key.
    /// </summary>
    public List<string> Websites => Pages.SelectMany(p => p.Results).Select(h => h.Website).GroupBy(Discovery.HostKey, StringComparer.OrdinalIgnoreCase).Select(g => g.OrderByDescending(u => u.StartsWith("https:")).First()).ToList();
    public void Save(string path) => DesktopSettings.AtomicSave(path, this);
    public static DiscoveryRun Load(string path)
    {
        // The size is checked before the text is read, so an oversized file is never loaded into
        // memory.
        if (new FileInfo(path).Length > 50_000_000) throw new InvalidDataException("Discovery file exceeds 50 MB.");
        var run = JsonSerializer.Deserialize<DiscoveryRun>(File.ReadAllText(path)) ?? throw new InvalidDataException("Empty discovery file.");
        // Any null list or entry, an out-of-range limit, a negative byte count, or a hit that
        // Discovery.PublicWebsite rejects fails the whole file.
        if (run.Version != 1 || run.Queries == null || run.Pages == null || run.Queries.Count > 20000 || run.Pages.Count > 100000 || run.MaxPages is < 1 or > 10 || run.BudgetBytes is < 1_000_000 or > 1_000_000_000 || run.Pages.Any(p => p==null || p.BodyBytes<0 || p.BrowserObservedBytes<0 || p.BrowserObservedBytes>10_000_000_000 || p.HeaderBytesEstimate<0 || p.RequestBytesEstimate<0 || p.Results==null || p.Results.Any(h=>h==null || Discovery.PublicWebsite(h.Website)==null))) throw new InvalidDataException("Invalid discovery file; previous run retained.");
        if (run.Queries.Any(q=>q==null || string.IsNullOrWhiteSpace(q.Trade)||string.IsNullOrWhiteSpace(q.Area)||q.Text.Length>220)) throw new InvalidDataException("Invalid saved query.");
        // This runs only after validation passes. The change stays in memory until the next Save.
        foreach (var p in run.Pages.Where(p => p.Status=="In progress")) { p.Status="Interrupted"; p.Message="Application closed during request; recorded bytes are a lower bound. Resume can repeat this page."; }
        return run;
    }
    /// <summary>
    /// The byte section depends on BrowserCollected. The per-GB line is skipped when MeasuredBytes
    /// is 0, which avoids division by zero; for example, 500 websites over 250,000,000 bytes gives
    /// 2000.
    /// </summary>
    public string Report() => "SITE CHECKER — TRADE / AREA DISCOVERY\n" + $"Run {Id}\nCreated {Created}\nQueries: {Queries.Count}; page attempts: {Pages.Count}; extracted results: {Pages.Sum(p=>p.Results.Count)}; unique candidate websites: {Websites.Count}\n" +
        (BrowserCollected
            ? $"Browser-observed transfer: {Pages.Sum(p=>p.BrowserObservedBytes):N0} bytes (incomplete lower bound, NOT billed usage). Cross-origin, failed/cached requests and transport overhead can be missing. No hard browser byte budget.\n"
            : $"Measured body + estimated HTTP headers/requests: {MeasuredBytes:N0} bytes ({MeasuredBytes/1e6:F3} MB). Excludes TLS/TCP/CONNECT and proxy billing differences. Failures and repeated attempts included.\n") +
        (MeasuredBytes<=0 ? "" : $"Candidate websites per measured GB: {Websites.Count*1e9/MeasuredBytes:F0} (projection, NOT verified businesses).\n") +
        "Website checking uses separate direct traffic. Search hits are not company verification or proof of imposition suitability.\n\nQUERY TOTALS\n" + string.Join("\n", Pages.GroupBy(p=>p.Query).Select(g=>$"{g.Key} | {g.Count()} attempts | {g.Sum(p=>BrowserCollected ? p.BrowserObservedBytes : p.MeasuredBytes):N0} bytes | {g.SelectMany(p=>p.Results).Select(h=>h.Website).Distinct().Count()} unique candidates")) + "\n\nPAGE ATTEMPTS\n" + string.Join("\n", Pages.Select(p=>$"{p.Query} | page {p.Page} | {p.Status} HTTP {p.HttpStatus} | body {p.BodyBytes} + response headers ~{p.HeaderBytesEstimate} + request ~{p.RequestBytesEstimate} bytes | {p.Results.Count} results, {p.NewWebsites} new sites | {p.Seconds:F2}s | {p.Message}"));
}
