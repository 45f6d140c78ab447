/*
 * Partial window logic that loads postcode centres for drawn areas, serves a local AI automation
 * channel over the open project, lists the companies in map clusters and runs a self-check of the
 * search controls. SetAutomation creates an Automation whose callback marshals each client request
 * onto the UI dispatcher into HandleAi. HandleAi always answers inspect calls, but edits must pass
 * request-ID replay, instance and revision checks and an idle, draft-free editor first. Long
 * operations share the busy flag, the guarded panels and the work token source, each set up before
 * the awaited work and restored in a finally block.
 */
namespace B2BMiner;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

public sealed partial class MainWindow : Window
{
    private CompanyEmailWindow? companyEmail;
    private bool renewing;
    private LeafletRoundWindow? leafletWindow;
    private LeafletPlan? leafletMap;
    private readonly string profile;
    /// <summary>
    /// Live database; LoadAreaPostcodes compares db against it to tell real data from synthetic
    /// example data.
    /// </summary>
    private readonly Database realDb;
    private Database db;
    private bool dirty;
    /// <summary>
    /// Set while a refresh, save or export runs; HandleAi rejects further requests while it is
    /// true.
    /// </summary>
    private bool busy;
    private bool loading;
    /// <summary>
    /// HandleAi also rejects requests while this is set.
    /// </summary>
    private bool gesture;
    private int revisionClock;
    private int workGeneration;
    /// <summary>
    /// Replaced with a fresh source at the start of each guarded operation and set to null after
    /// disposal, so work.Token is only usable while an operation is running.
    /// </summary>
    private CancellationTokenSource work;
    private readonly SharedDesktop.DesktopSettings settings;
    private Release? latest;
    private Automation? automation;
    /// <summary>
    /// Mirrors the on-disk ai.enabled marker and the switch; HandleAi refuses everything when it is
    /// false.
    /// </summary>
    private bool aiEnabled;
    private int clusterSelectionSequence;
    private Point? start;
    private Point? last;
    private Area? draft;
    private string? resizeId;
    private CancellationTokenSource? tilesWork;
    private int generation;
    private List<Company> mapRows;
    private bool preparingPins;
    private TileCache tileCache;
    private bool closeAllowed;
    private bool closePending;
    private bool recoverySaving;
    private RollingSource? rollingSource;
    private bool startingCollector;
    private DateTimeOffset nextRegistrationCheck;
    private TerritoryWindow? territoryWindow;

    /// <summary>
    /// Requires work to be set, because the load is cancelled through work.Token. Capture runs
    /// first so the areas read below include typed but unapplied edits, and an invalid field stops
    /// the load with an ArgumentException.
    /// </summary>
    private async Task LoadAreaPostcodes()
    {
        Capture();
        if (project.Search.Areas.Count == 0)
            throw new ArgumentException("Draw at least one area first.");
        // Example projects use a separate synthetic database, so no postcode download is attempted
        // for them.
        if (db != realDb)
        {
            Tell("Synthetic examples already have their own synthetic positions.");
            return;
        }
        // n is the number of postcode centres loaded; FindCached then reruns the search so the
        // results use the new positions.
        int n = await AreaPostcodes.Load(db, project.Search.Areas, Progress(), work.Token);
        await FindCached();
        Tell($"Loaded {n:N0} postcode centres from ONS for the selected areas; 90-day area cache reused where available. "
            + notice.Text + " Northern Ireland needs separately licensed coordinates.");
    }

    /// <summary>
    /// AI saves and exports may only write plain filenames directly inside this folder.
    /// </summary>
    private string OutputFolder => Path.Combine(profile, "Output");

    /// <summary>
    /// True when the selected area has edits that are not applied yet: a changed name, or for
    /// circles only, radius text that fails invariant parsing, is not finite, or differs by more
    /// than 1e-8 miles. For example, with a stored radius of 2.5, "2.5" gives false, while "2.6" or
    /// "abc" gives true.
    /// </summary>
    private bool PendingAreaDraft =>
        areas.SelectedItem is Area area && (areaName.Text != area.Name || area.Shape == "Circle" &&
            (!double.TryParse(radius.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double miles)
                || !double.IsFinite(miles) || Math.Abs(miles - area.RadiusMiles) > 1e-8));

