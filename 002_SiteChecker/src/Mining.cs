/*
 * Keeps a disk-backed queue of websites to check, built from search discovery runs, plus one saved
 * result file per website. The constructor reloads queue.json and every existing result, and
 * refuses the whole folder on bad data rather than starting over. Merge folds new search hits into
 * the queue, keyed by SiteQueue.Key. Commit saves a result, which removes that site from Pending,
 * and RequeueFailed moves unsuccessful results into an archive so those sites become pending
 * again. MiningTests runs these steps across simulated process restarts.
 */
using System.Text.Json;
using SharedDesktop;

namespace SiteChecker;

public sealed class MiningStore
{
    public string Folder { get; }
    public List<MiningEntry> Entries { get; private set; } = [];
    /// <summary>
    /// Holds only results loaded from or written to disk, keyed case-insensitively by
    /// SiteQueue.Key; a key being present is what takes a site out of Pending.
    /// </summary>
    private readonly Dictionary<string, Finding> results = new(StringComparer.OrdinalIgnoreCase);

    public MiningStore(string folder)
    {
        Folder = folder;
        // A folder without queue.json starts with an empty queue.
        Directory.CreateDirectory(folder);
        string manifest = Path.Combine(folder, "queue.json");
        if (!File.Exists(manifest)) return;
        // Malformed JSON throws JsonException from Deserialize, and a literal null throws here, so
        // a damaged manifest is never treated as an empty queue.
        MiningManifest m = JsonSerializer.Deserialize<MiningManifest>(File.ReadAllText(manifest)) ?? throw new InvalidDataException("Empty mining queue.");
        // The manifest is rejected as a whole if its version is not 1, it has over 50,000 entries,
        // or any entry is null, has no source list, or has an input Discovery.PublicWebsite
        // rejects; no files are changed.
        if (m.Version != 1 || m.Entries == null || m.Entries.Count > 50000 || m.Entries.Any(e => e == null || e.Sources == null || Discovery.PublicWebsite(e.Input) == null))
            throw new InvalidDataException("Invalid mining queue; files retained.");
        Entries = m.Entries;
        foreach (MiningEntry entry in Entries)
        {
            string path = ResultPath(entry.Input);
            // With no result file, the site stays pending.
            if (!File.Exists(path)) continue;
            Finding f = JsonSerializer.Deserialize<Finding>(File.ReadAllText(path)) ?? throw new InvalidDataException("Empty mining result: " + path);
            // Rejects a result file whose stored Input has a different key from the queue entry
            // that maps to that file name.
            if (SiteQueue.Key(f.Input) != SiteQueue.Key(entry.Input)) throw new InvalidDataException("Mining result identity mismatch.");
            // Add throws if two queue entries share a key, so loading stops instead of silently
            // keeping one.
            results.Add(SiteQueue.Key(entry.Input), f);
        }
    }

