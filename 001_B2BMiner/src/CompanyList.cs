/*
 * Holds a dated snapshot of company records and turns it into display entries. Each entry is a
 * title with detail lines, taken either from the companies or, once a leaflet plan is attached,
 * from that plan's numbered steps. Provenance gives a one-line summary of the count and dates.
 */
using System.Collections.Generic;
using System.Linq;

namespace B2BMiner
{
    public sealed record CompanyList(
        string Title,
        System.DateTimeOffset Captured,
        string SourceDate,
        IReadOnlyList<Company> Rows)
    {
        public const string SourceNote = "Source: Companies House. Registered offices may differ from trading premises. This is a dated copy of the observed company records.";

        public LeafletPlan? Round { get; init; }

        /// <summary>
        /// Without a plan, each company gives four detail lines: number, status and incorporation,
        /// then address, SIC and a register link built from the company number. With a plan, Rows
        /// are ignored here and each step is titled "number. action".
        /// </summary>
        public IEnumerable<(string Company, IEnumerable<string> Details)> Entries =>
            Round is null
                ? Rows.Select(c => (c.Name, (IEnumerable<string>)new[]
                {
                    $"Company number {c.Number} · {c.Status} · incorporated {c.Incorporated}",
                    c.Address,
                    c.Sic,
                    $"https://find-and-update.company-information.service.gov.uk/company/{c.Number}"
                }))
                : Round.Steps.Select(s => ($"{s.Number}. {s.Action}", (IEnumerable<string>)s.Details()));

        /// <summary>
        /// N0 adds thousands separators, so 1234 rows show as "1,234". Captured is shown in the
        /// machine's local time.
        /// </summary>
        public string Provenance => $"{Rows.Count:N0} companies · company data dated {SourceDate} · list prepared {Captured.ToLocalTime():d MMM yyyy HH:mm}";
    }
}
