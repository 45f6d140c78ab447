/*
 * Tests for the rolling edition, each run in a fresh temporary profile. Collect writes the SQLite
 * collection under the profile's research folder, and RollingSource, Database and RollingAccess
 * then read it. Collect must run before Sync or EnsureCollection, because both read that file.
 * Incorporation dates are stored relative to RollingSource.Today, so the 0–30 day window checks
 * hold on any day the suite runs. App.Rolling is shared static state, so the test that sets it
 * restores it in a finally block.
 */
using B2BMiner;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ProjectTests;

/// <summary>
/// The rolling edition's intake: the collection written here stands in for the one the shared
/// Companies House stream collector writes.
/// </summary>
public class RollingTests
{
    /// <summary>
    /// Every collected row carries this one profile. Its SIC codes, office address and lower-case
    /// spaced postcode feed the name, SIC text, postcode and address assertions after a sync.
    /// </summary>
    const string Profile = """
        {"company_name":"Northern Code Ltd","company_status":"active","type":"ltd","sic_codes":["62012","12345"],
        "previous_company_names":[{"name":"Old Code Ltd"}],
        "registered_office_address":{"care_of":"J Smith","premises":"Unit 2","address_line_1":"Mill Lane","address_line_2":"Floor 3",
        "locality":"Leeds","region":"West Yorkshire","postal_code":"ls2 7ab","country":"England"}}
        """;
    /// <summary>
    /// Taken from RollingSource so the stored incorporation dates and the window the sync applies
    /// share one reference day.
    /// </summary>
    static readonly DateOnly Today = RollingSource.Today;
    /// <summary>
    /// A unique folder per call keeps each test's profile, collection and database apart.
    /// </summary>
    static string Folder() { var d = Path.Combine(Path.GetTempPath(), "rolling-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    /// <summary>
    /// Creates the tables if absent and runs any extra SQL after the CREATE statements. It then
    /// upserts each row with incorporation date Today minus Age days, so Age -1 is tomorrow, and
    /// with Deleted as the deleted flag. A later call on the same profile replaces rows with the
    /// same number and leaves the others.
    /// </summary>
    static void Collect(string profile, string sql, params (string Number, int Age, int Deleted)[] rows)
    {
        Directory.CreateDirectory(Path.Combine(profile, "research"));
        // With pooling off, disposing the connection releases the file, so no idle connection
        // keeps it open while the source reads it.
        using var c = new SqliteConnection("Pooling=False;Data Source=" + Path.Combine(profile, "research", "new-companies.sqlite")); c.Open();
        Database.Exec(c, """
            CREATE TABLE IF NOT EXISTS stream_companies(company_number TEXT PRIMARY KEY,incorporation_date TEXT,last_seen TEXT,deleted INTEGER,profile_json TEXT);
            CREATE TABLE IF NOT EXISTS stream_meta(key TEXT,value TEXT); CREATE TABLE IF NOT EXISTS backfill_meta(key TEXT,value TEXT); CREATE TABLE IF NOT EXISTS backfill_days(day TEXT,state TEXT);
            """ + sql);
        foreach (var (number, age, deleted) in rows)
        {
            // last_seen is fixed at 'test'. INSERT OR REPLACE lets a later call overwrite a row,
            // as the deletion step does.
            using var q = c.CreateCommand(); q.CommandText = "INSERT OR REPLACE INTO stream_companies VALUES($n,$d,'test',$x,$p)";
            q.Parameters.AddWithValue("$n", number); q.Parameters.AddWithValue("$d", RollingSource.Iso(Today.AddDays(-age))); q.Parameters.AddWithValue("$x", deleted); q.Parameters.AddWithValue("$p", Profile); q.ExecuteNonQuery();
        }
    }

    [Fact]
    public void FixtureSelfCheckPasses()
    {
        var profile = Folder();
        int result = RollingVerification.Run(profile, false);
        var failed = Path.Combine(profile, "rolling-failed.json");
        // On failure the assertion message shows the rolling-failed.json report, if one was
        // written.
        Assert.True(result == 0, File.Exists(failed) ? File.ReadAllText(failed) : "no report");
        Assert.True(File.Exists(Path.Combine(profile, "rolling-verified.json")));
        // A second check in the same profile passes as well.
        Assert.Equal(0, RollingVerification.Run(profile, false));
    }

    [Fact]
    public void SyncCopiesTheWindowAndSkipsUnchangedData()
    {
        var profile = Folder(); var db = new Database(Path.Combine(profile, "Data"), true); var source = new RollingSource(profile, "");
        // Ages 0, 30, 31 and -1, a deleted row aged 3, and another age-0 row. Only 00000001,
        // 00000002 and 00000006 survive the sync: 31 is outside the window, -1 is in the future
        // and 00000005 is deleted.
        Collect(profile, "", ("00000001", 0, 0), ("00000002", 30, 0), ("00000003", 31, 0), ("00000004", -1, 0), ("00000005", 3, 1), ("00000006", 0, 0));
        // The register's status words become the monthly file's wording that the status picker and the strike-off pin match.
        Collect(profile, """
            UPDATE stream_companies SET profile_json=json_set(profile_json,'$.company_status','voluntary-arrangement') WHERE company_number='00000002';
            UPDATE stream_companies SET profile_json=json_set(profile_json,'$.company_status_detail','active-proposal-to-strike-off') WHERE company_number='00000006';
            """);
        var first = source.Sync(db, Today, default);
        var rows = db.Query(new SearchSpec { Status = "Any" }, 10, default).Rows;
        // The two age-0 rows come first in number order, followed by the row aged 30.
        Assert.Equal(["00000001", "00000006", "00000002"], rows.Select(r => r.Number));
        Assert.Equal(["Active", "Active - Proposal to Strike off", "Voluntary Arrangement"], rows.Select(r => r.Status));
        var row = rows[0];
        // A known SIC code gains its description and an unknown one stays bare, joined by " | ".
        // The postcode "ls2 7ab" becomes upper case without the space.
        Assert.Equal(("Northern Code Ltd", "Active", "ltd", "62012 - Business and domestic software development | 12345", "LS27AB", 3, RollingSource.Iso(Today)),
            (row.Name, row.Status, row.Type, row.Sic, row.Postcode, row.AddressCount, row.Incorporated));
        // The premises and first line are joined by a space and every other part by ", ". The
        // address keeps the postcode as written.
        Assert.Equal("J Smith, Unit 2 Mill Lane, Floor 3, Leeds, West Yorkshire, ls2 7ab, England", row.Address);
        // The sync's status text reports the age window it copied.
        Assert.Contains("ages 0–30", first.Status);
        // Unchanged data keeps its revision and leaves the stored intake as it was.
        var stored = db.Current!.ImportedUtc;
        // Syncing unchanged data again gives the same revision and keeps the stored import time.
        Assert.Equal(first.Revision, source.Sync(db, Today, default).Revision);
        Assert.Equal(stored, db.Current!.ImportedUtc);
        // A cancelled sync leaves the last complete intake; the next one drops the deleted row.
        Collect(profile, "", ("00000002", 30, 1));
        // The token is cancelled before Sync starts, so it throws and the earlier intake and its
        // revision stay in place.
        using (var cancelled = new CancellationTokenSource()) { cancelled.Cancel(); Assert.Throws<OperationCanceledException>(() => source.Sync(db, Today, cancelled.Token)); }
        Assert.True(db.HasRollingRevision(first.Revision));
        Assert.NotEqual(first.Revision, source.Sync(db, Today, default).Revision);
        Assert.Null(db.Lookup("00000002"));
        // Only 00000001 and 00000006 remain after the deletion.
        Assert.Equal(2, db.Current!.Rows);
    }

    [Fact]
    public async Task CollectionStateBecomesTheNotice()
    {
        var profile = Folder(); var source = new RollingSource(profile, "");
        // With no collection file in the profile yet, EnsureCollection refuses with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => source.EnsureCollection(profile));
        // One stream timepoint and three backfill days, two done and one pending. The notice
        // reports the timepoint and a count for each state.
        Collect(profile, "INSERT INTO stream_meta VALUES('timepoint','4711'); INSERT INTO backfill_days VALUES('2026-01-01','done'),('2026-01-02','done'),('2026-01-03','pending');");
        var notice = await source.EnsureCollection(profile);
        Assert.Contains("timepoint 4711", notice); Assert.Contains("done 2", notice); Assert.Contains("pending 1", notice);
    }

    [Fact]
    public void RollingDataStaysBehindDevelopmentRegistration()
    {
        // This test process has no developer registration, so rolling access depends only on
        // App.Rolling.
        Assert.False(RollingAccess.HasDevelopment());
        var profile = Folder(); var db = new Database(Path.Combine(profile, "Data"), true);
        Collect(profile, "", ("00000001", 0, 0));
        // This sync runs while App.Rolling is still false, so the data is stored before access is
        // restricted.
        new RollingSource(profile, "").Sync(db, Today, default);
        var unsynced = new Database(Path.Combine(profile, "Unsynced"), true);
        // With App.Rolling set and no registration, both reading stored rolling data and syncing
        // new data are refused.
        App.Rolling = true;
        try
        {
            Assert.Contains("developer registration", Assert.Throws<InvalidOperationException>(() => db.Lookup("00000001")).Message);
            Assert.Contains("developer registration", Assert.Throws<InvalidOperationException>(() => new RollingSource(profile, "").Sync(unsynced, Today, default)).Message);
        }
        finally { App.Rolling = false; }
        // The refused sync never gave the second database an intake.
        Assert.Null(unsynced.Current);
    }
}
