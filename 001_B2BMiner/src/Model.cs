/*
 * Models a saved company-research project: search settings with geographic areas, the companies
 * found, role tags, and an undo history. The code validates specs and projects, tests points
 * against circle, box and oval areas, and saves or loads projects as JSON. Role changes replace
 * row lists with new ones instead of editing rows in place. Undo copies can therefore share row
 * data safely while Search, DataSearch and Roles are copied separately.
 */
namespace B2BMiner;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

public sealed class Area {
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Area";
    public string Shape { get; set; } = "Circle";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Latitude2 { get; set; }
    public double Longitude2 { get; set; }
    public double RadiusMiles { get; set; } = 20;
    /// <summary>
    /// For example, a circle named Leeds with radius 12.5 gives "Leeds · Circle · 12.5 miles", and
    /// other shapes get no radius suffix.
    /// </summary>
    public string Label => Name + " · " + Shape + (Shape == "Circle" ? $" · {RadiusMiles:0.##} miles" : "");
    public bool Contains(double lat, double lon) {
        // Circles use the great-circle distance from the centre, with a tiny tolerance so that
        // points lying on the boundary count as inside.
        if (Shape == "Circle") return Geo.Miles(Latitude, Longitude, lat, lon) <= RadiusMiles + .0000001;
        // The two corners may be given in either order; min and max turn them into a south, north,
        // west, east box.
        double south = Math.Min(Latitude, Latitude2), north = Math.Max(Latitude, Latitude2), west = Math.Min(Longitude, Longitude2), east = Math.Max(Longitude, Longitude2);
        if (lat < south - 1e-9 || lat > north + 1e-9 || lon < west - 1e-9 || lon > east + 1e-9) return false;
        // Rectangle and Square use only the box test, while Oval also needs the ellipse test
        // inscribed in that box.
        if (Shape != "Oval") return true;
        // The semi-axes are floored at 1e-10 so that a flat box cannot cause division by zero. For
        // example, lat 50..52 and lon 0..4 give a=1, b=2 and centre (51,2), so point (51.5,3)
        // scores 0.25+0.25=0.5 and is inside.
        double a = Math.Max(1e-10, (north - south) / 2), b = Math.Max(1e-10, (east - west) / 2);
        return Math.Pow((lat - (south + north) / 2) / a, 2) + Math.Pow((lon - (west + east) / 2) / b, 2) <= 1.000000001;
    }
    public void Validate() {
        // Both corners are checked even for circles, which is why an unset second corner must stay
        // at a valid value such as 0.
        Geo.Validate(Latitude, Longitude); Geo.Validate(Latitude2, Longitude2);
        if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(Name) || Name.Length > 200 || !new[] { "Circle", "Rectangle", "Square", "Oval" }.Contains(Shape) || !double.IsFinite(RadiusMiles) || RadiusMiles < .01 || RadiusMiles > 1_000)
            throw new ArgumentException("Choose a named supported shape and radius from 0.01 to 1000 miles.");
        // Boxes and ovals need width and height; a zero-size shape would match almost nothing.
        if (Shape != "Circle" && (Math.Abs(Latitude - Latitude2) < 1e-9 || Math.Abs(Longitude - Longitude2) < 1e-9))
            throw new ArgumentException("Drag a shape with non-zero width and height.");
    }
}

public static class Geo {
    public static void Validate(double lat, double lon) {
        if (!double.IsFinite(lat) || !double.IsFinite(lon) || lat is < -85 or > 85 || lon is < -180 or > 180)
            throw new ArgumentException("Coordinates must be finite latitude −85…85 and longitude −180…180.");
    }
    /// <summary>
    /// Haversine distance between (lat1,lon1) and (lat2,lon2) in degrees. The constant is twice the earth
    /// radius in miles. Clamp keeps rounding from pushing Asin outside its domain.
    /// </summary>
    public static double Miles(double lat1, double lon1, double lat2, double lon2) {
        const double rad = Math.PI / 180;
        double s = Math.Sin((lat2 - lat1) * rad / 2), t = Math.Sin((lon2 - lon1) * rad / 2);
        return 7917.5226 * Math.Asin(Math.Sqrt(Math.Clamp(s * s + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * t * t, 0, 1)));
    }
}
public sealed class SearchSpec {
    public string Words { get; set; } = "";
    public string Sic { get; set; } = "";
    public string Status { get; set; } = "Active";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public List<Area> Areas { get; set; } = [];
    public int MaxAddress { get; set; }
    public void Validate() {
        if (Words is null || Sic is null || Status is null || From is null || To is null || Areas is null)
            throw new ArgumentException("Search fields and area collection are required.");
        // Expression objects are built and thrown away, so only an exception from the constructor
        // matters here.
        _ = new Expression(Words); _ = new Expression(Sic);
        foreach (string d in new[] { From, To }) if (d.Length > 0 && !DateOnly.TryParseExact(d, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)) throw new ArgumentException("Dates must be YYYY-MM-DD, or empty.");
        // An ordinal string compare is enough because yyyy-MM-dd strings sort in date order. Equal
        // dates are allowed.
        if (From.Length > 0 && To.Length > 0 && string.CompareOrdinal(From, To) > 0) throw new ArgumentException("From date must be before To date.");
        if (MaxAddress < 0) throw new ArgumentException("Address limit must be zero or positive.");
        // Duplicate area IDs are found with Distinct, and each area is then checked on its own.
        if (Areas.Count > 200 || Areas.Select(a => a.Id).Distinct().Count() != Areas.Count) throw new ArgumentException("Use up to 200 shapes with unique IDs per search.");
        foreach (var area in Areas) area.Validate();
    }
}

