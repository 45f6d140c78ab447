/*
 * Fetches a website's home page and a few linked about, contact and legal pages over plain HTTP,
 * then extracts the evidence they give about which company runs the site, along with contact
 * details and a short description. Fetch walks redirects itself, checking the block predicate and
 * any same-host rule on every hop, and caps each body at 2 MB. Check drives a crawl whose time
 * allowance starts when the first response headers arrive and grows with each page that has
 * content. Analyse turns the collected pages into the Finding fields. Lookup starts from a
 * registry number instead and returns search results as candidate websites.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http.Headers;
using System.Buffers;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Text.Json;
using HtmlAgilityPack;

namespace SiteChecker;

public sealed class Checker : IDisposable
{
    /// <summary>
    /// Receives each absolute URI before it is requested, including every redirect target;
    /// returning true aborts that fetch with an IOException.
    /// </summary>
    public Func<string, bool>? BlockWebsite { get; set; }
    readonly HttpClient client;
    public Checker(HttpMessageHandler? handler = null)
    {
        // Redirects and decompression stay off in the default handler so that Fetch can vet each
        // hop and count compressed bytes before decoding them.
        var h = handler ?? new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None };
        // Timeouts come only from the cancellation tokens that Fetch and Check create, never from
        // the client itself.
        client = new(h) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("gzip, deflate, br");
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SiteChecker/0.1 (+desktop-research)");
    }
    /// <summary>
    /// These totals are shared by every Fetch on this instance and are changed only through
    /// Interlocked, so concurrent checks can update them.
    /// </summary>
    long downloadBytes; long requests;
    public long DownloadBytes => Interlocked.Read(ref downloadBytes);
    public long Requests => Interlocked.Read(ref requests);
    public void Dispose() => client.Dispose();

    /// <summary>
    /// The one-second limit makes a runaway match throw RegexMatchTimeoutException, which Check
    /// reports as a failure.
    /// </summary>
    static MatchCollection Matches(string s, string pattern) =>
        Regex.Matches(s, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(1));
    public static string Text(string html) => HtmlEvidence.Text(html);
    /// <summary>
    /// Converts markup to visible text, then collapses every whitespace run to one space.
    /// </summary>
    public static string Flat(string s) => Regex.Replace(Text(s), @"\s+", " ").Trim();
    /// <summary>
    /// Returns an eight-character number, or "" when the input fits neither form. For example, "
    /// 123 " becomes "00000123", "sc123456" becomes "SC123456", and "123456789" becomes "".
    /// </summary>
    public static string Number(string s)
    {
        s = s.Trim().ToUpperInvariant();
        if (Regex.IsMatch(s, @"^\d{1,8}$")) return s.PadLeft(8, '0');
        // Preserve registered prefixes; no fuzzy correction that may identify another company.
        if (Regex.IsMatch(s, @"^(?:[A-Z]{2}\d{6}|[A-Z]\d{7})$")) return s;
        return "";
    }
    public static Uri Address(string s)
    {
        if (!s.Contains("://")) s = "https://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https") || u.UserInfo.Length > 0 || !u.Host.Contains('.'))
            throw new ArgumentException("Enter a full website address, or a UK company number.");
        return u;
    }
    /// <summary>
    /// Reads an attribute value whether it is double-quoted, single-quoted or bare, then
    /// HTML-decodes it. When the attribute is absent, every group fails and the result is "". The
    /// key is placed into the pattern unescaped.
    /// </summary>
    static string Attr(string tag, string key)
    {
        var m = Regex.Match(tag, @"\b" + key + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
        return WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
    }
    public static List<Uri> Links(Page p) => HtmlEvidence.Links(p).Distinct().ToList();
    /// <summary>
    /// Each hop, up to eight in total, repeats the cancellation, block-list and host checks. It
    /// then resolves a relative Location against the current URI and continues. When host is given,
    /// any hop that leaves that host is refused.
    /// </summary>
    public async Task<Page> Fetch(Uri uri, CancellationToken token, string? host = null, int connectSeconds = 5, Action? connected = null, Finding? finding = null)
    {
        for (var hop = 0; hop < 8; hop++)
        {
        token.ThrowIfCancellationRequested();
        if (BlockWebsite?.Invoke(uri.AbsoluteUri) == true)
            throw new IOException("No Mine destination excluded before request.");
        if (host != null && uri.Host != host) throw new IOException("Linked page redirected off-site; skipped.");
        // This linked source bounds only the wait for response headers. The caller's token still
        // governs the body read.
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(token);
        connect.CancelAfter(TimeSpan.FromSeconds(connectSeconds));
        Interlocked.Increment(ref requests);
        if (finding is not null) { finding.TrafficMeasured = true; finding.Requests++; }
        HttpResponseMessage response;
        try { response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, connect.Token); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException($"Connection/response headers exceeded {connectSeconds}s: {uri}"); }
        using (response)
        {
        // The headers have arrived, so the connect limit is lifted before the body is read, which
        // may take longer.
        connect.CancelAfter(Timeout.InfiniteTimeSpan);
        // This callback runs on every hop that receives headers, redirects included. Check's
        // callback ignores every call after the first.
        connected?.Invoke();
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            var next = response.Headers.Location ?? throw new IOException("Redirect has no destination.");
            var destination = new Uri(uri, next);
            if (finding is not null) finding.RedirectTrail += $"{(int)response.StatusCode} {uri} -> {destination}\n";
            uri = destination;
            if (uri.Scheme is not ("http" or "https")) throw new IOException("Unsupported redirect.");
            continue;
        }
        response.EnsureSuccessStatusCode();
        var type = response.Content.Headers.ContentType?.MediaType ?? "";
        bool pdf = type.Equals("application/pdf", StringComparison.OrdinalIgnoreCase);
        // PDFs are read only when HtmlEvidence.RelevantPdf accepts the URI. Other types pass only
        // if they mention html, xml or text. An empty media type is let through.
        if (pdf && !HtmlEvidence.RelevantPdf(uri)) throw new IOException("Skipped unrelated PDF; only legal/company documents are inspected.");
        if (!pdf && type.Length > 0 && !type.Contains("html") && !type.Contains("xml") && !type.Contains("text"))
            throw new IOException("Skipped unsupported content (" + type + "); no image processing.");
        var contentLength = response.Content.Headers.ContentLength;
        // A declared oversize length stops here without reading. Bodies with no declared length
        // are limited by the two counters below.
        if (contentLength > 2_000_000) throw new IOException("Document exceeds the 2 MB download limit; body not read.");
        long receivedBytes = 0;
        using var stream = await response.Content.ReadAsStreamAsync(token);
        // Counts bytes as they arrive from the network, before decompression. It adds them to the
        // instance total and the finding total, and throws once this response passes 2 MB.
        using var raw = new CountingStream(stream, n =>
        {
            Interlocked.Add(ref downloadBytes, n);
            if (finding is not null) finding.DownloadBytes += n;
            receivedBytes += n;
            if (receivedBytes > 2_000_000) throw new IOException("Document exceeds the 2 MB transfer limit.");
        });
        Stream decoded = raw;
        // Content-Encoding lists codings in the order they were applied, so they are undone from
        // last to first. For example, "gzip, br" gets a Brotli decoder on the raw stream, with
        // GZip reading from it.
        foreach (var encoding in response.Content.Headers.ContentEncoding.Reverse())
            decoded = encoding.ToLowerInvariant() switch { "gzip" => new GZipStream(decoded, CompressionMode.Decompress), "deflate" => new ZLibStream(decoded, CompressionMode.Decompress), "br" => new BrotliStream(decoded, CompressionMode.Decompress), "identity" => decoded, _ => throw new IOException("Unsupported content encoding: " + encoding) };
        using var inflated = decoded;
        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024]; int n;
        while ((n = await decoded.ReadAsync(buffer, token)) > 0)
        {
            // Applies a separate 2 MB cap after decompression, so a small compressed body cannot
            // expand without bound in memory.
            if (ms.Length + n > 2_000_000) throw new IOException("Document exceeds the 2 MB decoded inspection limit.");
            ms.Write(buffer, 0, n);
        }
        if (pdf)
        {
            var text = await PdfText.Read(ms.ToArray(), token);
            // PDF text is HTML-encoded and wrapped as one paragraph, with line breaks turned into
            // br tags, so later text and regex steps can treat it like any HTML page.
            return new Page(uri, "<p>" + WebUtility.HtmlEncode(text).Replace("\n", "<br>") + "</p>");
        }
        Encoding textEncoding = Encoding.UTF8;
        // An unknown or unsupported charset makes GetEncoding throw ArgumentException. That is
        // swallowed, and UTF-8 stays in use.
        try { var charset = response.Content.Headers.ContentType?.CharSet?.Trim('"'); if (charset != null) textEncoding = Encoding.GetEncoding(charset); } catch (ArgumentException) { }
        return new Page(uri, textEncoding.GetString(ms.ToArray()));
        }
        }
        throw new IOException("Too many redirects.");
    }
    public static IEnumerable<string> CompanyNameCandidates(string text)
    {
        text = Regex.Replace(text, @"[()]", " ");
        var names = new List<string>();
        foreach (var sentence in Regex.Split(text, @"[\n;:,©]|(?<=\.)\s+"))
        foreach (Match m in Regex.Matches(sentence, @"\b((?:[\p{L}\d&'’.\-]+[ \t]+){1,20}?(?:Limited|L\.?T\.?D\.?|PLC|LLP|LLC|Inc\.?|Incorporated|GmbH))\b", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1)))
        {
            var name = Flat(m.Groups[1].Value);
            // Drops legal phrases such as "including but not limited" that end in the word limited
            // but are not names.
            if (Regex.IsMatch(name, @"\b(?:not|strictly|liability|including)\b.*\blimited$", RegexOptions.IgnoreCase)) continue;
            // Keep the company entity, not the clause before it.
            var actor = Regex.Matches(name, @"\b(?:is|are|by|through|incorporates|called|named|wherein)\s+|\b(?:19|20)\d{2}s\s+and\s+", RegexOptions.IgnoreCase);
            if (actor.Count > 0) { var a = actor[^1]; name = name[(a.Index + a.Length)..]; }
            name = Regex.Replace(name, @"^(?:and|a|an)\s+", "", RegexOptions.IgnoreCase).Trim();
            // Only the first cleaned name from IdentityRules is used. If it yields none, the
            // trimmed name stays.
            foreach (var actual in IdentityRules.Current.CleanNames(name)) { name = actual; break; }
            // Single-word results and names of four characters or fewer are discarded. Duplicates
            // that differ only in case collapse to one.
            if (name.Length > 4 && name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 1) names.Add(name);
        }
        return names.Distinct(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Looks only at the last 180 characters before a name. It is true when they end in a credit
    /// such as "Website designed and developed by", so a name that follows can be judged a designer
    /// credit.
    /// </summary>
    static bool IsDesignCredit(string before) =>
        Regex.IsMatch(before.Length <= 180 ? before : before[^180..], @"(?:(?:website|web|site)\s+(?:design(?:ed)?|develop(?:ed|ment)?|built|created)(?:\s+(?:and|&)\s+(?:design(?:ed)?|develop(?:ed|ment)?))?|designed|developed|built|powered)\s+(?:by\s*:?)\s*$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Addresses found in the visible text and in mailto links are all candidates. Mailto ones are
    /// also marked corroborated. Each candidate is either accepted or logged as held for review,
    /// and rejections are tested in order, so the first reason that applies is the one recorded.
    /// </summary>
    static void ExtractEmails(Page p, HashSet<string> emails, List<string> evidence)
    {
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Removes HTML comments first, so commented-out markup contributes no addresses.
        string raw = Regex.Replace(p.Html, "<!--.*?-->", " ", RegexOptions.Singleline);
        foreach (Match m in Matches(Text(raw), @"[A-Z0-9.!#$%&'*+/=?^_`{|}~-]+@[A-Z0-9](?:[A-Z0-9.-]*[A-Z0-9])?\.[A-Z]{2,}"))
            candidates.Add(m.Value);
        var trusted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match a in Matches(raw, @"<a\b[^>]*>"))
        {
            var href = Attr(a.Value, "href");
            if (!href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) continue;
            var mail = href["mailto:".Length..];
            // Drops any query such as ?subject= and percent-decoding from the mailto target before
            // matching an address in it.
            foreach (Match m in Matches(Uri.UnescapeDataString(mail.Split('?')[0]), @"[A-Z0-9.!#$%&'*+/=?^_`{|}~-]+@[A-Z0-9](?:[A-Z0-9.-]*[A-Z0-9])?\.[A-Z]{2,}"))
            {
                candidates.Add(m.Value); trusted.Add(m.Value);
            }
        }
        var host = p.Url!.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? p.Url.Host[4..] : p.Url.Host;
        foreach (var email in candidates)
        {
            var domain = email[(email.LastIndexOf('@') + 1)..];
            string? rejection = null;
            if (Regex.IsMatch(email, @"\.(png|jpg|jpeg|svg|webp|gif)$", RegexOptions.IgnoreCase)) rejection = "asset filename";
            else if (email.Equals("user@domain.com", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(domain, @"^(?:example\.(?:com|net|org)|example|localhost)$", RegexOptions.IgnoreCase)) rejection = "example/placeholder address";
            else if (trusted.Any(real => email.Length > real.Length && email.EndsWith(real, StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(email[..^real.Length], @"^\d+$"))) rejection = "numeric text joined to a corroborated mailto address";
            else if (!domain.Equals(host, StringComparison.OrdinalIgnoreCase) && !domain.EndsWith("." + host, StringComparison.OrdinalIgnoreCase)) rejection = "different email domain; association needs review";
            if (rejection != null) evidence.Add($"{p.Url} — contact held for review: {email} ({rejection})");
            else { emails.Add(email); evidence.Add($"{p.Url} — email candidate: {email}"); }
        }
    }
    /// <summary>
    /// Builds a Finding from the pages' company mentions and contact data. Names and numbers are
    /// taken only when the first page is classified as business identity research. Contact fields
    /// are filled only when company evidence is found.
    /// </summary>
    public static void Analyse(Finding f, List<Page> pages)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var numbers = new HashSet<string>();
        var emails = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var phones = new HashSet<string>(); var addresses = new HashSet<string>();
        var evidence = new List<string>(); var contacts = new HashSet<string>();
        var all = pages.SelectMany(HtmlEvidence.Mentions).ToList();
        var viable = all.Where(m => !IsExcluded(m)).ToList();
        // Removes a leading About, However, The or If only when the shorter name also occurs as
        // its own mention. For example, "The Acme Ltd" becomes "Acme Ltd" only if "Acme Ltd" was
        // also found.
        viable = viable.Select(m => { var shortened = Regex.Replace(m.Name, @"^(?:About|However,|The|If)\s+", "", RegexOptions.IgnoreCase); return shortened != m.Name && viable.Any(o => o.Name.Equals(shortened, StringComparison.OrdinalIgnoreCase)) ? m with { Name = shortened } : m; }).ToList();
        // If any named operator candidate exists, the selection narrows to operator candidates and
        // to other mentions that share a name with one. Otherwise every non-excluded mention
        // stays.
        var candidates = viable.Any(m => m.Role == "Operator candidate" && m.Name.Length > 0) ? viable.Where(m => m.Role == "Operator candidate" || viable.Any(owner => owner.Role == "Operator candidate" && owner.Name == m.Name)).ToList() : viable;
        f.HasOperatorEvidence = candidates.Any(m => m.Role == "Operator candidate");
        // The evidence JSON keeps all mentions, excluded ones included. The evidence lines below
        // likewise label each mention as excluded or kept.
        f.CandidateEvidence = JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true });
        f.SiteClassification = HtmlEvidence.ClassifyPage(pages.FirstOrDefault()?.Html ?? "") ?? "Business identity research";
        foreach (var m in all)
            evidence.Add(m.Url + " — " + (IsExcluded(m) ? (m.Role == "Website designer/provider" ? "excluded website designer name: " : "excluded " + m.Role + ": ") : "company mention: ") + (m.Name.Length > 0 ? m.Name : m.Number) + " [" + m.PageType + "; " + m.Placement + "; " + m.Role + "; weight " + m.Weight + "] Context: " + m.Context);
        if (f.SiteClassification == "Business identity research")
            foreach (var m in candidates) { if (m.Name.Length > 0) names.Add(m.Name); if (m.Number.Length > 0) numbers.Add(m.Number); }
        else evidence.Add("Identity selection held: " + f.SiteClassification);
        foreach (var p in pages)
        {
            var t = Text(p.Html);
            ExtractEmails(p, emails, evidence);
            foreach (Match a in Matches(p.Html, @"<a\b[^>]*>"))
            {
                var href = Attr(a.Value, "href");
                if (href.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) phones.Add(Uri.UnescapeDataString(href[4..]));
            }
            // Matches a plus-prefixed or zero-prefixed number followed by nine to thirteen digits
            // in total. Spaces, dots, brackets and hyphens may separate the digits.
            foreach (Match m in Matches(t, @"(?<!\w)(?:\+\d{1,3}[ .()-]*|0)\d(?:[ .()-]*\d){8,12}(?!\w)")) phones.Add(m.Value.Trim());
            foreach (Match m in Matches(p.Html, @"<address\b[^>]*>.*?</address>"))
                addresses.Add(Flat(m.Value));
            foreach (var u in Links(p).Where(u => Regex.IsMatch(u.AbsolutePath, "contact|get-in-touch", RegexOptions.IgnoreCase)))
                contacts.Add(u.ToString());
        }
        f.Company = names.Count + numbers.Count > 0 ? "Company evidence found" : "No company";
        f.Names = string.Join("; ", names); f.Numbers = string.Join("; ", numbers);
        f.Evidence = string.Join("\n", evidence.Distinct());
        // A non-business classification overrides the company verdict. Because of that, the
        // contact fields below stay unset for such sites.
        if (f.SiteClassification != "Business identity research") f.Company = "Not assessed — " + f.SiteClassification;
        if (f.Company == "Company evidence found")
        {
            f.Emails = string.Join("; ", emails); f.Phones = string.Join("; ", phones); f.Addresses = string.Join("; ", addresses);
            f.ContactPages = string.Join("; ", contacts);
        }
        // Prefers the first page whose path contains about or who-we-are, and otherwise falls back
        // to the home page. The summary source is the meta description, then up to three
        // paragraphs over 45 characters, then the whole page text, cut at 700 characters.
        var summaryPage = pages.FirstOrDefault(p => Regex.IsMatch(p.Url.AbsolutePath, "about|who-we-are", RegexOptions.IgnoreCase)) ?? pages.FirstOrDefault();
        if (summaryPage != null)
        {
            var meta = Matches(summaryPage.Html, @"<meta\b[^>]*>").Cast<Match>().FirstOrDefault(m => Attr(m.Value, "name").Equals("description", StringComparison.OrdinalIgnoreCase) || Attr(m.Value, "property").Equals("og:description", StringComparison.OrdinalIgnoreCase));
            var paragraphs = Matches(summaryPage.Html, @"<p\b[^>]*>.*?</p>").Cast<Match>().Select(m => Flat(m.Value)).Where(s => s.Length > 45).Take(3);
            var raw = meta == null ? string.Join(" ", paragraphs) : Attr(meta.Value, "content");
            if (string.IsNullOrWhiteSpace(raw)) raw = Flat(summaryPage.Html);
            f.About = (raw.Length <= 700 ? raw : raw[..700] + "…") + "\nSource: " + summaryPage.Url;
        }
        f.Notes += "\nPages inspected: " + string.Join(", ", pages.Select(p => p.Url));
    }
    public Task<Finding> Check(string input, int seconds, CancellationToken cancel) => Check(input, seconds, 30, cancel);
    /// <summary>
    /// Always returns a Finding rather than throwing for the handled failures. FetchStatus,
    /// FailureReasons and Notes record how far the check got.
    /// </summary>
    public async Task<Finding> Check(string input, int seconds, int crawlSeconds, CancellationToken cancel = default)
    {
        var f = new Finding { Input = input, CheckedAt = DateTimeOffset.Now.ToString("O") };
        var timer = Stopwatch.StartNew();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        var ct = deadline.Token;
        var pages = new List<Page>();
        bool connected = false;
        double due = 0, ceiling = 0;
        // The crawl clock starts at the first response headers, not when the check begins. For
        // example, with crawlSeconds 30 and headers at 2 s, the deadline is 32 s and the ceiling
        // is 92 s.
        void connectedOnce()
        {
            if (connected) return;
            connected = true;
            f.ConnectSeconds = Math.Round(timer.Elapsed.TotalSeconds, 3);
            due = timer.Elapsed.TotalSeconds + crawlSeconds;
            ceiling = timer.Elapsed.TotalSeconds + Math.Min(300, crawlSeconds * 3);
            deadline.CancelAfter(TimeSpan.FromSeconds(crawlSeconds));
        }
        // Each page with mentions, or a contact or legal page with more than 80 characters of
        // text, adds min(15, crawlSeconds) up to the ceiling. With the example above, the deadline
        // moves 32, 47, 62, 77, 92 and then stops.
        void extend(Page page)
        {
            if (ct.IsCancellationRequested) return;
            var length = Text(page.Html).Length;
            bool contentful = HtmlEvidence.Mentions(page).Count > 0 || HtmlEvidence.PageType(page.Url) is "Contact" or "Legal" && length > 80;
            if (!contentful) return;
            var newDue = Math.Min(ceiling, due + Math.Min(15, crawlSeconds));
            if (newDue <= due) return;
            due = newDue; f.TimeExtensions++;
            // CancelAfter replaces the earlier timer. The 1 ms floor keeps the delay positive when
            // the new deadline has already passed.
            deadline.CancelAfter(TimeSpan.FromSeconds(Math.Max(0.001, due - timer.Elapsed.TotalSeconds)));
        }
        try
        {
            var uri = Address(input);
            var home = await Fetch(uri, ct, null, seconds, connectedOnce, f);
            f.LoadSeconds = Math.Round(timer.Elapsed.TotalSeconds, 3);
            f.FinalUrl = home.Url.ToString(); f.HostChanged = !uri.Host.Equals(home.Url.Host, StringComparison.OrdinalIgnoreCase); f.FetchStatus = "Loaded"; pages.Add(home);
            // A home page that reads like a bot or JavaScript challenge ends the check early,
            // before any other page is fetched or analysed.
            if (Regex.IsMatch(Flat(home.Html), "^(just a moment|access denied|checking your browser)|verify (you are|you're) human|enable javascript and cookies", RegexOptions.IgnoreCase))
            { f.FetchStatus = "Blocked / browser challenge"; return f; }
            extend(home);
            // Only up to five paths with identity-related keywords are followed. Contact pages
            // come first, then legal pages, then the rest.
            var links = Links(home).Where(u => Regex.IsMatch(u.AbsolutePath, "about|contact|legal|terms|privacy|imprint|who-we-are", RegexOptions.IgnoreCase))
                .OrderBy(u => HtmlEvidence.PageType(u) == "Contact" ? 0 : HtmlEvidence.PageType(u) == "Legal" ? 1 : 2).Take(5);
            var seen = new HashSet<string> { home.Url.AbsoluteUri };
            foreach (var u in links)
                if (seen.Add(u.AbsoluteUri))
                try
                {
                    var p = await Fetch(u, ct, home.Url.Host, seconds, null, f);
                    if (!pages.Any(x => x.Url == p.Url)) { pages.Add(p); extend(p); }
                    // Marks the post-redirect address as seen too, so a later link pointing there
                    // is not fetched again.
                    seen.Add(p.Url.AbsoluteUri);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or TimeoutException) { f.FailureReasons += u + ": " + ErrorDetails(ex) + "\n"; f.Notes += u + ": " + ErrorDetails(ex) + "\n"; }
            ct.ThrowIfCancellationRequested();
            // At this point, Notes holds only per-link failures, so any text means at least one
            // page was missing.
            var partial = f.Notes.Length > 0;
            if (partial) f.FetchStatus = "Partial";
            Analyse(f, pages);
            if (f.Company == "No company" && partial) f.Company = "Inconclusive — partial check";
        }
        catch (OperationCanceledException)
        {
            // A cancellation from the caller is reported as Cancelled. Otherwise the crawl
            // deadline expired, and any pages already fetched are still analysed.
            f.FetchStatus = cancel.IsCancellationRequested ? "Cancelled" : pages.Count > 0 ? "Time exhausted with evidence" : "Timed out";
            if (pages.Count > 0) { Analyse(f, pages); if (f.Company == "No company") f.Company = "Inconclusive — partial check"; }
            f.FailureReasons += cancel.IsCancellationRequested ? "User cancelled." : $"Crawl allowance expired (base {crawlSeconds}s, {f.TimeExtensions} progress extensions, maximum {Math.Min(300, crawlSeconds * 3)}s after initial response); remaining content was not checked.";
            f.Notes += f.FailureReasons;
        }
        catch (Exception ex) when (ex is ArgumentException or HttpRequestException or IOException or InvalidDataException or RegexMatchTimeoutException or TimeoutException)
        {
            // A connect timeout on the home page arrives here as a TimeoutException, not as a
            // cancellation.
            f.FetchStatus = ex is TimeoutException ? "Timed out" : "Failed";
            f.FailureReasons += ErrorDetails(ex); f.Notes += f.FailureReasons;
        }
        finally { f.TotalSeconds = Math.Round(timer.Elapsed.TotalSeconds, 3); }
        f.Notes += "\nHTTP HTML inspection; no browser rendering. Names/numbers are website claims, not verified ownership. No company means no evidence on inspected pages only.";
        return f;
    }
    /// <summary>
    /// Joins the message chain with arrows, so an outer message "A" with an inner "B" becomes "A →
    /// B".
    /// </summary>
    public static string ErrorDetails(Exception ex) =>
        ex.Message + (ex.InnerException == null ? "" : " → " + ErrorDetails(ex.InnerException));
    /// <summary>
    /// Requires a normalisable number, then reads the company name from the registry page's first
    /// h1 heading. It also returns up to five distinct web results from a Bing RSS search as
    /// candidate sites, excluding the registry's own host.
    /// </summary>
    public async Task<(string Name, string Registry, List<string> Candidates)> Lookup(string number, int seconds, CancellationToken cancel, int connectSeconds = 5, Finding? traffic = null)
    {
        number = Number(number);
        if (number.Length == 0) throw new ArgumentException("Use a UK company number: up to eight digits, or a valid eight-character prefixed number.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // A single deadline covers both the registry fetch and the search request.
        deadline.CancelAfter(TimeSpan.FromSeconds(seconds));
        var ct = deadline.Token;
        var registry = "https://find-and-update.company-information.service.gov.uk/company/" + number;
        var html = (await Fetch(new Uri(registry), ct, null, connectSeconds, null, traffic)).Html;
        var title = Matches(html, @"<h1\b[^>]*>.*?</h1>").Cast<Match>().FirstOrDefault();
        var name = title == null ? "" : Flat(title.Value);
        // A missing heading, or one containing "problem", is treated as an error page rather than
        // a company name.
        if (name.Length == 0 || name.Contains("problem", StringComparison.OrdinalIgnoreCase)) throw new IOException("Registry page did not provide a company name. Open the registry link for manual review.");
        var candidates = new List<string>();
        try
        {
            var q = Uri.EscapeDataString("\"" + number + "\" " + name + " official website");
            var rss = XDocument.Parse((await Fetch(new Uri("https://www.bing.com/search?format=rss&q=" + q), ct, null, connectSeconds, null, traffic)).Html);
            candidates = rss.Descendants("item").Select(i => i.Element("link")?.Value ?? "")
                .Where(s => Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Scheme is "https" or "http" && !u.Host.EndsWith("company-information.service.gov.uk")).Distinct().Take(5).ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or System.Xml.XmlException or OperationCanceledException or TimeoutException) { cancel.ThrowIfCancellationRequested(); }
        return (name, registry, candidates);
    }
    /// <summary>
    /// Mentions in these seven roles are recorded as evidence but never become operator candidates.
    /// </summary>
    internal static bool IsExcluded(CompanyMention m) => m.Role is "Customer/testimonial" or "Bank/payment reference" or "Website designer/provider" or "Service provider" or "Other registration reference" or "Generic company description" or "Product description";
}
