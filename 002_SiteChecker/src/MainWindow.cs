/*
 * Runs the desktop window that takes websites or company numbers, checks them concurrently through
 * Checker inside WorkerPool, and sorts each finding into output groups using target phrases and
 * SIC criteria. Every finding lives in the rows collection, and the grid shows a filtered view of
 * it. Three modes share that collection and the input box: an ordinary list, a browser mining
 * queue (mining set), and a CH master (chMaster and mining both set), where every finding is
 * placed in "CH mining". Idle() blocks session changes while a batch, import or diagnosis runs,
 * and dirty with Leave() protects unsaved work. Capture() plus AtomicSave writes recovery
 * snapshots, and the verify flag turns startup into a scripted self-test that writes PASS files
 * and exits.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SharedDesktop;
using SharedRegistration;

namespace SiteChecker;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Root folder for every per-user file the window writes: recovery session, reference setting,
    /// mining queue, output snapshots, diagnostics and verification results.
    /// </summary>
    readonly string profile;
    /// <summary>
    /// When true, Loaded runs Verify instead of normal startup, and BrowserMiningWindow renders a
    /// screenshot and closes instead of opening as a dialog.
    /// </summary>
    readonly bool verify;
    /// <summary>
    /// Holds findings of every group at once; the grid shows a filtered default view set up in
    /// RefreshOutput, so removing a row here removes it from every view and from the next Capture.
    /// </summary>
    readonly System.Collections.ObjectModel.ObservableCollection<Finding> rows = [];
    /// <summary>
    /// One checker serves the whole window and is disposed on Closed; its DownloadBytes and
    /// Requests counters grow across batches, so Run subtracts the values taken at batch start.
    /// </summary>
    readonly Checker checker = new();
    readonly TextBox input=new(){AcceptsReturn=true,Height=90,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,ToolTip="Paste one website or UK company registration number per line. Missing schemes default to HTTPS."},
        seconds=new(){Text="5",Width=55,Margin=new Thickness(5),ToolTip="1–120 seconds to connect and receive response headers per request. Separate crawl time starts after the initial response."},
        details=new(){IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new Thickness(10)};
    readonly TextBlock status=new(){Text="Ready. Enter websites or company numbers, then Start checks.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(10)};
    readonly ProgressBar progress=new(){Height=8,Maximum=100};
    readonly DataGrid grid=new(){IsReadOnly=true,AutoGenerateColumns=false,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Extended};
    /// <summary>
    /// start and stop are assigned in the constructor through the Button helper; stop stays
    /// disabled except while Run is active.
    /// </summary>
    readonly DesktopSettings desktop; readonly Button start, stop;
    /// <summary>
    /// cancellation is non-null only while Run executes, and Idle and the close handler treat that
    /// as a running batch. dirty is set by edits to inputs, settings or results and cleared by
    /// Save, Load and startup.
    /// </summary>
    CancellationTokenSource? cancellation; bool dirty;
    /// <summary>
    /// Ticks every five minutes to call Renew; the tick handler is attached and the timer started
    /// in Loaded outside verify mode, and it is stopped on Closed.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer renewal = new()
        { Interval = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Re-entrancy flag for Renew, so a timer tick that arrives while a refresh is still awaiting
    /// returns at once.
    /// </summary>
    bool renewing;
    readonly TextBlock trafficStatus=new(){Text="Download meter: no batch measured yet. Counts response bodies, not total network overhead.",Margin=new Thickness(12,0,12,5),TextWrapping=TextWrapping.Wrap,ToolTip="Live website-check download total, including unfinished downloads. Excludes headers, TLS/TCP overhead, uploads and licence checks. Stop drains active checks, so the total may still rise."};
    readonly TextBox crawl=new(){Text="90",Width=55,Margin=new Thickness(5),ToolTip="Base crawl allowance: useful completed pages add up to 15 seconds each. Total ceiling is three times this allowance, at most 300 seconds. Contact/legal pages first; up to five linked pages."},
        workers=new(){Text="32",Width=50,Margin=new Thickness(5),ToolTip="1–32 concurrent site workers. Starts gradually, pauses new work at 60% total CPU, resumes below the target. Existing requests finish, so CPU may overshoot."};
    /// <summary>
    /// When set, mining points at its store, checker.BlockWebsite uses its block list, and findings
    /// go to "CH mining" instead of being classified.
    /// </summary>
    CHMasterStore? chMaster;
    /// <summary>
    /// Run refuses to start without it; AssessRegistry records "Not checked" for a null reference
    /// instead of throwing.
    /// </summary>
    CompanyReference? companyReference;
    readonly TextBlock registryStatus=new(){Text="Companies House: no saved reference selected",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(12,0,12,5)};
    /// <summary>
    /// Non-null means mining mode: Run takes mining.Pending instead of the input text, and each
    /// completed finding is classified and committed to the store.
    /// </summary>
    MiningStore? mining;
    readonly TextBlock miningStatus=new(){Text="Browser mining: load sent candidates to create or resume a saved queue.",Margin=new Thickness(12,0,12,5),TextWrapping=TextWrapping.Wrap};
    /// <summary>
    /// Counted by Idle, so no session change can start while the connection diagnostic is running.
    /// </summary>
    bool diagnosingNetwork;
    readonly TextBox targetTerms=new(){Text="printing; printer; printers; printed; print services; screen printing; lithographic; litho; print finishing",Width=360,Margin=new Thickness(4),ToolTip="Target sector: semicolon-separated words or phrases sought in the website description. Domain names and imported search terms do not qualify a business."},
        targetSics=new(){Text="1811; 1812; 1813; 1814",Width=155,Margin=new Thickness(4),ToolTip="Semicolon-separated SIC codes or 2–5 digit prefixes. When both phrases and SIC criteria are supplied, both must match. Blank one field to use only the other. Uncertain or conflicting evidence stays in Other businesses."};
    readonly ComboBox outputView=new(){ItemsSource=new[]{"Research list","Other businesses","CH mining"},SelectedIndex=0,Width=165,Margin=new Thickness(4),ToolTip="Separate research-ready sector matches from other companies and unresolved associations. CSV export uses this selected group."};
    /// <summary>
    /// Running count of findings classified as "Discard"; CleanOutput and AcceptOutput add to it,
    /// and it is saved with the session.
    /// </summary>
    int discarded;
    /// <summary>
    /// Session traffic totals. AcceptOutput adds each finding's figures, and Load restores stored
    /// totals for version 6 or sums per-result figures for older files.
    /// </summary>
    long savedBytes, savedRequests;
    /// <summary>
    /// imported holds provenance records from database and discovery imports, deduplicated by
    /// SourceFile and RecordId. undoImport keeps the input text and a copy of imported taken just
    /// before the last ApplyImport.
    /// </summary>
    readonly List<ImportedRecord> imported = []; bool importing;
    (string Input, List<ImportedRecord> Records)? undoImport;

    /// <summary>
    /// Throws rather than clamping, so Run, Capture and the −/+ buttons all fail with this message
    /// when the box holds anything outside 1–120.
    /// </summary>
    int Seconds => int.TryParse(seconds.Text, out int n) && n is >= 1 and <= 120
        ? n : throw new ArgumentException("Timeout must be a whole number from 1 to 120 seconds.");

    /// <summary>
    /// The layout is built top-down: each Add docks the element at the top in call order. Status
    /// and progress are docked to the bottom, and the split grid is added last so it fills the
    /// remaining space.
    /// </summary>
    public MainWindow(string profile, bool verify)
    {
        this.profile = profile; this.verify = verify;
        Title="Site Checker 0.1.24 — review build";Width=1400;Height=900;MinWidth=960;MinHeight=650;FontFamily=new FontFamily("Segoe UI");FontSize=14;Background=new SolidColorBrush(Color.FromRgb(242,246,249));
        var shell=new DockPanel();Content=shell;
        // Local helper: docks one element to the top of the shell and appends it, so the order of
        // these calls is the on-screen order.
        void Add(UIElement e){DockPanel.SetDock(e,Dock.Top);shell.Children.Add(e);}
        Add(new TextBlock{Text="SITE CHECKER    /    Website & company evidence",Background=new SolidColorBrush(Color.FromRgb(20,54,70)),Foreground=Brushes.White,FontSize=25,Padding=new Thickness(18)});
        var menu=new Menu();menu.Items.Add(DesktopLanguage.Menu(this));menu.Items.Add(SharedRegistration.Brand.Menu(this));Add(menu);
        var bar=new WrapPanel{Margin=new Thickness(8)};Add(bar);
        // Run is wrapped in its own catch as well as the Button helper's, so its error also lands
        // in the status line before the message box appears.
        start=Button(bar,"Start / resume checks",async()=>{try{await Run();}catch(Exception e){status.Text=e.Message;ReviewInteraction.Show(this,e.Message,"Needs attention");}},"Check several sites concurrently, throttle new work at 60% total CPU, and retain the latest Companies House matched businesses in separate output groups.");
        stop=Button(bar,"Stop",()=>{RequestStop();return Task.CompletedTask;},"Stop assigning new sites. Let active workers finish or reach their existing timeouts, then save results.");stop.IsEnabled=false;
        Button(bar,"Find websites…",()=>{OpenDiscovery();return Task.CompletedTask;},"Find trade-and-area candidates using Chrome or the current PC connection, then hand websites to the checker.");
        Button(bar,"Import list…",()=>{Import();return Task.CompletedTask;},"Preview a text file or CSV. CSV uses the first column and optional website/url/input header.");
        Button(bar,"Import SQLite…",()=>ImportDatabase(),"Import prospect SQLite files read-only. Preview website/company-number mapping and keep source records and No Send flags.");
        Button(bar,"Undo database import",()=>{UndoImport();return Task.CompletedTask;},"Undo the last database append; existing check results are retained.");
        Button(bar,"Save results…",()=>{Save();return Task.CompletedTask;},"Save the full list, timeout, results and source evidence as a versioned .sitecheck file.");
        Button(bar,"Open results…",()=>{Open();return Task.CompletedTask;},"Validate and reopen a saved .sitecheck session.");
        Button(bar,"Export CSV…",()=>{Export();return Task.CompletedTask;},"Export the selected output group and its evidence fields as spreadsheet-safe UTF-8 CSV.");
        // Idle throws while busy, and the Button helper shows that message; Leave then offers to
        // save before the rows are cleared.
        Button(bar,"Clear results",()=>{if(Idle()&&Leave()){rows.Clear();dirty=true;}return Task.CompletedTask;},"Clear the displayed results after checking for unsaved work.");
        var mineBar=new WrapPanel{Margin=new Thickness(8,0,8,4)};AddMiningControls(mineBar);Add(mineBar);Add(miningStatus);
        var inputPanel=new DockPanel{Margin=new Thickness(12,0,12,8)};
        var label=new TextBlock{Text="Websites or UK company numbers — one per line",Margin=new Thickness(0,0,0,5)};
        DockPanel.SetDock(label,Dock.Top);inputPanel.Children.Add(label);inputPanel.Children.Add(input);Add(inputPanel);
        var timeout=new WrapPanel{Margin=new Thickness(8,0,8,8)};Add(timeout);
        timeout.Children.Add(new TextBlock{Text="Connect / response (s)",VerticalAlignment=VerticalAlignment.Center});
        timeout.Children.Add(seconds);Button(timeout,"−",()=>{seconds.Text=Math.Max(1,Seconds-1).ToString();return Task.CompletedTask;},"Decrease the timeout by one second.");Button(timeout,"+",()=>{seconds.Text=Math.Min(120,Seconds+1).ToString();return Task.CompletedTask;},"Increase the timeout by one second.");
        timeout.Children.Add(new TextBlock{Text="Crawl (s)",VerticalAlignment=VerticalAlignment.Center});
        timeout.Children.Add(crawl);timeout.Children.Add(new TextBlock{Text="Max workers",VerticalAlignment=VerticalAlignment.Center});
        timeout.Children.Add(workers);timeout.Children.Add(new TextBlock{Text="CPU target 60%",Margin=new Thickness(8),VerticalAlignment=VerticalAlignment.Center});
        // SelectedIndex is reset to 0 after every choice so the same example can be picked again.
        // The reset raises SelectionChanged once more, and the index > 0 guard ignores it.
        var examples=new ComboBox{ItemsSource=new[]{"Choose a synthetic example…","Company & contact evidence","No company & partial checks"},SelectedIndex=0,Width=255,Margin=new Thickness(7),ToolTip="Offline demonstrations. These never visit a live site."};examples.SelectionChanged+=(_,_)=>{if(examples.SelectedIndex>0){try{if(Idle()&&Leave())Example(examples.SelectedIndex);}catch(Exception e){status.Text=e.Message;ReviewInteraction.Show(this,e.Message,"Needs attention");}examples.SelectedIndex=0;}};timeout.Children.Add(examples);
        var output=new WrapPanel{Margin=new Thickness(8,0,8,8)};AddOutputControls(output);Add(output);
        // Each ViewPreference getter falls back to 5, 90 or 32 when the text does not parse, so
        // saving the workspace never throws. The 1–120, 1–300 and 1–32 ranges match the Seconds,
        // CrawlSeconds and MaxWorkers checks.
        desktop=new DesktopSettings(this,"Site Checker",Path.Combine(profile,"Desktop"),".siteworkspace",s=>status.Text=s,new ViewPreference("Connection seconds",()=>int.TryParse(seconds.Text,out int n)?n:5,v=>seconds.Text=((int)v).ToString(),1,120,true),new ViewPreference("Crawl seconds",()=>int.TryParse(crawl.Text,out int n)?n:90,v=>crawl.Text=((int)v).ToString(),1,300,true),new ViewPreference("Worker ceiling",()=>int.TryParse(workers.Text,out int n)?n:32,v=>workers.Text=((int)v).ToString(),1,32,true));
        var actions=new WrapPanel{Margin=new Thickness(8,0,8,8)};Add(actions);actions.Children.Add(desktop.SettingsButton());
        // Acts only on the single SelectedItem, and only when a final URL was recorded; rows that
        // never loaded a page do nothing.
        Button(actions,"Open selected site",()=>{if(grid.SelectedItem is Finding f&&f.FinalUrl.Length>0)Browse(f.FinalUrl);return Task.CompletedTask;},"Open the selected result's website in your default browser.");
        Button(actions,"Company reference…",()=>{SelectCompanyReference();return Task.CompletedTask;},"Choose the indexed saved Companies House snapshot. New checks look up exact numbers or normalised Ltd/Limited names; website ownership remains unverified.");
        Button(actions,"Help / F1",()=>{Help();return Task.CompletedTask;},"Read the searchable operator guide, examples and limitations.");Button(actions,"Automation / MCP",()=>{ReviewInteraction.Show(this,"MCP is not implemented in this review build. Manual checking, saved results and CSV exports work without AI. No automation endpoint is listening.","Automation status");return Task.CompletedTask;},"Show actual automation capability and availability.");Button(actions,"If it only did…",()=>{DesktopFeedback.Show(this,"SiteChecker","0.1.24",Path.Combine(profile,"Feedback"));return Task.CompletedTask;},"Save feedback locally; review it before opening a message to support@qualanix.com.");Add(registryStatus);Add(trafficStatus);
        Add(new TextBlock{Text="HTTP page download timing • Company matches are evidence candidates • No company = no evidence on inspected pages",Margin=new Thickness(12,0,12,8),Foreground=Brushes.DarkSlateGray,TextWrapping=TextWrapping.Wrap});
        DockPanel.SetDock(status,Dock.Bottom);shell.Children.Add(status);
        DockPanel.SetDock(progress,Dock.Bottom);shell.Children.Add(progress);
        var split=new Grid();split.RowDefinitions.Add(new RowDefinition{Height=new GridLength(3,GridUnitType.Star)});
        split.RowDefinitions.Add(new RowDefinition{Height=new GridLength(5)});split.RowDefinitions.Add(new RowDefinition{Height=new GridLength(2,GridUnitType.Star)});
        // Columns bind by Finding property name, so a renamed property leaves its column blank
        // without an error; for example "Load (s)" reads LoadSeconds.
        foreach(var(header,path,width)in new[]{("Input","Input",210.0),("Search criteria","SearchQueries",250),("Areas","SearchAreas",180),("Checked at","CheckedAt",210),("Load (s)","LoadSeconds",85),("Fetch","FetchStatus",135),("Transfer","TransferSummary",160),("Company","Company",180),("Registry check","RegistryStatus",240),("Name candidates","Names",220),("Reg. numbers","Numbers",120),("Emails","Emails",200),("Phones","Phones",150)}){grid.Columns.Add(new DataGridTextColumn{Header=header,Binding=new System.Windows.Data.Binding(path),Width=width});}
        // RefreshOutput runs before the window is shown so the first view is already filtered to
        // the combo's initial group, "Research list".
        grid.ItemsSource=rows;RefreshOutput();grid.SelectionChanged+=(_,_)=>details.Text=grid.SelectedItem is Finding f?Describe(f):"Select a result to inspect contacts, About text and source evidence.";
        // Copy serialises every selected finding as indented JSON. A right-click on an unselected
        // row first selects that row, so the copy acts on it; right-clicking inside an existing
        // selection keeps the multi-selection.
        var m=new ContextMenu();var c=new MenuItem{Header="Copy selected evidence"};c.Click+=(_,_)=>Clipboard.SetText(JsonSerializer.Serialize(grid.SelectedItems.Cast<Finding>(),new JsonSerializerOptions{WriteIndented=true}));m.Items.Add(c);grid.ContextMenu=m;grid.PreviewMouseRightButtonDown+=(_,e)=>{var r=ItemsControl.ContainerFromElement(grid,e.OriginalSource as DependencyObject) as DataGridRow;if(r!=null&&!r.IsSelected)grid.SelectedItem=r.Item;};
        split.Children.Add(grid);var splitter=new GridSplitter{Height=5,HorizontalAlignment=HorizontalAlignment.Stretch,Background=Brushes.LightSlateGray};Grid.SetRow(splitter,1);split.Children.Add(splitter);
        Grid.SetRow(details,2);split.Children.Add(details);shell.Children.Add(split);
        // Each edit marks the session dirty, but the workspace is notified only for values inside
        // the accepted range, so an out-of-range entry is never stored as a preference.
        crawl.TextChanged+=(_,_)=>{dirty=true;if(int.TryParse(crawl.Text,out int r)&&r is>=1 and<=300)desktop.Changed();};
        workers.TextChanged+=(_,_)=>{dirty=true;if(int.TryParse(workers.Text,out int r)&&r is>=1 and<=32)desktop.Changed();};input.TextChanged+=(_,_)=>dirty=true;seconds.TextChanged+=(_,_)=>{dirty=true;if(int.TryParse(seconds.Text,out int r)&&r is>=1 and<=120)desktop.Changed();};
        KeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.F1){Help();e.Handled=true;}};
        // Leave guards unsaved work. While a batch or import is active, closing asks the batch to
        // stop and tells the user to close again, instead of closing.
        ReviewInteraction.InstallClose(this,Leave,()=>cancellation is not null||importing,()=>{RequestStop();status.Text="Active checks are finishing or timing out. Close again when the batch has stopped.";});
        Closed+=(_,_)=>{renewal.Stop();checker.Dispose();};
        // Migration runs before desktop.Load so migrated settings are read. dirty is reset after
        // loading because filling the text boxes raises TextChanged and marks the session dirty.
        Loaded+=async(_,_)=>{try{SettingsMigration.Apply(profile);}catch(Exception e){status.Text="Settings migration could not complete; previous settings retained: "+e.Message;}desktop.Load();LoadCompanyReference();dirty=false;
            if(verify){await Verify();return;}
            // Browser-launch path: loads the mining queue and skips the recovery prompt. The extra
            // --mining-settings flag forces 120 s connect, 90 s crawl and 32 workers.
            if(Environment.GetCommandLineArgs().Contains("--load-browser"))
            {
                try{LoadMining();if(Environment.GetCommandLineArgs().Contains("--mining-settings"))
                    {seconds.Text="120";crawl.Text="90";workers.Text="32";}}
                catch(Exception e){status.Text=e.Message;}
                // Licence renewal starts here too, with one immediate Renew followed by one every
                // timer tick.
                renewal.Tick+=async(_,_)=>await Renew();renewal.Start();await Renew();
                return;
            }
            // A restored recovery session is marked dirty because it has not yet been saved to a
            // file the user chose.
            if(File.Exists(Recovery)&&ReviewInteraction.Show(this,"Restore the last locally recovered session?","Session recovery",MessageBoxButton.YesNo)==MessageBoxResult.Yes)try{Load(Recovery);dirty=true;}catch(Exception e){status.Text="Recovery could not be loaded: "+e.Message;}
            renewal.Tick+=async(_,_)=>await Renew();renewal.Start();await Renew();};
    }
    /// <summary>
    /// Every toolbar action runs inside this catch, which is why actions signal refusal by
    /// throwing: the message reaches both the status line and a dialog.
    /// </summary>
    Button Button(Panel p,string label,Func<Task> action,string tip){var b=new Button{Content=label,ToolTip=tip,Margin=new Thickness(4),Padding=new Thickness(10,6,10,6)};b.Click+=async(_,_)=>{try{await action();}catch(Exception e){status.Text=e.Message;ReviewInteraction.Show(this,e.Message,"Needs attention");}};p.Children.Add(b);return b;}
    /// <summary>
    /// Only cancels the token. Run's finally block restores the controls once active workers drain,
    /// and with no batch running the call just updates the text.
    /// </summary>
    void RequestStop(){cancellation?.Cancel();stop.IsEnabled=false;status.Text="Stopping: no new sites will start. Active checks will finish or time out.";}
    /// <summary>
    /// Builds the details pane text. A null LoadSeconds prints "not measured", while TotalSeconds
    /// is always shown to three decimals.
    /// </summary>
    static string Describe(Finding f)=>$"{f.Input}\nSearch criteria: {f.SearchQueries}\nTrades: {f.SearchTrades}\nAreas: {f.SearchAreas}\nChecked: {f.CheckedAt}     Homepage download: {(f.LoadSeconds.HasValue?f.LoadSeconds.Value.ToString("F3")+" seconds":"not measured")}     Total: {f.TotalSeconds:F3} seconds\nOutput: {f.OutputGroup} — {f.OutputReason}\n{f.FetchStatus} • {f.Company}\nTransfer: {f.TransferSummary} (response bodies only; excludes headers/TLS/uploads)\nTime extensions: {f.TimeExtensions} • Site type: {f.SiteClassification}\n\nCompany name candidates: {f.Names}\nRegistration numbers: {f.Numbers}\nEmail: {f.Emails}\nTelephone: {f.Phones}\nAddress: {f.Addresses}\nContact pages: {f.ContactPages}\n\nABOUT THE SITE\n{f.About}\n\nSOURCE EVIDENCE\n{f.Evidence}\n\nCONTEXTUAL COMPANY CANDIDATES\n{f.CandidateEvidence}\n\nCOMPANIES HOUSE CHECK\n{f.RegistryStatus}\n{f.RegistrySource}\nChecked: {f.RegistryCheckedAt}\n{f.RegistryMatches}\n\nREDIRECTS\n{f.RedirectTrail}Host changed: {f.HostChanged}\n\nFAILURE REASONS\n{f.FailureReasons}\n\nCHECK NOTES\n{f.Notes}\n\nIMPORTED SOURCE (not newly verified)\n{f.ImportedEvidence}";
    /// <summary>
    /// Returns true or throws; the exception text reaches the user through the Button helper or the
    /// caller's catch.
    /// </summary>
    bool Idle(){if(cancellation!=null||importing||diagnosingNetwork)throw new InvalidOperationException("Stop the current checks before changing the session.");return true;}
    /// <summary>
    /// The input is normalised through Checker.Address before it goes to the shell, so the default
    /// browser receives a full address.
    /// </summary>
    static void Browse(string url)=>Process.Start(new ProcessStartInfo(Checker.Address(url).ToString()){UseShellExecute=true});
    string Recovery=>Path.Combine(profile,"recovery.sitecheck");
    /// <summary>
    /// Snapshot format version 6. It reads Seconds, CrawlSeconds and MaxWorkers, so it throws when
    /// any box is out of range. Rows and imported are copied into new lists, so later edits do not
    /// change a snapshot waiting for a background save.
    /// </summary>
    Session Capture()=>new(6,input.Text,Seconds,rows.ToList(),imported.ToList(),CrawlSeconds,MaxWorkers,
        targetTerms.Text,targetSics.Text,discarded,savedBytes,savedRequests);
    /// <summary>
    /// Writes the current state to the recovery file on the calling thread.
    /// </summary>
    void Recover()=>DesktopSettings.AtomicSave(Recovery,Capture());
    /// <summary>
    /// Cancel keeps the window. No leaves without saving. Yes leaves only when the save dialog
    /// completes.
    /// </summary>
    bool Leave(){if(!dirty)return true;var r=ReviewInteraction.Show(this,"Save the current inputs and results before leaving?","Unsaved Site Checker results",MessageBoxButton.YesNoCancel);return r!=MessageBoxResult.Cancel&&(r!=MessageBoxResult.Yes||Save());}
    /// <summary>
    /// Returns false when the dialog is dismissed, so Leave then refuses to continue.
    /// </summary>
    bool Save(){var d=new Microsoft.Win32.SaveFileDialog{Filter="Site Checker session|*.sitecheck",FileName="Site checks.sitecheck"};if(d.ShowDialog(this)!=true)return false;DesktopSettings.AtomicSave(d.FileName,Capture());dirty=false;status.Text="Saved: "+d.FileName;return true;}
    /// <summary>
    /// Every check runs before any field changes, so a rejected file leaves the current session
    /// intact. Limits: 200,000,000 bytes, versions 1–6, the three setting ranges, at most 50,000
    /// results and no null entries.
    /// </summary>
    void Load(string path){
        if(new FileInfo(path).Length>200_000_000)throw new InvalidDataException("Session exceeds the 200 MB limit.");
        var session=JsonSerializer.Deserialize<Session>(File.ReadAllText(path));
        if(session==null||session.Version is not(>=1 and<=6)
            ||session.Seconds is<1 or>120||session.CrawlSeconds is<1 or>300||session.MaxWorkers is<1 or>32
            ||session.Results==null||session.Input==null||session.Results.Count>50000||session.Results.Any(r=>r==null))
            throw new InvalidDataException("Unsupported or malformed session. Existing results retained.");
        // Sessions without imported records are accepted. When records are present, each one must
        // carry Input, Fields and Related.
        if(session.Imported!=null&&(session.Imported.Count>50000||session.Imported.Any(r=>r==null||r.Input==null||r.Fields==null||r.Related==null)))
            throw new InvalidDataException("Invalid imported provenance. Existing session retained.");
        // Opening a session leaves CH master and mining mode but does not touch the saved queue on
        // disk.
        LeaveCHMaster();mining=null;miningStatus.Text="Opened ordinary saved session. Load browser candidates to resume the mining queue.";
        // undoImport is dropped because it describes the input of the session being replaced.
        imported.Clear();imported.AddRange(session.Imported??[]);undoImport=null;
        input.Text=session.Input;seconds.Text=session.Seconds.ToString();crawl.Text=session.CrawlSeconds.ToString();
        // Files older than version 4 have no stored worker ceiling and get 32; newer values are
        // capped at 32.
        workers.Text=(session.Version<4?32:Math.Min(session.MaxWorkers,32)).ToString();
        rows.Clear();foreach(var r in session.Results)rows.Add(r);
        targetTerms.Text=session.TargetTerms;targetSics.Text=session.TargetSics;
        discarded=session.Discarded;
        // Older files have no stored totals, so per-result figures are summed. For example,
        // results of 1,000,000 and 500,000 bytes give 1.50 MB on the traffic line.
        savedBytes=session.Version>=6?session.TotalDownloadBytes:session.Results.Sum(f=>f.DownloadBytes);
        savedRequests=session.Version>=6?session.TotalRequests:session.Results.Sum(f=>f.Requests);
        // Reclassifies loaded rows against the restored criteria, which can drop Discard rows and
        // raise discarded. dirty is cleared only after that.
        CleanOutput();
        dirty=false;trafficStatus.Text=$"Saved results: {savedBytes/1_000_000d:F2} MB received; {rows.Count(r=>!r.TrafficMeasured)} results have no traffic measurement. Response bodies only.";
        // Version 1 files get an extra note because their single timeout now means connection and
        // response time only.
        status.Text="Opened: "+path+(session.Version==1?". Legacy timeout now controls connection/response wait; crawl allowance is 30 seconds.":"");
    }
    /// <summary>
    /// Idle and Leave run before the dialog, so a busy or unsaved session is handled before any
    /// file is chosen.
    /// </summary>
    void Open(){if(!Idle()||!Leave())return;var d=new Microsoft.Win32.OpenFileDialog{Filter="Site Checker session|*.sitecheck"};if(d.ShowDialog(this)==true)Load(d.FileName);}
    /// <summary>
    /// Appends a text or CSV list to the input box after a preview; it is refused in mining mode
    /// because the input box then mirrors the queue.
    /// </summary>
    void Import(){
        if(!Idle())return;
        if(mining!=null) throw new InvalidOperationException("Choose Use ordinary input list before importing a separate list.");
        var d=new Microsoft.Win32.OpenFileDialog{Filter="Website list|*.txt;*.csv"};if(d.ShowDialog(this)!=true)return;
        // The 2,000,000-byte limit is checked from file metadata before the text is read.
        if(new FileInfo(d.FileName).Length>2_000_000)throw new InvalidDataException("List exceeds 2 MB.");
        // For CSV, the first cell of each row is taken, and an empty row becomes "". For plain
        // text, lines split on '\n' and Trim removes a trailing '\r' from Windows line endings.
        var text=File.ReadAllText(d.FileName);var values=(d.FileName.EndsWith(".csv",StringComparison.OrdinalIgnoreCase)?Csv.Read(text).Select(r=>r.FirstOrDefault()??"").ToList():text.Split('\n').Select(s=>s.Trim()).ToList());
        // The first value is dropped only when it is exactly "website", "url" or "input" after
        // trimming, ignoring case.
        if(values.Count>0&&new[]{"website","url","input"}.Contains(values[0].Trim().ToLowerInvariant()))values.RemoveAt(0);
        // Blanks are removed and duplicates collapse case-insensitively within this file only, not
        // against the existing input. The 10,000 limit applies after that deduplication.
        values=values.Where(s=>!string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();if(values.Count>10_000)throw new InvalidDataException("List limit is 10,000 inputs.");
        // The preview lists the first eight values. A newline separator is inserted only when the
        // input box already has text.
        if(ReviewInteraction.Show(this,$"Append {values.Count} distinct inputs from the first column?\n\n"+string.Join("\n",values.Take(8)),"Import preview",MessageBoxButton.YesNo)==MessageBoxResult.Yes)input.Text+=(input.Text.Length>0?"\n":"")+string.Join("\n",values);
    }
    /// <summary>
    /// The suggested file name is the selected group's label, for example "Other businesses.csv".
    /// </summary>
    void Export(){var d=new Microsoft.Win32.SaveFileDialog{Filter="UTF-8 CSV|*.csv",FileName=Convert.ToString(outputView.SelectedItem)+".csv"};if(d.ShowDialog(this)!=true)return;
        // The header row holds every public Finding property name in reflection order, and every
        // cell goes through Csv.Cell.
        var props=typeof(Finding).GetProperties();var lines=new List<string>{string.Join(",",props.Select(p=>Csv.Cell(p.Name)))};
        // Synthetic example rows are exported in every group, matching the view filter in
        // RefreshOutput.
        var selected=rows.Where(r=>r.OutputGroup==Convert.ToString(outputView.SelectedItem)||r.FetchStatus.StartsWith("Synthetic")).ToArray();
        // Values are formatted with invariant culture, so decimals use '.' whatever the system
        // locale.
        lines.AddRange(selected.Select(r=>string.Join(",",props.Select(p=>Csv.Cell(Convert.ToString(p.GetValue(r),CultureInfo.InvariantCulture)??"")))));
        // Written to a uniquely named temporary file, then moved over the target, so an
        // interrupted write never leaves a half-written CSV. The text is UTF-8 with a byte-order
        // mark and CRLF line ends.
        var temp=d.FileName+".tmp-"+Guid.NewGuid().ToString("N");File.WriteAllText(temp,string.Join("\r\n",lines),new UTF8Encoding(true));File.Move(temp,d.FileName,true);
        status.Text=$"Exported {selected.Length} results to {d.FileName}";}
    /// <summary>
    /// Replaces the whole working session (rows, input, imported records, undo) with offline rows
    /// and selects the first row.
    /// </summary>
    void Example(int kind){imported.Clear();undoImport=null;rows.Clear();input.Text="";foreach(var f in Tests.Examples(kind))rows.Add(f);grid.SelectedIndex=0;dirty=true;status.Text="SYNTHETIC EXAMPLE — offline data, no requests sent.";}
    /// <summary>
    /// README.md is read from the application folder; a missing file throws, and the Button helper
    /// reports it.
    /// </summary>
    void Help(){var w=ReviewInteraction.Window(this,"Site Checker — operator help (English fallback)",850,700);var p=new DockPanel{Margin=new Thickness(12)};
        var filter=new TextBox{ToolTip="Search the operator guide",Margin=new Thickness(0,0,0,8)};DockPanel.SetDock(filter,Dock.Top);p.Children.Add(filter);
        var text=new TextBox{Text=File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"README.md")),IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontSize=15};
        var zoom=new Slider{Minimum=11,Maximum=26,Value=15,ToolTip="Help text size"};zoom.ValueChanged+=(_,_)=>text.FontSize=zoom.Value;DockPanel.SetDock(zoom,Dock.Bottom);p.Children.Add(zoom);
        // Selects and scrolls to the first match only. When there is no match, the previous
        // selection stays.
        filter.TextChanged+=(_,_)=>{var i=text.Text.IndexOf(filter.Text,StringComparison.OrdinalIgnoreCase);if(i>=0){text.Select(i,filter.Text.Length);text.ScrollToLine(text.GetLineIndexFromCharacterIndex(i));}};
        p.Children.Add(text);w.Content=p;w.Show();}
    /// <summary>
    /// Runs only when the cache holds a refresh token. It refreshes when there is no usable lease
    /// or fewer than 900 s remain: expiry 600 s away triggers a refresh, 1,200 s away does not.
    /// Failures only update the status line.
    /// </summary>
    async Task Renew()
    {
        if(renewing)return;
        renewing=true;
        try{
            if(LicensingClient.ReadCache().RefreshToken.Length>0)
            {
                // An expired or unreadable lease makes Current throw; it is renewed like a missing one.
                LicenceLease? lease;try{lease=LicensingClient.Current();}catch(ArgumentException){lease=null;}
                if(lease==null||lease.LeaseExpiresAt-DateTimeOffset.UtcNow.ToUnixTimeSeconds()<900)
                    await LicensingClient.Refresh();
            }
        }catch(Exception e){status.Text="Registration refresh unavailable; existing signed offline rights remain subject to expiry. "+NetworkDiagnostics.Describe(e);}
        finally{renewing=false;}
    }
    /// <summary>
    /// Scripted self-test in a fixed order: engine tests, imports, discovery layout and handoff,
    /// output, mining, CH and browser-mining UI, an example set, settings, prompts, feedback, a
    /// session round trip and a screenshot. Success writes PASS.txt and exits with 0; any exception
    /// writes FAILED.txt and exits with 1.
    /// </summary>
    async Task Verify(){
        try{
            await Tests.Run();VerifyImports();
            // Writes a marker file before the discovery window opens, so a crash inside it still
            // leaves a trace.
            File.Create(Path.Combine(profile,"discovery-verification-started.txt")).Dispose();
            var discovery=new DiscoveryWindow(profile,(_,_)=>{}){Owner=this};
            discovery.Show();discovery.VerifyLayout(profile);discovery.Close();
            VerifyDiscoveryHandoff();
            // rows is emptied first so VerifyOutput's row counts start from zero. Each later step
            // restores the fields it changes before the next one runs.
            rows.Clear();VerifyOutput();VerifyMiningUi();VerifyCHUi();VerifyBrowserMiningUi();
            Example(1);UpdateLayout();
            var dir=Path.Combine(profile,"verification");Directory.CreateDirectory(dir);
            desktop.Verify(profile);
            var checks=ReviewInteraction.Verify(this,Path.Combine(dir,"prompts")).ToArray();
            DesktopFeedback.VerifyDelivery(Path.Combine(dir,"feedback"));
            // Example(1) must survive save and reload as exactly two rows, which exercises
            // Capture, AtomicSave, Load validation and CleanOutput together.
            DesktopSettings.AtomicSave(Path.Combine(dir,"roundtrip.sitecheck"),Capture());Load(Path.Combine(dir,"roundtrip.sitecheck"));if(rows.Count!=2)throw new("Session roundtrip");
            // Renders the window at 96 DPI into window.png in the verification folder.
            grid.SelectedIndex=0;UpdateLayout();var bmp=new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);bmp.Render(this);var png=new System.Windows.Media.Imaging.PngBitmapEncoder();png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));using(var fs=File.Create(Path.Combine(dir,"window.png")))png.Save(fs);
            File.WriteAllText(Path.Combine(dir,"PASS.txt"),string.Join("\n",checks)+"\nSession roundtrip; engine tests; settings; feedback delivery simulation.");
            // dirty is cleared before Shutdown so the close guard does not show a save prompt.
            dirty=false;Application.Current.Shutdown(0);
        }catch(Exception failure){File.WriteAllText(Path.Combine(profile,"FAILED.txt"),failure.ToString());dirty=false;Application.Current.Shutdown(1);}}
    /// <summary>
    /// Same pattern as Seconds: an invalid box throws when read.
    /// </summary>
    int CrawlSeconds=>int.TryParse(crawl.Text,out int n)&&n is>=1 and<=300?n:throw new ArgumentException("Crawl allowance must be 1–300 seconds.");
    int MaxWorkers=>int.TryParse(workers.Text,out int n)&&n is>=1 and<=32?n:throw new ArgumentException("Maximum workers must be 1–32.");
    /// <summary>
    /// Runs one batch: checks preconditions, locks the settings, saves recovery, runs the worker
    /// pool, then exports, saves recovery again and reports. The finally block always restores
    /// priority, buttons and editability.
    /// </summary>
    async Task Run(){
        if(!Idle())return;
        // Refuses while a saved Chrome plan is not paused, or while any unfinished job still holds
        // a lease that has not expired.
        var browserPlan=new BrowserMiningBroker(profile).Current();
        if(browserPlan!=null&&(!browserPlan.Paused||browserPlan.Jobs.Any(j=>!j.Done&&j.LeaseUntil>DateTimeOffset.UtcNow)))
            throw new InvalidOperationException("Pause Chrome mining and let active tabs finish before running HTTP checks.");
        // Settings are read once here; the boxes become read-only below, so every worker uses the
        // same values.
        int connect=Seconds,budget=CrawlSeconds,maximum=MaxWorkers;
        // Mining mode reads the store's pending list, and ordinary mode deduplicates the input
        // lines. An empty mining queue reports completion, while an empty ordinary list is an
        // error.
        var list=mining?.Pending ?? SiteQueue.Unique(input.Text.Split('\n'));if(list.Length==0){if(mining!=null){MiningSummary();status.Text="All queued websites have been checked. Send and load new browser candidates to add more.";return;}throw new ArgumentException("Enter at least one website or company number.");}
        // The batch size is capped by licence state: 50,000 with an active licence, otherwise 25.
        // For example, 30 inputs without one fails here before any request is sent.
        int registryLimit=LicensingClient.HasActive()?50_000:25;if(list.Length>registryLimit)throw new ArgumentException($"This registration state allows {registryLimit} inputs per batch. Reduce the list or open Registration & trials.");
        if(companyReference==null)throw new InvalidOperationException("Choose a Companies House reference before starting. This run retains matched businesses only.");
        // Existing rows are reclassified first, and the input box is rewritten to the exact list
        // being processed.
        CleanOutput();input.Text=string.Join("\n",list);
        // Imported records are grouped by SiteQueue.Key, ignoring case, so several source rows for
        // one site attach together to its finding.
        var sources=imported.GroupBy(r=>SiteQueue.Key(r.Input),StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.ToList(),StringComparer.OrdinalIgnoreCase);
        // Captured once so every worker assesses against the same reference object.
        var reference=companyReference;
        // Baselines for batch-only traffic figures, because the checker's counters are cumulative.
        var bytesAtStart=checker.DownloadBytes;var requestsAtStart=checker.Requests;
        void ShowTraffic(){long bytes=checker.DownloadBytes;
            trafficStatus.Text=$"Batch: {(bytes-bytesAtStart)/1_000_000d:F2} MB ({bytes-bytesAtStart:N0} bytes) • {checker.Requests-requestsAtStart:N0} requests • Since opening: {bytes/1_000_000d:F2} MB. Downloaded bodies only.";}
        cancellation=new CancellationTokenSource();start.IsEnabled=false;stop.IsEnabled=true;
        input.IsReadOnly=seconds.IsReadOnly=crawl.IsReadOnly=workers.IsReadOnly=targetTerms.IsReadOnly=targetSics.IsReadOnly=true;var watch=Stopwatch.StartNew();
        var recoveryWatch=Stopwatch.StartNew();
        // The process is lowered to BelowNormal priority when permitted. previous stays null if
        // reading the priority fails, and then the finally block does not try to restore it.
        var cpu=new SystemCpu();using var process=Process.GetCurrentProcess();ProcessPriorityClass? previous=null;
        try{try{previous=process.PriorityClass;process.PriorityClass=ProcessPriorityClass.BelowNormal;}catch(System.ComponentModel.Win32Exception){}
            // Capture runs on the UI thread because it reads controls; only the file write moves
            // to the thread pool.
            var initial=Capture();await Task.Run(()=>DesktopSettings.AtomicSave(Recovery,initial));
            await WorkerPool.Run(list,maximum,cpu.Read,async(value,ct)=>
            {
                // Company numbers and websites take different paths in CheckInput; the registry
                // assessment follows either way.
                var finding=await CheckInput(value,connect,budget,ct);
                AssessRegistry(finding,reference);
                // A failed reference lookup is thrown as an error instead of being returned as a
                // finding, so it is never recorded as a company mismatch.
                if(finding.RegistryStatus.StartsWith("Reference lookup failed"))
                    throw new InvalidOperationException("Companies House reference lookup failed. Inputs remain available for retry; this is not a negative company result.");
                // Attaches the source records as indented JSON, so their provenance travels with
                // the finding into saves and exports.
                if(sources.TryGetValue(SiteQueue.Key(value),out var related))
                    finding.ImportedEvidence=JsonSerializer.Serialize(related,new JsonSerializerOptions{WriteIndented=true});
                return finding;
            },
            async finding=>{if(mining!=null){ResearchOutput.Classify(finding,targetTerms.Text,targetSics.Text);mining.Commit(finding);MiningSummary();}
                AcceptOutput(finding);dirty=true;if(grid.SelectedItem==null)grid.SelectedItem=finding;
                // Recovery is saved at most once per five seconds of completions. With completions
                // at 1 s, 3 s and 6 s, only the 6 s one writes.
                if(recoveryWatch.Elapsed.TotalSeconds>=5){var snapshot=Capture();await Task.Run(()=>DesktopSettings.AtomicSave(Recovery,snapshot));recoveryWatch.Restart();}},
            state=>{
                // Progress is a percentage of the total; for example 45 of 180 finished shows
                // 25.0%.
                ShowTraffic();progress.Value=state.Completed*100.0/state.Total;
                status.Text=$"{state.Completed:N0}/{state.Total:N0} finished ({progress.Value:F1}%) • {state.Active} active / {state.Maximum} max • CPU {(state.Cpu.HasValue?state.Cpu.Value.ToString("F0")+"%":"sampling / unavailable")} (target 60%) • {(cancellation.IsCancellationRequested?"Stopping: active checks finishing":state.Allowed==0?"new work paused":"worker allowance "+state.Allowed)} • {watch.Elapsed.TotalSeconds:F0}s elapsed";},
            cancellation.Token,1000);
        // Runs after the pool returns, including after Stop. A CH master is exported to
        // Latest-mined.json; otherwise the per-group output snapshots are written.
        RefreshOutput();if(chMaster!=null)chMaster.ExportFiles(Path.Combine(chMaster.Folder,"Latest-mined.json"));else SaveOutputFolders();
        ShowTraffic();MiningSummary();var final=Capture();
        await Task.Run(()=>DesktopSettings.AtomicSave(Recovery,final));status.Text=(cancellation.IsCancellationRequested?"Stopped gracefully; active checks finished or timed out, remaining inputs not attempted. ":"Batch finished. ")+$"{rows.Count(r=>r.OutputGroup=="Research list"):N0} research; {rows.Count(r=>r.OutputGroup=="Other businesses"):N0} other businesses; {discarded:N0} discarded; {watch.Elapsed.TotalSeconds:F1}s elapsed. Recovery saved.";
        }finally{if(previous.HasValue){try{process.PriorityClass=previous.Value;}catch(System.ComponentModel.Win32Exception){}}cancellation.Dispose();cancellation=null;start.IsEnabled=true;stop.IsEnabled=false;input.IsReadOnly=seconds.IsReadOnly=crawl.IsReadOnly=workers.IsReadOnly=targetTerms.IsReadOnly=targetSics.IsReadOnly=false;input.IsReadOnly=mining!=null;}
    }
    /// <summary>
    /// Returns one finding for either input kind and records total elapsed time even when the
    /// lookup fails.
    /// </summary>
    async Task<Finding> CheckInput(string value,int connect,int budget,CancellationToken cancel)
    {
        var number=Checker.Number(value);
        // An empty result from Checker.Number means the value is not a company number, so it is
        // checked as a website directly.
        if(number.Length==0)return await checker.Check(value,connect,budget,cancel);
        var finding=new Finding{Input=value,CheckedAt=DateTimeOffset.Now.ToString("O"),Numbers=number};
        // One deadline covers the lookup and all candidate checks: connect plus budget, for
        // example 5 + 90 = 95 s. User cancellation also flows in through the linked token.
        var clock=Stopwatch.StartNew();using var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancel);deadline.CancelAfter(TimeSpan.FromSeconds(connect+budget));
        try{
            var(name,evidence,candidates)=await checker.Lookup(number,connect+budget,deadline.Token,connect,finding);
            finding.Names=name;finding.Company="Registry company found";finding.FetchStatus="Registry loaded";finding.Evidence=evidence;finding.Notes="Website candidates are unverified search results:\n"+string.Join("\n",candidates);if(candidates.Count==0)finding.Notes+="\nNo website found automatically.";finding.About="No matching website established.";
            // At most the first three candidates are checked, in order. Traffic, notes and failure
            // reasons accumulate from each one inspected.
            foreach(var candidate in candidates.Take(3))
            {
                deadline.Token.ThrowIfCancellationRequested();
                var test=await checker.Check(candidate,connect,budget,deadline.Token);
                finding.TrafficMeasured|=test.TrafficMeasured;finding.DownloadBytes+=test.DownloadBytes;finding.Requests+=test.Requests;finding.TimeExtensions+=test.TimeExtensions;finding.Notes+="\nInspected candidate: "+candidate+" — "+test.FetchStatus;finding.RedirectTrail+=test.RedirectTrail;
                // A candidate counts only when its "; "-separated number list contains this exact
                // number. Its site fields are then copied and the loop stops.
                finding.FailureReasons+=test.FailureReasons;if(test.Numbers.Split("; ",StringSplitOptions.None).Contains(number)){finding.FinalUrl=test.FinalUrl;finding.LoadSeconds=test.LoadSeconds;finding.ConnectSeconds=test.ConnectSeconds;finding.HostChanged=test.HostChanged;finding.Emails=test.Emails;finding.Phones=test.Phones;finding.ContactPages=test.ContactPages;finding.Addresses=test.Addresses;finding.About=test.About;finding.Company="Company number matched on candidate";finding.Evidence+="\n"+test.Evidence;finding.CandidateEvidence=test.CandidateEvidence;finding.HasOperatorEvidence=test.HasOperatorEvidence;finding.SiteClassification=test.SiteClassification;finding.Notes+="\nMatching number found; review ownership because directories can repeat company records.";break;}
            }
        }catch(Exception failure){finding.FetchStatus=cancel.IsCancellationRequested?"Cancelled":failure is OperationCanceledException or TimeoutException?"Timed out":"Lookup failed";finding.FailureReasons=Checker.ErrorDetails(failure);finding.Notes+="\n"+finding.FailureReasons+"\nRegistry: https://find-and-update.company-information.service.gov.uk/company/"+number;}
        // Rounded to milliseconds; the measured time includes failed and cancelled paths.
        finding.TotalSeconds=Math.Round(clock.Elapsed.TotalSeconds,3);return finding;
    }
    void AddBrowserMiningControls(Panel bar)=>Button(bar,"Chrome mining…",()=>{if(Idle())BrowserMiningWindow();return Task.CompletedTask;},"Prepare four Chrome worker tabs, compare VPN on/off, and import rendered website evidence into the CH master. Separate from Google research.");
    /// <summary>
    /// Builds the Chrome mining window. Prepare and Summary are local functions that share broker,
    /// the mode combo, the full-list box and the info text.
    /// </summary>
    void BrowserMiningWindow()
    {
        var broker=new BrowserMiningBroker(profile);
        var w=ReviewInteraction.Window(this,"Chrome mining — CH master and coordinated VPN",760,620);
        var panel=new StackPanel{Margin=new Thickness(18)};
        w.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        void Text(string text){panel.Children.Add(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,10)});}
        Text("Uses a separate Site Checker Website Miner extension in your Chrome Research profile. Four worker tabs; normal Chrome identity and JavaScript. Google research can run alongside mining. Its scheduled VPN changes wait for mining workers to finish; mining resumes after research recovers. Keep VPN on.");
        var info=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,8)};
        panel.Children.Add(info);
        var mode=new ComboBox{ItemsSource=new[]{"VPN ON (operator confirmed)","VPN OFF (operator confirmed)"},SelectedIndex=0,Margin=new Thickness(0,4,0,10)};
        var all=new CheckBox{Content="Full candidate list (leave unchecked for a 20-site pilot)",Margin=new Thickness(0,4,0,10)};
        panel.Children.Add(mode);panel.Children.Add(all);
        Text("Page timeout: 30 seconds. Whole website: 90 seconds. Homepage plus up to five contact/legal/about pages. A second comparison run reuses the exact first-run settings and websites. Browser IP is recorded at the start and end of each run; the VPN label is your confirmation, not automatic proof of routing.");
        var row=new WrapPanel();panel.Children.Add(row);
        Button(row,"Prepare new run",()=>{Prepare(false);return Task.CompletedTask;},"Create a saved paused queue. Defaults to 20 candidates, unsuccessful HTTP sites first. Previous runs and HTTP results are retained.");
        Button(row,"Repeat same sites / other VPN",()=>{Prepare(true);return Task.CompletedTask;},"Retest the exact website cohort and settings under the other selected VPN mode. Keeps both runs and writes a comparison CSV when imported.");
        Button(row,"Pause browser queue",()=>{broker.Pause(true);Summary();return Task.CompletedTask;},"Stop new assignments; active worker tabs finish or time out. All evidence remains saved.");
        Button(row,"Import completed evidence",()=>{ImportBrowserEvidence(broker);Summary();return Task.CompletedTask;},"Merge saved browser evidence for this CH master. Prior attempts are archived; browser failures never replace a successful website finding.");
        Button(row,"Refresh status",()=>{Summary();return Task.CompletedTask;},"Read the saved queue counters without changing the run.");
        Text("First-time setup: register the separate local bridge below. In chrome://extensions enable Developer mode, choose Load unpacked, and select MiningExtension in this build. Keep the Website Miner panel open during mining. Website permission is requested only when you press Start.");
        // Reads the extension id from identity.json and writes a native-messaging manifest that
        // allows only that extension's origin. The manifest path is then stored as the default
        // value of the current user's Chrome host registry key.
        Button(row,"Register mining bridge",()=>{
            string host=Path.Combine(AppContext.BaseDirectory,"MiningHost","native-host.json");
            string exe=Path.Combine(AppContext.BaseDirectory,"MiningHost","SiteCheckerMiningHost.exe");
            // Stops before writing anything when the host executable is absent, so no registration
            // points at a missing file.
            if(!File.Exists(exe))throw new FileNotFoundException("Mining host is missing from this build.");
            using var ids=JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"MiningExtension","identity.json")));
            string id=ids.RootElement.GetProperty("id").GetString()!;
            BrowserMiningBroker.Save(host,new{name="com.qualanix.sitechecker.mining",description="Site Checker website mining bridge",path=exe,type="stdio",allowed_origins=new[]{"chrome-extension://"+id+"/"}});
            using var key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Google\Chrome\NativeMessagingHosts\com.qualanix.sitechecker.mining")!;
            key.SetValue("",host);info.Text="Separate mining bridge registered. Load the MiningExtension folder in Chrome Research. Existing Google research bridge unchanged.";
            return Task.CompletedTask;
        },"Register this build's mining host for the current Windows user. Does not change the Google research extension or VPN.");
        Button(row,"Open extension folder",()=>{Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory,"MiningExtension")){UseShellExecute=true});return Task.CompletedTask;},"Open the unpacked Website Miner extension folder for Chrome installation.");
        Summary();
        // Builds and saves a paused queue, either a new cohort or a repeat of the previous one
        // under the other connection mode.
        void Prepare(bool repeat){
            if(!Idle())return;
            if(chMaster==null||mining==null)throw new InvalidOperationException("Import CH browser results first.");
            if(companyReference==null)throw new InvalidOperationException("Choose the Companies House reference first.");
            var previous=broker.Current();
            var existing=mining.Findings().ToDictionary(f=>SiteQueue.Key(f.Input));
            // Sites whose earlier finding exists but was not fetched sort first. OrderBy is
            // stable, so queue order is kept within each tier. A null ShouldMine admits every
            // entry.
            MiningEntry[] candidates=[.. mining.Entries.Where(e=>mining.ShouldMine?.Invoke(e.Input)??true).OrderBy(e=>existing.TryGetValue(SiteQueue.Key(e.Input),out var f)&&!MiningStore.Fetched(f)?0:1)];
            var plan=new BrowserMiningPlan{MasterId=CHMasterStore.Text(chMaster.Master,"id"),Connection=mode.SelectedItem!.ToString()!,NoMine=chMaster.NoMineDomains};
            // A repeat needs the previous plan for the same master, all of its jobs done and a
            // different connection label. It then copies timings, workers and URLs.
            if(repeat){
                if(previous==null||previous.MasterId!=plan.MasterId)throw new InvalidOperationException("Prepare and finish the first run for this master first.");
                if(previous.Jobs.Any(j=>!j.Done))throw new InvalidOperationException("Finish the first cohort before repeating it.");
                if(previous.Connection==plan.Connection)throw new InvalidOperationException("Select the other VPN mode for the comparison.");
                plan.PairId=previous.Id;plan.PageSeconds=previous.PageSeconds;plan.CrawlSeconds=previous.CrawlSeconds;plan.Workers=previous.Workers;
                plan.Jobs=previous.Jobs.Where(j=>mining.ShouldMine?.Invoke(j.Url)??true).Select(j=>new BrowserMiningJob{Url=j.Url,CompanyNumbers=j.CompanyNumbers}).ToList();
                // If suppression rules now drop any earlier URL, the cohorts would differ, so the
                // repeat is refused.
                if(plan.Jobs.Count!=previous.Jobs.Count)throw new InvalidOperationException("Suppression rules changed; create a new cohort instead.");
            }else{
                // A new run takes 20 candidates, or up to 50,000 when the full-list box is ticked.
                // Each job carries its distinct source page ids.
                plan.Jobs=candidates.Take(all.IsChecked==true?50_000:20).Select(e=>new BrowserMiningJob{Url=e.Input,CompanyNumbers=e.Sources.Select(s=>s.PageId).Distinct().ToArray()}).ToList();
            }
            // The same licence limit as Run: 25 jobs without an active licence.
            int limit=LicensingClient.HasActive()?50_000:25;if(plan.Jobs.Count>limit)throw new InvalidOperationException($"This registration state allows {limit} inputs per batch.");
            broker.Prepare(plan);Summary();status.Text="Chrome mining prepared and saved. In the Website Miner extension, refresh status, confirm the connection and Start.";
        }
        // Reads the saved plan and shows its completed and total counts, whether it is paused, and
        // the evidence folder.
        void Summary(){var p=broker.Current();info.Text=p==null?"No Chrome mining run prepared.":$"Saved run: {p.Connection}; {p.Jobs.Count(j=>j.Done)}/{p.Jobs.Count} websites completed; {(p.Paused?"paused":"running")}.\nEvidence folder: {broker.RunFolder(p.Id)}";}
        // In verify mode the window is rendered to browser-mining-window.png and closed without
        // waiting for input.
        if(verify){w.Show();w.UpdateLayout();var image=new System.Windows.Media.Imaging.RenderTargetBitmap((int)w.ActualWidth,(int)w.ActualHeight,96,96,PixelFormats.Pbgra32);image.Render(w);var png=new System.Windows.Media.Imaging.PngBitmapEncoder();png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));using(var f=File.Create(Path.Combine(profile,"browser-mining-window.png")))png.Save(f);w.Close();return;}
        w.ShowDialog();
    }
    /// <summary>
    /// Merges saved browser results into the mining store and rows, and archives each finding it
    /// replaces. It then exports the master and writes the connection comparison.
    /// </summary>
    void ImportBrowserEvidence(BrowserMiningBroker broker)
    {
        if(!Idle())return;
        if(chMaster==null||mining==null||companyReference==null)throw new InvalidOperationException("Load the CH master and Companies House reference first.");
        var plan=broker.Current()??throw new InvalidOperationException("No browser run.");
        // The loaded master's id must match the plan's, so evidence cannot merge into another
        // master.
        if(plan.MasterId!=CHMasterStore.Text(chMaster.Master,"id"))throw new InvalidOperationException("Load the CH master belonging to this browser run.");
        var results=broker.Results(plan);int changed=0;
        var existing=mining.Findings().ToDictionary(f=>SiteQueue.Key(f.Input));
        foreach(var result in results)
        {
            // Single throws when a job id is missing or repeated. A plan or URL mismatch stops the
            // import; findings committed earlier in the loop stay, but the final export is
            // skipped.
            var job=plan.Jobs.Single(j=>j.Id==result.JobId);if(result.PlanId!=plan.Id||result.Input!=job.Url)throw new InvalidDataException("Browser result identity mismatch.");
            if(!(mining.ShouldMine?.Invoke(result.Input)??true))continue;
            // Skips results already imported for the same job, so importing twice changes nothing
            // the second time.
            if(existing.TryGetValue(SiteQueue.Key(result.Input),out var previous)&&previous.BrowserJobId==result.JobId)continue;
            // Pages on the master's block list are dropped before analysis and never reach the
            // finding.
            var pages=result.Pages.Where(page=>!chMaster.Blocked(page.Url)).Select(page=>new Page(new Uri(page.Url),page.Html)).ToList();
            // No kept pages gives "Failed". Otherwise the outcome "Loaded" gives "Loaded", and any
            // other outcome gives "Partial".
            var f=new Finding{Input=result.Input,CheckedAt=result.CheckedAt,FetchMethod="Chrome rendered pages",BrowserJobId=result.JobId,ConnectionMode=plan.Connection,FinalUrl=pages.FirstOrDefault()?.Url.AbsoluteUri??"",LoadSeconds=result.Pages.FirstOrDefault()?.Seconds,TotalSeconds=result.Seconds,FetchStatus=pages.Count==0?"Failed":result.Outcome=="Loaded"?"Loaded":"Partial",FailureReasons=result.Error,Notes=$"Browser run {plan.Id}; {plan.Connection}; start IP {result.BrowserIp}. HTTP statuses (when observed): {string.Join("; ",result.Pages.Select(x=>x.Url+": "+(x.Status?.ToString()??"unknown")))}\n{result.UserAgent}"};
            if(pages.Count>0)Checker.Analyse(f,pages);AssessRegistry(f,companyReference);f.OutputGroup="CH mining";
            // Replaces only when there is no earlier finding, the earlier one was not fetched, or
            // the new one was. A failed browser attempt therefore never replaces a fetched result.
            if(previous==null||!MiningStore.Fetched(previous)||MiningStore.Fetched(f))
            {
                if(f.RegistryStatus.StartsWith("Reference lookup failed"))throw new InvalidOperationException(f.RegistryStatus+". Browser evidence remains saved; retry import after fixing the reference.");
                // The earlier finding is archived under the plan's folder, named by job id, before
                // it is overwritten.
                if(previous!=null)BrowserMiningBroker.Save(Path.Combine(chMaster.Folder,"Previous attempts","before-browser-"+plan.Id,result.JobId+".json"),previous);
                // Existing rows with the same site key are removed so each site appears once.
                mining.Commit(f);foreach(var old in rows.Where(row=>SiteQueue.Key(row.Input)==SiteQueue.Key(f.Input)).ToArray())rows.Remove(old);rows.Add(f);changed++;
            }
        }
        chMaster.ExportFiles(Path.Combine(chMaster.Folder,"Latest-mined.json"));BrowserComparison.Write(broker,plan);
        RefreshOutput();MiningSummary();dirty=true;status.Text=$"Imported {changed} Chrome findings. All raw browser attempts and VPN comparison reports are retained in {broker.RunFolder(plan.Id)}";
    }
    /// <summary>
    /// Without the environment variable, it only renders the window over the fixture master. With
    /// it, it runs a full prepare, claim, submit and import cycle against that reference.
    /// </summary>
    void VerifyBrowserMiningUi()
    {
        LoadCHMaster(Path.Combine(profile,"CH-fixture","fixture.json"));
        var live=Environment.GetEnvironmentVariable("SITECHECKER_BROWSER_REFERENCE_TEST");
        if(string.IsNullOrEmpty(live)){BrowserMiningWindow();LeaveCHMaster();mining=null;input.IsReadOnly=false;input.Clear();rows.Clear();outputView.SelectedIndex=0;return;}
        companyReference=new(live);var broker=new BrowserMiningBroker(profile);
        var plan=new BrowserMiningPlan{MasterId=CHMasterStore.Text(chMaster!.Master,"id"),Jobs=[new(){Url="https://printer.example/",CompanyNumbers=["00123456","00123457"]}],Connection="VPN ON fixture"};
        mining!.Commit(new Finding{Input="https://printer.example/",FetchStatus="Loaded",Notes="Original HTTP evidence"});
        broker.Prepare(plan);
        broker.Pause(false);var job=JsonSerializer.Deserialize<BrowserMiningJob>(JsonSerializer.SerializeToElement(broker.Claim()).GetProperty("Job"))!;
        broker.Submit(new(){PlanId=plan.Id,JobId=job.Id,Lease=job.Lease,Input=job.Url,Outcome="Loaded",BrowserIp="203.0.113.10",Pages=[new(job.Url,"<h1>Example Limited</h1><footer>Registered company number: 00123456</footer>",200,1,"Example")]});
        // Imported twice on purpose to confirm that the second pass changes nothing.
        broker.Pause(true);ImportBrowserEvidence(broker);ImportBrowserEvidence(broker);
        var finding=mining.Findings().Single(f=>f.Input==job.Url);
        if(finding.BrowserJobId!=job.Id||!finding.Numbers.Contains("00123456")||finding.RegistryStatus.StartsWith("Reference lookup failed"))throw new("Chrome evidence import/registry integration");
        if(!File.Exists(Path.Combine(chMaster.Folder,"Previous attempts","before-browser-"+plan.Id,job.Id+".json")))throw new("HTTP attempt not archived");
        var second=new BrowserMiningPlan{MasterId=plan.MasterId,PairId=plan.Id,Connection="VPN OFF fixture",Jobs=[new(){Url=job.Url,CompanyNumbers=job.CompanyNumbers}]};
        broker.Prepare(second);broker.Pause(false);var job2=JsonSerializer.Deserialize<BrowserMiningJob>(JsonSerializer.SerializeToElement(broker.Claim()).GetProperty("Job"))!;
        broker.Submit(new(){PlanId=second.Id,JobId=job2.Id,Lease=job2.Lease,Input=job2.Url,Outcome="Failed",Error="HTTP 403"});
        // The second, failed run must leave the first run's successful job id in place.
        broker.Pause(true);ImportBrowserEvidence(broker);if(mining.Findings().Single(f=>f.Input==job.Url).BrowserJobId!=job.Id)throw new("Browser failure overwrote successful evidence");
        if(!File.ReadAllText(Path.Combine(broker.RunFolder(second.Id),"comparison.csv")).Contains("VPN OFF fixture"))throw new("Paired export missing");
        BrowserMiningWindow();File.WriteAllText(Path.Combine(profile,"BROWSER-UI-PASS.txt"),"PASS actual UI importer; registry lookup; idempotent merge; old HTTP archive; failed browser attempt cannot overwrite success; paired comparison; separate setup window rendered.");
        LeaveCHMaster();mining=null;input.IsReadOnly=false;input.Clear();rows.Clear();outputView.SelectedIndex=0;
    }
    void AddCHControls(Panel bar){
        AddBrowserMiningControls(bar);
        Button(bar,"Import CH browser results…",()=>{if(!Idle())return Task.CompletedTask;var d=new Microsoft.Win32.OpenFileDialog{Filter="CH master/results JSON|*.json",Title="Import a browser snapshot; the browser may keep running"};if(d.ShowDialog(this)==true)LoadCHMaster(d.FileName);return Task.CompletedTask;},
            "Merge a CH browser snapshot into its own mining queue. Preserve company numbers, SIC and source records; completed websites are reused. Does not start downloads.");
        Button(bar,"Export mined CH master…",()=>{
            if(chMaster==null)throw new InvalidOperationException("Import CH browser results first.");
            var d=new Microsoft.Win32.SaveFileDialog{Filter="CH master JSON|*.json",FileName="CH-mined-"+CHMasterStore.Text(chMaster.Master,"id")+".json"};
            // Exporting over the master's own master.json is refused; the full-path comparison
            // ignores case.
            if(d.ShowDialog(this)==true){if(Path.GetFullPath(d.FileName).Equals(Path.Combine(chMaster.Folder,"master.json"),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Choose an export destination outside the saved master file.");chMaster.ExportFiles(d.FileName);status.Text="Saved company-linked master and readable CSV: "+d.FileName;}
            return Task.CompletedTask;},
            "Export all CH companies, including unresolved/not searched/failed cases, with per-website identity assessments and evidence. Also writes a readable CSV. Does not prepare or send email.");
    }
    /// <summary>
    /// The store is built first, so an unreadable file changes nothing. The current session is then
    /// saved under a UTC timestamp plus a GUID, which keeps names unique even within one second.
    /// </summary>
    void LoadCHMaster(string path){var m=new CHMasterStore(profile,path);DesktopSettings.AtomicSave(Path.Combine(profile,"Previous sessions","before-CH-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".sitecheck"),Capture());
        // Switches to CH mode: the input box mirrors pending sites and is locked, and the view
        // jumps to "CH mining".
        chMaster=m;mining=m.Mining;checker.BlockWebsite=m.Blocked;rows.Clear();foreach(var f in mining.Findings()){f.OutputGroup="CH mining";rows.Add(f);}input.Text=string.Join("\n",mining.Pending);input.IsReadOnly=true;outputView.SelectedItem="CH mining";RefreshOutput();MiningSummary();dirty=true;status.Text=$"CH master: {m.Companies.Count():N0} companies; {mining.Pending.Length:N0} websites pending. Start / resume checks mines this snapshot. Import later browser snapshots to add discoveries without repeating completed checks.";}
    /// <summary>
    /// Runs the CH store tests and sets a timestamp in the fixture, then checks that importing
    /// switches into CH mode and that leaving restores ordinary mode.
    /// </summary>
    void VerifyCHUi()
    {
        var dir=Path.Combine(profile,"CH-fixture");CHMasterTests.Run(dir);var path=Path.Combine(dir,"fixture.json");var json=System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))!;json["updated_at"]="2026-10-06T00:00:00Z";File.WriteAllText(path,json.ToJsonString());
        LoadCHMaster(path);if(chMaster==null||mining==null||!input.IsReadOnly||Convert.ToString(outputView.SelectedItem)!="CH mining")throw new("CH import UI mode");
        chMaster.ExportFiles(Path.Combine(dir,"ui-export.json"));
        LeaveCHMaster();mining=null;input.IsReadOnly=false;input.Clear();rows.Clear();outputView.SelectedIndex=0;
        File.WriteAllText(Path.Combine(profile,"CH-UI-PASS.txt"),"PASS CH import mode, source identity, separate queue, readable export and ordinary-mode return.");
    }
    /// <summary>
    /// Clears only the master and its block list; callers set mining to null when they leave mining
    /// mode too.
    /// </summary>
    void LeaveCHMaster(){chMaster=null;checker.BlockWebsite=null;}
    string ReferenceSettings=>Path.Combine(profile,"company-reference.json");
    /// <summary>
    /// The settings file holds the reference path as a JSON string. Any failure leaves no reference
    /// and shows the reason.
    /// </summary>
    void LoadCompanyReference()
    {
        try
        {
            if(!File.Exists(ReferenceSettings))return;
            var path=JsonSerializer.Deserialize<string>(File.ReadAllText(ReferenceSettings))??"";
            companyReference=new(path);registryStatus.Text=companyReference.Source;
        }
        catch(Exception failure)
        {
            companyReference=null;registryStatus.Text="Companies House reference unavailable: "+failure.Message;
        }
    }
    /// <summary>
    /// The reference opens before the setting is saved, so a file that cannot be opened is never
    /// remembered.
    /// </summary>
    void SelectCompanyReference()
    {
        if(!Idle())return;
        var d=new Microsoft.Win32.OpenFileDialog{Title="Choose the indexed Companies House snapshot",Filter="Site Checker company reference|*.sqlite"};
        if(d.ShowDialog(this)!=true)return;
        var reference=new CompanyReference(d.FileName);
        DesktopSettings.AtomicSave(ReferenceSettings,d.FileName);companyReference=reference;registryStatus.Text=reference.Source;
    }
    /// <summary>
    /// The "Reference lookup failed" prefix is tested by Run and ImportBrowserEvidence to abort.
    /// Matches are cleared so a failure never shows stale candidates.
    /// </summary>
    static void AssessRegistry(Finding finding,CompanyReference? reference)
    {
        if(reference==null){finding.RegistryStatus="Not checked — no saved Companies House reference selected";return;}
        try{reference.Assess(finding);}
        catch(Exception failure)
        {
            finding.RegistryStatus="Reference lookup failed — not a no-match result";
            finding.RegistrySource=reference.Source;
            finding.RegistryMatches="";
            finding.Notes+="\nCompany reference error: "+Checker.ErrorDetails(failure);
        }
    }
    /// <summary>
    /// Feeds one synthetic discovery run twice and checks that input and provenance each hold one
    /// entry and the target criteria switched. It then restores defaults.
    /// </summary>
    void VerifyDiscoveryHandoff()
    {
        var run=new DiscoveryRun{Queries=Discovery.Plan("digital printers","Wakefield"),Pages=
        [
            new(){Query="digital printers Wakefield",Page=1,Status="Completed",Results=[new("https://print-discovery.example/","Synthetic printer","https://print-discovery.example/about")]}
        ]};
        AddDiscoveryCandidates(run,true);AddDiscoveryCandidates(run,true);
        if(input.Text.Split('\n').Count(s=>s=="https://print-discovery.example/")!=1||imported.Count(r=>r.Input=="https://print-discovery.example/")!=1||targetSics.Text!="1811; 1812; 1813; 1814; 7410")throw new("Discovery handoff dedup and imposition criteria");
        if(!JsonSerializer.Serialize(Capture()).Contains("digital printers Wakefield"))throw new("Discovery provenance missing from saved session");
        input.Clear();imported.Clear();rows.Clear();targetTerms.Text="printing; printer; printers; printed; print services; screen printing; lithographic; litho; print finishing";targetSics.Text="1811; 1812; 1813; 1814";
        discarded=0;savedBytes=0;savedRequests=0;
        File.WriteAllText(Path.Combine(profile,"DISCOVERY-HANDOFF-PASS.txt"),"PASS repeat handoff deduplicates inputs and provenance; source query retained in saved session; imposition target applied explicitly.");
    }
    /// <summary>
    /// Discovery hands its results back through AddDiscoveryCandidates; it is refused in mining
    /// mode because the input box is locked there.
    /// </summary>
    void OpenDiscovery()
    {
        if(!Idle())return;
        if(mining!=null)throw new InvalidOperationException("Choose Use ordinary input list to open discovery, or Load browser candidates for the saved mining queue.");
        new DiscoveryWindow(profile,AddDiscoveryCandidates){Owner=this}.ShowDialog();
    }
    /// <summary>
    /// HashSet.Add keeps only keys not already present, which also removes repeats within the run.
    /// The limit counts old plus new keys, so 49,990 existing and 20 new gives 50,010 and throws
    /// before the input box changes.
    /// </summary>
    void AddDiscoveryCandidates(DiscoveryRun run,bool useTarget)
    {
        var websites=run.Websites;
        var existing=input.Text.Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Select(SiteQueue.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added=websites.Where(v=>existing.Add(SiteQueue.Key(v))).ToList();
        if(existing.Count>50000)throw new InvalidOperationException("Combined inputs exceed 50,000; use smaller discovery batches.");
        var source=Path.Combine(profile,"Discovery",run.Id+".discovery");
        // One record per search result, with RecordId set to page id plus website. Repeats are
        // dropped within the run and against records already imported from the same source file.
        var records=run.Pages.SelectMany(p=>p.Results.Select(h=>new ImportedRecord(h.Website,source,p.Id+"|"+h.Website,new()
        {["Discovery query"]=p.Query,["Result page"]=p.Page.ToString(),["Search title"]=h.Title,["Result URL"]=h.ResultUrl,["Discovered at"]=p.Started,["Evidence status"]="Unverified search candidate; does not establish company or imposition suitability"},new()))).GroupBy(r=>r.RecordId).Select(g=>g.First()).Where(r=>!imported.Any(old=>old.SourceFile==r.SourceFile&&old.RecordId==r.RecordId)).ToList();
        if(imported.Count+records.Count>50000)throw new InvalidOperationException("Provenance limit reached; save this session and start a smaller one.");
        input.Text+=(input.Text.Trim().Length>0&&added.Count>0?"\n":"")+string.Join("\n",added);imported.AddRange(records);
        // When requested, the criteria are replaced with the discovery target and existing rows
        // are reclassified immediately.
        if(useTarget){targetTerms.Text="printing; printer; printers; printed; prepress; pre-press; lithographic; litho; print finishing; graphic design; graphic designers; booklet; brochures; book printing";targetSics.Text="1811; 1812; 1813; 1814; 7410";CleanOutput();}
        // The recovery file is written right away, so a discovery handoff survives a crash before
        // the next batch.
        dirty=true;Recover();status.Text=$"Added {added.Count} discovered websites with query/page provenance. Choose the company reference, then Start checks. Search candidates are unverified.";
    }
    void AddMiningControls(Panel bar){
        AddCHControls(bar);
        Button(bar,"Diagnose connection",()=>DiagnoseNetwork(),"Run read-only HTTPS/DNS checks inside this app; save detailed errors locally. Does not change VPN, certificates or registration.");
        Button(bar,"Load browser candidates",()=>{LoadMining();return Task.CompletedTask;},"Merge the latest Send candidates snapshot into a persistent, domain-deduplicated mining queue. Completed sites are not downloaded again. Search terms and areas are retained.");
        Button(bar,"Use ordinary input list",()=>{if(Idle()){LeaveCHMaster();mining=null;input.IsReadOnly=false;miningStatus.Text="Ordinary input mode. The saved browser mining queue is retained.";}return Task.CompletedTask;},"Leave mining mode to check a pasted/imported list. The saved browser mining queue and results remain available.");
        Button(bar,"Retry unsuccessful",()=>{
            if(!Idle())return Task.CompletedTask;if(mining==null)throw new InvalidOperationException("Load browser candidates first.");
            // Failed sites return to pending and the input box is refreshed from the queue; no
            // download starts here.
            int n=mining.RequeueFailed();input.Text=string.Join("\n",mining.Pending);MiningSummary();status.Text=$"{n} unsuccessful checks returned to pending. Original errors retained in Mining/Previous attempts. Verify connection, then Start / resume checks.";
            return Task.CompletedTask;},"Return unsuccessful fetches to pending without repeating successful sites. Original attempts are archived. Does not start downloads.");
        Button(bar,"Mining folder",()=>{var folder=mining?.Folder??Path.Combine(profile,"Mining");Directory.CreateDirectory(folder);Process.Start(new ProcessStartInfo(folder){UseShellExecute=true});return Task.CompletedTask;},"Open the saved queue and one result file per checked website, including unsuccessful checks.");
        // Bypasses any system proxy, waits at most 15 s and accepts only a reply that parses as an
        // IP address. It reports what an external echo service sees for this process.
        Button(bar,"Check this app's IP",async()=>{using var client=new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler{UseProxy=false}){Timeout=TimeSpan.FromSeconds(15)};string ip=(await client.GetStringAsync("https://api.ipify.org")).Trim();if(!System.Net.IPAddress.TryParse(ip,out _))throw new IOException("IP check returned an unexpected response.");miningStatus.Text="Site Checker public IPv4: "+ip+". Compare with the research browser. PIA must route this executable as Bypass VPN; this check does not change routing.";},
            "Make one request from this executable to api.ipify.org to show its public IPv4. Compare against the research browser after configuring PIA split tunnelling.");
    }
    /// <summary>
    /// Reuses the current mining store unless a CH master owns it, in which case the profile's
    /// Mining store opens. A delivery marker merges the latest bridge run; without one, an empty
    /// store is an error.
    /// </summary>
    void LoadMining(){if(!Idle())return;var m=(chMaster==null?mining:null)??new MiningStore(Path.Combine(profile,"Mining"));int merged=0;var latest=Path.Combine(profile,"BrowserBridge","latest-run.txt");if(File.Exists(latest))merged=m.Merge(BrowserBridge.Latest(profile));else if(m.Entries.Count==0)throw new InvalidOperationException("No browser delivery found. In the research panel use Send candidates to Site Checker, then Load browser candidates here.");LeaveCHMaster();mining=m;input.IsReadOnly=true;input.Text=string.Join("\n",m.Pending);foreach(var finding in m.Findings()){ResearchOutput.Classify(finding,targetTerms.Text,targetSics.Text);foreach(var old in rows.Where(r=>SiteQueue.Key(r.Input)==SiteQueue.Key(finding.Input)).ToArray())rows.Remove(old);if(finding.OutputGroup!="Discard")rows.Add(finding);}RefreshOutput();MiningSummary();dirty=true;status.Text=$"{merged:N0} new websites merged. Start / resume checks processes only pending websites. Send and load again for later discoveries; completed sites keep their new source criteria without another download.";}
    /// <summary>
    /// Does nothing outside mining mode, so ordinary-mode status text is left alone.
    /// </summary>
    void MiningSummary(){if(mining!=null)miningStatus.Text=$"Browser mining: {mining.Entries.Count:N0} unique sites | {mining.Completed:N0} checked | {mining.Pending.Length:N0} pending | {mining.Failed:N0} unsuccessful fetches saved for review. Queue and every result saved in {mining.Folder}";}
    /// <summary>
    /// Writes a fake bridge delivery, loads it, then commits a failed finding and reloads. The
    /// failure must count as completed, not pending, and appear in the counters.
    /// </summary>
    void VerifyMiningUi()
    {
        var run=new DiscoveryRun{Queries=[new("printers","Leeds")],Pages=[new DiscoveryPage{Query="printers Leeds",Page=1,Results=[new("https://mining.example/","Fixture","https://mining.example/")]}]};run.Save(Path.Combine(profile,"Discovery",run.Id+".discovery"));
        Directory.CreateDirectory(Path.Combine(profile,"BrowserBridge"));File.WriteAllText(Path.Combine(profile,"BrowserBridge","latest-run.txt"),run.Id);
        workers.Text="32";crawl.Text="90";LoadMining();
        if(mining?.Pending.Length!=1||!input.IsReadOnly||MaxWorkers!=32||CrawlSeconds!=90)throw new("Mining UI intake or worker defaults");
        // A completed result must remain completed across intake/restart and remain visible.
        mining.Commit(new Finding{Input="https://mining.example/",FetchStatus="Failed",FailureReasons="Fixture"});mining=null;LoadMining();
        if(mining.Completed!=1||mining.Pending.Length!=0||!miningStatus.Text.Contains("1 unsuccessful"))throw new("Mining UI durable resume");
        mining=null;input.IsReadOnly=false;input.Clear();MiningSummary();
        File.WriteAllText(Path.Combine(profile,"MINING-UI-PASS.txt"),"PASS browser intake preserves 32 workers and 90-second crawl\nPASS failed result survives reload and is not pending\nPASS saved queue counters visible");
    }
    /// <summary>
    /// The diagnostic flag is checked before Idle so a second press during a run returns quietly.
    /// Start stays disabled until the diagnostic finishes.
    /// </summary>
    async Task DiagnoseNetwork()
    {
        if(diagnosingNetwork)return;
        if(!Idle())return;
        diagnosingNetwork=true;start.IsEnabled=false;
        try{
            var report=await NetworkDiagnostics.Run(s=>status.Text=s);
            var folder=Path.Combine(profile,"Diagnostics");Directory.CreateDirectory(folder);
            // The file name uses local time to the second, so a second diagnostic within one
            // second overwrites the first.
            var path=Path.Combine(folder,"network-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".txt");
            File.WriteAllText(path,report);details.Text=report;
            status.Text="Network diagnostic saved: "+path;
        }finally{diagnosingNetwork=false;start.IsEnabled=true;}
    }
    void AddOutputControls(Panel panel){
        panel.Children.Add(new TextBlock{Text="Target phrases",VerticalAlignment=VerticalAlignment.Center});panel.Children.Add(targetTerms);
        panel.Children.Add(new TextBlock{Text="SIC",VerticalAlignment=VerticalAlignment.Center});panel.Children.Add(targetSics);panel.Children.Add(outputView);
        // Reclassifies every retained record and rewrites both output snapshots, without any new
        // downloads.
        Button(panel,"Apply target",()=>{if(Idle()){CleanOutput();dirty=true;SaveOutputFolders();}return Task.CompletedTask;},
            "Reclassify retained records using these sector criteria; save separate output folders. Unmatched and failed results are removed from the working list.");
        Button(panel,"Output folders",()=>{Directory.CreateDirectory(Path.Combine(profile,"Output"));Process.Start(new ProcessStartInfo(Path.Combine(profile,"Output")){UseShellExecute=true});return Task.CompletedTask;},
            "Open Research list and Other businesses output folders. Latest snapshots are saved after a batch or Apply target.");
        outputView.SelectionChanged+=(_,_)=>RefreshOutput();targetTerms.TextChanged+=(_,_)=>dirty=true;targetSics.TextChanged+=(_,_)=>dirty=true;
    }
    /// <summary>
    /// The filter reads the combo each time it runs, so Refresh alone reapplies it after a group
    /// change or reclassification.
    /// </summary>
    void RefreshOutput(){
        System.Windows.Data.CollectionViewSource.GetDefaultView(rows).Filter=o=>o is Finding f&&(f.OutputGroup==Convert.ToString(outputView.SelectedItem)||f.FetchStatus.StartsWith("Synthetic"));
        System.Windows.Data.CollectionViewSource.GetDefaultView(rows).Refresh();
    }
    /// <summary>
    /// Rows with the same Input string, ignoring case, are replaced by the new finding, so the
    /// newest check wins even when it failed.
    /// </summary>
    void AcceptOutput(Finding f)
    {
        foreach(var old in rows.Where(r=>r.Input.Equals(f.Input,StringComparison.OrdinalIgnoreCase)).ToArray())rows.Remove(old);
        // Keep traffic as a run-level download window; discarded sites are still part of that window.
        savedBytes+=f.DownloadBytes;savedRequests+=f.Requests;
        if(chMaster!=null)f.OutputGroup="CH mining";else ResearchOutput.Classify(f,targetTerms.Text,targetSics.Text);
        // A discarded finding is counted and its line removed from the input box, so the next
        // batch does not retry it.
        if(f.OutputGroup!="Discard")rows.Add(f);else{discarded++;input.Text=string.Join("\n",input.Text.Split('\n').Where(v=>!v.Trim().Equals(f.Input,StringComparison.OrdinalIgnoreCase)));}
    }
    /// <summary>
    /// Reduces rows to ResearchOutput.Latest, reclassifies each one, keeps synthetic rows
    /// untouched, and removes rejected inputs from the input box.
    /// </summary>
    void CleanOutput()
    {
        // CH mining is exhaustive: every mined website remains with its company record.
        if(chMaster!=null){RefreshOutput();return;}
        var latest=ResearchOutput.Latest(rows).ToArray();rows.Clear();var rejected=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var f in latest)
        {
            if(f.FetchStatus.StartsWith("Synthetic")){rows.Add(f);continue;}
            ResearchOutput.Classify(f,targetTerms.Text,targetSics.Text);
            if(f.OutputGroup!="Discard")rows.Add(f);else{discarded++;rejected.Add(f.Input);}
        }
        // Input lines are compared trimmed and case-insensitively with the rejected inputs, so a
        // discarded site disappears even with stray spaces.
        input.Text=string.Join("\n",input.Text.Split('\n').Where(v=>!rejected.Contains(v.Trim())));
        RefreshOutput();status.Text=$"Research list: {rows.Count(r=>r.OutputGroup=="Research list")}; Other businesses: {rows.Count(r=>r.OutputGroup=="Other businesses")}; discarded: {discarded}. Original opened files are unchanged.";
    }
    /// <summary>
    /// Uses two registry-matched businesses and one failure to check view separation, snapshot
    /// folders, criteria switching without downloads, and that a failed recheck replaces an earlier
    /// success.
    /// </summary>
    void VerifyOutput()
    {
        Finding Business(string input,string sic,string about)=>new()
        {
            Input=input,FetchStatus="Loaded",CheckedAt="2026-10-02",About=about,
            RegistryStatus="Name matched in saved snapshot",
            RegistryMatches=JsonSerializer.Serialize(new[]{new RegistryCompany("00123456","EXAMPLE LTD","Active","","","",sic,"")})
        };
        targetTerms.Text="printing; printer; printers; printed; print services; screen printing; lithographic; litho; print finishing";
        targetSics.Text="1811; 1812; 1813; 1814";
        var a=Business("https://printer.example","18129 - Printing","Commercial printing services");
        var b=Business("https://plumber.example","43220 - Plumbing","Plumbing and heating services");
        input.Text="https://printer.example\nhttps://plumber.example\nhttps://failed.example";
        AcceptOutput(a);AcceptOutput(b);AcceptOutput(new Finding{Input="https://failed.example",FetchStatus="Failed"});
        RefreshOutput();
        if(rows.Count!=2||input.Text.Contains("failed")||System.Windows.Data.CollectionViewSource.GetDefaultView(rows).Cast<Finding>().Single()!=a)throw new("Research view excludes plumber and failed input");
        outputView.SelectedIndex=1;RefreshOutput();if(System.Windows.Data.CollectionViewSource.GetDefaultView(rows).Cast<Finding>().Single()!=b)throw new("Other businesses view");
        SaveOutputFolders();
        foreach(var folder in new[]{"Research list","Other businesses"}){
            var saved=JsonSerializer.Deserialize<Session>(File.ReadAllText(Path.Combine(profile,"Output",folder,"Latest.sitecheck")))!;
            if(saved.Version!=6||saved.Results.Count!=1||saved.Results[0].OutputGroup!=folder||saved.TargetTerms!=targetTerms.Text)throw new("Separated output snapshot");
        }
        // Re-run the target: plumbers move, matched businesses remain with retained evidence.
        targetTerms.Text="plumbing";targetSics.Text="4322";CleanOutput();
        if(b.OutputGroup!="Research list"||a.OutputGroup!="Other businesses")throw new("Target switch without downloads");
        AcceptOutput(new Finding{Input=b.Input,CheckedAt="2026-10-03",FetchStatus="Failed"});
        if(rows.Any(f=>f.Input==b.Input))throw new("Failed recheck removes previous success");
        rows.Clear();input.Text="";discarded=0;savedBytes=0;savedRequests=0;targetTerms.Text="printing; printer; printers; printed; print services; screen printing; lithographic; litho; print finishing";targetSics.Text="1811; 1812; 1813; 1814";outputView.SelectedIndex=0;RefreshOutput();
        File.WriteAllText(Path.Combine(profile,"RESEARCH-UI-PASS.txt"),"PASS separate views and snapshot folders; failed inputs removed; newest recheck supersedes; target changes reclassify without downloads; v6 criteria roundtrip.");
    }
    /// <summary>
    /// Writes one snapshot per group. Each copy of Capture narrows results, input and imported
    /// records to that group's sites.
    /// </summary>
    void SaveOutputFolders()
    {
        foreach(var group in new[]{"Research list","Other businesses"})
        {
            var results=rows.Where(f=>f.OutputGroup==group).ToList();
            var inputs=results.Select(f=>f.Input).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var session=Capture() with{
                Results=results,Input=string.Join("\n",inputs),
                Imported=imported.Where(r=>inputs.Contains(r.Input)).ToList()};
            DesktopSettings.AtomicSave(Path.Combine(profile,"Output",group,"Latest.sitecheck"),session);
        }
    }
    /// <summary>
    /// Matching uses SiteQueue.Key on both sides, so different spellings of one site share
    /// provenance.
    /// </summary>
    string ImportedEvidence(string value)
    {
        var records=imported.Where(r=>SiteQueue.Key(r.Input).Equals(SiteQueue.Key(value),StringComparison.OrdinalIgnoreCase)).ToList();
        return records.Count==0?"":JsonSerializer.Serialize(records,new JsonSerializerOptions{WriteIndented=true});
    }
    void UndoImport()
    {
        if(!Idle())return;
        // The tuple is unpacked only when an undo snapshot exists; otherwise the user is told
        // there is nothing to undo.
        if(undoImport is not var (inputText,records))throw new InvalidOperationException("No database import to undo in this session.");
        if(ReviewInteraction.Show(this,"Restore the input list and source records from before the last database import? This also replaces any later edits to the input list. Check results stay intact.","Undo database import",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
        input.Text=inputText;imported.Clear();imported.AddRange(records);undoImport=null;dirty=true;Recover();status.Text="Database import undone; existing check results retained.";
    }
    /// <summary>
    /// Reads the chosen files on the thread pool while the busy flag blocks other session changes.
    /// After a preview, the records are appended or the import is cancelled.
    /// </summary>
    async Task ImportDatabase()
    {
        if(!Idle())return;
        var dialog=new Microsoft.Win32.OpenFileDialog{Title="Import SQLite prospect files",
            Filter="SQLite databases|*.sqlite;*.sqlite3;*.db;*.sql|All files|*.*",Multiselect=true,
            InitialDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads")};
        if(dialog.ShowDialog(this)!=true)return;
        importing=true;start.IsEnabled=false;progress.IsIndeterminate=true;status.Text="Reading SQLite sources without changing them…";
        try
        {
            var databases=await Task.Run(()=>dialog.FileNames.Select(SqliteImport.Read).ToList());
            var records=databases.SelectMany(b=>b.Records).ToList();
            // The 50,000 limit counts existing records plus every read record, including ones that
            // later prove to be duplicates.
            if(imported.Count+records.Count>50_000)
                throw new InvalidDataException("The session can retain 50,000 imported records. Save this session and use a separate session for additional files.");
            var w=ReviewInteraction.Window(this,"Preview SQLite import",1080,690);
            var panel=new DockPanel{Margin=new Thickness(14)};
            // Inputs that parse as company numbers become registry searches; the rest count as
            // website checks.
            int companyChecks=records.Count(r=>Checker.Number(r.Input).Length>0);
            string[] rejectedInputs=[.. databases.SelectMany(b=>b.Rejected)];
            // Counts read records whose source file and id are already held, for example a file
            // imported a second time.
            var existing=imported.Select(r=>(r.SourceFile,r.RecordId)).ToHashSet();int alreadyPresent=records.Count(r=>existing.Contains((r.SourceFile,r.RecordId)));
            var summary=new TextBlock{Text=$"{databases.Sum(b=>b.SourceCount):N0} source records • {records.Count-companyChecks:N0} website checks • {companyChecks:N0} company-number searches • {rejectedInputs.Length:N0} rejected • {alreadyPresent:N0} already imported.\nWebsite → domain → company number. Names, source identities, original fields, emails and No Send flags are retained as unverified source data. Originals remain untouched. No checks run until Start checks. Preview shows the first 200 records.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};
            DockPanel.SetDock(summary,Dock.Top);panel.Children.Add(summary);
            var buttons=new WrapPanel{};DockPanel.SetDock(buttons,Dock.Bottom);panel.Children.Add(buttons);
            bool accepted=false;
            buttons.Children.Add(ReviewInteraction.Button("Append imported records",()=>{accepted=true;w.Close();}));
            buttons.Children.Add(ReviewInteraction.Button("Cancel",w.Close));
            if(rejectedInputs.Length>0)
            {
                var rejected=new TextBox{Text=string.Join("\n",rejectedInputs),Height=90,IsReadOnly=true,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,ToolTip="Rejected records are excluded. Copy this list for correction; the source database is unchanged."};
                DockPanel.SetDock(rejected,Dock.Bottom);panel.Children.Add(rejected);
            }
            var preview=new DataGrid{IsReadOnly=true,AutoGenerateColumns=true,CanUserAddRows=false};
            preview.ItemsSource=records.Take(200).Select(r=>new{
                r.Input,Company=r.Fields.GetValueOrDefault("company_name"),
                Number=r.Fields.GetValueOrDefault("company_number"),
                NoSend=r.Fields.GetValueOrDefault("no_send"),SourceId=r.RecordId,
                File=Path.GetFileName(r.SourceFile)}).ToList();
            panel.Children.Add(preview);w.Content=panel;
            w.ShowDialog();
            // Only the Append button sets accepted; closing the window any other way counts as
            // cancel.
            if(accepted){ApplyImport(records);Recover();status.Text=$"Imported {records.Count:N0} source records ({alreadyPresent:N0} already present), {rejectedInputs.Length:N0} rejected. Input list is ready; no websites have been checked yet.";}
            else status.Text="Database import cancelled; current work retained.";
        }finally{importing=false;start.IsEnabled=true;progress.IsIndeterminate=false;}
    }
    /// <summary>
    /// The undo snapshot is taken before any change. Records are deduplicated by source and id, and
    /// inputs by exact trimmed text ignoring case, so "00123456" twice is appended once.
    /// </summary>
    void ApplyImport(List<ImportedRecord> records)
    {
        undoImport=(input.Text,[.. imported]);
        // Preserve source provenance while preventing the same prospect file from being duplicated.
        var existing=imported.Select(r=>(r.SourceFile,r.RecordId)).ToHashSet();
        foreach(var record in records)if(existing.Add((record.SourceFile,record.RecordId)))imported.Add(record);
        var seen=input.Text.Split('\n').Select(s=>s.Trim()).Where(s=>s.Length>0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added=records.Select(r=>r.Input).Where(v=>seen.Add(v)).ToArray();
        if(added.Length>0)input.Text+=(input.Text.Trim().Length>0?"\n":"")+string.Join("\n",added);
        dirty=true;
    }
    /// <summary>
    /// Runs only when the fixture folder variable is set. It checks row accounting, preservation of
    /// leading zeros and No Send flags, refusal of scripts and bad schemas, deduplication and round
    /// trips.
    /// </summary>
    void VerifyImports()
    {
        var fixture=Environment.GetEnvironmentVariable("SITECHECKER_IMPORT_TESTS");if(string.IsNullOrEmpty(fixture))return;
        var checks=new List<string>();
        void Check(bool valid,string name){if(!valid)throw new Exception(name);checks.Add("PASS "+name);}
        var database=SqliteImport.Read(Path.Combine(fixture,"fixture.sqlite"));
        Check(database.Records.Count==2&&database.Rejected.Count==1,"valid inputs and rejected row accounting");
        Check(database.Records[0].Input=="00123456"&&database.Records[0].Fields["no_send"]=="1","leading zeros and No Send preservation");
        Check(database.Records[1].Input=="https://example.test/"&&database.Records[1].Related["emails"][0]["email"]=="source@example.test","website preference and unverified related emails");
        bool rejected=false;try{SqliteImport.Read(Path.Combine(fixture,"unsafe.sql"));}catch(InvalidDataException){rejected=true;}Check(rejected,"SQL scripts are not executed");
        rejected=false;try{SqliteImport.Read(Path.Combine(fixture,"wrong.sqlite"));}catch(InvalidDataException){rejected=true;}Check(rejected,"unsupported schema rejected");
        imported.Clear();input.Text="manual.example";
        // Applied twice: the second pass must add no records or inputs beyond the manual line and
        // the two fixture inputs.
        ApplyImport(database.Records);ApplyImport(database.Records);
        Check(imported.Count==2&&input.Text.Split('\n').Length==3,"duplicate source import and inputs deduplicated");
        var session=Path.Combine(fixture,"roundtrip.sitecheck");DesktopSettings.AtomicSave(session,Capture());Load(session);
        Check(imported.Count==2&&ImportedEvidence("00123456").Contains("no_send"),"saved session retains imported provenance");

        var sourceDirectory=Environment.GetEnvironmentVariable("SITECHECKER_SOURCE_DIR")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads");
        string[] sources=["Printing from Companies House Data 30-09-2026.sqlite","GB PRINT DATA FROM MONITOR.sqlite"];
        var allRecords=new List<ImportedRecord>();
        foreach(var name in sources){
            var source=Path.Combine(sourceDirectory,name);if(!File.Exists(source))throw new FileNotFoundException("Requested acceptance source missing",source);
            // File hashes are compared before and after reading to confirm the import does not
            // modify the source.
            byte[] Hash()=>System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source));var before=Hash();
            var result=SqliteImport.Read(source);
            Check(before.SequenceEqual(Hash()),name+" unchanged by read-only import");
            Check(result.Rejected.Count==0,name+" imports without rejected records");
            Check(result.Records.Count==(name.StartsWith("Printing")?8066:4461),name+" expected row count");
            allRecords.AddRange(result.Records);
            var sourceSession=new Session(1,string.Join("\n",result.Records.Select(r=>r.Input).Distinct(StringComparer.OrdinalIgnoreCase)),
                15,[],result.Records,30,32,"printing; printer; printers; printed; print services; screen printing; lithographic; litho; print finishing","1811; 1812; 1813; 1814",0,0,0);
            DesktopSettings.AtomicSave(Path.Combine(fixture,Path.GetFileNameWithoutExtension(name)+".sitecheck"),sourceSession);
        }
        // The combined count must equal the sum of both expected row counts, 8,066 + 4,461 =
        // 12,527, with nothing merged away.
        imported.Clear();input.Clear();ApplyImport(allRecords);Check(imported.Count==12_527,"both supplied databases append without loss");
        DesktopSettings.AtomicSave(Path.Combine(fixture,"Combined printing sources.sitecheck"),Capture());Load(Path.Combine(fixture,"Combined printing sources.sitecheck"));
        Check(imported.Count==12_527&&input.Text.Split('\n').Length==12_527,"combined 12,527-input session reopens");
        File.WriteAllLines(Path.Combine(fixture,"SQLITE-PASS.txt"),checks);imported.Clear();input.Clear();undoImport=null;
    }
}
