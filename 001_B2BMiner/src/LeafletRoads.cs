/*
 * Runs route queries against a local GraphHopper engine that serves a prepared offline UK road
 * dataset. Ensure must complete before Route. Ensure reads the active installation manifest and
 * rejects an incomplete or mismatched install. If no matching engine already answers on the
 * routing port, it verifies the engine jar checksum, starts the jar under the installed Java
 * runtime and polls until the engine reports the expected version, import date and car, foot and
 * bike profiles. Route then posts one two-point leg, checks that both ends snap within 100 metres
 * of a mapped road, records the leg distance and returns the path geometry.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace B2BMiner;

public sealed class LeafletRoads : IDisposable
{
    private readonly HttpClient http;
    // The engine listens on 18989, the port the installer's check rewrites in config.yml. A leg may
    // take up to 150 seconds, so the client never times out before the per-call limits below.
    public LeafletRoads() => http = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri("http://127.0.0.1:18989/"), Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Distance of the most recent successful Route call, in miles; a failing call leaves the
    /// previous value in place.
    /// </summary>
    public double LastMiles { get; private set; }
    public string DataNote { get; private set; } = "";

    private sealed class Installation
    {
        public string EngineRoot { get; set; } = "";
        public string Java { get; set; } = "";
        public string Directory { get; set; } = "";
        public string EngineVersion { get; set; } = "";
        public string GraphImportDate { get; set; } = "";
        public string SourceDate { get; set; } = "";
    }

    public async Task Ensure(CancellationToken token)
    {
        string active = RoadDataPack.ActiveManifest;
        if (!File.Exists(active)) throw new IOException("No prepared offline UK road dataset is installed. Use UK road data setup to install the separate road pack.");
        Installation installed = JsonSerializer.Deserialize<Installation>(await File.ReadAllTextAsync(active, token), Files.Json) ?? throw new IOException("Offline road installation is unreadable.");
        // The note is set from the manifest before the integrity checks, so it reflects the
        // manifest even when the install is then rejected.
        DataNote = "OSM source " + installed.SourceDate + " · GraphHopper " + installed.EngineVersion;
        if (!File.Exists(Path.Combine(installed.Directory, "validated.json")) || !Directory.Exists(Path.Combine(installed.Directory, "graph")) ||
            installed.EngineVersion != "11.1" || installed.GraphImportDate.Length == 0)
            throw new IOException("The installed road dataset needs repair. Open UK road data setup.");
        // Startup is serialised so concurrent callers cannot each launch a process; a caller that
        // waited may find the engine already qualified and return at once.
        await startup.WaitAsync(token);
        try
        {
            if (await Qualified()) return;
            string jar = Path.Combine(installed.EngineRoot, "engine", "graphhopper-web-11.1.jar");
            await using (var stream = File.OpenRead(jar))
            {
                byte[] hash = await SHA256.HashDataAsync(stream, token);
                // The jar's SHA-256 digest must equal the fixed expected value before anything is
                // executed.
                if (Convert.ToHexString(hash) != "8462F758D9EA49EDADED557CEC5C687A0A24F004EC371CD4DAAEB0534824EA33") throw new IOException("The offline engine checksum does not match its qualified version.");
            }
            if (!File.Exists(installed.Java)) throw new IOException("The offline Java runtime is missing.");
            var start = new ProcessStartInfo(installed.Java) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = installed.Directory };
            foreach (string a in new[] { "-Xmx3g", "-jar", jar, "server", "config.yml" }) start.ArgumentList.Add(a);
            if (engine == null || engine.HasExited) engine = Process.Start(start) ?? throw new IOException("Could not start the offline engine.");
            // Polls once a second for up to 120 attempts, returning as soon as the engine
            // qualifies and failing at once if the process exits.
            for (int i = 0; i < 120; i++)
            {
                token.ThrowIfCancellationRequested();
                if (engine.HasExited) throw new IOException("Offline engine stopped. Check its dataset log.");
                await Task.Delay(1000, token);
                if (await Qualified()) return;
            }
            throw new IOException("The offline engine did not become ready within two minutes.");
        }
        finally { startup.Release(); }

        // Returns false while nothing answers or the five-second ping times out, and true only
        // when the engine's version, import date and profiles all match. It throws when a
        // different dataset holds the port, so startup stops rather than routing against the wrong
        // graph.
        async Task<bool> Qualified()
        {
            try
            {
                using var ping = CancellationTokenSource.CreateLinkedTokenSource(token);
                ping.CancelAfter(TimeSpan.FromSeconds(5));
                using var response = await http.GetAsync("info", ping.Token);
                response.EnsureSuccessStatusCode();
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
                JsonElement root = document.RootElement;
                if (root.GetProperty("version").GetString() != installed.EngineVersion || root.GetProperty("import_date").GetString() != installed.GraphImportDate)
                    throw new IOException("Another road dataset is using the routing port. Close its engine before calculating.");
                var profiles = root.GetProperty("profiles").EnumerateArray().Select(p => p.GetProperty("name").GetString()).ToList();
                if (new[] { "car", "foot", "bike" }.Any(p => !profiles.Contains(p))) throw new IOException("This offline road dataset lacks car, walking or cycling profiles.");
                return true;
            }
            catch (HttpRequestException) { return false; }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { return false; }
        }
    }

    // Only one caller at a time may launch the process-wide GraphHopper engine.
    private static readonly SemaphoreSlim startup = new(1);
    /// <summary>
    /// Kills the engine this class started and its child processes, then disposes and clears the
    /// field so a later Ensure launches afresh; an engine not started here is left running.
    /// </summary>
    public static void StopOwned()
    {
        try { if (engine is { HasExited: false }) engine.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { /* already stopped */ }
        engine?.Dispose();
        engine = null;
    }
    private static Process? engine;

    public async Task<List<LeafletPoint>> Route(LeafletPoint from, LeafletPoint to, string mode, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Each leg is bounded at 150 seconds and also stops when the caller cancels.
        timeout.CancelAfter(TimeSpan.FromSeconds(150));
        using var response = await http.PostAsJsonAsync("route", new {
            points = new[] { new[] { from.Longitude, from.Latitude }, new[] { to.Longitude, to.Latitude } },
            profile = mode == "Driving" ? "car" : mode == "Cycling" ? "bike" : "foot",
            points_encoded = false, instructions = false, calc_points = true, locale = "en"
        }, timeout.Token);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
        JsonElement root = document.RootElement;
        if (!response.IsSuccessStatusCode || !root.TryGetProperty("paths", out JsonElement paths) || paths.GetArrayLength() == 0)
            throw new IOException("No mapped route for this leg. " + (root.TryGetProperty("message", out JsonElement msg) ? msg.GetString() : ""));
        JsonElement path = paths[0];
        JsonElement snapped = path.GetProperty("snapped_waypoints").GetProperty("coordinates");
        // Snapped waypoints come back as longitude, latitude pairs, and miles are converted to
        // metres at 1609.344 per mile for the 100-metre limit.
        if (Geo.Miles(from.Latitude, from.Longitude, snapped[0][1].GetDouble(), snapped[0][0].GetDouble()) * 1609.344 > 100 ||
            Geo.Miles(to.Latitude, to.Longitude, snapped[1][1].GetDouble(), snapped[1][0].GetDouble()) * 1609.344 > 100)
            throw new IOException("A postcode centre is more than 100 metres from an accessible mapped route. Review that address; no estimated fallback was used.");
        LastMiles = path.GetProperty("distance").GetDouble() / 1609.344;
        JsonElement coordinates = path.GetProperty("points").GetProperty("coordinates");
        // Points are swapped from the engine's longitude-first order into latitude-first
        // LeafletPoint values.
        return coordinates.EnumerateArray().Select(p => new LeafletPoint(p[1].GetDouble(), p[0].GetDouble())).ToList();
    }
    public void Dispose() => http.Dispose();
}
