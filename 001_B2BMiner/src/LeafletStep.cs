/*
 * Describes one step of a planned round: where it goes, by which mode, how far and how long, and
 * which companies are served there. It builds text lines and a directions link from those fields.
 */
namespace B2BMiner;

public sealed record LeafletPoint(double Latitude, double Longitude)
{
    /// <summary>
    /// Requires both company coordinates; a missing one makes Value throw.
    /// </summary>
    public static LeafletPoint From(Company c) => new(c.Latitude!.Value, c.Longitude!.Value);
}

public sealed class LeafletStep
{
    public int Number { get; set; }
    public string Area { get; set; } = "";
    /// <summary>
    /// Yields the heading, place, names and numbers lines, leaving out the company lines when the
    /// step serves no companies.
    /// </summary>
    public IEnumerable<string> Details()
    {
        yield return $"{Action} · {Area} · {Time}";
        yield return Place;
        if (CompanyNames.Length > 0) yield return CompanyNames;
        if (Companies.Count > 0) yield return "Company numbers: " + string.Join(", ", Companies.Select(c => c.Number));
        yield return $"{Mode} · {Miles:0.00} miles · {Minutes:0} minutes";
    }
    public string Action { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Place { get; set; } = "";
    public string Origin { get; set; } = "";
    public LeafletPoint Point { get; set; } = new(0, 0);
    public List<Company> Companies { get; set; } = [];
    public string CompanyNames => string.Join(" / ", Companies.Select(c => c.Name));
    public List<LeafletPoint> Geometry { get; set; } = [];
    public double Miles { get; set; }
    public double Minutes { get; set; }
    public double ElapsedMinutes { get; set; }
    public string Distance => Miles.ToString("0.00") + " mi";
    public int Drop { get; set; }
    public string Time { get; set; } = "";
    public string NavigateUrl =>
        "https://www.google.com/maps/dir/?api=1&origin=" + Uri.EscapeDataString(Origin) +
        "&destination=" + Uri.EscapeDataString(Place) + "&travelmode=" +
        (Mode == "Driving" ? "driving" : Mode == "Cycling" ? "bicycling" : "walking");
}