    /// <summary>
    /// Text boxes are trimmed before comparing, except the address limit and notes, which must
    /// match exactly; an empty status selection counts as "Any".
    /// </summary>
    private bool PendingDraft =>
        PendingAreaDraft
        || words.Text.Trim() != project.Search.Words
        || sic.Text.Trim() != project.Search.Sic
        || from.Text.Trim() != project.Search.From
        || to.Text.Trim() != project.Search.To
        || addressLimit.Text != project.Search.MaxAddress.ToString()
        || notes.Text != project.Notes
        || (status.SelectedItem?.ToString() ?? "Any") != project.Search.Status;

    private void SetAutomation(bool enabled)
    {
        // Any existing automation is disposed first, so switching on again always starts a new
        // Automation.
        automation?.Dispose();
        automation = null;
        aiEnabled = enabled;
        aiSwitch.IsChecked = enabled;
        // The marker file keeps the enabled state in the profile: it is written when enabled and
        // deleted when disabled.
        string marker = Path.Combine(profile, "ai.enabled");
        if (enabled)
        {
            File.WriteAllText(marker, "enabled");
            Directory.CreateDirectory(OutputFolder);
            // InvokeAsync yields an operation whose Task wraps HandleAi's own Task; Unwrap gives a
            // single Task that finishes only when the async handler, running on the UI thread,
            // completes.
            automation = new Automation(profile, (name, args, probe) =>
                Dispatcher.InvokeAsync(() => HandleAi(name, args, probe)).Task.Unwrap());
            Tell("AI access enabled locally. No client request received until a client calls this window.");
            return;
        }
        File.Delete(marker);
        Tell("AI automation disabled; manual work remains available.");
    }

    /// <summary>
    /// Snapshot returned to clients. Its instance and revision are the values that editing requests
    /// must send back as expectedInstance and expectedRevision.
    /// </summary>
    private object Inspect() => new
    {
        product = App.Rolling ? "b2b-contact-miner-rolling" : "b2b-contact-miner",
        version = "0.1.10",
        apiVersion = 1,
        instance = automation?.Session.Instance,
        revision = project.Revision,
        projectId = project.Id,
        projectName = project.Name,
        search = project.Search,
        pendingDraft = PendingDraft,
        busy,
        gesture,
        dirty,
        source = db.Current,
        retainedRows = project.Data.Rows.Count,
        totalMatching = project.Data.Total,
        unlocated = project.Data.Unlocated,
        limited = project.Data.Truncated,
        resultsNeedRefresh = project.ResultsNeedRefresh || RollingResultsStale,
        outputFolder = OutputFolder,
        lastRequest,
        accessEnabled = aiEnabled,
        capabilities = Automation.Operations(),
    };

