/*
 * Draws the map canvas and runs the rolling-data feed for the main window. DrawNow rebuilds the
 * whole canvas on each call: tile images or a grid, search areas, clustered company pins,
 * attribution and a centre readout. LoadTiles then fills the tile images in the background, and
 * the shared generation counter lets a newer draw make an older load stop. SaveRecovery stages a
 * snapshot and publishes it only if no edit happened while it was written. The rolling members
 * pause or start collection through a marker file, throttle registration checks, sync and reload
 * results, and trim rows that fall outside the window; VerifyRollingUi runs these end to end and
 * exits the app.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace B2BMiner;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// World coordinates run 0–256 at zoom 0, and one pixel at a given zoom is one world unit times
    /// 2^zoom. left and top are the pixel offsets of the viewport's top-left corner. For example,
    /// zoom 3, centre (128,128) and an 800-pixel width give scale 8 and left = 1024 − 400 = 624, so
    /// columns 2 to 5 are drawn.
    /// </summary>
    private void DrawNow()
    {
        // Stops a pending delayed draw so the same frame is not rebuilt twice.
        drawDelay.Stop();
        // A canvas that has not been laid out has no size, so nothing is drawn yet.
        if (map.ActualWidth < 1.0)
        {
            return;
        }
        // This compares list references, so pins are prepared again only when a new Rows list has
        // been assigned.
        if (mapRows != project.Data.Rows)
        {
            PreparePins(project.Data.Rows);
        }
        centre = new Point(Math.Clamp(centre.X, 0.0, 256.0), Math.Clamp(centre.Y, 0.0, 256.0));
        // Cancels the previous tile load and bumps generation. A LoadTiles still awaiting a tile
        // sees the new number and stops before writing into images that have just been removed.
        tilesWork?.Cancel();
        tileDelay.Stop();
        generation++;
        map.Children.Clear();
        tileSlots = new List<(Image, int, int, int)>();
        int tiles = 1 << zoom;
        double scale = Math.Pow(2.0, zoom);
        double left = centre.X * scale - map.ActualWidth / 2.0;
        double top = centre.Y * scale - map.ActualHeight / 2.0;
        // Index 0 and 1 use tile backgrounds; LoadTiles asks the cache for the index-1 source.
        // Index 2 draws a plain grid instead.
        if (background.SelectedIndex < 2)
        {
            for (int row = Math.Max(0, (int)Math.Floor(top / 256.0)); row <= Math.Min(tiles - 1, (int)((top + map.ActualHeight) / 256.0)); row++)
            {
                for (int column = Math.Max(0, (int)Math.Floor(left / 256.0)); column <= Math.Min(tiles - 1, (int)((left + map.ActualWidth) / 256.0)); column++)
                {
                    // At most 48 tiles are made. The loop uses continue rather than break, so any
                    // tiles beyond the cap simply stay blank.
                    if (tileSlots.Count >= 48)
                    {
                        continue;
                    }
                    Image tile = new Image
                    {
                        Width = 256.0,
                        Height = 256.0,
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(tile, column * 256 - left);
                    Canvas.SetTop(tile, row * 256 - top);
                    map.Children.Add(tile);
                    // Records the zoom, column and row of each image so LoadTiles can fetch the
                    // matching tile later.
                    tileSlots.Add((tile, zoom, column, row));
                }
            }
            tileDelay.Start();
        }
        else
        {
            // Grid lines every 100 pixels are fixed to the viewport and do not move with the map.
            for (int j = 0; j < map.ActualWidth; j += 100)
            {
                Line line = new Line
                {
                    X1 = j,
                    X2 = j,
                    Y1 = 0.0,
                    Y2 = map.ActualHeight,
                    Stroke = Brushes.LightGray,
                    IsHitTestVisible = false
                };
                map.Children.Add(line);
            }
            for (int k = 0; k < map.ActualHeight; k += 100)
            {
                Line line = new Line
                {
                    X1 = 0.0,
                    X2 = map.ActualWidth,
                    Y1 = k,
                    Y2 = k,
                    Stroke = Brushes.LightGray,
                    IsHitTestVisible = false
                };
                map.Children.Add(line);
            }
        }
        foreach (Area area in project.Search.Areas)
        {
            // While a draft exists, the stored area being resized is skipped because the draft is
            // drawn in its place.
            if (draft == null || !(area.Id == resizeId))
            {
                Area selectedArea = areas.SelectedItem as Area;
                DrawArea(area, selectedArea != null && selectedArea.Id == area.Id);
            }
        }
        if (draft != null)
        {
            DrawArea(draft, selected: true);
        }
        DrawLeafletRoute();
        // Pins whose projection gives NaN are dropped, and so are pins more than 2 pixels outside
        // the viewport.
        List<(Company Company, Point Position)> visible = mapPoints
            .Select(p => (Company: p.Company, Position: Pixel(p.World)))
            .Where(x => !double.IsNaN(x.Position.X) && x.Position.Y >= -2.0 && x.Position.Y <= map.ActualHeight + 2.0 && x.Position.X >= -2.0 && x.Position.X <= map.ActualWidth + 2.0)
            .ToList();
        HashSet<string> selectedNumbers = SelectedMapNumbers();
        // Pins are clustered by 45-pixel screen cells; a pin at (100, 50) falls in cell (2, 1).
        // Two pins a few pixels apart on either side of a cell edge stay separate.
        foreach (IGrouping<(int, int), (Company Company, Point Position)> cell in from x in visible
            group x by ((int)(x.Position.X / 45.0), (int)(x.Position.Y / 45.0)))
        {
            List<(Company Company, Point Position)> group = cell.ToList();
            if (group.Count > 1)
            {
                List<Company> companies = group.Select(x => x.Company).ToList();
                (bool whole, bool any) tuple = MapSelectionState(companies, selectedNumbers);
                bool whole = tuple.whole;
                // A fully selected cluster gets a wider oval to make room for the check-mark
                // prefix.
                double width = whole ? 48 : 38;
                Border border = new Border
                {
                    Width = width,
                    Height = 28.0,
                    CornerRadius = new CornerRadius(12.0),
                    Background = (whole ? Brushes.DarkOrange : Brushes.Navy),
                    BorderBrush = (tuple.any ? Brushes.Gold : Brushes.White),
                    BorderThickness = new Thickness(tuple.any ? 3 : 1),
                    Child = new TextBlock
                    {
                        Text = (whole ? "✓ " : "") + ClusterCount(group.Count),
                        FontSize = 11.0,
                        Foreground = (whole ? Brushes.Black : Brushes.White),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    Cursor = Cursors.Hand,
                    Tag = companies,
                    ToolTip = $"{group.Count} companies. " + (whole ? "Selected ✓. Ctrl + click to deselect." : (tuple.any ? "Some selected. Ctrl + click to select the rest." : "Ctrl + click to select several clusters; click a selected oval without Ctrl to open the combined list."))
                };
                AutomationProperties.SetName(border, (whole ? "Selected cluster: " : "Company cluster: ") + group.Count + " companies");
                // The oval sits at the mean screen position of its members, offset by half its
                // width and half of its 28-pixel height.
                Point point = new Point(group.Average(x => x.Position.X), group.Average(x => x.Position.Y));
                Place(border, point.X - width / 2.0, point.Y - 14.0);
                border.MouseLeftButtonDown += (_, e) => MapClusterClick(companies, e);
            }
            else
            {
                Company company = group[0].Company;
                // Shape rules depend on pinMode. In mode 0, a status containing "Strike" gives a
                // diamond and any other non-Active status gives a square. In mode 1, an address
                // count of 10 or more gives a diamond and there are no squares. Mode 2 replaces
                // both rules with research roles.
                bool diamond = pinMode.SelectedIndex == 1 ? (company.AddressCount >= 10) : company.Status.Contains("Strike", StringComparison.OrdinalIgnoreCase);
                bool square = pinMode.SelectedIndex == 0 && company.Status != "Active" && !diamond;
                if (pinMode.SelectedIndex == 2)
                {
                    diamond = company.ResearchRole == "Competitor";
                    square = company.ResearchRole == "Supplier";
                }
                Shape shape = (diamond ? new Polygon
                {
                    Points = new PointCollection
                    {
                        new Point(8.0, 0.0),
                        new Point(16.0, 8.0),
                        new Point(8.0, 16.0),
                        new Point(0.0, 8.0)
                    }
                } : ((!square) ? new Ellipse() : new Rectangle()));
                shape.Width = (shape.Height = 16.0);
                shape.Fill = ((pinMode.SelectedIndex == 2 && company.ResearchRole == "Professional services") ? Brushes.RoyalBlue : (diamond ? Brushes.DarkOrange : (square ? Brushes.MediumPurple : Brushes.Teal)));
                // Reference equality with the results list selection marks the company picked
                // there with a thick black outline.
                shape.Stroke = ((results.SelectedItem == company) ? Brushes.Black : Brushes.White);
                shape.StrokeThickness = ((results.SelectedItem == company) ? 3.0 : 1.5);
                shape.Cursor = Cursors.Hand;
                shape.ToolTip = $"{company.Name} · {company.Number}\n{company.Status} · {company.ResearchRole}\n{company.AddressCount} companies at address\n{company.PositionSource}";
                Place(shape, group[0].Position.X - 8.0, group[0].Position.Y - 8.0);
                // Map selection is applied after the base style, so it overrides the fill and
                // outline of every pin mode.
                if (selectedNumbers.Contains(company.Number))
                {
                    shape.Fill = Brushes.DarkOrange;
                    shape.Stroke = Brushes.Black;
                    shape.StrokeThickness = 3.0;
                    shape.ToolTip = (shape.ToolTip?.ToString()) + "\nSelected ✓. Ctrl + click to deselect.";
                }
                shape.MouseLeftButtonDown += (_, e) => MapPinClick(company, e);
            }
        }
        TextBlock textBlock = new TextBlock
        {
            Text = (background.SelectedIndex switch
            {
                2 => "Local coordinate grid · no basemap",
                1 => "© OpenStreetMap contributors · SRTM · © OpenTopoMap (CC-BY-SA)",
                _ => "© OpenStreetMap contributors / ODbL",
            }),
            Background = Brushes.White,
            FontSize = 11.0,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(textBlock, 5.0);
        Canvas.SetBottom(textBlock, 4.0);
        map.Children.Add(textBlock);
        TextBlock positionText = new TextBlock();
        // Converts the viewport centre back to coordinates and shows both parts to four decimals.
        positionText.Text = $"{Location(new Point(map.ActualWidth / 2.0, map.ActualHeight / 2.0)).Item1:F4}, {Location(new Point(map.ActualWidth / 2.0, map.ActualHeight / 2.0)).Item2:F4} · zoom {zoom}";
        positionText.Background = Brushes.White;
        positionText.FontSize = 11.0;
        positionText.IsHitTestVisible = false;
        Canvas.SetRight(positionText, 5.0);
        Canvas.SetTop(positionText, 5.0);
        map.Children.Add(positionText);
        mapInfo.Text = $"{visible.Count:N0} retained companies in view · teal ● active / amber ◆ strike-off / plum ■ other" + ((pinMode.SelectedIndex == 1) ? " · address mode: amber ◆ count ≥10" : "") + " · Registered-office pins; postcode centres are approximate. Radius is straight-line miles.";
        // In research-role mode this legend replaces the status legend above.
        if (pinMode.SelectedIndex == 2)
        {
            mapInfo.Text = $"Research roles: teal ● customer/unclassified · amber ◆ competitor · plum ■ supplier · blue ● professional services. {visible.Count} retained companies in view; registered-office postcode centres.";
        }
        // While pins are still being prepared, this message replaces either legend.
        if (preparingPins)
        {
            mapInfo.Text = $"Preparing map positions for {project.Data.Rows.Count:N0} retained companies…";
        }
    }

    /// <summary>
    /// Compacts counts for cluster labels: 999 stays "999", 1234 becomes "1.2k" and 12400 becomes
    /// "12k". At 9960, "0.#" rounds 9.96 up, which gives "10k".
    /// </summary>
    private static string ClusterCount(int count)
    {
        if (count >= 1000)
        {
            if (count >= 10000)
            {
                return (count / 1000.0).ToString("0", CultureInfo.InvariantCulture) + "k";
            }
            return (count / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "k";
        }
        return count.ToString();
    }

    /// <summary>
    /// Positions an element on the map canvas and adds it, so the element must not already be a
    /// child there.
    /// </summary>
    private void Place(UIElement e, double x, double y)
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        map.Children.Add(e);
    }

    /// <summary>
    /// A circle is traced as 91 points, at bearings 0 to 360 in steps of 4, so the ring closes on
    /// itself. An oval is an axis-aligned ellipse inside the box between the two corners, computed
    /// in degrees rather than miles. Any other shape is the rectangle between the two corners.
    /// </summary>
    private void DrawArea(Area a, bool selected)
    {
        PointCollection pointCollection = new PointCollection();
        if (a.Shape == "Circle")
        {
            for (int i = 0; i <= 360; i += 4)
            {
                (double, double) tuple = Destination(a.Latitude, a.Longitude, a.RadiusMiles, i);
                pointCollection.Add(Pixel(tuple.Item1, tuple.Item2));
            }
        }
        else if (a.Shape == "Oval")
        {
            double midLat = (a.Latitude + a.Latitude2) / 2.0;
            double midLon = (a.Longitude + a.Longitude2) / 2.0;
            for (int j = 0; j <= 360; j += 4)
            {
                pointCollection.Add(Pixel(midLat + (a.Latitude2 - a.Latitude) / 2.0 * Math.Sin(j * Math.PI / 180.0), midLon + (a.Longitude2 - a.Longitude) / 2.0 * Math.Cos(j * Math.PI / 180.0)));
            }
        }
        else
        {
            pointCollection.Add(Pixel(a.Latitude, a.Longitude));
            pointCollection.Add(Pixel(a.Latitude, a.Longitude2));
            pointCollection.Add(Pixel(a.Latitude2, a.Longitude2));
            pointCollection.Add(Pixel(a.Latitude2, a.Longitude));
        }
        map.Children.Add(new Polygon
        {
            Points = pointCollection,
            Stroke = (selected ? Brushes.DarkOrange : Brushes.Teal),
            StrokeThickness = (selected ? 3 : 2),
            Fill = new SolidColorBrush(Color.FromArgb(30, 0, 140, 130)),
            IsHitTestVisible = false
        });
        Point point = Pixel(a.Latitude, a.Longitude);
        TextBlock textBlock = new TextBlock
        {
            Text = a.Label,
            Background = Brushes.White,
            Foreground = Brushes.DarkSlateGray,
            FontSize = 11.0,
            IsHitTestVisible = false
        };
        Place(textBlock, point.X + 5.0, point.Y + 5.0);
        // The resize handle appears only on the selected area, and never while a draft is being
        // edited.
        if (!selected || draft != null)
        {
            return;
        }
        Point handle;
        // A circle's handle sits on its east edge at bearing 90. Other shapes put it on the second
        // corner.
        if (a.Shape == "Circle")
        {
            (double, double) edge = Destination(a.Latitude, a.Longitude, a.RadiusMiles, 90.0);
            handle = Pixel(edge.Item1, edge.Item2);
        }
        else
        {
            handle = Pixel(a.Latitude2, a.Longitude2);
        }
        Rectangle rectangle = new Rectangle
        {
            Width = 12.0,
            Height = 12.0,
            Fill = Brushes.White,
            Stroke = Brushes.DarkOrange,
            StrokeThickness = 2.0,
            Cursor = Cursors.SizeNWSE,
            ToolTip = "Drag to resize this area. One Undo step."
        };
        Place(rectangle, handle.X - 6.0, handle.Y - 6.0);
        rectangle.MouseLeftButtonDown += delegate (object _, MouseButtonEventArgs e)
        {
            if (!busy)
            {
                // Marking the event handled stops it bubbling to the map canvas that contains the
                // handle. Capturing the mouse on the map sends later mouse events to the map for
                // the whole gesture.
                e.Handled = true;
                resizeId = a.Id;
                start = (last = e.GetPosition(map));
                gesture = true;
                map.CaptureMouse();
            }
        };
    }

    private async Task LoadTiles()
    {
        // The generation is captured at the start, and the loop stops as soon as a newer DrawNow
        // changes it.
        int tileGeneration = generation;
        // DrawNow cancels this token source through tilesWork, so it replaces the previous one.
        tilesWork = new CancellationTokenSource();
        CancellationToken token = tilesWork.Token;
        int loaded = 0;
        if (tileCache == null)
        {
            tileCache = new TileCache(Path.Combine(profile, "MapCache"));
        }
        try
        {
            // Iterates over a copy of the slot list because DrawNow may assign a new list during
            // an await. Tiles are fetched one at a time, in row-major order.
            foreach (var slot in tileSlots.ToArray())
            {
                token.ThrowIfCancellationRequested();
                byte[] data = await tileCache.Get(background.SelectedIndex == 1, slot.Item2, slot.Item3, slot.Item4, token);
                if (tileGeneration != generation)
                {
                    break;
                }
                BitmapImage bitmapImage = new BitmapImage();
                using (MemoryStream stream = new MemoryStream(data))
                {
                    bitmapImage.BeginInit();
                    // OnLoad decodes the bitmap before the stream is disposed, and Freeze makes
                    // the bitmap read-only.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.StreamSource = stream;
                    bitmapImage.EndInit();
                    bitmapImage.Freeze();
                    slot.Item1.Source = bitmapImage;
                    loaded++;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors are reported only for the current draw, together with the count of tiles that
            // had already loaded. A cancellation ends the load silently.
            if (tileGeneration == generation)
            {
                mapInfo.Text = mapInfo.Text + $" · Background unavailable after {loaded} tiles: " + ex.Message;
            }
        }
    }

    private async Task SaveRecovery()
    {
        // recoverySaving stops saves from overlapping. closeAllowed stops any save once shutdown
        // has been allowed.
        if (!dirty || busy || recoverySaving || closeAllowed)
        {
            return;
        }
        recoverySaving = true;
        // Each save writes to its own uniquely named pending file, so a half-written file never
        // replaces the recovery file.
        string stage = Path.Combine(profile, "recovery-" + Guid.NewGuid().ToString("N") + ".pending");
        try
        {
            Capture();
            Project snapshot = project.CopyForEdit();
            int revision = project.Revision;
            await WriteSearch(stage, snapshot);
            // The revision is checked again after the await. If an edit landed during the write,
            // the snapshot is out of date and is not published.
            if (dirty && !closeAllowed && revision == project.Revision)
            {
                File.Move(stage, Path.Combine(profile, "recovery.b2bsearch"), overwrite: true);
            }
        }
        catch (Exception ex)
        {
            Tell("Recovery save failed: " + ex.Message);
        }
        finally
        {
            recoverySaving = false;
            // Removes the pending file when the move did not happen because of an error, a later
            // edit or shutdown.
            if (File.Exists(stage))
            {
                File.Delete(stage);
            }
        }
    }

    /// <summary>
    /// True only in rolling mode, and only while db is the same object as realDb.
    /// </summary>
    private bool RollingData
    {
        get
        {
            if (App.Rolling)
            {
                return db == realDb;
            }
            return false;
        }
    }

    private string AddressScope => RollingData ? "the observed rolling window" : "the full snapshot";

    /// <summary>
    /// Pausing is stored as the existence of a marker file in the profile, so it lasts across
    /// sessions.
    /// </summary>
    private bool RollingPaused => File.Exists(Path.Combine(profile, "rolling-auto.paused"));

    /// <summary>
    /// In rolling mode a new project starts with its status filter set to "Any".
    /// </summary>
    private Project EmptyProject()
    {
        if (!App.Rolling)
        {
            return new Project();
        }
        return new Project
        {
            Search = new SearchSpec
            {
                Status = "Any"
            }
        };
    }

    private void ToggleRollingCollection()
    {
        string path = Path.Combine(profile, "rolling-auto.paused");
        if (RollingPaused)
        {
            File.Delete(path);
        }
        else
        {
            // The file is written empty because only its existence matters.
            File.WriteAllText(path, "");
        }
        UpdateAge();
        if (!RollingPaused)
        {
            // Resuming starts collection without awaiting it; EnsureRollingCollection catches its
            // own errors and stores them as a notice.
            _ = EnsureRollingCollection();
        }
    }

    private async Task EnsureRollingCollection()
    {
        // startingCollector blocks a second start while one is still in progress.
        if (startingCollector || RollingPaused || !RollingAccess.HasDevelopment())
        {
            return;
        }
        startingCollector = true;
        try
        {
            if (rollingSource == null)
            {
                rollingSource = RollingSource.Load();
            }
            // The notice holds either the collector's result text or the exception message, and
            // UpdateAge runs in both cases.
            rollingCollectorNotice = await rollingSource.EnsureCollection(profile);
        }
        catch (Exception ex)
        {
            rollingCollectorNotice = ex.Message;
        }
        finally
        {
            startingCollector = false;
            UpdateAge();
        }
    }

    private async Task RenewRollingRegistration()
    {
        // Registration is checked only once nextRegistrationCheck has passed.
        if (!(DateTimeOffset.UtcNow < nextRegistrationCheck))
        {
            // The next check is pushed 5 minutes ahead before awaiting, so calls made during the
            // await are skipped and a check that fails is retried after 5 minutes. Once access is
            // confirmed, the wait is 15 minutes.
            nextRegistrationCheck = DateTimeOffset.UtcNow.AddMinutes(5.0);
            await RenewRegistration();
            if (RollingAccess.HasDevelopment())
            {
                nextRegistrationCheck = DateTimeOffset.UtcNow.AddMinutes(15.0);
            }
        }
    }

    private async Task RefreshRolling()
    {
        if (!RollingAccess.HasDevelopment())
        {
            rollingStatus = "Developer registration needs an online check. Open Developer registration to refresh your access.";
            UpdateAge();
            return;
        }
        // The date is read once so the sync and the window checks use the same day.
        DateOnly today = RollingSource.Today;
        try
        {
            if (rollingSource == null)
            {
                rollingSource = RollingSource.Load();
            }
            RollingUpdate update = await Task.Run(() => rollingSource.Sync(realDb, today, work.Token));
            rollingStatus = update.Status;
            // Results are reloaded only for rolling data, and never over a pending draft or during
            // a drag. A reload also needs either no snapshot yet, or results not already flagged
            // for refresh together with a new feed revision.
            if (RollingData && !PendingDraft && !gesture && (project.Data.Snapshot.Length == 0 || (!project.ResultsNeedRefresh && update.Revision != rollingRevision)))
            {
                // The refresh fills a copy, which is swapped in only when complete, so a cancelled
                // or failed refresh leaves the current project unchanged.
                Project next = project.CopyForEdit();
                int limit = Limit;
                await Task.Run(() => realDb.Refresh(next, limit, work.Token));
                project = next;
                rollingRevision = update.Revision;
                ApplyProject();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown to the caller; any other failure only becomes the status
            // text.
            throw;
        }
        catch (Exception ex)
        {
            rollingStatus = "Rolling feed unavailable. Last locally observed records within the current window are available if previously loaded. " + ex.Message;
        }
        finally
        {
            // Even after a failure, rows that have aged out of the window are trimmed and the list
            // and map are redrawn.
            if (ScopeRetainedRows())
            {
                results.ItemsSource = project.Data.Rows;
                counts.Text = $"{project.Data.Rows.Count:N0} retained in-window rows · Find / refresh for current totals";
                Draw();
            }
            UpdateAge();
        }
    }

    private bool RollingResultsStale
    {
        get
        {
            if (RollingData)
            {
                if (!project.Data.Rolling)
                {
                    return true;
                }
                // Rolling results are stale once their snapshot is no longer today's date in the
                // feed's date format.
                return project.Data.Snapshot != RollingSource.Iso(RollingSource.Today);
            }
            return false;
        }
    }

    /// <summary>
    /// Removes companies incorporated outside today's window from both the rows and the pending
    /// changes. It returns true only when rows were removed, and it resets Total to the number
    /// kept.
    /// </summary>
    private bool ScopeRetainedRows()
    {
        if (!RollingData)
        {
            return false;
        }
        DateOnly today = RollingSource.Today;
        List<Company> rows = project.Data.Rows;
        bool outside = rows.Any((Company c) => !RollingSource.InWindow(c.Incorporated, today));
        if (outside)
        {
            project.Data = project.Data.WithRows(rows.Where((Company c) => RollingSource.InWindow(c.Incorporated, today)).ToList());
            project.Data.Total = project.Data.Rows.Count;
        }
        if (project.Changes.Any((Company c) => !RollingSource.InWindow(c.Incorporated, today)))
        {
            project.Changes = project.Changes.Where((Company c) => RollingSource.InWindow(c.Incorporated, today)).ToList();
        }
        return outside;
    }

    private async Task VerifyRollingUi()
    {
        try
        {
            // The grid background keeps tile downloads out of the check.
            background.SelectedIndex = 2;
            await Run(RefreshRolling);
            if (!project.Data.Rolling || project.Data.Total == 0L || results.ItemsSource != project.Data.Rows || !dataAge.Text.Contains("ages 0–30") || status.SelectedItem?.ToString() != "Any")
            {
                throw new InvalidOperationException("The rolling intake did not populate the default desktop list.");
            }
            int revision = project.Revision;
            // Simulates an unsaved edit; the second refresh must leave both the text and the
            // revision untouched.
            words.Text = "pending search";
            await Run(RefreshRolling);
            if (words.Text != "pending search" || project.Revision != revision)
            {
                throw new InvalidOperationException("Background refresh replaced a pending edit.");
            }
            Files.Write(Path.Combine(profile, "rolling-ui.json"), new
            {
                project.Data.Total,
                retained = project.Data.Rows.Count,
                status = dataAge.Text,
                draftPreserved = true
            });
            // closeAllowed is set before shutdown so recovery saving stops. Exit code 0 means the
            // check passed and 1 means it failed, with the error written to a JSON file.
            closeAllowed = true;
            Application.Current.Shutdown(0);
        }
        catch (Exception ex)
        {
            Files.Write(Path.Combine(profile, "rolling-ui-failed.json"), new
            {
                error = ex.ToString()
            });
            closeAllowed = true;
            Application.Current.Shutdown(1);
        }
    }
}
