/*
 * Holds the outcome of checking one input site as a settable property bag that serializers can
 * fill and read. Most text fields start empty, while RegistryStatus and Company start as "Not
 * checked" and FetchMethod as "HTTP". TransferSummary is the only derived member, built from
 * TrafficMeasured, DownloadBytes and Requests.
 */
namespace SiteChecker;

public sealed class Finding
{
    public string Input { get; set; } = "";
    public string CheckedAt { get; set; } = "";
    public string FinalUrl { get; set; } = "";
    public string Notes { get; set; } = "";
    public string RedirectTrail { get; set; } = "";
    public string FailureReasons { get; set; } = "";
    public string SiteClassification { get; set; } = "";
    public string OutputGroup { get; set; } = "";
    public string OutputReason { get; set; } = "";
    public string RegistryStatus { get; set; } = "Not checked";
    public string RegistrySource { get; set; } = "";
    public string RegistryCheckedAt { get; set; } = "";
    public string RegistryMatches { get; set; } = "";
    public string SearchQueries { get; set; } = "";
    public string SearchTrades { get; set; } = "";
    public string SearchAreas { get; set; } = "";
    public string ImportedEvidence { get; set; } = "";

    /// <summary>
    /// JsonIgnore keeps this computed text out of JSON output. It shows "Not measured" whenever
    /// TrafficMeasured is false, whatever the byte count. Otherwise it divides by 1,000,000 and
    /// formats with the current culture, so 2,500,000 bytes and 12 requests give "2.500 MB / 12
    /// requests".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string TransferSummary => !TrafficMeasured
        ? "Not measured"
        : $"{DownloadBytes / 1000000.0:F3} MB / {Requests} requests";
    public bool TrafficMeasured { get; set; }
    public long DownloadBytes { get; set; }
    public int Requests { get; set; }
    public int TimeExtensions { get; set; }
    public bool HasOperatorEvidence { get; set; }
    public string FetchMethod { get; set; } = "HTTP";
    public string BrowserJobId { get; set; } = "";
    public string ConnectionMode { get; set; } = "";
    /// <summary>
    /// Nullable, so it can stay unset, whereas TotalSeconds always holds a number, 0 by default.
    /// </summary>
    public double? ConnectSeconds { get; set; }
    public bool HostChanged { get; set; }
    public string CandidateEvidence { get; set; } = "";

    public string FetchStatus { get; set; } = "";
    public double? LoadSeconds { get; set; }
    public double TotalSeconds { get; set; }
    public string Company { get; set; } = "Not checked";
    public string Names { get; set; } = "";
    public string Numbers { get; set; } = "";
    public string Emails { get; set; } = "";
    public string Phones { get; set; } = "";
    public string ContactPages { get; set; } = "";
    public string Addresses { get; set; } = "";
    public string About { get; set; } = "";
    public string Evidence { get; set; } = "";
}
