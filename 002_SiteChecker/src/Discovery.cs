/*
 * Finds candidate business websites by sending a Google search for every trade and area pair and
 * parsing the result pages; it also offers a one-page HTTPS connection test. Plan expands the
 * input into queries. Run fetches result pages query by query. Parse pulls out one website per
 * host plus the next page offset. PublicWebsite and HostKey normalise addresses so that repeats
 * count once. The default client follows no redirects, sends no cookies and decompresses bodies
 * itself, so every body passes a byte counter and size limits before parsing. A challenge, error
 * or unusable parse stops the run without retrying and leaves page records for resume.
 */
using HtmlAgilityPack;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace SiteChecker;

/// <summary>
/// Owns a single HttpClient for all requests; dispose the instance to release it.
/// </summary>
public sealed class Discovery : IDisposable
{
    /// <summary>
    /// Newline-separated default trade list, in the form SplitLines accepts.
    /// </summary>
    public const string DefaultTrades = "printers\ndigital printers\ncommercial printers\nlithographic printers\nbooklet printers\nbook printers\nprint finishing\nprint graphic designers\nprint design studios\nprepress services";
    public const string ImpositionTerms = "printing; printer; printers; printed; prepress; pre-press; lithographic; litho; print finishing; graphic design; graphic designers; booklet; brochures; book printing";
    public const string ImpositionSics = "1811; 1812; 1813; 1814; 7410";
    private readonly HttpClient client;

