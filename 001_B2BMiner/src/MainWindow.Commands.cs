/*
 * Connects the window's form controls to the research project and its long-running commands.
 * Capture reads form values into the project's search spec, and ApplyProject writes project state
 * back to the form while a loading flag keeps change handlers quiet. Edits, finds and history
 * steps replace the whole project object and keep earlier objects on undo and redo stacks. Find,
 * Save, Open, Export, Feed and StatusRequest build copies and swap them in only after background
 * work completes, so a cancelled or failed step leaves the current project as it was. Run lets one
 * operation proceed at a time, and Limit caps retained, exported and fed rows according to
 * licensing.
 */
using System;using System.Collections.Generic;using System.ComponentModel;using System.Diagnostics;using System.Globalization;using System.IO;using System.Linq;using System.Text.Json;using System.Text.RegularExpressions;using System.Threading;using System.Threading.Tasks;using System.Windows;using System.Windows.Controls;using System.Windows.Media;using System.Windows.Threading;using SharedDesktop;using SharedRegistration;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
namespace B2BMiner;
public sealed partial class MainWindow:Window{
static TextBox Input(double w){var t=new TextBox{Width=w,Margin=new Thickness(4),Padding=new Thickness(5)}; return t;}
static ComboBox Choice(string[] values,double width){var c=new ComboBox{ItemsSource=values,SelectedIndex=0,Width=width,Margin=new Thickness(4),Padding=new Thickness(3)}; return c;}
static void Label(Panel p,string text)=>p.Children.Add(new TextBlock{Text=text,FontSize=11,FontWeight=FontWeights.Bold,Foreground=Brushes.Teal,Margin=new Thickness(4,13,4,5)});
/// <summary>
/// Sets the automation name from the visible caption, so assistive tools announce the same label
/// the user sees.
/// </summary>
static void Field(Panel p,string label,FrameworkElement e,string tip){var panel=new StackPanel{Margin=new Thickness(0,2,4,2)};panel.Children.Add(new TextBlock{Text=label,Margin=new Thickness(4,0,4,0),FontSize=12});panel.Children.Add(e);e.ToolTip=tip;System.Windows.Automation.AutomationProperties.SetName(e,label);p.Children.Add(panel);}
/// <summary>
/// The click handler catches any exception from the action and shows it in a dialog owned by the
/// button's window, so a failing command does not escape the handler.
/// </summary>
static Button Btn(Panel panel,string text,Action action,string tip){var b=new Button{Content=text,Margin=new Thickness(3),Padding=new Thickness(9,6,9,6),ToolTip=tip};b.Click+=(_,_)=>{try{action();}catch(Exception e){ReviewInteraction.Show(Window.GetWindow(b),e.Message,"Needs attention",MessageBoxButton.OK);}};panel.Children.Add(b);return b;}
static MenuItem Menu(Menu p,string name){var m=new MenuItem{Header=name};p.Items.Add(m);return m;}
/// <summary>
/// Reports failures like Btn does, in a dialog owned by the window that holds the parent menu.
/// </summary>
static void Item(MenuItem p,string text,Action action){var m=new MenuItem{Header=text};m.Click+=(_,_)=>{try{action();}catch(Exception e){ReviewInteraction.Show(Window.GetWindow(p),e.Message,"Needs attention",MessageBoxButton.OK);}};p.Items.Add(m);}
/// <summary>
/// Unlike Btn and Item, the action runs with no catch, so it must handle its own exceptions.
/// </summary>
static void Context(ContextMenu p,string text,Action a){var m=new MenuItem{Header=text};m.Click+=(_,_)=>a();p.Items.Add(m);}
void Tell(string s)=>notice.Text=s;
/// <summary>
/// Reports failures on the notice line instead of opening a dialog.
/// </summary>
void Safe(Action a){try{a();}catch(Exception e){Tell(e.Message);}}
/// <summary>
/// Adds " *" while there are unsaved changes, and a synthetic marker whenever the active database
/// is a different object from realDb.
/// </summary>
void ShowTitle(){title.Text=ProductIdentity.ShortTitle;Title=$"{ProductIdentity.Title} — {project.Name}"+(dirty?" *":"")+(!ReferenceEquals(db,realDb)?" [SYNTHETIC EXAMPLE]":"");}
/// <summary>
/// Works on a clone, so a bad address cap (for example "-3" or "abc") or a failed Validate throws
/// before project.Search changes. The project is replaced, the revision advanced and the dirty flag
/// set only when the JSON of the new spec differs from the current one or the notes changed, so
/// re-reading an unchanged form marks nothing dirty.
/// </summary>
void Capture(){var s=Files.Clone<SearchSpec>(project.Search); s.Words=words.Text.Trim();s.Sic=sic.Text.Trim();s.Status=status.SelectedItem?.ToString()??"Any";s.From=from.Text.Trim();s.To=to.Text.Trim(); if(!int.TryParse(addressLimit.Text,out var cap)||cap<0)throw new ArgumentException("Maximum companies at address must be a non-negative whole number.");s.MaxAddress=cap;s.Validate(); if(JsonSerializer.Serialize(s,Files.Json)!=JsonSerializer.Serialize(project.Search,Files.Json)||notes.Text!=project.Notes){project.Search=s;project.Notes=notes.Text;project.Revision=++revisionClock;dirty=true;}}
/// <summary>
/// The loading flag makes ApplyRadius and RenameArea ignore the writes below, and the finally block
/// clears it. A saved status missing from the combo list is appended so it can still be selected.
/// The area selection is restored by Id after rebinding, or falls back to the first area. Results
/// are rebound only when the row list is a different object.
/// </summary>
void ApplyProject(){ScopeRetainedRows();revisionClock=NextRevision();project.Revision=revisionClock;loading=true;try{words.Text=project.Search.Words;sic.Text=project.Search.Sic;if(!status.Items.Contains(project.Search.Status))status.ItemsSource=status.ItemsSource.Cast<string>().Append(project.Search.Status).ToArray();status.SelectedItem=project.Search.Status;from.Text=project.Search.From;to.Text=project.Search.To;addressLimit.Text=project.Search.MaxAddress.ToString();notes.Text=project.Notes;var id=(areas.SelectedItem as Area)?.Id;areas.ItemsSource=null;areas.ItemsSource=project.Search.Areas;areas.SelectedItem=project.Search.Areas.FirstOrDefault(a=>a.Id==id)??project.Search.Areas.FirstOrDefault();if(!ReferenceEquals(results.ItemsSource,project.Data.Rows))results.ItemsSource=project.Data.Rows;counts.Text=(project.ResultsNeedRefresh||RollingResultsStale?"CRITERIA CHANGED — Find / refresh · ":"")+$"{project.Data.Total:N0} matches · {project.Data.Rows.Count:N0} retained rows · {project.Data.Unlocated:N0} profile matches unlocated (across the dataset) · {project.Changes.Count:N0} departures"+(project.Data.Truncated?" · RETAINED DATA IS LIMITED; narrow this search":"")+(project.Data.Snapshot.Length>0?" · result snapshot "+project.Data.Snapshot:"");ShowTitle();Draw();}finally{loading=false;}}
/// <summary>
/// Takes one more than the larger of the clock and the project's revision. With a clock of 7 and a
/// project at 9 the result is 10, so revisions never go backwards after opening or undoing.
/// </summary>
int NextRevision()=>Math.Max(revisionClock,project.Revision)+1;
/// <summary>
/// Capture runs first so pending form edits become part of the undo snapshot. The edit is applied
/// to a copy and validated before anything is pushed, so a throwing edit leaves project, undo and
/// redo untouched. Any new edit clears redo.
/// </summary>
void Mutate(Action<Project> a){if(busy)throw new InvalidOperationException("Wait for the current operation to finish.");Capture();var pushed=project;var trial=project.CopyForEdit();a(trial);trial.Validate();undo.Push(pushed);redo.Clear();project=trial;project.Revision++;dirty=true;ApplyProject();Tell("Search changed. Find / refresh applies it to company data; Save retains both.");}
/// <summary>
/// Undo and Redo move whole project objects between the stacks. They do nothing while busy or when
/// the stack is empty, and they mark the result dirty.
/// </summary>
void Undo(){if(busy||undo.Count==0)return;redo.Push(project);project=undo.Pop();project.Revision++;dirty=true;ApplyProject();}
void Redo(){if(busy||redo.Count==0)return;undo.Push(project);project=redo.Pop();project.Revision++;dirty=true;ApplyProject();}
/// <summary>
/// Parses with the invariant culture, so "2.5" means 2.5 miles under any locale. NaN, infinity and
/// values outside 0.01–1000 are rejected.
/// </summary>
double Radius()=>!double.TryParse(radius.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var v)||!double.IsFinite(v)||v<.01||v>1000?throw new ArgumentException("Radius must be 0.01–1000 miles. Type a decimal number or use the spinner."):v;
/// <summary>
/// Only circle areas take a radius. Differences below 1e-8 are ignored, so re-entering the same
/// value adds no undo entry.
/// </summary>
void ApplyRadius(){if(loading||busy)return;var v=Radius();if(areas.SelectedItem is Area ar&&ar.Shape=="Circle"&&Math.Abs(ar.RadiusMiles-v)>.00000001)Mutate(p=>p.Search.Areas.Single(a=>a.Id==ar.Id).RadiusMiles=v);}
/// <summary>
/// The early return compares the raw text, and the name is trimmed afterwards. A name that is blank
/// after trimming is reported instead of applied.
/// </summary>
void RenameArea(){if(loading||busy||areas.SelectedItem is not Area ar||areaName.Text==ar.Name)return;var name=areaName.Text.Trim();if(name.Length==0){Tell("Enter an area name.");return;}Safe(()=>Mutate(p=>p.Search.Areas.Single(a=>a.Id==ar.Id).Name=name));}
/// <summary>
/// 100,000 rows with an active trial or licence, otherwise 500.
/// </summary>
int Limit=>LicensingClient.HasActive()?100000:500;
/// <summary>
/// Incrementing workGeneration makes progress reports from earlier runs stale. A new work object is
/// created whose Token the commands pass on. Cancellation and errors are reported on the notice
/// line, and the finally block re-enables the panels and disposes work even when the action throws.
/// </summary>
async Task Run(Func<Task> act){if(busy){Tell("An operation is already running. Use Stop or wait.");return;}busy=true;workGeneration++;foreach(var p in guardedPanels)p.IsEnabled=false;work=new();progress.Visibility=Visibility.Visible;progress.IsIndeterminate=true;try{await act();}catch(OperationCanceledException){Tell("Cancelled. Last complete data and saved research retained.");}catch(Exception e){Tell("Needs attention: "+e.Message);}finally{busy=false;foreach(var p in guardedPanels)p.IsEnabled=true;work.Dispose();work=null;progress.Visibility=Visibility.Collapsed;UpdateAge();}}
/// <summary>
/// Captures the current generation, and each report is dropped if the run has ended, a newer run
/// started, or the dispatcher is shutting down. With Done 250 and Total 1,000 the bar shows 25 and
/// the text reads "· 250/1,000 · 25%". A Total of 0 or less switches the bar to indeterminate.
/// </summary>
IProgress<Work> Progress(){int epoch=workGeneration;return new Progress<Work>(w=>{if(Dispatcher.HasShutdownStarted)return;Dispatcher.BeginInvoke(new Action(()=>{if(!busy||epoch!=workGeneration)return;progress.IsIndeterminate=w.Total<=0;if(w.Total>0)progress.Value=Math.Clamp(100.0*w.Done/w.Total,0,100);Tell(w.Phase+(w.Total>0?$" · {w.Done:N0}/{w.Total:N0} · {100.0*w.Done/w.Total:0}%":w.Done>0?$" · {w.Done:N0} records":""));}));});}
Task Find()=>FindCore(true);
Task FindCached()=>FindCore(false);
/// <summary>
/// Uses work.Token, so it must run inside Run. Positions are ensured only when locating, the
/// checkbox is ticked, and the real non-example dataset is active. Refresh fills a copy, and the
/// token is checked again afterwards so a late cancel discards it. The old project goes onto undo
/// so a find can be undone.
/// </summary>
async Task FindCore(bool locate){Capture();if(locate&&autoPositions.IsChecked==true&&ReferenceEquals(db,realDb)&&db.Current is{Example:false})await SelectionPositions.Ensure(db,Files.Clone<SearchSpec>(project.Search),Progress(),work.Token);var old=project;var next=project.CopyForEdit();int limit=Limit;Tell("Searching installed register and checking previous members…");await Task.Run(()=>db.Refresh(next,limit,work.Token));work.Token.ThrowIfCancellationRequested();undo.Push(old);redo.Clear();project=next;dirty=true;ApplyProject();Tell($"Search refreshed. {project.Data.Total:N0} matches. "+(project.Data.Truncated?$"Review capacity retains the first {Limit:N0} rows; narrow the search or use an active trial/licence.":"Save to retain criteria and data.")+" Unlocated candidates cannot be assigned to a drawn area.");}
/// <summary>
/// The write goes to a copy renamed after the target file, and that copy becomes the project only
/// after WriteSearch completes. Example projects are not registered among saved searches. The
/// recovery file is deleted only after a successful save.
/// </summary>
async Task Save(bool saveAs=false){Capture();ScopeRetainedRows();var p=path;if(saveAs||p.Length==0){var d=new SaveFileDialog{Filter="B2B search and retained data|*.b2bsearch",InitialDirectory=Path.Combine(profile,"Data","SavedLists"),FileName=project.Name=="Untitled research"?"Company research.b2bsearch":project.Name+".b2bsearch"};if(d.ShowDialog(this)!=true)return;p=d.FileName;}var saved=project.CopyForEdit();saved.Name=Path.GetFileNameWithoutExtension(p);Tell("Saving search and retained company data…");await WriteSearch(p,saved,work.Token);project=saved;path=p;if(project.ExampleIndex==null)SavedSearches.Register(profile,path);dirty=false;File.Delete(Path.Combine(profile,"recovery.b2bsearch"));ShowTitle();Tell("Saved search AND retained company data: "+path);}
/// <summary>
/// After Yes, returns whether the project is clean. Cancelling the save dialog leaves dirty set, so
/// leaving is refused. Choosing No discards the recovery file.
/// </summary>
async Task<bool> CanLeave(){if(!dirty)return true;var r=ReviewInteraction.Show(this,"Save this search and its retained data before continuing?", "Unsaved research",MessageBoxButton.YesNoCancel);if(r==MessageBoxResult.Cancel)return false;if(r==MessageBoxResult.Yes){await Save();return!dirty;}File.Delete(Path.Combine(profile,"recovery.b2bsearch"));return true;}
/// <summary>
/// Switches back to the real database and clears the rolling revision and both history stacks
/// before loading the empty project.
/// </summary>
async Task New(){if(!await CanLeave())return;db=realDb;project=EmptyProject();rollingRevision="";path="";undo.Clear();redo.Clear();dirty=false;ApplyProject();UpdateAge();if(RollingData)await RefreshRolling();}
/// <summary>
/// The file is read off the UI thread, and UseDataset runs before the loaded project is assigned.
/// History is cleared because earlier snapshots belong to another file.
/// </summary>
async Task Open(){if(!await CanLeave())return;var d=new OpenFileDialog{Filter="B2B search and retained data|*.b2bsearch",InitialDirectory=Path.Combine(profile,"Data","SavedLists")};if(d.ShowDialog(this)!=true)return;Tell("Opening saved search and company data…");var loaded=await Task.Run(()=>Files.Read(d.FileName));work.Token.ThrowIfCancellationRequested();UseDataset(loaded);project=loaded;path=d.FileName;if(project.ExampleIndex==null)SavedSearches.Register(profile,path);dirty=false;undo.Clear();redo.Clear();ApplyProject();FitAreas();UpdateAge();Tell(RollingData?"Opened saved criteria and in-window records. Find / refresh applies the current intake.":"Opened saved criteria and data. Find / refresh uses the currently installed monthly snapshot.");}
void SavedLists()=>Process.Start(new ProcessStartInfo(Path.Combine(profile,"Data","SavedLists")){UseShellExecute=true});
/// <summary>
/// Stale rows are refused before the dialog opens. Rows are copied to an array capped at Limit
/// before the background write. Any file name not ending in .xlsx is written as CSV.
/// </summary>
async Task Export(){Capture();ScopeRetainedRows();if(project.ResultsNeedRefresh||RollingResultsStale)throw new InvalidOperationException("Find / refresh before exporting: the retained rows belong to earlier criteria.");var d=new SaveFileDialog{Filter="Excel workbook|*.xlsx|CSV company table|*.csv",FileName="Companies.xlsx"};if(d.ShowDialog(this)!=true)return;Capture();var rows=project.Data.Rows.Take(Limit).ToArray();Tell("Exporting companies…");await Task.Run(()=>{if(d.FileName.EndsWith(".xlsx",StringComparison.OrdinalIgnoreCase))Exports.Xlsx(d.FileName,rows);else Exports.Csv(d.FileName,rows);});Tell($"Exported {Math.Min(project.Data.Rows.Count,Limit):N0} retained rows: {d.FileName}"+(project.Data.Truncated?" · current selection is limited":""));}
/// <summary>
/// Rows and Changes are each cut to Limit, and Truncated is set if either was cut. Without a
/// licence, 600 rows become 500 with Truncated true.
/// </summary>
Project ProductionCopy(){var output=project.CopyForEdit();output.Data=output.Data.WithRows(output.Data.Rows);if(output.Data.Rows.Count>Limit){output.Data=output.Data.WithRows(output.Data.Rows.Take(Limit).ToList());output.Data.Truncated=true;}if(output.Changes.Count>Limit){output.Changes=output.Changes.Take(Limit).ToList();output.Data.Truncated=true;}return output;}
async Task Feed(){Capture();ScopeRetainedRows();if(project.ResultsNeedRefresh||RollingResultsStale)throw new InvalidOperationException("Find / refresh before exporting a research feed.");var d=new SaveFileDialog{Filter="Versioned research handoff|*.b2b-feed.json",FileName="Company research.b2b-feed.json"};if(d.ShowDialog(this)!=true)return;var output=ProductionCopy();Tell("Writing research feed…");await Task.Run(()=>Exports.Feed(d.FileName,output));Tell("Research feed saved: "+d.FileName);}
/// <summary>
/// Rejects files over 2,000,000 bytes, the wrong schema or version, and a missing property. Numbers
/// are upper-cased and deduplicated, then each must be exactly eight letters or digits, with at
/// most 10,000. One command is reused with its parameter value swapped for each number, and a
/// missing row gives a null status reported as unconfirmed. Progress is reported every 100 numbers.
/// Declining the save dialog discards the results.
/// </summary>
async Task StatusRequest(){var d=new OpenFileDialog{Filter="Company-number request JSON|*.json"};if(d.ShowDialog(this)!=true)return;if(new FileInfo(d.FileName).Length>2_000_000)throw new ArgumentException("Status request exceeds 2 MB.");using var input=JsonDocument.Parse(File.ReadAllText(d.FileName));var root=input.RootElement;if(root.GetProperty("schema").GetString()!="b2b-company-status-request"||root.GetProperty("version").GetInt32()!=1)throw new ArgumentException("Expected b2b-company-status-request version 1.");var numbers=root.GetProperty("companyNumbers").EnumerateArray().Select(x=>x.GetString()!.ToUpperInvariant()).Distinct().ToList();if(numbers.Count>10000||numbers.Any(x=>!Regex.IsMatch(x,"^[A-Z0-9]{8}$")))throw new ArgumentException("Use up to 10,000 eight-character company numbers.");var report=Progress();var snapshot=db.Current?.Date;var results=await Task.Run(()=>{using var c=db.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT status FROM companies WHERE number=$n";cmd.Parameters.AddWithValue("$n","");var outRows=new List<object>();foreach(var n in numbers){work.Token.ThrowIfCancellationRequested();cmd.Parameters[0].Value=n;var recorded=cmd.ExecuteScalar() as string;outRows.Add(new{companyNumber=n,presentInSnapshot=recorded!=null,existence=RollingData?(recorded==null?"Unconfirmed - absent from the rolling intake":"Present in the rolling intake"):(recorded==null?"Unconfirmed - not found in snapshot":"Present in dated register snapshot"),recordedStatus=recorded,snapshot,checkedUtc=DateTimeOffset.UtcNow});if(outRows.Count%100==0)report.Report(new("Checking company status in installed snapshot",outRows.Count,numbers.Count));}return outRows;});var save=new SaveFileDialog{Filter="Company-status response|*.json",FileName="Company status response.json"};if(save.ShowDialog(this)==true){Files.Write(save.FileName,new{schema="b2b-company-status-response",version=1,companies=results});Tell("Dated status response saved: "+save.FileName);}}
/// <summary>
/// Find searches from the end of the current selection and wraps to the start when nothing follows.
/// Font size stays between 11 and 32.
/// </summary>
void Guide(string name){var path=Path.Combine(AppContext.BaseDirectory,name);var w=ReviewInteraction.Window(this,name=="API.md"?"Developer API & integrations":"B2B Contact Miner — operator guide",900,700);var box=new TextBox{Text=File.ReadAllText(path),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,AcceptsReturn=true,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontSize=15,Margin=new Thickness(14)};var root=new DockPanel();var bar=new WrapPanel();DockPanel.SetDock(bar,Dock.Top);root.Children.Add(bar);var term=Input(200);bar.Children.Add(term);Btn(bar,"Find",()=>{var at=box.Text.IndexOf(term.Text,Math.Min(box.Text.Length,box.SelectionStart+box.SelectionLength),StringComparison.OrdinalIgnoreCase);if(at<0)at=box.Text.IndexOf(term.Text,StringComparison.OrdinalIgnoreCase);if(at>=0){box.Focus();box.Select(at,term.Text.Length);box.ScrollToLine(box.GetLineIndexFromCharacterIndex(at));}},"Find text in this guide");Btn(bar,"A+",()=>box.FontSize=Math.Min(32,box.FontSize+1),"Enlarge guide text");Btn(bar,"A−",()=>box.FontSize=Math.Max(11,box.FontSize-1),"Reduce guide text");root.Children.Add(box);w.Content=root;w.Show();}
/// <summary>
/// Feedback output goes to a Feedback folder under the profile directory.
/// </summary>
void Feedback()=>DesktopFeedback.Show(this,"B2BContactMiner","0.1.10",Path.Combine(profile,"Feedback"),null);
}
