/*
 * Runs a scripted self-check of the main window when the application is launched for verification.
 * Every assertion goes through a local Check helper that throws on failure and otherwise records
 * the check's name, so the run stops at the first failed step. The steps cover radius edits with
 * undo and redo, saving, a monthly refresh of a tracked external saved list, the live automation
 * transport with its revision guards, layout at a reduced window size, optional online map tiles,
 * a screenshot and shared verification helpers. The outcome is written to ui-pass.json or
 * ui-failed.json in the profile folder, and the application then exits with code 0 or 1.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using Microsoft.VisualBasic;
using SharedDesktop;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Shape = System.Windows.Shapes.Shape;
using Microsoft.Web.WebView2.Wpf;
namespace B2BMiner;
public sealed partial class MainWindow : Window
{
    private async Task VerifyUi()
    {
        var argv = Environment.GetCommandLineArgs();
        // The territory and large-UI switches are tested first and return early, so a run carrying
        // both flags performs only the territory verification.
        if (argv.Contains("--verify-territory-ui")) { await VerifyTerritoryUi(); return; }
        if (argv.Contains("--large-ui")) { await VerifyLargeUi(); return; }
        List<string> checks = new();
        // Declared outside the try block so that the catch block can stop the timer if a failure
        // happens while it is running.
        DispatcherTimer? heart = null;
        // A name is added to checks only after it passes, so the failure file lists exactly the
        // checks completed before the failing one, whose name becomes the exception message.
        void Check(bool ok, string name)
        {
            if (!ok) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        try
        {
            background.SelectedIndex = 2; // Deterministic local placeholder for normal local verification.
            await VerifySearchControls(Check);
            await Run(() => OpenVerificationExample(Check));
            Check(project.Search.Areas.Count == 3, "multiple example locations and shapes");
            Area first = project.Search.Areas.First();
            // Selecting the first area before setting the text makes ApplyRadius act on that area.
            // The later undo checks expect its starting radius to be 12.
            areas.SelectedItem = first; radius.Text = "31.5"; ApplyRadius();
            Check(project.Search.Areas.First().RadiusMiles == 31.5, "direct numeric circle radius");
            Undo();
            Check(project.Search.Areas.First().RadiusMiles == 12, "radius change undo");
            Redo();
            Check(project.Search.Areas.First().RadiusMiles == 31.5, "radius redo");
            radius.Text = "31.23456789"; ApplyRadius();
            // The field text is parsed with the invariant culture and compared with the entered
            // value. PendingDraft must stay false, meaning the text shown still matches the stored
            // value after the round trip.
            Check(Math.Abs(double.Parse(radius.Text, CultureInfo.InvariantCulture) - 31.23456789) < .0000000001 && !PendingDraft, "exact radius round trip does not create a false pending draft");
            Undo();
            // Finds the up RepeatButton among the visual descendants of the radius box's parent
            // and raises its Click event, so the real button handler runs. After the Undo restores
            // 31.5, one press is expected to give 32.5.
            Visuals(radius.Parent).OfType<RepeatButton>().First(b => b.Content?.ToString() == "▲").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Check(project.Search.Areas.First().RadiusMiles == 32.5, "actual radius spinner button invokes shared edit");
            Undo(); Capture();
            string saved = Path.Combine(profile, "ui.b2bsearch"); Files.Write(saved, project);
            // The file is read back and must contain all three areas and at least one data row.
            Check(Files.Read(saved).Search.Areas.Count == 3 && Files.Read(saved).Data.Rows.Count > 0, "saved multi-area search and data");
            // Verify the exact monthly-refresh-to-storage-precision handoff
            // in an isolated workspace before changing the live project.
            db = realDb; SeedExample(db, 0);
            // Detaching the example and querying with status Any, capped at 500 rows, gives a
            // project whose data comes from the seeded database. DataSearch records the search
            // that produced that data.
            project.ExampleIndex = null;
            project.Search = new SearchSpec { Status = "Any" };
            project.Data = db.Query(project.Search, 500, CancellationToken.None);
            project.DataSearch = Files.Clone(project.Search);
            ApplyProject();
            string outside = Path.Combine(profile, "OutsideFolder", "managed.b2bsearch");
            // Registering a file outside the profile makes it a tracked saved list, which the
            // refresh below is expected to rewrite.
            Files.Write(outside, project); SavedSearches.Register(profile, outside);
            string nextSource = Path.Combine(db.Root, "fixture-next-2026-11-01.csv");
            // The new source is the existing file with the line at index 1 dropped, so one record
            // that was present before is absent from the next month's data.
            File.WriteAllLines(nextSource, File.ReadAllLines(Path.Combine(db.Root, "synthetic-2026-10-01.csv")).Where((_, i) => i != 1));
            await Run(() => UpdateCompaniesHouseData(nextSource));
            // The refresh must move the external list to the new snapshot and leave a copy beside
            // it with the .before-refresh suffix.
            Check(Files.Read(outside).Data.Snapshot == "2026-11-01" && File.Exists(outside + ".before-refresh"), "monthly installation refreshes tracked external saved list and retains backup");
            // The dropped record must appear in the list's Changes as company 00000001.
            Check(Files.Read(outside).Changes.Any(c => c.Number == "00000001"), "automatic refresh records missing former member as unconfirmed");
            project.ExampleIndex = 0; ApplyProject();
            AiConnection();
            // Single throws if no owned window, or more than one, has this title, which also fails
            // the run.
            var window = OwnedWindows.Cast<Window>().Single(w => w.Title == "AI connection");
            Check(!Visuals(window).OfType<Button>().Any(b => b.Content?.ToString()?.Contains("MCP") == true) && !Visuals(window).OfType<TextBox>().Any(t => t.Text.Contains("--mcp")), "AI connection has direct instructions without MCP configuration");
            window.Close();
            SetAutomation(true);
            // Writes the thread id, synchronization context type, owned window titles and
            // IsEnabled before the first automation call. The timer rewrites this file every
            // second, so the last snapshot survives if a call hangs.
            Files.Write(Path.Combine(profile, "pre-ai.json"), new { thread = Environment.CurrentManagedThreadId, context = SynchronizationContext.Current?.GetType().Name, owned = OwnedWindows.Cast<Window>().Select(w => w.Title).ToList(), IsEnabled });
            heart = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            heart.Tick += (_, _) => Files.Write(Path.Combine(profile, "pre-ai.json"), new { thread = Environment.CurrentManagedThreadId, context = SynchronizationContext.Current?.GetType().Name, owned = OwnedWindows.Cast<Window>().Select(w => w.Title).ToList(), IsEnabled });
            heart.Start();
            // The inspection returns the instance and revision that later calls pass as
            // expectedInstance and expectedRevision.
            var inspected = await Automation.Call(profile, "b2b_inspect", JsonSerializer.SerializeToElement(new { }));
            string instance = inspected.GetProperty("instance").GetString()!; int revision = inspected.GetProperty("revision").GetInt32();
            var search = Files.Clone(project.Search); search.Words = "engineering";
            // The replacement is a copy of the current search with only Words changed.
            await Automation.Call(profile, "b2b_replace_search", JsonSerializer.SerializeToElement(new { expectedInstance = instance, expectedRevision = revision, search }));
            Check(words.Text == "engineering" && project.Search.Words == "engineering", "real pipe edit appears in visible controls");
            bool rejected = false;
            // The same revision is sent again after the edit has advanced it, so the call must
            // throw InvalidOperationException. Any other exception type escapes to the outer catch
            // and fails the run.
            try { await Automation.Call(profile, "b2b_replace_search", JsonSerializer.SerializeToElement(new { expectedInstance = instance, expectedRevision = revision, search })); }
            catch (InvalidOperationException) { rejected = true; }
            Check(rejected, "real transport rejects stale revision");
            // The revision is reread from the project because the accepted edit changed it.
            revision = project.Revision;
            await Automation.Call(profile, "b2b_undo", JsonSerializer.SerializeToElement(new { expectedInstance = instance, expectedRevision = revision }));
            Check(words.Text == "", "live automation uses manual Undo");
            // A live edit involving unsaved form text must not roll back
            // that text behind the user's back.
            revision = project.Revision;
            // Typed text that has not been captured counts as a pending form value, and the undo
            // below is expected to be refused because of it.
            words.Text = "pending typed draft";
            rejected = false;
            try { await Automation.Call(profile, "b2b_undo", JsonSerializer.SerializeToElement(new { expectedInstance = instance, expectedRevision = revision })); }
            catch (InvalidOperationException) { rejected = true; }
            Check(rejected, "live transport protects pending typed fields");
            // The field is cleared and captured so that the save calls start with no pending
            // draft.
            words.Text = ""; Capture();
            // The same arguments, including the requestId, are sent twice so that the retry can be
            // compared with the first receipt.
            var args = JsonSerializer.SerializeToElement(new { expectedInstance = instance, expectedRevision = project.Revision, path = "verified.b2bsearch", requestId = "test-save" });
            var receipt = await Automation.Call(profile, "b2b_save", args);
            Check(File.Exists(receipt.GetProperty("path").GetString()), "live save returns actual file receipt");
            var retry = await Automation.Call(profile, "b2b_save", args);
            // Equal sha256 values in the two receipts show that the repeated request produced the
            // same file content.
            Check(retry.GetProperty("sha256").GetString() == receipt.GetProperty("sha256").GetString(), "save retry is idempotent");
            rejected = false;
            // A relative path that climbs out with .. must be refused.
            try { await Automation.Call(profile, "b2b_export_feed", JsonSerializer.SerializeToElement(new { expectedInstance = instance, expectedRevision = project.Revision, path = "../escape.json", requestId = "escape" })); }
            catch (InvalidOperationException) { rejected = true; }
            Check(rejected, "automation blocks path escape");
            // After automation is switched off, even a plain inspection must fail.
            SetAutomation(false);
            rejected = false;
            try { await Automation.Call(profile, "b2b_inspect", JsonSerializer.SerializeToElement(new { })); }
            catch (InvalidOperationException) { rejected = true; }
            Check(rejected, "disabled access ends live connection");
            heart.Stop();
            Width = 1120; Height = 780; // Qualify the practical minimum review width, not a maximized desktop.
            // The short delay lets layout and rendering settle before the map size is measured.
            UpdateLayout(); await Task.Delay(200);
            Check(map.ActualWidth > 400 && map.ActualHeight > 180, "minimum review layout retains map and controls");
            if (argv.Contains("--online-map"))
            {
                // Stopping tileDelay after DrawNow and then awaiting LoadTiles loads the tiles
                // immediately instead of waiting for the timer.
                background.SelectedIndex = 0; UpdateLayout(); DrawNow(); tileDelay.Stop(); await LoadTiles();
                Check(map.Children.OfType<Image>().Any(i => i.Source is not null), "actual online street background rendered in native map");
                background.SelectedIndex = 1; DrawNow(); tileDelay.Stop(); await LoadTiles();
                // Either outcome is recorded without calling Check, so an unavailable
                // topographical provider does not fail the run.
                checks.Add(map.Children.OfType<Image>().Any(i => i.Source is not null) ? "actual topographical background rendered in native map" : "Topographical provider unavailable during qualification; local shapes/pins remain usable");
            }
            // Renders the whole window at 96 DPI into a bitmap of its current size, which is then
            // saved as ui.png in the profile.
            var shot = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            shot.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(shot));
            using (var outPng = File.Create(Path.Combine(profile, "ui.png"))) encoder.Save(outPng);
            await VerifySaveProtection(Check);
            DesktopFeedback.VerifyDelivery(Path.Combine(profile, "feedback-checks"));
            checks.Add("durable feedback and simulated email handoff (no message sent)");
            checks.AddRange(ReviewInteraction.Verify(this, Path.Combine(profile, "prompt-checks")));
            settings.Verify(profile);
            checks.Add("shared desktop settings verification");
            Files.Write(Path.Combine(profile, "ui-pass.json"), new { checks });
            dirty = false; // The isolated verification profile has already been proven independently.
            Application.Current.Shutdown(0);
        }
        catch (Exception ex)
        {
            heart?.Stop();
            // The full exception text is recorded. For a failed Check, it begins with the name of
            // the failed check.
            Files.Write(Path.Combine(profile, "ui-failed.json"), new { checks, error = ex.ToString() });
            dirty = false; // The failed isolated profile is evidence, not a user project.
            Application.Current.Shutdown(1);
        }
    }

    /// <summary>
    /// Searches the visual tree of the window's content for the DataGrid with this automation name.
    /// Single throws when no grid matches or when several do.
    /// </summary>
    internal static DataGrid FindGrid(Window window, string name)
    {
        return Visuals((DependencyObject)window.Content).OfType<DataGrid>().Single(grid => AutomationProperties.GetName(grid) == name);
    }

    /// <summary>
    /// Pairs a display name with the companies grouped under it.
    /// </summary>
    private sealed record SelectedMapGroup(string Name, List<Company> Companies);

    /// <summary>
    /// Pairs a company with the point computed for it in world coordinates.
    /// </summary>
    private sealed record MapPoint(Company Company, Point World);
}
