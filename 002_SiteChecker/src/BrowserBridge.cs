/*
 * Links a Chrome extension to this app over Chrome Native Messaging, and defines the data shapes
 * used for browser mining. Prepare writes a query plan into the profile's BrowserBridge folder.
 * Setup writes the host manifest next to the extension, registers it for the current user, and
 * opens the setup page. Latest loads the discovery run whose id was recorded in latest-run.txt.
 * ExtensionId rereads identity.json on every access, so it throws if that file is missing or has
 * no "id". The remaining types are plain settable records with defaults.
 */
using Microsoft.Win32;
using System.Text.Json;
using SharedDesktop;
namespace SiteChecker;
/// <summary>Connects the Chrome extension to this app through Chrome Native Messaging.</summary>
public static class BrowserBridge
{
    /// <summary>The id of the unpacked extension, read from its identity.json <c>{"id":…}</c>, as the mining bridge does.</summary>
    public static string ExtensionId => JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "BrowserExtension", "identity.json"))).GetProperty("id").GetString()!;
    /// <summary>
    /// Validates the limits before touching disk, so a rejected plan leaves any earlier plan.json
    /// untouched.
    /// </summary>
    public static void Prepare(string profile, List<DiscoveryQuery> queries, int pages)
    {
        // Empty lists are rejected too. For example, 20,001 queries or 0 pages throw, while 20,000
        // queries with 10 pages pass.
        if (queries.Count is < 1 or > 20000 || pages is < 1 or > 10) throw new ArgumentException("Chrome research supports up to 20,000 query combinations and 1–10 pages per query.");
        string dir = Path.Combine(profile, "BrowserBridge"); Directory.CreateDirectory(dir);
        // The file holds only the query list and its page limit, under the names Queries and
        // MaxPages.
        DesktopSettings.AtomicSave(Path.Combine(dir, "plan.json"), new { Queries = queries, MaxPages = pages });
    }

    public static void Setup()
    {
        string ext = Path.Combine(AppContext.BaseDirectory, "BrowserExtension");
        string host = Path.Combine(AppContext.BaseDirectory, "BrowserHost", "SiteCheckerBrowserHost.exe");
        // This check runs before the manifest or registry is written, so a package without the
        // host changes nothing.
        if (!File.Exists(host)) throw new FileNotFoundException("Browser bridge is missing from this package. Use the complete 0.1.20 release.");
        string manifest = Path.Combine(ext, "native-host.json");
        // Chrome starts the host only for origins listed here, so only the extension named in
        // identity.json can reach it.
        File.WriteAllText(manifest, JsonSerializer.Serialize(new { name = "com.qualanix.sitechecker", description = "Local Site Checker research bridge", path = host, type = "stdio", allowed_origins = new[] { "chrome-extension://" + ExtensionId + "/" } }, new JsonSerializerOptions{WriteIndented=true}));
        // Chrome on Windows finds a native host through the default value of a key with the host's
        // name, and that value must be the manifest path.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Google\Chrome\NativeMessagingHosts\com.qualanix.sitechecker"); key.SetValue("", manifest);
        // UseShellExecute opens the HTML page with the user's default handler rather than running
        // it as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(ext, "SETUP.html")) { UseShellExecute = true });
    }

    public static DiscoveryRun Latest(string profile)
    {
        // Trim removes any trailing newline left by whoever wrote the file.
        string id = File.ReadAllText(Path.Combine(profile, "BrowserBridge", "latest-run.txt")).Trim();
        // Only the 32-hex-digit "N" GUID form is accepted, so the id cannot carry separators or
        // dots into the file path.
        return Guid.TryParseExact(id, "N", out _) ? DiscoveryRun.Load(Path.Combine(profile, "Discovery", id + ".discovery")) : throw new InvalidDataException("Invalid browser result reference.");
    }
    }
/// <summary>
/// A new plan gets its own hex id and a UTC ISO-8601 creation time, and starts paused.
/// </summary>
public sealed class BrowserMiningPlan
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string MasterId { get; set; } = "";
    public string Created { get; set; } = DateTimeOffset.UtcNow.ToString("O");
    public string Connection { get; set; } = "Unspecified";
    public string PairId { get; set; } = "";
    public int Workers { get; set; } = 4;
    public int PageSeconds { get; set; } = 30;
    public int CrawlSeconds { get; set; } = 90;
    public bool Paused { get; set; } = true;
    public string[] NoMine { get; set; } = Array.Empty<string>();
    public List<BrowserMiningJob> Jobs { get; set; } = new();
}
public sealed class BrowserMiningJob
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Url { get; set; } = "";
    public string[] CompanyNumbers { get; set; } = Array.Empty<string>();
    /// <summary>
    /// A job is taken by setting this token along with LeaseUntil. An unset LeaseUntil is
    /// DateTimeOffset.MinValue.
    /// </summary>
    public string Lease { get; set; } = "";
    public DateTimeOffset LeaseUntil { get; set; }
    public bool Done { get; set; }
}
/// <summary>
/// Status is nullable, so a page can be recorded without an HTTP status.
/// </summary>
public sealed record BrowserPage(string Url, string Html, int? Status, double Seconds, string Title = "");
public sealed class BrowserMiningResult
{
    public string PlanId { get; set; } = "";
    public string JobId { get; set; } = "";
    public string Lease { get; set; } = "";
    public string Input { get; set; } = "";
    public string CheckedAt { get; set; } = DateTimeOffset.UtcNow.ToString("O");
    public string Outcome { get; set; } = "";
    public string Error { get; set; } = "";
    public string UserAgent { get; set; } = "";
    public string BrowserIp { get; set; } = "";
    public double Seconds { get; set; }
    public List<BrowserPage> Pages { get; set; } = new();
}
public sealed record VpnMiningHold(string Token, string Phase, DateTimeOffset ChangedAt);
