using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SiteChecker;

/// <summary>
/// A saved Companies House snapshot: a SQLite file with the table
/// companies(number, name, status, address, postcode, sic), as B2BMiner's companies.sqlite holds it.
/// Numbers are looked up in the file; the names are indexed in memory when the file is opened, under
/// EquivalentNameKey. The file is only read.
/// </summary>
public sealed class CompanyReference
{
    readonly string connectionString;
    readonly Dictionary<string, List<string>> names = new(StringComparer.Ordinal);
    public string Source { get; }
    public CompanyReference(string sqlitePath)
    {
        if (!File.Exists(sqlitePath)) throw new FileNotFoundException("Companies House reference not found.", sqlitePath);
        connectionString = new SqliteConnectionStringBuilder { DataSource = sqlitePath, Mode = SqliteOpenMode.ReadOnly }.ToString();
        using (var c = new SqliteConnection(connectionString))
        {
            c.Open(); using var read = c.CreateCommand(); read.CommandText = "SELECT number,name FROM companies";
            using var r = read.ExecuteReader();
            while (r.Read()) { var key = EquivalentNameKey(r.IsDBNull(1) ? "" : r.GetString(1)); if (key.Length == 0) continue; if (!names.TryGetValue(key, out var numbers)) names[key] = numbers = []; numbers.Add(r.GetString(0)); }
        }
        if (names.Count == 0) throw new InvalidDataException("The Companies House reference holds no companies.");
        // Fails now, rather than during a batch, when a column the lookups read is missing.
        Row("");
        Source = $"Saved Companies House snapshot: {Path.GetFileNameWithoutExtension(sqlitePath)}, dated {File.GetLastWriteTime(sqlitePath):yyyy-MM-dd}, {names.Values.Sum(n => n.Count):N0} companies";
    }
    /// <summary>Each lookup uses its own pooled connection, so parallel workers share nothing.</summary>
    RegistryCompany? Row(string number, string match = "")
    {
        using var c = new SqliteConnection(connectionString); c.Open();
        using var q = c.CreateCommand(); q.CommandText = "SELECT number,name,status,address,postcode,sic FROM companies WHERE number=$n"; q.Parameters.AddWithValue("$n", number);
        using var r = q.ExecuteReader(); if (!r.Read()) return null;
        string Text(int i) => r.IsDBNull(i) ? "" : r.GetString(i);
        return new(Text(0), Text(1), Text(2), Text(3), Text(4), match, Text(5), Sector(Text(5)));
    }
    /// <summary>
    /// A stated number that is found wins over every name. Names count only when no number is found;
    /// a name or number that finds nothing beside one that does makes the association defective.
    /// A failed retrieval is not assessed, and Company is never changed.
    /// </summary>
    public void Assess(Finding f)
    {
        f.RegistrySource = Source; f.RegistryCheckedAt = DateTimeOffset.Now.ToString("O");
        if (f.FetchStatus is "Failed" or "Timed out" or "Cancelled" or "Lookup failed" or "Blocked / browser challenge") { f.RegistryStatus = "Not assessed — website retrieval failed"; f.RegistryMatches = "[]"; return; }
        static string[] List(string s) => s.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var matches = new List<RegistryCompany>(); var unmatched = new List<string>();
        foreach (var number in List(f.Numbers).Select(Checker.Number).Where(n => n.Length > 0).Distinct())
            if (Row(number, "number") is { } company) matches.Add(company); else unmatched.Add(number);
        string status;
        if (matches.Count > 0) status = unmatched.Count > 0 ? "Defective association — a stated number is not in the snapshot" : matches.Count > 1 ? "Multiple companies matched by number" : "Number matched in saved snapshot";
        else
        {
            bool missed = false;
            foreach (var name in List(f.Names))
            {
                bool found = false;
                foreach (var lookup in LookupNames(name))
                foreach (var number in names.GetValueOrDefault(EquivalentNameKey(lookup)) ?? [])
                {
                    if (Row(number) is not { } company) continue;
                    found = true;
                    if (!matches.Any(m => m.Number == number)) matches.Add(company with { Match = (StrictNameKey(lookup) == StrictNameKey(company.Name) ? "exact name" : "equivalent name (and/&)") + (lookup == name.ToUpperInvariant() ? "" : " after introduction removed") });
                }
                if (!found) missed = true;
            }
            status = matches.Count == 0 ? "No match in saved snapshot" : missed || unmatched.Count > 0 ? "Defective association — some names or numbers are not in the snapshot" : matches.Count > 1 ? "Multiple companies matched by name" : "Name matched in saved snapshot";
        }
        f.RegistryStatus = status + (unmatched.Count > 0 ? "; unmatched numbers: " + string.Join(", ", unmatched) : "");
        f.RegistryMatches = JsonSerializer.Serialize(matches);
    }
    /// <summary>The name in upper case, then each form with a configured introduction removed.</summary>
    public static IEnumerable<string> LookupNames(string name) => new[] { name }.Concat(IdentityRules.Current.CleanNames(name.Trim())).Select(n => n.Trim().ToUpperInvariant()).Where(n => n.Length > 0).Distinct();
    /// <summary>Upper case, punctuation other than &amp; read as space, Limited written Ltd and Public Limited Company written PLC.</summary>
    public static string StrictNameKey(string name)
    {
        var words = Regex.Replace(name.ToUpperInvariant(), @"[^\p{L}\p{N}&]+", " ").Trim();
        words = Regex.Replace(words, @"\bPUBLIC LIMITED COMPANY$", "PLC");
        return Regex.Replace(words, @"\b(?:LIMITED|L T D)$", "LTD");
    }
    /// <summary>StrictNameKey with &amp; read as AND.</summary>
    public static string EquivalentNameKey(string name) => Regex.Replace(StrictNameKey(name).Replace("&", " AND "), @"\s+", " ").Trim();
    /// <summary>The SIC 2007 section of the first code, e.g. 64191 gives "Financial and insurance activities".</summary>
    static string Sector(string sic)
    {
        var code = Regex.Match(sic, @"\b\d{5}\b"); if (!code.Success) return "";
        if (code.Value == "99999") return "Dormant company";
        int division = int.Parse(code.Value[..2]);
        (int Last, string Name)[] sections = [(3, "Agriculture, forestry and fishing"), (9, "Mining and quarrying"), (33, "Manufacturing"), (35, "Energy supply"), (39, "Water supply and waste management"), (43, "Construction"), (47, "Wholesale and retail trade"), (53, "Transportation and storage"), (56, "Accommodation and food service"), (63, "Information and communication"), (66, "Financial and insurance activities"), (68, "Real estate activities"), (75, "Professional, scientific and technical activities"), (82, "Administrative and support services"), (84, "Public administration and defence"), (85, "Education"), (88, "Human health and social work"), (93, "Arts, entertainment and recreation"), (96, "Other service activities"), (98, "Household activities"), (99, "Extraterritorial organisations")];
        return sections.First(s => division <= s.Last).Name;
    }
}
