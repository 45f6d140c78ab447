/*
 * Hosts a WPF window for planning a leaflet round, with three tabs: a grid of target companies,
 * settings boxes tied by reflection to LeafletSettings properties, and the calculated itinerary.
 * Apply copies the round into the controls, and Capture reads them back, validating them and
 * rebuilding the settings, so every save, calculation and dirty check starts with Capture. Unsaved
 * changes are found by comparing the round's JSON with the text stored at the last save, open or
 * new. Long operations run through Perform, which allows one at a time behind a cancellation
 * source, and a 30-second timer writes a recovery draft under the profile folder.
 */
using SharedDesktop;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using TextBox = System.Windows.Controls.TextBox;

namespace B2BMiner;

public sealed class LeafletRoundWindow : Window{
    private readonly string profile;
    private readonly Action<LeafletPlan?> showMap;
    /// <summary>
    /// The round being edited; New, Open, Example, undo and added companies replace it or its
    /// target list, so handlers must read it fresh each time.
    /// </summary>
    private LeafletRound round=new();
    /// <summary>
    /// path is empty until the round is saved or opened, which makes Save ask for a file name;
    /// saved holds the JSON from State() at the last save, open or new, and the empty string marks
    /// a round that can never match and so always counts as unsaved.
    /// </summary>
    private string path="", saved="";
    private readonly TextBox name=Box(), area=Box();
    private readonly Dictionary<string,TextBox> fields=new();
    /// <summary>
    /// Apply selects entries by the stored string and the style handler tests index 0, so saved
    /// values and these choice texts must stay in step.
    /// </summary>
    private readonly ComboBox style=Pick(["Driver and dropper","Drive every stop","Person only"]);
    private readonly ComboBox travel=Pick(["Walking","Cycling","Other"]);
    private readonly ComboBox distances=Pick(["Straight-line estimate","Installed offline UK roads"]);
    private readonly ComboBox ordering=Pick(["Least distance","Farthest area first"]);
    private readonly DataGrid targets=new(){AutoGenerateColumns=false,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Extended}, itinerary=new(){AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false};
    private readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap,Margin=new(10)}, summary=new(){TextWrapping=TextWrapping.Wrap,Margin=new(10)};
    private readonly StackPanel options=new(){Margin=new(12)};
    private readonly WrapPanel commands=new();
    private readonly TabControl tabs=new();
    private readonly ProgressBar progressBar=new(){Height=6,Visibility=Visibility.Collapsed};
    /// <summary>
    /// Writes a recovery draft every 30 seconds, but only while no operation runs and the captured
    /// state differs from the saved state.
    /// </summary>
    private readonly DispatcherTimer recoveryTimer=new(){Interval=TimeSpan.FromSeconds(30)};
    /// <summary>
    /// Non-null exactly while Perform runs an operation; Changed, the timer and closing all check
    /// it.
    /// </summary>
    private CancellationTokenSource? work;
    private CompanyEmailWindow? email;
    /// <summary>
    /// Set while code fills the controls, so their change events neither mark the round dirty nor
    /// overwrite People or LocalMph with style or travel defaults.
    /// </summary>
    private bool applying;
    /// <summary>
    /// Stacks of cloned target lists, capped at ten undo entries; Apply clears both because the
    /// snapshots belong to the previous round.
    /// </summary>
    private readonly List<List<LeafletTarget>> undoSelection=new(), redoSelection=new();
    /// <summary>
    /// Set during bulk edits of the highlighted rows, so that each target's PropertyChanging does
    /// not push its own snapshot after the single one taken before the loop.
    /// </summary>
    private bool grouping;
    public bool OperationInProgress=>work is not null;
    private string Recovery=>Path.Combine(profile,"LeafletRounds","recovery.leafletround");
    private static TextBox Box()=>new(){MinWidth=120,Margin=new(4),Padding=new(4)};
    private static ComboBox Pick(string[] choices)=>new(){ItemsSource=choices,MinWidth=220,Margin=new(4),SelectedIndex=0};

    public LeafletRoundWindow(Window owner,string profile,Action<LeafletPlan?> showMap){
        // The owner is attached only when it is visible, since WPF rejects an owner that has not
        // been shown.
        if(owner.IsVisible)Owner=owner;
        this.profile=profile;this.showMap=showMap;Title="Leaflet round";Width=1150;Height=820;MinWidth=850;MinHeight=600;
        FontFamily=new("Segoe UI");FontSize=14;
        var root=new DockPanel();Content=root;
        DockPanel.SetDock(commands,Dock.Top);root.Children.Add(commands);
        Button(commands,"New",()=>{if(CanLeave()){round=NewRound();path="";Apply();saved=State();}});
        Button(commands,"Open…",Open);Button(commands,"Save",()=>Save(false));Button(commands,"Save as…",()=>Save(true));
        Button(commands,"Calculate round",()=>Perform(Calculate));Button(commands,"Email / save route…",Share);
        Button(commands,"Driver example",()=>Example(true));Button(commands,"Cycle example",()=>Example(false));Button(commands,"Help · F1",Help);
        // Cancels the token of the running operation, if any; Perform leaves this button enabled
        // while it disables the command bar and tabs.
        var stopButton=ReviewInteraction.Button("Stop",()=>work?.Cancel());
        var footer=new DockPanel();DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);
        DockPanel.SetDock(progressBar,Dock.Bottom);footer.Children.Add(progressBar);DockPanel.SetDock(stopButton,Dock.Right);footer.Children.Add(stopButton);footer.Children.Add(status);
        root.Children.Add(tabs);

        var targetPage=new DockPanel();var selectionActions=new WrapPanel();DockPanel.SetDock(selectionActions,Dock.Top);targetPage.Children.Add(selectionActions);
        selectionActions.Children.Add(new TextBlock{Text="Area for highlighted rows:",Margin=new(6),VerticalAlignment=VerticalAlignment.Center});area.Width=180;area.Text="Area 1";selectionActions.Children.Add(area);
        // Rejects a blank area or one over 120 characters before any change, then takes one undo
        // snapshot for the whole batch.
        Button(selectionActions,"Assign area",()=>{if(string.IsNullOrWhiteSpace(area.Text)||area.Text.Trim().Length>120)throw new ArgumentException("Enter an area name of up to 120 characters.");RememberSelection();grouping=true;try{
            // Any cell still being edited is committed first so that it is not lost when the rows
            // change.
            targets.CommitEdit();foreach(var selected in targets.SelectedItems.Cast<LeafletTarget>())selected.Area=area.Text.Trim();}finally{grouping=false;}Changed();});
        // SelectedItems is copied with ToList because removing rows from the grid's source changes
        // the selection while it is being enumerated.
        Button(selectionActions,"Remove highlighted",()=>{RememberSelection();foreach(var selected in targets.SelectedItems.Cast<LeafletTarget>().ToList())round.Targets.Remove(selected);RefreshTargets();Changed();});
        Button(selectionActions,"Locate missing postcodes",()=>Perform(LocateTargets));Button(selectionActions,"Undo selection",()=>SelectionHistory(undoSelection,redoSelection));Button(selectionActions,"Redo selection",()=>SelectionHistory(redoSelection,undoSelection));
        Column(targets,"Use",nameof(LeafletTarget.Include),true);Column(targets,"Area",nameof(LeafletTarget.Area));Column(targets,"Company",nameof(LeafletTarget.Name),false,true);
        Column(targets,"Address",nameof(LeafletTarget.Address),false,true);Column(targets,"Postcode",nameof(LeafletTarget.Postcode),false,true);Column(targets,"Position",nameof(LeafletTarget.Position),false,true);
        targetPage.Children.Add(targets);var targetMenu=new ContextMenu();targets.ContextMenu=targetMenu;
        // Each menu item captures its own include value from the loop; grouping keeps the bulk
        // change to the single snapshot taken just before it.
        foreach(var include in new[]{true,false}){var item=new MenuItem{Header=include?"Include highlighted":"Exclude highlighted"};item.Click+=(_,_)=>{RememberSelection();grouping=true;try{foreach(var selected in targets.SelectedItems.Cast<LeafletTarget>())selected.Include=include;}finally{grouping=false;}};targetMenu.Items.Add(item);}
        tabs.Items.Add(new TabItem{Header="1 · Selected companies",Content=targetPage});

        tabs.Items.Add(new TabItem{Header="2 · Base, travel and costs",Content=new ScrollViewer{Content=options,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
        Field("Round name",name);TextField(nameof(LeafletSettings.BaseName),"Base name");TextField(nameof(LeafletSettings.BasePostcode),"Base postcode");
        Button(options,"Locate base postcode",()=>Perform(LocateBase));TextField(nameof(LeafletSettings.BaseLatitude),"Base latitude · optional manual position");TextField(nameof(LeafletSettings.BaseLongitude),"Base longitude");
        Field("Round style",style);Field("Local travel",travel);Field("Route ordering",ordering);Field("Distances",distances);
        var roadStatus=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new(4)};
        void RefreshRoadStatus(){RoadDataPack.Available(out var roadStatusMessage);roadStatus.Text=roadStatusMessage;}
        RefreshRoadStatus();options.Children.Add(roadStatus);
        // After the setup dialog the status text is read again, and offline roads are chosen only
        // when the dialog reports the data is ready.
        Button(options,"UK road data setup…",()=>{var roadWindow=new RoadDataWindow(this);roadWindow.ShowDialog();RefreshRoadStatus();if(roadWindow.Ready)distances.SelectedIndex=1;});
        options.Children.Add(new TextBlock{Text="Driver and dropper: drive to each area's meeting point, make a local loop, return to the vehicle. Confirm parking. Person only: the chosen local mode covers the entire round. Other uses walking access and your entered speed; check suitability for skates or other equipment.",TextWrapping=TextWrapping.Wrap,Margin=new(4,6,4,10)});
        var costs=new WrapPanel();options.Children.Add(costs);foreach(var(property,label)in new[]{(nameof(LeafletSettings.DrivingMph),"Average driving mph"),(nameof(LeafletSettings.LocalMph),"Local travel mph"),(nameof(LeafletSettings.People),"Number of people"),(nameof(LeafletSettings.CostPerPersonHour),"£ per person per hour"),
            (nameof(LeafletSettings.CostPerVehicleMile),"£ per vehicle mile · includes fuel"),(nameof(LeafletSettings.FuelPencePerMile),"Fuel pence per driving mile · included"),(nameof(LeafletSettings.LeafletPence),"Pence per leaflet"),
            (nameof(LeafletSettings.PostalPounds),"£ per posted letter"),(nameof(LeafletSettings.SecondsPerDoor),"Seconds per leaflet stop"),(nameof(LeafletSettings.ExtraMetresPerDoor),"Extra metres per door"),(nameof(LeafletSettings.StartTime),"Start time · HH:mm")})TextField(property,label,costs);
        options.Children.Add(new TextBlock{Text="Starting assumptions: 5p per leaflet, £1 per posted letter, 45p per vehicle mile and 30 seconds per door. Set your own costs. £0 per hour leaves labour unpriced. Shared registered addresses receive one leaflet, while the postal comparison counts one letter per company. Postcode centres do not resolve movement between doors on the same postcode; use an extra allowance and review the actual addresses. Offline mapped routes need an already prepared UK dataset from Collection & Delivery Planner.",TextWrapping=TextWrapping.Wrap,Margin=new(4,12,4,12)});

        var resultPage=new DockPanel();DockPanel.SetDock(summary,Dock.Top);resultPage.Children.Add(summary);
        var resultActions=new WrapPanel();DockPanel.SetDock(resultActions,Dock.Top);resultPage.Children.Add(resultActions);
        Button(resultActions,"Show round on main map",()=>{if(round.Plan is null)return;showMap(round.Plan);Owner?.Activate();});
        // Step 1 is not a travel leg, so it is refused along with an empty selection; the leg's
        // NavigateUrl opens through the shell in the default handler.
        Button(resultActions,"Open highlighted leg in Maps",()=>{if(itinerary.SelectedItem is not LeafletStep step||step.Number==1)throw new ArgumentException("Highlight a travel leg first.");System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo{FileName=step.NavigateUrl,UseShellExecute=true});});
        foreach(var(label,property)in new[]{("Step","Number"),("ETA","Time"),("Area","Area"),("Action","Action"),("Travel","Mode"),("Address","Place"),("Companies","CompanyNames"),("Leg","Distance")})Column(itinerary,label,property,false,true);
        resultPage.Children.Add(itinerary);tabs.Items.Add(new TabItem{Header="3 · Route and comparison",Content=resultPage});

        name.TextChanged+=(_,_)=>Changed();foreach(var input in fields.Values)input.TextChanged+=(_,_)=>Changed();
        // Picking a style proposes two people for "Driver and dropper" (index 0) and one
        // otherwise, but not while Apply is loading a saved value.
        style.SelectionChanged+=(_,_)=>{if(!applying)fields[nameof(LeafletSettings.People)].Text=style.SelectedIndex==0?"2":"1";Changed();};
        // Cycling (index 1) proposes 10 mph, and Walking or Other propose 3.
        travel.SelectionChanged+=(_,_)=>{if(!applying)fields[nameof(LeafletSettings.LocalMph)].Text=travel.SelectedIndex==1?"10":"3";Changed();};
        distances.SelectionChanged+=(_,_)=>Changed();ordering.SelectionChanged+=(_,_)=>Changed();
        // Closing is refused while an operation runs or the route email is open, since either
        // still depends on this round; otherwise CanLeave may prompt to save.
        PreviewKeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.F1){Help();e.Handled=true;}};Closing+=(_,e)=>{if(work is not null||email?.IsVisible==true){e.Cancel=true;status.Text="Finish or stop the operation and close the route email before closing this round.";email?.Activate();}else e.Cancel=!CanLeave();};
        // A draft left by an earlier session is preferred to a blank round; if it fails to read,
        // the blank round stays and the error is shown.
        round=NewRound();if(File.Exists(Recovery)) { try{round=Read(Recovery);status.Text="Recovered the last local leaflet-round draft. Save it under a chosen name.";}catch(Exception exception){status.Text="Could not open the local draft: "+exception.Message;} }
        // When a draft file exists, saved is left empty so the recovered round counts as unsaved
        // and CanLeave will offer to save it.
        Apply();saved=File.Exists(Recovery)?"":State();
        // Capture throws on invalid entries, and the catch drops that tick, so a draft is written
        // only from entries that validate.
        recoveryTimer.Tick+=(_,_)=>{if(work is not null)return;try{Capture();if(State()!=saved)Recover();}catch{}};recoveryTimer.Start();Closed+=(_,_)=>recoveryTimer.Stop();
    }

    /// <summary>
    /// Read-only columns bind one way; editable ones push to the target on every property change,
    /// so a checkbox click reaches the object at once and fires its change events.
    /// </summary>
    static void Column(DataGrid grid,string title,string property,bool check=false,bool readOnly=false){DataGridBoundColumn column=check?new DataGridCheckBoxColumn():new DataGridTextColumn();column.Header=title;column.Binding=new Binding(property){Mode=readOnly?BindingMode.OneWay:BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged};column.IsReadOnly=readOnly;column.Width=DataGridLength.Auto;grid.Columns.Add(column);}
    void Field(string label,System.Windows.FrameworkElement control,Panel? parent=null){var stack=new StackPanel{MinWidth=240,Margin=new(0,2,16,2)};stack.Children.Add(new TextBlock{Text=label,Margin=new(4)});control.ToolTip=label;AutomationProperties.SetName(control,label);stack.Children.Add(control);(parent??options).Children.Add(stack);}
    /// <summary>
    /// The box is registered under the property name, and Apply and Capture look that name up on
    /// LeafletSettings by reflection, so it must match an existing property.
    /// </summary>
    void TextField(string property,string label,Panel? parent=null){var box=Box();fields[property]=box;Field(label,box,parent);}
    static void Button(Panel parent,string text,Action action){var control=ReviewInteraction.Button(text,action);control.ToolTip=text;parent.Children.Add(control);}
    /// <summary>
    /// Handlers are removed before being added, so targets already hooked are not hooked twice. The
    /// source is set to null first, which makes the grid rebind even when the list instance is the
    /// same.
    /// </summary>
    void RefreshTargets(){foreach(var target in round.Targets){target.PropertyChanged-=TargetChanged;target.PropertyChanged+=TargetChanged;target.PropertyChanging-=TargetChanging;target.PropertyChanging+=TargetChanging;}targets.ItemsSource=null;targets.ItemsSource=round.Targets;}
    /// <summary>
    /// New rounds default to mapped roads only when the offline road data is already installed.
    /// </summary>
    static LeafletRound NewRound()=>new(){Settings=new(){OfflineRoads=RoadDataPack.Available(out _)}};
    void TargetChanged(object? sender,System.ComponentModel.PropertyChangedEventArgs e)=>Changed();
    /// <summary>
    /// Pushes an undo snapshot before a single cell edit changes a target, but not while controls
    /// are being filled or a bulk edit has already taken one.
    /// </summary>
    void TargetChanging(object? sender,System.ComponentModel.PropertyChangingEventArgs e){if(!applying&&!grouping)RememberSelection();}
    /// <summary>
    /// Taking a new snapshot clears redo; past ten entries the oldest is dropped.
    /// </summary>
    void RememberSelection(){undoSelection.Add(Files.Clone(round.Targets));redoSelection.Clear();if(undoSelection.Count>10)undoSelection.RemoveAt(0);}
    /// <summary>
    /// Called with the stacks swapped for redo. The current targets are pushed onto the opposite
    /// stack before the newest entry is restored, so undo and redo can alternate.
    /// </summary>
    void SelectionHistory(List<List<LeafletTarget>> from,List<List<LeafletTarget>> to){if(from.Count==0){status.Text="No selection changes to restore.";return;}to.Add(Files.Clone(round.Targets));round.Targets=from[^1];from.RemoveAt(from.Count-1);RefreshTargets();Changed();}
    /// <summary>
    /// Snapshots belong to the previous round, so the history is emptied, and the title drops the
    /// previous round's name. Boxes are filled by property name with invariant culture, so
    /// decimals always show a point.
    /// </summary>
    void Apply(){undoSelection.Clear();redoSelection.Clear();Title="Leaflet round — "+round.Name;applying=true;try{name.Text=round.Name;foreach(var(property,box)in fields)box.Text=Convert.ToString(typeof(LeafletSettings).GetProperty(property)!.GetValue(round.Settings),System.Globalization.CultureInfo.InvariantCulture)??"";
        // OfflineRoads of true or null selects the road-data option, and only false selects
        // straight-line estimates.
        style.SelectedItem=round.Settings.Style;travel.SelectedItem=round.Settings.LocalMode;distances.SelectedIndex=round.Settings.OfflineRoads!=false?1:0;ordering.SelectedItem=round.Settings.RouteOrder;RefreshTargets();RenderPlan();}finally{applying=false;}}
    /// <summary>
    /// Pending cell and row edits are committed first so that Capture sees them. Strings are taken
    /// as typed, ints and doubles are parsed with invariant culture, and an empty box becomes null
    /// only for a double? property.
    /// </summary>
    void Capture(){targets.CommitEdit(DataGridEditingUnit.Cell,true);targets.CommitEdit(DataGridEditingUnit.Row,true);var settings=new LeafletSettings();foreach(var(property,box)in fields){var info=typeof(LeafletSettings).GetProperty(property)!;var text=box.Text.Trim();try{object? value=info.PropertyType==typeof(string)?text:info.PropertyType==typeof(int)?int.Parse(text,System.Globalization.CultureInfo.InvariantCulture):text.Length==0&&info.PropertyType==typeof(double?)?null:double.Parse(text,System.Globalization.CultureInfo.InvariantCulture);info.SetValue(settings,value);}
        catch{throw new ArgumentException("Check "+property+": enter a number using a decimal point where needed.");}}
        settings.Style=style.SelectedItem?.ToString()??"";settings.LocalMode=travel.SelectedItem?.ToString()??"";settings.OfflineRoads=distances.SelectedIndex==1;settings.RouteOrder=ordering.SelectedItem?.ToString()??"";round.Name=name.Text.Trim();
        // The new settings replace the old ones before round.Validate runs, so a round that fails
        // validation still holds what was entered.
        if(round.Name.Length>160||round.Name.Length==0)throw new ArgumentException("Enter a round name of up to 160 characters.");round.Settings=settings;round.Validate();}
    string State()=>JsonSerializer.Serialize(round,Files.Json);
    /// <summary>
    /// Any edit discards the calculated plan so a stale route is never shown or shared; it is
    /// ignored while filling controls or during an operation.
    /// </summary>
    void Changed(){if(applying||work is not null)return;round.Plan=null;RenderPlan();Title="Leaflet round — "+name.Text+" *";status.Text="Round changed. Calculate to update the route. Save retains the selected company records.";}
    void Recover(){try{Files.Write(Recovery,round);}catch(Exception exception){status.Text+="\nLocal recovery could not be saved: "+exception.Message;}}
    /// <summary>
    /// With no plan, the grid and the map callback receive null.
    /// </summary>
    void RenderPlan(){itinerary.ItemsSource=round.Plan?.Steps;summary.Text=round.Plan is null?"Calculate after choosing companies, base and travel settings.":round.Plan.Summary+"\n\n"+round.Plan.Quality;showMap(round.Plan);}
    public void AddCompanies(IReadOnlyList<Company> companies,string suggestedArea)=>AddCompanyGroups(new[]{(suggestedArea,companies)});
    /// <summary>
    /// Planner additions run on a clone, so an exception partway through leaves the current round
    /// untouched; Capture first validates the entries and brings the settings up to date.
    /// </summary>
    public void AddCompanyGroups(IReadOnlyList<(string area,IReadOnlyList<Company> companies)> groups){if(work is not null)throw new InvalidOperationException("Wait for this round calculation to finish.");Capture();var added=Files.Clone(round);var count=0;
        foreach(var group in groups)count+=LeafletPlanner.Add(added,group.companies,group.area);
        // The snapshot is taken before the targets are replaced, so one undo restores the list as
        // it was before the addition.
        RememberSelection();round.Targets=added.Targets;round.Plan=null;RefreshTargets();Changed();tabs.SelectedIndex=0;
        // Afterwards a recovery draft is written and the window is shown and brought forward,
        // since it may be called while hidden or behind another window.
        status.Text=$"Added {count:N0} companies from {groups.Count:N0} areas; repeated company numbers were ignored. {round.Targets.Count:N0} saved in this round.";Capture();Recover();Show();Activate();}
    /// <summary>
    /// A second request while one runs is ignored. Cancellation and other exceptions end up as
    /// status text, and the finally block always re-enables the controls and clears work.
    /// </summary>
    async Task Perform(Func<Task> action){if(work is not null)return;work=new();commands.IsEnabled=tabs.IsEnabled=false;progressBar.Visibility=Visibility.Visible;progressBar.IsIndeterminate=true;try{await action();}
        catch(OperationCanceledException){status.Text="Cancelled. No partial route was applied.";}catch(Exception exception){status.Text=exception.Message;}
        finally{work.Dispose();work=null;commands.IsEnabled=tabs.IsEnabled=true;progressBar.Visibility=Visibility.Collapsed;}}
    /// <summary>
    /// The planner receives a clone, so the background thread never touches objects bound to the
    /// grid. Progress is created on the UI thread, so its callbacks update the bar there; for
    /// example Done 30 of Total 120 shows 25%.
    /// </summary>
    async Task Calculate(){Capture();var request=Files.Clone(round);status.Text="Calculating round…";var progress=new Progress<Work>(w=>{progressBar.IsIndeterminate=w.Total<=0;if(w.Total>0)progressBar.Value=100.0*w.Done/w.Total;status.Text=w.Total>0?$"{w.Phase} · {w.Done}/{w.Total} · {100.0*w.Done/w.Total:0}%":w.Phase;});
        // Checking the token again after the await discards a result that finishes after Stop was
        // pressed, so no partial route is applied.
        var result=await Task.Run(()=>LeafletPlanner.Calculate(request,progress,work!.Token));work!.Token.ThrowIfCancellationRequested();round.Plan=result;RenderPlan();tabs.SelectedIndex=2;Recover();status.Text="Round ready. Review the addresses and access before departure; Maps links provide navigation.";}
    /// <summary>
    /// Changed would return early during Perform anyway, so the stale plan is cleared here
    /// directly.
    /// </summary>
    async Task LocateBase(){var(latitude,longitude)=await Sources.Locate(fields[nameof(LeafletSettings.BasePostcode)].Text.Trim(),work!.Token);applying=true;try{fields[nameof(LeafletSettings.BaseLatitude)].Text=latitude.ToString(System.Globalization.CultureInfo.InvariantCulture);fields[nameof(LeafletSettings.BaseLongitude)].Text=longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);}finally{applying=false;}round.Plan=null;RenderPlan();status.Text="Base postcode centre located. You can refine its coordinates.";}
    /// <summary>
    /// Only included targets that lack either coordinate are looked up.
    /// </summary>
    async Task LocateTargets(){Capture();var missing=round.Targets.Where(t=>t.Include&&(t.Company.Latitude is null||t.Company.Longitude is null)).ToList();var positions=new Dictionary<string,(double,double)>();
        // Each distinct postcode is looked up once; for example five targets sharing two postcodes
        // make two requests. Coordinates are written only after every lookup succeeds, so a cancel
        // or failure leaves all targets unchanged.
        foreach(var postcode in missing.Select(t=>t.Postcode).Distinct()){status.Text="Locating postcode "+postcode+"…";positions[postcode]=await Sources.Locate(postcode,work!.Token);}foreach(var target in missing){target.Company.Latitude=positions[target.Postcode].Item1;target.Company.Longitude=positions[target.Postcode].Item2;}
        round.Plan=null;RefreshTargets();RenderPlan();Recover();status.Text=$"Located {missing.Count} company records. Calculate to update the route.";}
    /// <summary>
    /// Files over 50 MB are refused before reading, and any stored plan is dropped so an opened
    /// round is always recalculated.
    /// </summary>
    static LeafletRound Read(string filename){if(new FileInfo(filename).Length>50_000_000)throw new IOException("Leaflet round exceeds 50 MB.");var parsed=JsonSerializer.Deserialize<LeafletRound>(File.ReadAllText(filename),Files.Json)??throw new IOException("Round file is empty.");parsed.Validate();parsed.Plan=null;return parsed;}
    /// <summary>
    /// The file is read before path or round change, so a bad file leaves the current round in
    /// place.
    /// </summary>
    void Open(){if(!CanLeave())return;var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Leaflet round|*.leafletround"};if(dialog.ShowDialog(this)!=true)return;round=Read(dialog.FileName);path=dialog.FileName;Apply();saved=State();Recover();status.Text="Opened saved companies and settings. Calculate to refresh the route.";}
    /// <summary>
    /// The dialog appears only for Save as or a round never saved; cancelling it returns false,
    /// which CanLeave treats as staying. The draft is rewritten to match the saved file.
    /// </summary>
    bool Save(bool saveAs){Capture();var value=path;if(saveAs||value.Length==0){var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Leaflet round|*.leafletround",FileName=round.Name+".leafletround"};if(dialog.ShowDialog(this)!=true)return false;value=dialog.FileName;}Files.Write(value,round);path=value;saved=State();Recover();Title="Leaflet round — "+round.Name;status.Text="Saved round and company snapshots: "+value;return true;}
    /// <summary>
    /// An unchanged round, Yes and No all delete the draft. If the entries cannot be captured, the
    /// user may discard the round or stay to correct it.
    /// </summary>
    bool CanLeave(){try{Capture();if(State()==saved){if(File.Exists(Recovery))File.Delete(Recovery);return true;}var answer=ReviewInteraction.Show(this,"Save the leaflet round before closing or replacing it?","Unsaved leaflet round",MessageBoxButton.YesNoCancel);if(answer==MessageBoxResult.Cancel)return false;if(answer==MessageBoxResult.Yes&&!Save(false))return false;if(File.Exists(Recovery))File.Delete(Recovery);return true;}catch(Exception exception){status.Text=exception.Message;if(ReviewInteraction.Show(this,exception.Message+"\n\nDiscard the round with these invalid entries?","Unsaved leaflet round",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return false;if(File.Exists(Recovery))File.Delete(Recovery);return true;}}
    /// <summary>
    /// Only one email window is kept; a second request brings the open one forward, and closing it
    /// clears the field so that closing this window is allowed again.
    /// </summary>
    void Share(){if(round.Plan is null)throw new ArgumentException("Calculate the round first.");if(email?.IsVisible==true){email.Activate();return;}email=new(this,profile,round.Plan.AsCompanyList());email.Closed+=(_,_)=>email=null;email.Show();}
    /// <summary>
    /// saved is left empty so that the example counts as unsaved and prompts before it is replaced
    /// or closed.
    /// </summary>
    void Example(bool driver){if(!CanLeave())return;round=LeafletExamples.Create(driver);path="";Apply();saved="";status.Text="Synthetic example: 30 companies at 27 doors in three areas. Calculate to see the farthest area first and return to base. No real deliveries or messages.";}
    /// <summary>
    /// The guide opens without blocking the round window and is read from the application folder
    /// each time.
    /// </summary>
    void Help(){var window=ReviewInteraction.Window(this,"Leaflet round — operator guide",850,650);window.Content=new TextBox{Text=File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"ROLLING-HELP.txt")),IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new(12),FontSize=15};window.Show();}
}
