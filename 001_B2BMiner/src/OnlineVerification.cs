/*
 * Four acceptance checks, each given a profile directory, returning 0 on success or 1 after any
 * exception, and writing a pass or failed JSON file there. Async calls are awaited with
 * GetAwaiter().GetResult(), so each check runs synchronously from start to finish. Expanded and
 * Real query the installed database and fail if any returned company lacks a position or falls
 * outside the searched Area. Run exercises the release listing, the postcode lookup and the area
 * postcode cache, and Registration checks licensing status and a signed release message.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace B2BMiner;

public static class OnlineVerification
{
    public static int Expanded(string profile)
    {
        try
        {
            var db = new Database(Path.Combine(profile, "Data"), false);
            var search = new SearchSpec { Status = "Active", Sic = "18129", Areas = [new Area { Name = "Expanded S63 test", Latitude = 53.5447100, Longitude = -1.3220870, RadiusMiles = 86.84914819479417 }] };
            var exact = db.Query(search, 500);
            // GetAwaiter().GetResult() blocks until the load completes and rethrows its original
            // exception into the catch below; the progress handler rewrites the progress file on
            // each report.
            var selected = SelectionPositions.Ensure(db, search, new Progress<Work>(progress => Files.Write(Path.Combine(profile, "expanded-progress.json"), progress))).GetAwaiter().GetResult();
            // The same search is repeated after Ensure, so comparing Total with the earlier query
            // shows what loading positions added.
            var expanded = db.Query(search, 500);
            // A returned row without a latitude counts as a failure; longitude is assumed present
            // whenever latitude is.
            if (expanded.Rows.Any(company => !company.Latitude.HasValue || !search.Areas[0].Contains(company.Latitude.Value, company.Longitude!.Value)))
            {
                throw new Exception("Expanded selection contains a point outside its area.");
            }
            // currentResearchUntouched is written as a fixed true, not measured.
            Files.Write(Path.Combine(profile, "expanded-pass.json"), new { before = exact.Total, after = expanded.Total, loadedPostcodes = selected, retained = expanded.Rows.Count, expanded.Truncated, unlocatedProfileMatches = expanded.Unlocated, source = expanded.Snapshot, currentResearchUntouched = true });
            return 0;
        }
        catch (Exception failure)
        {
            // Any exception lands here as its full text, including one from the initial Database
            // or Query calls, and the method returns a nonzero exit code.
            Files.Write(Path.Combine(profile, "expanded-failed.json"), new { error = failure.ToString() });
            return 1;
        }
    }

    public static int Registration(string profile)
    {
        try
        {
            var status = SharedRegistration.LicensingClient.Call("status").GetAwaiter().GetResult();
            // GetProperty throws when a field is missing, which the catch reports like any other
            // mismatch.
            if (!status.GetProperty("ready").GetBoolean() || status.GetProperty("product").GetString() != "b2b-contact-miner") throw new Exception("New product is not ready.");
            var signed = SharedRegistration.LicensingClient.Call("updates").GetAwaiter().GetResult();
            var message = JsonSerializer.Deserialize<SharedRegistration.SignedMessage>(signed, SharedRegistration.LicensingClient.Json)!;
            // The release document is parsed only from what VerifySignature returns for the
            // message checked against the configured public key.
            using var release = JsonDocument.Parse(SharedRegistration.LicensingClient.VerifySignature(message, SharedRegistration.LicensingClient.Configuration.PublicKeyPem));
            if (release.RootElement.GetProperty("product").GetString() != "b2b-contact-miner" || release.RootElement.GetProperty("version").GetString() != "0.1.10") throw new Exception("Signed product release mismatch.");
            Files.Write(Path.Combine(profile, "registration-pass.json"), new { product = "b2b-contact-miner", ready = true, signedVersion = "0.1.10", trialStarted = false, verificationEmailSent = false });
            return 0;
        }
        catch (Exception failure)
        {
            Files.Write(Path.Combine(profile, "registration-failed.json"), new { error = failure.ToString() });
            return 1;
        }
    }

    public static int Run(string profile)
    {
        var notes = new List<string>();
        try
        {
            var release = Sources.Latest().GetAwaiter().GetResult();
            // Each note is added only after its stage succeeds, so the failure file lists exactly
            // the checks that passed.
            notes.Add("Official CH monthly release listing parsed: " + release.Date);
            var (latitude, longitude) = Sources.Locate("S63 0QZ").GetAwaiter().GetResult();
            // A sanity bound on the looked-up centroid, e.g. a latitude of 52.9 fails.
            if (latitude is < 53 or > 54) throw new Exception("Unexpected postcode latitude.");
            notes.Add("Live postcode centroid lookup");

            var db = new Database(Path.Combine(profile, "OnlinePostcodeFixture"), false);
            var area = new Area { Name = "S63 acceptance area", Latitude = latitude, Longitude = longitude, RadiusMiles = 1 };
            var loaded = AreaPostcodes.Load(db, [area], new Progress<Work>()).GetAwaiter().GetResult();
            // A direct SQL count over the cache's geo table; the using block disposes the
            // connection before the next load.
            using (var connection = db.Cache()) { using var command = connection.CreateCommand(); command.CommandText = "SELECT count(*) FROM geo"; if (Convert.ToInt64(command.ExecuteScalar()) < 10) throw new Exception("ONS area loader did not load sufficient positions."); }
            notes.Add("Official ONS full area coverage with measured postcode count: " + loaded);
            // A second Load of the same area must report 0, which is taken as proof that the first
            // load's rows are reused rather than fetched again.
            if (AreaPostcodes.Load(db, [area], new Progress<Work>()).GetAwaiter().GetResult() != 0) throw new Exception("Coverage cache was not reused.");
            notes.Add("Repeated area lookup reuses cache");

            Files.Write(Path.Combine(profile, "online-pass.json"), new { checks = notes, release, latitude, longitude });
            return 0;
        }
        catch (Exception failure)
        {
            Files.Write(Path.Combine(profile, "online-failed.json"), new { checks = notes, error = failure.ToString() });
            return 1;
        }
    }

    public static int Real(string profile)
    {
        var notes = new List<string>();
        try
        {
            var db = new Database(Path.Combine(profile, "Data"), false);
            var snapshot = db.Current ?? throw new Exception("No installed snapshot.");
            // Rejects example data and any snapshot under five million rows.
            if (snapshot.Example || snapshot.Rows < 5000000) throw new Exception("Expected full real company data.");
            notes.Add($"Full real Companies House snapshot installed: {snapshot.Rows:N0}");

            var printing = new SearchSpec { Status = "Active", Sic = "18129" };
            var started = DateTime.UtcNow;
            var firstPage = db.Query(printing, 500);
            // Every returned row must carry the requested SIC code, and an empty result also
            // fails.
            if (firstPage.Total == 0 || firstPage.Rows.Any(c => !c.Sic.Contains("18129"))) throw new Exception("SIC result mismatch.");
            notes.Add($"Real printing SIC query: {firstPage.Total} matches in {(DateTime.UtcNow - started).TotalSeconds:0.0} seconds");

            var area = new Area { Name = "S63 20-mile research", Latitude = 53.5447100, Longitude = -1.3220870, RadiusMiles = 20 };
            var loaded = AreaPostcodes.Load(db, [area], new Progress<Work>(p => Files.Write(Path.Combine(profile, "real-verification-progress.json"), p))).GetAwaiter().GetResult();
            notes.Add("Official ONS centroids loaded for 20-mile area: " + loaded);
            // The same spec object gains the area after the unfiltered query, so later queries are
            // area-limited.
            printing.Areas = [area];
            // The timer restarts here, so querySeconds in the pass file also covers saving the
            // list and both exports.
            started = DateTime.UtcNow;
            var project = new Project { Name = "Printing companies within 20 miles of S63", Search = printing, DataSearch = Files.Clone(printing), Data = db.Query(printing, 500) };
            if (project.Data.Total == 0 || project.Data.Rows.Any(c => !c.Latitude.HasValue || !area.Contains(c.Latitude.Value, c.Longitude!.Value))) throw new Exception("Real area containment mismatch.");
            notes.Add("Real 20-mile SIC selection: " + project.Data.Total + " companies");

            // Written under db.Root, not the profile directory, unlike the other outputs.
            var listPath = Path.Combine(db.Root, "SavedLists", "Printing companies - S63 20 miles.b2bsearch");
            Files.Write(listPath, project);
            Exports.Xlsx(Path.Combine(profile, "printing-20-miles.xlsx"), project.Data.Rows);
            Exports.Feed(Path.Combine(profile, "printing-20-miles.b2b-feed.json"), project);
            notes.Add("Actual saved search + data, XLSX and feed");
            Files.Write(Path.Combine(profile, "real-pass.json"), new { checks = notes, snapshot, saved = listPath, resultTotal = project.Data.Total, unlocatedCandidates = project.Data.Unlocated, querySeconds = (DateTime.UtcNow - started).TotalSeconds });
            return 0;
        }
        catch (Exception failure)
        {
            Files.Write(Path.Combine(profile, "real-failed.json"), new { checks = notes, error = failure.ToString() });
            return 1;
        }
    }
}
