/*
 * Runs the map pane of the main window: it projects company and area coordinates onto a 256-unit
 * Web Mercator world and then to screen pixels using `zoom` and `centre`. It also turns mouse
 * gestures into panning, zooming and drawing, resizing or moving search areas, and keeps a
 * Ctrl-click selection of company clusters. Selected clusters live in `selectedMapGroups` as named
 * groups, tied to one project through `selectedMapProject` and trimmed by `ReconcileMapSelection`
 * whenever new result rows arrive. One drag is tracked from button down to button up, or lost
 * capture, in `gesture`, `start`, `last`, `draft` and `resizeId`. `Draw` only arms a timer, so
 * bursts of changes lead to a single `DrawNow`.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using SharedDesktop;
namespace B2BMiner;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Flattens every group into one set of company numbers, so a number held by two groups counts
    /// once.
    /// </summary>
    HashSet<string> SelectedMapNumbers() => [.. selectedMapGroups.SelectMany(g => g.Companies).Select(c => c.Number)];

    /// <summary>
    /// The buttons are kept in `clusterSelectionButtons` so `UpdateClusterSelection` can switch
    /// them on and off together. The final call sets their first state.
    /// </summary>
    void ClusterSelectionControls(Panel panel)
    {
        clusterSelectionButtons.Add(Btn(panel, "Selected clusters…", ReviewMapSelection, "Review all companies from Ctrl-clicked map clusters. Email their combined list or add them to a leaflet round."));
        clusterSelectionButtons.Add(Btn(panel, "Add clusters to round", AddMapSelectionToRound, "Add all selected clusters in one operation, retaining each selection as a separate route area."));
        clusterSelectionButtons.Add(Btn(panel, "Clear cluster selection", () => ClearMapSelection(), "Deselect every map cluster. Companies already saved in a leaflet round stay there."));
        panel.Children.Add(selectedClustersText);
        UpdateClusterSelection();
    }
    void UpdateClusterSelection()
    {
        // `total` counts distinct companies, not groups. The buttons work only while at least one
        // company is selected.
        int total = SelectedMapNumbers().Count;
        selectedClustersText.Text = total == 0 ? "Ctrl + click blue ovals to select several" : $"{selectedMapGroups.Count:N0} cluster selections · {total:N0} companies · orange ✓ selected";
        foreach (var b in clusterSelectionButtons) b.IsEnabled = total > 0;
    }
    void ClearMapSelection(bool announce = true)
    {
        // `had` is read before clearing so the message appears only when something was actually
        // deselected. `ReconcileMapSelection` passes `false` and shows its own message.
        bool had = selectedMapGroups.Count > 0;
        selectedMapGroups.Clear();
        selectedMapProject = "";
        UpdateClusterSelection();
        if (had && announce) Tell("Map cluster selection cleared. Existing leaflet rounds are unchanged.");
        Draw();
    }
    void MapClusterClick(IReadOnlyList<Company> companies, ModifierKeys modifiers)
    {
        if (busy) return;
        // A click without Ctrl, or any click outside rolling mode, leaves the selection unchanged.
        // If the cluster holds an already selected company the combined review opens; otherwise
        // the single cluster is shown.
        if (!App.Rolling || (modifiers & ModifierKeys.Control) == 0)
        {
            var selectedNumbers = SelectedMapNumbers();
            if (App.Rolling && companies.Any(c => selectedNumbers.Contains(c.Number))) ReviewMapSelection();
            else ShowCluster(companies);
            return;
        }
        // A Ctrl-click toggles the cluster. The project id is recorded so that a later reconcile
        // can tell when another research has been opened.
        var numbers = companies.Select(c => c.Number).ToHashSet(StringComparer.OrdinalIgnoreCase);
        selectedMapProject = project.Id;
        var selected = SelectedMapNumbers();
        // When every number is already selected, they are removed from all groups, even when they
        // span several groups, and emptied groups are dropped. An empty cluster would pass `All`
        // vacuously, so the `Count` test sends it to the add branch, which adds nothing.
        if (numbers.Count > 0 && numbers.All(selected.Contains))
        {
            for (int i = 0; i < selectedMapGroups.Count; i++)
                selectedMapGroups[i] = selectedMapGroups[i] with { Companies = [.. selectedMapGroups[i].Companies.Where(c => !numbers.Contains(c.Number))] };
            selectedMapGroups.RemoveAll(g => g.Companies.Count == 0);
        }
        else
        {
            // A partly selected cluster adds only its unselected companies, without duplicates, as
            // a new group. The 5,000 cap counts distinct companies: for example, 4,990 selected
            // plus 20 new throws.
            var add = companies.Where(c => !selected.Contains(c.Number)).DistinctBy(c => c.Number).ToList();
            if (selected.Count + add.Count > 5000) throw new ArgumentException("Select up to 5,000 companies for a combined list or round. Clear some clusters first.");
            if (add.Count > 0)
                selectedMapGroups.Add(new($"Map area {++clusterSelectionSequence} · {DateTime.Now:dd MMM HH:mm:ss}", [.. add.Select(c => c.Copy())]));
        }
        UpdateClusterSelection(); Draw();
        Tell(selectedMapGroups.Count == 0
            ? "No map clusters selected."
            : "Orange ✓ marks selected companies. Ctrl + click again to deselect. Click an orange oval to open the combined list, or use Add clusters to round.");
    }
    void ReconcileMapSelection(List<Company> rows)
    {
        if (selectedMapGroups.Count == 0) return;
        if (selectedMapProject != project.Id)
        {
            ClearMapSelection(false);
            Tell("Map cluster selection cleared for the newly opened research.");
            return;
        }
        var selected = SelectedMapNumbers();
        // `ToDictionary` throws if `rows` repeats a number ignoring case. Each kept company is
        // replaced by `Copy()` of its current row, so its fields follow the latest results.
        var current = rows.Where(c => selected.Contains(c.Number)).ToDictionary(c => c.Number, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < selectedMapGroups.Count; i++)
            selectedMapGroups[i] = selectedMapGroups[i] with { Companies = [.. selectedMapGroups[i].Companies.Where(c => current.ContainsKey(c.Number)).Select(c => current[c.Number].Copy())] };
        selectedMapGroups.RemoveAll(g => g.Companies.Count == 0);
        UpdateClusterSelection();
        // Example: 12 selected numbers with 9 still present in `rows` reports 3 removed.
        int removed = selected.Count - current.Count;
        if (removed > 0) Tell($"{removed:N0} companies removed from map selection because they left the current results. Saved leaflet rounds are unchanged.");
    }

    (bool All, bool Any) MapSelectionState(IReadOnlyList<Company> companies, HashSet<string> selected)
    {
        // Example: 3 of 5 selected gives `(false, true)`. An empty list gives `(false, false)`.
        int count = companies.Count(c => selected.Contains(c.Number));
        return (companies.Count > 0 && count == companies.Count, count > 0);
    }

    void ReviewMapSelection()
    {
        if (selectedMapGroups.Count == 0) throw new ArgumentException("Hold Ctrl and click the blue map clusters first.");
        // Ctrl-click only adds numbers that are not yet selected, so each number normally maps to
        // one group name, which the list uses to show each company's area.
        var areaByCompany = selectedMapGroups.SelectMany(g => g.Companies.Select(c => (c.Number, g.Name))).ToDictionary(x => x.Number, x => x.Name, StringComparer.OrdinalIgnoreCase);
        ShowClusterList([.. selectedMapGroups.SelectMany(g => g.Companies).Select(c => c.Copy())], areaByCompany);
    }
    void AddMapSelectionToRound()
    {
        if (selectedMapGroups.Count == 0) throw new ArgumentException("Hold Ctrl and click the blue map clusters first.");
        // Each group goes to the round as its own named route area rather than as one merged list.
        LeafletWindow().AddCompanyGroups([.. selectedMapGroups.Select(g => (g.Name, (IReadOnlyList<Company>)g.Companies))]);
    }
    /// <summary>
    /// Only one list email window exists at a time; closing it clears the field. The rows are the
    /// highlighted ones when "Selected companies only" is ticked, otherwise the whole list.
    /// </summary>
    void EmailCluster(Window owner, DataGrid grid, CheckBox selectedOnly, List<Company> snapshot, DateTimeOffset captured, string sourceDate)
    {
        // While a list email window is open, a new request just brings it forward and ignores the
        // new rows.
        if (companyEmail?.IsVisible == true) { companyEmail.Activate(); return; }
        List<Company> rows = selectedOnly.IsChecked == true ? grid.SelectedItems.Cast<Company>().ToList() : snapshot;
        companyEmail = new CompanyEmailWindow(owner, profile, new CompanyList(owner.Title, captured, sourceDate, rows));
        companyEmail.Closed += (_, _) => companyEmail = null;
        companyEmail.Show();
    }

    /// <summary>
    /// This is `async void`, so failures are caught here. The selection is reconciled first, and
    /// the old pins are dropped at once while new ones are being computed.
    /// </summary>
    async void PreparePins(List<Company> rows)
    {
        ReconcileMapSelection(rows);
        mapRows = rows;
        mapPoints = [];
        preparingPins = true;
        try
        {
            // Projection runs off the UI thread. Rows missing either coordinate get no pin.
            var points = await Task.Run(() => rows.Where(c => c.Latitude is not null && c.Longitude is not null)
                .Select(c => new MapPoint(c, World((double)c.Latitude!, (double)c.Longitude!))).ToArray());
            // If another call replaced `mapRows` during the await, this result is stale. It is
            // discarded, and the flag is left for the newer call to clear.
            if (!ReferenceEquals(mapRows, rows)) return;
            (mapPoints, preparingPins) = (points, false);
            Draw();
        }
        catch (Exception ex) { if (ReferenceEquals(mapRows, rows)) { preparingPins = false; Tell("Map positions need attention: " + ex.Message); } }
    }
    /// <summary>
    /// Web Mercator: longitude −180..180 maps to x 0..256, and latitude 0 maps to y 128, so (0, 0)
    /// gives (128, 128). Clamping to ±85° keeps `s` away from ±1, where the log would be infinite.
    /// </summary>
    static Point World(double lat, double lon)
    {
        var s = Math.Sin(Math.Clamp(lat, -85, 85) * Math.PI / 180);
        return new((lon + 180) / 360 * 256, (.5 - Math.Log((1 + s) / (1 - s)) / (4 * Math.PI)) * 256);
    }
    Point Pixel(double lat, double lon) => Pixel(World(lat, lon));
    Point Pixel(Point p)
    {
        // Each zoom level doubles the scale, and `centre` lands in the middle of the map. At zoom
        // 3 (scale 8), a point one world unit right of centre sits 8 px right of the middle.
        var scale = Math.Pow(2, zoom);
        return new((p.X - centre.X) * scale + map.ActualWidth / 2, (p.Y - centre.Y) * scale + map.ActualHeight / 2);
    }
    (double Lat, double Lon) Location(Point p)
    {
        // Reverses `Pixel`, then inverts Mercator with atan(sinh(π(1 − 2y/256))). For example, y
        // 128 gives latitude 0.
        var scale = Math.Pow(2, zoom);
        var wx = centre.X + (p.X - map.ActualWidth / 2) / scale;
        var wy = centre.Y + (p.Y - map.ActualHeight / 2) / scale;
        return (Math.Atan(Math.Sinh(Math.PI * (1 - 2 * wy / 256))) * 180 / Math.PI, wx / 256 * 360 - 180);
    }
    void Centre(double lat, double lon, int z)
    {
        // `settings?.Changed()` follows every view change here, as it does after zoom and pan.
        centre = World(lat, lon); zoom = z; Draw(); settings?.Changed();
    }
    void Zoom(int change, Point at)
    {
        // Wheel zoom is ignored during a drag. Otherwise it keeps the place under the cursor
        // fixed: the location under `at` is read before and after the zoom change, and `centre`
        // shifts by the world difference. At the 3 or 17 limit the zoom does not change, so the
        // shift is zero.
        if (gesture) return;
        var cursor = Location(at);
        zoom = Math.Clamp(zoom + change, 3, 17);
        var moved = Location(at);
        centre += World(cursor.Lat, cursor.Lon) - World(moved.Lat, moved.Lon);
        Draw(); settings?.Changed();
    }
    void SetupMap()
    {
        // The map must be focusable for the Escape handler to receive keys. A rolling-mode
        // Ctrl-click focuses it for that reason.
        map.Focusable = true;
        map.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape || selectedMapGroups.Count == 0) return;
            ClearMapSelection();
            e.Handled = true;
        };
        // Each timer stops itself before its work runs, which lets `Draw` and later schedules arm
        // it again.
        drawDelay.Tick += (_, _) => { drawDelay.Stop(); DrawNow(); };
        tileDelay.Tick += async (_, _) => { tileDelay.Stop(); await LoadTiles(); };
        map.SizeChanged += (_, _) => Draw();
        map.MouseWheel += (_, e) => { Zoom(e.Delta > 0 ? 1 : -1, e.GetPosition(map)); e.Handled = true; };
        map.MouseLeftButtonDown += (_, e) =>
        {
            if (busy || e.Handled) return;
            // A rolling-mode Ctrl-click starts no gesture; it only takes focus.
            if (App.Rolling && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { e.Handled = true; map.Focus(); return; }
            Safe(() =>
            {
                // `start` and `last` begin equal, which later marks "no pan yet". Capturing the
                // mouse keeps move and up events coming even outside the map.
                start = last = e.GetPosition(map); gesture = true; map.CaptureMouse();
                // The shape modes begin a draft whose two corners both sit at the press point,
                // with the radius from `Radius()`.
                if (drawMode.SelectedItem?.ToString() is "Circle" or "Rectangle" or "Square" or "Oval")
                {
                    var loc = Location(start.Value);
                    draft = new Area { Name = "Area " + (project.Search.Areas.Count + 1), Shape = drawMode.SelectedItem.ToString()!, Latitude = loc.Lat, Longitude = loc.Lon, Latitude2 = loc.Lat, Longitude2 = loc.Lon, RadiusMiles = Radius() };
                    Draw();
                }
            });
        };
        map.MouseMove += (_, e) =>
        {
            if (start is null || e.LeftButton != MouseButtonState.Pressed || !gesture) return;
            var now = e.GetPosition(map);
            if (resizeId is not null)
            {
                // A resize rebuilds `draft` from the saved area on every move, so the saved area
                // stays unchanged until button up.
                var original = project.Search.Areas.Single(a => a.Id == resizeId);
                draft = Files.Clone(original);
                var loc = Location(now);
                if (original.Shape == "Circle") draft.RadiusMiles = Math.Clamp(Geo.Miles(original.Latitude, original.Longitude, loc.Lat, loc.Lon), .01, 1000);
                else
                {
                    // A square gets equal pixel sides: d is the larger of |dx| and |dy|, with
                    // signs kept. For example, dx 30 and dy −10 put the corner at (+30, −30).
                    if (original.Shape == "Square") { var o = Pixel(original.Latitude, original.Longitude); var d = Math.Max(Math.Abs(now.X - o.X), Math.Abs(now.Y - o.Y)); now = new(o.X + Math.Sign(now.X - o.X) * d, o.Y + Math.Sign(now.Y - o.Y) * d); loc = Location(now); }
                    draft.Latitude2 = loc.Lat; draft.Longitude2 = loc.Lon;
                }
                Draw();
                return;
            }
            if (draft is not null)
            {
                if (draft.Shape == "Circle")
                {
                    // Moves under 4 px leave a clicked circle at the entered radius.
                    if ((now - start.Value).Length < 4) return;
                    var l = Location(now);
                    draft.RadiusMiles = Math.Clamp(Geo.Miles(draft.Latitude, draft.Longitude, l.Lat, l.Lon), .01, 1000);
                }
                else
                {
                    if (draft.Shape == "Square") { var d = Math.Max(Math.Abs(now.X - start.Value.X), Math.Abs(now.Y - start.Value.Y)); now = new(start.Value.X + Math.Sign(now.X - start.Value.X) * d, start.Value.Y + Math.Sign(now.Y - start.Value.Y) * d); }
                    var loc = Location(now);
                    draft.Latitude2 = loc.Lat; draft.Longitude2 = loc.Lon;
                }
                Draw();
                return;
            }
            if (drawMode.SelectedItem?.ToString() == "Pan")
            {
                // Panning waits until the first move exceeds 5 px, so small jitter still counts as
                // a tap. At zoom 10, a 1,024 px drag moves `centre` by one world unit.
                if (last == start && (now - start.Value).Length < 5) return;
                centre -= (now - last!.Value) / Math.Pow(2, zoom); last = now; Draw(); settings?.Changed();
            }
        };
        map.MouseLeftButtonUp += (_, e) =>
        {
            if (!gesture) return;
            Safe(() =>
            {
            var final = e.GetPosition(map);
            var origin = start;
            // A tap means no panning happened and the release is within 5 px of the press.
            var tap = last == start && start is not null && (final - start.Value).Length < 5;
            (gesture, last, start) = (false, null, null); map.ReleaseMouseCapture();
            if (draft is not null)
            {
                // Draft state is cleared before saving, so the gesture ends even if the save
                // fails.
                var next = draft; draft = null; var replacing = resizeId; resizeId = null;
                // A new rectangle, square or oval under 4 px is rejected. Circles and resizes are
                // always kept.
                if (replacing is null && next.Shape != "Circle" && (final - (origin ?? final)).Length < 4) { Draw(); Tell("Drag a visible rectangle, square or oval."); return; }
                // A resize replaces the area with the same Id, and a new shape is appended. The
                // list then selects the saved instance.
                Mutate(p => { if (replacing is not null) p.Search.Areas[p.Search.Areas.FindIndex(a => a.Id == replacing)] = next; else p.Search.Areas.Add(next); });
                areas.SelectedItem = project.Search.Areas.Single(r => r.Id == next.Id);
                Tell(next.Label + " added/updated. Find / refresh selects companies within ANY saved shape.");
            }
            else if (drawMode.SelectedItem?.ToString() == "Move selected" && areas.SelectedItem is Area moving)
            {
                var loc = Location(final);
                // A rectangle, square or oval keeps its size: the second corner moves with the
                // first.
                Mutate(p => { var a = p.Search.Areas.Single(r => r.Id == moving.Id); if (a.Shape != "Circle") { a.Latitude2 += loc.Lat - a.Latitude; a.Longitude2 += loc.Lon - a.Longitude; } a.Latitude = loc.Lat; a.Longitude = loc.Lon; });
            }
            else if (!App.Rolling && tap && drawMode.SelectedItem?.ToString() == "Pan")
                ResearchMapPoint(final);
            Draw();
            });
        };
        // Losing capture abandons the gesture and discards any unsaved draft or resize.
        map.LostMouseCapture += (_, _) => { if (gesture) { gesture = false; last = start = null; draft = null; resizeId = null; Draw(); } };
        var menu = new ContextMenu(); map.ContextMenu = menu; var clicked = new Point();
        // The click point is captured when the menu opens, because its commands run later with the
        // mouse elsewhere.
        map.ContextMenuOpening += (_, _) => clicked = Mouse.GetPosition(map);
        Context(menu, "Add circle here using entered radius", () =>
        {
            if (busy) return;
            var loc = Location(clicked);
            Safe(() => { Mutate(p => p.Search.Areas.Add(new Area { Name = "Area " + (p.Search.Areas.Count + 1), Latitude = loc.Lat, Longitude = loc.Lon, RadiusMiles = Radius() })); });
        });
        // Invariant culture keeps a dot decimal separator in any locale, with six decimals.
        Context(menu, "Copy coordinates", () => { var l = Location(clicked); Clipboard.SetText(FormattableString.Invariant($"{l.Lat:F6}, {l.Lon:F6}")); });
        Context(menu, "Fit all areas", FitAreas);
    }

    void FitAreas()
    {
        // Circles add four points at their radius (north, east, south, west), and other shapes add
        // both corners. The view centres on their bounding box.
        if (project.Search.Areas.Count == 0) return;
        List<Point> corners = [];
        foreach (var area in project.Search.Areas)
            if (area.Shape == "Circle")
                foreach (var bearing in new[] { 0, 90, 180, 270 })
                {
                    var edge = Destination(area.Latitude, area.Longitude, area.RadiusMiles, bearing);
                    corners.Add(World(edge.Lat, edge.Lon));
                }
            else
            {
                corners.Add(World(area.Latitude, area.Longitude));
                corners.Add(World(area.Latitude2, area.Longitude2));
            }
        var left = corners.Min(p => p.X); var right = corners.Max(p => p.X); var top = corners.Min(p => p.Y); var bottom = corners.Max(p => p.Y);
        centre = new((left + right) / 2, (top + bottom) / 2);
        // The zoom is the floor of log2 of the tighter ratio of usable size (side minus 90, at
        // least 100) to extent, clamped to 3..17. For example, a width of 1,090 over an extent of
        // 1 gives log2 1000 ≈ 9.97, so zoom 9. The .001 floor avoids dividing by zero for a single
        // point.
        zoom = Math.Clamp((int)Math.Floor(Math.Log2(Math.Min(Math.Max(100, map.ActualWidth - 90) / Math.Max(.001, right - left), Math.Max(100, map.ActualHeight - 90) / Math.Max(.001, bottom - top)))), 3, 17);
        Draw();
    }

    static (double Lat, double Lon) Destination(double lat, double lon, double miles, double bearing)
    {
        const double radians = Math.PI / 180;
        // Great-circle destination on a sphere of 3958.7613 miles. Distance becomes an angle in
        // radians, and bearing is measured in degrees clockwise from north.
        var fromLat = lat * radians; var fromLon = lon * radians; var heading = bearing * radians; var distance = miles / 3958.7613;
        var toLat = Math.Asin(Math.Sin(fromLat) * Math.Cos(distance) + Math.Cos(fromLat) * Math.Sin(distance) * Math.Cos(heading));
        return (toLat / radians, (fromLon + Math.Atan2(Math.Sin(heading) * Math.Sin(distance) * Math.Cos(fromLat), Math.Cos(distance) - Math.Sin(fromLat) * Math.Sin(toLat))) / radians);
    }
    void Draw()
    {
        // Only arms the timer. Further calls while it is pending, or during dispatcher shutdown,
        // do nothing.
        if (drawDelay.IsEnabled || Dispatcher.HasShutdownStarted) return;
        drawDelay.Start();
    }

}
