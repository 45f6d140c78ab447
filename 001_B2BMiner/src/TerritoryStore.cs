/*
 * Keeps per-company contact records and do-not-contact blocks in a SQLite file under the profile
 * folder, and exports them to CSV or JSON. Each contact is stored as one JSON payload keyed by
 * company number. Save writes the payload, and any blocks implied by the new activity, in one
 * transaction. Blocked, ExportPhysical and Export read those block rows back to filter or flag
 * contacts. Every method opens and disposes its own connection, so calls need no set order once
 * the constructor has created the tables.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace B2BMiner;

public sealed class TerritoryStore
{
    private readonly string connection;
    /// <summary>
    /// The three physical outcome labels; IsPhysical treats exactly these as needing a card,
    /// leaflet or post.
    /// </summary>
    public const string NeedsPhysical = "Card, leaflet or post needed";
    public const string Drop = "Card or leaflet drop";
    public const string Post = "Post a card or leaflet";
    internal const string AutomaticPhysicalNote = "Automatically suggested. ";
    public static bool IsPhysical(string outcome) => outcome is NeedsPhysical or Drop or Post;

    /// <summary>
    /// Resets a "needs physical" outcome, and its address fields, only when no follow-up is set and
    /// the latest matching history event was on the physical channel with a note that begins with
    /// AutomaticPhysicalNote or equals one of the listed search messages; returns whether anything
    /// was cleared.
    /// </summary>
    internal static bool ClearAutomaticPhysical(TerritoryContact contact)
    {
        if (contact.Outcome != NeedsPhysical || contact.FollowUp.Length > 0) return false;
        var last = contact.History.LastOrDefault(e => e.Outcome == NeedsPhysical);
        var automatic = last != null && last.Channel == "physical" && (last.Note.StartsWith(AutomaticPhysicalNote, StringComparison.Ordinal) ||
            last.Note is "Search results were excluded or could not be matched to the selected company." or
            "The engine returned no search results." ||
            last.Note.EndsWith(". Check the source and the company match before contact.", StringComparison.Ordinal));
        if (!automatic) return false;
        contact.Outcome = "";
        contact.PhysicalAddress = "";
        contact.PhysicalAddressSource = "";
        return true;
    }

    public TerritoryStore(string profile)
    {
        var directory = Path.Combine(profile, "TerritoryResearch");
        Directory.CreateDirectory(directory);
        // Pooling is off, so disposing each connection from Open releases the database file rather
        // than keeping it in a pool.
        connection = new SqliteConnectionStringBuilder { DataSource = Path.Combine(directory, "contacts.sqlite"), Pooling = false }.ToString();
        using var db = Open();
        using var cmd = db.CreateCommand();
        // A company-level block stores an empty endpoint and an endpoint-level block stores an
        // empty number; the primary key makes repeats of the same block collapse into one row.
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS contacts(number TEXT PRIMARY KEY, payload TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS blocks(channel TEXT NOT NULL, number TEXT NOT NULL, endpoint TEXT NOT NULL, at TEXT NOT NULL,
    PRIMARY KEY(channel,number,endpoint));
CREATE INDEX IF NOT EXISTS block_endpoint ON blocks(channel,endpoint);
""";
        cmd.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var db = new SqliteConnection(connection);
        db.Open();
        return db;
    }

    /// <summary>
    /// A missing row yields a new contact; the passed company always replaces the stored one, while
    /// territory is replaced only when non-empty, so an empty string keeps the saved territory.
    /// </summary>
    public TerritoryContact Get(Company company, string territory)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT payload FROM contacts WHERE number=$number";
        cmd.Parameters.AddWithValue("$number", company.Number);
        var payload = cmd.ExecuteScalar() as string;
        var contact = payload == null ? new TerritoryContact() :
            JsonSerializer.Deserialize<TerritoryContact>(payload, Files.Json) ?? throw new IOException("The saved contact is empty.");
        contact.Company = company;
        if (territory.Length > 0) contact.Territory = territory;
        return contact;
    }
    public List<TerritoryContact> Contacts()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT payload FROM contacts ORDER BY number";
        using var read = cmd.ExecuteReader();
        var list = new List<TerritoryContact>();
        while (read.Read())
            list.Add(JsonSerializer.Deserialize<TerritoryContact>(read.GetString(0), Files.Json)!);
        return list;
    }
    /// <summary>
    /// The activity is appended to toStore, the object that is serialized, and the caller's contact
    /// only takes that history after the commit succeeds.
    /// </summary>
    public void Save(TerritoryContact contact, TerritoryEvent? activity = null)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        var toStore = Files.Clone(contact);
        if (activity != null) toStore.History.Add(activity);
        // Maps the activity outcome to a block scope; any other outcome, or no activity, adds no
        // blocks.
        var scope = activity?.Outcome switch
        {
            "Never ring again" or "Wrong number" => "phone",
            "Never email again" => "email",
            "Never contact again" => "all",
            _ => null
        };
        if (scope != null)
        {
            // "Wrong number" blocks only the dialled number, not the company, so a corrected
            // number for the same company can still be rung.
            if (activity!.Outcome != "Wrong number")
                AddBlock(db, tx, scope, contact.Company.Number, "", activity.At);
            // Endpoint blocks are skipped when the stored phone or email does not normalize, since
            // DialNumber and EmailAddress return "" for input they reject.
            if (scope is "phone" or "all" && DialNumber(contact.Phone) is { Length: > 0 } phone)
                AddBlock(db, tx, "phone", "", phone, activity.At);
            if (scope is "email" or "all" && EmailAddress(contact.Email) is { Length: > 0 } email)
                AddBlock(db, tx, "email", "", email, activity.At);
        }
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO contacts VALUES($number,$payload) ON CONFLICT(number) DO UPDATE SET payload=excluded.payload";
        cmd.Parameters.AddWithValue("$number", contact.Company.Number);
        cmd.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(toStore, Files.Json));
        cmd.ExecuteNonQuery();
        // Blocks and the payload commit together, so a failure leaves neither written.
        tx.Commit();
        contact.History = toStore.History;
    }
    private static void AddBlock(SqliteConnection db, SqliteTransaction tx, string channel, string number, string endpoint, DateTimeOffset at)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // OR IGNORE keeps the first row for a repeated block, so its original time is not
        // overwritten.
        cmd.CommandText = "INSERT OR IGNORE INTO blocks VALUES($channel,$number,$endpoint,$at)";
        cmd.Parameters.AddWithValue("$channel", channel);
        cmd.Parameters.AddWithValue("$number", number);
        cmd.Parameters.AddWithValue("$endpoint", endpoint);
        cmd.Parameters.AddWithValue("$at", at.ToString("O"));
        cmd.ExecuteNonQuery();
    }
    public bool Blocked(string company, string channel, string endpoint)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Matches any 'all' or same-channel block for the company, or for the endpoint when one is
        // given; the endpoint<>'' guard stops an empty endpoint from matching every company-level
        // row, which stores an empty endpoint.
        cmd.CommandText = """
SELECT EXISTS(SELECT 1 FROM blocks
    WHERE (channel='all' OR channel=$channel) AND
    (number=$company OR ($endpoint<>'' AND endpoint=$endpoint)))
""";
        cmd.Parameters.AddWithValue("$company", company);
        cmd.Parameters.AddWithValue("$channel", channel);
        cmd.Parameters.AddWithValue("$endpoint", endpoint);
        return (long)cmd.ExecuteScalar()! > 0;
    }
    public List<TerritoryBlock> Blocks()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT channel,number,endpoint,at FROM blocks ORDER BY channel,number,endpoint";
        using var read = cmd.ExecuteReader();
        var list = new List<TerritoryBlock>();
        while (read.Read())
            list.Add(new(read.GetString(0), read.GetString(1), read.GetString(2), DateTimeOffset.Parse(read.GetString(3), CultureInfo.InvariantCulture)));
        return list;
    }
    /// <summary>
    /// Normalizes to +digits or returns "". For example, "020 7946 0000" has 11 digits starting
    /// with 0 and becomes +442079460000, and "+44 (0)20 7946 0000" gives digits 4402079460000,
    /// whose "(0)" trunk zero is dropped to give the same result.
    /// </summary>
    public static string DialNumber(string input)
    {
        input = input.Trim();
        if (input.Length > 40 || input.Length == 0 || !Regex.IsMatch(input, @"^\+?[0-9\s().-]+$")) return "";
        var digits = Regex.Replace(input, "[^0-9]", "");
        if (input.StartsWith('+') || digits.StartsWith("00"))
        {
            // A leading 00 international prefix is removed; with a leading + the digits already
            // start at the country code.
            if (!input.StartsWith('+')) digits = digits[2..];
            if (digits.StartsWith("440") && input.Contains("(0)")) digits = "44" + digits[3..];
        }
        else if (digits.Length == 11 && digits.StartsWith('0')) digits = "44" + digits[1..];
        else return "";
        // The 8 to 15 digit bound applies after the prefix handling, and a result that still
        // starts with 0 is rejected.
        return digits.Length is < 8 or > 15 || digits[0] == '0' ? "" : "+" + digits;
    }
    public static string EmailAddress(string input)
    {
        // Any ArgumentException from ValidateContact is turned into "", the same
        // empty-means-unusable result as DialNumber.
        try { return CompanyMail.ValidateContact("", input).Address.ToLowerInvariant(); }
        catch (ArgumentException) { return ""; }
    }
    /// <summary>
    /// Prefers the published business address, then the registered office, and otherwise returns an
    /// empty value labelled as needed.
    /// </summary>
    public static (string Value, string Source) SuggestedPhysicalAddress(TerritoryContact contact) =>
        contact.Address.Length > 0 ? (contact.Address, "Published business address") :
        (contact.Company.Address, contact.Company.Address.Length > 0 ? "Companies House registered office" : "Address needed");
    /// <summary>
    /// A value whose first non-space character could start a spreadsheet formula gets a leading
    /// apostrophe; every value is then quoted with inner quotes doubled.
    /// </summary>
    private static string Csv(string value)
    {
        if (value.TrimStart().FirstOrDefault() is '\t' or '\r' or '+' or '-' or '=' or '@') value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    public int ExportPhysical(string file)
    {
        // Only company-level 'all' blocks exclude a contact here, compared case-insensitively;
        // phone or email blocks alone leave it in the physical list.
        var blocked = Blocks().Where(b => b.Channel == "all").Select(b => b.CompanyNumber).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var contacts = Contacts().Where(c => IsPhysical(c.Outcome) && !blocked.Contains(c.Company.Number)).ToArray();
        // Writes to a unique temporary file and moves it over the target, so a failed export
        // leaves any existing file untouched and the finally block removes the partial temporary
        // file.
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = new StreamWriter(temporary, false, new UTF8Encoding(true)))
            {
                output.WriteLine("Company number,Company name,Action,Address,Address source,Postcode on registered office,Follow-up,Note");
                foreach (var contact in contacts)
                {
                    // A saved physical address wins; otherwise the suggested address and its
                    // source label are used.
                    var (address, source) = contact.PhysicalAddress.Length > 0 ? (contact.PhysicalAddress, contact.PhysicalAddressSource) : SuggestedPhysicalAddress(contact);
                    output.WriteLine(string.Join(",", new[] { contact.Company.Number, contact.Company.Name, contact.Outcome, address, source, contact.Company.Postcode, contact.FollowUp, contact.Note }.Select(Csv)));
                }
            }
            File.Move(temporary, file, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // Returns the number of data rows written, not counting the header.
        return contacts.Length;
    }
    public void Export(string file, HashSet<string>? selected = null)
    {
        // A null selection exports every contact; an empty set exports none.
        var contacts = Contacts().Where(c => selected == null || selected.Contains(c.Company.Number)).ToArray();
        var blocks = Blocks();
        // A .json extension, matched case-insensitively, writes contacts and block rows together
        // in one document and skips the CSV path.
        if (Path.GetExtension(file).Equals(".json", StringComparison.OrdinalIgnoreCase))
        {
            Files.Write(file, new { schema = "b2b-company-contact-results", version = 1, exportedUtc = DateTimeOffset.UtcNow, contacts, suppressions = blocks });
            return;
        }
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = new StreamWriter(temporary, false, new UTF8Encoding(true)))
            {
                output.WriteLine("Company number,Company name,CH status,Company type,Incorporated,SIC,Registered office,CH snapshot,Phone,Email,Trading address,Description,Source URL,Observed UTC,Reviewed,CRM outcome,Follow-up,Note,Physical contact address,Physical address source,Do not call,Do not email,Do not contact,Last activity UTC,Source identity,Entity warning");
                // Applies the same rule as the SQL in Blocked, against the block rows already
                // loaded, so the loop needs no query per contact.
                bool Blocked(Company c, string channel, string endpoint) => blocks.Any(b => (b.Channel == "all" || b.Channel == channel) && (b.CompanyNumber == c.Number || (endpoint.Length > 0 && b.Endpoint == endpoint)));
                foreach (var contact in contacts)
                {
                    var company = contact.Company;
                    var finding = contact.Finding;
                    // The do-not-contact column passes an empty endpoint on the physical channel,
                    // so only 'all' or 'physical' blocks on the company number set it.
                    output.WriteLine(string.Join(",", new[] { company.Number, company.Name, company.Status, company.Type, company.Incorporated, company.Sic, company.Address, company.Snapshot, contact.Phone, contact.Email, contact.Address, contact.Description, finding?.Source ?? "", finding?.Observed.UtcDateTime.ToString("O") ?? "", contact.Reviewed.ToString(), contact.Outcome, contact.FollowUp, contact.Note, contact.PhysicalAddress, contact.PhysicalAddressSource, Blocked(company, "phone", DialNumber(contact.Phone)).ToString(), Blocked(company, "email", EmailAddress(contact.Email)).ToString(), Blocked(company, "physical", "").ToString(), contact.History.LastOrDefault()?.At.UtcDateTime.ToString("O") ?? "", finding?.Identity ?? "", TerritoryWeb.EntityWarning(finding) }.Select(Csv)));
                }
            }
            File.Move(temporary, file, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Outcome labels in display order; the three "Never" entries and "Wrong number" are the ones
    /// Save turns into blocks.
    /// </summary>
    public static readonly string[] Outcomes = { "Phone back", "Send email", "No answer", "Left voicemail", "Spoke", "Interested", "Not interested", "Wrong number", "Email sent", "Email reply", "No contacts found", NeedsPhysical, Drop, Post, "Never ring again", "Never email again", "Never contact again" };
}
