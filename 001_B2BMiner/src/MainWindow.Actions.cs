using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SharedDesktop;

namespace B2BMiner;

/// <summary>
/// Handlers of the main window's controls that have no other counterpart.
/// </summary>
public sealed partial class MainWindow : Window
{
    void ShowSelected()
    {
        details.Text = results.SelectedItem is Company c
            ? $"{c.Name} · {c.Number} · {c.Status} · incorporated {c.Incorporated}\n{c.Address} · {c.Postcode} · {c.PositionSource}\nSIC {c.Sic}\n{c.AddressCount:N0} companies at this address ({c.AddressReview}) · research role {c.ResearchRole} · {c.Presence}"
            : "";
        // The selected company's pin is drawn with a black stroke.
        Draw();
    }

    /// <summary>
    /// Copies the selected area into the name and radius fields, so they no longer count as a
    /// pending draft. The radius is written in its shortest round-trip form.
    /// </summary>
    void LoadSelectedArea()
    {
        bool wasLoading = loading;
        loading = true;
        try
        {
            if (areas.SelectedItem is Area area)
            {
                areaName.Text = area.Name;
                if (area.Shape == "Circle") radius.Text = area.RadiusMiles.ToString(CultureInfo.InvariantCulture);
            }
        }
        finally { loading = wasLoading; }
        Draw();
    }

    void RemoveSelectedArea()
    {
        if (areas.SelectedItem is not Area area) throw new ArgumentException("Select an area in the list first.");
        Mutate(p => p.Search.Areas.RemoveAll(a => a.Id == area.Id));
    }

    void CopySelected()
    {
        var rows = results.SelectedItems.Cast<Company>().ToList();
        if (rows.Count > 0) Clipboard.SetText(string.Join(Environment.NewLine, rows.Select(c => $"{c.Name}\t{c.Number}\t{c.Status}\t{c.Address}\t{c.Postcode}")));
    }

    void OpenOfficial()
    {
        if (results.SelectedItem is Company c)
            Process.Start(new ProcessStartInfo($"https://find-and-update.company-information.service.gov.uk/company/{c.Number}") { UseShellExecute = true });
    }

    void ShowSelectedOnMap()
    {
        if (results.SelectedItem is not Company c) return;
        if (c.Latitude is double lat && c.Longitude is double lon) Centre(lat, lon);
        else Tell("This company has no mapped position. Position postcodes or import coordinates first.");
    }

