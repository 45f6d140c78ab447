/*
 * Lets the user build a trade × area search plan, run or resume direct HTTP discovery, or hand the
 * plan to a browser bridge and load its results, then pass the candidate websites to the
 * `transfer` callback. One `DiscoveryRun` held in `run` is the shared state: `Save` writes it to
 * the Discovery folder as `<Id>.discovery` and records its id in last-run.txt. draft.json keeps
 * the raw box texts and is reapplied only when its run id matches the restored run. `Prepare`
 * validates the inputs and fixes the query plan, so Preview, Start, Save copy and the handoff all
 * call it first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SharedDesktop;

namespace SiteChecker;

/// <summary>
/// Input boxes, the progress grid and the report pane all read from or feed the single current
/// `run`.
/// </summary>
public sealed class DiscoveryWindow:Window {
    /// <summary>
    /// `folder` is profile\Discovery, `lastPath` stores the id of the most recently saved run, and
    /// `areaSourcePath` keeps the last imported area list for Restore.
    /// </summary>
    readonly string folder,lastPath,areaSourcePath;
    /// <summary>
    /// Called by the handoff button with the current run and whether the prospect-criteria box is
    /// ticked.
    /// </summary>
    readonly Action<DiscoveryRun,bool> transfer;
    /// <summary>
    /// Replaced by New run, Open, Load Chrome results and the startup restore; each `Save` writes
    /// whichever run is current under its own id.
    /// </summary>
    DiscoveryRun run=new();
    /// <summary>
    /// Non-null only while Start or Test connection is awaiting; Stop and window closing cancel it,
    /// and its presence blocks closing.
    /// </summary>
    CancellationTokenSource? work;
    /// <summary>
    /// Default texts; `pages` and `budget` stay free text until `Prepare` parses and range-checks
    /// them.
    /// </summary>
    readonly TextBox trades=Box("printers\ndigital printers\ncommercial printers\nlithographic printers\nbooklet printers\nbook printers\nprint finishing\nprint graphic designers\nprint design studios\nprepress services"),areas=Box("Wakefield"),pages=Box("3"),budget=Box("100");
    readonly TextBlock message=new() {TextWrapping=TextWrapping.Wrap,Margin=new(8)},meter=new() {TextWrapping=TextWrapping.Wrap,Margin=new(8)};
    readonly DataGrid grid=new() {AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,MinHeight=110};
    readonly TextBox remaining=Box(""),report=Box("");
    readonly TextBlock areaProgress=new() {Margin=new(4)};
    readonly CheckBox target=new() {Content="Use imposition prospect criteria when adding sites (printing / prepress / graphic design)",IsChecked=true,Margin=new(8)};
    /// <summary>
    /// Every input box and every button added with `lockDuringRun` true is disabled while a search
    /// or test runs.
    /// </summary>
    readonly List<Control> controls=[];
    readonly Button stop;
    /// <summary>
    /// Starts at MinValue so the first progress callback in `Start` always saves.
    /// </summary>
    DateTime lastSave=DateTime.MinValue;
    const string Guide="DISCOVERY — PRINT IMPOSITION PROSPECTS\n\nScenario 1: enter printers and Wakefield, choose one page, then Chrome extension. In Chrome Connect, Load plan, Preview and Start. Keep the panel open. Search challenges pause for your attention. Send candidates back, Load Chrome results, then Add candidates to Site Checker and Start checks.\n\nScenario 2: enter printers and graphic designers, with Leeds and Wakefield on separate area lines. Preview four queries. Use New run for a separate batch; saved runs retain evidence. Direct HTTP Start / resume is an alternative and may be challenged where Chrome succeeds.\n\nThe extension uses Chrome's current connection. Manage the VPN in its own app; Site Checker does not rotate addresses or change VPN settings. HTTP tests use the PC network route with no application proxy. VPN split-tunnelling may route applications differently.\n\nBrowser byte counts are incomplete lower bounds, not billed usage or a hard cap. HTTP budgets count response bodies and estimated headers; transport overhead is excluded. Website verification has a separate meter. Search results remain unverified candidates. No email is sent.";
    static TextBox Box(string text)=>new() {Text=text,Margin=new(4),Padding=new(4)};
    public DiscoveryWindow(string profile,Action<DiscoveryRun,bool> transfer) {
        this.transfer=transfer;areaSourcePath=Path.Combine(profile,"Discovery","imported-areas.txt");
        // The folder is created before anything else, so `Save`, the draft write and area import
        // can write their files without checking for it.
        folder=Path.Combine(profile,"Discovery");lastPath=Path.Combine(folder,"last-run.txt");Directory.CreateDirectory(folder);
        Title="Find websites — trades & areas — Site Checker 0.1.15";Width=1100;Height=850;MinWidth=850;MinHeight=650;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        FontSize=14;Background=System.Windows.Media.Brushes.WhiteSmoke;
        DockPanel root=new();Content=root;
        StackPanel settings=new();ScrollViewer scroll=new() {Content=settings,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxHeight=460};DockPanel.SetDock(scroll,Dock.Top);root.Children.Add(scroll);
        void add(UIElement e)=>settings.Children.Add(e);
        add(new TextBlock {Text="Find print-production prospects by trade and area",FontSize=23,Margin=new(10)});
        add(new TextBlock {Text="Use direct HTTP discovery or the Chrome extension. Candidate sites are checked separately against Companies House. Browser traffic has separate measurement limits.",TextWrapping=TextWrapping.Wrap,Margin=new(10,0,10,5)});
        Grid setup=new() {Margin=new(8)};setup.ColumnDefinitions.Add(new());setup.ColumnDefinitions.Add(new());
        // Wraps an input box with its label in one grid column and registers it for locking during
        // runs.
        void box(TextBox box,string label,int column) {
            StackPanel p=new();p.Children.Add(new TextBlock {Text=label,Margin=new(4)});
            box.AcceptsReturn=true;box.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;box.Height=115;box.ToolTip=label+". One per line; duplicates ignored. Trade × area combinations become queries.";
            p.Children.Add(box);Grid.SetColumn(p,column);setup.Children.Add(p);controls.Add(box);
        }
        box(trades,"Trade phrases (editable)",0);box(areas,"Towns / postcode districts (editable)",1);add(setup);
        WrapPanel options=new() {Margin=new(8)};
        void option(string label,TextBox box,string tip) {options.Children.Add(new TextBlock {Text=label,VerticalAlignment=VerticalAlignment.Center});box.Width=65;box.ToolTip=tip;options.Children.Add(box);controls.Add(box);}
        option("Pages/query",pages,"1–10. Follows result-page links; stops a query if there are no next links or no new websites.");
        option("HTTP budget MB",budget,"1–1000 decimal MB. Includes body bytes and estimated HTTP headers/requests, not provider billing overhead. Aborts current download at limit; bounded buffering can overshoot.");
        // `ImportAreas` can throw; the `Add` wrapper turns that into the status message.
        Add(options,"Import areas…",()=>{ImportAreas();return Task.CompletedTask;},"Import a UTF-8 text list, one town or postcode district per line. Original file unchanged.");
        // Only refills the areas box; the run keeps its old queries until the next `Prepare`.
        Add(options,"Restore imported list",()=>{if(!File.Exists(areaSourcePath))throw new InvalidOperationException("Import an area list first.");areas.Text=File.ReadAllText(areaSourcePath);message.Text="Full imported list restored. Choose New run for a fresh queue.";return Task.CompletedTask;},"Reuse the saved source list without modifying the imported file.");
        add(options);
        remaining.IsReadOnly=true;remaining.Height=70;remaining.AcceptsReturn=true;remaining.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;add(new TextBlock {Text="Remaining areas — removed only after all trades/pages complete",Margin=new(8)});add(remaining);add(areaProgress);
        WrapPanel actions=new() {Margin=new(8)};
        // `Prepare` saves the plan and throws if it no longer matches a run that already has page
        // attempts, so this never silently replaces a started plan.
        Add(actions,"Preview searches",()=>{Prepare();ShowReport(string.Join("\n",run.Queries.Select(q=>q.Text)));return Task.CompletedTask;},"Save the query plan and show it without making network requests.");
        // Plans straight from the boxes rather than from `run`, so the current run is neither
        // changed nor saved here.
        Add(actions,"Chrome extension…",()=>{if(!int.TryParse(pages.Text,out var n))throw new ArgumentException("Enter page depth.");BrowserBridge.Prepare(profile,Discovery.Plan(trades.Text,areas.Text),n);BrowserBridge.Setup();message.Text="Plan saved and local Chrome bridge registered for this Windows user. Follow the extension setup guide; no search has started.";return Task.CompletedTask;},"Save this plan, register the local Native Messaging bridge and open installation instructions. Does not install an extension or change proxy settings automatically.");
        // The first `Save` archives the current run under its id before the switch; the second
        // writes the loaded run and makes it the one reopened next time.
        Add(actions,"Load Chrome results",()=>{var latest=BrowserBridge.Latest(profile);Save();SetRun(latest);Save();ShowReport(run.Report());message.Text="Browser candidates loaded. Review them, then Add candidates to Site Checker.";return Task.CompletedTask;},"Load the last run sent by the Chrome extension, retaining the previous discovery run.");
        Add(actions,"Start / resume",Start,"Run direct HTTP searches using the PC network route, with three seconds between requests. For browser searches use Chrome extension. Completed pages are not repeated.");
        // Passed `lockDuringRun` false so it stays out of `controls`; it is enabled only while
        // `work` exists.
        stop=Add(actions,"Stop",()=>{work?.Cancel();message.Text="Stopping the active search request; received bytes will be saved.";return Task.CompletedTask;},"Cancel the active search and stop new requests. Existing results and partial traffic remain.",false);stop.IsEnabled=false;
        // The old run is saved first, and the fresh run is saved at once so last-run.txt points to
        // it. The trade and area boxes are left as they are for the next plan.
        Add(actions,"New run",()=>{Save();run=new();pages.Text="3";budget.Text="100";Save();Refresh();return Task.CompletedTask;},"Archive the previous run automatically; create a new independent plan using the displayed trades and areas.");
        Add(actions,"Open run…",()=>{Open();return Task.CompletedTask;},"Load a saved discovery file into the local working folder; original file is not modified.");
        Add(actions,"Save copy…",()=>{Prepare();SaveFileDialog d=new() {Filter="Discovery run|*.discovery",FileName="Print discovery.discovery"};if(d.ShowDialog(this)==true)run.Save(d.FileName);return Task.CompletedTask;},"Save plan, page attempts, metrics and discovered links. Proxy credentials are excluded.");
        Add(actions,"Export report…",()=>{Save();SaveFileDialog d=new() {Filter="Text report|*.txt",FileName="Discovery usage.txt"};if(d.ShowDialog(this)==true)File.WriteAllText(d.FileName,run.Report());return Task.CompletedTask;},"Export per-query and per-page usage and candidate yield, with measurement limits.");
        add(actions);
        WrapPanel bottom=new() {Margin=new(8)};
        bottom.Children.Add(new TextBlock {Text="Test HTTPS page",VerticalAlignment=VerticalAlignment.Center});var testUrl=Box("https://test-page.example/");testUrl.Width=320;testUrl.ToolTip="One public HTTPS page using the PC network route; no redirects or linked resources.";bottom.Children.Add(testUrl);controls.Add(testUrl);
        // Uses its own `Discovery` instance and never touches `run`, but shares `work` and the
        // lock/unlock steps with `Start`, so Stop and the closing guard apply to it as well.
        Add(bottom,"Test connection",async()=>{using var test=new Discovery();try {work=new();foreach(var c in controls)c.IsEnabled=false;stop.IsEnabled=true;message.Text="Testing one page using the PC network route; Stop cancels the request.";var r=await test.TestConnection(testUrl.Text.Trim(),work.Token);var saved=r.Save(profile);ShowReport(r.Report());message.Text="Test report saved: "+saved;}finally {work!.Dispose();work=null;foreach(var c in controls)c.IsEnabled=true;stop.IsEnabled=false;}},"Fetch one page: 30 seconds, 2 MB transferred / 4 MB decoded limits (one read buffer can overshoot). Saves a separate report without credentials. Uses the PC network route.");
        add(bottom);
        add(target);controls.Add(target);
        // `Prepare` runs first so the callback receives the validated plan and current limits.
        WrapPanel handoff=new();Add(handoff,"Add candidates to Site Checker",()=>{Prepare();transfer(run,target.IsChecked==true);message.Text=$"Passed {run.Websites.Count} candidates to Site Checker. Close this window, choose your company reference and Start checks.";return Task.CompletedTask;},"Append deduplicated websites and source evidence to Site Checker. Does not send mail or treat search snippets as verified company facts.");
        Add(handoff,"Help",()=>{ShowReport(Guide);return Task.CompletedTask;},"Read discovery examples, budget behaviour and bandwidth definitions.");
        add(handoff);
        DockPanel.SetDock(meter,Dock.Top);root.Children.Add(meter);
        DockPanel.SetDock(message,Dock.Bottom);root.Children.Add(message);
        Grid center=new();center.RowDefinitions.Add(new() {Height=new GridLength(2,GridUnitType.Star)});center.RowDefinitions.Add(new() {Height=new GridLength(5)});center.RowDefinitions.Add(new() {Height=new GridLength(1,GridUnitType.Star)});
        // Each binding path must match a `DiscoveryPage` property name; the header text can
        // differ, as with State bound to `Status`.
        foreach(var (header,path,width) in new[]{("Query","Query",230.0),("Page","Page",50.0),("State","Status",95.0),("Body bytes","BodyBytes",100.0),("Observed bytes","DisplayBytes",110.0),("New sites","NewWebsites",75.0),("Seconds","Seconds",75.0),("Notes","Message",330.0)})grid.Columns.Add(new DataGridTextColumn {Header=header,Binding=new System.Windows.Data.Binding(path),Width=width});
        grid.ToolTip="Every attempted result page, including blocked, failed and stopped requests. Select a row for its links and transfer breakdown.";
        // Selecting a row replaces the report pane with that page's byte breakdown and its hits,
        // which is what the context-menu copy then copies.
        grid.SelectionChanged+=(_,_)=>{if(grid.SelectedItem is DiscoveryPage p)ShowReport($"{p.Query}\nPage {p.Page} — {p.Status}\nBody: {p.BodyBytes:N0}; HTTP response headers estimate: {p.HeaderBytesEstimate:N0}; request estimate: {p.RequestBytesEstimate:N0}\n{p.Message}\n\n"+string.Join("\n",p.Results.Select(h=>$"{h.Title}\n{h.ResultUrl}\nCandidate: {h.Website}\n")));};
        ContextMenu menu=new();var copy=new MenuItem {Header="Copy selected page report"};copy.Click+=(_,_)=>Clipboard.SetText(report.Text);menu.Items.Add(copy);grid.ContextMenu=menu;
        // A right-click on an unselected row selects it first, so the copy command acts on the
        // clicked row and not on the earlier selection.
        grid.PreviewMouseRightButtonDown+=(_,e)=>{if(ItemsControl.ContainerFromElement(grid,e.OriginalSource as DependencyObject) is DataGridRow row && !row.IsSelected)grid.SelectedItem=row.Item;};
        center.Children.Add(grid);var divider=new GridSplitter {Height=5,HorizontalAlignment=HorizontalAlignment.Stretch};Grid.SetRow(divider,1);center.Children.Add(divider);
        report.IsReadOnly=true;report.AcceptsReturn=true;report.TextWrapping=TextWrapping.Wrap;report.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;Grid.SetRow(report,2);center.Children.Add(report);
        root.Children.Add(center);
        // While a request is active the close is refused and the request cancelled, so the user
        // has to close again after it ends. If saving fails, the window stays open and the error
        // is shown.
        Closing+=(_,e)=>{if(work!=null) {e.Cancel=true;work.Cancel();message.Text="Stopping and saving. Close again after the request finishes.";return;}try {Save();DesktopSettings.AtomicSave(Path.Combine(folder,"draft.json"),new DiscoveryDraft(run.Id,trades.Text,areas.Text,pages.Text,budget.Text));}catch(Exception ex) {e.Cancel=true;message.Text="Could not save discovery: "+ex.Message;}};
        try {
            if(File.Exists(lastPath)) {
                var id=File.ReadAllText(lastPath).Trim();
                // The stored id is used only if it parses as a 32-digit "N"-format GUID and its
                // run file exists; otherwise the new default run stays.
                if(Guid.TryParseExact(id,"N",out _)&&File.Exists(Path.Combine(folder,id+".discovery"))) {
                    SetRun(DiscoveryRun.Load(Path.Combine(folder,id+".discovery")));
                }
            }
        }catch(Exception ex) {message.Text="Previous discovery not loaded: "+ex.Message;}
        try {
            var file=Path.Combine(folder,"draft.json");
            if(File.Exists(file)) {
                var draft=JsonSerializer.Deserialize<DiscoveryDraft>(File.ReadAllText(file));
                // The draft applies only to the run it was written for; for another run the boxes
                // keep the values `SetRun` rebuilt from that run's queries.
                if(draft?.RunId==run.Id) {trades.Text=draft.Trades;areas.Text=draft.Areas;pages.Text=draft.Pages;budget.Text=draft.Budget;}
            }
        }catch(Exception ex) {message.Text="Draft not restored: "+ex.Message;}
        Refresh();ShowReport(Guide);
        KeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.F1) {ShowReport(Guide);e.Handled=true;}};
    }

    /// <summary>
    /// Every button's action runs inside a try/catch, so a thrown exception becomes the status
    /// message and no error dialog appears.
    /// </summary>
    Button Add(Panel p,string label,Func<Task> action,string tip,bool lockDuringRun=true) {
        Button b=new() {Content=label,ToolTip=tip,Padding=new(8,5,8,5),Margin=new(3)};b.Click+=async(_,_)=>{try {await action();}catch(Exception ex) {message.Text=ex.Message;}};p.Children.Add(b);if(lockDuringRun)controls.Add(b);return b;
    }
    void ShowReport(string s)=>report.Text=s;
    /// <summary>
    /// The run file is written before last-run.txt, so the recorded id never points at a run that
    /// was not saved.
    /// </summary>
    void Save() {run.Save(Path.Combine(folder,run.Id+".discovery"));File.WriteAllText(lastPath,run.Id);}
    /// <summary>
    /// Example: two trades and two areas give four queries. With pages 3 and budget 100, the limits
    /// become `MaxPages` 3 and `BudgetBytes` 100,000,000, and the message reports at most 12 result
    /// pages.
    /// </summary>
    void Prepare() {
        var queries=Discovery.Plan(trades.Text,areas.Text);
        if(!int.TryParse(pages.Text,out var depth)||depth<1||depth>10||!int.TryParse(budget.Text,out var mb)||mb<1||mb>1000)throw new ArgumentException("Pages must be 1–10 and measured budget 1–1000 MB.");
        // Once any page has been attempted, the query set (compared without regard to order) and
        // the page depth are locked. The budget can still be changed on an existing run.
        if(run.Pages.Count>0) {
            if(!run.Queries.ToHashSet().SetEquals(queries)||run.MaxPages!=depth)throw new InvalidOperationException("Use New run before changing trades, areas or page depth. Existing attempts remain archived.");
        }else run.Queries=queries;
        run.MaxPages=depth;run.BudgetBytes=mb*1_000_000L;Save();Refresh();message.Text=$"{queries.Count} queries; at most {queries.Count*depth} result pages. Nothing starts until Start / resume.";
    }
    async Task Start() {
        // A run filled by the browser bridge cannot continue over direct HTTP.
        if(run.BrowserCollected)throw new InvalidOperationException("Continue this browser run in Chrome, or choose New run for direct HTTP discovery.");
        // The budget check comes after `Prepare` because `Prepare` is what applies a newly typed
        // budget to the run.
        Prepare();if(run.MeasuredBytes>=run.BudgetBytes)throw new InvalidOperationException("Measured budget exhausted. Increase the budget deliberately or start a new run.");
        using var engine=new Discovery();
        try {
            work=new();foreach(var c in controls)c.IsEnabled=false;stop.IsEnabled=true;
            message.Text="Searching using the PC network route. Stop cancels the current page.";
            // The progress callback refreshes the display on every call but saves at most once a
            // second while a page is "In progress", and saves at once when a page ends in any
            // other state. The 3000 argument matches the three-second gap between requests that
            // the button tooltip states.
            await engine.Run(run,()=>{Refresh();if((DateTime.UtcNow-lastSave).TotalSeconds>=1||run.Pages.LastOrDefault()?.Status!="In progress") {Save();lastSave=DateTime.UtcNow;}},work.Token,3000);
            // Checked in order: user cancel, budget reached, last page not "Completed" (shown with
            // that page's message), and otherwise a normal finish.
            message.Text=work.IsCancellationRequested?"Stopped; progress and partial bytes saved.":run.MeasuredBytes>=run.BudgetBytes?"Measured budget reached; results saved.":run.Pages.LastOrDefault()?.Status!="Completed"?"Paused — "+run.Pages.LastOrDefault()?.Message:"Discovery finished. Review candidates, then add them to Site Checker.";
        } catch(OperationCanceledException) {message.Text="Stopped between pages; progress saved.";}
        finally {work?.Dispose();work=null;foreach(var c in controls)c.IsEnabled=true;stop.IsEnabled=false;Save();Refresh();ShowReport(run.Report());}
    }
    /// <summary>
    /// Redraws the remaining-area list, the progress line, the grid and the meter from `run` alone;
    /// called after every change to the run.
    /// </summary>
    void Refresh() {
        remaining.Text=string.Join("\n",run.RemainingAreas);
        // Areas are counted case-insensitively, so "Leeds" and "leeds" count once here.
        areaProgress.Text=$"{run.RemainingAreas.Count} areas remaining of {run.Queries.Select(q=>q.Area).Distinct(StringComparer.OrdinalIgnoreCase).Count()}";
        // A fresh array snapshot is assigned each time, so the grid shows pages added since the
        // last refresh.
        grid.ItemsSource=run.Pages.ToArray();
        // A browser-collected run has no HTTP budget figures, so the meter shows its observed byte
        // sum instead of measured bytes against the budget.
        if(run.BrowserCollected)meter.Text=$"Browser: {run.Pages.Count} page attempts • {run.Websites.Count} candidates • {run.Pages.Sum(p=>p.BrowserObservedBytes):N0} observed bytes (incomplete; no hard byte cap)";
        else meter.Text=$"{run.Queries.Count} queries planned • {run.Pages.Count} page attempts • {run.Websites.Count} unique candidate URLs • {run.MeasuredBytes/1e6:F3} / {run.BudgetBytes/1e6:F0} MB measured (body + estimated HTTP overhead; not total network usage).";
    }
    /// <summary>
    /// Rebuilds the boxes from the run's queries so that a later `Prepare` reproduces the same
    /// query set. The budget box uses integer division, so 100,500,000 bytes shows as 100.
    /// </summary>
    void SetRun(DiscoveryRun value) {
        run=value;trades.Text=string.Join("\n",run.Queries.Select(q=>q.Trade).Distinct());areas.Text=string.Join("\n",run.Queries.Select(q=>q.Area).Distinct());
        pages.Text=run.MaxPages.ToString();budget.Text=(run.BudgetBytes/1_000_000).ToString();Refresh();
    }
    void Open() {
        OpenFileDialog d=new() {Filter="Discovery run|*.discovery"};if(d.ShowDialog(this)!=true)return;
        // Same order as Load Chrome results: load, archive the current run, then switch and record
        // the new one.
        // A copy of a run already in the working folder gets an id of its own, so saving it never
        // replaces that run's file.
        var loaded=DiscoveryRun.Load(d.FileName);if(loaded.Id==run.Id||File.Exists(Path.Combine(folder,loaded.Id+".discovery")))loaded.Id=Guid.NewGuid().ToString("N");Save();SetRun(loaded);Save();ShowReport(run.Report());
    }
    /// <summary>
    /// The file must be at most 1,000,000 bytes. Lines are trimmed, blanks dropped and duplicates
    /// removed case-insensitively, keeping the first spelling: "Leeds", " leeds " and an empty line
    /// become just "Leeds".
    /// </summary>
    void ImportAreas() {
        OpenFileDialog d=new() {Filter="Area list (one per line)|*.txt"};if(d.ShowDialog(this)!=true)return;
        if(new FileInfo(d.FileName).Length>1_000_000)throw new InvalidDataException("Area list exceeds 1 MB.");
        var list=string.Join("\n",File.ReadAllLines(d.FileName).Select(s=>s.Trim()).Where(s=>s.Length>0).Distinct(StringComparer.OrdinalIgnoreCase));
        // The 5,000 limit counts areas after cleaning, not raw lines. A longer list leaves the
        // areas box as it was.
        if(list.Split('\n').Length>5000)throw new InvalidDataException("At most 5,000 areas.");
        areas.Text=list;
        // The cleaned list, not the chosen file, is what Restore imported list later reads back.
        File.WriteAllText(areaSourcePath,areas.Text);
        message.Text="Area list saved for reuse. Preview searches or New run; original input file unchanged.";
    }
    /// <summary>
    /// Fills the boxes with two trades and two areas, adds one completed fixture page, and checks
    /// that the plan has four queries and the window is at least 850 wide before writing a 96-dpi
    /// PNG of the window to `directory`.
    /// </summary>
    internal void VerifyLayout(string directory) {
        trades.Text="digital printers\nprint graphic designers";areas.Text="Wakefield\nLeeds";Prepare();
        run.Pages.Add(new DiscoveryPage {Query=run.Queries[0].Text,Page=1,Status="Completed",BodyBytes=12_450,HeaderBytesEstimate=520,RequestBytesEstimate=190,NewWebsites=1,Results=[
            new SearchHit("https://printer.example/","Fixture printer","https://printer.example/contact")
        ]});
        Refresh();ShowReport(run.Report());UpdateLayout();
        if(run.Queries.Count!=4||ActualWidth<850)throw new Exception("Discovery preview/layout");
        var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(this);var png=new System.Windows.Media.Imaging.PngBitmapEncoder();png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var file=File.Create(Path.Combine(directory,"discovery-window.png"));png.Save(file);
    }
}
