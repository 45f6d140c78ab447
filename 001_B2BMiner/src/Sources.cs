using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace B2BMiner;

/// <summary>
/// The outside data: the Companies House monthly bulk listing and its all-in-one ZIP, and
/// Postcodes.io for postcode centres. Every request, the map tiles and ONS pages included, goes
/// through Http, which a test may replace.
/// </summary>
public static class Sources
{
    public const string Listing = "https://download.companieshouse.gov.uk/en_output.html";
    public const string Postcodes = "https://api.postcodes.io/postcodes";
    public static HttpClient Http { get; set; } = Client();
    static HttpClient Client()
    {
        // The tile servers' usage policy asks every client to name itself.
        var client = new HttpClient(); client.DefaultRequestHeaders.UserAgent.ParseAdd("B2BContactMiner/0.1.10 (desktop company research)"); return client;
    }
    /// <summary>
    /// The newest dated all-in-one ZIP on the listing page; its link is resolved against the page.
    /// </summary>
    public static async Task<Release> Latest(CancellationToken token = default)
    {
        var page = await Http.GetStringAsync(Listing, token);
        var newest = Regex.Matches(page, @"href=""([^""]*BasicCompanyDataAsOneFile-(\d{4}-\d{2}-\d{2})\.zip)""", RegexOptions.IgnoreCase)
            .Where(m => DateOnly.TryParseExact(m.Groups[2].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            .MaxBy(m => m.Groups[2].Value) ?? throw new InvalidDataException("The Companies House listing names no dated all-in-one ZIP.");
        return new Release(newest.Groups[2].Value, new Uri(new Uri(Listing), newest.Groups[1].Value).ToString());
    }
    /// <summary>
    /// Streams the ZIP into root/Downloads under a .part name and moves it into place only once
    /// complete, so an interrupted download is never installed.
    /// </summary>
    public static async Task<string> Download(Release release, string root, IProgress<Work> progress, CancellationToken token)
    {
        var folder = Path.Combine(root, "Downloads"); Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(new Uri(release.Url).LocalPath)); var part = path + ".part";
        using var response = await Http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, token); response.EnsureSuccessStatusCode();
        long total = response.Content.Headers.ContentLength ?? 0, done = 0; var buffer = new byte[1 << 20];
        await using (var source = await response.Content.ReadAsStreamAsync(token))
        await using (var target = File.Create(part))
            for (int n; (n = await source.ReadAsync(buffer, token)) > 0; done += n)
            {
                await target.WriteAsync(buffer.AsMemory(0, n), token);
                if (done / (64 << 20) != (done + n) / (64 << 20)) progress.Report(new("Downloading Companies House snapshot " + release.Date, done + n, total));
            }
        if (total > 0 && done != total) throw new IOException("Companies House download ended early. Retry the download.");
        File.Move(part, path, true); progress.Report(new("Downloaded Companies House snapshot " + release.Date, done, done)); return path;
    }
    public static async Task<(double Latitude, double Longitude)> Locate(string postcode, CancellationToken token = default)
    {
        var code = Database.Postcode(postcode); if (code.Length == 0) throw new ArgumentException("Enter a postcode.");
        using var response = await Http.GetAsync(Postcodes + "/" + Uri.EscapeDataString(code), token);
        if (response.StatusCode == HttpStatusCode.NotFound) throw new InvalidDataException("Postcode not found: " + postcode.Trim());
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        return Point(doc.RootElement.GetProperty("result")) ?? throw new InvalidDataException("Postcode has no published centre: " + postcode.Trim());
    }
    /// <summary>
    /// Companies matching the search without its areas, so that those still unlocated are found;
    /// at most 1000 of their postcodes are looked up.
    /// </summary>
    public static async Task<int> PositionCandidates(Database db, SearchSpec search, IProgress<Work> progress, CancellationToken token)
    {
        var (_, codes) = await SelectionPositions.Unlocated(db, search, token);
        return await PositionCodes(db, codes, 1000, progress, token);
    }
    /// <summary>
    /// Bulk look-ups of 100 postcodes a request. Found centres go into geo; postcodes without one go
    /// into lookup_failures and are not asked for again within 30 days. Returns the centres found.
    /// </summary>
    public static async Task<int> PositionCodes(Database db, string[] codes, int max, IProgress<Work> progress, CancellationToken token)
    {
        var failed = new HashSet<string>();
        using (var c = db.Cache()) using (var q = c.CreateCommand())
        {
            q.CommandText = "SELECT postcode FROM lookup_failures WHERE checked>$t"; q.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.AddDays(-30).ToString("O"));
            using var r = q.ExecuteReader(); while (r.Read()) failed.Add(r.GetString(0));
        }
        var todo = codes.Select(Database.Postcode).Where(p => p.Length > 0 && !failed.Contains(p)).Distinct().Take(max).ToArray(); int done = 0, found = 0;
        foreach (var batch in todo.Chunk(100))
        {
            token.ThrowIfCancellationRequested(); progress.Report(new("Positioning postcodes through Postcodes.io", done, todo.Length));
            using var response = await Http.PostAsJsonAsync(Postcodes, new { postcodes = batch }, token); response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            var points = new List<(string, double, double, string)>(); var missing = batch.ToHashSet();
            foreach (var item in doc.RootElement.GetProperty("result").EnumerateArray())
                if (Point(item.GetProperty("result")) is var (lat, lon))
                {
                    var query = Database.Postcode(item.GetProperty("query").GetString() ?? ""); missing.Remove(query);
                    points.Add((query, lat, lon, "Postcodes.io postcode centre · fetched " + DateTime.UtcNow.ToString("yyyy-MM-dd")));
                }
            db.PutPositions(points);
            using (var c = db.Cache()) using (var q = c.CreateCommand())
            {
                q.CommandText = "INSERT OR REPLACE INTO lookup_failures VALUES($p,$t)"; q.Parameters.AddWithValue("$p", ""); q.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O"));
                foreach (var p in missing) { q.Parameters[0].Value = p; q.ExecuteNonQuery(); }
            }
            done += batch.Length; found += points.Count;
        }
        progress.Report(new("Postcodes positioned", done, todo.Length)); return found;
    }
    static (double, double)? Point(JsonElement result) =>
        result.ValueKind == JsonValueKind.Object && result.TryGetProperty("latitude", out var lat) && lat.ValueKind == JsonValueKind.Number && result.TryGetProperty("longitude", out var lon) && lon.ValueKind == JsonValueKind.Number
            ? (lat.GetDouble(), lon.GetDouble()) : null;
}
