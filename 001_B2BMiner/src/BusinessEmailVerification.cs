/*
 * Runs a self-contained WPF self-test of the business email features and reports the result as the
 * application's exit code. When the owner window loads, an async handler works through template
 * content, heading styles with undo and redo, HTML encoding, clipboard offsets, validation, the
 * on-disk template and draft store, and then the composer and research windows. Each assertion
 * goes through the local Check helper, which throws on the first failed condition and otherwise
 * records the check's name in order. Success writes business-email-pass.json under the profile and
 * exits with code 0; any exception writes business-email-failed.json with the checks passed so far
 * and exits with code 1.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace B2BMiner;

public static class BusinessEmailVerification
{
    /// <summary>
    /// The profile folder is the root for every store, fixture folder and result file the run
    /// creates; the method blocks inside app.Run until one of the Shutdown calls in the Loaded
    /// handler ends the application.
    /// </summary>
    public static int Run(string profile)
    {
        // OnExplicitShutdown keeps the application running while the composer and research windows
        // open and close, so only the explicit Shutdown calls below end it.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var owner = new Window { Width = 1000, Height = 700, Title = "Isolated business email verification" };
        owner.Loaded += async (_, _) =>
        {
            var checks = new List<string>();

            void Check(bool condition, string name)
            {
                // The name is added only after the condition holds, so the checks list holds only
                // passed checks, in order, and a failing check's name becomes the exception
                // message written to the failure file.
                if (!condition) throw new Exception(name); checks.Add(name);
            }

            try
            {
                var templates = BusinessEmailContent.Originals();
                // The expected template set depends on the edition: four templates with distinct
                // ids in the team edition, otherwise exactly one, with id blank-message and an
                // empty body and signoff.
                Check(BusinessEmailContent.TeamEdition
                    ? templates.Length == 4 && templates.Select(t => t.Id).Distinct().Count() == 4
                    : templates.Length == 1 && templates[0].Id == "blank-message" && templates[0].Wording.Body == "" && templates[0].Wording.Signoff == "",
                    BusinessEmailContent.TeamEdition ? "Private team edition embeds the four Bradelin templates" : "Saleable edition contains only a blank starter and no built-in sales wording");
                var wording = new MailWording { Subject = "Synthetic email — Unicode £", Heading = "A practical example", Body = "Overview\n\nMessage", Signoff = "Thanks,\nSynthetic sender", Footer = "No external message will be sent." };
                // The sample wording is validated before use, so a throw here ends up in the catch
                // block like any failed check.
                BusinessEmailContent.Check(wording, true);
                var rich = new RichTextBox { Document = BusinessEmailContent.Document(wording) };
                owner.Content = rich;
                rich.Focus();
                // The short delay lets the dispatcher lay out and focus the RichTextBox before a
                // selection is placed in its document.
                await Task.Delay(60);
                var first = (Paragraph)rich.Document.Blocks.FirstBlock;
                // An empty selection at the start of the first paragraph checks that a heading
                // style applies to the whole paragraph holding the caret, not only to selected
                // text.
                rich.Selection.Select(first.ContentStart, first.ContentStart);
                BusinessEmailContent.ApplyStyle(rich, 2);
                Check(BusinessEmailContent.Capture(rich.Document)[0].Kind == "h2", "H2 applies to the caret paragraph as a semantic HTML heading");
                rich.Undo();
                // Undo must restore the captured block kind, not just the visual formatting.
                Check(BusinessEmailContent.Capture(rich.Document)[0].Kind == "p", "Undo restores paragraph semantics as well as appearance; actual=" + BusinessEmailContent.Capture(rich.Document)[0].Kind);
                rich.Redo();
                Check(BusinessEmailContent.Capture(rich.Document)[0].Kind == "h2", "Redo restores heading semantics");

                // Each pass reselects the same first paragraph, applies level 1 through 6,
                // recaptures the blocks and renders HTML, which must then contain an hN tag with a
                // style attribute and still contain the Overview text.
                for (var level = 1; level <= 6; level++)
                {
                    rich.Selection.Select(first.ContentStart, first.ContentStart);
                    BusinessEmailContent.ApplyStyle(rich, level);
                    wording.Blocks = BusinessEmailContent.Capture(rich.Document);
                    var headingHtml = BusinessEmailContent.Html(wording);
                    Check(headingHtml.Contains("<h" + level + " style=") && headingHtml.Contains("Overview"), "Heading H" + level + " is present in email HTML");
                }

                // The fixture mixes a heading with a non-ASCII character, a paragraph whose bold,
                // italic and underlined run is literal script markup next to a linked run, and a
                // two-item list.
                wording.Blocks =
                [
                    new() { Kind = "h2", Runs = [new MailRun("Overview — £", true, false, false)]},
                    new() { Kind = "p", Runs =
                    [
                        new MailRun("<script>alert('x')</script> ", true, true, true),
                        new MailRun("Visit", false, false, false, "https://bradelin.co.uk/")
                    ]},
                    new() { Kind = "ul", Children =
                    [
                        new MailBlock { Runs = [new MailRun("First point")] },
                        new MailBlock { Runs = [new MailRun("Second point")] }
                    ]}
                ];
                // Building a document and capturing it again must keep the block kinds and the
                // link URL.
                var roundTrip = BusinessEmailContent.Capture(BusinessEmailContent.Document(wording));
                Check(roundTrip[0].Kind == "h2" && roundTrip[1].Runs.Any(r => r.Url == "https://bradelin.co.uk/") && roundTrip[2].Kind == "ul", "Rich document roundtrip preserves heading, inline link and list");
                var html = BusinessEmailContent.Html(wording);
                // The formatting flags on the script run must produce strong, em and u tags while
                // its own text stays escaped.
                Check(html.Contains("&lt;script&gt;") && !html.Contains("<script>") && html.Contains("<strong>") && html.Contains("<em>") && html.Contains("<u>"), "Typed HTML is encoded while intentional inline formatting is preserved");
                Check(BusinessEmailContent.TeamEdition
                    ? html.Contains("Area<span")
                    : !html.Contains("Area<span") && !html.Contains("https://bradelin.co.uk/\" style=\"font-family"), "Outgoing layout matches the team or neutral customer edition");
                // An emoji and an accented letter are appended before </body>; in UTF-8 they take
                // four bytes and two bytes, so offsets counted in characters would not match byte
                // positions.
                var clipboard = BusinessEmailContent.ClipboardHtml(html.Replace("</body>", "<p>🧪é</p></body>"));
                // Index 2 and 3 are read as StartFragment and EndFragment, which holds when the
                // header lists the four values in that order.
                var offsets = Regex.Matches(Encoding.UTF8.GetString(clipboard), @"(?:StartHTML|EndHTML|StartFragment|EndFragment):(\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
                // The fragment is sliced by byte range and then decoded; the pound sign is checked
                // after HtmlDecode, while the appended characters must appear as they are.
                Check(offsets.Length == 4 && WebUtility.HtmlDecode(Encoding.UTF8.GetString(clipboard[offsets[2]..offsets[3]])).Contains("£")
                    && Encoding.UTF8.GetString(clipboard[offsets[2]..offsets[3]]).Contains("🧪é"), "Formatted clipboard offsets use UTF-8 bytes for Unicode content");
                // Clone keeps the mutations below off the wording used by the later store checks.
                var badLink = BusinessEmailContent.Clone(wording);
                badLink.ButtonText = "Open";
                badLink.ButtonUrl = "javascript:alert(1)";
                var rejected = false;
                try { BusinessEmailContent.Check(badLink, true); }
                catch (ArgumentException) { rejected = true; }
                Check(rejected, "Unsafe button URLs are rejected");
                var incomplete = BusinessEmailContent.Clone(wording);
                // A bracketed prompt left in the body must make validation throw.
                incomplete.Body = "Hi [First name]";
                var placeholderRejected = false;
                try { BusinessEmailContent.Check(incomplete, true); }
                catch (ArgumentException) { placeholderRejected = true; }
                Check(placeholderRejected, "Unreplaced specialist template prompts prevent delivery");
                var store = new BusinessEmailStore(profile, "company-a");
                var saved = store.SaveNew("Dispatch demonstration", wording);
                Check(Path.GetFileName(store.Root) == (BusinessEmailContent.TeamEdition ? "Composer" : "CustomerComposer"), "Customer and team email stores use separate locations");
                // A new store for the same profile and company must reload the single custom
                // template from disk with its h2 heading intact.
                Check(saved.Id.StartsWith("custom-") && new BusinessEmailStore(profile, "company-a").Custom.Single().Wording.Blocks[0].Kind == "h2", "Named new templates persist rich headings and formatting");
                var duplicateRejected = false;
                // This name differs from the saved one only in letter case and must still count as
                // a duplicate.
                try { store.SaveNew("dispatch demonstration", wording); }
                catch (ArgumentException) { duplicateRejected = true; }
                Check(duplicateRejected && store.Custom.Count == 1, "Duplicate template names are rejected without overwriting wording");
                store.State.Selected = saved.Id;
                // Drafts are keyed by template id, so the draft follows the selected custom
                // template.
                store.State.Drafts[saved.Id] = new BusinessEmailDraft { Recipient = "synthetic@example.invalid", Wording = wording };
                store.SaveDraft();
                var reopened = new BusinessEmailStore(profile, "company-a");
                Check(reopened.State.Drafts[saved.Id].Recipient == "synthetic@example.invalid" && reopened.State.Drafts[saved.Id].Wording.Blocks[0].Kind == "h2", "Company working draft recovers recipient and rich content");
                // Company b must see the shared custom template but none of company a's drafts.
                Check(new BusinessEmailStore(profile, "company-b").State.Drafts.Count == 0 && new BusinessEmailStore(profile, "company-b").Custom.Count == 1,
                    "New templates are shared within the product while company recipients and drafts stay separate");
                // A plain file named Email takes the path where the store needs its Email
                // directory, forcing the save to fail with an IOException.
                var colliding = Path.Combine(profile, "blocked"); Directory.CreateDirectory(colliding); File.WriteAllText(Path.Combine(colliding, "Email"), "occupied");
                var blocked = new BusinessEmailStore(colliding, "company-a");
                var failedSave = false;
                try { blocked.SaveNew("Failure test", wording); }
                catch (IOException) { failedSave = true; }
                Check(failedSave && blocked.Custom.Count == 0, "Failed new-template save leaves current templates and proposed wording intact");
                // Builds the same folder path the store reads for this edition and puts
                // unparseable JSON where the custom templates file goes.
                var corrupt = Path.Combine(profile, "corrupt", "Email", BusinessEmailContent.TeamEdition ? "Composer" : "CustomerComposer");
                Directory.CreateDirectory(corrupt);
                File.WriteAllText(Path.Combine(corrupt, "custom-templates.json"), "invalid json");
                var corruptRejected = false;
                try { _ = new BusinessEmailStore(Path.Combine(profile, "corrupt"), "a"); }
                catch (InvalidDataException) { corruptRejected = true; }
                // Loading must fail with InvalidDataException and leave the bad file byte for byte
                // as it was.
                Check(corruptRejected && File.ReadAllText(Path.Combine(corrupt, "custom-templates.json")) == "invalid json", "Unreadable saved templates are reported without overwriting original files");
                var receipts = new List<BusinessEmailReceipt>();
                // The send delegate throws for one recipient, giving the composer a refusal path
                // to exercise, and receipts.Add collects any receipt so the run can show none was
                // produced.
                var composer = new BusinessEmailWindow(owner, profile, "ui-company", "synthetic@example.invalid", TerritoryWeb.EntityWarning(new TerritoryFinding(
                    "https://synthetic.example/", DateTimeOffset.UtcNow, "Read browser page", "Source identity needs review",
                    ["+442079460000"], [], [], "", "")), (to, send) => { if (to == "blocked@example.invalid") throw new InvalidOperationException("Do not email"); }, receipts.Add);
                composer.Show();
                // VerifyNative appends its own entries to the shared checks list; the finally
                // block closes the window even when one fails.
                try { await composer.VerifyNative(checks, profile); }
                finally { composer.Close(); }
                Check(receipts.Count == 0, "Composer checks opened no external mail app and sent no message");
                var research = new TerritoryWindow(owner, Path.Combine(profile, "research"), "Warning and call fixture", [new Company { Number = "16611769", Name = "TIAN HUA TAKEAWAY LIMITED", Postcode = "WF10 3JJ" }], "Isolated fixture", false);
                research.Show();
                // The research window adds its calling checks to the same list and is closed
                // whether or not they pass.
                try { research.VerifyEntityCalling(checks, profile); }
                finally { research.Close(); }
                // The pass file holds every recorded check name plus zero counts for sent messages
                // and opened mail apps.
                Files.Write(Path.Combine(profile, "business-email-pass.json"), new { checks, externalMessagesSent = 0, mailAppsOpened = 0 });
                app.Shutdown();
            }
            catch (Exception exception)
            {
                // The failure file keeps the checks passed before the exception together with its
                // full text, then the exit code becomes 1.
                Files.Write(Path.Combine(profile, "business-email-failed.json"), new { checks, error = exception.ToString() });
                app.Shutdown(1);
            }
        };
        // Showing the owner window raises Loaded and starts the handler; the value returned is the
        // code given to Shutdown.
        return app.Run(owner);
    }

    /// <summary>
    /// UpdateLayout runs first so ActualWidth and ActualHeight are current; the window is rendered
    /// at 96 DPI in premultiplied BGRA, one pixel per device-independent unit, and saved as a
    /// single-frame PNG that replaces any file already at path.
    /// </summary>
    internal static void Screenshot(Window window, string path)
    {
        window.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window); var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path); encoder.Save(stream);
    }
}
