/*
 * Keeps a JSON index of full saved-search file paths in the profile, and merges it with the
 * .b2bsearch files under root's SavedLists folder.
 */
using System.IO;
using System.Text.Json;
using System.IO.Compression;
namespace B2BMiner;
public static class SavedSearches
{
    public static List<string> Known(string profile)
    {
        var p = Path.Combine(profile, "saved-search-index.json");
        if (!File.Exists(p)) return [];
        var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(p), Files.Json);
        // A null or relative-path index throws rather than being replaced, so Register never
        // overwrites it.
        if (list is null) throw new InvalidDataException("Saved-search index is invalid; original retained.");
        if (list.Any(p => !Path.IsPathFullyQualified(p))) throw new InvalidDataException("Saved-search index contains a relative path.");
        return list;
    }
    public static void Register(string profile, string path)
    {
        var list = Known(profile);
        var full = Path.GetFullPath(path);
        // Matching ignores case, so a path that differs only in letter case is not added twice.
        if (!list.Contains(full, StringComparer.OrdinalIgnoreCase)) list.Add(full);
        Files.Write(Path.Combine(profile, "saved-search-index.json"), list);
    }
    public static IEnumerable<string> RefreshPaths(string profile, string root) =>
        Known(profile).Concat(Directory.EnumerateFiles(Path.Combine(root, "SavedLists"), "*.b2bsearch"))
            .Distinct(StringComparer.OrdinalIgnoreCase);
}
