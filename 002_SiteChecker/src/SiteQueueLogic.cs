/*
 * Migrates saved desktop preferences, builds deduplication keys for site inputs, and reads
 * prospect exports from SQLite files. Apply loads the preferences JSON, upgrades its workspace and
 * the startup workspace it points to through Upgrade, backs up the original, then saves. Unique
 * groups inputs by Key and keeps one per group. Read checks the file, opens it read-only through
 * native SQLite calls, runs every query inside one transaction, and joins companion rows to each
 * record in memory, with Query capping rows and text.
 */
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace SiteChecker;

public static class SettingsMigration
{
    /// <summary>
    /// Changes the workspace in place and returns true only when it changed something. A lone
    /// "Timeout seconds" of 10 becomes Connection 10, Crawl 30 and Worker ceiling 32.
    /// </summary>
    private static bool Upgrade(SharedDesktop.WorkspaceState s)
    {
        // Other products, other versions and workspaces without views are never touched.
        if (s.Product != "Site Checker" || s.Version != 1 || s.Views is null) return false;
        // A timeout outside 1–120, such as 200, skips this branch and can still reach the later
        // checks.
        if (s.Views.Count == 1 && s.Views.TryGetValue("Timeout seconds", out double timeout) && timeout is >= 1 and <= 120)
        {
            s.Views = new() { ["Connection seconds"] = timeout, ["Crawl seconds"] = 30, ["Worker ceiling"] = 32 };
            return true;
        }
        if (s.Views.Count == 3 && s.Views.ContainsKey("Maximum workers"))
        {
            s.Views.Remove("Maximum workers");
            s.Views["Worker ceiling"] = 32;
            return true;
        }
        // Only a ceiling of exactly 16 is raised; any other value is kept.
        if (s.Views.TryGetValue("Worker ceiling", out double maximum) && maximum == 16)
        {
            s.Views["Worker ceiling"] = 32;
            return true;
        }
        return false;
    }

    public static void Apply(string profile)
    {
        string file = Path.Combine(profile, "Desktop", "desktop-preferences.json");
        if (!File.Exists(file)) return;
        SharedDesktop.PreferenceState? preferences = JsonSerializer.Deserialize<SharedDesktop.PreferenceState>(File.ReadAllText(file));
        // Nothing is backed up or written unless the main workspace needed an upgrade; the startup
        // workspace is only considered after that.
        if (preferences?.Workspace is null || !Upgrade(preferences.Workspace)) return;
        // The random suffix keeps repeated runs from colliding, since File.Copy without overwrite
        // fails on an existing target.
        string backup = file + ".before-0.1.4-" + Guid.NewGuid().ToString("N") + ".json";
        // The copy is taken before any write, so the untouched original survives a failed save.
        File.Copy(file, backup);
        // The startup file is not overwritten; an upgraded copy goes into the profile and the
        // pointer moves to it only when Upgrade succeeded.
        if (preferences.StartupWorkspace.Length > 0 && File.Exists(preferences.StartupWorkspace))
        {
            var startup = JsonSerializer.Deserialize<SharedDesktop.WorkspaceState>(File.ReadAllText(preferences.StartupWorkspace));
            if (startup != null && Upgrade(startup))
            {
                string migrated = Path.Combine(profile, "Desktop", "migrated-default-0.1.4.siteworkspace");
                SharedDesktop.DesktopSettings.AtomicSave(migrated, startup);
                preferences.StartupWorkspace = migrated;
            }
        }
        // Preferences are saved last, so the pointer never names a file that has not been written
        // yet.
        SharedDesktop.DesktopSettings.AtomicSave(file, preferences);
    }
}

public static class SiteQueue
{
    public static string Key(string input)
    {
        string number = Checker.Number(input);
        if (number.Length > 0) return "company:" + number;
        try
        {
            Uri u = Checker.Address(input.Trim());
            string host = u.IdnHost.ToLowerInvariant();
            if (host.StartsWith("www.")) host = host[4..];
            return "site:" + host.TrimEnd('.') + (u.IsDefaultPort ? "" : ":" + u.Port);
        }
        catch (ArgumentException)
        {
            // Input that Checker.Address rejects with ArgumentException is keyed by its own
            // trimmed, lower-cased text; other exceptions propagate.
            return "input:" + input.Trim().ToLowerInvariant();
        }
    }

    public static string[] Unique(IEnumerable<string> inputs)
    {
        return inputs.Select(s => s.Trim()).Where(s => s.Length > 0)
            .GroupBy(Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(s => s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)).First())
            .ToArray();
    }
}

/// One normalized URL or UK company number plus its source columns.
public sealed record ImportedRecord(string Input, string SourceFile, string RecordId,
    Dictionary<string, string?> Fields, Dictionary<string, List<Dictionary<string, string?>>> Related);
