/*
 * Finds and reads public web sources for a registered company. SearchUrl and LocalQuery build
 * search-engine addresses. Rank turns the hits into scored, deduplicated candidates, using Unwrap
 * and Allowed to decode engine redirects and drop blocked hosts. Mine fetches a chosen page and up
 * to four same-site contact, about or legal pages; InspectHtml takes a page already rendered in a
 * browser. Both hand off to Inspect, which gathers phones, emails, addresses and a summary, and
 * judges identity from Checker.Analyse's names and numbers. The exclusion lists are loaded lazily
 * from files beside the program on first use and shared by every Allowed call.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using SiteChecker;
using Page = SiteChecker.Page;

namespace B2BMiner;

public static class TerritoryWeb
{
    // Reads the current address, markup and visible text of a page open in the browser.
    internal const string ReadContactSnapshot =
        "(() => ({ url: location.href, html: document.documentElement.outerHTML.slice(0,1800000),\n" +
        "    text: (document.body?.innerText || '').slice(0,500000) }))()";

    /// <summary>
    /// Holds the three values the ReadContactSnapshot script returns; Html and Text arrive already
    /// cut by the script to 1,800,000 and 500,000 characters.
    /// </summary>
    internal sealed record ContactSnapshot(string Url, string Html, string Text);

    /// <summary>
    /// Matches an optional + or 00, then a digit followed by 7 to 31 more digits, so 8 to 32 digits
    /// in all. Spaces, tabs, brackets, dots, dashes or zero-width characters may sit between the
    /// digits. The lookarounds reject a run glued to a word character or a plus, or one that
    /// carries on into more digits. The one-second timeout bounds backtracking on long text.
    /// </summary>
    private static readonly Regex PublishedPhone = new(
        "(?<![\\w+])(?:\\+|00)?[0-9](?:[\\p{Zs}\\t().\\-\\u200b\\u200c\\u200d\\ufeff]*[0-9]){7,31}(?!\\w|[\\p{Zs}\\t().-]*[0-9])",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    private static readonly Regex PublishedEmail = new("(?<![\\w.@])[A-Z0-9.!#$%&'*+/=?^_`{|}~-]+@[A-Z0-9](?:[A-Z0-9.-]*[A-Z0-9])?\\.[A-Z]{2,}(?![\\w@])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Elements treated as blocks get a newline before and after in ContactText. Without this, text
    /// from adjacent cells or paragraphs would join, and two separate numbers could read as one
    /// long run of digits.
    /// </summary>
    private static readonly HashSet<string> ContactBlocks = new(
        "html body p div section article header footer address li td th h1 h2 h3 h4 h5 h6 blockquote main nav aside ul ol dl dt dd table tr br".Split(' '));

    /// <summary>
    /// Builds the visible text of a page by a depth-first walk. It skips comments, non-rendered
    /// elements, anything marked hidden or aria-hidden, and inline display:none or
    /// visibility:hidden. On a listing it also skips footer and nav, so the directory's own
    /// site-wide contacts are not taken as the business's. A null root gives an empty string.
    /// </summary>
    private static string ContactText(HtmlNode? root, bool listing)
    {
        StringBuilder text = new();

        void Walk(HtmlNode node)
        {
            if (node.NodeType == HtmlNodeType.Comment || node.Name is "head" or "script" or "select" or "style" or "input" or "noscript" or "template" or "textarea"
                || node.Attributes.Contains("hidden") || node.GetAttributeValue("aria-hidden", "") == "true"
                || Regex.IsMatch(node.GetAttributeValue("style", ""), @"(?:^|;)\s*(?:display\s*:\s*none|visibility\s*:\s*hidden)\b", RegexOptions.IgnoreCase)
                || listing && node.Name is "footer" or "nav")
                return;
            if (node.NodeType == HtmlNodeType.Text)
            {
                // De-entitizing turns entities such as &nbsp; into real characters, which the
                // phone pattern's \p{Zs} class then treats as separators.
                text.Append(HtmlEntity.DeEntitize(node.InnerText));
                return;
            }
            bool block = ContactBlocks.Contains(node.Name);
            if (block) text.Append('\n');
            foreach (HtmlNode child in node.ChildNodes) Walk(child);
            if (block) text.Append('\n');
        }
        if (root is not null) Walk(root);
        return text.ToString();
    }

    /// <summary>
    /// Keeps a match only if it is international (a leading + or 00) or, once stripped to digits,
    /// an 11-digit national number that starts with 0 and then a non-zero digit. For example,
    /// "01632 960123" becomes "01632960123", which has 11 digits and passes, while a bare
    /// "12345678" is dropped. Results that TerritoryStore.DialNumber reduces to empty are skipped.
    /// </summary>
    private static IEnumerable<string> PublishedPhones(string text)
    {
        // A visually invisible separator would otherwise hide a complete number from one source only.
        foreach (Match match in PublishedPhone.Matches(Regex.Replace(text, "[\\u200b\\u200c\\u200d\\ufeff]", "")))
        {
            string raw = match.Value;
            if (!raw.StartsWith('+') && !raw.StartsWith("00") && !Regex.IsMatch(Regex.Replace(raw, "[^0-9]", ""), "^0[1-9][0-9]{9}$"))
                continue;
            string phone = TerritoryStore.DialNumber(raw);
            if (phone.Length > 0) yield return phone;
        }
    }

    private static IEnumerable<string> PublishedEmails(string text, Uri page)
    {
        string host = page.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? page.Host[4..] : page.Host;
        foreach (Match match in PublishedEmail.Matches(text))
        {
            string email = TerritoryStore.EmailAddress(match.Value);
            if (email.Length == 0) continue;
            string domain = email[(email.LastIndexOf('@') + 1)..];
            if (!Domain(domain, host)
                || Regex.IsMatch(email, @"\.(png|jpg|jpeg|svg|webp|gif)$", RegexOptions.IgnoreCase))
                continue;
            yield return email;
        }
    }

    private static IEnumerable<string> StructuredPhones(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in node.EnumerateArray())
                foreach (string phone in StructuredPhones(item)) yield return phone;
        else if (node.ValueKind == JsonValueKind.Object)
        {
            if (node.TryGetProperty("telephone", out JsonElement value))
            {
                foreach (JsonElement item in value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().ToArray() : [value])
                {
                    if (item.ValueKind != JsonValueKind.String) continue;
                    string phone = TerritoryStore.DialNumber(item.GetString() ?? "");
                    if (phone.Length > 0) yield return phone;
                }
            }
            foreach (string key in new[] { "@graph", "contactPoint", "mainEntity", "location" })
                if (node.TryGetProperty(key, out JsonElement child))
                    foreach (string phone in StructuredPhones(child)) yield return phone;
        }
    }

    /// <summary>
    /// Warns only when the identity label is exactly the one Inspect sets when neither number nor
    /// name matched. A finding from NoFields carries a different label and so yields the empty
    /// string.
    /// </summary>
    internal static string EntityWarning(TerritoryFinding? finding) =>
        finding is { Identity: "Source identity needs review" }
        ? "RED FLAG — Possible non-limited entity / company match unconfirmed. The page has not established the selected company's legal identity. You can phone to clarify; this is a suspicion, not a confirmed classification."
        : "";

    /// <summary>
    /// This order also decides how engine names are listed in each candidate Rank returns.
    /// </summary>
    public static readonly string[] Engines = ["Brave", "Google", "Bing", "DuckDuckGo", "Mojeek"];

    private static readonly string[] Social =
    [
        "facebook.com", "instagram.com", "linkedin.com", "x.com", "twitter.com", "tiktok.com", "youtube.com", "bsky.app"
    ];
    /// <summary>
    /// Matched by domain suffix in Allowed, so any subdomain of these hosts is refused as well.
    /// </summary>
    private static readonly string[] EnginesAndDirectories =
    [
        "google.com", "google.co.uk", "bing.com", "search.brave.com", "duckduckgo.com", "mojeek.com",
        "gov.uk", "companieshouse.gov.uk", "thegazette.co.uk", "company-information.service.gov.uk",
        "opencorporates.com", "companydirectorcheck.com", "dnb.com", "kompass.com", "tracxn.com", "crunchbase.com",
        "yell.com", "cylex-uk.co.uk", "192.com", "scoot.co.uk", "trustpilot.com", "checkatrade.com", "bark.com",
        "rightmove.co.uk", "zoopla.co.uk", "webometrics.info", "companystack.co.uk", "identeco.co.uk", "kompanies.co.uk",
        "bringo.co.uk", "companywall.co.uk", "justregistered.co.uk", "safetybizz.com"
    ];
    /// <summary>
    /// Read once from a JSON file in the program folder on first access. A missing or malformed
    /// file throws at that point, and Lazy's default mode caches the exception, so later accesses
    /// throw it again. A JSON null gives an empty dictionary.
    /// </summary>
    public static readonly Lazy<Dictionary<string, string[]>> AuditedSources = new(() =>
        JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "research-do-not-use.json"))) ?? []);

    /// <summary>
    /// Combines the built-in hosts, every host listed in AuditedSources and NoMineDomains.json.
    /// Each entry is trimmed and stripped of leading dots, so ".example.com" still works with
    /// Domain; empty entries are dropped and duplicates removed.
    /// </summary>
    private static readonly Lazy<string[]> Excluded = new(() =>
        (EnginesAndDirectories.Concat(AuditedSources.Value.Values.SelectMany(x => x)).Concat(JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "NoMineDomains.json"))) ?? [])
            .Select(host => host.Trim().TrimStart('.')).Where(host => host.Length > 0)).Distinct().ToArray());
    /// <summary>
    /// Legal suffixes and filler words that Tokens drops, so they never count as evidence that a
    /// result names the company. Ordinal comparison is enough because Tokens lowercases first.
    /// </summary>
    private static readonly HashSet<string> Common = new(["limited", "ltd", "llp", "plc", "the", "and", "co", "uk", "company", "group", "holdings"], StringComparer.Ordinal);
    private static readonly Regex Agent = new(@"\b(company formation agents?|company formation services?|registered office (address |address and )?services?|virtual office packages?|officers? – companies house)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    private static readonly Regex ReviewPlatform = new(@"(?:^|\.)(?:tripadvisor|yelp)\.(?:com|[a-z]{2}|(?:co|com)\.[a-z]{2})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Read once from an embedded resource. If the resource is absent the stream is null, and the
    /// StreamReader constructor throws on first access.
    /// </summary>
    public static readonly Lazy<string> ReadResults = new(() =>
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("B2BMiner.TerritoryResults");
        using StreamReader reader = new(stream!);
        return reader.ReadToEnd();
    });
    /// <summary>
    /// A UK postcode shape with an optional inner space, case-insensitive. Both "SW1A 1AA" and
    /// "sw1a1aa" match.
    /// </summary>
    private static readonly Regex Postcode = new(@"\b[A-Z]{1,2}\d[A-Z\d]?\s*\d[A-Z]{2}\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// The two text labels stand for the ReviewPlatform rule, which has no single domain entry in
    /// Excluded.
    /// </summary>
    internal static IEnumerable<string> BuiltInBlocks => [.. Excluded.Value, "Tripadvisor (regional sites)", "Yelp (regional sites)"];

    internal static bool SearchPage(Uri page, string engine)
    {
        string host = page.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? page.Host[4..] : page.Host;
        return engine switch
        {
            "Brave" => host is "search.brave.com" && page.AbsolutePath == "/search",
            "Google" => host is "google.com" or "google.co.uk" && page.AbsolutePath == "/search",
            "Bing" => host is "bing.com" && page.AbsolutePath == "/search",
            "DuckDuckGo" => Domain(host, "duckduckgo.com") && page.Query.Contains("q=", StringComparison.Ordinal),
            "Mojeek" => host is "mojeek.com" && page.AbsolutePath == "/search",
            _ => false
        };
    }

    /// <summary>
    /// Recognises the redirect links engines wrap around their results. Unwrap decodes the Google,
    /// DuckDuckGo and Bing forms; the Brave form is only recognised here.
    /// </summary>
    internal static bool SearchResultWrapper(Uri page) =>
        (page.Host == "search.brave.com" && page.AbsolutePath.TrimEnd('/') == "/go/v1")
        || (Domain(page.Host, "google.com") || Domain(page.Host, "google.co.uk")) && page.AbsolutePath is "/goto" or "/url" or "/local_url"
        || Domain(page.Host, "bing.com") && page.AbsolutePath == "/ck/a"
        || Domain(page.Host, "duckduckgo.com") && page.AbsolutePath.StartsWith("/l/", StringComparison.Ordinal);

    /// <summary>
    /// An empty query falls back to Query(company). The text is escaped with EscapeDataString, so
    /// quotes and spaces reach the engine encoded. An engine not in the switch throws
    /// ArgumentException.
    /// </summary>
    public static Uri SearchUrl(string engine, Company company, string query)
    {
        string prefix = engine switch
        {
            "Google" => "https://www.google.co.uk/search?q=",
            "Bing" => "https://www.bing.com/search?q=",
            "Brave" => "https://search.brave.com/search?q=",
            "DuckDuckGo" => "https://duckduckgo.com/?ia=web&q=",
            "Mojeek" => "https://www.mojeek.com/search?q=",
            _ => throw new ArgumentException("Choose a search engine.")
        };
        return new(prefix + Uri.EscapeDataString(query.Length == 0 ? Query(company) : query));
    }

    /// <summary>
    /// Embedded quotes are removed first so they cannot end the exact-phrase search early.
    /// </summary>
    private static string Phrase(string text) => "\"" + text.Replace("\"", "") + "\"";
    /// <summary>
    /// For example, a name of "ACME WIDGETS LTD" and a number of "01234567" give "\"ACME WIDGETS
    /// LTD\" \"01234567\"". An empty number leaves only the name phrase.
    /// </summary>
    public static string Query(Company company) => Phrase(company.Name) + (company.Number.Length == 0 ? "" : " " + Phrase(company.Number));
    // Local search uses the company name without its legal suffix.
    private static string TradingName(Company company) => Regex.Replace(company.Name, @"\s+(?:LIMITED|LTD|LLP|PLC)\.?$", "", RegexOptions.IgnoreCase).Trim();
    /// <summary>
    /// Splits the address at commas and returns the part just before the first part that holds a
    /// postcode. This only happens when the postcode part is third or later, so the first part is
    /// never returned. "1 High St, Leeds, LS1 1AA" gives "Leeds", while "1 High St, LS1 1AA" gives
    /// "".
    /// </summary>
    private static string Town(Company company)
    {
        string[] lines = company.Address.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        int postcode = Array.FindIndex(lines, line => Postcode.IsMatch(line));
        return postcode > 1 ? lines[postcode - 1] : "";
    }
    /// <summary>
    /// "Acme Widgets Ltd" at "1 High St, Leeds, LS1 1AA" gives "\"Acme Widgets\" \"Leeds\"". With
    /// no town it falls back to the stored postcode, and with neither only the name phrase is used.
    /// </summary>
    public static string LocalQuery(Company company)
    {
        string place = Town(company);
        if (place.Length == 0) place = company.Postcode;
        return Phrase(TradingName(company)) + (place.Length == 0 ? "" : " " + Phrase(place));
    }

    /// <summary>
    /// Needs an exact host or a dot before the suffix, so "notexample.com" does not match
    /// "example.com".
    /// </summary>
    private static bool Domain(string host, string domain) => host.Equals(domain, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
    private static bool IsSocial(string host) => Social.Any(domain => Domain(host, domain));
    /// <summary>
    /// A first path segment naming a directory section, followed by at least one more segment,
    /// marks a single business listing.
    /// </summary>
    private static bool IsListing(Uri url) => Regex.IsMatch(url.AbsolutePath, "^/(?:business|businesses|takeaways|restaurants|listing|listings)/[^/]+", RegexOptions.IgnoreCase);
    /// <summary>
    /// Accepts only absolute http or https addresses with a dotted DNS name, no user info and the
    /// default port; IP literals fail the DNS check. localhost, .local and .internal hosts are
    /// refused. A trailing dot is removed both for the check and in the result, so "example.com."
    /// and "example.com" compare equal, and the fragment is dropped. On failure uri is null.
    /// </summary>
    public static bool PublicUrl(string url, out Uri uri)
    {
        if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? parsed) && parsed.Scheme is "https" or "http"
            && parsed.UserInfo.Length == 0 && parsed.IsDefaultPort && parsed.HostNameType == UriHostNameType.Dns && parsed.Host.Contains('.')
            && !Domain(parsed.Host.TrimEnd('.'), "localhost") && !Domain(parsed.Host.TrimEnd('.'), "local") && !Domain(parsed.Host.TrimEnd('.'), "internal"))
        {
            uri = new UriBuilder(parsed) { Host = parsed.Host.TrimEnd('.'), Fragment = "" }.Uri;
            return true;
        }
        uri = null!;
        return false;
    }
    /// <summary>
    /// Besides PublicUrl, this refuses review platforms, the built-in exclusions and any
    /// caller-supplied blocked domains, all by domain suffix. On amazonaws.com only the path prefix
    /// for Companies House document images is refused; other paths on that host are allowed.
    /// </summary>
    public static bool Allowed(string url, out Uri uri, ISet<string>? blocked = null)
    {
        if (!PublicUrl(url, out uri)) return false;
        string host = uri.Host;
        return !ReviewPlatform.IsMatch(host) && !Excluded.Value.Any(domain => Domain(host, domain))
            && (blocked is null || !blocked.Any(domain => Domain(host, domain))) && (!Domain(host, "amazonaws.com") || !uri.AbsolutePath.StartsWith("/document-api-images-live.ch.gov.uk/", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// The title falls back to the host when it is blank, and the source type is chosen with the
    /// same social and listing tests Rank uses.
    /// </summary>
    internal static TerritoryCandidate BrowserCandidate(Uri page, string? title, string engine) =>
        new(page.AbsoluteUri, string.IsNullOrWhiteSpace(title) ? page.Host : title.Trim(), IsSocial(page.Host) ? "Social profile" : IsListing(page) ? "Business listing" : "Website", "Selected in browser", engine);
    internal static bool SameCandidateSite(TerritoryCandidate first, TerritoryCandidate second)
    {
        static string Host(Uri uri) => uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
        Uri a = new(first.Url), b = new(second.Url);
        return Host(a).Equals(Host(b), StringComparison.OrdinalIgnoreCase)
            && (!IsSocial(a.Host) || a.PathAndQuery.TrimEnd('/').Equals(b.PathAndQuery.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// "The Acme Widget Co Ltd" gives "acme" and "widget": runs of letters and digits are
    /// lowercased, and single characters and Common words are removed.
    /// </summary>
    private static IEnumerable<string> Tokens(string value) => Regex.Matches(value.ToLowerInvariant(), @"[\p{L}\p{N}]+")
        .Select(match => match.Value).Where(word => word.Length > 1 && !Common.Contains(word)).Distinct();
    /// <summary>
    /// Keeps letters and digits in upper case, so "LS1 1AA" and "ls11aa" both become "LS11AA".
    /// </summary>
    private static string Compact(string value) => new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    // The ranking is deterministic and intentionally conservative: identifiers and exact coherent
    // name plus postcode evidence may recommend a result; ambiguous name or address fragments do not.
    public static IReadOnlyList<TerritoryCandidate> Rank(Company company, IEnumerable<TerritorySearchHit> hits, int resultLimit = 20, ISet<string>? blocked = null)
    {
        string[] companyWords = Tokens(company.Name).ToArray();
        string town = Town(company), tradingName = TradingName(company), postcode = Compact(company.Postcode);
        List<(TerritoryCandidate Candidate, string Identity, int Score)> ranked = [];
        foreach (TerritorySearchHit hit in hits)
        {
            // Unwrap returns "" for anything that is not a public address, which Allowed then
            // refuses.
            if (!Allowed(Unwrap(hit.Url), out Uri uri, blocked)) continue;
            if (uri.AbsolutePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) continue;
            // Formation agents and registered-office services are not source ownership evidence.
            if (Agent.IsMatch(hit.Title) || Agent.IsMatch(hit.Snippet)) continue;
            bool social = IsSocial(uri.Host);
            bool listing = !social && IsListing(uri);
            // Network home pages and login, search and share paths are not profiles of the
            // business.
            if (social && (uri.AbsolutePath == "/" || Regex.IsMatch(uri.AbsolutePath, "^/(login|signin|search|share|groups|intent|accounts)(/|$)", RegexOptions.IgnoreCase))) continue;
            string evidence = hit.Title + " " + hit.Snippet;
            HashSet<string> words = Tokens(evidence).ToHashSet();
            // Host and path tokens are joined with no separator, so "acme-widgets.co.uk" gives
            // "acmewidgets" (co and uk are Common). This equals the company words "acme" and
            // "widgets" joined, which sets hostMatch.
            string resultHost = string.Concat(Tokens(uri.Host + " " + uri.AbsolutePath));
            // The number must stand alone, not inside a longer run of letters or digits.
            bool number = company.Number.Length > 0 && Regex.IsMatch(evidence, @"(?<![A-Z0-9])" + Regex.Escape(company.Number) + @"(?![A-Z0-9])", RegexOptions.IgnoreCase);
            bool exactName = company.Name.Length > 0 && evidence.Contains(company.Name, StringComparison.OrdinalIgnoreCase);
            string[] resultPostcodes = Postcode.Matches(evidence).Select(match => Compact(match.Value)).Distinct().ToArray();
            bool exactPostcode = postcode.Length > 0 && resultPostcodes.Contains(postcode);
            bool exactTown = town.Length > 0 && Regex.IsMatch(evidence, @"(?<!\w)" + Regex.Escape(town) + @"(?!\w)", RegexOptions.IgnoreCase);
            // A one-word name needs the registration number, an exact place or the exact name.
            if (companyWords.Length == 1 && (postcode.Length > 0 || town.Length > 0) && !number && !exactPostcode && !exactTown && !exactName) continue;
            // A result that shows some other postcode is dropped unless the number or the exact
            // town supports it.
            if (!number && postcode.Length > 0 && resultPostcodes.Length > 0 && !exactPostcode && !exactTown) continue;
            // A social snippet shaped like "Name, Place, UK" is dropped when neither the number,
            // the postcode nor the registered town backs it up.
            if ((!number && !exactPostcode && !exactTown)
                && social && town.Length > 0 && tradingName.Length > 0
                && Regex.IsMatch(hit.Snippet, Regex.Escape(tradingName) + @",\s*[\p{L} -]+,\s*(?:UK|United Kingdom|England|Scotland|Wales)\b", RegexOptions.IgnoreCase)) continue;
            int matchedWords = companyWords.Count(words.Contains);
            bool hostMatch = companyWords.Length > 0 && resultHost.Contains(string.Concat(companyWords), StringComparison.Ordinal);
            // Without the number, exact name or host match, at least half the name words must
            // appear. With 4 words, 2 matches pass (2*2 is not below 4) and 1 match is dropped.
            if (!number && !exactName && !hostMatch && (matchedWords == 0 || matchedWords * 2 < companyWords.Length)) continue;
            // With the number, exact postcode, exact name and 2 matched words on a website, the
            // score is 90+55+40+24+12 = 221.
            int score = (number ? 90 : 0) + (exactPostcode ? 55 : exactTown ? 30 : 0) + (exactName ? 40 : 0) + (hostMatch ? 25 : 0) + matchedWords * 12 + (social ? 15 : listing ? 0 : 12);
            // Social results keep their path, and for profile.php their query, so different
            // profiles on one network stay distinct. Other results collapse to one per host.
            string identity = uri.Host.ToLowerInvariant().Replace("www.", "") + (social ? uri.AbsolutePath.TrimEnd('/').ToLowerInvariant() + (uri.AbsolutePath == "/profile.php" ? uri.Query : "") : "");
            // The reason label names the strongest evidence present, checked in the same order as
            // the score weights.
            ranked.Add((new(uri.AbsoluteUri, hit.Title, social ? "Social profile" : listing ? "Business listing" : "Website",
                number ? "Registration number in search result" : exactPostcode ? "Name and postcode match" : exactTown ? "Name and town match" : exactName ? "Company name in search result" : hostMatch ? "Business name resembles the address" : "Name words in search result", hit.Engine), identity, score));
        }
        // GroupBy keeps the order in which groups first appear, so groups come out by best score
        // and each group's first row is its highest-scoring hit. Each row carries a single engine,
        // so the combined Engines field lists every engine that found that source, in Engines
        // order. Take counts groups, not hits.
        return ranked.OrderByDescending(row => row.Score).GroupBy(row => row.Identity, StringComparer.OrdinalIgnoreCase)
            .Take(resultLimit).Select(group => group.First().Candidate with { Engines = string.Join(", ", Engines.Where(engine => group.Any(row => row.Candidate.Engines == engine))) }).ToList();
    }

    /// <summary>
    /// Returns the address a search redirect points to, or the address itself when it is not a
    /// redirect. The local Query helper returns the first key=value pair with the given key,
    /// URL-decoded.
    /// </summary>
    private static string Unwrap(string url)
    {
        if (!PublicUrl(url, out Uri uri)) return "";
        string Query(string key) => uri.Query.TrimStart('?').Split('&').Select(part => part.Split('=', 2)).Where(pair => pair.Length == 2 && pair[0] == key).Select(pair => WebUtility.UrlDecode(pair[1])).FirstOrDefault() ?? "";
        if ((Domain(uri.Host, "google.com") || Domain(uri.Host, "google.co.uk")) && uri.AbsolutePath is "/url" or "/goto" or "/local_url")
            return new[] { "url", "q", "u" }.Select(Query).FirstOrDefault(value => PublicUrl(value, out _)) ?? "";
        if (Domain(uri.Host, "duckduckgo.com") && uri.AbsolutePath.StartsWith("/l/")) return Query("uddg");
        // Bing puts "a1" before a URL-safe base64 address. The '-' and '_' characters are mapped
        // back, and padding is restored to a multiple of four, so 10 characters become 12. Invalid
        // base64 gives "".
        if (Domain(uri.Host, "bing.com") && uri.AbsolutePath == "/ck/a" && Query("u") is { Length: > 2 } wrapped && wrapped.StartsWith("a1"))
        {
            try { string value = wrapped[2..].Replace('-', '+').Replace('_', '/'); return Encoding.UTF8.GetString(Convert.FromBase64String(value.PadRight((value.Length + 3) / 4 * 4, '='))); }
            catch (FormatException) { return ""; }
        }
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Refuses an address that Allowed rejects, and makes the Checker refuse blocked websites too.
    /// The caller's token is linked to a 30-second limit for the whole read. The first page must
    /// load; up to four same-host Contact, About or Legal links follow, with Contact first.
    /// </summary>
    public static async Task<TerritoryFinding> Mine(Company company, string url, CancellationToken token, HttpMessageHandler? handler = null, ISet<string>? blocked = null)
    {
        if (!Allowed(url, out Uri source, blocked)) throw new ArgumentException("Choose a public business website or social profile.");
        using Checker checker = new(handler) { BlockWebsite = website => !Allowed(website, out _, blocked) };
        using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        stop.CancelAfter(TimeSpan.FromSeconds(30));
        List<Page> pages = [];
        string status = "Read public page";
        try
        {
            Page first = await checker.Fetch(source, stop.Token, null, 7).ConfigureAwait(false);
            if (IsAccessPage(first)) return NoFields(source, "Page needs sign-in, verification or browser access.");
            pages.Add(first);
            // Social profile links are website candidates rather than business evidence.
            if (!IsSocial(first.Url.Host) && !IsListing(first.Url))
                foreach (Uri linked in SiteChecker.Checker.Links(first)
                    .Where(link => link.Host == first.Url.Host && link != first.Url && HtmlEvidence.PageType(link) is "Contact" or "About" or "Legal")
                    .OrderBy(link => HtmlEvidence.PageType(link) == "Contact" ? 0 : 1).Distinct().Take(4))
                    try
                    {
                        // A linked page that fails or asks for access only marks the result as
                        // partial. Cancellation is not caught here, so it reaches the outer
                        // handlers.
                        Page page = await checker.Fetch(linked, stop.Token, first.Url.Host, 6).ConfigureAwait(false);
                        if (!IsAccessPage(page)) pages.Add(page);
                        else status = "Partial · some pages require browser access";
                    }
                    catch (Exception error) when (error is HttpRequestException or IOException or TimeoutException or InvalidDataException)
                    { status = "Partial · some linked pages could not be read"; }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // This filter catches only the 30-second limit; cancellation by the caller passes
            // through. Because the first page is always added before any link is read, a non-empty
            // list here means at least the source page was read.
            if (pages.Count == 0) return NoFields(source, "Page timed out.");
            status = "Partial · inspection timed out";
        }
        catch (Exception error) when (error is HttpRequestException or IOException or TimeoutException or InvalidDataException)
        {
            // 401, 403 and 429 responses are reported as withheld access so the page can be
            // reviewed in a browser; other failures show the error message.
            return NoFields(source, error is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests }
                ? "Page withheld access. Open it in your browser for manual review." : "Page unavailable: " + error.Message);
        }
        // Raises cancellation by the caller even if it came while no request was running and so
        // threw nothing.
        token.ThrowIfCancellationRequested();
        return Inspect(company, pages, status);
    }

    private static TerritoryFinding NoFields(Uri source, string status) => new(source.AbsoluteUri, DateTimeOffset.UtcNow, status, "Identity needs review", [], [], [], "", "");

    /// <summary>
    /// Spots challenge and login pages by a title that starts with one of the listed phrases or
    /// contains "checking your browser" anywhere, and, on social hosts, by login or checkpoint
    /// paths.
    /// </summary>
    private static bool IsAccessPage(Page page)
    {
        HtmlDocument document = new();
        document.LoadHtml(page.Html);
        string title = document.DocumentNode.SelectSingleNode("//title")?.InnerText ?? "";
        string path = page.Url.AbsolutePath;
        return Regex.IsMatch(title, "^(just a moment|access denied|verify |log ?in|sign ?in|security check)|checking your browser", RegexOptions.IgnoreCase)
            || IsSocial(page.Url.Host) && Regex.IsMatch(path, "^/(login|signin|accounts/login|authwall|checkpoint)(/|$)", RegexOptions.IgnoreCase);
    }

    public static TerritoryFinding InspectHtml(Company company, Uri source, string html, string? renderedText = null)
    {
        // The browser-rendered page is checked for sign-in walls the same way fetched pages are.
        // Its rendered text, when given, replaces the markup text for published contacts.
        if (IsAccessPage(new(source, html))) return NoFields(source, "Page needs sign-in, verification or browser access.");
        return Inspect(company, [new(source, html)], "Read browser page", renderedText);
    }

    /// <summary>
    /// Checker.Analyse fills the finding's Names, Numbers and About from the pages, which decide
    /// identity and the fallback summary. pages must not be empty, because the result uses
    /// pages[0].
    /// </summary>
    private static TerritoryFinding Inspect(Company company, List<Page> pages, string status, string? renderedText = null)
    {
        Finding finding = new();
        Checker.Analyse(finding, pages);
        HashSet<string> phones = new(StringComparer.OrdinalIgnoreCase), emails = new(StringComparer.OrdinalIgnoreCase), addresses = new(StringComparer.OrdinalIgnoreCase), evidence = new();
        string summary = "";
        bool needsRendering = false;

        // Each field keeps at most 30 values of 1 to 750 characters with no duplicates. An
        // evidence line of field, value and page is written only for a new value, so the first
        // page a value is found on is the one recorded.
        void Add(HashSet<string> values, string? value, Uri? page, string field)
        {
            if (values.Count >= 30) return;
            int length = value?.Length ?? 0;
            if (length == 0 || length > 750 || !values.Add(value!)) return;
            evidence.Add(field + " · " + value + " · " + page?.ToString());
        }

        foreach (Page page in pages)
        {
            HtmlDocument document = new();
            document.LoadHtml(page.Html);
            bool listing = IsListing(page.Url);
            // A listing uses only its main region. If it has none, root is null and the page gives
            // no visible contacts, links or address elements.
            HtmlNode? root = listing ? document.DocumentNode.SelectSingleNode("//main|//*[@role='main']") : document.DocumentNode;
            string tradingName = Compact(TradingName(company));
            // The listing's <main> must identify the requested business.
            bool openedListing = listing && tradingName.Length > 0 && Compact(Checker.Flat(root?.SelectSingleNode(".//h1")?.InnerHtml ?? "")).Contains(tradingName);
            // Published contacts come from the visible text, or from the rendered text of the first page.
            if (!listing || openedListing)
            {
                // Rendered text applies only to the first page and never to a listing.
                string publishedText = !listing && page == pages[0] && renderedText is not null ? renderedText : ContactText(root, listing);
                foreach (string phone in PublishedPhones(publishedText)) Add(phones, phone, page.Url, "Phone");
                if (!listing)
                    foreach (string email in PublishedEmails(publishedText, page.Url)) Add(emails, email, page.Url, "Email");
            }

            // On a listing, footer and nav links are skipped so the directory's own mailto and tel
            // links are not taken.
            foreach (HtmlNode link in (listing ? root?.SelectNodes(".//a[@href and not(ancestor::footer) and not(ancestor::nav)]") : root?.SelectNodes(".//a[@href]"))?.AsEnumerable() ?? [])
            {
                string href = HtmlEntity.DeEntitize(link.GetAttributeValue("href", ""));
                // The 7-character "mailto:" prefix and any ?subject part are removed before
                // unescaping. For tel links the 4-character "tel:" prefix and any ;ext part are
                // removed. Empty results are refused by Add.
                if (!listing && href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) Add(emails, TerritoryStore.EmailAddress(Uri.UnescapeDataString(href[7..].Split('?')[0])), page.Url, "Email");
                if ((!listing || openedListing) && href.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) Add(phones, TerritoryStore.DialNumber(Uri.UnescapeDataString(href[4..].Split(';')[0])), page.Url, "Phone");
            }
            foreach (HtmlNode address in root?.SelectNodes(".//address")?.AsEnumerable() ?? [])
                Add(addresses, Checker.Flat(address.InnerHtml), page.Url, "Address");
            // A short heading or paragraph that starts with the registered street and holds its postcode is an address.
            string street = company.Address.Split(',')[0].Trim();
            // This scan covers the whole document rather than root, and only for non-listing
            // pages.
            if (!listing && street.Length > 0 && company.Postcode.Length > 0)
                foreach (HtmlNode element in document.DocumentNode.SelectNodes("//h2|//h3|//h4|//p")?.AsEnumerable() ?? [])
                {
                    string postal = Checker.Flat(element.InnerHtml);
                    // At most 180 characters, starting with the registered street and holding the
                    // registered postcode, compared after Compact.
                    if (postal.Length <= 180 && postal.StartsWith(street, StringComparison.OrdinalIgnoreCase) && Postcode.Matches(postal).Any(match => Compact(match.Value) == Compact(company.Postcode)))
                        Add(addresses, postal, page.Url, "Address");
                }
            // On a listing, an address may run over separate lines from the street to the postcode.
            if (openedListing && street.Length > 0 && company.Postcode.Length > 0)
                foreach (HtmlNode block in root?.SelectNodes(".//div[br]|.//p[br]")?.AsEnumerable() ?? [])
                {
                    // Splits the block at <br>, flattens each line and drops trailing commas. It
                    // then finds the street line and, from there, the postcode line. ["1 High
                    // St","Leeds","LS1 1AA"] gives start 0 and end 2, so "1 High St, Leeds, LS1
                    // 1AA". Spans of more than six lines are ignored.
                    string[] lines = Regex.Split(block.InnerHtml, "<br\\s*/?>", RegexOptions.IgnoreCase).Select(Checker.Flat).Select(line => line.Trim().TrimEnd(',')).Where(line => line.Length > 0).ToArray();
                    int start = Array.FindIndex(lines, line => Compact(line) == Compact(street));
                    if (start >= 0)
                    {
                        int end = Array.FindIndex(lines, start, line => Compact(line) == Compact(company.Postcode));
                        if (end >= start && end - start < 6) Add(addresses, string.Join(", ", lines[start..(end + 1)]), page.Url, "Address");
                    }
                }
            // Identity and address fields may be present while the visible body is a JavaScript loader.
            foreach (HtmlNode data in document.DocumentNode.SelectNodes("//script[@type='application/ld+json']")?.AsEnumerable() ?? [])
            {
                // Malformed JSON-LD, or JSON nested deeper than 24 levels, raises JsonException
                // and is skipped. On a listing only objects named like the trading name are used,
                // and an address only when it has a streetAddress. Other pages take every
                // telephone and PostalAddress.
                try
                {
                    using JsonDocument json = JsonDocument.Parse(data.InnerText, new() { MaxDepth = 24 });
                    if (listing)
                        foreach (JsonElement business in NamedBusinessData(json.RootElement, tradingName))
                        {
                            Add(phones, TerritoryStore.DialNumber(JsonText(business, "telephone")), page.Url, "Phone");
                            Add(emails, TerritoryStore.EmailAddress(JsonText(business, "email")), page.Url, "Email");
                            if (business.TryGetProperty("address", out JsonElement addressData) && JsonText(addressData, "streetAddress").Length > 0)
                                foreach (string address in StructuredAddresses(addressData)) Add(addresses, address, page.Url, "Address");
                        }
                    else
                    {
                        foreach (string phone in StructuredPhones(json.RootElement)) Add(phones, phone, page.Url, "Phone");
                        foreach (string address in StructuredAddresses(json.RootElement)) Add(addresses, address, page.Url, "Address");
                    }
                }
                catch (JsonException) { }
            }
            // The first page whose description or og:description is not a template is used as the
            // summary.
            string pageSummary = HtmlEntity.DeEntitize(
                document.DocumentNode.SelectSingleNode("//meta[@property='og:description' or @name='description']")?.GetAttributeValue("content", "") ?? "").Trim();
            // A description starting with "{{" is an unfilled template, which shows the page still
            // needs script rendering.
            needsRendering |= pageSummary.StartsWith("{{", StringComparison.Ordinal);
            if (summary.Length == 0 && !pageSummary.StartsWith("{{", StringComparison.Ordinal)) summary = Checker.Flat(pageSummary);
        }
        // A machine-generated merge variable is not an operator summary. Keep
        // document metadata and contacts instead of promoting unrendered text.
        if (summary.Length == 0 && !needsRendering)
        {
            // The fallback is Analyse's About text before its "\nSource:" part, kept only when it
            // has at least 45 characters.
            string published = finding.About.Split("\nSource:")[0].Trim();
            if (published.Length >= 45) summary = published;
        }
        // The rendering hint replaces the status only when no phone or email was found.
        if (needsRendering && phones.Count == 0 && emails.Count == 0)
            status = "Page needs browser rendering. Open page in browser, then use Read contacts from this page.";
        // The page confirms the company only through its number or its legal name.
        bool numberMatch = company.Number.Length > 0 && finding.Numbers.Split(';', StringSplitOptions.TrimEntries).Contains(company.Number, StringComparer.OrdinalIgnoreCase);
        bool nameMatch = company.Name.Length > 0 && finding.Names.Split(';', StringSplitOptions.TrimEntries).Contains(company.Name, StringComparer.OrdinalIgnoreCase);
        string identity = numberMatch ? "Company number appears in operator evidence" : nameMatch ? "Legal name appears in operator evidence" : "Source identity needs review";
        // The summary is cut to 900 characters, and evidence lines are joined with newlines.
        return new(pages[0].Url.AbsoluteUri, DateTimeOffset.UtcNow, status, identity, phones.ToArray(), emails.ToArray(), addresses.ToArray(), summary[..Math.Min(900, summary.Length)], string.Join("\n", evidence));
    }

    /// <summary>
    /// Gives "" unless the item is an object whose property holds a string.
    /// </summary>
    private static string JsonText(JsonElement item, string property) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    private static IEnumerable<JsonElement> NamedBusinessData(JsonElement item, string expected)
    {
        if (item.ValueKind == JsonValueKind.Array)
            foreach (JsonElement child in item.EnumerateArray())
                foreach (JsonElement match in NamedBusinessData(child, expected)) yield return match;
        else if (item.ValueKind == JsonValueKind.Object)
        {
            if (expected.Length > 0 && Compact(JsonText(item, "name")) == expected) yield return item;
            if (item.TryGetProperty("@graph", out JsonElement graph))
                foreach (JsonElement match in NamedBusinessData(graph, expected)) yield return match;
        }
    }

    private static IEnumerable<string> StructuredAddresses(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in node.EnumerateArray())
                foreach (string address in StructuredAddresses(item)) yield return address;
        else if (node.ValueKind == JsonValueKind.Object)
        {
            if (node.TryGetProperty("@type", out JsonElement type) && type.ValueKind == JsonValueKind.String && type.GetString() == "PostalAddress")
            {
                string[] fields = ["streetAddress", "addressLocality", "addressRegion", "postalCode", "addressCountry"];
                yield return string.Join(", ", fields.Select(field => node.TryGetProperty(field, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : "").Where(value => value.Length > 0));
            }
            foreach (string key in new[] { "@graph", "address", "location" })
                if (node.TryGetProperty(key, out JsonElement child))
                    foreach (string address in StructuredAddresses(child)) yield return address;
        }
    }
}
