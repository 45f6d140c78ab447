/*
 * Builds the main window entirely in code and holds the window-wide state that the other
 * MainWindow parts share: search criteria controls, map view state, undo/redo histories, timers
 * and the results grid. The constructor stacks a header, a menu bar, a toolbar, a data-age strip
 * and a progress bar at the top. It docks a notice line at the bottom and fills the rest with a
 * grid: a scrolling criteria sidebar, a splitter, and a results pane that splits into the map
 * above and the company table below. App.Rolling chooses between rolling-feed commands and
 * monthly-snapshot commands in both the menus and the toolbar. Saved view preferences load only
 * after the map and combo boxes exist. Timers start next, and Startup runs once the window has
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

namespace B2BMiner;

public sealed partial class MainWindow : Window
{
    readonly Dictionary<string, (string Signature, object Result)> receipts = new Dictionary<string, (string Signature, object Result)>();
    string updateError = "";
    string checkedAt = "";
    /// <summary>
    /// Replaced by EmptyProject() in the constructor, so this initial instance is never used as the
    /// open research.
    /// </summary>
    Project project = new Project();
    string path = "";
    /// <summary>
    /// The constructor adds exactly two entries: the criteria sidebar and the toolbar above the
    /// map.
    /// </summary>
    List<UIElement> guardedPanels = new List<UIElement>();
    /// <summary>
    /// Undo and redo are separate ProjectHistory instances.
    /// </summary>
    ProjectHistory undo = new ProjectHistory();
    ProjectHistory redo = new ProjectHistory();
    /// <summary>
    /// Columns are defined by hand in the constructor, so AutoGenerateColumns is off. Extended
    /// selection lets several rows be highlighted at once for the copy, mark and add-to-round
    /// actions.
    /// </summary>
    DataGrid results = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, EnableRowVirtualization = true, SelectionMode = DataGridSelectionMode.Extended };
    TextBox words = Input(210);
    TextBox sic = Input(190);
    /// <summary>
    /// Set to "0" in the constructor before its field is built; the tooltip treats 0 as no
    /// address-count exclusion.
    /// </summary>
    TextBox addressLimit = Input(55);
    TextBox location = Input(130);
    /// <summary>
    /// Starts at "20". It is shared two-way with the map toolbar's radius box, so both boxes always
    /// show the same text.
    /// </summary>
    TextBox radius = Input(75);
    TextBox areaName = Input(170);
    TextBox notes = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 85, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(4) };
    DateField from = new DateField();
    DateField to = new DateField();
    /// <summary>
    /// The first entry, "Active", is what a fresh combo shows only once something selects it; the
    /// list itself has no default selection here.
    /// </summary>
    ComboBox status = Choice(new[] { "Active", "Any", "Active - Proposal to Strike off", "Liquidation", "Administration", "Voluntary Arrangement", "Dissolved" }, 190);
    /// <summary>
    /// Checked at construction, so every new window starts with automatic postcode lookup enabled,
    /// as the tooltip states.
    /// </summary>
    CheckBox autoPositions = new CheckBox { Content = "Load missing postcodes automatically", IsChecked = true, Margin = new Thickness(4,6,4,6), ToolTip = "Find can contact postcode services to complete the selected geography. Untick for local searches using cached positions only; unlocated candidates remain explicit. Session choice; starts enabled when the program reopens." };
    /// <summary>
    /// The map toolbar builds a second combo with the identical strings and binds its SelectedItem
    /// two-way to this one. The binding matches items by string value, so both lists must keep
    /// exactly the same entries, or a choice in one will not show in the other.
    /// </summary>
    ComboBox drawMode = Choice(new[] { "Pan", "Circle", "Rectangle", "Square", "Oval", "Move selected" }, 140);
    /// <summary>
    /// The saved "Map background" preference reads and writes this index in the range 0 to 2, which
    /// matches the three entries.
    /// </summary>
    ComboBox background = Choice(new[] { "Street", "Topographical", "Local coordinate grid" }, 155);
    /// <summary>
    /// Persisted as the "Pin appearance" preference with the same 0 to 2 index range, one value per
    /// entry.
    /// </summary>
    ComboBox pinMode = Choice(new[] { "Status pins", "Address-use pins", "Research-role pins" }, 145);
    ListBox areas = new ListBox { DisplayMemberPath = "Label", MinHeight = 100, MaxHeight = 140, Margin = new Thickness(4) };
    TextBlock notice = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12,5,12,5) };
    TextBlock dataAge = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12,6,12,6) };
    TextBlock counts = new TextBlock { Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap };
    TextBlock details = new TextBlock { Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap };
    TextBlock title = new TextBlock { FontSize = 23, Foreground = Brushes.White };
    TextBlock mapInfo = new TextBlock { Margin = new Thickness(5), TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    ProgressBar progress = new ProgressBar { Height = 7, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Ticks hourly into AgeTick; it is started near the end of the constructor.
    /// </summary>
    DispatcherTimer clock = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
    /// <summary>
    /// Writes unsaved research to the recovery file every 30 seconds.
    /// </summary>
    DispatcherTimer recovery = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
    string lastRequest = "No client request received this session.";
    MenuItem aiSwitch = new MenuItem { Header = "Enable AI automation", IsCheckable = true };
    List<SelectedMapGroup> selectedMapGroups = new List<SelectedMapGroup>();
    TextBlock selectedClustersText = new TextBlock { Margin = new Thickness(6), VerticalAlignment = VerticalAlignment.Center };
    List<Button> clusterSelectionButtons = new List<Button>();
    string selectedMapProject = "";
    /// <summary>
    /// ClipToBounds keeps anything drawn outside the canvas area from painting over the
    /// neighbouring panes.
    /// </summary>
    Canvas map = new Canvas { Background = new SolidColorBrush(Color.FromRgb(232,239,236)), ClipToBounds = true, MinHeight = 180 };
    /// <summary>
    /// Held in the coordinates World returns. The saved "Map centre X/Y" preferences accept each
    /// axis from 0 to 256.
    /// </summary>
    Point centre = World(53.45, -1.4);
    /// <summary>
    /// The saved "Zoom" preference accepts 3 to 17 and rounds to a whole level; 9 applies until a
    /// saved value loads.
    /// </summary>
    int zoom = 9;
    /// <summary>
    /// Runs at Background dispatcher priority, so its ticks wait behind input and layout work.
    /// </summary>
    DispatcherTimer drawDelay = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(40) };
    /// <summary>
    /// Starts as an empty array rather than null, so code reading it before the first search sees
    /// zero points.
    /// </summary>
    MapPoint[] mapPoints = Array.Empty<MapPoint>();
    DispatcherTimer tileDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Each slot pairs an Image element with the zoom and X/Y tile indices it was created for.
    /// </summary>
    List<(Image Image, int Zoom, int X, int Y)> tileSlots = new List<(Image Image, int Zoom, int X, int Y)>();
    /// <summary>
    /// Started only in rolling mode and only outside verification mode.
    /// </summary>
    DispatcherTimer rollingClock = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
    string rollingStatus = "Waiting for the local Companies House feed.";
    string rollingRevision = "";
    string rollingCollectorNotice = "";

    /// <summary>
    /// profile is the per-user root folder; the database lives in its Data subfolder and desktop
    /// settings in its Desktop subfolder. verify switches Startup to verification only, skips the
    /// rolling timer and skips the delayed update and disk checks.
    /// </summary>
    public MainWindow(string profile, bool verify = false)
    {
	        // Stored before the Database is created and reused later for the settings path and
	        // Startup.
	        this.profile = profile;
	        // realDb keeps the instance created here.
	        realDb = db = new Database(Path.Combine(profile, "Data"), App.Rolling);
	        // The window always opens on a fresh empty project; a saved or recovered one replaces
	        // it later.
	        project = EmptyProject();
	        Title = "B2B Contact Miner 0.1.10";
	        Width = 1500; Height = 940; MinWidth = 1080; MinHeight = 700;
        FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
        Background = new SolidColorBrush(Color.FromRgb(242,246,248));
        // AddTop docks each element at the top in call order: header, menu, toolbar, data-age
        // strip, then progress bar.
        var root = new DockPanel(); Content = root;
        void AddTop(UIElement element) { DockPanel.SetDock(element, Dock.Top); root.Children.Add(element); }
	        var header = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(19,48,64)), Margin = new Thickness(0) };
	        var headerStack = new StackPanel { Margin = new Thickness(16,10,16,10) };
	        headerStack.Children.Add(title);
	        headerStack.Children.Add(new TextBlock { Text = "COMPANY DISCOVERY  /  SAVED TERRITORIES  /  RESEARCH HANDOFF", Foreground = Brushes.LightSteelBlue, FontSize = 11, Margin = new Thickness(0,4,0,0) });
	        header.Children.Add(headerStack);
        AddTop(header);
        var menu = new Menu(); AddTop(menu);
        var file = Menu(menu, "File");
        // Run receives each command and its returned task is discarded with _, so the menu click
        // handler returns at once instead of waiting for the operation.
        Item(file, "New research", () => _ = Run(New)); Item(file, "Open saved search + data…", () => _ = Run(Open)); Item(file, "Save search + data", () => _ = Run(() => Save())); Item(file, "Save as…", () => _ = Run(() => Save(true)));
        Item(file, "Saved lists…", SavedLists);
        Item(file, "Export companies…", () => _ = Run(Export)); Item(file, "Export research feed…", () => _ = Run(Feed)); Item(file, "Company-status request…", () => _ = Run(StatusRequest));
        // Only the monthly-snapshot build offers the saved research and CRM window.
        if (!App.Rolling) Item(file, "Saved research and CRM…", OpenSavedContactResearch);
        var edit = Menu(menu, "Edit");
        Item(edit, "Undo", Undo); Item(edit, "Redo", Redo);
        var chMenu = Menu(menu, "Companies House");
        // Rolling mode offers feed refresh and pause/resume. The monthly mode offers update
        // checking, download-and-install and manual import instead.
        if (App.Rolling) { Item(chMenu, "Refresh rolling feed", () => _ = Run(RefreshRolling)); Item(chMenu, "Pause / resume rolling catch-up", ToggleRollingCollection); }
        else { Item(chMenu, "Check for new monthly data", () => _ = Run(CheckUpdates)); Item(chMenu, "Download and install latest…", () => _ = Run(Download)); Item(chMenu, "Import monthly ZIP or CSV…", () => _ = Run(Import)); }
        Item(chMenu, "Import postcode coordinates…", () => _ = Run(ImportCoordinates)); Item(chMenu, "Load postcode centres for drawn areas", () => _ = Run(LoadAreaPostcodes)); Item(chMenu, "Position matching postcodes (up to 1000)", () => _ = Run(Position));
        Item(chMenu, "Open program data folder", OpenDataFolder);
        var examples = Menu(menu, "Examples");
        Item(examples, "Accountant · two circles and an oval", () => _ = Run(() => Example(0))); Item(examples, "Suppliers · rectangle and square", () => _ = Run(() => Example(1)));
        // The language menu is built by the shared desktop library for this window.
        menu.Items.Add(SharedDesktop.DesktopLanguage.Menu(this));
        // Rolling mode gets a developer registration menu; the other mode gets the shared brand
        // menu.
        if (App.Rolling) Item(Menu(menu, "Developer registration"), "Check or activate…", ShowRegistration);
        else menu.Items.Add(SharedRegistration.Brand.Menu(this));
        // Only the non-rolling mode offers AI automation. Each click of the checkable item passes
        // its new IsChecked state to SetAutomation, so unticking it also goes through
        // SetAutomation.
        if (!App.Rolling) { var ai = Menu(menu, "AI automation"); ai.Items.Add(aiSwitch); aiSwitch.ToolTip = "Allow current-user local clients to inspect and edit this open search, using the same Undo and validation. Off revokes access."; aiSwitch.Click += (_, _) => SetAutomation(aiSwitch.IsChecked); Item(ai, "Connection and API…", AiConnection); }
        var help = Menu(menu, "Help");
        Item(help, "Operator guide", () => Guide(App.Rolling ? "ROLLING-HELP.txt" : "HELP.txt")); Item(help, "Developer API & integrations", () => Guide("API.md")); Item(help, "Data sources & licences", OpenLicences); Item(help, "If it only did…", Feedback); Item(help, "About", About);
        // A WrapPanel moves buttons onto a second row when the window is narrower than the
        // toolbar.
        var toolbar = new WrapPanel { Margin = new Thickness(8,5,8,2) }; AddTop(toolbar);
	        Btn(toolbar, "Find / refresh", () => _ = Run(Find), "Apply the current criteria and all shapes; companies inside ANY shape are included once. The sidebar choice controls automatic missing-postcode lookup; turn it off for cached/offline searches.");
	        Btn(toolbar, "Save search + data", () => _ = Run(() => Save()), "Save both editable criteria and the current company data in one .b2bsearch file.");
	        Btn(toolbar, "Open…", () => _ = Run(Open), "Open saved criteria together with their retained results.");
	        if (App.Rolling) Btn(toolbar, "Refresh rolling feed", () => _ = Run(RefreshRolling), "Read the latest saved Companies House events and catch-up records.");
	        else { Btn(toolbar, "Check data updates", () => _ = Run(CheckUpdates), "Read the official monthly download page; keep the installed snapshot until a new one is validated."); Btn(toolbar, "Download latest…", () => _ = Run(Download), "Download the official all-in-one archive to this program's data folder, validate and import it."); }
	        Btn(toolbar, "Load area postcodes", () => _ = Run(LoadAreaPostcodes), "Load official ONS postcode centres for every drawn area, then refresh. Great Britain coverage; separately licensed Northern Ireland data can be imported.");
	        Btn(toolbar, "Position postcodes", () => _ = Run(Position), "Send only matching postcode strings to Postcodes.io in batches. Up to 1000 uncached postcodes per click; no company names sent.");
	        // Leaflet rounds and the road pack exist only in rolling mode.
	        if (App.Rolling) { Btn(toolbar, "UK road data…", RoadPack, "Install or check the separate offline UK road pack for this PC."); Btn(toolbar, "Leaflet round…", CreateLeafletRound, "Build a saved leaflet round from selected companies or map clusters, with optional travel modes and estimated costs."); Btn(toolbar, "Add highlighted to round", AddHighlightedToLeafletRound, "Add highlighted result rows to the leaflet round. Repeated companies are ignored."); }
	        Btn(toolbar, "Export…", () => _ = Run(Export), "Export the retained result rows to CSV or a real Excel XLSX workbook.");
	        Btn(toolbar, "If it only did…", Feedback, "Save feature wishes locally and optionally review an email handoff to programmers.");
	        Btn(toolbar, "Stop", Cancel, "Cancel a download/search/import. A database indexing phase may finish before stopping; previous complete snapshot remains available.");
	        // The data-age text sits inside a tinted Border so the strip spans the window width.
	        var age = new Border { Background = new SolidColorBrush(Color.FromRgb(227,241,236)), Child = dataAge }; AddTop(age);
        // Docked here but collapsed by its initializer until an operation shows it.
        AddTop(progress);
        // The notice is docked at the bottom before the layout grid is added. DockPanel fills
        // remaining space with its last child, so the grid must be the last element added to root.
        DockPanel.SetDock(notice, Dock.Bottom); root.Children.Add(notice);
        var layout = new Grid();
        // Sidebar column starts at 300 pixels. The saved "Sidebar width" preference resizes it
        // within 160 to 700.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        // The star column takes all width left after the 300-pixel sidebar and the 5-pixel
        // splitter.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(layout);

        var sidebar = new StackPanel { Margin = new Thickness(8) };
        guardedPanels.Add(sidebar);
        // The scroll viewer has no column set, so it sits in column 0 with the sidebar inside it.
        layout.Children.Add(new ScrollViewer { Content = sidebar, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(splitter, 1); layout.Children.Add(splitter);
        Label(sidebar, "COMPANY PROFILE");
        Field(sidebar, "Name / previous name", words, "Words, quoted phrases, AND, OR, NOT, minus exclusions and brackets. Example: engineering OR fabrication -holdings.");
        Field(sidebar, "SIC codes / descriptions", sic, "Search all four SIC assignments. Example: 25110 OR metal. Blank includes all activities.");
        Btn(sidebar, "Look up SIC codes…", ChooseSic, "Search official SIC descriptions and tick one or more activity codes, offline.");
        Field(sidebar, "Recorded company status", status, "Active is the legal register status, not proof of trading. Any includes all statuses available in the imported snapshot.");
        Field(sidebar, "Incorporated from", from, "Choose a calendar date or type DD/MM/YYYY. Inclusive; Clear removes the lower limit.");
        Field(sidebar, "Incorporated to", to, "Choose a calendar date or type DD/MM/YYYY. Inclusive; Clear removes the upper limit.");
        sidebar.Children.Add(DatePresets());
        // The text is set before Field is called, so the limit control shows 0 from the start.
        addressLimit.Text = "0"; Field(sidebar, "Maximum companies at address", AddressSpinner(), "0 means no exclusion. Positive values exclude unknown counts and addresses above the limit. Counts cover the selected source.");
        sidebar.Children.Add(autoPositions);
	        Label(sidebar, "SAVED AREA SELECTION");
        sidebar.Children.Add(new TextBlock { Text="Inside ANY shape · no duplicates", Margin=new Thickness(4), Foreground=Brushes.DarkSlateGray });
        Field(sidebar, "Map tool", drawMode, "Choose a shape, press at its centre/corner and drag. Repeat at another location to add another area. Pan moves the view.");
        sidebar.Children.Add(areas);
        Field(sidebar, "Selected area name", areaName, "Name this area, then press Enter or leave the field.");
        var radiusPanel = new WrapPanel(); radiusPanel.Children.Add(radius);
        var spin = new StackPanel();
        // Each foreach iteration has its own delta variable, so the up button's lambda keeps 1 and
        // the down button's keeps -1.
        foreach (var delta in new[] { 1, -1 })
        {
            var button = new RepeatButton { Content = delta > 0 ? "▲" : "▼", Padding = new Thickness(7,0,7,0), ToolTip = delta > 0 ? "Increase radius by one mile" : "Decrease radius by one mile" };
            button.Click += (_, _) => StepRadius(delta); spin.Children.Add(button);
        }
        radiusPanel.Children.Add(spin);
	        Field(sidebar, "Circle radius · miles", radiusPanel, "Type an exact decimal radius and press Enter, or use the number spinner. Applies to the selected circle or the next click-centred circle.");
        // Setting the text here raises no checkpoint because radius is not in the list of boxes
        // wired to CheckpointSetting. Its focus and Enter handlers are attached later.
        radius.Text="20";
        var areaActions = new WrapPanel(); sidebar.Children.Add(areaActions);
        Btn(areaActions, "Remove area", RemoveSelectedArea, "Remove the selected area; Undo restores it."); Btn(areaActions, "Fit areas", FitAreas, "Fit the view around all saved shapes.");
        // Area research is offered only outside rolling mode; per the tooltip, clicking a shape in
        // Pan mode is another route to it.
        if (!App.Rolling) Btn(sidebar, "Research selected area…", ResearchSelectedArea, "Open every available company in this saved shape using the current results. You can also click the shape on the map in Pan mode.");
        Label(sidebar, "LOCATION / RESEARCH");
        Field(sidebar, "Find postcode", location, "Enter a full UK postcode. Lookup is approximate to the postcode centroid and needs internet.");
        Btn(sidebar, "Locate postcode", () => _ = Run(Jump), "Centre the map on this postcode; choose Circle and drag or click to add a radius.");
        Field(sidebar, "Research notes", notes, "Notes are saved with this research project; retained during data refresh.");

        var resultsPane = new Grid(); Grid.SetColumn(resultsPane, 2); layout.Children.Add(resultsPane);
        // Map and table share the height 3:2, with a 5-pixel splitter row between them.
        resultsPane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
        resultsPane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        resultsPane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
        // With no row set, the map pane occupies row 0.
        var mapPane = new DockPanel(); resultsPane.Children.Add(mapPane);
        var view = new WrapPanel();
        guardedPanels.Add(view);
        DockPanel.SetDock(view, Dock.Top); mapPane.Children.Add(view);
        // This combo duplicates the sidebar map tool; the two-way binding keeps both showing the
        // same tool.
        var draw = Choice(new[] { "Pan", "Circle", "Rectangle", "Square", "Oval", "Move selected" }, 125);
        draw.SetBinding(Selector.SelectedItemProperty, new Binding("SelectedItem") { Source = drawMode, Mode = BindingMode.TwoWay });
        Field(view, "Draw / move", draw, "Choose a shape, locate its centre/corner with the mouse and drag. Each new shape adds another location to this search.");
        var viewRadiusBox = Input(65);
        // UpdateSourceTrigger.PropertyChanged copies every keystroke into the sidebar radius box
        // at once, not only when focus leaves.
        viewRadiusBox.SetBinding(TextBox.TextProperty, new Binding("Text") { Source = radius, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        // Enter applies the radius, then ClearFocus raises LostKeyboardFocus, which applies it
        // again. ApplyRadius therefore has to tolerate running twice with the same text.
        viewRadiusBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Safe(ApplyRadius); e.Handled = true; Keyboard.ClearFocus(); } };
        viewRadiusBox.LostKeyboardFocus += (_,_) => Safe(ApplyRadius);
        var viewRadius = new WrapPanel(); viewRadius.Children.Add(viewRadiusBox);
        var viewSpin = new StackPanel();
        foreach (var delta in new[] { 1, -1 })
        {
            var button = new RepeatButton { Content = delta > 0 ? "▲" : "▼", Padding = new Thickness(6,0,6,0), ToolTip = delta > 0 ? "Increase circle radius by one mile" : "Decrease circle radius by one mile" };
            button.Click += (_, _) => StepRadius(delta); viewSpin.Children.Add(button);
        }
        viewRadius.Children.Add(viewSpin);
        Field(view, "Radius · miles", viewRadius, "Type an exact radius and Enter, or use the spinner. Select a saved circle to resize it.");
	        Field(view, "Map", background, "Street/topographical backgrounds need internet; the local coordinate grid retains pins and shapes without a provider.");
	        Field(view, "Pins", pinMode, "Status: active teal circles; strike-off amber diamonds; other statuses plum squares. Address-use: suspected shared premises amber diamonds, other addresses teal circles.");
	        // The buttons pass zoom plus or minus one to Zoom; any limit on the level is left to
	        // Zoom itself.
	        Btn(view, "+", () => Zoom(zoom + 1), "Zoom in"); Btn(view, "−", () => Zoom(zoom - 1), "Zoom out");
	        // mapInfo is docked before the map is added, so the canvas, added last, fills the
	        // remaining space.
	        DockPanel.SetDock(mapInfo, Dock.Bottom);
	        mapPane.Children.Add(mapInfo);
	        mapPane.Children.Add(map);
	        // SetupMap runs after the canvas is placed in the pane.
	        SetupMap();
	        // The cluster selection controls join the map toolbar only in rolling mode.
	        if (App.Rolling) ClusterSelectionControls(view);
	        var split = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch }; Grid.SetRow(split, 1); resultsPane.Children.Add(split);
        var detailsPane = new DockPanel(); Grid.SetRow(detailsPane, 2); resultsPane.Children.Add(detailsPane);
	        // Counts dock at the top and the details scroller at the bottom. The grid is added
	        // last so it takes the space between; details are capped at 90 pixels high.
	        DockPanel.SetDock(counts, Dock.Top); detailsPane.Children.Add(counts);
        var detailsScroll = new ScrollViewer { Content = details, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 90 };
        DockPanel.SetDock(detailsScroll, Dock.Bottom); detailsPane.Children.Add(detailsScroll);
	        detailsPane.Children.Add(results);
	        // Recycling virtualization reuses row containers while scrolling, so large result sets
	        // create only the visible rows.
	        VirtualizingPanel.SetVirtualizationMode(results, VirtualizationMode.Recycling);
	        results.EnableColumnVirtualization = true;
	        ScrollViewer.SetCanContentScroll(results, true);
	        // Each tuple is header, property path on the row object, and width. Renaming a row
	        // property leaves its column blank, because WPF reports binding failures without
	        // throwing.
	        foreach (var spec in new[]{("Number","Number",90),("Company","Name",240),("Status","Status",150),("Incorporated","Incorporated",100),("Postcode","Postcode",85),("Research role","ResearchRole",120),("At address","AddressCount",80),("Address review","AddressReview",220),("SIC","Sic",220),("Registered office","Address",280),("Position source","PositionSource",220)})
            results.Columns.Add(new DataGridTextColumn { Header=spec.Item1, Binding=new Binding(spec.Item2), Width=spec.Item3 });
        results.SelectionChanged += (_,_) => ShowSelected();
        var rowMenu = new ContextMenu(); results.ContextMenu = rowMenu;
        Context(rowMenu, "Copy company", CopySelected); Context(rowMenu, "Open official company record", OpenOfficial); Context(rowMenu, "Show companies sharing this address", () => _ = Run(SharedAddress)); Context(rowMenu, "Show selected company on map", ShowSelectedOnMap);
        // As with the radius spinner, each iteration captures its own tag, so every menu item
        // marks with its own label.
        foreach (var tag in new[]{"Supplier","Competitor","Customer","Professional services","Unclassified"}) { Context(rowMenu, "Mark selected as " + tag, () => MarkSelected(tag)); }
        // Right-clicking a row marks it selected before the context menu opens, so row actions
        // include the row under the pointer. In extended selection this adds the row to any rows
        // already highlighted.
        results.PreviewMouseRightButtonDown += (_,e) => { Focus(); if (RowAt(e.OriginalSource) is { } row) row.IsSelected = true; };
        areas.SelectionChanged += (_,_) => LoadSelectedArea();
        // As with the radius boxes, Enter renames and then clearing focus renames again. This
        // box's KeyDown also receives RenameOnKey further below.
        areaName.LostKeyboardFocus += (_,_) => RenameArea(); areaName.KeyDown += (_,e) => { if (e.Key == Key.Enter) { RenameArea(); e.Handled = true; Keyboard.ClearFocus(); } };
        radius.LostKeyboardFocus += (_,_) => Safe(ApplyRadius); radius.KeyDown += (_,e) => { if (e.Key == Key.Enter) { Safe(ApplyRadius); e.Handled = true; Keyboard.ClearFocus(); } };
        // Only these four text boxes and the two dates and status below raise checkpoints. Radius,
        // area name and location changes do not.
        foreach (var text in new[] { words, sic, addressLimit, notes }) text.TextChanged += CheckpointSetting;
        foreach (var date in new[] { from, to }) date.Changed += CheckpointSetting;
        // The background and pin style only redraw the map; they are saved through the view
        // preferences, not as search checkpoints.
        status.SelectionChanged += CheckpointSetting; background.SelectionChanged += Redraw; pinMode.SelectionChanged += Redraw;
	        // Each ViewPreference supplies a getter, a setter and a minimum and maximum. The combo
	        // getters report 0 when nothing is selected, and the setters round stored values to
	        // whole indices or levels. Zoom and centre setters redraw immediately.
	        settings = new SharedDesktop.DesktopSettings(this, "B2B Contact Miner", Path.Combine(profile, "Desktop"), ".b2bworkspace", Tell, new SharedDesktop.ViewPreference("Map background", () => background.SelectedIndex < 0 ? 0 : background.SelectedIndex, value => background.SelectedIndex = (int)Math.Round(value), 0,2,true), new SharedDesktop.ViewPreference("Pin appearance", () => pinMode.SelectedIndex < 0 ? 0 : pinMode.SelectedIndex, value => pinMode.SelectedIndex = (int)Math.Round(value), 0,2,true), new SharedDesktop.ViewPreference("Zoom", () => zoom, value => { zoom = (int)Math.Round(value); Draw(); },3,17,true), new SharedDesktop.ViewPreference("Map centre X", () => centre.X, value => { centre.X = value; Draw(); },0,256,false), new SharedDesktop.ViewPreference("Map centre Y", () => centre.Y, value => { centre.Y = value; Draw(); },0,256,false), new SharedDesktop.ViewPreference("Sidebar width", () => layout.ColumnDefinitions[0].ActualWidth, value => layout.ColumnDefinitions[0].Width = new GridLength(value), 160,700,false));
	        // Load runs only after every preference, the map and the zoom handlers exist, because
	        // applying saved values calls Draw and sets the combo indices.
	        Item(Menu(menu, "Desktop"), "Settings and workspaces…", ShowSettings); settings.Load();
        // Nothing ticks until the first hour has passed.
        clock.Tick += AgeTick; clock.Start();
	        // Recovery writes start 30 seconds after construction, in verification mode too.
	        recovery.Tick += RecoveryTick; recovery.Start();
	        // The rolling refresh tick is attached and started only for a normal rolling window.
	        if (App.Rolling && !verify) { rollingClock.Tick += RollingTick; rollingClock.Start(); }
        // WindowClosed stops the timers, the owned road engine and the AI channel. The database
        // needs no disposal: it opens a connection per call.
        Closing += ConfirmClose; Closed += WindowClosed; PreviewKeyDown += Keys; areaName.KeyDown += RenameOnKey;
        // Startup runs the verification (and nothing else) in verification mode; otherwise it does
        // the recovery prompt, --open, the data checks and registration renewal. In normal mode the
        // timer stops on its first tick, so the program update and disk checks run once, 12
        // seconds after load, one after another.
        Loaded += (_,_) => { _ = Startup(profile, verify); if (!verify) { DispatcherTimer delay = new(); delay.Interval=TimeSpan.FromSeconds(12); delay.Tick+= async (_,_) => { delay.Stop(); await AutomaticUpdateCheck(); LowDiskAlert(); }; delay.Start(); } };
    }
}
