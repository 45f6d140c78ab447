/*
 * Manages the register data behind the main window: licence renewal, snapshot age and availability
 * text, downloading or importing Companies House snapshots, then refreshing saved lists and the
 * open project. It also places postcodes on the map, lists companies at one registered office,
 * loads synthetic examples and drives the leaflet round window. The field db switches between
 * realDb and per-example databases, and every import or refresh goes to whichever one is bound at
 * the time. CheckUpdates fills latest, checkedAt and updateError, which UpdateAge turns into text.
 * Download and Import bind realDb only after the user confirms, then call Install.
 */
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Data.Sqlite;
using HtmlAgilityPack;
using MimeKit;
using SharedDesktop;
using Microsoft.Win32;
using System.Windows.Controls;
using Shapes = System.Windows.Shapes;

namespace B2BMiner;

public sealed partial class MainWindow : Window
{
    async Task RenewRegistration()
    {
        // The renewing flag stops renewals from overlapping. It is reset in finally, so a failed
        // renewal still allows later attempts.
        if (renewing) return;
        renewing = true;
        // Refresh is attempted only when the cache holds a non-empty refresh token. Failures are
        // reported but not rethrown, so the caller carries on.
        try { if (SharedRegistration.LicensingClient.ReadCache().RefreshToken.Length > 0) await SharedRegistration.LicensingClient.Refresh(); }
        catch (Exception e) { Tell("Registration renewal needs attention; existing signed rights and work retained. " + e.Message); }
        finally { renewing = false; }
    }
    void UpdateAge()
    {
        // In rolling mode the rolling status and notices replace the snapshot details entirely.
        if (RollingData)
            dataAge.Text = rollingStatus + (RollingPaused ? "\nRolling catch-up paused here; Prospect Research controls the shared live stream." : "") + (rollingCollectorNotice.Length > 0 ? "\n" + rollingCollectorNotice : "");
        else
        {
        var s = db.Current;
        // This is a whole-day difference, for example 30 for a snapshot dated 30 days before
        // today. A future-dated snapshot gives a negative value, which the next line reports as a
        // warning. DateOnly.Parse throws if the stored date cannot be parsed.
        int days = s == null ? 0 : DateOnly.FromDateTime(DateTime.Today).DayNumber - DateOnly.Parse(s.Date).DayNumber;
        string installed = s == null ? "No Companies House snapshot installed" : $"{(s.Example ? "SYNTHETIC EXAMPLE · " : "")}Installed {s.Date} · {(days >= 0 ? $"{days:N0} days since snapshot date today" : "Future-dated source — check snapshot date")} · {s.Rows:N0} companies";
        // An ordinal string comparison orders dates correctly only because both are fixed-width
        // year-month-day strings, as Import enforces with ParseExact. With nothing installed, any
        // advertised release counts as new.
        string availability = latest == null ? "New-data availability not checked" : s == null || string.CompareOrdinal(latest.Date, s.Date) > 0 ? "NEW DATA AVAILABLE: " + latest.Date : "Latest advertised data: " + latest.Date + " · installed data current with checked listing";
        // A failed check replaces the availability text, so an older successful listing is not
        // shown as current.
        if (updateError.Length > 0) availability = latest == null ? "Current download availability could not be checked" : "Last successfully advertised snapshot: " + latest.Date + "; current availability not verified";
        dataAge.Text = installed + "\n" + availability + (checkedAt.Length > 0 ? " · checked " + checkedAt : "") + (updateError.Length > 0 ? " · check failed: " + updateError : "");
        }
    }
    async Task CheckUpdates()
    {
        // On success the result and check time are saved to latest-release.json in the profile and
        // any earlier error is cleared. On failure the message is kept for display and the
        // exception is rethrown. Either way, finally refreshes the status text.
        try { latest = await Sources.Latest(work!.Token); checkedAt = DateTime.Now.ToString("dd MMM yyyy HH:mm"); updateError = ""; Files.Write(Path.Combine(profile, "latest-release.json"), new { latest, checkedAt }); Tell("Official Companies House monthly listing checked."); }
        catch (Exception e) { updateError = e.Message; throw; }
        finally { UpdateAge(); }
    }
    async Task Download()
    {
        if (!await CanLeave()) return;
        // The listing is checked only if it has not been checked yet. If that check throws, the
        // download stops here.
        if (latest == null) await CheckUpdates();
        var installed = realDb.Current;
        // Only a real installed snapshot that is the same as or newer than the advertised date
        // blocks a download. With nothing installed, or an example bound, the download goes ahead.
        if (installed is { Example: false } && string.CompareOrdinal(latest!.Date, installed.Date) <= 0) { Tell("The latest advertised monthly snapshot is already installed."); return; }
        if (ReviewInteraction.Show(this, $"Download and import the {latest!.Date} full Companies House snapshot?\nThe ZIP and database are stored in:\n{realDb.Root}\nAllow several GB for staging, original data and previous snapshots. Saved lists in the program SavedLists folder will be refreshed after installation.", "Download monthly data", System.Windows.MessageBoxButton.OKCancel) != System.Windows.MessageBoxResult.OK) return;
        // Downloads always target the real database, even while an example is loaded; it is
        // bound only once the user has confirmed.
        db = realDb;
        // The ZIP goes into realDb.Root and is installed under the advertised date, not a date
        // read from the file.
        var zip = await Sources.Download(latest, db.Root, Progress(), work!.Token);
        await Install(zip, latest.Date);
    }
    async Task Import()
    {
        if (!await CanLeave()) return;
        var d = new OpenFileDialog { Filter = "Companies House all-in-one archive or CSV|*.zip;*.csv" };
        if (d.ShowDialog(this) != true) return;
        // The first yyyy-MM-dd pattern in the file name sets the date. Without one the user is
        // asked, and cancelling gives an empty string, which ends the import on the next line.
        var m = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(d.FileName), @"(\d{4}-\d{2}-\d{2})");
        string date = m.Success ? m.Groups[1].Value : AskDate() ?? "";
        if (date.Length == 0) return;
        // The result is discarded; the call only validates the date. It throws for strings that
        // match the pattern but are not real dates, such as month 13.
        DateOnly.ParseExact(date, "yyyy-MM-dd");
        if (ReviewInteraction.Show(this, "Import the full selected source with all companies? Partial files must not be used as a full-register replacement.\nPrevious complete snapshot is retained. The source is copied into program data after validation.\nSource: " + d.FileName, "Import snapshot", System.Windows.MessageBoxButton.OKCancel) != System.Windows.MessageBoxResult.OK) return;
        db = realDb;
        await Install(d.FileName, date);
    }
    async Task Install(string source, string date, bool synthetic = false)
    {
        // The import runs off the UI thread; the synthetic flag is passed straight to
        // Database.Import.
        var s = await Task.Run(() => db!.Import(source, date, Progress(), work!.Token, synthetic));
        Tell("Snapshot installed. Refreshing saved lists…");
        int refreshed = 0;
        var failed = new List<string>();
        // Example-based lists are skipped. Before each list is rewritten it is copied to a
        // .before-refresh file, replacing any earlier backup. Cancellation aborts the whole loop,
        // while other errors are collected per file and reported at the end.
        foreach (string file in SavedSearches.RefreshPaths(profile, db.Root))
            try
            {
                var p = await Task.Run(() => Files.Read(file));
                if (p.ExampleIndex != null) continue;
                await Task.Run(() => db.Refresh(p, Limit, work!.Token));
                await Task.Run(() => { File.Copy(file, file + ".before-refresh", true); Files.Write(file, p); });
                refreshed++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { failed.Add(Path.GetFileName(file) + ": " + e.Message); }
        // An open project built on a snapshot is detached from any example and refreshed on a
        // copy. The copy replaces the project only after its refresh succeeds, and it is marked
        // unsaved.
        if (project.Data.Snapshot.Length > 0)
        {
            project.ExampleIndex = null;
            var next = project.CopyForEdit();
            await Task.Run(() => db!.Refresh(next, Limit, work!.Token));
            project = next; dirty = true; ApplyProject();
        }
        UpdateAge();
        Tell($"Installed {s.Date}: {s.Rows:N0} companies. Refreshed {refreshed} saved lists. " + (failed.Count > 0 ? "Lists needing attention: " + string.Join("; ", failed) : "Tracked saved lists, including user-chosen folders, were checked; unavailable files are reported for retry."));
    }
    async Task Position()
    {
        Capture();
        if (ReviewInteraction.Show(this, "Position up to 1000 previously unlocated matching postcodes using Postcodes.io?\nOnly postcode strings are sent. Positions are approximate postcode centres for registered offices, not verified trading premises. For national coverage, import a licensed postcode/latitude/longitude CSV.\nMatching words/status/date filters apply; shapes are temporarily ignored to find currently unlocated candidates.", "Position matching companies", System.Windows.MessageBoxButton.OKCancel) != System.Windows.MessageBoxResult.OK) return;
        // The returned count is positioned postcodes. FindCached then reruns the search against
        // the cache, and the message adds its notice text.
        var count = await Sources.PositionCandidates(db, project.Search, Progress(), work!.Token);
        await FindCached();
        Tell($"Positioned {count:N0} postcode centres; companies sharing those postcodes use the cached position. " + notice.Text);
    }
    async Task ImportCoordinates()
    {
        var d = new OpenFileDialog { Filter = "Postcode coordinates CSV|*.csv" };
        if (d.ShowDialog(this) != true) return;
        if (ReviewInteraction.Show(this, "Import postcode centres from this CSV?\nRequired header: postcode,latitude,longitude. ONSPD pcds,lat,long is also accepted. Existing positions for the same postcodes will be replaced after all rows validate. A backup of the current position database is kept.\nUse a dataset whose licence permits this use. These coordinates do not identify trading premises.\n" + d.FileName, "Import postcode centres", System.Windows.MessageBoxButton.OKCancel) != System.Windows.MessageBoxResult.OK) return;
        // An SQLite online backup copies the position cache to positions-before-import.sqlite in
        // db.Root. It finishes before ImportPositions starts. The token given to Task.Run only
        // prevents the work from starting; it does not stop a backup already running.
        await Task.Run(() => { using var c = db!.Cache(); using var b = new SqliteConnection("Data Source=" + Path.Combine(db.Root, "positions-before-import.sqlite")); b.Open(); c.BackupDatabase(b); }, work!.Token);
        var count = await Task.Run(() => db!.ImportPositions(d.FileName, work!.Token));
        Tell($"Imported {count:N0} postcode centres. Find / refresh updates selection membership.");
    }
    async Task Jump()
    {
        using (var c = db!.Cache())
        using (var cmd = c.CreateCommand())
        {
            // The local geo cache is tried first with the normalised postcode. The online
            // Sources.Locate lookup runs only on a cache miss.
            cmd.CommandText = "SELECT lat,lon FROM geo WHERE postcode=$p";
            cmd.Parameters.AddWithValue("$p", Database.Postcode(location.Text));
            using var r = cmd.ExecuteReader();
            if (r.Read()) { Centre(r.GetDouble(0), r.GetDouble(1)); Tell("Map centred on cached postcode centre. Choose a shape and drag."); return; }
        }
        var (lat, lon) = await Sources.Locate(location.Text, work!.Token);
        Centre(lat, lon);
        Tell("Map centred on postcode. Choose Circle, then click for the entered radius or drag to size it.");
    }
    async Task SharedAddress()
    {
        // This does nothing unless the selected result row is a Company.
        if (results.SelectedItem is not Company c) return;
        await Task.CompletedTask;
        using var data = db!.Open();
        using var cmd = data.CreateCommand();
        // Blank address keys are excluded, so companies with no key do not all match one another.
        // At most 1000 rows are shown, while the summary uses c.AddressCount, which can be larger.
        cmd.CommandText = "SELECT number,name,status,address FROM companies WHERE address_key<>'' AND address_key=(SELECT address_key FROM companies WHERE number=$n) ORDER BY name LIMIT 1000";
        cmd.Parameters.AddWithValue("$n", c.Number);
        using var reader = cmd.ExecuteReader();
        var rows = new List<object>();
        while (reader.Read()) rows.Add(new { Number = reader.GetString(0), Company = reader.GetString(1), Status = reader.GetString(2), Address = reader.GetString(3) });
        var w = ReviewInteraction.Window(this, "Companies sharing registered office", 950, 600);
        var panel = new DockPanel();
        var summary = new TextBlock { Text = $"{c.AddressCount:N0} companies across {AddressScope}. Showing up to 1000. Shared premises are not proof of an agent.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) };
        DockPanel.SetDock(summary, Dock.Top);
        panel.Children.Add(summary);
        panel.Children.Add(new DataGrid { ItemsSource = rows, IsReadOnly = true, AutoGenerateColumns = true, CanUserAddRows = false });
        w.Content = panel;
        // The window is modeless, so the main window stays usable while it is open.
        w.Show();
    }
    /// <summary>
    /// The default is today's date in invariant yyyy-MM-dd form. The result stays null if the
    /// window is closed without a valid date being accepted.
    /// </summary>
    string? AskDate()
    {
        var w = ReviewInteraction.Window(this, "Source snapshot date", 600, 290);
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = "Choose the source snapshot date. This is the register date, rather than the download date.", TextWrapping = TextWrapping.Wrap });
        var date = new DateField { Text = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) };
        panel.Children.Add(date);
        string? result = null;
        Btn(panel, "Use date", () => { if (!DateOnly.TryParseExact(date.Text, "yyyy-MM-dd", out _)) { ReviewInteraction.Show(w, "Choose a valid source date.", "Needs attention", System.Windows.MessageBoxButton.OK); return; } result = date.Text; w.Close(); }, "Accept this source snapshot date");
        w.Content = panel;
        w.ShowDialog();
        return result;
    }
    async Task Example(int which)
    {
        if (!await CanLeave()) return;
        // Each example gets its own database under profile/Examples/{which}, so realDb is never
        // touched. Index 0 builds accountant circles and an oval; any other index builds the
        // supplier rectangle and square.
        db = new Database(Path.Combine(profile, "Examples", which.ToString()), false);
        await Task.Run(() => SeedExample(db, which));
        project = new Project { Name = which == 0 ? "Example · accountant multi-area" : "Example · suppliers multi-area", ExampleIndex = which, Search = new SearchSpec { Status = "Any", Areas = which == 0 ? new List<Area> { new() { Name="Barnsley", Latitude=53.55,Longitude=-1.48,RadiusMiles=12 }, new() { Name="Doncaster", Latitude=53.52,Longitude=-1.12,RadiusMiles=8 }, new() { Name="Sheffield oval", Shape="Oval",Latitude=53.30,Longitude=-1.58,Latitude2=53.46,Longitude2=-1.27 }} : new List<Area> { new() { Name="Manufacturing rectangle", Shape="Rectangle",Latitude=53.36,Longitude=-1.60,Latitude2=53.62,Longitude2=-1.18 }, new() { Name="Eastern square", Shape="Square",Latitude=53.46,Longitude=-1.10,Latitude2=53.56,Longitude2=-.93 }} }, Notes = "Synthetic companies and coordinates for learning. No real businesses or contact details." };
        // Clearing path makes the example an unsaved new project. Find must finish before FitAreas
        // frames the areas.
        path = ""; dirty = true; background.SelectedIndex = 2; ApplyProject(); await Find(); FitAreas();
        Tell("Synthetic example loaded in its own data area. New research returns to the real company source.");
    }
    void UseDataset(Project p)
    {
        if (p.ExampleIndex is int which)
        {
            // Only indices 0 and 1 have data. Unlike Example, seeding here runs synchronously on
            // the calling thread.
            if (which is < 0 or > 1) throw new ArgumentException("Unsupported synthetic example.");
            db = new Database(Path.Combine(profile, "Examples", which.ToString()), false);
            SeedExample(db, which);
        }
        else db = realDb;
    }
    LeafletRoundWindow LeafletWindow()
    {
        // Only one window is kept. Its Closed handler clears the field, so the next call creates a
        // fresh window.
        if (leafletWindow == null)
        {
            leafletWindow = new LeafletRoundWindow(this, profile, ShowLeafletMap);
            leafletWindow.Closed += (_, _) => leafletWindow = null;
        }
        leafletWindow.Show();
        leafletWindow.Activate();
        return leafletWindow;
    }
    void ShowLeafletMap(LeafletPlan? plan)
    {
        leafletMap = plan;
        // Before layout the plan is stored but the view is left as is. An empty Steps list would
        // make Min throw.
        if (plan != null && map.ActualWidth > 1 && map.ActualHeight > 1)
        {
            var pts = plan.Steps.Select(s => World(s.Point.Latitude, s.Point.Longitude)).ToList();
            double left = pts.Min(p => p.X), right = pts.Max(p => p.X), top = pts.Min(p => p.Y), bottom = pts.Max(p => p.Y);
            centre = new Point((left + right) / 2, (top + bottom) / 2);
            // The zoom is floor(log2) of the smaller fit ratio, clamped to 3–17. For example, a
            // map 890 wide leaves 800; with a horizontal span of 100 and a taller ratio, log2(8)
            // gives zoom 3. A single point's zero span is raised to .001, so the ratio is huge and
            // clamps to 17.
            zoom = Math.Clamp((int)Math.Floor(Math.Log2(Math.Min(Math.Max(100, map.ActualWidth - 90) / Math.Max(.001, right - left), Math.Max(100, map.ActualHeight - 90) / Math.Max(.001, bottom - top)))), 3, 17);
        }
        Draw();
    }
    void AddToLeafletRound(IReadOnlyList<Company> companies, string name)
    {
        // An empty selection is rejected with a message telling the user how to pick companies.
        // Otherwise the round window is opened or brought forward first.
        if (companies.Count == 0) throw new ArgumentException("Highlight companies to add, or use a blue map cluster.");
        LeafletWindow().AddCompanies(companies, name);
    }
}