/// <summary>
/// SourceCount is the number of rows in the records table, rejected rows included.
/// </summary>
public sealed record DatabaseImport(List<ImportedRecord> Records, List<string> Rejected, int SourceCount);

/// Binds winsqlite3.dll directly for a bounded read-only import path.
public static class SqliteImport
{
    /// <summary>
    /// The bindings use the SQLite library that ships with Windows and hold native handles as nint.
    /// </summary>
    [DllImport("winsqlite3", EntryPoint = "sqlite3_open_v2", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_open_v2(byte[] file, out nint db, int flags, nint vfs);
    [DllImport("winsqlite3", EntryPoint = "sqlite3_close", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_close(nint db);
    [DllImport("winsqlite3", EntryPoint = "sqlite3_prepare_v2", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_prepare_v2(nint db, byte[] sql, int length, out nint statement, nint tail);
    [DllImport("winsqlite3", EntryPoint = "sqlite3_step", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_step(nint statement);
    [DllImport("winsqlite3", EntryPoint = "sqlite3_finalize", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_finalize(nint statement);
    [DllImport("winsqlite3", EntryPoint = "sqlite3_column_count", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_column_count(nint statement);
    [DllImport("winsqlite3", EntryPoint = "sqlite3_column_name", CallingConvention = CallingConvention.Cdecl)] private static extern nint sqlite3_column_name(nint statement, int column);
    [DllImport("winsqlite3", EntryPoint = "sqlite3_column_text", CallingConvention = CallingConvention.Cdecl)] private static extern nint sqlite3_column_text(nint statement, int column);
    [DllImport("winsqlite3", EntryPoint = "sqlite3_busy_timeout", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_busy_timeout(nint db, int ms);
    [DllImport("winsqlite3", EntryPoint = "sqlite3_errmsg", CallingConvention = CallingConvention.Cdecl)] private static extern nint sqlite3_errmsg(nint db);
    private const int SQLITE_OK = 0, SQLITE_ROW = 100, SQLITE_DONE = 101, SQLITE_OPEN_READONLY = 1;
    /// <summary>
    /// The native API reads NUL-terminated strings; prepare is called with length -1 so it stops at
    /// this terminator.
    /// </summary>
    private static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s + "\0");

    public static DatabaseImport Read(string path)
    {
        // The absolute path is used both for the native open and as every record's SourceFile.
        path = Path.GetFullPath(path);
        using (var fs = File.OpenRead(path))
        {
            // A dropped .txt/.tsv is not an import script. Accept only a real
            // SQLite header, and keep the file within one bounded working set.
            byte[] header = new byte[16];
            if (fs.Read(header) != 16 || Encoding.ASCII.GetString(header) != "SQLite format 3\0")
                throw new InvalidDataException("This is not a SQLite database. SQL text scripts are not executed.");
            if (fs.Length > 512_000_000) throw new InvalidDataException("Database exceeds the 512 MB import limit.");
        }

        nint db = 0;
        try
        {
            if (sqlite3_open_v2(Utf8(path), out db, SQLITE_OPEN_READONLY, 0) != SQLITE_OK)
                throw new IOException("Cannot open the SQLite file read-only.");
            // A locked database is retried for up to two seconds before a call fails.
            sqlite3_busy_timeout(db, 2000);
            // query_only blocks writes; trusted_schema=OFF forbids executing
            // SQL functions embedded in the imported file.
            Query("PRAGMA query_only=ON", ref db);
            Query("PRAGMA trusted_schema=OFF", ref db);
            // On an exception COMMIT is skipped and closing the connection ends the read
            // transaction.
            Query("BEGIN", ref db); // one stable snapshot for the main table and companions

            var tables = Query("SELECT name FROM sqlite_master WHERE type='table'", ref db).Select(r => r["name"]!).ToHashSet();
            if (!tables.Contains("records")) throw new InvalidDataException("Expected a prospect export containing a records table with website/domain/company_number columns.");
            var recordColumns = Query("PRAGMA table_info(records)", ref db).Select(r => r["name"]!).ToHashSet();
            // record_id plus at least one identifier column is required.
            if (!recordColumns.Contains("record_id") || !recordColumns.Overlaps(["website", "domain", "company_number"]))
                throw new InvalidDataException("The records table needs record_id and a website, domain or company_number column.");

            // Query allows 100,000 rows, but the records table is held to a tighter limit, checked
            // after the full read.
            var recordRows = Query("SELECT * FROM records ORDER BY record_id", ref db);
            if (recordRows.Count > 50_000) throw new InvalidDataException("An import can contain up to 50,000 records.");

            // Load companion tables once, then join in memory.
            var related = new Dictionary<string, Dictionary<string, List<Dictionary<string, string?>>>>();
            foreach (string name in new[] { "websites", "emails", "sources" })
                if (tables.Contains(name))
                {
                    // Table names come only from the fixed list above.
                    var rows = Query("SELECT * FROM " + name, ref db);
                    if (rows.Any(r => !r.ContainsKey("record_id"))) throw new InvalidDataException("Missing record_id in " + name);
                    // Rows with a NULL record_id are grouped under "", which never joins because
                    // empty ids are rejected below.
                    related[name] = rows.GroupBy(r => r["record_id"] ?? "").ToDictionary(g => g.Key, g => g.ToList());
                }
            // Metadata and suppressions are not keyed; the same whole lists are attached to every
            // record.
            var metadata = tables.Contains("metadata") ? Query("SELECT * FROM metadata", ref db) : [];
            var suppressions = tables.Contains("suppressions") ? Query("SELECT * FROM suppressions", ref db) : [];

            // Keep every source column. Normalize website/domain URLs
            // immediately; retain company_number as the fallback identifier.
            var records = new List<ImportedRecord>();
            var rejected = new List<string>();
            foreach (var row in recordRows)
            {
                string id = row.GetValueOrDefault("record_id") ?? "";
                var joined = new Dictionary<string, List<Dictionary<string, string?>>>();
                // A record with no rows in a companion table gets no entry for that table.
                foreach (var (name, groups) in related) if (groups.TryGetValue(id, out var rows)) joined[name] = rows;
                joined["metadata"] = metadata;
                joined["suppressions"] = suppressions;
                string target = "";
                // Candidates are tried in this order: the record's website, its domain, then
                // website and domain from each websites row. The first one Checker.Address accepts
                // wins.
                List<string?> candidates = [row.GetValueOrDefault("website"), row.GetValueOrDefault("domain")];
                if (joined.TryGetValue("websites", out var websites)) candidates.AddRange(websites.SelectMany(r => new[] { r.GetValueOrDefault("website"), r.GetValueOrDefault("domain") }));
                foreach (string? candidate in candidates.Where(v => !string.IsNullOrWhiteSpace(v)))
                {
                    try { target = Checker.Address(candidate!.Trim()).ToString(); break; }
                    catch (ArgumentException) { }
                }
                // The company number is used only when no URL candidate parsed.
                if (target.Length == 0) target = Checker.Number(row.GetValueOrDefault("company_number") ?? "");
                // A row needs both an id and a target; otherwise it is listed with its id,
                // possibly empty.
                if (id.Length == 0 || target.Length == 0) rejected.Add(id + ": no valid website/domain or UK company number");
                else records.Add(new(target, path, id, row, joined));
            }
            Query("COMMIT", ref db);
            return new(records, rejected, recordRows.Count);
        }
        finally { if (db != 0) sqlite3_close(db); }
    }

    /// <summary>
    /// Returns each row as a case-insensitive map from column name to text. A repeated column name
    /// overwrites the earlier value.
    /// </summary>
    private static List<Dictionary<string, string?>> Query(string sql, ref nint db)
    {
        nint stmt = 0;
        try
        {
            if (sqlite3_prepare_v2(db, Utf8(sql), -1, out stmt, 0) != SQLITE_OK) throw new InvalidDataException("SQLite import: " + Marshal.PtrToStringUTF8(sqlite3_errmsg(db)));
            var rows = new List<Dictionary<string, string?>>();
            int step;
            long extracted = 0;
            while ((step = sqlite3_step(stmt)) == SQLITE_ROW)
            {
                // The check runs before adding, so exactly 100,000 rows pass and the next row
                // throws.
                if (rows.Count >= 100_000) throw new InvalidDataException("A source table exceeds 100,000 rows; import a smaller export.");
                var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < sqlite3_column_count(stmt); i++)
                {
                    string name = Marshal.PtrToStringUTF8(sqlite3_column_name(stmt, i))!;
                    // Every column is read as text, so numbers arrive as their SQLite text form.
                    string? value = Marshal.PtrToStringUTF8(sqlite3_column_text(stmt, i)); // null preserves SQL NULL
                    // The 80 MB limit counts UTF-16 characters, not bytes, summed across all rows
                    // of this one statement.
                    extracted += value?.Length ?? 0;
                    if (extracted > 80_000_000) throw new InvalidDataException("Source table text exceeds the 80 MB import limit.");
                    row[name] = value;
                }
                rows.Add(row);
            }
            // A loop ending on anything other than DONE, such as a busy or corrupt-page error, is
            // reported with SQLite's message.
            if (step != SQLITE_DONE) throw new InvalidDataException("SQLite read failed: " + Marshal.PtrToStringUTF8(sqlite3_errmsg(db)));
            return rows;
        }
        finally { if (stmt != 0) sqlite3_finalize(stmt); }
    }
}
