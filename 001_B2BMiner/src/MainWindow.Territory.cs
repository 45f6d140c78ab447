/*
 * Builds the territory-research side of the main window: a modal SIC code lookup that writes an OR
 * expression into the SIC filter, date and address-count helpers, and several ways to open
 * research for a map area, a map point, a map cluster or saved contacts. Every research path ends
 * in OpenTerritory, which rejects empty lists and keeps at most one TerritoryWindow open through
 * the territoryWindow field; that field is cleared again when the window closes. VerifyTerritoryUi
 * drives the real controls end to end by raising button clicks. It writes a pass or fail text file
 * into the profile folder and shuts the application down with exit code 0 or 1.
 */
namespace B2BMiner;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.IO.Compression;
using System.Windows.Media;

public sealed partial class MainWindow : System.Windows.Window
{
    private void ChooseSic()
    {
        // Does nothing while busy is set, so the lookup cannot change the SIC filter
        // mid-operation.
        if (this.busy) return;
        // The catalogue is read again on every call, so ticks live only in these objects for the
        // life of this dialog.
        var codes = SicCatalogue.Read();
        // Pre-ticks each code that already appears in the filter as a whole number; the
        // lookarounds reject a neighbouring digit, so with text "62012 OR 7" code 62012 is ticked
        // but 6201 is not.
        foreach (var code in codes)
            code.Selected = System.Text.RegularExpressions.Regex.IsMatch(this.sic.Text,
                "(?<!\\d)" + code.Code + "(?!\\d)");
        var window = SharedDesktop.ReviewInteraction.Window(this, "Look up SIC codes — company activities",
            830, 680);
        var root = new DockPanel { Margin = new(12) };
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap,
            Margin = new(4), Text = "Search by code or activity (for example printing, construction or accounting). Tick one or more codes. Companies may have up to four recorded activities." });
        // Typing here re-runs ApplyFilter through the TextChanged handler attached further down.
        var find = Input(440); Field(top, "Code or activity words", find, "Search all 731 Companies House condensed SIC descriptions, offline.");
        var shown = new System.Windows.Controls.TextBlock { Margin = new(4) };
        top.Children.Add(shown);
        var chosen = new System.Windows.Controls.TextBlock { Margin = new(4), TextWrapping = TextWrapping.Wrap };
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        bottom.Children.Add(chosen);
        // Read-only; ApplyPreview fills it with the text that Add as alternatives would produce.
        var preview = Input(690); preview.IsReadOnly = true;
        Field(bottom, "Expression to use (any ticked code)", preview,
            "Codes are joined with OR. Unticked existing text is replaced only when you choose Use selected codes.");
        var buttons = new System.Windows.Controls.WrapPanel(); bottom.Children.Add(buttons);
        Btn(buttons, "Use selected codes", () =>
        {
            // Replaces the whole expression with the ticked codes in catalogue order; with nothing
            // ticked it throws before touching the filter or closing the window.
            var selected = System.Linq.Enumerable.Where(codes, c => c.Selected).Select(c => c.Code).ToArray();
            if (selected.Length == 0) throw new System.ArgumentException("Tick at least one SIC code.");
            this.sic.Text = string.Join(" OR ", selected);
            window.Close();
        }, "Replace the SIC filter with the ticked codes; Find / refresh applies it.");
        Btn(buttons, "Add as alternatives", () =>
        {
            // Drops ticked codes whose text already occurs anywhere in the expression (ordinal
            // substring test), then puts the trimmed existing text first and drops it if empty:
            // existing "62012" with 62012 and 18129 ticked gives "62012 OR 18129".
            var selected = System.Linq.Enumerable.Where(codes, c => c.Selected).Select(c => c.Code)
                .Where(c => !this.sic.Text.Contains(c, StringComparison.Ordinal)).ToArray();
            if (selected.Length == 0) throw new System.ArgumentException("Tick at least one SIC code not already in the expression.");
            this.sic.Text = string.Join(" OR ", System.Linq.Enumerable.Prepend(selected, this.sic.Text.Trim())
                .Where(part => part.Length > 0));
            window.Close();
        }, "Preserve the current expression and add ticked codes with OR.");
        Btn(buttons, "Cancel", window.Close, "Leave the search unchanged.");
        bottom.Children.Add(new System.Windows.Controls.TextBlock { Margin = new(4), TextWrapping = TextWrapping.Wrap, FontSize = 11, Text = "Official Companies House condensed SIC list · 731 codes · bundled 28 October 2026. Legal activity codes do not prove that a company is trading." });

        // With row virtualization and recycled containers only visible rows get row controls, so
        // ticks must live in the SicCode objects through the two-way binding and not in the rows.
        var grid = new System.Windows.Controls.DataGrid { AutoGenerateColumns = false, CanUserAddRows = false,
            EnableRowVirtualization = true, EnableColumnVirtualization = true,
            SelectionMode = DataGridSelectionMode.Single };
        VirtualizingPanel.SetVirtualizationMode(grid, VirtualizationMode.Recycling);
        // PropertyChanged as the trigger pushes a tick into Selected at once, which fires the
        // per-code handler below and refreshes the preview without leaving the cell.
        grid.Columns.Add(new System.Windows.Controls.DataGridCheckBoxColumn { Header = "Use", Width = 50,
            Binding = new System.Windows.Data.Binding("Selected") { Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
        grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "SIC",
            Binding = new System.Windows.Data.Binding("Code"), IsReadOnly = true, Width = 85 });
        grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Activity",
            Binding = new System.Windows.Data.Binding("Description"), IsReadOnly = true,
            Width = new(1, DataGridLengthUnitType.Star) });
        root.Children.Add(grid);

        // Recomputes the shown count, the ticked list and the preview from codes; it runs after
        // each filter change, each single tick and each bulk button.
        void ApplyPreview()
        {
            // grid.Items.Count is the filtered count because ApplyFilter materialises its results
            // into a list.
            var n = grid.Items.Count;
            shown.Text = "Showing " + n.ToString("N0") + " of " + codes.Count.ToString("N0") + " official SIC codes and condensed activities. Every result is selectable.";
            var selected = System.Linq.Enumerable.Where(codes, c => c.Selected)
                .ToArray();
            // At most 35 codes are listed, in catalogue order rather than grid order; with 40
            // ticked the first 35 appear followed by ", …".
            chosen.Text = selected.Length == 0 ? "No codes ticked." :
                string.Join(", ", selected.Take(35).Select(c => c.Code))
                + (selected.Length > 35 ? ", …" : "");
            // The preview puts " OR " between the existing text and the ticked codes not already in
            // it only when both are non-empty, as Add as alternatives does.
            var added = selected.Select(c => c.Code).Where(c => !this.sic.Text.Contains(c, StringComparison.Ordinal)).ToArray();
            preview.Text = this.sic.Text.Trim()
                + (this.sic.Text.Trim().Length > 0 && System.Linq.Enumerable.Any(added) ? " OR " : "")
                + string.Join(" OR ", added);
        }
        // An empty search shows every code; otherwise a code is kept when the search text is a
        // case-insensitive substring of its code or description, and the result is sorted by code
        // with ordinal comparison.
        void ApplyFilter()
        {
            var text = find.Text.Trim();
            grid.ItemsSource = System.Linq.Enumerable.Where(codes, c => text.Length == 0
                    || c.Code.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || c.Description.Contains(text, StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c.Code, StringComparer.Ordinal).ToList();
            ApplyPreview();
        }
        // One handler per code, reacting only to Selected, so ticks made in the grid or by the
        // bulk buttons all reach the preview.
        foreach (var code in codes) code.PropertyChanged +=
            (_, e) => { if (e.PropertyName == nameof(SicCode.Selected)) ApplyPreview(); };
        find.TextChanged += (_, _) => ApplyFilter();
        var row = new System.Windows.Controls.WrapPanel(); top.Children.Add(row);
        // Ticks only the rows in the current filtered results; the items are copied to a list
        // before any Selected value is changed.
        Btn(row, "Tick shown", () => { foreach (var code in grid.Items.OfType<SicCode>().ToList()) code.Selected = true; ApplyPreview(); }, "Tick all codes in the current lookup results.");
        // Clears ticks on every code, including codes hidden by the current search.
        Btn(row, "Clear ticks", () => { foreach (var code in codes) code.Selected = false; ApplyPreview(); }, "Clear lookup selections; does not edit your search until applied.");
        // Fills the grid and texts before ShowDialog, which blocks until one of the buttons or the
        // title bar closes the window.
        ApplyFilter();
        ApplyPreview();

        window.Content = root;
        window.ShowDialog();
    }

    /// <summary>
    /// An empty string in either box removes that incorporation-date limit, as the Any date preset
    /// does.
    /// </summary>
    private void SetDateRange(string first, string last)
    {
        this.from.Text = first; this.to.Text = last;
    }

    private System.Windows.FrameworkElement DatePresets()
    {
        var strip = new System.Windows.Controls.WrapPanel();
        Btn(strip, "Any date", () => SetDateRange("", ""), "Remove both incorporation-date limits.");
        // Dates are taken when the button is clicked, not when the strip is built, and are written
        // as invariant yyyy-MM-dd so the text does not depend on the user's culture.
        Btn(strip, 
            "Last 12 months", () => SetDateRange(System.DateTime.Today.AddYears(-1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                System.DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
            "Set an inclusive incorporation range ending today. Results still come from the installed dated snapshot.");
        return strip;
    }

    /// <summary>
    /// Places the addressLimit text box beside up and down RepeatButtons, which keep firing Click
    /// while held down.
    /// </summary>
    private System.Windows.FrameworkElement AddressSpinner()
    {
        var row = new System.Windows.Controls.WrapPanel(); row.Children.Add(this.addressLimit);
        var stack = new System.Windows.Controls.StackPanel();
        foreach (var step in new[] { 1, -1 })
        {
            var button = new System.Windows.Controls.Primitives.RepeatButton
            {
                Content = step > 0 ? "▲" : "▼", Padding = new(6, 0, 6, 0),
                ToolTip = step > 0 ? "Increase maximum companies at address"
                    : "Decrease maximum; zero means no exclusion"
            };
            // Safe wraps each click, so the ArgumentException for bad input is routed there
            // instead of escaping the event handler.
            button.Click += (_, _) => Safe(() =>
            {
                // Non-numeric or negative text is refused rather than changed, so the user's entry
                // is left for correction.
                if (!int.TryParse(this.addressLimit.Text, out var current) || current < 0)
                    throw new System.ArgumentException("Enter a non-negative whole address count.");
                // Adding in long before clamping avoids int overflow: int.MaxValue plus one stays
                // int.MaxValue, and zero minus one stays zero.
                this.addressLimit.Text = Math.Clamp((long)current + step, 0, int.MaxValue).ToString();
            });
            stack.Children.Add(button);
        }
        row.Children.Add(stack); return row;
    }

    /// <summary>
    /// Precondition: rows must not be empty. The scope text is shown in the research window to say
    /// how the list was chosen.
    /// </summary>
    private void OpenTerritory(System.Windows.Window owner, string name,
        IReadOnlyList<Company> rows, string scope = "")
    {
        if (rows.Count == 0)
            throw new System.ArgumentException("This selection has no companies. Run Find / refresh after checking the area and filters.");
        // While a research window is visible, it is brought forward and the new rows are
        // discarded, keeping one research window at a time.
        if (this.territoryWindow?.IsVisible == true)
        {
            this.territoryWindow.Activate();
            Tell("Close the open research form before opening another territory.");
            return;
        }
        // Research is flagged as an example when the project has an example index or any row's
        // position source starts with "Synthetic ".
        // Saved research always reads the real store, even while an example project is open.
        var example = name != "Saved research and CRM" && (this.project.ExampleIndex.HasValue || rows.Any(r =>
            r.PositionSource.StartsWith("Synthetic ", StringComparison.OrdinalIgnoreCase)));
        // The Closed handler clears the field, which is what lets the next call open a new window;
        // Show is modeless, so this method returns straight away.
        this.territoryWindow = new TerritoryWindow(owner, this.profile, name, rows, scope, example);
        this.territoryWindow.Closed += (_, _) => this.territoryWindow = null;
        this.territoryWindow.Show();
    }

    private void ResearchSelectedArea()
    {
        // Requires an Area selected in the areas list; the throw tells the user how to choose one.
        if (this.areas.SelectedItem is not Area area)
            throw new System.ArgumentException("Select a saved area on the left or click it on the map.");
        Run(() => ResearchArea(area));
    }

    /// <summary>
    /// Capture and ScopeRetainedRows run first, so the ResultsNeedRefresh check below sees the
    /// current criteria before any research is opened.
    /// </summary>
    private async System.Threading.Tasks.Task ResearchArea(Area area)
    {
        Capture();
        ScopeRetainedRows();
        if (this.project.ResultsNeedRefresh)
            throw new System.InvalidOperationException("Click Find / refresh to apply the current criteria and area before opening research.");
        var selection = this.project.Data;
        var shape = Files.Clone(area);
        IReadOnlyList<Company> source;
        // When the retained results were cut off by the limit and still match the current snapshot
        // date, the criteria are narrowed to this one area and queried again on a worker thread,
        // so companies dropped by the main limit can still appear.
        if (selection.Truncated && this.db.Current?.Date == selection.Snapshot)
        {
            Tell("Finding all available companies for " + shape.Name + "…");
            var criteria = Files.Clone(this.project.DataSearch);
            criteria.Areas = [shape];
            var limit = Limit;
            // The same work token cancels both the query and the task.
            selection = await System.Threading.Tasks.Task.Run(() => this.db.Query(criteria, limit,
                this.work!.Token), this.work!.Token);
            source = selection.Rows;
        }
        else source = await System.Threading.Tasks.Task.Run(() =>
            CompaniesInArea(selection.Rows, shape), this.work!.Token);
        var scope = selection.Truncated
            ? $"{source.Count:N0} available within the current retention limit."
            : "All located companies in this shape matching the applied filters.";
        // Profile matches without a mapped position are counted but cannot be placed in any shape,
        // so the scope text reports them separately.
        if (selection.Unlocated > 0) scope += " " + selection.Unlocated.ToString("N0") + " profile matches lack a mapped position.";
        OpenTerritory(this, shape.Label, source, scope);
        Tell($"Opened {source.Count:N0} companies for {shape.Name}.");
    }

    /// <summary>
    /// Converts the clicked point to a latitude and longitude and finds every saved area that
    /// contains it.
    /// </summary>
    private void ResearchMapPoint(System.Windows.Point point)
    {
        var location = Location(point);
        void Research(Area area) => Run(() => ResearchArea(area));
        var areas = this.project.Search.Areas.Where(a => a.Contains(location.Lat, location.Lon)).ToArray();
        // A click outside every area does nothing, one area opens directly, and overlapping areas
        // get a menu at the mouse pointer with one entry per area.
        if (areas.Length == 0) return;
        if (areas.Length == 1) { Research(areas[0]); return; }
        var menu = new System.Windows.Controls.ContextMenu
            { PlacementTarget = this.map, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        foreach (var item in areas)
            Context(menu, "Research " + item.Label, () => Research(item));
        menu.IsOpen = true;
    }

    // The cluster window's frozen list opens at once, so the research window exists when the
    // click returns.
    private void ResearchCluster(System.Windows.Window owner, List<Company> snapshot,
        DateTimeOffset captured, string sourceDate) =>
        OpenTerritory(owner, "Map cluster", snapshot,
            $"{snapshot.Count:N0} companies at this map cluster, listed {captured:dd MMM yyyy HH:mm} from the {sourceDate} snapshot.");

    /// <summary>
    /// Reads saved contacts from the profile's TerritoryStore; an empty store makes OpenTerritory
    /// throw.
    /// </summary>
    private void OpenSavedContactResearch()
    {
        var contacts = new TerritoryStore(this.profile).Contacts();
        // This exact name keeps the example flag off in OpenTerritory.
        OpenTerritory(this, "Saved research and CRM",
            contacts.Select(row => row.Company).ToArray(),
            "Saved companies across your territories.");
    }

    /// <summary>
    /// Self-test: any failed check throws, and the catch writes the exception text to the profile
    /// folder and exits with code 1.
    /// </summary>
    private async System.Threading.Tasks.Task VerifyTerritoryUi()
    {
        try
        {
            SetCurrentValue(WidthProperty, 1200d);
            this.background.SelectedIndex = 2;
            await Run(() => Example(0));
            // Picks the example area holding the most companies, so the research window has a
            // non-empty list to compare against.
            var selected = this.project.Search.Areas.OrderByDescending(area =>
                CompaniesInArea(this.project.Data.Rows, area).Count).First();
            var selectedRows = CompaniesInArea(this.project.Data.Rows, selected);
            if (selectedRows.Count == 0) throw new System.Exception("The example must have an area containing companies.");
            this.areas.SelectedItem = selected;
            // Finds the button by its exact caption in the visual tree and raises Click on it;
            // Single throws when zero or several buttons match, which fails the test.
            System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<System.Windows.Controls.Button>(Visuals((System.Windows.DependencyObject)Content)),
                    b => Equals(b.Content, "Research selected area…"))
                .RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // ResearchArea runs through Run, so the window appears later; this polls up to 80
            // times 25 ms, about two seconds.
            for (var attempt = 0; attempt < 80 && this.territoryWindow is null; attempt++)
                await System.Threading.Tasks.Task.Delay(25);
            // SequenceEqual compares company numbers in order, so both the set and the ordering
            // must match the in-memory area result.
            if (this.territoryWindow is null || !this.territoryWindow.IsVisible ||
                !System.Linq.Enumerable.Cast<Company>(FindGrid(this.territoryWindow, "Companies in territory").Items)
                    .Select(c => c.Number)
                    .SequenceEqual(selectedRows.Select(c => c.Number)))
                throw new System.Exception("Research selected area did not show the exact company list.");
            this.territoryWindow.Close();
            // Opens a cluster of the first five companies and then uses its own button, checking
            // that all of them, or fewer if the area holds fewer, reach a new research window.
            ShowCluster(selectedRows.Take(5).ToList());
            var cluster = System.Linq.Enumerable.Single(System.Linq.Enumerable.Cast<System.Windows.Window>(OwnedWindows),
                w => w.Title == "Companies at this map cluster");
            System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<System.Windows.Controls.Button>(Visuals((System.Windows.DependencyObject)cluster.Content)),
                    b => Equals(b.Content, "Research all companies…"))
                .RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            if (this.territoryWindow is null ||
                FindGrid(this.territoryWindow, "Companies in territory").Items.Count != Math.Min(5, selectedRows.Count))
                throw new System.Exception("Cluster action did not transfer all cluster companies.");
            var territory = this.territoryWindow;
            // UpdateLayout first, because Visuals only walks the live visual tree and unrealised
            // controls would not be found.
            territory.UpdateLayout();
            var engineChecks = System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.OfType<System.Windows.Controls.CheckBox>(Visuals((System.Windows.DependencyObject)territory.Content)),
                    b => b.Content is string name && System.Linq.Enumerable.Contains(TerritoryWeb.Engines, name))
                .ToArray();
            // Expects exactly five engine check boxes with only Brave ticked; Google is then
            // ticked so saving of engine choices can be checked after the window closes.
            if (engineChecks.Length != 5 || engineChecks.Count(b => b.IsChecked == true) != 1 ||
                !engineChecks.Any(b => Equals(b.Content, "Brave") && b.IsChecked == true))
                throw new System.Exception("Native engine selection did not default to Brave only.");
            System.Linq.Enumerable.Single(engineChecks, b => Equals(b.Content, "Google")).IsChecked = true;
            // Because the research is flagged as an example, contacts go to this practice store
            // under Examples rather than the real store.
            var practiceStore = new TerritoryStore(System.IO.Path.Combine(this.profile, "Examples", "TerritoryPractice"));
            var tabs = System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<System.Windows.Controls.TabControl>(Visuals((System.Windows.DependencyObject)territory.Content)));
            tabs.SelectedIndex = 1;
            // A page carrying an error message must create no contact and switch the tabs back to
            // the first tab.
            await territory.DisplaySearchResults(new TerritorySearchPage("An unreadable destination",
                [new TerritorySearchHit("https://companystack.co.uk/company/" + selectedRows[0].Number,
                    selectedRows[0].Name, "Registry listing", "")], false, 1, "", false));
            if (practiceStore.Contacts().Count != 0 || tabs.SelectedIndex != 0)
                throw new System.Exception("Unreadable search should return to findings without creating a physical-contact task.");
            await territory.DisplaySearchResults(new TerritorySearchPage("",
                [new TerritorySearchHit("https://other-fixture.example/", selectedRows[0].Name,
                    "Published contact", "Brave")], false, 0, "", false));
            tabs.SelectedIndex = 1;
            // A site picked in the browser must appear first, selected, marked "Selected in
            // browser", alongside the one earlier hit.
            await territory.PickBrowserSite(new("https://www.browser-picked.example/"),
                "Chosen in browser", "Brave");
            territory.UpdateLayout();
            var existing = FindGrid(territory, "Possible websites and social profiles");
            if (tabs.SelectedIndex != 0 || existing.Items.Count != 2 || existing.SelectedIndex != 0 ||
                (existing.Items[0] as TerritoryCandidate)?.Match != "Selected in browser")
                throw new System.Exception("The browser choice was not selected at the top of Findings and CRM.");
            // Do not use must remove the candidate at once and save its host to the blocked list,
            // still without creating a contact.
            System.Linq.Enumerable.Single(
                    System.Linq.Enumerable.OfType<System.Windows.Controls.Button>(Visuals((System.Windows.DependencyObject)territory.Content)),
                    b => Equals(b.Content, "Do not use"))
                .RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            if (existing.Items.Count != 1 || !new TerritorySearchSettings(this.profile).Blocked.Contains("browser-picked.example") ||
                practiceStore.Contacts().Count != 0)
                throw new System.Exception("Do not use did not immediately remove and save the highlighted site.");
            // Results holding only a registry listing must create one contact whose outcome asks
            // for a card, leaflet or post, sourced from the registered office.
            await territory.DisplaySearchResults(new TerritorySearchPage("",
                [new TerritorySearchHit("https://companystack.co.uk/company/" + selectedRows[0].Number,
                    selectedRows[0].Name, "Registry listing", "")], false, 0, "", false));
            var registryOnly = System.Linq.Enumerable.Single(new TerritoryStore(System.IO.Path.Combine(this.profile, "Examples", "TerritoryPractice")).Contacts());
            if (registryOnly.Outcome != "Card, leaflet or post needed" ||
                registryOnly.PhysicalAddressSource != "Companies House registered office")
                throw new System.Exception("Registry-only results did not create a physical-contact task.");
            // The Outcome combo box and address box are found by automation name, not caption,
            // then saved through the form's own button.
            System.Linq.Enumerable.Single(
                    System.Linq.Enumerable.OfType<System.Windows.Controls.ComboBox>(Visuals((System.Windows.DependencyObject)territory.Content))
                        .ToArray(),
                    c => System.Windows.Automation.AutomationProperties.GetName(c) == "Outcome")
                .SelectedItem = "Post a card or leaflet";
            System.Linq.Enumerable.Single(
                    System.Linq.Enumerable.OfType<System.Windows.Controls.Button>(Visuals((System.Windows.DependencyObject)territory.Content)),
                    b => Equals(b.Content, "Save result")).RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            var postal = System.Linq.Enumerable.Single(new TerritoryStore(System.IO.Path.Combine(this.profile, "Examples", "TerritoryPractice")).Contacts());
            if (postal.Outcome != "Post a card or leaflet" ||
                postal.PhysicalAddressSource != "Companies House registered office" ||
                postal.PhysicalAddress.Length == 0)
                throw new System.Exception("Postal outcome or labelled registered-office address was not saved from the native form.");
            System.Linq.Enumerable.Single(
                    System.Linq.Enumerable.OfType<System.Windows.Controls.TextBox>(Visuals((System.Windows.DependencyObject)territory.Content)),
                    b => System.Windows.Automation.AutomationProperties.GetName(b) == "Address for card, leaflet or post")
                .BringIntoView();
            // The short delay and UpdateLayout let BringIntoView scroll before the window is
            // rendered to a PNG at 96 DPI and its actual size.
            await System.Threading.Tasks.Task.Delay(140);
            territory.UpdateLayout();
            var figure = new RenderTargetBitmap((int)territory.ActualWidth, (int)territory.ActualHeight, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            figure.Render(territory);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(figure));
            using (var stream = System.IO.File.Create(System.IO.Path.Combine(this.profile,
                "territory-window.png"))) encoder.Save(stream);
            territory.Close();
            // Closing the window is what the test relies on to persist the engine choices, read
            // back here as Brave then Google.
            if (!System.Linq.Enumerable.SequenceEqual(new TerritorySearchSettings(this.profile).Engines,
                    new[] { "Brave", "Google" }))
                throw new System.Exception("The native window did not save the two selected engines.");
            cluster.Close();
            // A separate profile subfolder holds the browser-selection fixture, and the finally
            // block closes it even when its check throws.
            var liveBrowserFixture = new TerritoryWindow(this, System.IO.Path.Combine(this.profile,
                "site-pick-fixture"), "Browser selection fixture",
                [new Company { Number = "15399081", Name = "BROOKLYN SMASH BURGERS LIMITED",
                    Postcode = "WF10 3HQ" }], "", false);
            liveBrowserFixture.Show();
            try { await liveBrowserFixture.VerifyBrowserSelection(); }
            finally { liveBrowserFixture.Close(); }
            System.IO.File.WriteAllText(System.IO.Path.Combine(this.profile, "territory-ui-pass.txt"),
                "Native handoff, engine choices, ending on Findings and CRM, WebView2 click through a local redirect fixture, one-click exclusion, postal fallback and Read contacts from this page with a rendered phone, hidden-number exclusion and unreviewed persistence passed.");
            System.Windows.Application.Current?.Shutdown(0);
        }
        catch (System.Exception error)
        {
            System.IO.File.WriteAllText(System.IO.Path.Combine(this.profile, "territory-ui-fail.txt"), error.ToString());
            System.Windows.Application.Current?.Shutdown(1);
        }
    }

    /// <summary>
    /// Yields root and then each descendant depth first, lazily, by recursion through
    /// VisualTreeHelper; logical content that has no visuals yet is not visited.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Windows.DependencyObject> Visuals(
        System.Windows.DependencyObject root)
    {
        yield return root;
        for (int i = 0, n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
             i < n; i++)
            foreach (var child in Visuals(System.Windows.Media.VisualTreeHelper.GetChild(root, i)))
                yield return child;
    }
}