    /// <summary>
    /// The file name is the uppercase hex SHA-256 of the UTF-8 key, 64 characters plus .json, so
    /// every spelling with the same key maps to one file.
    /// </summary>
    private string ResultPath(string input) => Path.Combine(Folder, "Results", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(SiteQueue.Key(input)))) + ".json");
    /// <summary>
    /// When null, every queued site counts as eligible.
    /// </summary>
    public Func<string, bool>? ShouldMine { get; set; }
    /// <summary>
    /// Keeps queue order, and lists only eligible entries with no saved result.
    /// </summary>
    public string[] Pending => [.. Entries.Where(e => ShouldMine?.Invoke(e.Input) ?? true).Where(e => !results.ContainsKey(SiteQueue.Key(e.Input))).Select(e => e.Input)];
    public int Completed => results.Count;
    /// <summary>
    /// Counts saved results whose status is not one Fetched accepts.
    /// </summary>
    public int Failed => results.Values.Count(f => !Fetched(f));

    /// <summary>A check ends with evidence. Complete and truncated sites are checked; unreachable or blocked ones are not.</summary>
    public static bool Fetched(Finding f) => f.FetchStatus is "Loaded" or "Partial" or "Time exhausted with evidence" or "Registry loaded";

    /// <summary>Imports only new Public Site URLs. Completed sites and saved evidence are never requeued by a repeated file.</summary>
    public int Merge(DiscoveryRun run)
    {
        // Works on a copy of every entry and its source list, so a limit failure below leaves
        // Entries unchanged.
        List<MiningEntry> next = Entries.Select(e => new MiningEntry(e.Input, [.. e.Sources])).ToList();
        var bySite = next.ToDictionary(e => SiteQueue.Key(e.Input), StringComparer.OrdinalIgnoreCase);
        // The first query with a given text wins; pages whose query has no match get empty trade
        // and area.
        var queries = run.Queries.GroupBy(q => q.Text).ToDictionary(g => g.Key, g => g.First());
        int before = next.Count;
        // Tracks the (run, page, result URL) triples already recorded for each site, including
        // earlier merges, so merging the same run again adds nothing.
        var seen = next.ToDictionary(e => SiteQueue.Key(e.Input), e => e.Sources.Select(s => (s.RunId, s.PageId, s.ResultUrl)).ToHashSet(), StringComparer.OrdinalIgnoreCase);
        foreach (DiscoveryPage page in run.Pages)
            foreach (SearchHit hit in page.Results)
            {
                if (Discovery.PublicWebsite(hit.Website) == null) continue;
                string key = SiteQueue.Key(hit.Website);
                if (!bySite.TryGetValue(key, out MiningEntry? existing))
                {
                    // The first spelling seen becomes the stored Input for that key.
                    existing = new MiningEntry(hit.Website, []);
                    bySite.Add(key, existing);
                    next.Add(existing);
                    seen.Add(key, []);
                }
                // In the test, fixture.example gets three sources from results /a, /b and
                // /contact, while the second merge of the same run adds none.
                if (!seen[key].Add((run.Id, page.Id, hit.ResultUrl))) continue;
                queries.TryGetValue(page.Query, out DiscoveryQuery? q);
                existing.Sources.Add(new MiningSource(run.Id, page.Id, page.Query, q?.Trade ?? "", q?.Area ?? "", page.Page, hit.Title, hit.ResultUrl, page.Started));
            }
        // Checked before saving, so exceeding a limit leaves both the file and Entries as they
        // were.
        if (next.Count > 50000 || next.Sum(e => e.Sources.Count) > 500000) throw new InvalidDataException("Mining queue exceeds 50,000 websites or 500,000 source records.");
        // Saved before Entries is replaced, so memory never holds a queue that is not on disk.
        DesktopSettings.AtomicSave(Path.Combine(Folder, "queue.json"), new MiningManifest(1, next));
        Entries = next;
        // The number of newly added websites; new sources on known sites do not count.
        return next.Count - before;
    }

    public void AttachSources(Finding f)
    {
        // First throws if f.Input has no queued entry, so only queued sites can be committed or
        // listed.
        MiningEntry e = Entries.First(x => SiteQueue.Key(x.Input) == SiteQueue.Key(f.Input));
        f.SearchQueries = string.Join("; ", e.Sources.Select(s => s.Query).Distinct());
        // Empty trades and areas are dropped, and queries are not; each list keeps first-seen
        // order without repeats.
        f.SearchTrades = string.Join("; ", e.Sources.Select(s => s.Trade).Where(s => s.Length != 0).Distinct());
        f.SearchAreas = string.Join("; ", e.Sources.Select(s => s.Area).Where(s => s.Length != 0).Distinct());
        // The full source list is stored as JSON, including each original result URL.
        f.ImportedEvidence = JsonSerializer.Serialize(e.Sources);
    }

    public void Commit(Finding f)
    {
        // Sources are attached before saving, so the file carries provenance.
        AttachSources(f);
        DesktopSettings.AtomicSave(ResultPath(f.Input), f);
        // Replaces any earlier result for the same key.
        results[SiteQueue.Key(f.Input)] = f;
    }

    /// <summary>Retries every unsuccessful website without duplicating or losing anything. Successful checks are retained.</summary>
    public int RequeueFailed()
    {
        // Copied to an array first because the loop removes entries from results.
        Finding[] failed = results.Values.Where(f => !Fetched(f)).ToArray();
        // A timestamp plus GUID gives each call its own archive folder, so earlier archives are
        // never overwritten.
        string backup = Path.Combine(Folder, "Previous attempts", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
        // No folder is created when nothing failed.
        if (failed.Length != 0) Directory.CreateDirectory(backup);
        foreach (Finding f in failed)
        {
            string path = ResultPath(f.Input);
            // Once moved out of Results, the constructor no longer reloads it, and the site
            // returns to Pending.
            File.Move(path, Path.Combine(backup, Path.GetFileName(path)));
            results.Remove(SiteQueue.Key(f.Input));
        }
        return failed.Length;
    }

    public List<Finding> Findings()
    {
        // Re-attaching picks up sources merged after the result was saved, as the "new source"
        // check below relies on.
        foreach (Finding f in results.Values) AttachSources(f);
        return [.. results.Values];
    }
}