    /// <summary>
    /// probe marks read-only connection tests, which do not update lastRequest. Inspect is answered
    /// before the guard checks, so a client can always read the state it needs to build a valid
    /// edit.
    /// </summary>
    private async Task<object> HandleAi(string name, JsonElement args, bool probe)
    {
        if (!aiEnabled || automation is null)
            throw new InvalidOperationException("AI automation is disabled.");
        if (!probe)
            lastRequest = DateTime.Now.ToString("HH:mm:ss") + " · " + name;
        if (name == "b2b_inspect")
            return Inspect();
        // Raw JSON text is used, so reusing a requestId with the same values written in a
        // different order or spacing still counts as different arguments.
        string signature = name + "|" + args.GetRawText();
        string? requestId = args.TryGetProperty("requestId", out JsonElement id) ? id.GetString() : null;
        // Only save and export store receipts. A repeated request with the same ID and arguments
        // returns the stored result without writing again, even if the revision has since changed,
        // because this check comes before the revision check.
        if (requestId is not null && receipts.TryGetValue(requestId, out (string Signature, object Result) receipt))
        {
            if (receipt.Signature != signature)
                throw new ArgumentException("Request ID already used for different arguments.");
            return receipt.Result;
        }
        // GetProperty throws when either property is missing, so every editing request must carry
        // both values taken from a recent inspect.
        if (args.GetProperty("expectedInstance").GetString() != automation.Session.Instance
            || args.GetProperty("expectedRevision").GetInt32() != project.Revision)
            throw new InvalidOperationException("Stale instance/revision. Inspect and review again.");
        if (busy || gesture || OwnedWindows.Cast<Window>().Any(w => w.IsVisible))
            throw new InvalidOperationException("Editor is busy, drawing or has an open secondary window.");
        if (PendingDraft)
            throw new InvalidOperationException("There are unapplied typed fields. Ask the operator to Find / refresh or save them first.");

        switch (name)
        {
            case "b2b_replace_search":
            {
                JsonElement fields = args.GetProperty("search");
                // All seven fields must be present, matched case-insensitively, so an incomplete
                // object cannot reset omitted fields to their deserialization defaults.
                foreach (string field in new[] { "Words", "Sic", "Status", "From", "To", "MaxAddress", "Areas" })
                {
                    if (!fields.EnumerateObject().Any(p => p.Name.Equals(field, StringComparison.OrdinalIgnoreCase)))
                        throw new ArgumentException("Complete search replacement requires " + field + ". Inspect and preserve other fields.");
                }
                SearchSpec search = JsonSerializer.Deserialize<SearchSpec>(fields, Files.Json)
                    ?? throw new ArgumentException("Search is required.");
                search.Validate();
                Mutate(p => p.Search = search);
                return Inspect();
            }
            case "b2b_undo":
                Undo();
                return Inspect();
            case "b2b_redo":
                Redo();
                return Inspect();
            case "b2b_refresh":
            {
                // Same guard pattern as save and export: mark busy, disable the guarded panels and
                // create the token FindCached needs; the finally block undoes each step even when
                // the refresh throws.
                busy = true;
                workGeneration++;
                foreach (UIElement panel in guardedPanels)
                    panel.IsEnabled = false;
                work = new CancellationTokenSource();
                try
                {
                    await FindCached();
                    return Inspect();
                }
                finally
                {
                    busy = false;
                    foreach (UIElement panel in guardedPanels)
                        panel.IsEnabled = true;
                    work.Dispose();
                    work = null!;
                }
            }
            case "b2b_save":
            case "b2b_export_feed":
            {
                // Writes require a requestId so a client retry after a lost reply hits the receipt
                // instead of writing a second time.
                if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 100)
                    throw new ArgumentException("Use a stable requestId of 1–100 characters.");
                string fileName = args.GetProperty("path").GetString()!;
                // Absolute paths and any colon are rejected before combining, which excludes
                // drive-qualified and drive-relative names.
                if (Path.IsPathFullyQualified(fileName) || fileName.Contains(':'))
                    throw new ArgumentException("Use a relative output filename.");
                string target = Path.GetFullPath(Path.Combine(OutputFolder, fileName));
                // The separator is appended so a sibling folder whose name merely starts with
                // "Output" does not pass; "..\x.json" resolves to the profile folder and is
                // rejected here.
                if (!target.StartsWith(Path.GetFullPath(OutputFolder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Output path escapes the designated folder.");
                // Further requires the file to sit directly in the folder, so "sub\a.json" is
                // rejected although it stays inside.
                if (!string.Equals(Path.GetDirectoryName(target), Path.GetFullPath(OutputFolder), StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Use a plain filename in the output folder; subdirectories are not supported.");
                if (name == "b2b_save" && !target.EndsWith(".b2bsearch", StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Save filename must end .b2bsearch.");
                if (name == "b2b_export_feed" && !target.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Feed filename must end .json.");
                // Existing files are never overwritten; each write needs a new name.
                if (File.Exists(target))
                    throw new ArgumentException("Output exists. Choose a new filename.");
                ScopeRetainedRows();
                // An export is refused when the results need a refresh, so a feed never uses stale
                // results; a save is allowed either way.
                if (name == "b2b_export_feed" && (project.ResultsNeedRefresh || RollingResultsStale))
                    throw new InvalidOperationException("Refresh before exporting a research feed.");
                busy = true;
                workGeneration++;
                foreach (UIElement panel in guardedPanels)
                    panel.IsEnabled = false;
                work = new CancellationTokenSource();
                progress.Visibility = Visibility.Visible;
                progress.IsIndeterminate = true;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    if (name == "b2b_save")
                    {
                        await WriteSearch(target, project.CopyForEdit(), work.Token);
                        // Example projects are saved but not added to the saved-searches list.
                        if (!project.ExampleIndex.HasValue)
                            SavedSearches.Register(profile, target);
                    }
                    else
                    {
                        Project feed = ProductionCopy();
                        await Task.Run(() => Exports.Feed(target, feed));
                    }
                    // The hash is read back from the written file, so the receipt describes the
                    // bytes on disk.
                    string sha256 = await Task.Run(() =>
                    {
                        using FileStream stream = File.OpenRead(target);
                        return Convert.ToHexString(SHA256.HashData(stream));
                    });
                    object result = new
                    {
                        path = target,
                        bytes = new FileInfo(target).Length,
                        sha256,
                        rows = project.Data.Rows.Count,
                        revision = project.Revision,
                    };
                    // The receipt is stored only after the write and hash succeed; a failed
                    // attempt leaves none, so a retry with the same ID runs again.
                    receipts[requestId] = (signature, result);
                    Tell("AI saved verified output: " + target);
                    return result;
                }
                finally
                {
                    busy = false;
                    foreach (UIElement panel in guardedPanels)
                        panel.IsEnabled = true;
                    work.Dispose();
                    work = null!;
                    progress.Visibility = Visibility.Collapsed;
                }
            }
            default:
                throw new ArgumentException("Unknown supported operation.");
        }
    }

    /// <summary>
    /// Builds a non-modal help window with the command-line call syntax for the current executable
    /// and profile, plus a probe button.
    /// </summary>
    private void AiConnection()
    {
        Window window = SharedDesktop.ReviewInteraction.Window(this, "AI connection", 850, 620);
        DockPanel layout = new() { Margin = new Thickness(16) };
        WrapPanel buttons = new();
        DockPanel.SetDock(buttons, Dock.Top);
        layout.Children.Add(buttons);
        TextBox info = new()
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        string executable = Environment.ProcessPath!;
        // Doubled braces in the interpolated string produce the literal JSON braces of the sample
        // request.
        string instructions = $"Use the live B2B Contact Miner application. Inspect first; edits require expectedInstance and expectedRevision.\n\nLocal desktop API (UTF-8 JSON request/result files):\n\"{executable}\" --call --profile \"{profile}\" --input REQUEST.json --output RESULT.json\n\nRequest object: {{\"name\":\"b2b_inspect\",\"arguments\":{{}}}}\n\nThis controls the visible search. Access is restricted to the current Windows user. There is no HTTP port, browser relay or additional server to configure.\n\nOutput folder: {OutputFolder}\n\n{lastRequest}";
        info.Text = (aiEnabled ? "Enabled locally. " : "Disabled. ") + instructions;
        Btn(buttons, "Test local connection", async () =>
        {
            try
            {
                // The final true marks this as a probe, so HandleAi does not record it as the last
                // request; any failure, including disabled access, is shown in the text box.
                await Automation.Call(profile, "b2b_inspect", JsonSerializer.SerializeToElement(new { }), true);
                info.Text = "Local transport verified (read-only probe; not proof of a chat connection).\n\n" + instructions;
            }
            catch (Exception error)
            {
                info.Text = "Connection needs attention: " + error.Message;
            }
        }, "Probe the current-user named pipe without editing or claiming a real client connection.");
        Btn(buttons, "Copy instructions for AI", () => Clipboard.SetText(instructions),
            "Copy public executable paths and instructions; private session tokens are excluded.");
        layout.Children.Add(info);
        window.Content = layout;
        window.Show();
    }

    private void ShowCluster(IReadOnlyList<Company> companies) => ShowClusterList(companies, null);

    /// <summary>
    /// routeAreas is null for a single cluster and selects the single-cluster title and round
    /// button; otherwise it is passed to the round action for a combined list.
    /// </summary>
    private void ShowClusterList(IReadOnlyList<Company> companies, IReadOnlyDictionary<string, string>? routeAreas)
    {
        // The grid and every action work on this list built from each company's Copy(), together
        // with the capture time and the project's data snapshot, all taken when the window opens.
        List<Company> snapshot = companies.Select(c => c.Copy()).ToList();
        DateTimeOffset captured = DateTimeOffset.Now;
        var sourceDate = project.Data.Snapshot;
        Window window = SharedDesktop.ReviewInteraction.Window(this,
            routeAreas is null ? "Companies at this map cluster" : "Companies in selected map clusters", 1050, 620);
        DockPanel layout = new() { Margin = new Thickness(8) };
        window.Content = layout;
        WrapPanel actions = new() { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(actions, Dock.Top);
        layout.Children.Add(actions);
        CheckBox selectedOnly = new()
        {
            Content = "Selected companies only",
            Margin = new Thickness(10),
            ToolTip = "Unticked includes every company shown in this list. Tick to email or add only the highlighted rows.",
        };
        TextBlock scope = new()
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DataGrid grid = new()
        {
            ItemsSource = snapshot,
            IsReadOnly = true,
            AutoGenerateColumns = true,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Extended,
            EnableRowVirtualization = true,
        };
        void UpdateScope() => ShowClusterScope(scope, grid, selectedOnly, snapshot);
        // Rolling mode replaces the research action with adding companies to a leaflet round;
        // emailing is offered in both modes.
        if (!App.Rolling)
            actions.Children.Add(SharedDesktop.ReviewInteraction.Button("Research all companies…",
                () => ResearchCluster(window, snapshot, captured, sourceDate)));
        actions.Children.Add(SharedDesktop.ReviewInteraction.Button("Email list…",
            () => EmailCluster(window, grid, selectedOnly, snapshot, captured, sourceDate)));
        if (App.Rolling)
            actions.Children.Add(SharedDesktop.ReviewInteraction.Button(
                routeAreas is null ? "Add to leaflet round…" : "Add combined list to round…",
                () => AddClusterToRound(window, grid, selectedOnly, snapshot, routeAreas)));
        actions.Children.Add(selectedOnly);
        actions.Children.Add(scope);
        // The scope text is recomputed whenever the checkbox or the grid selection changes, and
        // once before showing.
        selectedOnly.Checked += (_, _) => UpdateScope();
        selectedOnly.Unchecked += (_, _) => UpdateScope();
        grid.SelectionChanged += (_, _) => UpdateScope();
        UpdateScope();
        layout.Children.Add(grid);
        window.Closing += (_, e) => ClusterClosing(window, e);
        window.Show();
    }

    /// <summary>
    /// Self-check that drives the real search controls and reports each result through
    /// check(passed, description). It ends by replacing the project with a new empty one and
    /// marking it clean.
    /// </summary>
    private async Task VerifySearchControls(Action<bool, string> check)
    {
        ApplyProject();
        from.Picker.SelectedDate = new DateTime(2025, 1, 1);
        to.Picker.SelectedDate = new DateTime(2025, 12, 31);
        Capture();
        check(project.Search.From == "2025-01-01" && project.Search.To == "2025-12-31", "calendar selections save inclusive ISO dates");
        from.Picker.IsDropDownOpen = true;
        // Gives the drop-down time to open before its state is checked.
        await Task.Delay(100);
        check(from.Picker.IsDropDownOpen, "native calendar opens from date field");
        from.Picker.IsDropDownOpen = false;
        // Clicking the picker's own Clear button checks that both the text and the selected date
        // are removed.
        Visuals(from).OfType<Button>().Single(b => b.Content?.ToString() == "Clear")
            .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        check(from.Text == "" && !from.Picker.SelectedDate.HasValue, "date Clear button removes bound");
        from.Text = "2026-12-31";
        bool rejected = false;
        try
        {
            Capture();
        }
        catch (ArgumentException)
        {
            rejected = true;
        }
        // Capture must throw on a reversed range yet leave the typed text in place for the user to
        // correct.
        check(rejected && from.Text == "2026-12-31", "reversed date range rejected with input retained");
        from.Text = "31/02/2026";
        rejected = false;
        try
        {
            Capture();
        }
        catch (ArgumentException)
        {
            rejected = true;
        }
        check(rejected && from.Text == "31/02/2026", "invalid calendar text rejected and retained");
        from.Text = "2025-01-01";
        from.Picker.Focus();
        from.Picker.Text = "31/02/2026";
        // Moving focus away from the picker, then waiting, lets the typed text be handled as it
        // would after a real user leaves the field.
        notes.Focus();
        await Task.Delay(150);
        rejected = false;
        try
        {
            Capture();
        }
        catch (ArgumentException)
        {
            rejected = true;
        }
        check(rejected && from.Text == "31/02/2026", "typed invalid date remains rejected after leaving calendar field");
        from.Text = "";
        to.Text = "";
        List<SicCode> codes = SicCatalogue.Read();
        check(codes.Count == 731 && codes.Select(c => c.Code).Distinct().Count() == 731 && codes.Any(c => c.Code == "01110"),
            "731 unique official SIC codes preserve leading zeros");
        check(SicCatalogue.Filter(codes, "printing").Any(c => c.Code == "18129"), "SIC activity description lookup finds printing code");
        string? lookupError = null;
        // The timer is started before ChooseSic so its tick can find and drive the lookup window
        // while ChooseSic runs; on any error it closes every owned window so ChooseSic can return
        // and the failure is reported.
        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(150) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            try
            {
                Window lookup = OwnedWindows.Cast<Window>().Single(w => w.Title.StartsWith("Look up SIC"));
                TextBox filter = Visuals(lookup).OfType<TextBox>().First(t => !t.IsReadOnly);
                DataGrid grid = Visuals(lookup).OfType<DataGrid>().Single();
                filter.Text = "printing";
                // Codes are ticked under two different filters to confirm the first tick survives
                // the filter change.
                grid.ItemsSource.Cast<SicCode>().Single(c => c.Code == "18129").Selected = true;
                filter.Text = "accounting";
                grid.ItemsSource.Cast<SicCode>().Single(c => c.Code == "69201").Selected = true;
                SaveScreen(lookup, "sic-lookup.png");
                Visuals(lookup).OfType<Button>().Single(b => b.Content?.ToString() == "Use selected codes")
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            catch (Exception error)
            {
                lookupError = error.ToString();
                foreach (Window owned in OwnedWindows.Cast<Window>().ToArray())
                    owned.Close();
            }
        };
        timer.Start();
        ChooseSic();
        // Both codes must come back joined with " OR ", in the order they were ticked.
        check(lookupError is null && sic.Text == "18129 OR 69201", "native SIC picker retains ticks across filters and applies multiple codes");
        check(!Visuals(this).OfType<Button>().Any(b => b.Content?.ToString()?.Contains("MCP") ?? false),
            "no MCP configuration controls in main window");
        project = new Project();
        dirty = false;
        ApplyProject();
    }

    /// <summary>
    /// Renders the element at 96 DPI into a PNG in the profile folder; UpdateLayout runs first so
    /// ActualWidth and ActualHeight are current, and fractional sizes are truncated.
    /// </summary>
    private void SaveScreen(Visual visual, string name)
    {
        FrameworkElement element = (FrameworkElement)visual;
        element.UpdateLayout();
        RenderTargetBitmap bitmap = new((int)element.ActualWidth, (int)element.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(Path.Combine(profile, name));
        encoder.Save(stream);
    }
}
