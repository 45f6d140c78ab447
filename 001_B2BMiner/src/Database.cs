/*
 * Keeps Companies House company records in SQLite files under one root folder and searches them by
 * map area, status, incorporation date, name words and SIC text. Import turns a CSV, or a ZIP of
 * CSVs, into a new snapshot database with address counts and indexes, then points snapshot.json at
 * it. In rolling mode the current snapshot is instead the metadata row that ReplaceRolling writes
 * into rolling.sqlite. Open attaches the shared positions.sqlite postcode cache as "loc" to a
 * read-only snapshot connection, so that Query, Lookup and Refresh can join companies to
 * coordinates. PutPositions and ImportPositions fill that cache.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace B2BMiner;

public sealed class Database
{
    /// <summary>
    /// Root holds positions.sqlite, the Snapshots folders, rolling.sqlite and the pointer files;
    /// Pointer is the JSON file naming the installed snapshot.
    /// </summary>
    public bool Rolling { get; } public string Root { get; } public string Pointer => Path.Combine(Root, "snapshot.json");
    public Database(string root, bool rolling = false)
    {
        Root = root; Rolling = rolling;
        Directory.CreateDirectory(root);Directory.CreateDirectory(Path.Combine(root, "SavedLists"));
        // IF NOT EXISTS lets every construction reuse an existing cache without losing rows; geo
        // is keyed by the normalized postcode form that Postcode produces.
        using var c = Cache(); Exec(c, """
        CREATE TABLE IF NOT EXISTS geo(postcode TEXT PRIMARY KEY,lat REAL,lon REAL,source TEXT,checked TEXT);
        CREATE TABLE IF NOT EXISTS lookup_failures(postcode TEXT PRIMARY KEY,checked TEXT)
        """);
    }
    public static void Exec(SqliteConnection c, string sql)
    {
        using var q = c.CreateCommand();
        q.CommandText = sql; q.ExecuteNonQuery();
    }
    /// <summary>
    /// With pooling off, disposing the connection really closes the file; the caller owns the
    /// returned connection and must dispose it.
    /// </summary>
    public SqliteConnection Cache()
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(Root, "positions.sqlite"), Pooling = false}.ToString());
        c.Open(); return c;
    }
    /// <summary>
    /// Read from disk on every access rather than cached: rolling mode reads the rolling_source
    /// row, otherwise snapshot.json, and the result is null when neither exists.
    /// </summary>
    public Snapshot? Current => Rolling ? RollingSnapshot() : File.Exists(Pointer) ? JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(Pointer), Files.Json) : null;
    public SqliteConnection Open()
    {
        if(Rolling && App.Rolling && !RollingAccess.HasDevelopment())throw new InvalidOperationException("Check your developer registration before reading the live intake.");
        var snapshot=Current??throw new InvalidOperationException(Rolling ? "Waiting for the Companies House feed. Check collection status." : "Import a Companies House snapshot or choose a synthetic example first.");
        // In rolling mode the snapshot path is rolling.sqlite itself, because ReplaceRolling
        // stores RollingPath in its metadata.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = snapshot.Path, Mode = SqliteOpenMode.ReadOnly, Pooling = false}.ToString());
        c.Open();
        // The temp views from AddRollingScope live in SQLite's temp schema, which is searched
        // before main, so later unqualified "companies" and "counts" resolve to them even on this
        // read-only file. On any failure the connection is disposed before rethrowing.
        try { if(Rolling)AddRollingScope(c);
            using var attach=c.CreateCommand();attach.CommandText="ATTACH DATABASE $p AS loc";attach.Parameters.AddWithValue("$p",Path.Combine(Root,"positions.sqlite"));attach.ExecuteNonQuery();return c; }
        catch { c.Dispose(); throw; }
    }
    /// <summary>
    /// Applies NFKC, uppercases, then drops everything outside A–Z and 0–9, so "sw1a 1aa" becomes
    /// "SW1A1AA".
    /// </summary>
    static string Normal(string s) => Regex.Replace(s.Normalize(NormalizationForm.FormKC).ToUpperInvariant(), "[^A-Z0-9]", "");
    public static string Postcode(string s) => Normal(s);
    public static string AddressKey(string line1, string line2, string town, string pc, string box)
        => Normal(line1).Length == 0 || Normal(pc).Length == 0 ? "" : Normal(pc) + "|" + Normal(line1 + line2) + "|" + Normal(town) + "|" + Normal(box);
    /// <summary>
    /// Journaling and syncing are off for bulk-load speed; a crash mid-import only damages a work
    /// file that no pointer names yet.
    /// </summary>
    static void Schema(SqliteConnection c) => Exec(c, """
        PRAGMA journal_mode=OFF; PRAGMA synchronous=OFF;
        CREATE TABLE companies(number TEXT PRIMARY KEY,name TEXT,status TEXT,incorporated TEXT,type TEXT,sic TEXT,address TEXT,postcode TEXT,address_key TEXT,previous TEXT);
        CREATE TABLE counts(address_key TEXT PRIMARY KEY,n INTEGER);
        """);
    /// <summary>
    /// Maps header names to field positions; Value returns a trimmed field, or "" when the column
    /// is absent or the row is too short.
    /// </summary>
    sealed class Columns(Dictionary<string, int> index)
    {
        public Dictionary<string, int> Index { get; } = index;
        public string Value(string[] r, string k) => Index.TryGetValue(k, out var i) && i < r.Length ? r[i].Trim() : "";
    }
    /// <summary>
    /// ParseExact throws a FormatException unless the date is yyyy-MM-dd. The eight hex characters
    /// from a new Guid keep repeated imports for the same date in separate folders.
    /// </summary>
    public Snapshot Import(string source, string date, IProgress<Work> progress, CancellationToken token, bool example = false)
    {
        DateOnly.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var work = Path.Combine(Root, "Snapshots", date + "-" + Guid.NewGuid().ToString("N")[..8]); Directory.CreateDirectory(work);
        var dbfile = Path.Combine(work, "companies.sqlite"); long rows = 0;
        try
        {
            progress.Report(new("Validating and reading source", 0, 0));
            using (var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbfile, Pooling = false }.ToString()))
            {
                // Every insert runs in one transaction that is committed only after all files are
                // read and at least one row exists.
                c.Open(); Schema(c); using var t = c.BeginTransaction(); using var insert = c.CreateCommand(); insert.Transaction = t;
                insert.CommandText = "INSERT INTO companies VALUES($n,$name,$status,$inc,$type,$sic,$address,$pc,$key,$previous)";
                // The parameters are added in VALUES order, so Parameters[i] at the insert loop
                // lines up with values[i].
                foreach (var p in new[] { "n", "name", "status", "inc", "type", "sic", "address", "pc", "key", "previous" }) insert.Parameters.Add("$" + p, SqliteType.Text);
                insert.Prepare();
                void Read(Stream stream, long bytes)
                {
                    // Encoding detection is on and the stream is left open, so the caller's using
                    // block disposes it. Trimming is left to Columns.Value.
                    using var p = new Microsoft.VisualBasic.FileIO.TextFieldParser(stream, System.Text.Encoding.UTF8, true, true)
                        {TextFieldType=Microsoft.VisualBasic.FileIO.FieldType.Delimited,HasFieldsEnclosedInQuotes=true,TrimWhiteSpace=false};
                    p.SetDelimiters(",");
                    // Whitespace and a leading BOM are stripped from header names. ToDictionary
                    // throws if two headers match case-insensitively.
                    var header=p.ReadFields()??throw new InvalidDataException("Missing CSV header.");var columns=new Columns(header.Select((h,i)=>(h.Trim().Trim('\uFEFF'),i)).ToDictionary(x=>x.Item1,x=>x.Item2,StringComparer.OrdinalIgnoreCase));
                    foreach(var required in new[]{"CompanyNumber","CompanyName","CompanyStatus","IncorporationDate","RegAddress.AddressLine1","RegAddress.PostCode"})if(!columns.Index.ContainsKey(required))throw new InvalidDataException("Required column missing: "+required);
                    while(!p.EndOfData)
                    {
                        // rows keeps counting across every CSV in a ZIP, so the position in an
                        // error message is cumulative.
                        token.ThrowIfCancellationRequested();var r=p.ReadFields()!;if(r.Length!=header.Length)throw new InvalidDataException("CSV column count mismatch near company "+(rows+1));
                        // A number that is not exactly eight letters or digits aborts the import.
                        // A repeated number fails the PRIMARY KEY and also aborts it.
                        var number=columns.Value(r,"CompanyNumber").ToUpperInvariant();if(!Regex.IsMatch(number,"^[A-Z0-9]{8}$"))throw new InvalidDataException("Invalid eight-character company number near row "+(rows+1));
                        // Accepted dates are stored as ISO text, so "5/3/2020" becomes
                        // "2020-03-05". Filters and the rolling views compare these as strings. An
                        // empty date stays "".
                        var inc=columns.Value(r,"IncorporationDate");if(inc.Length>0){if(!DateTime.TryParseExact(inc,["dd/MM/yyyy","yyyy-MM-dd","d/M/yyyy"],CultureInfo.InvariantCulture,DateTimeStyles.None,out var d))throw new InvalidDataException("Invalid incorporation date for "+number);
                        inc=d.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);}var l1=columns.Value(r,"RegAddress.AddressLine1");var l2=columns.Value(r,"RegAddress.AddressLine2");var town=columns.Value(r,"RegAddress.PostTown");var pc=columns.Value(r,"RegAddress.PostCode");var box=columns.Value(r,"RegAddress.POBox");
                        // SIC texts (up to 4) and previous names (up to 10) are joined with " | "
                        // after blanks are skipped. The display address joins its non-empty parts
                        // with ", ".
                        object[] values={number,columns.Value(r,"CompanyName"),columns.Value(r,"CompanyStatus"),inc,columns.Value(r,"CompanyCategory"),string.Join(" | ",Enumerable.Range(1,4).Select(i=>columns.Value(r,$"SICCode.SicText_{i}")).Where(x=>x.Length>0)),string.Join(", ",new[]{columns.Value(r,"RegAddress.CareOf"),l1,l2,town,columns.Value(r,"RegAddress.County"),pc,columns.Value(r,"RegAddress.Country")}.Where(x=>x.Length>0)),Postcode(pc),AddressKey(l1,l2,town,pc,box),string.Join(" | ",Enumerable.Range(1,10).Select(i=>columns.Value(r,$"PreviousName_{i}.CompanyName")).Where(x=>x.Length>0))};
                        // Progress is reported every 25,000 rows.
                        for(int i=0;i<values.Length;i++)insert.Parameters[i].Value=values[i];insert.ExecuteNonQuery();rows++;if(rows%25000==0)progress.Report(new($"Importing company records",rows,0));
                    }
                }
                // Only entries whose names end in .csv are read. Each one must carry the required
                // headers, and all of them load into the same table.
                if (source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    using var zip = ZipFile.OpenRead(source); var entries = zip.Entries.Where(e => e.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)).ToList();
                    if (entries.Count == 0) throw new InvalidDataException("ZIP contains no company CSV.");
                    foreach (var e in entries) { token.ThrowIfCancellationRequested(); using var s = e.Open(); Read(s, e.Length); }
                }
                else { using var s = File.OpenRead(source); Read(s, s.Length); }
                // Throwing here, before Commit, lets the transaction roll back when it is
                // disposed.
                if (rows == 0) throw new InvalidDataException("Empty snapshot rejected.");
                // A cancellation after commit still stops before the pointer is rewritten, so the
                // old snapshot stays current.
                t.Commit();token.ThrowIfCancellationRequested();
                progress.Report(new("Counting addresses across the entire snapshot",rows,0));
                // Address counts span the whole snapshot, not one search. Indexes are built after
                // the bulk load; Query names by_postcode explicitly.
                Exec(c,"INSERT INTO counts SELECT address_key,count(*) FROM companies WHERE address_key<>'' GROUP BY address_key; CREATE INDEX by_status ON companies(status); CREATE INDEX by_date ON companies(incorporated); CREATE INDEX by_postcode ON companies(postcode); CREATE INDEX by_address ON companies(address_key);");
                // quick_check returns the single string "ok" when it finds no problems.
                progress.Report(new("Validating database integrity",rows,0));using var q=c.CreateCommand();q.CommandText="PRAGMA quick_check";if((string)q.ExecuteScalar()!="ok")throw new InvalidDataException("Imported database integrity check failed.");
            }
            token.ThrowIfCancellationRequested();var prior = Current;
            // Guards against a partial download: with 5,000,000 rows previously, 3,900,000 is
            // below the 4,000,000 limit and is rejected. The check is skipped when either snapshot
            // is an example.
            if (prior is not null && !prior.Example && !example && rows < prior.Rows * .8) throw new InvalidDataException("New snapshot is less than 80% of the previous count. Previous snapshot retained; verify the full all-in-one download.");
            progress.Report(new("Retaining original source",rows,0));var retained=Path.Combine(work,Path.GetFileName(source));File.Copy(source,retained);
            var snapshot = new Snapshot(date, dbfile, rows, retained, DateTimeOffset.UtcNow.ToString("O"), example);
            // The outgoing pointer is saved before snapshot.json is overwritten.
            if (prior is not null) Files.Write(Path.Combine(Root, "previous-snapshot.json"), prior);
            Files.Write(Pointer, snapshot);progress.Report(new("Snapshot installed",rows,rows)); return snapshot;
        }
        catch
        {
            // Any failure, cancellation included, leaves the work folder with a note of how far
            // the import got. The current pointer is untouched.
            Files.Write(Path.Combine(work,"incomplete.json"),new{rows,source,date,interruptedUtc=DateTimeOffset.UtcNow});throw;
        }
    }
    /// <summary>
    /// Candidates counts rows that pass the non-area filters, Unlocated counts those without
    /// coordinates, Total counts rows inside an area, and Rows holds at most limit of them.
    /// </summary>
    public SearchResult Query(SearchSpec spec, int limit, CancellationToken token = default)
    {
        spec.Validate(); token.ThrowIfCancellationRequested();
        var snap = Current ?? throw new InvalidOperationException("No snapshot installed.");
        using var c = Open();
        // Cancelling interrupts SQLite mid-statement. The SqliteException that results becomes an
        // OperationCanceledException in the catch at the end.
        using var register = token.Register(() => SQLitePCL.raw.sqlite3_interrupt(c.Handle));
        try {
        var words = new Expression(spec.Words);
        var sic = new Expression(spec.Sic);
        // The functions close over the parsed expressions and are registered on this connection
        // only. Name and previous names are matched together, so a former name can satisfy the
        // words.
        c.CreateFunction("words_match", (string name, string previous) => words.Matches(name + " " + previous) ? 1L : 0L);
        c.CreateFunction("sic_match", (string text) => sic.Matches(text) ? 1L : 0L);
        var r = new SearchResult { Snapshot = snap.Date, Rolling = Rolling };
        // In SQLite, CROSS JOIN fixes geo as the outer loop, and INDEXED BY forces the postcode
        // index. Rolling mode omits INDEXED BY because there companies is a temp view.
        var joined=$"loc.geo g CROSS JOIN companies c{(Rolling ? "" : " INDEXED BY by_postcode")} ON c.postcode=g.postcode";
        // With areas, the main query returns only boxed rows, so Candidates and Unlocated need
        // their own counts. counts is joined only when MaxAddress makes Filters refer to a.n.
        if (spec.Areas.Count > 0)
        {
            using var count = c.CreateCommand();
            var addressJoin=spec.MaxAddress>0?" LEFT JOIN counts a ON a.address_key=c.address_key":"";
            count.CommandText = $"SELECT count(*) FROM companies c{addressJoin} WHERE 1=1";
            Filters(count, spec); r.Candidates = Convert.ToInt64(count.ExecuteScalar());
            using var unlocated=c.CreateCommand();
            // The inner join with non-null coordinates counts the located candidates; subtracting
            // that from Candidates gives the unlocated ones.
            unlocated.CommandText=$"SELECT count(*) FROM {joined}{addressJoin} WHERE g.lat IS NOT NULL AND g.lon IS NOT NULL";Filters(unlocated,spec);r.Unlocated=r.Candidates-Convert.ToInt64(unlocated.ExecuteScalar());
        }
        using var sql = c.CreateCommand();
        // Without areas, geo is left-joined so unlocated companies still appear. A missing counts
        // row reads as 0 through coalesce.
        sql.CommandText = $"SELECT c.number,c.name,c.status,c.incorporated,c.type,c.sic,c.address,c.postcode,coalesce(a.n,0),g.lat,g.lon,g.source FROM {(spec.Areas.Count > 0 ? joined : "companies c LEFT JOIN loc.geo g ON g.postcode=c.postcode")} LEFT JOIN counts a ON a.address_key=c.address_key WHERE 1=1";
        if (spec.Areas.Count > 0)
        {
            var shapes = new List<string>();
            for (var i = 0; i < spec.Areas.Count; i++)
            {
                var a = spec.Areas[i];
                // Rectangle corners may be given in either order.
                double south = Math.Min(a.Latitude, a.Latitude2), north = Math.Max(a.Latitude, a.Latitude2), west = Math.Min(a.Longitude, a.Longitude2), east = Math.Max(a.Longitude, a.Longitude2);
                bool dateLine = false;
                if (a.Shape == "Circle")
                {
                    const double earthRadius = 3958.7613, degrees = 180 / Math.PI;
                    // The angular distance is the radius over Earth's radius in miles. 10 miles
                    // gives 0.002526 rad, about ±0.1447° of latitude.
                    double angular = a.RadiusMiles / earthRadius, deltaLat = angular * degrees;
                    south = a.Latitude - deltaLat; north = a.Latitude + deltaLat;
                    double latitude = a.Latitude * Math.PI / 180;
                    // At 51.5° latitude, asin(sin 0.002526 / cos 51.5°) is about 0.2325° of
                    // longitude. Min(1, …) keeps asin in range near the poles, and a box that
                    // touches a pole takes every longitude.
                    double deltaLongitude = south <= -90 || north >= 90 ? 180 : Math.Asin(Math.Min(1, Math.Sin(angular) / Math.Cos(latitude))) * degrees;
                    west = a.Longitude - deltaLongitude; east = a.Longitude + deltaLongitude;
                    if (deltaLongitude >= 180) { west = -180; east = 180; }
                    else { dateLine = west < -180 || east > 180; if (west < -180) west += 360; if (east > 180) east -= 360; }
                }
                // Pad the numeric prefilter by a tiny tolerance so a boundary coordinate is never lost to
                // floating-point rounding; the exact area test below still decides the result.
                const double epsilon = 1e-7;
                // Indexed names ($box0a…$box0d, $box1a…) keep each area's bounds apart.
                var p = "$box" + i;
                sql.Parameters.AddWithValue(p + "a", south - epsilon); sql.Parameters.AddWithValue(p + "b", north + epsilon);
                sql.Parameters.AddWithValue(p + "c", west - epsilon); sql.Parameters.AddWithValue(p + "d", east + epsilon);
                shapes.Add($"(g.lat BETWEEN {p}a AND {p}b AND {(dateLine ? $"(g.lon >= {p}c OR g.lon <= {p}d)" : $"g.lon BETWEEN {p}c AND {p}d")})");
            }
            // The areas are joined with OR, so a company inside any one of them passes the
            // prefilter.
            sql.CommandText += " AND (" + string.Join(" OR ", shapes) + ")";
        }
        // Filters adds its clauses after the area clause. Only rolling mode sorts (newest first);
        // otherwise the first limit rows come in SQLite's own order.
        Filters(sql, spec); if(Rolling)sql.CommandText+=" ORDER BY c.incorporated DESC,c.number";using var reader = sql.ExecuteReader();
        while (reader.Read())
        {
            token.ThrowIfCancellationRequested();
            bool located = !reader.IsDBNull(9) && !reader.IsDBNull(10);
            // Without areas, every returned row is a candidate, so both counts come from this
            // loop.
            if (spec.Areas.Count == 0) { r.Candidates++; if (!located) r.Unlocated++; }
            // The box is only a prefilter; Contains makes the exact per-area test, and an
            // unlocated row never counts as inside.
            bool inArea = spec.Areas.Count == 0 || located && spec.Areas.Any(a => a.Contains(reader.GetDouble(9), reader.GetDouble(10)));
            if (!inArea) continue;
            r.Total++;
            // The loop keeps reading past limit so that Total counts every match.
            if (r.Rows.Count < limit) r.Rows.Add(ReadCompany(reader, snap.Date));
        }
        token.ThrowIfCancellationRequested();
        r.Truncated = r.Total > r.Rows.Count;return r;
        } catch (SqliteException) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
    }
    /// <summary>
    /// Appends AND clauses to a query that already ends in a WHERE. It expects the alias c, the
    /// alias a for counts when MaxAddress is set, and the two registered functions. Date bounds
    /// compare ISO strings.
    /// </summary>
    static void Filters(SqliteCommand cmd, SearchSpec spec)
    {
        void Add(string sql, string parameter, object value) { cmd.CommandText += " AND " + sql; cmd.Parameters.AddWithValue(parameter, value); }
        if (spec.Status != "Any") Add("c.status=$status", "$status", spec.Status);
        if (spec.From.Length > 0) Add("c.incorporated >= $from", "$from", spec.From);
        if (spec.To.Length > 0) Add("c.incorporated <= $to", "$to", spec.To);
        // Under a LEFT JOIN a company with no counts row has a null a.n, which fails this
        // comparison, so such companies drop out whenever MaxAddress is set.
        if (spec.MaxAddress > 0) Add("a.n <= $max", "$max", spec.MaxAddress);
        if (spec.Words.Length > 0) cmd.CommandText += " AND words_match(c.name,c.previous)=1";
        if (spec.Sic.Length > 0) cmd.CommandText += " AND sic_match(c.sic)=1";
    }
    /// <summary>
    /// The column positions must match the twelve-column SELECT lists in Query, Lookup and Refresh.
    /// </summary>
    static Company ReadCompany(SqliteDataReader r, string snapshot) => new()
    {
        Number = r.GetString(0), Name = r.GetString(1), Status = r.GetString(2), Incorporated = r.GetString(3), Type = r.GetString(4), Sic = r.GetString(5),
        Address = r.GetString(6), Postcode = r.GetString(7), AddressCount = r.GetInt32(8), Latitude = r.IsDBNull(9) ? null : r.GetDouble(9), Longitude = r.IsDBNull(10) ? null : r.GetDouble(10),
        PositionSource = r.IsDBNull(11) ? "Unlocated" : r.GetString(11), Snapshot = snapshot
    };
    /// <summary>
    /// The number is matched exactly as given; imported numbers are uppercase. Current is non-null
    /// here because Open already threw otherwise.
    /// </summary>
    public Company? Lookup(string number)
    {
        using var c = Open();using var q = c.CreateCommand();
        q.CommandText="SELECT c.number,c.name,c.status,c.incorporated,c.type,c.sic,c.address,c.postcode,coalesce(a.n,0),g.lat,g.lon,g.source FROM companies c LEFT JOIN counts a ON a.address_key=c.address_key LEFT JOIN loc.geo g ON g.postcode=c.postcode WHERE c.number=$n";
        q.Parameters.AddWithValue("$n",number);using var r=q.ExecuteReader();return r.Read()?ReadCompany(r,Current!.Date):null;
    }
    /// <summary>
    /// Postcodes are normalized so they join to companies.postcode, and a later point replaces an
    /// earlier one for the same postcode. A validation failure mid-batch leaves the transaction
    /// uncommitted, so nothing from that batch is kept.
    /// </summary>
    public void PutPositions(IEnumerable<(string pc,double lat,double lon,string source)> points)
    {
        using var c = Cache();using var t = c.BeginTransaction();using var q = c.CreateCommand();q.Transaction = t;
        q.CommandText="INSERT OR REPLACE INTO geo VALUES($p,$a,$o,$s,$t)";foreach(var p in new[]{"p","a","o","s","t"})q.Parameters.AddWithValue("$"+p,"");
        foreach (var v in points) { Geo.Validate(v.lat,v.lon);q.Parameters[0].Value=Postcode(v.pc);q.Parameters[1].Value=v.lat;q.Parameters[2].Value=v.lon;q.Parameters[3].Value=v.source;q.Parameters[4].Value=DateTimeOffset.UtcNow.ToString("O");q.ExecuteNonQuery(); }
        t.Commit();
    }
    public int ImportPositions(string path, CancellationToken token)
    {
        // The postcode, latitude and longitude columns are found by header name,
        // case-insensitively.
        using var parser=new Microsoft.VisualBasic.FileIO.TextFieldParser(path){TextFieldType=Microsoft.VisualBasic.FileIO.FieldType.Delimited,HasFieldsEnclosedInQuotes=true};parser.SetDelimiters(",");
        var header=parser.ReadFields()??[];var pi=Array.FindIndex(header,s=>s.Equals("postcode",StringComparison.OrdinalIgnoreCase)||s.Equals("pcds",StringComparison.OrdinalIgnoreCase));
        var li=Array.FindIndex(header,s=>s.Equals("latitude",StringComparison.OrdinalIgnoreCase)||s.Equals("lat",StringComparison.OrdinalIgnoreCase));
        var oi=Array.FindIndex(header,s=>s.Equals("longitude",StringComparison.OrdinalIgnoreCase)||s.Equals("long",StringComparison.OrdinalIgnoreCase)||s.Equals("lon",StringComparison.OrdinalIgnoreCase));
        if(pi<0||li<0||oi<0)throw new InvalidDataException("Position CSV needs postcode, latitude, longitude (ONSPD pcds/lat/long also accepted).");
        var rows=new List<(string,double,double,string)>();
        while(!parser.EndOfData){token.ThrowIfCancellationRequested();var r=parser.ReadFields()!;if(r.Length!=header.Length)throw new InvalidDataException("Position CSV column count mismatch.");
        // The whole file is parsed and checked in memory before PutPositions writes anything, so
        // one bad row stores nothing. An unparsable number throws a FormatException.
        var lat=double.Parse(r[li],CultureInfo.InvariantCulture);var lon=double.Parse(r[oi],CultureInfo.InvariantCulture);Geo.Validate(lat,lon);if(string.IsNullOrWhiteSpace(r[pi]))throw new InvalidDataException("Empty postcode.");rows.Add((r[pi],lat,lon,"Imported postcode centroid: "+Path.GetFileName(path)));}
        token.ThrowIfCancellationRequested();PutPositions(rows);return rows.Count;
    }
    public List<Company> Refresh(Project p, int limit, CancellationToken token)
    {
        // Reruns the project's search, then re-examines every company the project last held or
        // reported that is missing from the new rows.
        var fresh = Query(p.Search, limit, token);
        var matching=fresh.Rows.Select(r=>r.Number).ToHashSet();var gone=new List<Company>();
        using var c=Open();using var q=c.CreateCommand();q.CommandText="SELECT c.number,c.name,c.status,c.incorporated,c.type,c.sic,c.address,c.postcode,coalesce(a.n,0),g.lat,g.lon,g.source FROM companies c LEFT JOIN counts a ON a.address_key=c.address_key LEFT JOIN loc.geo g ON g.postcode=c.postcode WHERE c.number=$n";q.Parameters.AddWithValue("$n","");q.Prepare();
        var today=Rolling?RollingSource.Today:default;
        // DistinctBy keeps the first copy, so a company in Data wins over its entry in Changes.
        foreach(var old in p.Data.Rows.Concat(p.Changes).DistinctBy(r=>r.Number).Where(r=>!matching.Contains(r.Number)))
        {
            token.ThrowIfCancellationRequested();
            // In rolling mode, companies outside the current window are skipped rather than
            // reported.
            if(Rolling&&!RollingSource.InWindow(old.Incorporated,today))continue;q.Parameters[0].Value=old.Number;Company? current;using(var rr=q.ExecuteReader())current=rr.Read()?ReadCompany(rr,fresh.Snapshot):null;
            // A company that is not found is reported from a copy of its old record, with its
            // presence marked as unconfirmed.
            if(current is null)
            {
                var record=old.Copy();
                record.Presence=Rolling?"Absent from the rolling intake; registry status unconfirmed":"Not found in "+fresh.Snapshot+" snapshot; existence unconfirmed";
                gone.Add(record);
            }
            else if(!fresh.Truncated)
            {
                current.Presence = Rolling ? "Present in rolling intake; no longer matches search" : "Present in snapshot; no longer matches search";
                gone.Add(current);
            }
        }
        token.ThrowIfCancellationRequested();
        // Project state changes only after the loop has finished without cancellation: new data, a
        // copy of the search used, a time stamp, a revision bump, and Changes replaced.
        p.Data = fresh;p.DataSearch = Files.Clone(p.Search);p.RefreshedUtc = DateTimeOffset.UtcNow.ToString("O");p.Revision++;p.Changes = gone;
        // Saved research roles are reapplied to the freshly read records, which do not carry them.
        foreach (var company in p.Data.Rows.Concat(p.Changes))
            if (p.Roles.TryGetValue(company.Number, out var role)) company.ResearchRole = role;
        return gone;
    }
    string RollingPath => Path.Combine(Root,"rolling.sqlite");
    SqliteConnection OpenRolling(SqliteOpenMode mode)
    {
        var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=RollingPath,Mode=mode,Pooling=false}.ToString());c.Open();return c;
    }
    /// <summary>
    /// Returns null until ReplaceRolling has created rolling_source and written its metadata row.
    /// </summary>
    Snapshot? RollingSnapshot()
    {
        if(!File.Exists(RollingPath))return null;
        using var c=OpenRolling(SqliteOpenMode.ReadOnly);using var has=c.CreateCommand();
        has.CommandText="SELECT name FROM sqlite_master WHERE name='rolling_source'";if(has.ExecuteScalar()is null)return null;
        has.CommandText="SELECT snapshot FROM rolling_source";return has.ExecuteScalar() is string json?JsonSerializer.Deserialize<Snapshot>(json,Files.Json):null;
    }
    /// <summary>
    /// Lets a caller skip a rebuild when the stored revision string already matches.
    /// </summary>
    internal bool HasRollingRevision(string revision)
    {
        if(!File.Exists(RollingPath))return false;
        using var c=OpenRolling(SqliteOpenMode.ReadOnly);using var has=c.CreateCommand();
        has.CommandText="SELECT name FROM sqlite_master WHERE name='rolling_source'";if(has.ExecuteScalar()is null)return false;
        has.CommandText="SELECT revision FROM rolling_source";return has.ExecuteScalar() as string==revision;
    }
    /// <summary>
    /// Replaces the whole rolling intake inside one transaction. WAL lets read-only connections
    /// keep seeing the old content until commit. Each row supplies fields in companies column
    /// order.
    /// </summary>
    internal void ReplaceRolling(string date,string revision,long count,IEnumerable<string[]> rows,CancellationToken token)
    {
        using var c=OpenRolling(SqliteOpenMode.ReadWriteCreate);Exec(c,"PRAGMA journal_mode=WAL;");using var t=c.BeginTransaction();using var q=c.CreateCommand();q.Transaction=t;
        q.CommandText="""
        CREATE TABLE IF NOT EXISTS rolling_source(revision TEXT NOT NULL,snapshot TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS companies(number TEXT PRIMARY KEY,name TEXT,status TEXT,incorporated TEXT,
            type TEXT,sic TEXT,address TEXT,postcode TEXT,address_key TEXT,previous TEXT);
        CREATE TABLE IF NOT EXISTS counts(address_key TEXT PRIMARY KEY,n INTEGER);
        CREATE INDEX IF NOT EXISTS by_postcode ON companies(postcode);
        CREATE INDEX IF NOT EXISTS by_date ON companies(incorporated,number);
        DELETE FROM companies;
        DELETE FROM counts;
        DELETE FROM rolling_source;
        """;q.ExecuteNonQuery();
        q.CommandText="INSERT INTO companies VALUES($n,$name,$status,$inc,$type,$sic,$address,$pc,$key,$previous)";
        foreach(var p in new[]{"n","name","status","inc","type","sic","address","pc","key","previous"})q.Parameters.Add("$"+p,SqliteType.Text);q.Prepare();
        foreach(var row in rows)
        {
            token.ThrowIfCancellationRequested();for(int i=0;i<row.Length;i++)q.Parameters[i].Value=row[i];q.ExecuteNonQuery();
        }
        // Parameters are cleared because the script that follows binds only $revision and
        // $snapshot. count is stored as given, not recounted.
        q.Parameters.Clear();q.CommandText="""
        INSERT INTO counts SELECT address_key,count(*) FROM companies WHERE address_key<>'' GROUP BY address_key;
        INSERT INTO rolling_source VALUES($revision,$snapshot);
        """;q.Parameters.AddWithValue("$revision",revision);
        var meta=new Snapshot(date,RollingPath,count,"Companies House stream and REST catch-up · ages 0–30 days",DateTimeOffset.UtcNow.ToString("O"),false);
        q.Parameters.AddWithValue("$snapshot",JsonSerializer.Serialize(meta,Files.Json));q.ExecuteNonQuery();
        // A cancellation before Commit rolls back the transaction, leaving the previous intake in
        // place.
        token.ThrowIfCancellationRequested();t.Commit();
    }
    /// <summary>
    /// Limits a connection to companies incorporated from 30 days before today through today. The
    /// views read main.companies explicitly so that they do not refer to themselves.
    /// </summary>
    void AddRollingScope(SqliteConnection c)
    {
        var today=RollingSource.Today;var from=RollingSource.Iso(today.AddDays(-30));var to=RollingSource.Iso(today);
        Exec(c,$"CREATE TEMP VIEW companies AS SELECT * FROM main.companies WHERE incorporated BETWEEN '{from}' AND '{to}'");
        // Address counts are recomputed over the window unless the stored intake's date is today,
        // in which case the stored counts table is used.
        if(Current?.Date!=to)Exec(c,"CREATE TEMP VIEW counts AS SELECT address_key,count(*) AS n FROM temp.companies WHERE address_key<>'' GROUP BY address_key");
    }
}