    /// <summary>
    /// The row that holds a clicked element, walking up through text runs as well as visuals.
    /// </summary>
    static DataGridRow? RowAt(object source)
    {
        for (var node = source as DependencyObject; node != null; node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            if (node is DataGridRow row) return row;
        return null;
    }

    /// <summary>
    /// A click selects the company's row. In the rolling edition Ctrl + click toggles the pin in
    /// the map selection, as a one-company cluster. Handling the click keeps the map from starting
    /// a gesture.
    /// </summary>
    void MapPinClick(Company company, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (App.Rolling && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { Safe(() => MapClusterClick([company], ModifierKeys.Control)); return; }
        results.SelectedItem = company;
        results.ScrollIntoView(company);
    }

    void MapClusterClick(IReadOnlyList<Company> companies, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Safe(() => MapClusterClick(companies, Keyboard.Modifiers));
    }

    void ShowClusterScope(TextBlock scope, DataGrid grid, CheckBox selectedOnly, List<Company> rows) =>
        scope.Text = selectedOnly.IsChecked == true
            ? $"{grid.SelectedItems.Count:N0} of {rows.Count:N0} companies highlighted for email or round."
            : $"All {rows.Count:N0} companies in this list.";

    /// <summary>
    /// Windows opened from the list (research, email) are owned by it and would close with it, so
    /// the list stays open until they are closed.
    /// </summary>
    void ClusterClosing(Window window, CancelEventArgs e)
    {
        if (window.OwnedWindows.Cast<Window>().FirstOrDefault(w => w.IsVisible) is not { } open) return;
        e.Cancel = true;
        open.Activate();
        Tell("Close the window opened from this company list first.");
    }

    /// <summary>
    /// Unsaved research is offered for saving first; Save needs the work token, hence Run. A
    /// second close request while the question is open is ignored.
    /// </summary>
    async void ConfirmClose(object? sender, CancelEventArgs e)
    {
        if (closeAllowed || !dirty) return;
        e.Cancel = true;
        if (closePending) return;
        closePending = true;
        try
        {
            bool leave = false;
            await Run(async () => leave = await CanLeave());
            if (!leave) return;
            closeAllowed = true;
            Close();
        }
        finally { closePending = false; }
    }

    void OpenDataFolder() => Process.Start(new ProcessStartInfo(Directory.CreateDirectory(realDb.Root).FullName) { UseShellExecute = true });

    void OpenLicences() => ReviewInteraction.Show(this,
        "Companies House company data: Open Government Licence v3.0.\n" +
        "ONS Postcode Directory centres: Open Government Licence; contains OS data © Crown copyright and database right, Royal Mail data © Royal Mail copyright and database right, and National Statistics data © Crown copyright.\n" +
        "Postcodes.io look-ups: ONS and Ordnance Survey open data under the same licences.\n" +
        "Street map tiles: © OpenStreetMap contributors, ODbL. Topographical tiles: © OpenTopoMap, CC-BY-SA.\n" +
        "Northern Ireland postcode coordinates are separately licensed; import them only under a licence that permits this use.\n" +
        "Synthetic examples contain no real businesses.", "Data sources & licences");

    void About() => ReviewInteraction.Show(this,
        $"{ProductIdentity.Title}\nCompany discovery over the Companies House register: saved territories, research and handoff.\nProfile folder: {profile}", "About");

    void ShowRegistration() => new SharedRegistration.RegistrationWindow(true) { Owner = this }.ShowDialog();

    void Cancel() => work?.Cancel();

    /// <summary>
    /// The signed release check of the registration service. An offline copy stays silent; the
    /// registration window can check again by hand.
    /// </summary>
    async Task AutomaticUpdateCheck()
    {
        try { Tell(await SharedRegistration.LicensingClient.CheckUpdates()); }
        catch (Exception) { }
    }

    /// <summary>
    /// Downloads, staging and snapshots need several GB, so a drive with less than 5 GB free is
    /// reported.
    /// </summary>
    void LowDiskAlert()
    {
        var drive = new DriveInfo(Path.GetPathRoot(realDb.Root)!);
        if (drive.IsReady && drive.AvailableFreeSpace < 5L << 30)
            Tell($"Low disk space: {drive.AvailableFreeSpace / (double)(1L << 30):0.0} GB free on {drive.Name}. Monthly downloads and imports need several GB.");
    }

    void Centre(double lat, double lon) => Centre(lat, lon, Math.Max(zoom, 13));

    /// <summary>
    /// Zooms to an absolute level around the centre of the map.
    /// </summary>
    void Zoom(int level) => Zoom(level - zoom, new Point(map.ActualWidth / 2, map.ActualHeight / 2));

    async Task OpenVerificationExample(Action<bool, string> check)
    {
        await Example(0);
        check(ReferenceEquals(results.ItemsSource, project.Data.Rows) && project.Data.Rows.Count > 0, "synthetic example opens with retained rows");
    }

    /// <summary>
    /// Installs a monthly file as the download does, dated by the yyyy-MM-dd in its name.
    /// </summary>
    Task UpdateCompaniesHouseData(string file) => Install(file, Regex.Match(Path.GetFileName(file), @"\d{4}-\d{2}-\d{2}").Value);

    /// <summary>
    /// A cancelled save leaves the earlier file and no staging file; unsaved research reaches the
    /// recovery file.
    /// </summary>
    async Task VerifySaveProtection(Action<bool, string> check)
    {
        string target = Path.Combine(profile, "protected.b2bsearch");
        Files.Write(target, project);
        string before = File.ReadAllText(target);
        using (var cancelled = new CancellationTokenSource())
        {
            cancelled.Cancel();
            try { await WriteSearch(target, project.CopyForEdit(), cancelled.Token); } catch (OperationCanceledException) { }
        }
        check(File.ReadAllText(target) == before && Directory.GetFiles(profile, "*.pending").Length == 0, "cancelled save keeps the previous file");
        dirty = true;
        await SaveRecovery();
        check(File.Exists(Path.Combine(profile, "recovery.b2bsearch")), "unsaved research is kept for recovery");
    }

    /// <summary>
    /// Large-text check: at 20 pt the map and the results keep usable space. Writes a pass or
    /// fail file and a screenshot, and ends the program with 0 or 1.
    /// </summary>
    async Task VerifyLargeUi()
    {
        try
        {
            FontSize = 20; Width = 1400; Height = 900;
            UpdateLayout(); await Task.Delay(200);
            if (map.ActualWidth < 400 || map.ActualHeight < 180 || results.ActualHeight < 60) throw new InvalidOperationException("Large text squeezed the map or the results.");
            SaveScreen(this, "large-ui.png");
            Files.Write(Path.Combine(profile, "large-ui-pass.json"), new { FontSize, mapWidth = map.ActualWidth, mapHeight = map.ActualHeight, resultsHeight = results.ActualHeight });
            Application.Current.Shutdown(0);
        }
        catch (Exception ex)
        {
            Files.Write(Path.Combine(profile, "large-ui-failed.json"), new { error = ex.ToString() });
            Application.Current.Shutdown(1);
        }
    }
}
