/*
 * Self-tests the rolling new-companies cache and returns 0 on success or 1 on failure, writing a
 * JSON result file into the profile folder. Each check either throws with its name or is appended
 * to `checks`, so a failure file lists every check that passed before it. Live mode syncs the real
 * feed into a fresh database and checks counts and the date window. Otherwise a SQLite fixture is
 * built and synced, and the window, lookup scope, mapping, search, revision stability,
 * cancellation and day rollover are tested in order, each relying on the state the previous step
 * left.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace B2BMiner;
internal static class RollingVerification
{
    public static int Run(string profile, bool live)
    {
        var checks = new List<string>();
        // The first false condition throws, so every check after it is skipped.
        void T(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        try
        {
            var today = RollingSource.Today;
            // A new GUID-named folder gives each run an empty database.
            var db = new Database(Path.Combine(profile, Guid.NewGuid().ToString("N")), true);
            if (live)
            {
                var u = RollingSource.Load().Sync(db, today, CancellationToken.None);
                // The large limit lets every row come back, so Total can be compared with the
                // cached row count.
                var rows = db.Query(new SearchSpec { Status = "Any" }, 100000, CancellationToken.None);
                T(rows.Total > 0 && rows.Total == db.Current?.Rows, "Live feed copied and searchable");
                T(rows.Rows.All(r => RollingSource.InWindow(r.Incorporated, today)), "All live rows in window");
                Files.Write(Path.Combine(profile, "rolling-live.json"), new { checks, update = u,
                    rows.Total, earliest = rows.Rows.Last().Incorporated, latest = rows.Rows.First().Incorporated });
                return 0;
            }
            // The fixture collection lies in the run's own folder, so a second check in the same
            // profile starts from no tables.
            var fixture = Path.Combine(db.Root, "new-companies.sqlite");
            using (var s = new SqliteConnection("Data Source=" + fixture))
            {
                s.Open();
                Database.Exec(s, """
                    CREATE TABLE stream_companies(company_number TEXT PRIMARY KEY,incorporation_date TEXT,last_seen TEXT,
                        deleted INTEGER,profile_json TEXT);
                    CREATE TABLE stream_meta(key TEXT,value TEXT);
                    CREATE TABLE backfill_meta(key TEXT,value TEXT);
                    CREATE TABLE backfill_days(day TEXT,state TEXT);
                    """);
                using var cmd = s.CreateCommand();
                // Only number, date and deleted change per row; every row shares the same profile
                // JSON.
                cmd.CommandText = "INSERT INTO stream_companies VALUES($number,$date,'fixture',$deleted,$profile)";
                cmd.Parameters.AddWithValue("$profile", """
                    {"company_name":"Fixture Metals","company_status":"active","sic_codes":["25110"],
                    "registered_office_address":{"premises":"10","address_line_1":"Test Road","locality":"Leeds","postal_code":"LS1 1AA"}}
                    """);
                cmd.Parameters.Add("$number", SqliteType.Text); cmd.Parameters.Add("$date", SqliteType.Text); cmd.Parameters.Add("$deleted", SqliteType.Integer);
                // Each tuple is (number, age in days, deleted). Ages 0 and 30 should be kept and
                // 31 falls outside the window. An age of -1 dates the row tomorrow, and the last
                // row is marked deleted.
                foreach (var(n,age,deleted) in new[] { ("00000001",0,0), ("00000002",30,0), ("00000003",31,0), ("00000004",-1,0), ("00000005",7,1) })
                {
                    cmd.Parameters["$number"].Value = n; cmd.Parameters["$date"].Value = RollingSource.Iso(today.AddDays(-age)); cmd.Parameters["$deleted"].Value = deleted; cmd.ExecuteNonQuery();
                }
            }
            var src = new RollingSource(profile, fixture);
            // Registers coordinates for the fixture postcode so the area search below can match
            // it.
            db.PutPositions([("LS1 1AA",53.8,-1.55,"Fixture")]);
            var c = CancellationToken.None;
            var u1 = src.Sync(db, today, c);
            var r = db.Query(new SearchSpec { Status = "Any" }, 10, c);
            // Newest first: 00000001 (today) comes before 00000002 (30 days old).
            T(r.Rows.Select(x => x.Number).SequenceEqual(["00000001","00000002"]),
                "Today and age 30 included newest first; age 31, future and deleted excluded");
            T(db.Lookup("00000003") is null && db.Lookup("00000005") is null, "Lookup honours rolling scope");
            // Both included rows share the fixture's single office, and each is expected to report
            // an address count of 2.
            T(r.Rows.All(x => x.AddressCount == 2 && x.Status == "Active" && x.Sic.StartsWith("25110 - ") &&
                              x.Address.StartsWith("10 Test Road")), "Profile mapping and rolling address counts");
            var spec = new SearchSpec { Status = "Active", Sic = "25110",
                Areas = [new Area{ Latitude=53.8, Longitude=-1.55 }] };
            T(db.Query(spec, 10, c).Total == 2, "SIC and geographic search on rolling data");
            // Syncing again on the same day must return the same revision.
            T(src.Sync(db, today, c).Revision == u1.Revision, "Unchanged source revision is stable");
            using (var cancellation = new CancellationTokenSource())
            {
                // The token is cancelled before the call. The check is recorded only if the sync
                // actually throws OperationCanceledException; a sync that completes fails it.
                cancellation.Cancel();
                // The next-day sync starts with a token that is already cancelled.
                try { src.Sync(db, today.AddDays(1), cancellation.Token); T(false, "Interrupted cache refresh cancelled"); }
                catch (OperationCanceledException) { checks.Add("Interrupted cache refresh cancelled"); }
            }
            // The revision from the first sync must still be present after the aborted attempt.
            T(db.HasRollingRevision(u1.Revision), "Cancelled replacement preserves complete cache");
            var u2 = src.Sync(db, today.AddDays(1), c);
            // On today+1, 00000002 is 31 days old and drops out, while 00000004 is age 0 there.
            // The cache is expected to hold 2 rows, yet Lookup must still exclude 00000004.
            T(u2.Revision != u1.Revision && db.Lookup("00000002") is null && db.Lookup("00000001") is not null &&
              db.Current?.Rows == 2 && db.Lookup("00000004") is null,
                "Day rollover replaces the aged row; read-time scope still excludes future rows");
            Files.Write(Path.Combine(profile, "rolling-verified.json"), new { checks });
            return 0;
        }
        catch (Exception error) { Files.Write(Path.Combine(profile, "rolling-failed.json"), new { checks, error = error.ToString() }); return 1; }
    }
}
