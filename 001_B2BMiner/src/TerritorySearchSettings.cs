/*
 * Stores per-profile search preferences and runs one company's search across several engines, one
 * pass at a time. TerritorySearchSettings loads the chosen engines and blocked hosts from a JSON
 * file and normalizes hosts before saving them. TerritoryDiscovery works through the engines in
 * order: the caller feeds each returned page to Accept until Pass becomes null, then reads
 * Summary. An engine gets one retry with the company's local query when its first page ranks no
 * hit. The remaining records carry hits, pages, findings, contact state and history events.
 */
using System.Text.Json;

namespace B2BMiner;

sealed class TerritorySearchSettings
{
    static readonly JsonSerializerOptions json = Files.Json;
    readonly string path;

    public string[] Engines { get; private set; }
    public HashSet<string> Blocked { get; private set; }

    public TerritorySearchSettings(string profile)
    {
        path = Path.Combine(profile, "TerritoryResearch", "search-settings.json");
        // Without a saved file only Brave is ticked and no domain is blocked.
        var saved = File.Exists(path) ? JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path), json) : null;
        Engines = saved?.Engines ?? ["Brave"];
        Blocked = new HashSet<string>(saved?.Blocked ?? [], StringComparer.OrdinalIgnoreCase);
    }

    public void Save(string[] engines, IEnumerable<string> blocked)
    {
        // Each host is normalized, de-duplicated case-insensitively and sorted, so the saved list
        // is stable. One invalid entry throws while ToArray runs, which is before the write, so
        // the file and both properties stay unchanged.
        var hosts = blocked.Select(NormalizeHost).Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase).ToArray();
        Files.Write(path, new Preferences(engines, hosts));
        Engines = engines;
        Blocked = new HashSet<string>(hosts, StringComparer.OrdinalIgnoreCase);
    }

    static string NormalizeHost(string value)
    {
        var host = value.Trim().TrimEnd('.');
        // The input is accepted only when it is a bare host: a path or query fails the checks, and
        // the length comparison rejects anything extra such as a port.
        if (!TerritoryWeb.PublicUrl($"https://{host}", out var url) ||
            url.AbsolutePath != "/" || url.Query.Length > 0 || url.Host.Length != host.Length)
            throw new ArgumentException("Enter one domain per line, for example reviews.example.com.");
        var blocked = url.IdnHost;
        return blocked.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? blocked[4..] : blocked;
    }

    sealed record Preferences(string[] Engines, string[] Blocked);
}

sealed record TerritorySearchPass(string Engine, string Query, bool IsLocal);

sealed class TerritoryDiscovery
{
    readonly Queue<string> remaining;
    readonly List<TerritorySearchHit> hits = new();
    readonly List<string> pending = new();
    readonly string query;
    readonly bool useLocal;
    bool googleRewritten;

    public TerritorySearchPass? Pass { get; private set; }
    public Company Company { get; }
    public int EngineCount { get; }
    public int Finished { get; private set; }

    public TerritoryDiscovery(Company company, IEnumerable<string> engines, string query)
    {
        Company = company;
        // Duplicates are dropped so that EngineCount counts each engine once, and engines queue in
        // their input order.
        remaining = new(engines.Distinct(StringComparer.Ordinal));
        EngineCount = remaining.Count;
        this.query = query.Length == 0 ? TerritoryWeb.Query(company) : query;
        // An empty query falls back to the company's default query, and the local retry is offered
        // only while that default is in use.
        useLocal = this.query == TerritoryWeb.Query(company);
        // Pass is set here to the first engine, or null if no engines were given.
        Advance();
    }

    void Advance() =>
        Pass = remaining.TryDequeue(out var engine) ? new(engine, query, false) : null;

    public void Accept(TerritorySearchPage page, ISet<string> blocked)
    {
        var pass = Pass ?? throw new InvalidOperationException("The search has finished.");
        hits.AddRange(page.Hits.Select(hit => hit with { Engine = pass.Engine }));
        googleRewritten |= pass.Engine == "Google" && page.Rewritten;
        // Suppose an engine's first page returns five hits and none of them ranks in the top 20
        // once blocked hosts are excluded. Pass is then replaced by the same engine with the local
        // query, and Finished stays unchanged. The second page has IsLocal set, so it skips this
        // branch and finishes the engine.
        if (useLocal && !pass.IsLocal && (page.NoResults || page.Hits.Length != 0 || page.Unresolved > 0) &&
            TerritoryWeb.Rank(Company, page.Hits, 20, blocked).Count == 0 &&
            TerritoryWeb.LocalQuery(Company) != query)
        {
            // Doubts about the first page are recorded here, because the retry's page is judged
            // only by its own flags.
            if (page.Unresolved > 0 || page.Rewritten) pending.Add(pass.Engine);
            Pass = pass with { Query = TerritoryWeb.LocalQuery(Company), IsLocal = true };
            return;
        }
        if (page.NeedsReview) pending.Add(pass.Engine);
        // Finished counts engines, not passes, so a retried engine adds one.
        Finished++;
        Advance();
    }

    public TerritorySearchPage Summary(bool stopped = false)
    {
        var flagged = pending.Distinct().ToList();
        string message = stopped ? "Stopped. Results so far." :
            flagged.Count > 0 ? $"Check {string.Join(", ", flagged)} in the browser if you need more results." : "";
        if (googleRewritten) message += " Google displayed a different search.";
        // NoResults is reported only when the search ran to the end, flagged nothing and found no
        // hits. Unresolved carries the number of flagged engines, or 1 when the search was
        // stopped.
        return new(message, hits.ToArray(), !stopped && flagged.Count == 0 && hits.Count == 0,
            stopped ? 1 : flagged.Count, "", false);
    }
}

public sealed record TerritorySearchHit(string Url,string Title,string Snippet,string Engine="");
public sealed record TerritorySearchPage(string Status,TerritorySearchHit[] Hits,bool NoResults=false,int Unresolved=0,string Query="",bool Rewritten=false)
{ public bool NeedsReview=>Unresolved>0 || Rewritten || (!NoResults && Hits.Length==0); }
public sealed record TerritoryCandidate(string Url,string Title,string SourceType,string Match,string Engines="");

public sealed record TerritoryFinding(
    string Source, DateTimeOffset Observed, string Status, string Identity, string[] Phones,
    string[] Emails, string[] Addresses, string Description, string Evidence);

public sealed record TerritoryEvent(
    DateTimeOffset At, string Outcome, string Channel, string Endpoint, string Note);

public sealed class TerritoryContact
{
    public Company Company { get; set; } = new();
    public TerritoryFinding? Finding { get; set; }
    public bool Reviewed { get; set; }
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string Description { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string FollowUp { get; set; } = "";
    public string Note { get; set; } = "";
    public string Territory { get; set; } = "";
    public string PhysicalAddress { get; set; } = "";
    public string PhysicalAddressSource { get; set; } = "";
    public List<TerritoryEvent> History { get; set; } = new();
}

public sealed record TerritoryBlock(string Channel, string CompanyNumber, string Endpoint, DateTimeOffset At);