    public async Task<ConnectionTestResult> TestConnection(string address, CancellationToken token = default)
    {
        // PublicWebsite also accepts http, so the scheme is checked separately to demand HTTPS.
        // PublicWebsite rejects credentials, non-default ports, IP hosts and internal suffixes.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != "https" || PublicWebsite(address) is null)
            throw new ArgumentException("Enter a public HTTPS website address without login details or a custom port.");
        var result = new ConnectionTestResult { Url = uri.ToString() };
        var clock = Stopwatch.StartNew();
        // The linked source lets either the caller's token or the 30-second limit cancel; the
        // catch below tells them apart by testing the caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // ResponseHeadersRead returns once headers arrive, so the body streams through the
            // counter instead of being buffered by HttpClient.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            result.HttpStatus = (int)response.StatusCode;
            // The default handler does not follow redirects, so the Location target is only
            // recorded.
            result.Redirect = response.Headers.Location?.ToString() ?? "";
            Stream raw = await response.Content.ReadAsStreamAsync(deadline.Token);
            await using (raw)
            using (var counted = new CountingStream(raw, n => { result.BodyBytes += n; if (result.BodyBytes > 2_000_000) throw new IOException("Transfer limit"); }))
            {
                Stream decoded = counted;
                // Content-Encoding lists codings in the order applied, so they are wrapped in
                // reverse: for "gzip, br" the Brotli layer is undone first, then gzip.
                foreach (var encoding in response.Content.Headers.ContentEncoding.Reverse())
                {
                    decoded = encoding.ToLowerInvariant() switch
                    {
                        "gzip" => new GZipStream(decoded, CompressionMode.Decompress),
                        "br" => new BrotliStream(decoded, CompressionMode.Decompress),
                        "deflate" => new ZLibStream(decoded, CompressionMode.Decompress),
                        "identity" => decoded,
                        _ => throw new IOException("Content encoding")
                    };
                }
                await using (decoded)
                using (var memory = new MemoryStream())
                {
                    var buffer = new byte[8192];
                    int read;
                    while ((read = await decoded.ReadAsync(buffer, deadline.Token)) > 0)
                    {
                        // The size is tested before writing, so decompressed output stays within
                        // 4,000,000 bytes even when a small compressed body expands.
                        if (memory.Length + read > 4_000_000) throw new IOException("Decoded limit");
                        memory.Write(buffer, 0, read);
                    }
                    var document = new HtmlDocument();
                    // Always decoded as UTF-8, whatever charset the headers declare.
                    document.LoadHtml(Encoding.UTF8.GetString(memory.ToArray()));
                    result.Title = WebUtility.HtmlDecode(document.DocumentNode.SelectSingleNode("//title")?.InnerText ?? "");
                    result.Title = Regex.Replace(result.Title, "\\s+", " ").Trim();
                    // Titles are capped at 300 characters after whitespace runs collapse to single
                    // spaces.
                    if (result.Title.Length > 300) result.Title = result.Title[..300];
                    // A 3xx gets its own message because redirects are reported, not followed.
                    result.Outcome = response.IsSuccessStatusCode ? "Page received successfully." :
                        ((int)response.StatusCode is >= 300 and < 400 ? "Redirect received; not followed." : "Website/proxy returned an HTTP error; no retry.");
                }
            }
        }
        catch (OperationCanceledException) { result.Outcome = token.IsCancellationRequested ? "Stopped; partial bytes retained." : "Timed out after 30 seconds; partial bytes retained."; }
        catch (HttpRequestException error)
        {
            // The tunnel status is read from the exception message text; when the pattern does not
            // match, the generic connection message is used.
            var proxyStatus = Regex.Match(error.Message, @"proxy tunnel.*status code '(\d{3})'", RegexOptions.IgnoreCase);
            if (proxyStatus.Success)
            {
                result.ProxyTunnelStatus = int.Parse(proxyStatus.Groups[1].Value);
                result.Outcome = "Proxy refused the HTTPS tunnel. Check the provider's connection/activity information; no retry.";
            }
            else result.Outcome = $"Connection failed ({error.HttpRequestError}). Check the PC network connection; no automatic retry.";
        }
        catch (IOException) { result.Outcome = "Response read stopped: transfer/decoded size limit, unsupported encoding or stream failure. Partial bytes retained."; }
        finally { result.Seconds = clock.Elapsed.TotalSeconds; }
        // Every handled outcome returns a result with Seconds set in finally; a bad address throws
        // ArgumentException before the try.
        return result;
    }

    public Discovery()
    {
        // Redirects, cookies and automatic decompression are off, so the manual decoding path sees
        // raw bytes and each request stands alone.
        client = Make(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None });
    }
    /// <summary>
    /// Lets a caller supply any handler in place of the default network handler.
    /// </summary>
    internal Discovery(HttpMessageHandler handler) { client = Make(handler); }
    private static HttpClient Make(HttpMessageHandler handler)
    {
        // An infinite client timeout leaves time limits to the 30-second linked cancellation
        // source of each request.
        var value = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        value.DefaultRequestHeaders.UserAgent.ParseAdd("SiteChecker/0.1.15 (+trade-area-research)");
        // Advertises exactly the three codings the manual decoders handle.
        value.DefaultRequestHeaders.AcceptEncoding.ParseAdd("gzip, deflate, br");
        value.DefaultRequestHeaders.AcceptLanguage.ParseAdd("en-GB,en;q=0.9");
        return value;
    }
    public void Dispose() => client.Dispose();
    /// <summary>
    /// Result hosts to discard; Parse also drops their subdomains by suffix match.
    /// </summary>
    private static readonly string[] Excluded = ["google.com", "google.co.uk", "googleusercontent.com", "gstatic.com", "youtube.com", "facebook.com", "instagram.com", "linkedin.com", "yell.com", "yelp.com", "yelp.co.uk", "thomsonlocal.com", "companieshouse.gov.uk", "company-information.service.gov.uk"];

    public static List<DiscoveryQuery> Plan(string trades, string areas)
    {
        var tradeLines = SplitLines(trades); var areaLines = SplitLines(areas);
        // Each line may hold at most 100 characters, with at most 5,000 areas and 20,000 pairs;
        // the product is taken as long. Ten trades by 2,000 areas is exactly 20,000 and passes,
        // while 2,001 areas fails.
        if (tradeLines.Length == 0 || areaLines.Length == 0 || tradeLines.Any(s => s.Length > 100) || areaLines.Any(s => s.Length > 100) || areaLines.Length > 5000 || (long)tradeLines.Length * areaLines.Length > 20000)
            throw new ArgumentException("Enter trades and areas, one per line (max 100 characters each, 5,000 areas / 20,000 combinations).");
        // Queries run area by area, each area paired with every trade in entry order.
        return areaLines.SelectMany(area => tradeLines.Select(trade => new DiscoveryQuery(trade, area))).ToList();
    }
    /// <summary>
    /// Semicolons split like line breaks. Entries are trimmed and empty ones dropped. Duplicates
    /// that differ only in case keep the first spelling.
    /// </summary>
    internal static string[] SplitLines(string s) => s.Split(['\r','\n',';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// gl and hl fix region and language; start is the zero-based result offset.
    /// </summary>
    public static Uri SearchUrl(string query, int offset) => new("https://www.google.com/search?q=" + Uri.EscapeDataString(query) + "&gl=gb&hl=en&start=" + offset);
    public static string? PublicWebsite(string value)
    {
        // Returns null for other schemes, credentials, explicit non-default ports, IP literals and
        // hosts without a dot.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http") || uri.UserInfo.Length > 0 || !uri.IsDefaultPort || uri.HostNameType != UriHostNameType.Dns || !uri.Host.Contains('.')) return null;
        // IdnHost gives the ASCII form of internationalised names, so keys compare in ASCII.
        var host = uri.IdnHost.ToLowerInvariant();
        if (host.EndsWith(".local") || host.EndsWith(".internal") || host.EndsWith(".localhost")) return null;
        if (host.StartsWith("www.")) host = host[4..];
        return uri.Scheme + "://" + host + "/";
    }
    public static string HostKey(string url) => new Uri(url).IdnHost.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? new Uri(url).IdnHost[4..] : new Uri(url).IdnHost;
    /// <summary>
    /// For a repeated key the first value wins; a key without '=' maps to an empty string.
    /// </summary>
    private static Dictionary<string, string> Params(Uri uri) => uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(v => v.Split('=', 2)).GroupBy(v => v[0]).ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First().ElementAtOrDefault(1) ?? ""));

    /// <summary>
    /// Returns the hits, the smallest later start offset found in pagination links (or null), and
    /// whether the page states that nothing matched.
    /// </summary>
    public static (List<SearchHit>, int?, bool) Parse(string html, int offset)
    {
        var document = new HtmlDocument(); document.LoadHtml(html);
        var hits = new List<SearchHit>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var heading in document.DocumentNode.SelectNodes("//h3") ?? new HtmlNodeCollection(null))
        {
            // Result titles are h3 elements either inside their link or beside it, so an enclosing
            // anchor is tried first, then the first link under the heading's parent.
            var link = heading.Ancestors("a").FirstOrDefault() ?? heading.ParentNode?.SelectSingleNode(".//a[@href]");
            if (link is null) continue;
            var href = WebUtility.HtmlDecode(link.GetAttributeValue("href", ""));
            // Relative hrefs resolve against the search host.
            if (!Uri.TryCreate(new Uri("https://www.google.com"), href, out var absolute)) continue;
            // Redirect wrapper links carry the real target in q or url, and q takes precedence.
            if (absolute.Host == "www.google.com" && absolute.AbsolutePath == "/url")
            {
                var target = Params(absolute);
                if (!Uri.TryCreate(target.GetValueOrDefault("q", target.GetValueOrDefault("url", "")), UriKind.Absolute, out absolute)) continue;
            }
            var website = PublicWebsite(absolute.ToString());
            if (website is null) continue;
            var host = new Uri(website).Host;
            if (Excluded.Any(x => host == x || host.EndsWith("." + x))) continue;
            if (seen.Add(host)) hits.Add(new SearchHit(website, WebUtility.HtmlDecode(heading.InnerText).Trim(), absolute.ToString()));
        }
        int? next = null;
        foreach (var link in document.DocumentNode.SelectNodes("//a[@href]") ?? new HtmlNodeCollection(null))
        {
            if (!Uri.TryCreate(new Uri("https://www.google.com"), WebUtility.HtmlDecode(link.GetAttributeValue("href", "")), out var uri) || uri.Host != "www.google.com" || uri.AbsolutePath != "/search") continue;
            // Only offsets above the current one and at most 1000 count, and the smallest wins: on
            // offset 0, links at start=20, 10 and 30 give 10.
            if (int.TryParse(Params(uri).GetValueOrDefault("start"), out var start) && start > offset && start <= 1000 && (next is null || start < next)) next = start;
        }
        // These text markers separate a genuinely empty result page from a parse failure, which
        // Run treats differently.
        var exhaustedText = document.DocumentNode.InnerText.Contains("did not match any documents", StringComparison.OrdinalIgnoreCase) ||
            document.DocumentNode.InnerText.Contains("No results found", StringComparison.OrdinalIgnoreCase);
        return (hits, next, exhaustedText);
    }

    /// <summary>
    /// Markers of a block, captcha or consent page; any match makes Run pause instead of parsing.
    /// </summary>
    internal static bool Challenge(string html) => new[]{"Our systems have detected unusual traffic", "g-recaptcha", "/sorry/", "Before you continue to Google", "Enable JavaScript to use search"}.Any(s => html.Contains(s, StringComparison.OrdinalIgnoreCase));

    public async Task Run(DiscoveryRun run, Action changed, CancellationToken token, int delayMs = 3000)
    {
        // Seeded with the run's existing websites, so NewWebsites counts only hosts not already
        // known.
        var known = run.Websites.Select(HostKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var query in run.Queries)
        {
            int offset = 0, page = 1;
            while (page <= run.MaxPages)
            {
                // On resume a Completed record for this query and page is reused instead of
                // refetched; stopped, timed-out or paused records are retried.
                var existing = run.Pages.LastOrDefault(p => p.Query.Equals(query.Text, StringComparison.OrdinalIgnoreCase) && p.Page == page && p.Status == "Completed");
                if (existing is not null)
                {
                    // Same stop rule as after a fresh fetch: no next link, or a page that added no
                    // new sites, ends this query.
                    if (!existing.HasNext || existing.NewWebsites == 0) break;
                    // Falls back to ten results per page when no offset was stored.
                    offset = existing.NextOffset ?? page * 10;
                }
                else
                {
                    // Returning here ends the whole run, not just this query.
                    if (token.IsCancellationRequested || run.MeasuredBytes >= run.BudgetBytes) return;
                    // The delay applies before every request except while no page record exists
                    // yet.
                    if (run.Pages.Count > 0) await Task.Delay(delayMs, token);
                    var item = new DiscoveryPage { Query = query.Text, Page = page };
                    // Added before the request so that a stopped or failed attempt still appears
                    // in Pages.
                    run.Pages.Add(item); changed();
                    var clock = Stopwatch.StartNew();
                    try
                    {
                        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromSeconds(30));
                        using var request = new HttpRequestMessage(HttpMethod.Get, SearchUrl(query.Text, offset));
                        // The request size is estimated from a built HTTP/1.1 request line and
                        // headers, not measured on the wire.
                        item.RequestBytesEstimate = Encoding.UTF8.GetByteCount($"GET {request.RequestUri.PathAndQuery} HTTP/1.1\r\nHost: {request.RequestUri.Host}\r\n{client.DefaultRequestHeaders}\r\n");
                        if (run.MeasuredBytes >= run.BudgetBytes) throw new IOException("Measured budget reached.");
                        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                        item.HttpStatus = (int)response.StatusCode;
                        item.HeaderBytesEstimate = Encoding.UTF8.GetByteCount($"HTTP/{response.Version} {(int)response.StatusCode} {response.ReasonPhrase}\r\n{response.Headers}{response.Content.Headers}\r\n");
                        Stream raw = await response.Content.ReadAsStreamAsync(deadline.Token);
                        await using (raw)
                        using (var counted = new CountingStream(raw, n => { item.BodyBytes += n; changed(); if (run.MeasuredBytes >= run.BudgetBytes) throw new IOException("Measured budget reached; response aborted. Provider traffic may be higher."); if (item.BodyBytes > 2_000_000) throw new IOException("Search page exceeds 2 MB transfer limit."); }))
                        {
                            Stream decoded = counted;
                            foreach (var encoding in response.Content.Headers.ContentEncoding.Reverse())
                                decoded = encoding.ToLowerInvariant() switch
                                {
                                    "gzip" => new GZipStream(decoded, CompressionMode.Decompress),
                                    "deflate" => new ZLibStream(decoded, CompressionMode.Decompress),
                                    "br" => new BrotliStream(decoded, CompressionMode.Decompress),
                                    "identity" => decoded,
                                    _ => throw new IOException("Unsupported content encoding.")
                                };
                            await using (decoded)
                            using (var memory = new MemoryStream())
                            {
                                var buffer = new byte[8192]; int read;
                                while ((read = await decoded.ReadAsync(buffer, deadline.Token)) > 0)
                                {
                                    if (memory.Length + read > 4_000_000) throw new IOException("Search page exceeds decoded size limit.");
                                    memory.Write(buffer, 0, read);
                                }
                                var html = Encoding.UTF8.GetString(memory.ToArray());
                                // A non-200 status or a challenge marker pauses the page and
                                // returns, ending the run; a 407 gets a proxy-authentication
                                // message.
                                if (item.HttpStatus != 200 || Challenge(html)) { item.Status = "Paused"; item.Message = item.HttpStatus == 407 ? "Proxy authentication failed. Check the PC connection." : $"HTTP {item.HttpStatus}, consent or search challenge. Batch stopped; no automatic retries or alternate-IP bypass."; return; }
                                var (hits, nextOffset, exhaustedText) = Parse(html, offset);
                                item.Results = hits;
                                // Zero hits without a no-results marker is treated as unknown
                                // rather than empty, so the run pauses.
                                if (hits.Count == 0 && !exhaustedText)
                                {
                                    item.Status = "Paused";
                                    item.Message = "No usable business links parsed. May be layout change, directory-only results or challenge; not proof of no businesses.";
                                    return;
                                }
                                // known.Add is true only for unseen hosts, so this counts new
                                // sites and records them in one pass.
                                item.NewWebsites = hits.Count(h => known.Add(HostKey(h.Website)));
                                item.NextOffset = nextOffset; item.HasNext = nextOffset is not null; item.Status = "Completed";
                                // The break leaves the page loop for this query, skipping page++;
                                // finally still records the time.
                                if (!item.HasNext || item.NewWebsites == 0) break;
                                // The null-forgiving operator holds because HasNext was just set
                                // from nextOffset.
                                offset = nextOffset!.Value;
                            }
                        }
                    }
                    catch (OperationCanceledException) { item.Status = token.IsCancellationRequested ? "Stopped" : "Timed out"; item.Message = "Partial bytes retained; resume can retry this page."; return; }
                    catch (Exception error) { item.Status = "Paused"; item.Message = error is IOException ? error.Message : "Connection failed (" + error.GetType().Name + "); check proxy settings/network. No direct fallback."; return; }
                    finally { item.Seconds = clock.Elapsed.TotalSeconds; changed(); }
                }
                // Reached after a reused page that has more results or a fresh page that completed
                // with a next offset.
                page++;
            }
        }
    }
}