public sealed class Company {
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public string Incorporated { get; set; } = "";
    public string Type { get; set; } = "";
    public string Sic { get; set; } = "";
    public string Address { get; set; } = "";
    public string Postcode { get; set; } = "";
    public int AddressCount { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string PositionSource { get; set; } = "";
    public string Snapshot { get; set; } = "";
    public string Presence { get; set; } = "Present in snapshot";
    public string ResearchRole { get; set; } = "Unclassified";
    /// <summary>
    /// Ten or more companies at one address suggests an agent's address; for example, AddressCount
    /// 12 gives "Possible agent/shared premises". A count of 0 means the count is not known.
    /// </summary>
    public string AddressReview {
        get {
            if (AddressCount == 0) return "Unknown address count";
            return AddressCount >= 10 ? "Possible agent/shared premises" : "Registered office · unverified trading";
        }
    }
    /// <summary>
    /// A shallow copy is enough because every field is a string, a number or a nullable double.
    /// </summary>
    public Company Copy() => (Company)MemberwiseClone();
}
public sealed class SearchResult {
    public List<Company> Rows { get; set; } = [];
    public long Total { get; set; }
    public long Unlocated { get; set; }
    public long Candidates { get; set; }
    public bool Truncated { get; set; }
    public bool Rolling { get; set; }
    public string Snapshot { get; set; } = "";
    /// <summary>
    /// The clone shares every other field but takes the new row list, so the old result and its
    /// rows stay unchanged.
    /// </summary>
    public SearchResult WithRows(List<Company> rows) {
        var copy = (SearchResult)MemberwiseClone();
        copy.Rows = rows;
        return copy;
    }
}
public sealed class Project {
    public int Version { get; set; } = 1;
    public string Product { get; set; } = "b2b-contact-miner";
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Untitled research";
    public SearchSpec Search { get; set; } = new();
    public SearchResult Data { get; set; } = new();
    public string RefreshedUtc { get; set; } = "";
    public List<Company> Changes { get; set; } = [];
    public Dictionary<string, string> Roles { get; set; } = [];
    public string Notes { get; set; } = "";
    public int Revision { get; set; }
    public int? ExampleIndex { get; set; }
    public SearchSpec? DataSearch { get; set; }
    /// <summary>
    /// Comparing the JSON text of the current search and the last-run search finds any changed
    /// field. A project that was never run always needs a refresh.
    /// </summary>
    public bool ResultsNeedRefresh => DataSearch is null || JsonSerializer.Serialize(Search, Files.Json) != JsonSerializer.Serialize(DataSearch, Files.Json);
    public Project CopyForEdit() {
        // The shallow clone shares Data and Changes with the original, which works only because
        // MarkRoles replaces those lists instead of changing them.
        var copy = (Project)MemberwiseClone();
        copy.Search = Files.Clone(Search);
        copy.DataSearch = DataSearch is null ? null : Files.Clone(DataSearch);
        copy.Roles = new(Roles);
        return copy;
    }
    /// <summary>
    /// Roles records the tag by company number; Mark then copies each matching row in both Data and
    /// Changes with the new role.
    /// </summary>
    public void MarkRoles(HashSet<string> numbers, string role) {
        foreach (string number in numbers) Roles[number] = role;
        Company Mark(Company row) {
            if (!numbers.Contains(row.Number)) return row;
            var copy = row.Copy();
            copy.ResearchRole = role;
            return copy;
        }
        Data = Data.WithRows([.. Data.Rows.Select(Mark)]);
        Changes = [.. Changes.Select(Mark)];
    }
    public void Validate() {
        if (Version != 1 || Product != "b2b-contact-miner" || Search is null || Data?.Rows is null || Data.Rows.Count > 100_000) throw new ArgumentException("Unsupported or invalid B2B Contact Miner project.");
        Search.Validate();
    }
}

/// <summary>
/// Keeps undo snapshots of a project, newest on top, with limits on both their number and their
/// distinct result sets.
/// </summary>
public sealed class ProjectHistory {
    readonly Stack<Project> items = new();
    public int Count => items.Count;
    public void Clear() => items.Clear();
    public Project Pop() => items.Pop();
    public void Push(Project project) {
        items.Push(project.CopyForEdit());
        var kept = new List<Project>();
        var snapshots = new HashSet<SearchResult>();
        // The walk goes from newest to oldest and counts distinct SearchResult objects. It stops
        // at 30 kept entries or when a fourth result set would be kept, which caps memory used by
        // large row lists.
        foreach (var item in items) {
            snapshots.Add(item.Data);
            if (kept.Count >= 30 || snapshots.Count > 3) break;
            kept.Add(item);
        }
        items.Clear();
        // Enumerating a Stack yields newest first, so the kept list is pushed back in reverse to
        // restore the same order.
        foreach (var item in kept.AsEnumerable().Reverse()) items.Push(item);
    }
}

public static class Files {
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// A JSON round trip gives a deep copy that shares no references, using the same options as
    /// saving.
    /// </summary>
    public static T Clone<T>(T x) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(x, Json), Json)!;
    public static void Write<T>(string path, T value) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Writing to a unique temp file and then moving it over the target means readers never see
        // a half-written file. The finally block removes the temp file if the write or move fails.
        try { File.WriteAllText(temp, JsonSerializer.Serialize(value, Json)); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static Project Read(string path) {
        // The size check runs before the file is read, so an oversized file is rejected without
        // loading it.
        if (new FileInfo(path).Length > 200_000_000) throw new ArgumentException("Project exceeds 200 MB.");
        var project = JsonSerializer.Deserialize<Project>(File.ReadAllText(path), Json) ?? throw new ArgumentException("Empty project.");
        project.Validate();
        return project;
    }
}
