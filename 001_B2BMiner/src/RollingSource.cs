using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace B2BMiner;

public sealed record RollingUpdate(string Status, string Revision);

/// <summary>
/// The rolling edition's intake. The shared Companies House stream and REST catch-up collector
/// (outside this program) fills &lt;profile&gt;/research/new-companies.sqlite; Sync copies its
/// companies incorporated in the last 30 days into the rolling database.
/// </summary>
public sealed class RollingSource(string profile, string collection)
{
    /// <summary>
    /// The collection file: the one named, or by default the one in the profile's research folder.
    /// </summary>
    public string Collection { get; } = collection.Length > 0 ? collection : Path.Combine(profile, "research", "new-companies.sqlite");
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    public static string Iso(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Ages 0 to 30 days: today minus 30 days to today inclusive, compared as text the way the
    /// rolling views compare it. Future and empty dates are out.
    /// </summary>
    public static bool InWindow(string incorporated, DateOnly today) => string.CompareOrdinal(incorporated, Iso(today.AddDays(-30))) >= 0 && string.CompareOrdinal(incorporated, Iso(today)) <= 0;
    /// <summary>
    /// The live collection of the rolling edition's default profile.
    /// </summary>
    public static RollingSource Load() => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvaRa", "DesktopPOCs", "B2BContactMinerRolling"), "");
    static readonly Lazy<Dictionary<string, string>> Sic = new(() => SicCatalogue.Read().ToDictionary(c => c.Code, c => c.Description));
    SqliteConnection Open()
    {
        if (!File.Exists(Collection)) throw new InvalidOperationException("No local Companies House collection yet at " + Collection + ". The shared live-stream collector creates it.");
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Collection, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()); c.Open(); return c;
    }
    /// <summary>
    /// Copies the in-window, undeleted companies into db. The revision is a hash of the day and the
    /// rows, so unchanged data keeps its revision and the replacement is skipped.
    /// </summary>
    public RollingUpdate Sync(Database db, DateOnly today, CancellationToken token)
    {
        if (db.Rolling && App.Rolling && !RollingAccess.HasDevelopment()) throw new InvalidOperationException("Check your developer registration before copying the live intake.");
        token.ThrowIfCancellationRequested();
        var rows = new List<string[]>(); var sic = Sic.Value;
        using (var c = Open())
        {
            using var q = c.CreateCommand();
            q.CommandText = "SELECT company_number,incorporation_date,profile_json FROM stream_companies WHERE coalesce(deleted,0)=0 AND incorporation_date BETWEEN $from AND $to ORDER BY company_number";
            q.Parameters.AddWithValue("$from", Iso(today.AddDays(-30))); q.Parameters.AddWithValue("$to", Iso(today));
            using var r = q.ExecuteReader();
            while (r.Read()) { token.ThrowIfCancellationRequested(); rows.Add(Row(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? "{}" : r.GetString(2), sic)); }
        }
        var date = Iso(today);
        var revision = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(date + "\n" + string.Join("\n", rows.Select(x => string.Join("\t", x))))))[..16];
        bool changed = !db.HasRollingRevision(revision);
        if (changed) db.ReplaceRolling(date, revision, rows.Count, rows, token);
        return new($"Companies House stream and REST catch-up · ages 0–30 days · {rows.Count:N0} companies · {(changed ? "updated" : "unchanged")} {DateTime.Now:HH:mm}", revision);
    }
    /// <summary>
    /// Maps a company profile to the ten companies columns in table order, as the monthly import
    /// fills them: status in the monthly wording, SIC codes with their descriptions, address lines
    /// joined.
    /// </summary>
    static string[] Row(string number, string incorporated, string json, Dictionary<string, string> sic)
    {
        using var d = JsonDocument.Parse(json); var p = d.RootElement;
        static string S(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";
        static IEnumerable<JsonElement> A(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];
        var a = p.TryGetProperty("registered_office_address", out var o) ? o : default;
        var l1 = string.Join(" ", new[] { S(a, "premises"), S(a, "address_line_1") }.Where(x => x.Length > 0)); var l2 = S(a, "address_line_2"); var town = S(a, "locality"); var pc = S(a, "postal_code");
        // The two statuses of the monthly file's wording that capitalising alone would miss.
        var status = (S(p, "company_status"), S(p, "company_status_detail")) switch
        {
            ("voluntary-arrangement", _) => "Voluntary Arrangement",
            ("active", "active-proposal-to-strike-off") => "Active - Proposal to Strike off",
            var (plain, _) => plain.Length > 0 ? char.ToUpperInvariant(plain[0]) + plain[1..] : plain
        };
        var codes = A(p, "sic_codes").Select(x => x.GetString() ?? "").Where(x => x.Length > 0).Select(x => sic.TryGetValue(x, out var text) ? x + " - " + text : x);
        return [number, S(p, "company_name"), status, incorporated, S(p, "type"), string.Join(" | ", codes),
            string.Join(", ", new[] { S(a, "care_of"), l1, l2, town, S(a, "region"), pc, S(a, "country") }.Where(x => x.Length > 0)),
            Database.Postcode(pc), Database.AddressKey(l1, l2, town, pc, S(a, "po_box")), string.Join(" | ", A(p, "previous_company_names").Select(x => S(x, "name")).Where(x => x.Length > 0))];
    }
    /// <summary>
    /// The state of the collection as a notice: the live stream's and the catch-up's metadata, and
    /// the catch-up days by state. The profile's pause is handled by the caller.
    /// </summary>
    public Task<string> EnsureCollection(string profile) => Task.Run(() =>
    {
        using var c = Open(); using var q = c.CreateCommand();
        string Read(string sql) { q.CommandText = sql; using var r = q.ExecuteReader(); var parts = new List<string>(); while (r.Read()) parts.Add(r.GetValue(0) + " " + r.GetValue(1)); return parts.Count == 0 ? "none" : string.Join(", ", parts); }
        return "Live stream: " + Read("SELECT key,value FROM stream_meta ORDER BY key") + " · Catch-up: " + Read("SELECT key,value FROM backfill_meta ORDER BY key") + " · Catch-up days: " + Read("SELECT state,count(*) FROM backfill_days GROUP BY state ORDER BY state");
    });
}
