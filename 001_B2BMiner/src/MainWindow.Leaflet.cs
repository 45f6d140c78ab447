/*
 * Draws the current leaflet round on the map canvas as thinned route lines with numbered drop
 * labels. It also adds companies, from the results grid or from a map-cluster window, to a leaflet
 * round, split by route area when areas are known.
 */
using System.Net.Http;
using System.Net.Mail;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MimeKit;
using System.Text.Encodings.Web;

namespace B2BMiner;

public sealed partial class MainWindow : Window
{
    void DrawLeafletRoute()
    {
        if (leafletMap == null) return;
        var total = leafletMap.Steps.Sum(s => s.Geometry.Count);
        // Thins points so all lines together draw about 20,000 or fewer. For example, 45,000
        // points give ceil(2.25) = 3, so every third point is kept; 0 points give a stride of 1.
        var stride = Math.Max(1, (int)Math.Ceiling(total / 20000.0));
        // The first step draws no line.
        foreach (var step in leafletMap.Steps.Skip(1))
        {
            var line = new System.Windows.Shapes.Polyline { Stroke = step.Mode == "Driving" ? System.Windows.Media.Brushes.DarkViolet : System.Windows.Media.Brushes.DarkOrange, StrokeThickness = 3, Opacity = 0.75, IsHitTestVisible = false };
            // The index restarts for each step, so each line keeps its first point.
            foreach (var p in step.Geometry.Where((_, i) => i % stride == 0))
                line.Points.Add(Pixel(p.Latitude, p.Longitude));
            map.Children.Add(line);
        }
        // Only leaflet drops get a marker, showing the drop number, and only the first 150 of them.
        foreach (var step in leafletMap.Steps.Where(s => s.Drop > 0).Take(150))
        {
            var p = Pixel(step.Point.Latitude, step.Point.Longitude);
            var marker = new System.Windows.Controls.TextBlock { Text = step.Drop.ToString(), Foreground = System.Windows.Media.Brushes.White, Background = System.Windows.Media.Brushes.DarkViolet, Padding = new Thickness(3), FontWeight = FontWeights.Bold, IsHitTestVisible = false };
            Place(marker, p.X + 9, p.Y - 20);
        }
    }
    void RoadPack() => new RoadDataWindow(this).ShowDialog();
    void CreateLeafletRound() => LeafletWindow();
    /// <summary>
    /// Highlighted results take the project name as their round area.
    /// </summary>
    void AddHighlightedToLeafletRound() => AddToLeafletRound([.. results.SelectedItems.Cast<Company>()], project.Name);
    /// <summary>
    /// Ticking "Selected companies only" adds just the highlighted rows. Companies from several map
    /// clusters keep their cluster as the round area; a single cluster is named by its postcode.
    /// </summary>
    void AddClusterToRound(Window window, DataGrid grid, CheckBox selectedOnly, List<Company> snapshot, IReadOnlyDictionary<string, string>? routeAreas)
    {
        List<Company> rows = selectedOnly.IsChecked == true ? [.. grid.SelectedItems.Cast<Company>()] : snapshot;
        // With no areas or no rows, the round area is the first non-empty postcode, or "Map
        // cluster" if none.
        if (routeAreas is null || rows.Count == 0) AddToLeafletRound(rows, rows.Select(c => c.Postcode).FirstOrDefault(p => p.Length > 0) ?? "Map cluster");
        else LeafletWindow().AddCompanyGroups([.. rows.GroupBy(c => routeAreas[c.Number]).Select(g => (g.Key, (IReadOnlyList<Company>)[.. g]))]);
    }
}