/// <summary>
/// Self-checks against a temporary folder; the first failing assertion throws, passes are written
/// to MINING-PASS.txt beside the app, and the folder is always deleted.
/// </summary>
public static class MiningTests
{
    public static void Run()
    {
        string folder = Path.Combine(Path.GetTempPath(), "sitechecker-mining-" + Guid.NewGuid().ToString("N"));
        var checks = new List<string>();
        try
        {
            var run = new DiscoveryRun { Queries = [new("printers", "Leeds"), new("digital printers", "York")], Pages =
            [
                new() { Query = "printers Leeds", Page = 1, Results = [new("http://www.fixture.example/", "Printer", "https://fixture.example/a"), new("https://fixture.example/", "Printer", "https://fixture.example/b")] },
                new() { Query = "digital printers York", Page = 2, Results = [new("https://fixture.example/contact", "Printer", "https://fixture.example/contact"), new("https://failed.example/", "Other", "https://failed.example/")] }
            ] };
            var store = new MiningStore(folder);
            // fixture.example and failed.example give 2 new sites from four hits.
            Assert(store.Merge(run) == 2 && store.Pending.Length == 2, "HTTP/HTTPS, www and paths merge by host before downloading", checks);
            Assert(store.Merge(run) == 0 && store.Entries[0].Sources.Count == 3, "repeat delivery preserves all distinct search evidence without duplicate sources", checks);
            // Reopening the store simulates a process restart from disk alone.
            store = new MiningStore(folder);
            Assert(store.Pending.Length == 2, "queue survives process restart before any request", checks);
            Finding done = new() { Input = store.Pending[0], FetchStatus = "Loaded", CheckedAt = "2026-10-04", Names = "Fixture Ltd" };
            store.Commit(done);
            store = new MiningStore(folder);
            Assert(store.Pending.Length == 1 && store.Completed == 1, "committed result skipped after restart; unfinished site stays pending", checks);
            Finding complete = store.Findings().Single();
            Assert(complete.SearchQueries.Contains("printers Leeds") && complete.SearchQueries.Contains("digital printers York") &&
                complete.SearchAreas.Contains("York") && complete.ImportedEvidence.Contains("ResultUrl"), "search criteria, areas and original result links retained on result", checks);
            // A "Failed" status is not accepted by Fetched, so this result counts as failed.
            store.Commit(new() { Input = store.Pending.Single(), FetchStatus = "Failed", FailureReasons = "Fixture connection reset" });
            store = new MiningStore(folder);
            Assert(store.Pending.Length == 0 && store.Failed == 1 && store.Findings().Count == 2, "unsuccessful checks retained and not silently fetched again", checks);
            run.Pages.Add(new DiscoveryPage { Query = "new source", Page = 3, Results = [new("https://fixture.example/", "Again", "https://fixture.example/new"), new("https://new.example/", "New", "https://new.example/")] });
            Assert(store.Merge(run) == 1 && store.Pending.Single() == "https://new.example/", "incremental handover queues only unseen hosts", checks);
            store = new MiningStore(folder);
            Assert(store.Findings().Single(f => f.Names == "Fixture Ltd").SearchQueries.Contains("new source"), "new provenance attaches to a completed website without redownloading", checks);
            // An optional saved discovery run is imported only when this variable is set.
            string? source = Environment.GetEnvironmentVariable("SITECHECKER_MINING_SOURCE");
            if (!string.IsNullOrWhiteSpace(source))
            {
                DiscoveryRun real = DiscoveryRun.Load(source);
                var realStore = new MiningStore(Path.Combine(folder, "real-intake"));
                int unique = SiteQueue.Unique(real.Websites).Length;
                Assert(realStore.Merge(real) == unique && realStore.Pending.Length == unique, "actual saved browser snapshot imports all " + unique + " unique sites without network requests", checks);
                Assert(realStore.Merge(real) == 0 && new MiningStore(realStore.Folder).Pending.Length == unique, "actual browser snapshot repeat import and disk reload preserve pending count", checks);
            }
            // Only the failed site moves, so Pending holds it and new.example, and one archived
            // file exists.
            Assert(store.RequeueFailed() == 1 && new MiningStore(folder).Pending.Length == 2 &&
                Directory.GetFiles(Path.Combine(folder, "Previous attempts"), "*.json", SearchOption.AllDirectories).Length == 1,
                "retry restores failed site to pending, retains successful site and archives original evidence", checks);
            // The corrupt manifest must make the constructor throw JsonException while the result
            // file stays in place.
            File.WriteAllText(Path.Combine(folder, "queue.json"), "{broken");
            bool refused = false;
            try { new MiningStore(folder); }
            catch (JsonException) { refused = true; }
            Assert(refused && Directory.GetFiles(Path.Combine(folder, "Results")).Length == 1, "corrupt manifest stops rather than resetting results or redownloading", checks);
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "MINING-PASS.txt"), string.Join("\n", checks));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Throws with the check name as its message, so the failing step is identified.
    /// </summary>
    private static void Assert(bool ok, string name, List<string> checks)
    {
        if (!ok) throw new Exception(name);
        checks.Add("PASS " + name);
    }
}
