/*
 * Builds a three-company JSON fixture on disk, then drives CHMasterStore and Checker through a
 * fixed sequence of checks, each of which throws with its reason text on failure. Later steps
 * depend on earlier ones: the committed finding must survive reloads, and the in-memory root is
 * edited and rewritten to simulate a grown import and then a stale one. PASS.txt is written into
 * the folder only after every check has passed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SiteChecker;

public static class CHMasterTests
{
    public static void Run(string folder)
    {
        Directory.CreateDirectory(folder);
        // Each run gets a fresh fixture id in the 32-hex-digit "N" form, without hyphens.
        var id = Guid.NewGuid().ToString("N");
        var path = Path.Combine(folder, "fixture.json");
        var root = new JsonObject
        {
            ["format"] = "ch-browser-master-v1",
            ["id"] = id,
            ["updated_at"] = "2026-10-05T20:00:00Z",
            ["companies"] = new JsonArray(new JsonObject
            {
                ["company_number"] = "00123456",
                ["company_name"] = "EXAMPLE LIMITED",
                ["sic_codes"] = "18129",
                ["no_send"] = 0,
                ["candidate_websites"] = new JsonArray("https://printer.example/", "https://uk.creditsafe.com/")
            }, new JsonObject
            {
                ["company_number"] = "00123457",
                ["company_name"] = "SECOND LTD",
                ["no_send"] = 0,
                ["candidate_websites"] = new JsonArray("https://printer.example/")
            }, new JsonObject
            {
                ["company_number"] = "00123458",
                ["company_name"] = "HELD LTD",
                ["no_send"] = 1,
                ["candidate_websites"] = new JsonArray("https://held.example/")
            })
        };
        // The fixture must be on disk before the store is built from its path.
        File.WriteAllText(path, root.ToJsonString());
        var store = new CHMasterStore(folder, path);
        // Three companies give four URL entries, two of them the same site, and the third company
        // has no_send set, yet exactly one pending item is demanded.
        Ok(store.Mining.Pending.Length == 1, "No Mine, suppression and domain deduplication");

        // The mention's company number equals the first company's, which sets up the later
        // number-match check.
        var finding = new Finding
        {
            Input = "https://printer.example/",
            FinalUrl = "https://printer.example/",
            FetchStatus = "Loaded",
            SiteClassification = "Business identity research",
            CandidateEvidence = JsonSerializer.Serialize(new[] { new CompanyMention("EXAMPLE LTD", "00123456", "https://printer.example/", "Legal", "Footer", "Registered company", "Operator candidate", 10) })
        };
        store.Mining.Commit(finding);
        // A fresh store over the same folder and path must see the commit, or the site would be
        // pending again.
        var reloaded = new CHMasterStore(folder, path);
        Ok(reloaded.Mining.Pending.Length == 0, "Completed site downloaded again after repeat import");
        // The checks index exported companies by position, so they rely on the export keeping
        // fixture order.
        var export = reloaded.Export()["companies"]!.AsArray();
        // The number must stay a string, because parsing it as an integer would turn it into
        // 123456.
        Ok(export[0]!["company_number"]!.ToString() == "00123456", "Leading zero identity lost");
        Ok(export[0]!["mining_results"]![0]!["assessment"]!.ToString().StartsWith("Company number matched"), "Number match");
        // The second company lists the same URL as the first, but no mention names it, so its
        // result must be a conflict.
        Ok(export[1]!["mining_results"]![0]!["assessment"]!.ToString().StartsWith("Conflict"), "Shared domain falsely attributed");
        Ok(export[2]!["mining_status"]!.ToString().StartsWith("No Send"), "Suppression lost");
        // The finding is reused with an empty company number, so only the name can support the
        // first company.
        finding.CandidateEvidence = JsonSerializer.Serialize(new[] { new CompanyMention("EXAMPLE LTD", "", "https://printer.example/", "Legal", "Footer", "Operator", "Operator candidate", 10) });
        Ok(CHMasterStore.Verdict(export[0]!.AsObject(), finding).StartsWith("Legal name matched"), "Name only support");
        // The number matches again, but the mention sits in body text with a customer role, so the
        // verdict must fall back to review.
        finding.CandidateEvidence = JsonSerializer.Serialize(new[] { new CompanyMention("EXAMPLE LTD", "00123456", "https://printer.example/", "Body", "Body", "Customer", "Customer/testimonial", 1) });
        Ok(CHMasterStore.Verdict(export[0]!.AsObject(), finding).StartsWith("Review"), "Customer treated as operator");

        // Rewriting the retained root leaves updated_at unchanged, so only the added URL is new.
        root["companies"]![0]!["candidate_websites"]!.AsArray().Add("https://new.example/");
        File.WriteAllText(path, root.ToJsonString());
        var grown = new CHMasterStore(folder, path);
        Ok(grown.Mining.Pending.Length == 1, "Incremental candidate missing");
        grown.ExportFiles(Path.Combine(folder, "export.json"));
        // ExportFiles is given only the JSON path, and the CSV is expected beside it under the
        // same base name.
        Ok(File.Exists(Path.Combine(folder, "export.csv")), "CSV missing");

        // An updated_at earlier than the snapshot already loaded must make the constructor refuse
        // the file; any other exception type escapes and fails the run.
        root["updated_at"] = "2026-10-04T20:00:00Z";
        File.WriteAllText(path, root.ToJsonString());
        var protectedStale = false;
        try { _ = new CHMasterStore(folder, path); } catch (InvalidDataException) { protectedStale = true; }
        Ok(protectedStale, "Stale snapshot accepted");

        using var checker = new Checker();
        checker.BlockWebsite = _ => true;
        var blocked = false;
        // GetAwaiter().GetResult() rethrows the task's own exception instead of wrapping it in
        // AggregateException, so the IOException catch can see it.
        try { checker.Fetch(new Uri("https://creditsafe.com/"), default).GetAwaiter().GetResult(); }
        catch (IOException) { blocked = true; }
        // Requests must also stay at zero, so the block has to act before any request is made.
        Ok(blocked && checker.Requests == 0L, "No Mine request guard");
        File.WriteAllText(Path.Combine(folder, "PASS.txt"), "PASS No Mine/subdomains; No Send; shared domain identity conflict; leading zero company ID; number/operator match; name-only review; customer exclusion; repeat import reuse; incremental import; stale snapshot protection; JSON/CSV output.");
    }

    /// <summary>
    /// Throws a plain Exception carrying the reason, which ends Run at the first failed check.
    /// </summary>
    internal static void Ok(bool condition, string reason)
    {
        if (!condition) throw new Exception(reason);
    }
}
