/*
 * Composes one formatted business email for a single company recipient. The left side holds a form
 * of text fields and a rich-text editor, and the right side holds a WebView2 preview of the
 * generated HTML. Buttons save wording, open drafts, copy content, save .eml files or submit.
 * Every edit restarts a 600 ms timer; its tick re-renders the preview and, when draft recovery is
 * on, writes the working draft to the per-company store. Switching templates saves the current
 * draft first and then loads the next template's draft or its saved wording, while the loading
 * flag silences the change handlers. Every draft and sending route passes through Delivery's
 * address, review and contact checks, and Send adds a one-attempt guard and a JSON journal of
 * submission states.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using MimeKit;
using MimeKit.Utils;
using SharedDesktop;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using File = System.IO.File;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Window = System.Windows.Window;

namespace B2BMiner;

/// <summary>
/// A single window serves one recipient and one company key for its whole lifetime, because both
/// are fixed in the constructor.
/// </summary>
public sealed class BusinessEmailWindow:Window
{
  /// <summary>
  /// The profile data folder. It holds the preview browser profile and the Feedback folder, it is
  /// used to look up the mail account, and the self-test opens fresh stores from it.
  /// </summary>
  readonly string profile;
  /// <summary>
  /// The recipient passed in by the caller. New drafts start with it, and Populate ticks the review
  /// box only when a draft's recipient equals it, ignoring case.
  /// </summary>
  readonly string initialRecipient;
  readonly BusinessEmailStore store;
  /// <summary>
  /// Receives the address and whether this is a real send. Delivery calls it after the review tick
  /// check, and any exception it throws aborts the route before any mail handoff.
  /// </summary>
  readonly Action<string,bool> validateContact;
  /// <summary>
  /// Called with a receipt at each handoff step: draft opened, New Outlook prepared, submission
  /// started, and the final transport state.
  /// </summary>
  readonly Action<BusinessEmailReceipt> record;
  readonly ComboBox templates=new(){MinWidth=240,IsTextSearchEnabled=false};
  /// <summary>
  /// Keyed by the exact label strings passed to TextField. ReadEditor, Populate and the self-test
  /// look fields up by those same strings, so a renamed label causes a KeyNotFoundException.
  /// </summary>
  readonly Dictionary<string,TextBox> fields=new();
  readonly RichTextBox editor=new(){MinHeight=220,Height=300,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,AcceptsTab=false,IsInactiveSelectionHighlightEnabled=true};
  readonly ComboBox style=new(){ItemsSource=BusinessEmailContent.Styles,SelectedIndex=0,Width=110};
  readonly CheckBox contactReviewed=new(){Content="I reviewed this email address and the contact checks.",Margin=new(3,10,3,8)};
  readonly TextBlock info=new(){TextWrapping=TextWrapping.Wrap,Margin=new(12,6,12,8)};
  readonly TextBlock templateState=new(){TextWrapping=TextWrapping.Wrap,Margin=new(2,4,2,5)};
  readonly Microsoft.Web.WebView2.Wpf.WebView2 preview=new();
  readonly StackPanel form=new(){Margin=new(14)};
  readonly WrapPanel actions=new(){Margin=new(10,2,10,2)};
  readonly List<string> attachments=new();readonly ListBox attachmentList=new(){MaxHeight=95,MinHeight=30};
  /// <summary>
  /// Works as a debounce. Edited stops and restarts the timer, so the tick fires 600 ms after the
  /// last edit, and the tick stops the timer so it runs only once.
  /// </summary>
  readonly DispatcherTimer refresh=new(){Interval=TimeSpan.FromMilliseconds(600)};
  /// <summary>
  /// Fixed for the lifetime of the window, so every state written for a submission overwrites the
  /// same journal file.
  /// </summary>
  readonly string submissionId=Guid.NewGuid().ToString("N");
  readonly string entityWarning;
  /// <summary>
  /// Stays null until the first SwitchTemplate; UpdatePreview and SaveDraft return early until
  /// then.
  /// </summary>
  MailTemplate selected;
  /// <summary>
  /// loading silences the change handlers while Populate fills fields. busy is owned by Perform.
  /// ready becomes true once WebView2 starts. attempted is set when a transport reports launch.
  /// accepted is set after a transport returns. syncingStyle stops SyncStyle's combo update from
  /// reapplying a style.
  /// </summary>
  bool loading,busy,ready,attempted,accepted,syncingStyle;
  /// <summary>
  /// Guide text that Help shows when BusinessEmailContent.TeamEdition is false.
  /// </summary>
  const string CustomerHelp="""
Professional email

Start with Blank message, enter your own subject, headline, body, sign-off, optional button and footer, and check the in-program preview. This edition contains no Bradelin sales templates or outgoing Bradelin branding.

Choose Paragraph or H1–H6, bold, italic, underline, lists and links. Save as new template creates a uniquely named reusable entry with your formatting and excludes the recipient. Save wording updates an existing entry. Fresh message clears To and loads saved wording. Original reloads the template's starting wording. Company drafts and templates are kept under Email/CustomerComposer, separately from the private team's data.

Scenario 1: write your own service introduction, make one body paragraph H2, save a new template named Service introduction and open a Classic Outlook review draft. Check To, From and appearance before sending.

Scenario 2: write a follow-up, add an H3 and a web link, save the wording, and start a Fresh message. Enter and review the new recipient, then use New Outlook's copy route or explicitly confirm Send now through your configured account.

Email opt-outs apply even when To is edited. Opening a draft or handoff is not sending; acceptance by Outlook or SMTP does not prove recipient delivery. Check Outbox/Sent before retrying uncertain submission. Keep original saved files if recovery reports a problem. Undo/Redo, preferences, attachments, EML and local feedback remain available.
""";
  /// <summary>
  /// Guide text that Help shows when BusinessEmailContent.TeamEdition is true.
  /// </summary>
  const string HelpText="""
Professional email inside B2B Contact Miner

Choose one of the four Bradelin templates, personalise the subject, headline, body, sign-off, button and footer. Select a paragraph or place the caret there and choose Paragraph or H1–H6. Bold, italic, underline, lists and links remain editable. Standard typing, paste, Undo and Redo work in the message. The preview uses the same HTML as the email.

Save wording updates the selected template. Save as new template creates a uniquely named entry with your headings and formatting, excluding the recipient. Fresh message clears the recipient and loads saved wording; Original loads the template's original content after confirmation. Each template has a separate working draft for this company, recovered locally. Failed saves retain the editor. F1 opens this guide.

Scenario 1: choose Demo invitation. Replace bracketed names, task and times, enter your sign-off, select a body paragraph and choose H2. Check the preview, save as a new template named Dispatch demo, then open a Classic Outlook draft to review its From address and formatting. Opening a draft does not send.

Scenario 2: choose Business introduction and add an H3 paragraph and a web link. Save wording, switch templates and return: your working draft remains. Fresh message reloads saved wording and clears To. Enter and review the recipient, then use New Outlook's guided copy controls or Send now with your configured account. Attach selected files manually during the New Outlook handoff.

Send now submits only after the recipient/account confirmation. Submission started, submitted to Outlook and accepted by SMTP are recorded separately; none proves delivery to the recipient. Check Outbox/Sent before retrying an uncertain submission. Contact opt-outs still apply, including to edited recipients. This composer does not send to fictional practice companies.

A red flag means possible non-limited status or an unconfirmed legal-company match. It is a suspicion, not a verified legal classification. Phone enquiries remain available after normal phone/suppression checks.

Preferences control hover help and automatic draft recovery. Closing always saves a draft. Templates, drafts, previous .bak files and submission journals are inside Email/Composer under the product data folder; Feedback is separate. Do not replace corrupt storage until its original and .bak copy are secured. If it only did… offers local capture and reviewed email handoff to support@qualanix.com. Opening email does not confirm delivery.
""";
  /// <summary>
  /// Self-test that drives the live window through real controls and dialogs. Each check throws an
  /// Exception carrying its name on failure and appends the name to checks on success. Evidence
  /// files (.eml, screenshots, preview diagnostics) are written into the evidence folder, and the
  /// window state is changed along the way, including saved wording, drafts and preferences.
  /// </summary>
  internal async Task VerifyNative(List<string> checks,string evidence)
  {
    // Polls for up to 100 × 100 ms, about 10 seconds, for the Loaded handler to finish starting
    // WebView2.
    for(int attempt=0;attempt<100&&!ready;attempt++) await Task.Delay(100);
    void check(bool condition,string name){if(!condition)throw new Exception(name);checks.Add(name);}
    check(ready,"In-program HTML preview initialises in native WebView2");
    fields["Subject"].Text="Synthetic dispatch demonstration";fields["Headline"].Text="Improving dispatch";
    editor.Document=new FlowDocument(new Paragraph(new Run("Dispatch workflow")));
    editor.Selection.Select(editor.Document.ContentStart,editor.Document.ContentStart);
    style.SelectedIndex=2;fields["Sign-off"].Text="Thanks,\nSynthetic sender";fields["Button text"].Text="Learn more";
    fields["Button link"].Text="https://bradelin.co.uk/";fields["Footer note"].Text="Synthetic verification only.";
    // Setting SelectedIndex to 2 fires the style handler, which applies the style because loading
    // is false; the check expects index 2 to yield an "h2" block.
    check(ReadEditor().Blocks[0].Kind=="h2","Native heading selector changes the message document");
    // Saving wording and then switching to template 1 and back to 0 runs SwitchTemplate twice. The
    // edits survive only through the saved draft, and the test needs at least two templates.
    SaveWording();templates.SelectedIndex=1;templates.SelectedIndex=0;
    check(ReadEditor().Subject=="Synthetic dispatch demonstration"&&ReadEditor().Blocks[0].Kind=="h2","Native template switching retains rich working edits");
    // SaveNew blocks in ShowDialog. This timer keeps ticking inside the nested dispatcher loop,
    // finds the owned dialog by its title, fills in the name and clicks its button.
    var dialogTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(150)};
    dialogTimer.Tick+=(_,_)=>
    {
      Window dialog=OwnedWindows.Cast<Window>().SingleOrDefault(w=>w.Title=="Save as new email template");if(dialog==null)return;
      dialogTimer.Stop();Find<TextBox>(dialog).Single(t=>AutomationProperties.GetName(t)=="New template name").Text="Native saved template";
      Find<Button>(dialog).Single(b=>Equals(b.Content,"Save new template")).RaiseEvent(new(Button.ClickEvent));
    };
    dialogTimer.Start();SaveNew();dialogTimer.Stop();
    // A store opened for a different company key must also list the template, which confirms
    // custom templates were persisted and are not company-specific.
    check(selected.Name=="Native saved template"&&new BusinessEmailStore(profile,"other-company").Custom.Any(t=>t.Name=="Native saved template"),
      "Save as new template dialog creates and selects a reusable named entry");
    // Switching to the new template repopulates the editor, and SyncStyle must then set the combo
    // back to index 2.
    check(style.SelectedIndex==2,"Heading selector reflects the restored rich paragraph style");
    // Assumes the first block is a Paragraph; any other block type makes the cast throw.
    var firstTextParagraph=(Paragraph)editor.Document.Blocks.FirstBlock;
    editor.Selection.Select(firstTextParagraph.ContentStart,firstTextParagraph.ContentEnd);
    var linkTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};
    linkTimer.Tick+=(_,_)=>
    {
      Window dialog=OwnedWindows.Cast<Window>().SingleOrDefault(w=>w.Title=="Insert message link");if(dialog==null)return;
      linkTimer.Stop();Find<TextBox>(dialog).Last().Text="https://bradelin.co.uk/pitch/";
      Find<Button>(dialog).Single(b=>Equals(b.Content,"Insert link")).RaiseEvent(new(Button.ClickEvent));
    };
    linkTimer.Start();AddLink();linkTimer.Stop();
    check(ReadEditor().Blocks[0].Runs.Any(run=>run.Url=="https://bradelin.co.uk/pitch/"),"Native link dialog creates an editable hyperlink in the message");
    string originalSubject=fields["Subject"].Text;
    // Arms a timer before Reset opens its Yes/No box, then clicks the button whose content matches
    // answer.
    void answerDraftReset(string answer)
    {
      var resetTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};
      resetTimer.Tick+=(_,_)=>
      {
        Window dialog=OwnedWindows.Cast<Window>().SingleOrDefault(w=>w.Title=="Replace working draft");if(dialog==null)return;
        resetTimer.Stop();Find<Button>(dialog).Single(b=>Equals(b.Content,answer)).RaiseEvent(new(Button.ClickEvent));
      };
      resetTimer.Start();
    }
    // Answering "No" must leave the form unchanged; the following "Yes" must clear To while the
    // saved wording keeps the h2 paragraph.
    answerDraftReset("No");Reset(false);
    check(fields["Subject"].Text==originalSubject&&fields["To"].Text==initialRecipient,"Cancelling a fresh message retains the working draft and recipient");
    answerDraftReset("Yes");Reset(false);
    check(fields["To"].Text==""&&ReadEditor().Blocks[0].Kind=="h2","Fresh message clears recipient while retaining saved rich template wording");
    fields["To"].Text=initialRecipient;contactReviewed.IsChecked=true;
    // Reading the preference back through a separate store instance proves SavePreferences wrote
    // it to disk.
    store.Preferences.HoverHelp=false;store.SavePreferences();ApplyTips();
    check(!ToolTipService.GetIsEnabled(fields["Subject"])&&!new BusinessEmailStore(profile,"other").Preferences.HoverHelp,
      "Hover-help preference applies to composer fields and persists");
    store.Preferences.HoverHelp=true;store.SavePreferences();ApplyTips();
    // Fakes an earlier attempt so Send throws at its first guard, before Delivery or any transport
    // runs; the finally block clears the flag again.
    attempted=true;
    bool duplicateRejected=false;
    try{await Send();}
    catch(InvalidOperationException){duplicateRejected=true;}
    finally{attempted=false;}
    check(duplicateRejected,"A previous submission attempt blocks direct resubmission before any mail transport opens");
    // Writes the MIME message to an .eml file and loads it back, to check the HTML heading, the
    // plain-text part and the single To address.
    using(MimeMessage message=Message("synthetic@example.invalid",ReadEditor()))
    {
      string messageFile=Path.Combine(evidence,"synthetic-rich-email.eml");
      message.WriteTo(messageFile);
      using var roundTrip=MimeMessage.Load(messageFile);
      check(roundTrip.HtmlBody?.Contains("<h2")==true&&roundTrip.TextBody?.Contains("Dispatch workflow")==true&&roundTrip.To.Mailboxes.Single().Address=="synthetic@example.invalid",
        "Portable MIME output preserves HTML headings and plain-text alternative");
    }
    // Relies on the caller's validateContact throwing InvalidOperationException for this address,
    // even though the review box is ticked.
    fields["To"].Text="blocked@example.invalid";contactReviewed.IsChecked=true;
    bool suppressed=false;try{Delivery();}catch(InvalidOperationException){suppressed=true;}
    check(suppressed,"Edited recipients pass through the same suppression guard before mail handoff");
    // Setting To fires TextChanged, which clears the review tick because loading is false, so
    // Delivery throws the review error.
    fields["To"].Text="another@example.invalid";
    suppressed=false;try{Delivery();}catch(InvalidOperationException){suppressed=true;}
    check(suppressed,"Editing To clears the address review check");
    fields["To"].Text=initialRecipient;contactReviewed.IsChecked=true;
    // Shrinks the window to near its minimum size and forces layout so that the ActualWidth and
    // ActualHeight readings are current.
    Width=960;Height=680;UpdateLayout();
    check(editor.ActualWidth>250&&preview.ActualWidth>300&&actions.ActualHeight>0,
      "Composer retains editor, in-program preview and wrapped actions at minimum review size");
    Width=1250;Height=900;
    UpdatePreview();
    // Gives navigation time to finish. ExecuteScriptAsync returns a JSON-encoded result, so the
    // heading text is deserialized before it is compared.
    await Task.Delay(700);
    var renderedHeading=await preview.ExecuteScriptAsync("document.querySelector('h2')?.innerText || ''");
    var rendered=JsonSerializer.Deserialize<string>(renderedHeading);
    // Records the rendered heading, the status line and up to 15000 characters of the preview
    // document, so a failed heading check leaves evidence.
    Files.Write(Path.Combine(evidence,"preview-diagnostic.json"),
      new{rendered,status=info.Text,
        snapshot=await preview.ExecuteScriptAsync("({url:location.href,html:document.documentElement.outerHTML.slice(0,15000)})")});
    BusinessEmailVerification.Screenshot(this,Path.Combine(evidence,"professional-email.png"));
    check(rendered?.Trim()=="Dispatch workflow","Rendered in-program preview displays the actual H2 from outgoing HTML; actual="+rendered);
    // CapturePreviewAsync writes a PNG of the WebView2 contents only, separate from the
    // whole-window screenshot.
    using(var previewImage=File.Create(Path.Combine(evidence,"email-html-preview.png"))) await preview.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,previewImage);
    BusinessEmailVerification.Screenshot(this,Path.Combine(evidence,"professional-email.png"));
    // Reopens the store with the key "ui-company", so this check only holds when the window was
    // built for that company key.
    SaveDraft();var reopened=new BusinessEmailStore(profile,"ui-company");
    check(reopened.State.Selected==selected.Id&&reopened.State.Drafts[selected.Id].Wording.Blocks[0].Kind=="h2",
      "Selected new template and rich company draft recover after durable saving");
  }
  /// <summary>
  /// Depth-first walk of the visual tree that yields root first, then each descendant in child
  /// order. Elements outside the visual tree, such as unopened menus or other windows, are not
  /// reached.
  /// </summary>
  static IEnumerable<T> Find<T>(DependencyObject root) where T:DependencyObject
  {
    if(root is T typed)yield return typed;
    for(int index=0;index<VisualTreeHelper.GetChildrenCount(root);index++) foreach(T child in Find<T>(VisualTreeHelper.GetChild(root,index))) yield return child;
  }
  /// <summary>
  /// Builds the layout and wires the handlers. The template items and SelectionChanged handler must
  /// exist before SelectedItem is set at the end, because that assignment runs SwitchTemplate and
  /// fills the form.
  /// </summary>
  public BusinessEmailWindow(Window owner,string profile,string companyKey,string recipient,string warning,
    Action<string,bool> validateContact,Action<BusinessEmailReceipt> record)
  {
    Owner=owner;this.profile=profile;initialRecipient=recipient;entityWarning=warning;
    this.validateContact=validateContact;this.record=record;store=new(profile,companyKey);Title="Professional email · "+recipient;
    Width=1250;Height=900;MinWidth=920;MinHeight=650;WindowStartupLocation=WindowStartupLocation.CenterOwner;
    Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(242,246,248));
    FontFamily=new("Segoe UI");FontSize=13;
    // DockPanel docks in insertion order: the heading goes to the top, info to the very bottom,
    // actions just above info, and the last child, split, fills the rest.
    var root=new DockPanel();Content=root;
    var heading=new TextBlock{Text=BusinessEmailContent.TeamEdition ? "Bradelin / Professional email" : "Professional email",FontSize=23,Foreground=Brushes.White,
      Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(11,31,58)),Padding=new(16)};
    DockPanel.SetDock(heading,Dock.Top);root.Children.Add(heading);
    DockPanel.SetDock(info,Dock.Bottom);root.Children.Add(info);DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
    // Three columns: a 480-pixel form (at least 360), a 6-pixel splitter, and a star-sized preview
    // (at least 360).
    var split=new Grid();split.ColumnDefinitions.Add(new(){Width=new(480),MinWidth=360});
    split.ColumnDefinitions.Add(new(){Width=new(6)});split.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star),MinWidth=360});
    root.Children.Add(split);split.Children.Add(new ScrollViewer{Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
    var splitter=new GridSplitter{Width=6,HorizontalAlignment=HorizontalAlignment.Stretch};Grid.SetColumn(splitter,1);split.Children.Add(splitter);
    var previewPanel=new DockPanel();Grid.SetColumn(previewPanel,2);split.Children.Add(previewPanel);
    var previewHeading=new TextBlock{Text="EMAIL PREVIEW — same HTML used for sending",Margin=new(12),FontWeight=FontWeights.SemiBold};
    DockPanel.SetDock(previewHeading,Dock.Top);previewPanel.Children.Add(previewHeading);previewPanel.Children.Add(preview);
    // Must be set before EnsureCoreWebView2Async so that the preview's browser data lives under
    // the profile folder.
    preview.CreationProperties=new(){UserDataFolder=Path.Combine(this.profile,"Email","PreviewBrowser")};
    // The warning box appears only for a non-empty warning; a null warning throws here.
    if(warning.Length>0)form.Children.Add(new TextBlock{Text=warning,Foreground=Brushes.DarkRed,
      Background=Brushes.MistyRose,FontWeight=FontWeights.Bold,TextWrapping=TextWrapping.Wrap,Padding=new(8)});

    AddField("Template",templates);form.Children.Add(templateState);
    var draftButtons=new WrapPanel();form.Children.Add(draftButtons);
    AddButton(draftButtons,"Save wording",()=>SaveWording(),"Update the reusable wording for the selected template; keep its working draft.");
    AddButton(draftButtons,"Save as new template…",SaveNew,"Create a named reusable template including rich headings and formatting.");
    AddButton(draftButtons,"Fresh message…",()=>Reset(false),"Clear the recipient and reload this template's saved wording after confirmation.");
    AddButton(draftButtons,"Original…",()=>Reset(true),"Load the supplied wording into this working draft; saved wording remains separate.");
    // Maximum lengths are passed per field; for example, To is capped at 254 characters.
    TextField("To",254);TextField("Subject",200);TextField("Headline",150);
    var styleLine=new WrapPanel();AddField("Message formatting",styleLine);styleLine.Children.Add(style);
    AutomationProperties.SetName(style,"Paragraph or heading style");style.ToolTip="Choose Paragraph or H1–H6 for the current paragraph or selected paragraphs.";
    // Ignored while Populate is loading or SyncStyle is mirroring the caret, so only a user's
    // choice restyles paragraphs and schedules a refresh.
    style.SelectionChanged+=(_,_)=>{if(!loading&&!syncingStyle){BusinessEmailContent.ApplyStyle(editor,style.SelectedIndex);Edited();}};
    AddButton(styleLine,"Bold",()=>EditingCommands.ToggleBold.Execute(null,editor));
    AddButton(styleLine,"Italic",()=>EditingCommands.ToggleItalic.Execute(null,editor));
    AddButton(styleLine,"Underline",()=>EditingCommands.ToggleUnderline.Execute(null,editor));
    AddButton(styleLine,"Bullets",()=>EditingCommands.ToggleBullets.Execute(null,editor));AddButton(styleLine,"Numbered",()=>EditingCommands.ToggleNumbering.Execute(null,editor));
    AddButton(styleLine,"Link…",AddLink);
    AddButton(styleLine,"Undo",()=>{if(editor.CanUndo)editor.Undo();});AddButton(styleLine,"Redo",()=>{if(editor.CanRedo)editor.Redo();});
    // Text edits schedule a refresh; caret moves update the style combo to match the current
    // paragraph.
    AddField("Message",editor);editor.TextChanged+=(_,_)=>Edited();editor.SelectionChanged+=(_,_)=>SyncStyle();
    var menu=new ContextMenu();editor.ContextMenu=menu;foreach(var command in new[]{ApplicationCommands.Undo,ApplicationCommands.Redo,ApplicationCommands.Cut,ApplicationCommands.Copy,ApplicationCommands.Paste,ApplicationCommands.SelectAll})
      menu.Items.Add(new MenuItem{Header=command.Name,Command=command,CommandTarget=editor});
    // value copies the loop index so that each menu item applies its own style rather than the
    // final value of choice.
    menu.Items.Add(new Separator());for(int choice=0;choice<BusinessEmailContent.Styles.Length;choice++)
    {int value=choice;var item=new MenuItem{Header=BusinessEmailContent.Styles[choice]};item.Click+=(_,_)=>BusinessEmailContent.ApplyStyle(editor,value);menu.Items.Add(item);}
    TextField("Sign-off",500,75);TextField("Button text",80);TextField("Button link",2048);TextField("Footer note",1200,75);
    form.Children.Add(contactReviewed);
    AddField("Attachments",attachmentList);var fileButtons=new WrapPanel();form.Children.Add(fileButtons);
    // Only paths not already in the list are added, compared as exact strings, so a file picked
    // twice appears once.
    AddButton(fileButtons,"Add files…",()=>{var picker=new OpenFileDialog{Multiselect=true};if(picker.ShowDialog(this)==true){attachments.AddRange(picker.FileNames.Where(p=>!attachments.Contains(p)));ShowAttachments();}});
    AddButton(fileButtons,"Remove selected",()=>{if(attachmentList.SelectedItem is string value)attachments.Remove(value);ShowAttachments();});
    // Each route runs through Perform, which allows one operation at a time; the returned task is
    // discarded because Perform catches and reports its own errors.
    AddButton(actions,"Open in classic Outlook",()=>_=Perform(async()=>await Classic()),"Open a formatted draft in Classic Outlook for review. This does not send it.");
    AddButton(actions,"New Outlook…",()=>_=Perform(async()=>await NewOutlook()),"Open the guided recipient, subject and formatted-body handoff.");
    AddButton(actions,"Copy formatted body",()=> _=Perform(async()=>await CopyBody()),"Copy HTML and a plain-text alternative for pasting into an email app.");
    AddButton(actions,"Send now…",()=>_=Perform(Send),"Review the recipient and submit using the configured Classic Outlook or SMTP account.");
    AddButton(actions,"Email account…",()=>CompanyEmailWindow.EditAccount(this,profile,text=>info.Text=text));
    AddButton(actions,"Save email…",()=>_=Perform(SaveEmail),"Save a portable .eml email with HTML, plain text and selected attachments.");
    AddButton(actions,"Preferences…",Preferences);AddButton(actions,"Help",Help);AddButton(actions,"If it only did…",()=>DesktopFeedback.Show(this,"B2BContactMiner","0.1.10",Path.Combine(this.profile,"Feedback")));
    // Built-in templates come first, followed by the store's custom templates; the self-test's
    // index 0 and 1 refer to this order.
    foreach (var template in BusinessEmailContent.Originals().Concat(store.Custom)) templates.Items.Add(template);
    // The tick stops the timer first so it runs once. A failure to render or save is reported
    // while the editor keeps the text.
    templates.SelectionChanged+=(_,_)=>SwitchTemplate();refresh.Tick+=(_,_)=>{refresh.Stop();try{UpdatePreview();if(store.Preferences.RecoverDrafts)SaveDraft();}catch(Exception error){info.Text="Draft retained in the editor: "+error.Message;}};
    // Restores the stored selection by Id, or falls back to the first template; this assignment
    // triggers SwitchTemplate.
    templates.SelectedItem=templates.Items.Cast<MailTemplate>().FirstOrDefault(t=>t.Id==store.State.Selected)??templates.Items[0];
    // ApplyTips runs on Loaded because it walks the visual tree, which only exists once the window
    // is laid out.
    Loaded+=async(_,_)=>{ApplyTips();try
    {
      await preview.EnsureCoreWebView2Async();ready=true;
      preview.CoreWebView2.NavigationStarting+=(_,e)=>
      {
        // Only about: URIs and programmatic data:text/html navigations are allowed. Any other
        // navigation, including a click on a link in the preview, is cancelled and its URI, cut to
        // 2048 characters, is shown in the status line.
        if(!e.Uri.StartsWith("about:",StringComparison.Ordinal)&&(e.IsUserInitiated||!e.Uri.StartsWith("data:text/html",StringComparison.OrdinalIgnoreCase)))
        {e.Cancel=true;info.Text="Preview link: "+e.Uri[..Math.Min(2048,e.Uri.Length)];}
      };
      // Requests for a new window are marked handled so none opens; only the URI is reported.
      preview.CoreWebView2.NewWindowRequested+=(_,e)=>{e.Handled=true;info.Text="Preview link: "+e.Uri;};
      UpdatePreview();
    }
    catch(Exception error){info.Text="The preview could not open. Your draft remains editable. "+error.Message;}};
    // Closing is blocked while an operation runs. If the final draft save fails, closing is also
    // cancelled so unsaved edits stay on screen.
    Closing+=(_,e)=>{if(busy){e.Cancel=true;info.Text="Wait for the current email operation to finish.";return;}try{SaveDraft();}
      catch(Exception error){e.Cancel=true;info.Text="Could not save the draft. Keep this window open and retry: "+error.Message;}};
    // Stops pending ticks so no preview update reaches the disposed WebView2.
    Closed+=(_,_)=>{refresh.Stop();preview.Dispose();};
    // F1 opens the guide. Ctrl+S saves the wording and shows any failure in the status line
    // instead of propagating it.
    PreviewKeyDown+=(_,e)=>{if(e.Key==Key.F1){Help();e.Handled=true;}else if(e.Key==Key.S&&Keyboard.Modifiers==ModifierKeys.Control){try{SaveWording();}
      catch(Exception error){info.Text=error.Message;}e.Handled=true;}};
    info.Text="Edit the template and headings, review the preview, then choose a draft or sending route.";
  }
  /// <summary>
  /// The automation name and the Label target both use name, which gives screen readers and label
  /// access keys the control; the self-test also finds controls by these names.
  /// </summary>
  void AddField(string name,FrameworkElement control)
  {
    AutomationProperties.SetName(control,name);
    form.Children.Add(new Label{Content=name,Target=control,Padding=new(2,8,2,3)});form.Children.Add(control);
  }
  /// <summary>
  /// A height above 26 makes a multi-line, wrapping field. Editing To outside loading clears the
  /// review tick, so each new address must be reviewed again.
  /// </summary>
  void TextField(string name,int max,int height=26)
  {
    var text=new TextBox{MaxLength=max,MinHeight=height,AcceptsReturn=height>26,TextWrapping=height>26? TextWrapping.Wrap:TextWrapping.NoWrap,VerticalScrollBarVisibility=height>26?ScrollBarVisibility.Auto:ScrollBarVisibility.Hidden};fields[name]=text;AddField(name,text);
    text.ToolTip=name=="Button link" ? "Use a complete https:// or http:// link. Clear both button fields to omit the button." : "Edit "+name.ToLowerInvariant()+". Saved wording and working drafts are separate.";
    text.TextChanged+=(_,_)=>{if(!loading&&name=="To")contactReviewed.IsChecked=false;Edited();};
  }
  /// <summary>
  /// Buttons are not focusable, so clicking one leaves keyboard focus, and with it the editor's
  /// selection, where it was. Exceptions are shown in the main status line, which leaves any dialog
  /// that owns the button open.
  /// </summary>
  void AddButton(Panel parent,string caption,Action action,string tip=null)
  {
    var button=new Button{Content=caption,Margin=new(2,3,4,3),Padding=new(9,5,9,5),ToolTip=tip??caption};
    button.Focusable=false;
    button.Click+=(_,_)=>{try{action();}catch(Exception error){info.Text=error.Message;}};parent.Children.Add(button);
  }
  /// <summary>
  /// Snapshots the form into a MailWording. Body is the editor's plain text with trailing line
  /// breaks removed, and Blocks holds the rich paragraph structure captured from the document.
  /// </summary>
  MailWording ReadEditor()
  {
    return new(){Subject=fields["Subject"].Text,Heading=fields["Headline"].Text,
      Body=new TextRange(editor.Document.ContentStart,editor.Document.ContentEnd).Text.TrimEnd('\r','\n'),
      Blocks=BusinessEmailContent.Capture(editor.Document),
      Signoff=fields["Sign-off"].Text,ButtonText=fields["Button text"].Text,ButtonUrl=fields["Button link"].Text,Footer=fields["Footer note"].Text};
  }
  /// <summary>
  /// The document is built before loading is set, so a conversion failure leaves the form
  /// untouched. The review box is ticked only for the original recipient. SyncStyle and
  /// UpdatePreview run after loading is cleared because SyncStyle returns early while loading.
  /// </summary>
  void Populate(BusinessEmailDraft draft)
  {
    var document=BusinessEmailContent.Document(draft.Wording);
    loading=true;
    try
    {
      var wording=draft.Wording;
      fields["To"].Text=draft.Recipient;fields["Subject"].Text=wording.Subject;fields["Headline"].Text=wording.Heading;editor.Document=document;
      fields["Sign-off"].Text=wording.Signoff;fields["Button text"].Text=wording.ButtonText;fields["Button link"].Text=wording.ButtonUrl;
      fields["Footer note"].Text=wording.Footer;contactReviewed.IsChecked=draft.Recipient.Equals(initialRecipient,StringComparison.OrdinalIgnoreCase);
      attachments.Clear();attachments.AddRange(draft.Attachments);ShowAttachments();
    }
    finally{loading=false;}
    SyncStyle();
    UpdatePreview();
  }
  /// <summary>
  /// Reads the style of the paragraph at the selection start and sets the combo, with syncingStyle
  /// preventing that change from reapplying the style.
  /// </summary>
  void SyncStyle()
  {
    if(loading)return;syncingStyle=true;
    try{style.SelectedIndex=BusinessEmailContent.StyleIndex(editor.Selection.Start.Paragraph);}finally{syncingStyle=false;}
  }
  /// <summary>
  /// Returns the store's saved wording for the selected template, or else the template's own
  /// wording, cloned so that edits never modify the stored object.
  /// </summary>
  MailWording Saved()
  {
    return BusinessEmailContent.Clone(store.Wording.GetValueOrDefault(selected.Id) ?? selected.Wording);
  }
  /// <summary>
  /// Saves the outgoing template's draft before changing selected. On any failure it restores the
  /// previous selection, with loading set so the restore does not re-enter this method.
  /// </summary>
  void SwitchTemplate()
  {
    if(loading)return;var previous=selected;
    try
    {
      if(selected!=null)SaveDraft();
      selected=(MailTemplate)templates.SelectedItem;store.State.Selected=selected.Id;
      // The stored draft is used only when recovery is on and a draft exists; otherwise the form
      // starts from the initial recipient and the saved wording.
      Populate(store.Preferences.RecoverDrafts&&store.State.Drafts.TryGetValue(selected.Id,out var draft)?draft:new()
        {Recipient=initialRecipient,Wording=Saved()});
    }
    catch(Exception error)
    {selected=previous;loading=true;templates.SelectedItem=selected;loading=false;info.Text="Template switch cancelled; the current draft remains in the editor. "+error.Message;}
  }
  /// <summary>
  /// Changes made while Populate is loading do not count as edits.
  /// </summary>
  void Edited(){if(!loading){refresh.Stop();refresh.Start();}}
  /// <summary>
  /// The template state line updates even before WebView2 is ready; the HTML is only sent to the
  /// preview once ready is true.
  /// </summary>
  void UpdatePreview()
  {
    if(selected==null)return;
    var wording=ReadEditor();
    if(ready)preview.NavigateToString(BusinessEmailContent.Html(wording));
    templateState.Text="Working draft · "+selected.Name+" · reusable wording is saved separately";
  }
  /// <summary>
  /// Stores a copy of the attachment list, so later additions or removals do not change the saved
  /// draft until the next save.
  /// </summary>
  void SaveDraft()
  {
    if(selected==null)return;store.State.Selected=selected.Id;
    store.State.Drafts[selected.Id]=new(){Recipient=fields["To"].Text,Wording=ReadEditor(),Attachments=attachments.ToList()};store.SaveDraft();
  }
  /// <summary>
  /// Checks the wording as non-delivery content, then updates the in-memory wording. If persisting
  /// fails, the previous entry is restored or removed before the exception is rethrown, so memory
  /// matches disk.
  /// </summary>
  void SaveWording()
  {
    var wording=ReadEditor();BusinessEmailContent.Check(wording,delivery:false);
    var previous=store.Wording.GetValueOrDefault(selected.Id);
    store.Wording[selected.Id]=wording;
    try{store.SaveWording();}
    catch
    {
      if(previous==null)store.Wording.Remove(selected.Id);
      else store.Wording[selected.Id]=previous;
      throw;
    }
    SaveDraft();info.Text="Reusable wording saved for "+selected.Name+". Recipient stays in this working draft.";
  }
  /// <summary>
  /// Runs a modal naming dialog. The current draft is saved first, and the new template's draft is
  /// seeded with the present recipient, wording and attachments. Selecting the template runs
  /// SwitchTemplate, which repopulates from that draft when recovery is on. Errors appear inside
  /// the dialog and keep it open.
  /// </summary>
  void SaveNew()
  {
    var dialog=ReviewInteraction.Window(this,"Save as new email template",470,230);
    var stack=new StackPanel{Margin=new(16)};dialog.Content=stack;
    stack.Children.Add(new TextBlock{Text="Template name"});
    var name=new TextBox{MaxLength=100,Margin=new(0,8,0,8)};AutomationProperties.SetName(name,"New template name");
    stack.Children.Add(name);var error=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkRed};stack.Children.Add(error);
    AddButton(stack,"Save new template",()=>
    {
      try
      {
        SaveDraft();
        var wording=ReadEditor();
        string recipient=fields["To"].Text;
        var saved=store.SaveNew(name.Text,wording);
        store.State.Drafts[saved.Id]=new()
        {Recipient=recipient,Wording=wording,Attachments=attachments.ToList()};
        templates.Items.Add(saved);templates.SelectedItem=saved;SaveDraft();
        dialog.Close();info.Text="New template saved: "+saved.Name+". It is available in the Template list.";
      }
      catch(Exception exception){error.Text=exception.Message;}
    });dialog.ShowDialog();
  }
  /// <summary>
  /// Original keeps the recipient and loads the template's supplied wording; Fresh clears the
  /// recipient and loads the saved wording. Nothing changes unless the user answers Yes.
  /// </summary>
  void Reset(bool original)
  {
    if(ReviewInteraction.Show(this,original ? "Replace this working draft with the supplied wording?" : "Start a fresh message from saved wording and clear the recipient?","Replace working draft",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)
      return;
    // An empty recipient differs from the initial one, so Populate leaves the review box unticked
    // after a Fresh message.
    Populate(new(){Recipient=original?fields["To"].Text:"",Wording=BusinessEmailContent.Clone(original?selected.Wording:Saved())});
    SaveDraft();info.Text=original ? "Original wording loaded into this working draft." : "Fresh message ready. Enter and review a recipient.";
  }
  /// <summary>
  /// The List does not raise change notifications, so resetting ItemsSource to a new array is what
  /// refreshes the list box.
  /// </summary>
  void ShowAttachments()
  {
    attachmentList.ItemsSource=null;attachmentList.ItemsSource=attachments.ToArray();
  }
  /// <summary>
  /// The link text starts as the selected text. Validation errors throw, and AddButton shows them
  /// in the main status line while the dialog stays open.
  /// </summary>
  void AddLink()
  {
    var dialog=ReviewInteraction.Window(this,"Insert message link",480,250);
    var stack=new StackPanel{Margin=new(16)};dialog.Content=stack;
    var label=new TextBox{Text=editor.Selection.Text,MaxLength=300};
    var url=new TextBox{Text="https://",MaxLength=2048};stack.Children.Add(new TextBlock{Text="Link text"});stack.Children.Add(label);
    stack.Children.Add(new TextBlock{Text="Web address"});stack.Children.Add(url);
    AddButton(stack,"Insert link",()=>
    {
      if(!BusinessEmailContent.WebUrl(url.Text))throw new ArgumentException("Enter a complete http:// or https:// link.");
      if(string.IsNullOrWhiteSpace(label.Text))throw new ArgumentException("Enter the link text.");
      // BeginChange and EndChange group the text replacement and the hyperlink creation into a
      // single undo step.
      editor.BeginChange();
      try
      {
        // Replaces the selection with the link text; the hyperlink is then created across the
        // selection's range.
        editor.Selection.Text=label.Text;
        new Hyperlink(editor.Selection.Start,editor.Selection.End).NavigateUri=new Uri(url.Text);
      }
      finally{editor.EndChange();}
      dialog.Close();editor.Focus();Edited();
    });
    dialog.ShowDialog();
  }
  (string To,MailWording Wording) Delivery(bool send=false)
  {
    // Checks in a fixed order: the address parses, the review box is ticked, the caller's contact
    // check passes, and the wording is valid for delivery. The draft is saved only after all
    // checks pass, and the parsed address is returned.
    var to=CompanyMail.ValidateContact("",fields["To"].Text).Address;
    if(contactReviewed.IsChecked!=true)
      throw new InvalidOperationException("Review this email address and tick the contact-check box before preparing or sending.");
    validateContact(to,send);
    var wording=ReadEditor();BusinessEmailContent.Check(wording,delivery:true);
    SaveDraft();return (to,wording);
  }
  /// <summary>
  /// Returns at once if another operation is running. While it runs, the form and actions are
  /// disabled, and errors are prefixed with an Outbox/Sent warning once a submission has been
  /// attempted.
  /// </summary>
  async Task Perform(Func<Task> operation)
  {
    if(busy)return;busy=true;form.IsEnabled=actions.IsEnabled=false;
    try{await operation();}catch(Exception error){info.Text=(attempted?"Submission may have occurred; check Outbox/Sent before retrying. ":"")+error.Message;}
    finally{busy=false;form.IsEnabled=actions.IsEnabled=true;}
  }
  /// <summary>
  /// Opens the message as a draft, so nothing is sent; a receipt records the draft being opened.
  /// </summary>
  Task Classic()
  {
    var(to,wording)=Delivery();
    CompanyMail.OutlookMessage(wording.Subject,BusinessEmailContent.Html(wording),draft:true,[new("",to)],attachments);
    record(new("Opened Outlook draft",to,wording.Subject));info.Text="Formatted draft opened in Classic Outlook. Sending is unconfirmed.";
    return Task.CompletedTask;
  }
  /// <summary>
  /// Puts both the clipboard HTML bytes and a Unicode plain-text alternative on one data object, so
  /// the pasting application picks the richest format it accepts. Passing true keeps the data after
  /// this program exits.
  /// </summary>
  void CopyFormatted(MailWording wording)
  {
    byte[] html=BusinessEmailContent.ClipboardHtml(BusinessEmailContent.Html(wording));
    var data=new DataObject();data.SetData(DataFormats.Html,new MemoryStream(html));data.SetText(BusinessEmailContent.Plain(wording),TextDataFormat.UnicodeText);
    Clipboard.SetDataObject(data,true);
  }
  /// <summary>
  /// Checks the wording as non-delivery content only, so copying needs no recipient or review tick.
  /// </summary>
  Task CopyBody()
  {
    var wording=ReadEditor();BusinessEmailContent.Check(wording,delivery:false);CopyFormatted(wording);info.Text="Formatted body copied. This does not send email.";
    return Task.CompletedTask;
  }
  /// <summary>
  /// Runs the full Delivery checks, then shows a modal dialog with separate copy buttons; the
  /// receipt is recorded before the dialog opens.
  /// </summary>
  Task NewOutlook()
  {
    var(to,wording)=Delivery();
    var dialog=ReviewInteraction.Window(this,"Prepare email in New Outlook",650,430);
    var stack=new StackPanel{Margin=new(18)};dialog.Content=stack;
    stack.Children.Add(new TextBlock{Text="Open New Outlook and choose New mail. Copy each field below, then paste it into Outlook. Review From and formatting before sending.",TextWrapping=TextWrapping.Wrap});
    // Launches the Outlook for Windows packaged app through the shell AppsFolder by its
    // application ID.
    AddButton(stack,"Open New Outlook",()=>Process.Start(new ProcessStartInfo("explorer.exe","shell:AppsFolder\\Microsoft.OutlookForWindows_8wekyb3d8bbwe!Microsoft.OutlookforWindows"){UseShellExecute=true}));
    AddButton(stack,"Copy recipient",()=>Clipboard.SetText(to));stack.Children.Add(new TextBox{Text=to,IsReadOnly=true});
    AddButton(stack,"Copy subject",()=>Clipboard.SetText(wording.Subject));stack.Children.Add(new TextBox{Text=wording.Subject,IsReadOnly=true});
    AddButton(stack,"Copy formatted body",()=>CopyFormatted(wording));
    stack.Children.Add(new TextBlock{Text=attachments.Count>0?"Add the selected attachments in Outlook manually; they are not copied with the body.":"Paste the formatted body with Ctrl+V.",TextWrapping=TextWrapping.Wrap});
    record(new("Prepared New Outlook handoff",to,wording.Subject));dialog.ShowDialog();
    info.Text="New Outlook handoff prepared; sending is unconfirmed.";
    return Task.CompletedTask;
  }
  /// <summary>
  /// Builds an HTML body with a plain-text alternative and a fresh Message-Id. Every attachment
  /// path must still exist, or FileNotFoundException is thrown. The caller owns and must dispose
  /// the message.
  /// </summary>
  internal MimeMessage Message(string to,MailWording w)
  {
    var builder=new BodyBuilder{HtmlBody=BusinessEmailContent.Html(w),TextBody=BusinessEmailContent.Plain(w)};
    foreach(string path in attachments)
    {
      if(!File.Exists(path))throw new FileNotFoundException("Attachment is unavailable.",path);builder.Attachments.Add(path);
    }
    var message=new MimeMessage{Subject=w.Subject,Body=builder.ToMessageBody(),MessageId=MimeUtils.GenerateMessageId()};
    message.To.Add(MailboxAddress.Parse(to));return message;
  }
  /// <summary>
  /// Refuses a second attempt from this window. It then runs Delivery with send set, validates the
  /// account, asks for confirmation and submits. Both transports call back on launch, which
  /// journals "started" and sets attempted, and the final state is written only after the transport
  /// returns.
  /// </summary>
  async Task Send()
  {
    if(attempted||accepted)throw new InvalidOperationException("This message already has a submission attempt. Check its status before starting another message.");
    var(to,w)=Delivery(send:true);var account=CompanyMail.Account(profile);account.Validate();using var message=Message(to,w);
    // Each state call rewrites the whole journal file with the state, recipient, subject,
    // Message-Id and UTC time.
    string journal=Path.Combine(store.Root,"Submissions",submissionId+".json");void state(string value)=>Files.Write(journal,
      new{state=value,to,subject=w.Subject,messageId=message.MessageId,at=DateTimeOffset.UtcNow});
    // A From address is set only for SMTP; the Classic Outlook route relies on Outlook's default
    // account.
    if(account.Transport=="SMTP")message.From.Add(MailboxAddress.Parse(account.Sender));
    if(ReviewInteraction.Show(this,"Submit this email now?\n\nTo: "+to+"\nSubject: "+w.Subject+
      "\nAccount: "+(account.Transport=="SMTP"?account.Sender:"Classic Outlook default account"),
      "Review email submission",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
    // Gives the SMTP send 75 seconds before its token cancels.
    using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(75));
    info.Text="Submitting email to "+to+"…";
    if(account.Transport=="Outlook")CompanyMail.OutlookMessage(w.Subject,BusinessEmailContent.Html(w),draft:true,[new("",to)],attachments,launch:true,onLaunch:()=>Dispatcher.Invoke(()=>{state("Submission started; delivery unconfirmed");attempted=true;record(new("Email submission started",to,w.Subject));}));
    else await CompanyMail.SendSmtp(account,message,()=>Dispatcher.Invoke(()=>{state("Submission started; delivery unconfirmed");attempted=true;record(new("Email submission started",to,w.Subject));}),deadline.Token);
    // Reached only when the transport returned without throwing. A failure after launch leaves
    // attempted set, so Perform adds the check-before-retry warning.
    accepted=true;
    string final=account.Transport=="Outlook" ? "Submitted to Outlook" : "Accepted by SMTP";
    state(final);record(new(final,to,w.Subject));info.Text=final+". Recipient delivery remains unconfirmed. The submission is recorded in CRM.";
  }
  /// <summary>
  /// Needs no review tick or contact callback. A non-empty To is still parsed, and a blank To
  /// produces an .eml with no recipient.
  /// </summary>
  async Task SaveEmail()
  {
    var w=ReadEditor();BusinessEmailContent.Check(w,delivery:false);string to=fields["To"].Text.Trim();
    if(to.Length>0)CompanyMail.ValidateContact("",to);
    var picker=new SaveFileDialog{Filter="Email draft|*.eml",FileName="Business email.eml"};
    if(picker.ShowDialog(this)!=true)return;
    // Message needs a parseable address, so a fixed address on an invalid domain is used and then
    // removed from To.
    using var message=Message(to.Length>0?to:"undisclosed@example.invalid",w);
    if(to.Length==0)message.To.Clear();
    await message.WriteToAsync(picker.FileName);SaveDraft();info.Text="Email draft saved to "+picker.FileName+". No email was sent.";
  }
  /// <summary>
  /// Changes take effect only on Save preferences. Restore default preferences just ticks both
  /// boxes, and Open email data folder creates the folder first so the shell can open it.
  /// </summary>
  void Preferences()
  {
    var dialog=ReviewInteraction.Window(this,"Email composer preferences",520,320);
    var stack=new StackPanel{Margin=new(18)};dialog.Content=stack;
    var tips=new CheckBox{Content="Show hover help",IsChecked=store.Preferences.HoverHelp,Margin=new(3,8,3,8)};
    var recovery=new CheckBox{Content="Automatically save and restore working drafts",IsChecked=store.Preferences.RecoverDrafts,Margin=new(3,8,3,8)};
    stack.Children.Add(tips);stack.Children.Add(recovery);
    AddButton(stack,"Save preferences",()=>
    {
      store.Preferences.HoverHelp=tips.IsChecked==true;store.Preferences.RecoverDrafts=recovery.IsChecked==true;store.SavePreferences();ApplyTips();dialog.Close();
    });
    AddButton(stack,"Restore default preferences",()=>{tips.IsChecked=recovery.IsChecked=true;});
    AddButton(stack,"Open email data folder",()=>{Directory.CreateDirectory(store.Root);Process.Start(new ProcessStartInfo(store.Root){UseShellExecute=true});});
    dialog.ShowDialog();
  }
  /// <summary>
  /// Walks the window's visual tree, so elements outside it, such as context menu items and
  /// separate dialogs, keep their tooltip setting. Any tooltip already open is closed when hover
  /// help is turned off.
  /// </summary>
  void ApplyTips()
  {
    foreach(FrameworkElement element in Find<FrameworkElement>(this))
    {
      ToolTipService.SetIsEnabled(element,store.Preferences.HoverHelp);
      if(!store.Preferences.HoverHelp && element.ToolTip is ToolTip tip)tip.IsOpen=false;
    }
  }
  /// <summary>
  /// Opens the guide as a modeless window, so the composer stays usable while the guide is shown.
  /// </summary>
  void Help()
  {
    var window=ReviewInteraction.Window(this,"Professional email guide",760,650);
    var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    scroll.Content=new TextBox{Text=BusinessEmailContent.TeamEdition?HelpText:CustomerHelp,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Margin=new(16),BorderThickness=new(0),FontSize=15};
    window.Content=scroll;window.Show();
  }
}
