using System.Collections.Generic;

namespace SiteChecker
{
    /// <summary>
    /// On-disk session file.
    /// </summary>
    public sealed record Session(
        int Version,
        string Input,
        int Seconds,
        List<Finding> Results,
        List<ImportedRecord>? Imported = null,
        int CrawlSeconds = 30,
        int MaxWorkers = 32,
        string TargetTerms = "printing; printer; printers; printed; print services; screen printing; lithographic; litho; print finishing",
        string TargetSics = "1811; 1812; 1813; 1814",
        int Discarded = 0,
        // Cumulative traffic transferred across the scans that contributed to this session.
        long TotalDownloadBytes = 0,
        // Cumulative count of outbound requests made across the scans that contributed
        // to this session.
        long TotalRequests = 0);
}
