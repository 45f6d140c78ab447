/*
 * A WPF dialog that emails a CompanyList, or saves it as files, after the user picks recipients,
 * edits the subject and message, and ticks attachment formats. The constructor builds the whole
 * layout in code and loads the profile's saved contacts. Prepare, Send, Preview HTML and Save
 * files run through Perform, which locks the inputs, creates one cancellation source that those
 * operations share, and turns any exception into status text. Prepare and Send both call
 * ValidateMessage, and the submissionAttempted and submitted flags stop a second send from the
 * same window. Closing is refused while busy, and changed recipient addresses are found by
 * comparing serialized snapshots.
 */
using MailKit.Net.Smtp;
using MimeKit;
using SharedDesktop;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace B2BMiner;

public sealed class CompanyEmailWindow:Window
{public bool OperationInProgress=>busy;
 readonly string profile;readonly CompanyList list;readonly ObservableCollection<RecipientChoice>recipients;
 readonly DataGrid recipientGrid=new(){AutoGenerateColumns=false,CanUserAddRows=true,MinHeight=135,MaxHeight=235};
 readonly TextBox subject=new(){MaxLength=200,Margin=new(0,4,0,10)},introduction=new(){Text="Here are the companies selected on the map.",MaxLength=5000,AcceptsReturn=true,Height=72,TextWrapping=TextWrapping.Wrap};readonly List<CheckBox>formats=[];
 readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap,Margin=new(8),Foreground=Brushes.DarkSlateGray};
 readonly StackPanel preview=new(){Margin=new(20),MaxWidth=600};readonly ProgressBar progress=new(){Height=6,IsIndeterminate=true,Visibility=Visibility.Collapsed};
 /// <summary>
 /// Every button made through Button is collected in actions so Perform can disable them. draftId
 /// is a hyphen-free GUID fixed for the window's lifetime and names its output folder and message
 /// id.
 /// </summary>
 readonly List<Button>actions=[];readonly string draftId=Guid.NewGuid().ToString("N");
 /// <summary>
 /// operation is non-null only while Perform runs. submissionAttempted is set from the send
 /// callback, and submitted is set after Send completes.
 /// </summary>
 CancellationTokenSource?operation;bool busy,submissionAttempted,submitted;
 /// <summary>
 /// JSON snapshot of the recipient list as last loaded or saved, compared with the current state
 /// when the window closes.
 /// </summary>
 string savedContacts;

 public CompanyEmailWindow(Window owner,string profile,CompanyList list)
 {this.profile=profile;this.list=list;if(list.Round!=null)introduction.Text="Here is the planned leaflet round. Please review access and the cost assumptions before departure.";
  // Each saved contact becomes an editable RecipientChoice, and the grid edits this collection
  // directly, so added and removed rows change it.
  recipients=new(CompanyMail.Contacts(profile).Select(c=>new RecipientChoice{Name=c.Name,Address=c.Address}));
  // Taken right after loading, so a list the user never edits counts as unchanged on close.
  savedContacts=ContactState();
  Owner=owner;Title="Email company list";Width=1110;Height=820;MinWidth=850;MinHeight=620;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=Brushes.White;
  FontFamily=new("Segoe UI");FontSize=14;var root=new DockPanel();Content=root;

  var context=new TextBlock{Text=list.Provenance,TextWrapping=TextWrapping.Wrap,Margin=new(18,14,18,10),FontWeight=FontWeights.SemiBold};
  DockPanel.SetDock(context,Dock.Top);root.Children.Add(context);
  // Status and progress are docked before the grid is added, so the grid, as the last child, fills
  // the remaining space.
  DockPanel.SetDock(status,Dock.Bottom);root.Children.Add(status);
  DockPanel.SetDock(progress,Dock.Bottom);root.Children.Add(progress);

  var grid=new Grid();grid.ColumnDefinitions.Add(new(){Width=new(420)});
  grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});root.Children.Add(grid);
  var left=new StackPanel{Margin=new(18,4,18,16)};grid.Children.Add(new ScrollViewer{Content=left,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  Label(left,"Tick the recipients for this message");
  recipientGrid.ItemsSource=recipients;
  // PropertyChanged pushes each tick to Send as soon as the binding updates, rather than waiting
  // for the cell to lose focus.
  recipientGrid.Columns.Add(new DataGridCheckBoxColumn{Header="Send",Binding=new Binding(nameof(RecipientChoice.Send)){UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged},Width=52});
  recipientGrid.Columns.Add(new DataGridTextColumn{Header="Name",Binding=new Binding(nameof(RecipientChoice.Name)),Width=110});
  recipientGrid.Columns.Add(new DataGridTextColumn{Header="Email address",Binding=new Binding(nameof(RecipientChoice.Address)),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
  left.Children.Add(recipientGrid);
  var recipientActions=new WrapPanel();left.Children.Add(recipientActions);
  Button(recipientActions,"Save recipients",SaveRecipients);
  // Only a real RecipientChoice is removed; the grid's new-row placeholder is not one, so
  // selecting it does nothing.
  Button(recipientActions,"Remove selected",()=>{if(recipientGrid.SelectedItem is RecipientChoice recipient)recipients.Remove(recipient);});
  // Without a round the subject counts rows, for example 1234 rows giving "1,234 companies from
  // the map" under an English culture.
  Label(left,"Subject");subject.Text=list.Round==null?$"{list.Rows.Count:N0} companies from the map":list.Title;left.Children.Add(subject);
  Label(left,"Message");left.Children.Add(introduction);
  Label(left,"Attach copies in these formats");
  var formatPanel=new WrapPanel();left.Children.Add(formatPanel);
  // Only HTML starts ticked.
  foreach(var name in new[]{"HTML","PDF","DOCX","XLSX"}){var box=new CheckBox{Content=name,IsChecked=name=="HTML",Margin=new(0,4,16,4)};formats.Add(box);formatPanel.Children.Add(box);}
  left.Children.Add(new TextBlock{Text="The message body is formatted HTML. These boxes choose additional files.",TextWrapping=TextWrapping.Wrap,Margin=new(0,6,0,10)});
  var actionPanel=new WrapPanel();left.Children.Add(actionPanel);
  // These four operations go through Perform; Save recipients, Remove selected and Email account
  // run directly.
  Button(actionPanel,"Prepare email",()=>Perform(Prepare));
  Button(actionPanel,"Send now",()=>Perform(Send));
  Button(actionPanel,"Email account…",AccountSettings);
  Button(actionPanel,"Preview HTML",()=>Perform(PreviewHtml));
  Button(actionPanel,"Save files…",()=>Perform(SaveFiles));
  var stop=new Button{Content="Stop",Margin=new(3),Padding=new(9,6,9,6)};
  // Stop is not added to actions, so it stays enabled while Perform disables everything else.
  stop.Click+=(_,_)=>operation?.Cancel();
  actionPanel.Children.Add(stop);
  var previewBackground=new SolidColorBrush(Color.FromRgb(241,244,246));var previewViewer=new ScrollViewer{Content=preview,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Background=previewBackground};
  Grid.SetColumn(previewViewer,1);grid.Children.Add(previewViewer);
  // The preview is rebuilt on each message edit; subject changes do not affect it.
  introduction.TextChanged+=(_,_)=>Preview();Preview();
  Closing+=(_,c)=>{if(busy){c.Cancel=true;status.Text="Wait for the current operation, or choose Stop.";return;}
   // Pending grid edits are committed first so a row still being edited counts towards the
   // comparison.
   CommitRecipients();if(ContactState()==savedContacts)return;
   var answer=ReviewInteraction.Show(this,"Save changes to the recipient address list before closing?","Recipients",MessageBoxButton.YesNoCancel);
   if(answer==MessageBoxResult.Cancel){c.Cancel=true;return;}
   // If saving throws, for example on an address rejected by validation, the window stays open and
   // shows the error.
   if(answer==MessageBoxResult.Yes)try{SaveRecipients();}catch(Exception ex){c.Cancel=true;status.Text=ex.Message;}};
  Loaded+=(_,_)=>DesktopLanguage.RegisterTree(this);
 }
 static void Label(Panel panel,string text)=>panel.Children.Add(new TextBlock{Text=text,FontWeight=FontWeights.SemiBold,Margin=new(0,10,0,5)});
 void Button(Panel panel,string text,Action action){var b=ReviewInteraction.Button(text,action);b.Margin=new(0,3,6,3);actions.Add(b);panel.Children.Add(b);}
 /// <summary>
 /// The cell is committed before the row so a value still being typed reaches the item.
 /// </summary>
 void CommitRecipients(){recipientGrid.CommitEdit(DataGridEditingUnit.Cell,true);recipientGrid.CommitEdit(DataGridEditingUnit.Row,true);}
 /// <summary>
 /// Only ticked rows are validated, and any exception from ValidateContact goes to the caller. When
 /// two rows share an address, ignoring case, only the first is kept.
 /// </summary>
 List<MailContact>SelectedContacts(){CommitRecipients();return recipients.Where(c=>c.Send).Select(c=>CompanyMail.ValidateContact(c.Name,c.Address)).DistinctBy(c=>c.Address,StringComparer.OrdinalIgnoreCase).ToList();}
 void SaveRecipients(){
  // Rows with both name and address empty are skipped; every other row must pass validation before
  // anything is saved.
  CommitRecipients();CompanyMail.SaveContacts(profile,recipients.Where(c=>c.Name.Length>0||c.Address.Length>0).Select(c=>CompanyMail.ValidateContact(c.Name,c.Address)));
  savedContacts=ContactState();status.Text="Recipient addresses saved on this PC.";
 }
 /// <summary>
 /// Send ticks are not part of the snapshot, so ticking or unticking never triggers the save prompt
 /// on close.
 /// </summary>
 string ContactState()=>JsonSerializer.Serialize(recipients.Where(c=>c.Name.Length>0||c.Address.Length>0)
                  .Select(c=>new MailContact(c.Name.Trim(),c.Address.Trim())));
 /// <summary>
 /// Returns the checkbox captions, for example "HTML" and "PDF".
 /// </summary>
 string[]Formats()=>formats.Where(c=>c.IsChecked==true).Select(c=>$"{c.Content}").ToArray();
 string OutputDirectory()=>Path.Combine(profile,"Email","Messages",draftId);
 void Preview()
 {preview.Children.Clear();Label(preview,list.Title);
  preview.Children.Add(new TextBlock{Text=introduction.Text,TextWrapping=TextWrapping.Wrap,Margin=new(0,6,0,12)});
  if(list.Round!=null)preview.Children.Add(new TextBlock{Text=$"{list.Round.Summary}\n\n{list.Round.Quality}",TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,12)});
  foreach(var entry in list.Entries.Take(100)){
   var panel=new StackPanel();Label(panel,entry.Company);
   panel.Children.Add(new TextBlock{Text=string.Join("\n",entry.Details),TextWrapping=TextWrapping.Wrap});
   preview.Children.Add(new Border{Child=panel,Padding=new(14),Margin=new(0,0,0,12),Background=Brushes.White});}
  if(list.Entries.Skip(100).Any())preview.Children.Add(new TextBlock{Text="Preview shows the first 100 entries. The email and files contain the complete selection.",TextWrapping=TextWrapping.Wrap});
  preview.Children.Add(new TextBlock{Text="Source: Companies House. Registered offices may differ from trading premises. This is a dated copy of the observed company records.",TextWrapping=TextWrapping.Wrap,FontSize=12});
 }
 async Task Perform(Func<Task>action)
 {if(busy)return;busy=true;progress.Visibility=Visibility.Visible;operation=new(TimeSpan.FromMinutes(3));foreach(var b in actions)b.IsEnabled=false;recipientGrid.IsEnabled=subject.IsEnabled=introduction.IsEnabled=false;foreach(var f in formats)f.IsEnabled=false;
  // An attempted submission takes precedence in the error text. A timeout raises
  // OperationCanceledException, so it shows the same Stopped text as Stop. The finally block
  // always re-enables the inputs and releases the token.
  try{await action();}catch(Exception ex){status.Text=submissionAttempted?"Sending was attempted. Check your mailbox or Sent folder before sending this list again. "+ex.Message:ex is OperationCanceledException?"Stopped. Completed files may remain in the output folder.":ex.Message;}finally{busy=false;progress.Visibility=Visibility.Collapsed;operation.Dispose();operation=null;foreach(var b in actions)b.IsEnabled=true;recipientGrid.IsEnabled=subject.IsEnabled=introduction.IsEnabled=true;foreach(var f in formats)f.IsEnabled=true;}
 }
 async Task<IReadOnlyList<string>>Attachments()
 {var message=introduction.Text;var chosen=Formats();var directory=Path.Combine(OutputDirectory(),"Attachments-"+Guid.NewGuid().ToString("N")[..8]);
  status.Text="Preparing the selected attachment formats…";
  var files=await Task.Run(()=>CompanyListDocuments.Create(directory,list,message,chosen,operation!.Token),operation!.Token);
  // Raises the cancellation even if Create returned normally after the token was cancelled.
  operation.Token.ThrowIfCancellationRequested();
  return files;
 }
 void ValidateMessage()
 {if(list.Rows.Count is 0 or >5000)throw new ArgumentException("Select between 1 and 5,000 companies.");
  if(SelectedContacts().Count==0)throw new ArgumentException("Tick at least one recipient.");
  // Once a send has been attempted or completed, this blocks both Prepare and Send for the rest of
  // the window's life.
  if(submissionAttempted||submitted)throw new InvalidOperationException("This message has already been submitted or needs its sending status checked. Open Email list again to prepare a new message.");
 }
 async Task Prepare()
 {ValidateMessage();var contacts=SelectedContacts();var account=CompanyMail.Account(profile);var paths=await Attachments();
  using var message=CompanyMail.Message(list,introduction.Text,subject.Text,contacts,account,paths,draftId+"@bradelin.local");
  // The Outlook draft is used only if the Outlook ProgID is registered. Otherwise the code falls
  // through to writing an EML file, even when Outlook is the chosen transport.
  if(account.Transport=="Outlook"&&Type.GetTypeFromProgID("Outlook.Application")!=null)
  {CompanyMail.Outlook(list,introduction.Text,subject.Text,contacts,paths,false,null);status.Text="Email draft prepared for review in your mail app. Use its Send button when ready.";return;}
  var path=Path.Combine(OutputDirectory(),"Company list draft-"+Guid.NewGuid().ToString("N")[..8]+".eml");
  // The X-Unsent header marks the file as an unsent draft for mail apps that honour it.
  message.Headers.Add("X-Unsent","1");await message.WriteToAsync(path,operation!.Token);
  // If no application opens .eml files, the output folder is opened instead and the status gives
  // the saved path.
  try{Process.Start(new ProcessStartInfo(path){UseShellExecute=true});}
  catch(Exception)
  {Process.Start(new ProcessStartInfo(OutputDirectory()){UseShellExecute=true});status.Text="Email draft saved in "+path+". Open it with a mail app that supports EML drafts.";return;}
  status.Text="Email draft prepared for review in your mail app. Use its Send button when ready.";
 }
 async Task Send()
 {ValidateMessage();var contacts=SelectedContacts();var account=CompanyMail.Account(profile);account.Validate();var paths=await Attachments();
  using var message=CompanyMail.Message(list,introduction.Text,subject.Text,contacts,account,paths,draftId+"@bradelin.local");
  // A sending.json record in the draft folder keeps the send state, the message id, the time, the
  // recipient addresses, the row count and the formats.
  string journal=Path.Combine(OutputDirectory(),"sending.json");
  void Record(string state)=>Files.Write(journal,new
  {state,messageId=message.MessageId,utc=DateTimeOffset.UtcNow,
   recipients=contacts.Select(c=>c.Address),companies=list.Rows.Count,formats=Formats()});
  status.Text="Sending the formatted list…";
  // The callback writes the record and sets submissionAttempted. From then on, any exception
  // Perform catches reports that sending was attempted rather than failed.
  if(account.Transport=="Outlook")CompanyMail.Outlook(list,introduction.Text,subject.Text,contacts,paths,true,()=>{Record("Submission started. Check status before retrying.");submissionAttempted=true;});
  else await CompanyMail.SendSmtp(account,message,()=>{Record("Submission started. Check status before retrying.");submissionAttempted=true;},operation!.Token);
  // submitted is set only when the send call returns without throwing.
  submitted=true;var submittedText=account.Transport=="Outlook"?"Submitted to Outlook for sending. Check its Outbox or Sent folder.":"Accepted by your email server. Recipient delivery is unconfirmed.";
  status.Text=submittedText;
  // A failure to write the final record keeps the success status and only adds a note.
  try{Record(submittedText);}
  catch(Exception){status.Text=submittedText+" The local sending record could not be updated.";}
 }
 async Task PreviewHtml()
 {
  // The folder is created here because the preview does not go through Attachments, which creates
  // it otherwise.
  var path=Path.Combine(OutputDirectory(),"Company list preview.html");Directory.CreateDirectory(OutputDirectory());
  await File.WriteAllTextAsync(path,CompanyMail.Html(list,introduction.Text),operation!.Token);
  Process.Start(new ProcessStartInfo(path){UseShellExecute=true});status.Text="HTML preview opened in your browser.";
 }
 async Task SaveFiles()
 {var chosen=Formats();if(chosen.Length==0)throw new ArgumentException("Tick at least one file format.");
  // Cancelling the folder dialog ends quietly without a status change.
  var dialog=new Microsoft.Win32.OpenFolderDialog{Title="Save company list files"};if(dialog.ShowDialog(this)!=true)return;
  // The subfolder name joins a local timestamp to the second with the first six characters of
  // draftId, so saves from two windows in the same second get different folders.
  var directory=Path.Combine(dialog.FolderName,"Company list "+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+draftId[..6]);
  var message=introduction.Text;
  var files=await Task.Run(()=>CompanyListDocuments.Create(directory,list,message,chosen,operation!.Token),operation!.Token);
  status.Text=$"Saved {files.Count} files in {directory}";
  Process.Start(new ProcessStartInfo(directory){UseShellExecute=true});
 }
 void AccountSettings()=>EditAccount(this,profile,text=>status.Text=text);
 /// <summary>
 /// Static and internal, so other windows can open the account editor; saved receives the status
 /// text to display.
 /// </summary>
 internal static void EditAccount(Window owner,string profile,Action<string>saved)
 {var account=CompanyMail.Account(profile);
  var accountWindow=ReviewInteraction.Window(owner,"Email account",620,650);
  var panel=new StackPanel{Margin=new(22)};accountWindow.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  // Only a stored transport of "SMTP" selects the second item; any other value shows Classic
  // Outlook.
  Label(panel,"Send using");var transport=new ComboBox{ItemsSource=new[]{"Classic Outlook","SMTP account"},SelectedIndex=account.Transport=="SMTP"?1:0,Margin=new(0,4,0,12)};panel.Children.Add(transport);
  panel.Children.Add(new TextBlock{Text="Classic Outlook uses its default sending account. SMTP uses the account details entered below.",TextWrapping=TextWrapping.Wrap});
  var smtp=new StackPanel();panel.Children.Add(smtp);
  TextBox field(string name,string value){Label(smtp,name);var box=new TextBox{Text=value};smtp.Children.Add(box);return box;}
  var sender=field("Sender email",account.Sender);var host=field("SMTP server",account.Host);var port=field("Port",$"{account.Port}");
  var tls=new CheckBox{Content="Use SSL from connection start (usually port 465)",IsChecked=account.ImplicitTls,Margin=new(0,10,0,4)};smtp.Children.Add(tls);smtp.Children.Add(new TextBlock{Text="Otherwise STARTTLS is required, usually on port 587.",TextWrapping=TextWrapping.Wrap});
  var user=field("SMTP username",account.User);Label(smtp,"Password or app password");var password=new PasswordBox{Password=account.Password};smtp.Children.Add(password);
  // SMTP fields are disabled while Outlook is chosen, but their values are still saved with the
  // account.
  smtp.IsEnabled=transport.SelectedIndex==1;transport.SelectionChanged+=(_,_)=>smtp.IsEnabled=transport.SelectedIndex==1;
  panel.Children.Add(ReviewInteraction.Button("Save account",()=>{
   // A non-numeric port throws before anything is saved, and the dialog stays open.
   if(!int.TryParse(port.Text,out int number))throw new ArgumentException("Enter a numeric SMTP port.");
   // Index 0 is saved as "Outlook", the exact value that Prepare and Send compare against.
   CompanyMail.SaveAccount(profile,new CompanyMailAccount{Transport=transport.SelectedIndex==0?"Outlook":"SMTP",Sender=sender.Text.Trim(),Host=host.Text.Trim(),Port=number,ImplicitTls=tls.IsChecked==true,User=user.Text.Trim(),Password=password.Password});
   accountWindow.Close();saved("Email account saved securely for this Windows user.");}));
  // Shown modally, so EditAccount returns only after the account window closes.
  accountWindow.ShowDialog();
 }
}
