/*
 * Runs a WPF research window for the companies of one territory: the analyst picks a company,
 * searches it through the ticked engines in an embedded WebView2 browser, and the window reads the
 * engine's results by script into a ranked shortlist. A shortlisted or pasted page is then mined,
 * or read from the browser, for phone, email, address and description. Each result passes through
 * ReceiveFinding into a TerritoryContact kept in a TerritoryStore, where review, Do not call/email
 * and physical-post outcomes gate calling, email and export. The fields discovery, activeSearch,
 * navigationId and searchPageLoaded track the one search in flight, and browserPick and
 * preferredSite track a result clicked in the browser. Every browser callback checks these fields
 * before it acts, and WithWork allows only one long operation at a time.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace B2BMiner;

public sealed class TerritoryWindow : Window
{
    /// <summary>
    /// Root folder for the saved research settings and the browser's user data, and for the store
    /// unless the window is in practice mode.
    /// </summary>
    readonly string profile;
    /// <summary>
    /// Passed to store.Get with each selected company; it is empty when the window was opened with
    /// the title "Saved research and CRM".
    /// </summary>
    readonly string territory;
    /// <summary>
    /// Companies listed in the left grid; ExportResults also uses their numbers to limit a
    /// territory export to these rows.
    /// </summary>
    readonly IReadOnlyList<Company> rows;
    /// <summary>
    /// Practice mode: the store moves under Examples/TerritoryPractice, and search, mining, opening
    /// pages, calls and email all throw.
    /// </summary>
    readonly bool example;
    readonly TerritoryStore store;
    /// <summary>
    /// Holds the ticked engines and the Do not use domains; it is saved on each search, on a block,
    /// in the exclusions editor and on close.
    /// </summary>
    readonly TerritorySearchSettings searchSettings;
    readonly DataGrid companies = GridForRows();
    readonly DataGrid sites = GridForRows();
    readonly List<CheckBox> engineChoices = [];
    readonly TextBox query = new() { MinWidth = 240, MaxLength = 300 };
    readonly TextBox url = new() { MinWidth = 260, MaxLength = 1200 };
    /// <summary>
    /// Editable so the analyst can type a value or pick one of the finding's values; EndpointEdited
    /// watches typing in phone and email.
    /// </summary>
    readonly ComboBox phone = Editable(), email = Editable(), address = Editable();
    readonly TextBox description = Box(900, 3), note = Box(2000, 2);
    readonly ComboBox outcome = new() { ItemsSource = TerritoryStore.Outcomes, MinWidth = 150 };
    readonly DatePicker followUp = new();
    /// <summary>
    /// Required before an email can be composed but not before a call; any typed change to phone or
    /// email clears it again.
    /// </summary>
    readonly CheckBox reviewed = new()
    {
        Content = "I reviewed the source and cleared the email address and contact checks for use.", Margin = new(3, 6, 3, 8)
    };
    /// <summary>
    /// Shown only while the chosen outcome is a physical one, as decided by ShowPhysicalAddress.
    /// </summary>
    readonly StackPanel physicalPanel = new();
    readonly TextBox physicalAddress = Box(600, 2);
    readonly TextBlock physicalSource = Text();
    readonly TextBlock headline = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock registry = Text(), status = Text(), inspection = Text(), restrictions = Text(), history = Text();
    /// <summary>
    /// Collapsed unless TerritoryWeb.EntityWarning returns non-empty text for the current finding;
    /// ApplyFinding sets both the text and the visibility.
    /// </summary>
    readonly TextBlock entityFlag = new()
    {
        Foreground = Brushes.DarkRed, Background = Brushes.MistyRose, FontWeight = FontWeights.Bold,
        TextWrapping = TextWrapping.Wrap, Padding = new(9), Margin = new(2, 5, 2, 5), Visibility = Visibility.Collapsed
    };
    readonly TabControl tabs = new();
    readonly TabItem formTab = new() { Header = "Findings and CRM" }, browserTab = new() { Header = "Search browser" };
    readonly WebView2 browser = new();
    /// <summary>
    /// Buttons disabled for the length of each WithWork operation; Stop and Export all are left out
    /// so they stay usable while work runs.
    /// </summary>
    readonly List<Button> commands = [];
    /// <summary>
    /// Non-null only while a WithWork operation runs; its token reaches the worker, and both Stop
    /// and closing the window cancel it.
    /// </summary>
    CancellationTokenSource? running;
    TerritoryContact? current;
    /// <summary>
    /// The multi-engine search batch in progress, or null when none runs; callbacks compare it by
    /// reference to drop results from a replaced or cancelled batch.
    /// </summary>
    TerritoryDiscovery? discovery;
    /// <summary>
    /// The last results page shown, or a partial summary; it is shown again after a browser pick, a
    /// block or an exclusions edit.
    /// </summary>
    TerritorySearchPage? lastSearchPage;
    /// <summary>
    /// Site picked by clicking in the browser; DisplaySearchResults keeps it first while its domain
    /// is not on Do not use.
    /// </summary>
    TerritoryCandidate? preferredSite;
    /// <summary>
    /// Set to the current contact when a user-initiated click leaves a search page, and cleared
    /// once a real destination loads, so a pick started for one company is ignored after switching.
    /// </summary>
    TerritoryContact? browserPick;
    /// <summary>
    /// Engine whose search page the browser shows; it is used to recognise that page and to tag
    /// hits from a manual read.
    /// </summary>
    string displayedEngine = "";
    /// <summary>
    /// loadedBrowserPage is the last completed browser address; activeSearch is the engine URL of
    /// the pass now loading, or null when no pass waits.
    /// </summary>
    Uri? loadedBrowserPage, activeSearch;
    /// <summary>
    /// Id of the top-level navigation started for the active search; completions with another id,
    /// such as frames or redirects, are ignored.
    /// </summary>
    ulong? navigationId;
    /// <summary>
    /// True once the tracked search navigation has completed; the timeout and the manual read both
    /// check it.
    /// </summary>
    bool searchPageLoaded;
    /// <summary>
    /// changing stops event handlers reacting while code fills the form; closing stops late browser
    /// callbacks; autoMine allows one automatic Mine after a search.
    /// </summary>
    bool changing, initialized, closing, autoMine;

    /// <summary>
    /// Runs scripted checks of the entity red flag on the selected company: each passed check name
    /// is appended to checks, and the first failing check throws with its name. It writes real
    /// findings, history and files for that company and into the evidence folder.
    /// </summary>
    internal void VerifyEntityCalling(List<string> checks, string evidence)
    {
        // Records a passed check by name, or stops the whole run by throwing that name when the
        // condition fails.
        void Check(bool condition, string name)
        {
            if (!condition) throw new Exception(name);
            checks.Add(name);
        }

        // Feeds a synthetic page with a trading name and a number but no legal-entity wording, and
        // no text snapshot, through the normal finding path.
        ReceiveFinding(TerritoryWeb.InspectHtml(Current().Company, new("https://synthetic.example/"),
            "<h1>Example trading name</h1><p>020 8909 2888</p>", null));
        Check(entityFlag.Visibility == Visibility.Visible && entityFlag.Text.Contains("RED FLAG")
            && ReferenceEquals(entityFlag.Foreground, Brushes.DarkRed),
            "Unconfirmed source shows a visible red flag for possible non-limited entity or company mismatch");
        // Unchecking review shows that a phone enquiry still passes ContactEndpoint, because only
        // email requires the reviewed box.
        reviewed.IsChecked = false;
        Check(ContactEndpoint("phone") == "+442089092888", "Phone enquiry remains available with no legal-entity confirmation");
        Log("Call enquiry prepared", "phone", phone.Text);
        // Log attaches the entity warning as the note on phone events, so the latest history entry
        // must carry the red-flag text.
        Check(Current().History.Last().Note.Contains("RED FLAG"), "Phone enquiry audit preserves the entity suspicion context");
        var exportPath = Path.Combine(evidence, "entity-warning.csv");
        // A null include set exports every saved contact to the CSV, which must then contain the
        // entity warning column and its text.
        store.Export(exportPath, null);
        Check(File.ReadAllText(exportPath).Contains("Entity warning")
            && File.ReadAllText(exportPath).Contains("RED FLAG"), "CRM CSV carries source identity and entity warning");
        var emailBlocked = false;
        try { ContactEndpoint("email"); } catch (InvalidOperationException) { emailBlocked = true; }
        Check(emailBlocked, "Email still requires source/address/contact review");
        // Saves a phone history event with the outcome "Never ring again"; the next check expects
        // store.Blocked to refuse this number from then on.
        store.Save(Current(), new(DateTimeOffset.UtcNow, "Never ring again", "phone", phone.Text, "Synthetic test"));
        var blockedCall = false;
        try { ContactEndpoint("phone"); } catch (InvalidOperationException) { blockedCall = true; }
        Check(blockedCall, "Do not call still blocks phone enquiries when entity status is uncertain");
        // Saves a picture of the window with the flag visible into the evidence folder.
        BusinessEmailVerification.Screenshot(this, Path.Combine(evidence, "entity-red-flag.png"));
        // A footer naming a limited operator with a company number must produce an empty warning,
        // so matching evidence raises no flag.
        Check(TerritoryWeb.EntityWarning(TerritoryWeb.InspectHtml(Current().Company, new("https://synthetic.example/"),
            "<footer>TIAN HUA TAKEAWAY LIMITED. Company number: 16611769.</footer><p>020 8909 2888</p>", null)) == "",
            "Matching legal operator evidence does not receive a non-limited suspicion flag");
    }

    // Serves a synthetic search page and destination to the research browser, clicks a result
    // through DevTools input events and checks that the destination moves to the top of the
    // shortlist and that only its visible contacts are read.
    internal async Task VerifyBrowserSelection()
    {
        tabs.SelectedItem = browserTab;
        await EnsureBrowser();
        var core = browser.CoreWebView2;
        // Intercepts every top-level document request, so each page in this check is answered from
        // memory rather than the network.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Document, CoreWebView2WebResourceRequestSourceKinds.Document);
        core.WebResourceRequested += (_, e) =>
        {
            var uri = new Uri(e.Request.Uri);
            // Routes by host and path: the results page has one result behind a tracking wrapper
            // plus two direct results, the wrapper redirects by script, and the destination shows
            // one number rendered by script and hides another.
            var body = (uri.Host, uri.AbsolutePath) switch
            {
                ("search.brave.com", "/search") =>
                    """
                    <div class="snippet" data-type="web">
                      <a id="chosen" class="title" href="https://search.brave.com/go/v1#opaque-test">Brooklyn Smash Burgers</a>
                    </div>
                    <div class="snippet" data-type="web"><a class="title" href="https://first-match.example/">Brooklyn Smash Burgers</a></div>
                    <div class="snippet" data-type="web"><a class="title" href="https://second-match.example/">Brooklyn Smash Burgers</a></div>
                    """,
                ("search.brave.com", "/go/v1") => "<script>location.replace('https://browser-choice.example/')</script>",
                ("browser-choice.example", "/") =>
                    """
                    <title>Brooklyn Smash Burgers</title><h1>Restaurant website</h1>
                    <p id="rendered"></p><p style="display:none">01282 441177</p>
                    <script>document.getElementById('rendered').textContent=['020','8909','2888'].join(' ')</script>
                    """,
                _ => "<p>Unexpected test destination</p>"
            };
            // Each response is an in-memory HTML body returned with status 200.
            e.Response = core.Environment.CreateWebResourceResponse(
                new MemoryStream(System.Text.Encoding.UTF8.GetBytes(body)), 200, "OK",
                "Content-Type: text/html; charset=utf-8");
        };
        // Runs the normal search; the wait needs the shortlist of the two direct results and the
        // form tab, which DisplaySearchResults selects.
        await Search();
        await WaitForView(() => tabs.SelectedItem == formTab && sites.Items.Count == 2);
        tabs.SelectedItem = browserTab;
        // Switches back to the browser and gives the page a moment to lay out before measuring the
        // link.
        await Task.Delay(250);
        // Finds the centre of the wrapper link in page coordinates to aim the click.
        var center = JsonSerializer.Deserialize<double[]>(await browser.ExecuteScriptAsync("""
            (()=>{const r=document.getElementById('chosen').getBoundingClientRect();return [r.x+r.width/2,r.y+r.height/2]})()
            """))!;
        // Sends a press and a release as native input through DevTools rather than a script click,
        // so the browser reports the navigation as user-initiated, as BeginBrowserPick needs.
        foreach (var kind in new[] { "mousePressed", "mouseReleased" })
            await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", JsonSerializer.Serialize(
                new { type = kind, x = center[0], y = center[1], button = "left", clickCount = 1 }));
        await WaitForView(() => tabs.SelectedItem == formTab && sites.SelectedItem is TerritoryCandidate site
            && site.Url == "https://browser-choice.example/");
        // Three rows are expected: the picked destination first, then the two direct results.
        if (sites.Items.Count != 3 || sites.SelectedIndex != 0 || url.Text != "https://browser-choice.example/")
            throw new Exception("The native browser click should move the final destination to the top of the shortlist.");
        // Reading the live page must keep only the rendered number, leave identity for review and
        // cite the destination URL as evidence.
        await ReadBrowserContacts();
        if (phone.Text != "+442089092888" || current?.Finding?.Phones.Length != 1
            || current.Finding.Identity != "Source identity needs review"
            || !current.Finding.Evidence.Contains("https://browser-choice.example/"))
            throw new Exception("Read contacts from this page missed the rendered phone or retained a hidden number.");
        // A fresh store over the profile reads back what was saved; Single requires exactly one
        // saved contact there.
        var saved = new TerritoryStore(profile).Contacts().Single();
        if (saved.Phone != "+442089092888" || saved.Reviewed)
            throw new Exception("The extracted browser contact did not persist as unreviewed evidence.");
    }

    /// <summary>
    /// Polls the condition up to 100 times, 60 ms apart (about 6 seconds), then throws a timeout.
    /// </summary>
    static async Task WaitForView(Func<bool> done)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            if (done()) return;
            await Task.Delay(60);
        }
        throw new TimeoutException("The native WebView2 selection fixture did not reach the expected view.");
    }

    public TerritoryWindow(Window owner, string profile, string title, IReadOnlyList<Company> rows, string scope, bool example)
    {
        this.profile = profile;
        this.rows = rows;
        this.example = example;
        // The saved-research view passes an empty territory to store.Get; any other title is used
        // as the territory.
        territory = title == "Saved research and CRM" ? "" : title;
        // Practice data lives in its own subfolder, so fictional results never mix with the real
        // store.
        store = new(example ? Path.Combine(profile, "Examples", "TerritoryPractice") : profile);
        searchSettings = new(profile);
        Owner = owner;
        Title = "Company research · " + title;
        Width = 1310;
        Height = 850;
        MinWidth = 920;
        MinHeight = 660;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new("Segoe UI");
        FontSize = 13;
        Background = new SolidColorBrush(Color.FromRgb(242, 246, 248));
        // Gives the embedded browser its own user data folder under the profile; this must be set
        // before the control creates its core.
        browser.CreationProperties = new() { UserDataFolder = Path.Combine(profile, "TerritoryResearch", "Browser") };
        var root = new DockPanel { Margin = new(11) };
        Content = root;

        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = title + " · " + rows.Count.ToString("N0") + " companies", FontSize = 20, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock
        {
            Text = example ? "Fictional companies for practice. Search, calls and email are disabled." : scope,
            TextWrapping = TextWrapping.Wrap
        });
        // Header and status are docked before the split grid is added, so the split, as the last
        // child, fills the remaining space.
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        status.Margin = new(2, 7, 2, 1);
        status.Text = "Select a company and search for its published contacts.";
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        var split = new Grid();
        // Left list starts at 350 px with a 6 px splitter column and a flexible detail column,
        // with minimum widths for both.
        split.ColumnDefinitions.Add(new() { Width = new(350), MinWidth = 235 });
        split.ColumnDefinitions.Add(new() { Width = new(6) });
        split.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star), MinWidth = 430 });
        root.Children.Add(split);

        var left = new DockPanel { Margin = new(0, 12, 0, 0) };
        split.Children.Add(left);
        var filter = new TextBox { Margin = new(2, 4, 2, 6), MinWidth = 150, MaxLength = 150 };
        var filterPanel = new StackPanel();
        Field(filterPanel, "Filter companies by name, number or postcode", filter);
        DockPanel.SetDock(filterPanel, Dock.Top);
        left.Children.Add(filterPanel);
        Column(companies, "Company", nameof(Company.Name), 242);
        Column(companies, "CH number", nameof(Company.Number), 92);
        companies.ItemsSource = rows;
        AutomationProperties.SetName(companies, "Companies in territory");
        left.Children.Add(companies);
        // Each keystroke replaces the view's filter; the trimmed text is matched, ignoring case,
        // against name, number or postcode. Empty text matches every row because every string
        // contains "".
        filter.TextChanged += (_, _) => CollectionViewSource.GetDefaultView(companies.ItemsSource).Filter = item => item is Company company
            && (company.Name.Contains(filter.Text.Trim(), StringComparison.OrdinalIgnoreCase)
                || company.Number.Contains(filter.Text.Trim(), StringComparison.OrdinalIgnoreCase)
                || company.Postcode.Contains(filter.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        var verticalSplitter = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(verticalSplitter, 1);
        split.Children.Add(verticalSplitter);
        var right = new DockPanel { Margin = new(8, 12, 0, 0) };
        Grid.SetColumn(right, 2);
        split.Children.Add(right);

        var detail = new StackPanel();
        detail.Children.Add(headline);
        detail.Children.Add(registry);
        detail.Children.Add(entityFlag);
        AutomationProperties.SetName(entityFlag, "Entity status red flag");
        var engines = new WrapPanel { Margin = new(0, 3, 0, 3) };
        engines.Children.Add(new TextBlock { Text = "Search engines", Margin = new(4) });
        // One checkbox per engine, ticked from the saved engine choices.
        foreach (var engine in TerritoryWeb.Engines)
        {
            var choice = new CheckBox
            {
                Content = engine,
                IsChecked = searchSettings.Engines.Contains(engine),
                Margin = new(5, 4, 6, 4)
            };
            engineChoices.Add(choice);
            engines.Children.Add(choice);
        }
        detail.Children.Add(engines);
        var searchRow = new WrapPanel();
        Inline(searchRow, "Company query", query);
        // Search, Do not use and Manage are guarded; Stop is registered unguarded so it stays
        // enabled during work.
        Button(searchRow, "Search selected", Search);
        Button(searchRow, "Stop", StopSearch, false);
        Button(searchRow, "Do not use", BlockSelectedSite).ToolTip = "Add the highlighted site's domain to the Do not use list.";
        Button(searchRow, "Manage Do not use…", EditBlockedSites);
        detail.Children.Add(searchRow);
        DockPanel.SetDock(detail, Dock.Top);
        right.Children.Add(detail);

        tabs.Items.Add(formTab);
        tabs.Items.Add(browserTab);
        var browserStack = new DockPanel();
        var browserBar = new WrapPanel();
        // Manual read: with no active search it falls through to ReadCompletedSearch for a page
        // the analyst navigated to.
        Button(browserBar, "Read search results", () => ReadCurrentResults(true));
        Button(browserBar, "Read contacts from this page", ReadBrowserContacts);
        DockPanel.SetDock(browserBar, Dock.Top);
        browserStack.Children.Add(browserBar);
        browserStack.Children.Add(browser);
        browserTab.Content = browserStack;

        var form = new StackPanel { Margin = new(9, 5, 11, 9) };
        formTab.Content = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        form.Children.Add(Heading("Possible websites and social profiles"));
        Column(sites, "Result", nameof(TerritoryCandidate.Title), 270);
        Column(sites, "Type", nameof(TerritoryCandidate.SourceType), 90);
        Column(sites, "Found by", nameof(TerritoryCandidate.Engines), 135);
        Column(sites, "Match evidence", nameof(TerritoryCandidate.Match), 220);
        sites.MaxHeight = 148;
        sites.MinHeight = 68;
        AutomationProperties.SetName(sites, "Possible websites and social profiles");
        form.Children.Add(sites);
        // Highlighting a shortlist row copies its URL into the page box that Mine and Open page
        // read.
        sites.SelectionChanged += (_, _) =>
        {
            if (sites.SelectedItem is TerritoryCandidate site) url.Text = site.Url;
        };
        var pageRow = new WrapPanel();
        Inline(pageRow, "Selected or pasted public page", url);
        Button(pageRow, "Mine contacts", Mine);
        Button(pageRow, "Open page in browser", OpenPage);
        form.Children.Add(pageRow);
        form.Children.Add(inspection);
        form.Children.Add(Heading("Business contact details"));
        var contactRow = new WrapPanel();
        phone.Width = 176;
        email.Width = 250;
        Inline(contactRow, "Phone", phone);
        Inline(contactRow, "Email", email);
        form.Children.Add(contactRow);
        Field(form, "Published business address", address);
        Field(form, "Business description", description);
        form.Children.Add(reviewed);
        form.Children.Add(restrictions);
        var channels = new WrapPanel();
        // The tooltip notes that calling is allowed to clarify entity status, while Do not call
        // still applies through ContactEndpoint.
        Button(channels, "Call", Dial).ToolTip = "Open the published number in your calling app, including to clarify a possible non-limited entity. Do not call restrictions still apply.";
        Button(channels, "Professional email…", Compose);
        form.Children.Add(channels);
        form.Children.Add(Heading("CRM result"));
        var crm = new WrapPanel();
        Inline(crm, "Outcome", outcome);
        Inline(crm, "Follow-up date", followUp);
        Button(crm, "Save result", SaveResult);
        form.Children.Add(crm);
        Field(form, "Notes", note);
        Field(physicalPanel, "Address for card, leaflet or post", physicalAddress);
        physicalPanel.Children.Add(physicalSource);
        form.Children.Add(physicalPanel);
        var export = new WrapPanel();
        Button(export, "Export CRM results…", Export);
        // Export all is unguarded, so it can be clicked while other work runs; WithWork still
        // throws if an operation is active.
        Button(export, "Export all saved CRM results…", ExportAll, false);
        Button(export, "Export card, leaflet and post list…", ExportPhysical);
        // The export bar is docked before the tabs are added, so the tabs fill the rest of the
        // right panel.
        DockPanel.SetDock(export, Dock.Bottom);
        right.Children.Add(export);
        right.Children.Add(tabs);
        var evidence = new Expander { Header = "Source evidence and CRM history", Content = history, Margin = new(0, 6, 0, 0) };
        form.Children.Add(evidence);

        // Guard puts exceptions from saving the previous draft or loading the next company into
        // the status line.
        companies.SelectionChanged += (_, _) => Guard(() => SelectCompany(companies.SelectedItem as Company));
        reviewed.Checked += (_, _) => UpdateRestrictions();
        reviewed.Unchecked += (_, _) => UpdateRestrictions();
        outcome.SelectionChanged += (_, _) => ShowPhysicalAddress();
        // Registered on the window so TextChanged events bubbling up from the text boxes inside
        // the editable combo boxes reach EndpointEdited.
        AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(EndpointEdited));
        // Closing is refused while work runs: the work is cancelled and the analyst must close
        // again. If saving the draft or settings throws, the window stays open with the message.
        // Otherwise closing is set and the search cancelled, so late browser callbacks exit.
        Closing += (_, e) =>
        {
            if (running is not null)
            {
                e.Cancel = true;
                running.Cancel();
                status.Text = "Stopping current work. Close after it stops.";
                return;
            }
            try
            {
                SaveDraft();
                searchSettings.Save(SelectedEngines(), searchSettings.Blocked);
            }
            catch (Exception exception)
            {
                e.Cancel = true;
                status.Text = exception.Message;
                return;
            }
            closing = true;
            CancelDiscovery();
        };
        // Releases the browser process once the window has closed.
        Closed += (_, _) => browser.Dispose();
        // Selecting the first row raises SelectionChanged, which loads that company through
        // SelectCompany.
        companies.SelectedIndex = 0;
    }

    /// <summary>
    /// Shared set-up for both grids: read-only, explicit columns, virtualised rows and single
    /// selection.
    /// </summary>
    static DataGrid GridForRows()
    {
        return new()
        {
            IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            EnableRowVirtualization = true, SelectionMode = DataGridSelectionMode.Single,
            Margin = new(2), HeadersVisibility = DataGridHeadersVisibility.Column
        };
    }

    static void Column(DataGrid grid, string name, string property, int width)
    {
        grid.Columns.Add(new DataGridTextColumn { Header = name, Binding = new Binding(property), Width = width });
    }

    static TextBlock Text() => new()
    {
        TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkSlateGray, Margin = new(2, 4, 2, 5)
    };

    static TextBlock Heading(string label) => new()
    {
        Text = label, FontWeight = FontWeights.SemiBold, Margin = new(2, 8, 2, 3)
    };

    /// <summary>
    /// Boxes of more than one line accept Return and may grow to 145 px; single-line boxes stop at
    /// 42 px.
    /// </summary>
    static TextBox Box(int length, int lines = 1) => new()
    {
        MaxLength = length, MinLines = lines, AcceptsReturn = lines > 1,
        TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        MaxHeight = lines > 1 ? 145 : 42
    };

    /// <summary>
    /// Text search is off so typing does not jump to a matching list entry and replace what the
    /// analyst typed.
    /// </summary>
    static ComboBox Editable() => new() { IsEditable = true, IsTextSearchEnabled = false };

    /// <summary>
    /// The label targets the control, and the same text becomes the control's automation name for
    /// screen readers.
    /// </summary>
    static void Field(Panel panel, string text, Control control)
    {
        AutomationProperties.SetName(control, text);
        panel.Children.Add(new Label { Content = text, Target = control, Padding = new(2, 5, 2, 2) });
        panel.Children.Add(control);
    }

    static void Inline(Panel panel, string text, Control control)
    {
        var stack = new StackPanel { Margin = new(2, 0, 6, 4) };
        Field(stack, text, control);
        panel.Children.Add(stack);
    }

    /// <summary>
    /// Wraps an async handler: cancellation shows "Stopped.", any other exception shows its
    /// message, and guarded buttons join the list WithWork disables.
    /// </summary>
    Button Button(Panel panel, string caption, Func<Task> run, bool guardWhenBusy = true)
    {
        var button = new Button { Content = caption, Margin = new(3, 5, 3, 4), Padding = new(10, 5, 10, 5), VerticalAlignment = VerticalAlignment.Top };
        if (guardWhenBusy) commands.Add(button);
        button.Click += async (_, _) =>
        {
            try { await run(); }
            catch (OperationCanceledException) { status.Text = "Stopped."; }
            catch (Exception exception) { status.Text = exception.Message; }
        };
        panel.Children.Add(button);
        return button;
    }

    void Guard(Action action)
    {
        try { action(); }
        catch (Exception exception) { status.Text = exception.Message; }
    }

    /// <summary>
    /// Returns at once while changing is set, so setting values during a load cannot re-enter.
    /// Otherwise it saves the previous company's draft, cancels its search, clears all browser-pick
    /// state, then loads or creates the stored contact for this company and territory.
    /// </summary>
    void SelectCompany(Company? company)
    {
        if (changing) return;
        SaveDraft();
        CancelDiscovery();
        lastSearchPage = null;
        preferredSite = null;
        browserPick = null;
        displayedEngine = "";
        loadedBrowserPage = null;
        current = company is null ? null : store.Get(company, territory);
        // The form is filled with changing set, so EndpointEdited ignores the programmatic text
        // changes.
        changing = true;
        try
        {
            sites.ItemsSource = null;
            headline.Text = company?.Name ?? "Select a company";
            registry.Text = company is null ? "" : $"Companies House {company.Number} · {company.Status} · {company.Type} · incorporated {company.Incorporated}\n" +
                $"Registered office: {company.Address}\nSIC: {company.Sic} · snapshot {company.Snapshot}";
            query.Text = company is null ? "" : TerritoryWeb.Query(company);
            url.Text = current?.Finding?.Source ?? "";
            ApplyFinding();
            // Only a stored value in strict yyyy-MM-dd form fills the picker; empty or other text
            // leaves it blank.
            followUp.SelectedDate = DateTime.TryParseExact(current?.FollowUp, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
            outcome.SelectedItem = current?.Outcome;
            note.Text = current?.Note ?? "";
            tabs.SelectedItem = formTab;
            status.Text = company is null ? "Select a company." : "Ready for " + company.Name + ".";
            UpdateRestrictions();
            ShowPhysicalAddress();
        }
        finally { changing = false; }
    }

    /// <summary>
    /// Copies the current contact and its finding into the form: flag, the combo-box choices, the
    /// saved values, the review state and a one-line inspection summary.
    /// </summary>
    void ApplyFinding()
    {
        // Counts for the summary: an empty array reads "not found", and two items read "2 found".
        static string Presence(string[] items) => items.Length == 0 ? "not found" : items.Length + " found";
        var finding = current?.Finding;
        entityFlag.Text = TerritoryWeb.EntityWarning(finding);
        entityFlag.Visibility = entityFlag.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        phone.ItemsSource = finding?.Phones;
        email.ItemsSource = finding?.Emails;
        address.ItemsSource = finding?.Addresses;
        phone.Text = current?.Phone ?? "";
        email.Text = current?.Email ?? "";
        address.Text = current?.Address ?? "";
        description.Text = current?.Description ?? "";
        reviewed.IsChecked = current?.Reviewed ?? false;
        inspection.Text = finding is null ? "Select a search result or paste a public page to look for contact details." :
            $"{finding.Status} · {finding.Identity}\nPhone: {Presence(finding.Phones)} · Email: {Presence(finding.Emails)} · " +
            $"Address: {Presence(finding.Addresses)} · Description: {(finding.Description.Length == 0 ? "not found" : "found")}";
        DrawHistory();
    }

    // A result address/number is evidence. Any manual change demands a new review.
    void EndpointEdited(object sender, TextChangedEventArgs eventArgs)
    {
        // Edits inside the phone or email combo box are identified by the templated parent of the
        // inner text box.
        if (changing || current is null || eventArgs.OriginalSource is not TextBox source) return;
        if (source.TemplatedParent == phone || source.TemplatedParent == email)
        {
            // Unchecking review raises Unchecked, which already recomputes the restrictions; when
            // review was already off, they are recomputed directly so they follow the typed value.
            if (reviewed.IsChecked == true) reviewed.IsChecked = false;
            else UpdateRestrictions();
        }
    }

    /// <summary>
    /// Lists the last 25 history entries, newest first, each with its time, outcome and any
    /// endpoint and note, then appends the finding's evidence after a blank line.
    /// </summary>
    void DrawHistory()
    {
        var lines = current?.History.TakeLast(25).Reverse().Select(e =>
            $"{e.At.ToLocalTime():dd MMM yyyy HH:mm} · {e.Outcome}" + (e.Endpoint.Length == 0 ? "" : " · " + e.Endpoint) +
            (e.Note.Length == 0 ? "" : " · " + e.Note)) ?? [];
        history.Text = string.Join("\n", lines) + (current?.Finding?.Evidence.Length > 0 ? "\n\n" + current.Finding.Evidence : "");
    }

    /// <summary>
    /// Values are normalised with DialNumber and EmailAddress before the blocked check; the
    /// physical check uses an empty endpoint, so only a company-wide block applies.
    /// </summary>
    void UpdateRestrictions()
    {
        if (current is null) { restrictions.Text = ""; return; }
        var blocks = new List<string>();
        if (store.Blocked(current.Company.Number, "phone", TerritoryStore.DialNumber(phone.Text))) blocks.Add("Do not call");
        if (store.Blocked(current.Company.Number, "email", TerritoryStore.EmailAddress(email.Text))) blocks.Add("Do not email");
        if (store.Blocked(current.Company.Number, "physical", "")) blocks.Add("Do not send post or visit");
        restrictions.Text = string.Join(" · ", blocks);
    }

    /// <summary>
    /// Throws ArgumentException with no company selected; button handlers show its message in the
    /// status line.
    /// </summary>
    TerritoryContact Current() => current is null ? throw new ArgumentException("Select a company first.") : current;

    /// <summary>
    /// Copies trimmed form values into the contact without saving; callers decide when to save.
    /// </summary>
    void CaptureDraft()
    {
        if (current is null) return;
        current.Phone = phone.Text.Trim();
        current.Email = email.Text.Trim();
        current.Address = address.Text.Trim();
        current.Description = description.Text.Trim();
        current.Note = note.Text.Trim();
        current.Reviewed = reviewed.IsChecked == true;
    }

    // Useful inspection state is saved even when the user did not choose a value from the
    // advisory outcome list.
    void SaveDraft()
    {
        if (current is null) return;
        CaptureDraft();
        // Saves only a contact that holds something, so browsing through companies does not create
        // empty records.
        if (current.Finding is not null || current.Outcome.Length > 0 || current.History.Count > 0 || current.Phone.Length > 0
            || current.Email.Length > 0 || current.Address.Length > 0 || current.Description.Length > 0 || current.Note.Length > 0)
            store.Save(current, null);
    }

    /// <summary>
    /// Allows one operation at a time and throws if one runs. The company list and guarded buttons
    /// are disabled so the selection cannot change mid-run, and the finally block re-enables them
    /// and disposes the token source even on failure or cancellation.
    /// </summary>
    async Task WithWork(Func<CancellationToken, Task> operation)
    {
        if (running is not null) throw new InvalidOperationException("Wait for the current operation to finish.");
        running = new();
        companies.IsEnabled = false;
        foreach (var command in commands) command.IsEnabled = false;
        try { await operation(running.Token); }
        finally
        {
            foreach (var command in commands) command.IsEnabled = true;
            companies.IsEnabled = true;
            running.Dispose();
            running = null;
        }
    }

    /// <summary>
    /// Creates the browser core once. Initialisation is awaited, so the flags are checked again
    /// afterwards in case another caller finished first or the window began closing.
    /// </summary>
    async Task EnsureBrowser()
    {
        if (initialized) return;
        await browser.EnsureCoreWebView2Async();
        if (initialized || closing) return;
        initialized = true;
        var core = browser.CoreWebView2;
        // Page scripts get no message channel and no host objects, and every download is
        // cancelled.
        core.Settings.IsWebMessageEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        // Pop-ups never open a window: only a user-initiated public address is followed, in the
        // same view, after registering it as a possible pick.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (e.IsUserInitiated && TerritoryWeb.PublicUrl(e.Uri, out var popup))
            {
                BeginBrowserPick(popup);
                // A popup that does not become a pick ends the search, so the pass's completion
                // handling does not act on the popup page.
                if (browserPick is null) CancelDiscovery();
                core.Navigate(e.Uri);
            }
        };
        core.NavigationStarting += (_, e) =>
        {
            // Any address that is not public is cancelled, except about:blank. A user-initiated
            // public navigation may start a browser pick.
            if (!TerritoryWeb.PublicUrl(e.Uri, out var destination) && !e.Uri.StartsWith("about:blank", StringComparison.Ordinal)) e.Cancel = true;
            else if (e.IsUserInitiated && destination is not null) BeginBrowserPick(destination);
            // A fresh, non-redirect navigation while a search is active becomes the tracked
            // navigation, and its loaded flag is reset.
            if (!e.Cancel && activeSearch is not null && !e.IsRedirected)
            {
                navigationId = e.NavigationId;
                searchPageLoaded = false;
            }
        };
        // Records each loaded page first. A pending pick for the current company is settled once a
        // public page that is not a tracking wrapper loads; wrapper hops keep waiting.
        core.NavigationCompleted += async (sender, e) =>
        {
            if (closing) return;
            loadedBrowserPage = browser.Source;
            if (ReferenceEquals(browserPick, current) && browserPick is not null)
            {
                if (TerritoryWeb.PublicUrl(browser.Source?.AbsoluteUri ?? "", out var picked) && !TerritoryWeb.SearchResultWrapper(picked))
                {
                    browserPick = null;
                    try
                    {
                        // The landed page is checked against Do not use again, because the
                        // redirect may have reached a domain the click did not show.
                        if (TerritoryWeb.Allowed(picked.AbsoluteUri, out _, searchSettings.Blocked))
                        {
                            await PickBrowserSite(picked, core.DocumentTitle, displayedEngine);
                        }
                        else
                        {
                            tabs.SelectedItem = formTab;
                            status.Text = "The selected page is outside the business shortlist or on Do not use.";
                        }
                    }
                    catch (Exception exception) { status.Text = exception.Message; }
                    return;
                }
            }
            // Beyond a pick, only completion of the tracked search navigation matters: success
            // reads the results, and failure ends the pass with an empty page.
            if (closing || activeSearch is null || navigationId != e.NavigationId) return;
            try
            {
                if (e.IsSuccess)
                {
                    searchPageLoaded = true;
                    await ReadCurrentResults(false);
                }
                else await CompletePass(new("The search page could not load.", [], false, 0, "", false));
            }
            catch (Exception exception)
            {
                if (!closing) status.Text = exception.Message;
            }
        };
    }

    // Only a visible site destination promotes a search-engine tracking redirect from the most recent result list.
    void BeginBrowserPick(Uri destination)
    {
        // Acts only when a company is selected, the browser last showed this engine's search page,
        // and the destination is a tracking wrapper or an allowed site.
        if (current is null || loadedBrowserPage is null || !TerritoryWeb.SearchPage(loadedBrowserPage, displayedEngine)
            || !TerritoryWeb.SearchResultWrapper(destination) && !TerritoryWeb.Allowed(destination.AbsoluteUri, out _, searchSettings.Blocked))
            return;
        // Do not let a misleading tracking redirect or a slower later search page harvest
        // contacts under the wrong restaurant. A visible business destination is the pick.
        if (discovery is not null) lastSearchPage = discovery.Summary(true);
        discovery = null;
        activeSearch = null;
        navigationId = null;
        searchPageLoaded = false;
        browserPick = current;
    }

    /// <summary>
    /// Builds a candidate from the landed page, turns off automatic mining so the analyst decides,
    /// and shows the last results again with the pick first.
    /// </summary>
    internal async Task PickBrowserSite(Uri page, string title, string engine)
    {
        if (!TerritoryWeb.Allowed(page.AbsoluteUri, out _, searchSettings.Blocked)) return;
        preferredSite = TerritoryWeb.BrowserCandidate(page, title, engine);
        autoMine = false;
        await DisplaySearchResults(lastSearchPage);
        status.Text = "Selected website moved to the top. Click Mine contacts when ready.";
    }


    /// <summary>
    /// Returns the engine names whose checkboxes are ticked, in checkbox order.
    /// </summary>
    string[] SelectedEngines() => engineChoices.Where(choice => choice.IsChecked == true)
        .Select(choice => (string)choice.Content).ToArray();

    /// <summary>
    /// Clears all search and pick state. The browser is stopped only when a search navigation was
    /// active and the core exists, since CoreWebView2 is unavailable before initialisation.
    /// </summary>
    void CancelDiscovery()
    {
        bool hadNavigation = activeSearch is not null && initialized;
        discovery = null;
        browserPick = null;
        activeSearch = null;
        navigationId = null;
        searchPageLoaded = false;
        if (hadNavigation) browser.CoreWebView2.Stop();
    }

    // User interruption is not an engine failure: keep any verified addresses and do not
    // display a misleading "no hits" page.
    async Task StopSearch()
    {
        running?.Cancel();
        // The partial summary is taken before CancelDiscovery clears the batch.
        var partial = discovery?.Summary(true);
        CancelDiscovery();
        autoMine = false;
        if (partial is not null) await DisplaySearchResults(partial);
        status.Text = partial is null ? "Stopped." : "Stopped. Results gathered so far are retained.";
    }

    /// <summary>
    /// Validates the company, mode and engines, saves the engine choice, starts a new batch and
    /// clears the previous shortlist and pick.
    /// </summary>
    async Task Search()
    {
        var contact = Current();
        if (example) throw new InvalidOperationException("Use a real map selection to research companies.");
        var engines = SelectedEngines();
        if (engines.Length == 0) throw new ArgumentException("Tick at least one search engine.");
        searchSettings.Save(engines, searchSettings.Blocked);
        CancelDiscovery();
        var batch = new TerritoryDiscovery(contact.Company, engines, query.Text.Trim());
        discovery = batch;
        lastSearchPage = null;
        preferredSite = null;
        autoMine = true;
        sites.ItemsSource = null;
        tabs.SelectedItem = browserTab;
        await EnsureBrowser();
        // After awaiting the browser, a newer search, a company switch or closing may have
        // replaced the batch; only the same batch starts its first pass.
        if (discovery != batch || closing) return;
        StartPass(batch);
    }

    /// <summary>
    /// Navigates to the current pass's engine URL and marks it as the active search. With two of
    /// three engines done, the status reads "(3 of 3)".
    /// </summary>
    void StartPass(TerritoryDiscovery batch)
    {
        var pass = batch.Pass!;
        displayedEngine = pass.Engine;
        var destination = TerritoryWeb.SearchUrl(pass.Engine, batch.Company, pass.Query);
        activeSearch = destination;
        navigationId = null;
        searchPageLoaded = false;
        status.Text = $"Searching {pass.Engine} ({batch.Finished + 1} of {batch.EngineCount})" +
            (pass.IsLocal ? " using the trading name and area…" : "…");
        browser.CoreWebView2.Navigate(destination.AbsoluteUri);
        // The timeout runs without being awaited; it checks later whether this exact pass is still
        // waiting.
        _ = SearchTimeout(batch, destination);
    }

    /// <summary>
    /// Waits 24 seconds, then ends the pass as failed only if the page never loaded.
    /// </summary>
    async Task SearchTimeout(TerritoryDiscovery batch, Uri destination)
    {
        await Task.Delay(TimeSpan.FromSeconds(24));
        // The timeout only acts if the same batch is still waiting on the same search URL and
        // that page never loaded. Otherwise a later pass or a cancelled search has already moved
        // on, or the loaded page stays open for the analyst to review.
        if (closing || discovery != batch || activeSearch != destination || searchPageLoaded) return;
        try { await CompletePass(new("The search engine did not finish loading.", [], false, 0, "", false)); }
        catch (Exception exception)
        {
            if (!closing) status.Text = exception.Message;
        }
    }

    async Task ReadCurrentResults(bool manual)
    {
        // Remember this before rendering: it must finish its work even if the analyst has
        // already switched to a different company or stopped the search.
        var batch = discovery;
        var pass = batch?.Pass;
        // Without an active pass, a manual read falls back to reading whatever search page is
        // open; an automatic read does nothing.
        if (!initialized || activeSearch is null || pass is null)
        {
            if (manual) await ReadCompletedSearch();
            return;
        }
        if (!searchPageLoaded)
        {
            if (manual) status.Text = "Wait for the current search page to finish loading.";
            return;
        }
        var expected = activeSearch;
        var loaded = browser.Source;
        var loadedIsPublic = TerritoryWeb.PublicUrl(loaded?.AbsoluteUri ?? "", out var landed);
        if (!loadedIsPublic || (landed!.Host.Replace("www.", "") != expected.Host.Replace("www.", "")
            && !(expected.Host == "www.google.co.uk" && landed.Host is "www.google.com" or "consent.google.com"))
        )
            await CompletePass(new TerritorySearchPage("This browser page is outside the chosen search engine.", [], false, 0, "", false));
        else
        {
            TerritorySearchPage? result = null;
            // Automatic reads try three times, waiting 300 ms after each of the first two tries
            // for late-rendered results; a manual read tries once.
            var attempts = manual ? 1 : 3;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                // Before each script run the same search, batch and page must still be current, or
                // the read is abandoned.
                if (closing || activeSearch != expected || !ReferenceEquals(discovery, batch) || browser.Source != loaded) return;
                var raw = await browser.ExecuteScriptAsync(TerritoryWeb.ReadResults.Value);
                result = JsonSerializer.Deserialize<TerritorySearchPage>(raw, Files.Json);
                // Stops retrying once the page reports no results, has hits, or says it needs
                // attention.
                if (result?.NoResults == true || result?.Hits.Length > 0 || result?.Status.Contains("needs attention") == true) break;
                if (!manual && attempt < 2) await Task.Delay(300);
            }
            if (closing || activeSearch != expected || !ReferenceEquals(discovery, batch) || browser.Source != loaded) return;
            result ??= new("Some search details could not be read.", [], false, 0, "", false);
            // A Google page that reports a rewritten query, or one that differs from the pass
            // query ignoring case, is marked rewritten with a warning status.
            if (pass.Engine == "Google" && (result.Rewritten || result.Query.Length > 0 && !result.Query.Equals(pass.Query, StringComparison.OrdinalIgnoreCase)))
                result = result with
                {
                    Rewritten = true,
                    Status = "Google displayed a different search. Check the results before using them."
                };
            await CompletePass(result);
        }
    }

    // A read that completes after navigation, rejection or closing must not mutate the
    // currently displayed company.
    async Task ReadCompletedSearch()
    {
        var contact = Current();
        var loaded = initialized ? browser.Source : null;
        var engine = displayedEngine;
        if (loaded is null || !TerritoryWeb.SearchPage(loaded, engine))
            throw new InvalidOperationException("Open the search results page for the selected company first.");
        var raw = await browser.ExecuteScriptAsync(TerritoryWeb.ReadResults.Value);
        var result = JsonSerializer.Deserialize<TerritorySearchPage>(raw, Files.Json);
        if (closing || !ReferenceEquals(contact, current) || browser.Source != loaded || engine != displayedEngine
            || activeSearch is not null || result is null) return;
        var priorResult = lastSearchPage;
        // New hits are tagged with the displayed engine and placed before the earlier hits;
        // Unresolved keeps the larger of the two counts.
        var merged = result.Hits.Select(hit => hit with { Engine = engine })
            .Concat(priorResult?.Hits ?? []).ToArray();
        autoMine = false;
        await DisplaySearchResults(result with
        {
            Hits = merged,
            Unresolved = Math.Max(result.Unresolved, priorResult?.Unresolved ?? 0)
        });
    }

    async Task CompletePass(TerritorySearchPage page)
    {
        // Finishes the current pass of the batch; without a running pass there is nothing to
        // complete.
        var batch = discovery;
        if (batch?.Pass is null) return;
        // A single engine whose page needs review and yielded nothing stays on screen for the analyst.
        if (batch.EngineCount == 1 && page.NeedsReview && page.Hits.Length == 0 && page.Unresolved == 0)
        {
            // In this case the batch is not advanced and discovery stays set, so the page stays as
            // the current pass.
            await DisplaySearchResults(page);
            return;
        }
        // Accept takes the page into the batch with the Do not use list and moves to the next
        // pass, or leaves Pass null when all engines are done.
        batch.Accept(page, searchSettings.Blocked);
        if (batch.Pass is not null) StartPass(batch);
        else
        {
            discovery = null;
            activeSearch = null;
            navigationId = null;
            await DisplaySearchResults(batch.Summary(false));
        }
    }

    internal async Task DisplaySearchResults(TerritorySearchPage? result)
    {
        var contact = Current();
        lastSearchPage = result;
        // Ranks the hits for this company with a limit of 20, leaving out blocked domains.
        var ranked = TerritoryWeb.Rank(contact.Company, result?.Hits ?? [], 20, searchSettings.Blocked);
        // A site picked in the browser stays at the top while it is not on Do not use.
        if (preferredSite is not null && TerritoryWeb.Allowed(preferredSite.Url, out _, searchSettings.Blocked))
        {
            // The preferred site goes first, and ranked entries for the same site are dropped so
            // it is not listed twice.
            var promoted = new List<TerritoryCandidate> { preferredSite };
            promoted.AddRange(ranked.Where(site => !TerritoryWeb.SameCandidateSite(preferredSite, site)));
            ranked = promoted;
        }
        tabs.SelectedItem = formTab;
        sites.ItemsSource = ranked;
        if (ranked.Count > 0)
        {
            sites.SelectedIndex = 0;
            tabs.SelectedItem = formTab;
            status.Text = $"{ranked.Count} possible matches. Choose a result and click Mine contacts." + (string.IsNullOrWhiteSpace(result?.Status) ? "" : " " + result.Status);
            if (contact.Finding is null) inspection.Text = "Choose a website, social profile or business listing and click Mine contacts.";
            // Mines automatically only once, right after a search, when exactly one candidate
            // matched by a listed name, number or postcode rule remains and the page needs no
            // review.
            if (autoMine && ranked.Count == 1 && (result is null || !result.NeedsReview)
                && ranked[0].Match is "Registration number in search result" or "Name and postcode match" or "Name and town match" or "Company name in search result")
            {
                autoMine = false;
                if (running is null) await Mine();
            }
        }
        else if (result is not null && !result.NeedsReview)
        {
            inspection.Text = "No suitable business website or social profile found. Phone, email, address and description are unavailable from this search.";
            UsePhysicalFallback(result?.NoResults == true
                ? "The engine returned no search results."
                : "Search results were excluded or could not be matched to the selected company.");
            tabs.SelectedItem = formTab;
        }
        else
        {
            inspection.Text = "Search needs review. Open a visible business result or paste its public address.";
            status.Text = result?.Status is { Length: > 0 } detail ? detail : "Some search details could not be read.";
        }
    }

    async Task BlockSelectedSite()
    {
        if (sites.SelectedItem is not TerritoryCandidate site || !TerritoryWeb.PublicUrl(site.Url, out var page))
            throw new ArgumentException("Highlight a site in the results first.");
        var host = page.IdnHost.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? page.IdnHost[4..] : page.IdnHost;
        searchSettings.Save(SelectedEngines(), searchSettings.Blocked.Append(host));
        // Remove only the selection that was blocked. A different promoted source from an
        // earlier search remains intact and wins if still available.
        if (preferredSite is not null && !TerritoryWeb.Allowed(preferredSite.Url, out _, searchSettings.Blocked)) preferredSite = null;
        autoMine = false;
        url.Clear();
        var displayed = lastSearchPage ?? new("", [], false, 0, "", false);
        // Raises Unresolved to at least 1 on the page shown again, even when no page was stored.
        await DisplaySearchResults(displayed with { Unresolved = Math.Max(1, displayed.Unresolved) });
        status.Text = host + " added to Do not use.";
    }

    async Task EditBlockedSites()
    {
        Window editor = new()
        {
            Owner = this, Title = "Do not use sites", Width = 660, Height = 560,
            MinWidth = 490, MinHeight = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var root = new DockPanel { Margin = new(12) };
        editor.Content = root;
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = "Add one domain per line. A domain also excludes its subdomains.", TextWrapping = TextWrapping.Wrap });
        // Pre-fills the editor with the saved domains, sorted, one per line.
        var custom = Box(16000, 5);
        custom.Text = string.Join(Environment.NewLine, searchSettings.Blocked.Order());
        Field(top, "Your excluded domains", custom);
        var error = Text();
        top.Children.Add(error);
        var save = new Button
        {
            Content = "Save exclusions", HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(2), Padding = new(8, 5, 8, 5)
        };
        top.Children.Add(save);
        save.Click += (_, _) =>
        {
            try
            {
                // Splits on CR and LF, dropping blank lines and trimming each entry; a save error
                // stays in the dialog and leaves it open.
                searchSettings.Save(SelectedEngines(), custom.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                editor.DialogResult = true;
            }
            catch (Exception exception) { error.Text = exception.Message; }
        };
        // The built-in exclusions are listed for reference only; the analyst cannot edit them
        // here.
        var builtIn = new ListBox { ItemsSource = TerritoryWeb.BuiltInBlocks.Order(StringComparer.OrdinalIgnoreCase).ToArray() };
        root.Children.Add(new GroupBox { Header = "Built-in exclusions", Content = builtIn, Margin = new(0, 8, 0, 0) });
        // Only a successful save shows the last results again under the new list.
        if (editor.ShowDialog() != true) return;
        autoMine = false;
        if (lastSearchPage is not null && current is not null)
        {
            await DisplaySearchResults(lastSearchPage with { Unresolved = Math.Max(1, lastSearchPage.Unresolved) });
        }
        status.Text = "Do not use list saved.";
    }

    async Task OpenPage()
    {
        // Checks mode and address, then stops any search so the navigation is not taken for a
        // results page.
        if (example) throw new InvalidOperationException("Use a real company to open a public page.");
        if (!TryPage(out var page)) throw new ArgumentException("Choose a public business website or profile. Review sites and registry pages are excluded.");
        tabs.SelectedItem = browserTab;
        await EnsureBrowser();
        CancelDiscovery();
        // Clearing the engine means the opened page is not treated as a search page for picks or
        // manual reads.
        displayedEngine = "";
        browser.CoreWebView2.Navigate(page.AbsoluteUri);
        status.Text = "Business page opened. Read contacts when the visible business page is ready.";
    }

    bool TryPage(out Uri page)
    {
        var value = url.Text.Trim();
        return TerritoryWeb.Allowed(value.Contains("://", StringComparison.Ordinal) ? value : "https://" + value, out page, searchSettings.Blocked);
    }

    /// <summary>
    /// Fetches and inspects the page off the UI thread with the operation's token; the finding is
    /// applied back on the UI thread after the await.
    /// </summary>
    Task Mine() => WithWork(async token =>
    {
        var contact = Current();
        if (example) throw new InvalidOperationException("Use a real company to check published contacts.");
        if (!TryPage(out var page)) throw new ArgumentException("Choose a public business website or profile. Review sites and registry pages are excluded.");
        status.Text = "Reading published details from " + page.Host + "…";
        ReceiveFinding(await Task.Run(() => TerritoryWeb.Mine(contact.Company, page.AbsoluteUri, token, null, searchSettings.Blocked), token));
    });

    Task ReadBrowserContacts() => WithWork(async token =>
    {
        // Requires a public, allowed page in an initialised browser before any script runs.
        if (example || !initialized || !TerritoryWeb.Allowed(browser.Source?.AbsoluteUri ?? "", out var page, searchSettings.Blocked))
            throw new InvalidOperationException("Open a public business website or social profile in the research browser.");
        var contact = Current();
        // Takes the live URL, up to 1,800,000 characters of HTML and 500,000 of rendered text;
        // innerText leaves out hidden elements and includes text written by scripts.
        const string script = "(() => ({ url: location.href, html: document.documentElement.outerHTML.slice(0,1800000),\n" +
            "    text: (document.body?.innerText || '').slice(0,500000) }))()";
        var raw = await browser.ExecuteScriptAsync(script);
        var snapshot = JsonSerializer.Deserialize<TerritoryWeb.ContactSnapshot>(raw, Files.Json);
        // The URL is checked again from the snapshot, because the page may have changed between
        // the first check and the script.
        if (snapshot is null || !TerritoryWeb.Allowed(snapshot.Url, out page, searchSettings.Blocked))
            throw new InvalidOperationException("The browser changed pages. Wait for the business page to finish loading, then read contacts again.");
        ReceiveFinding(await Task.Run(() => TerritoryWeb.InspectHtml(contact.Company, page!, snapshot.Html, snapshot.Text), token));
        tabs.SelectedItem = formTab;
    });

    /// <summary>
    /// Merges a new finding into the contact: values the analyst typed are kept, values from the
    /// earlier finding are replaced, and review is reset because the evidence changed.
    /// </summary>
    void ReceiveFinding(TerritoryFinding finding)
    {
        var contact = Current();
        CaptureDraft();
        var earlier = contact.Finding;
        contact.Phone = PublishedValue(contact.Phone, earlier?.Phones, finding.Phones);
        contact.Email = PublishedValue(contact.Email, earlier?.Emails, finding.Emails);
        contact.Address = PublishedValue(contact.Address, earlier?.Addresses, finding.Addresses);
        // A description is replaced only when it is empty or still equals the earlier finding's
        // description.
        if (contact.Description.Length == 0 || contact.Description == earlier?.Description)
            contact.Description = finding.Description;
        contact.Finding = finding;
        contact.Reviewed = false;
        // Found phones or emails can clear an automatically suggested physical outcome; that
        // clearing is saved with a history event citing the source.
        var clearedPhysicalFallback = (finding.Phones.Length > 0 || finding.Emails.Length > 0) && TerritoryStore.ClearAutomaticPhysical(contact);
        store.Save(contact, clearedPhysicalFallback
            ? new TerritoryEvent(DateTimeOffset.UtcNow, "Published contact found", "research", "", finding.Source)
            : null);
        // The form is refreshed under changing, so the new values do not clear review through
        // EndpointEdited.
        changing = true;
        try
        {
            ApplyFinding();
            if (clearedPhysicalFallback)
            {
                outcome.SelectedItem = null;
                ShowPhysicalAddress();
            }
        }
        finally { changing = false; }
        var message = finding.Status + ". Check the source and the company match before contact.";
        // Nothing contactable from a completed read, with at most one shortlist row and a search
        // that needs no review, moves the company to the physical list.
        if (finding.Phones.Length == 0 && finding.Emails.Length == 0
            && sites.Items.Count <= 1 && lastSearchPage?.NeedsReview != true
            && finding.Status.StartsWith("Read ", StringComparison.Ordinal))
            UsePhysicalFallback(message);
        else status.Text = message;
    }

    // A value the analyst typed is kept; one taken from the earlier finding is replaced by the new first result.
    internal static string PublishedValue(string value, string[]? preceding, string[] incoming)
    {
        // Example: the value is "A", and "A" is in the earlier finding, so it becomes the new
        // first result, or "" if there is none; had "A" been typed instead, it stays.
        if (value.Length != 0 && (preceding is null || !preceding.Contains(value, StringComparer.OrdinalIgnoreCase)))
            return value;
        return incoming.FirstOrDefault() ?? "";
    }

    // No published contact is not the same as a failed lookup. Keep every available
    // source choice and give the analyst a continuous card, leaflet or post workflow.
    void UsePhysicalFallback(string message)
    {
        var contact = Current();
        CaptureDraft();
        status.Text = message;
        // Does nothing when an outcome is already set, a phone or email exists, or physical
        // contact is blocked; only the status message changes.
        if (contact.Outcome.Length > 0 || contact.Phone.Length > 0 || contact.Email.Length > 0
            || store.Blocked(contact.Company.Number, "physical", "")) return;
        contact.Outcome = "Card, leaflet or post needed";
        (contact.PhysicalAddress, contact.PhysicalAddressSource) = TerritoryStore.SuggestedPhysicalAddress(contact);
        store.Save(contact, new(DateTimeOffset.UtcNow, contact.Outcome, "physical", "", "Automatically suggested. " + message));
        outcome.SelectedItem = contact.Outcome;
        DrawHistory();
        status.Text = message + " Added to the card, leaflet and post list.";
    }

    void ShowPhysicalAddress()
    {
        // Shows the address panel only for a physical outcome, filled from the saved address or
        // else the store's suggestion.
        var needsAddress = current is not null && outcome.SelectedItem is string value && TerritoryStore.IsPhysical(value);
        physicalPanel.Visibility = needsAddress ? Visibility.Visible : Visibility.Collapsed;
        if (!needsAddress || current is null) return;
        var suggestion = current.PhysicalAddress.Length > 0
            ? (current.PhysicalAddress, current.PhysicalAddressSource)
            : TerritoryStore.SuggestedPhysicalAddress(current);
        physicalAddress.Text = suggestion.Item1;
        // A registered-office suggestion gets an extra caution to check that the address accepts
        // visitors or post.
        physicalSource.Text = suggestion.Item2 + (suggestion.Item2 == "Companies House registered office"
            ? " · Check that the address accepts visitors or post before using it." : "");
    }

    Task SaveResult()
    {
        var contact = Current();
        CaptureDraft();
        // Order of checks: an outcome is required, Phone back needs a date, and physical outcomes
        // need no physical block plus an address, except the plain "needed" outcome.
        if (outcome.SelectedItem is not string result) throw new ArgumentException("Choose a CRM outcome.");
        if (result == "Phone back" && followUp.SelectedDate is null) throw new ArgumentException("Choose a follow-up date for Phone back.");
        if (TerritoryStore.IsPhysical(result))
        {
            if (store.Blocked(contact.Company.Number, "physical", "")) throw new InvalidOperationException("This company is marked Never contact again.");
            var editedAddress = physicalAddress.Text.Trim();
            if (result != "Card, leaflet or post needed" && editedAddress.Length == 0) throw new ArgumentException("Enter an address for the card, leaflet or post.");
            var registered = TerritoryStore.SuggestedPhysicalAddress(contact);
            // The source changes only when the address was edited: it is the registered source if
            // the text matches that suggestion, otherwise it is marked as entered on the form.
            if (editedAddress != contact.PhysicalAddress)
                contact.PhysicalAddressSource = editedAddress == registered.Value ? registered.Source : "Address entered on the form";
            contact.PhysicalAddress = editedAddress;
        }
        contact.Outcome = result;
        contact.FollowUp = followUp.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
        // Email outcomes record the normalised address as the endpoint, and physical outcomes
        // record the channel only; other outcomes record neither.
        var channel = result == "Email sent" || result == "Send email" ? "email" : TerritoryStore.IsPhysical(result) ? "physical" : "";
        var recorded = channel == "email" ? TerritoryStore.EmailAddress(contact.Email) : "";
        store.Save(contact, new(DateTimeOffset.UtcNow, result, channel, recorded, contact.Note));
        DrawHistory();
        UpdateRestrictions();
        status.Text = "CRM result saved for " + contact.Company.Name + ".";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns a normalised phone number or email address, or throws, in this order: practice mode,
    /// review (email only), an empty value after normalising, then a Do not call or Do not email
    /// block.
    /// </summary>
    string ContactEndpoint(string channel)
    {
        var contact = Current();
        if (example) throw new InvalidOperationException("Calls and email are disabled for fictional companies.");
        if (channel != "phone" && reviewed.IsChecked != true) throw new InvalidOperationException("Review the source, email address and contact checks first.");
        var endpoint = channel == "phone" ? TerritoryStore.DialNumber(phone.Text) : TerritoryStore.EmailAddress(email.Text);
        if (endpoint.Length == 0) throw new ArgumentException("Enter or choose a valid " + (channel == "phone" ? "phone number." : "email address."));
        if (store.Blocked(contact.Company.Number, channel, endpoint))
            throw new InvalidOperationException(channel == "phone" ? "This company or number is marked Do not call."
                : "This company or address is marked Do not email.");
        return endpoint;
    }

    void Log(string result, string channel, string endpoint)
    {
        CaptureDraft();
        // Phone events carry the current entity warning as their note, so the call audit keeps the
        // suspicion; other channels get no note.
        store.Save(Current(), new(DateTimeOffset.UtcNow, result, channel, endpoint,
            channel == "phone" ? TerritoryWeb.EntityWarning(Current().Finding) : ""));
        DrawHistory();
    }

    Task Dial()
    {
        // The attempt is logged before the handoff, so it is recorded even if no calling app
        // opens.
        var phone = ContactEndpoint("phone");
        Log("Call handoff started", "phone", phone);
        // Opens a tel: URI through the shell; a failure is logged too, then turned into a message
        // about the default Tel app.
        try { Process.Start(new ProcessStartInfo("tel:" + phone) { UseShellExecute = true }); }
        catch { Log("Calling app did not open", "phone", phone); throw new InvalidOperationException("Windows could not open a calling app for " + phone + ". Check the default Tel app."); }
        Log("Opened calling app", "phone", phone);
        status.Text = "Calling app opened for " + phone + ". Record the result after the call.";
        return Task.CompletedTask;
    }

    Task Compose()
    {
        var address = ContactEndpoint("email");
        var contact = Current();
        // The composer gets the entity warning, a check run for each address, and a callback that
        // records every receipt in the contact's history.
        BusinessEmailWindow composer = new(this, profile, contact.Company.Number, address,
            TerritoryWeb.EntityWarning(contact.Finding), (value, sending) =>
            {
                // The check repeats practice-mode and block rules for the address as edited in the
                // composer.
                if (example) throw new InvalidOperationException("Email is disabled for fictional companies.");
                if (store.Blocked(contact.Company.Number, "email", value)) throw new InvalidOperationException("This company or address is marked Do not email.");
                if (sending)
                {
                    // Before sending, refuses a retry when the last email event for this address,
                    // ignoring case, is a started submission with no recorded result.
                    var last = contact.History.LastOrDefault(item => item.Channel == "email" && item.Endpoint.Equals(value, StringComparison.OrdinalIgnoreCase));
                    if (last?.Outcome == "Email submission started")
                        throw new InvalidOperationException("Previous submission may have been sent. Check your mailbox and record its result in CRM before retrying.");
                }
            }, receipt =>
            {
                CaptureDraft();
                store.Save(contact, new(DateTimeOffset.UtcNow, receipt.Action, "email", receipt.Recipient, receipt.Subject));
                DrawHistory();
                status.Text = receipt.Action + " for " + receipt.Recipient + ". Recipient delivery is unconfirmed.";
            });
        composer.ShowDialog();
        return Task.CompletedTask;
    }

    Task Export()
    {
        return ExportResults(false);
    }

    Task ExportAll()
    {
        return ExportResults(true);
    }

    Task ExportPhysical()
    {
        // Writes the physical job list to the chosen CSV in the background and reports the job
        // count.
        var dialog = new SaveFileDialog
        {
            Filter = "Card, leaflet and post CSV|*.csv",
            FileName = "Card leaflet and post list.csv"
        };
        return dialog.ShowDialog(this) != true ? Task.CompletedTask : WithWork(async token =>
        {
            var count = await Task.Run(() => store.ExportPhysical(dialog.FileName), token);
            status.Text = $"Exported {count:N0} card, leaflet or post jobs to {dialog.FileName}.";
        });
    }

    Task ExportResults(bool all)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "CRM interchange JSON|*.json|Universal contact CSV|*.csv",
            FileName = all ? "All company contact results.json" : "Territory contact results.json"
        };
        // The draft is saved before the dialog, so the export includes the current company's
        // unsaved edits even if the dialog is cancelled.
        SaveDraft();
        return dialog.ShowDialog(this) != true ? Task.CompletedTask : WithWork(async token =>
        {
            // A territory export keeps only this window's company numbers, ignoring case; a null
            // set exports every saved company.
            var include = all ? null : rows.Select(company => company.Number).ToHashSet(StringComparer.OrdinalIgnoreCase);
            await Task.Run(() => store.Export(dialog.FileName, include), token);
            status.Text = "CRM results exported to " + dialog.FileName;
        });
    }
}
