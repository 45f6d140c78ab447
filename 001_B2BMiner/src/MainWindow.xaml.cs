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
using B2BMiner.Models;
using B2BMiner.Services;
using MimeKit;
using System.Text.Encodings.Web;

namespace B2BMiner;

public sealed partial class MainWindow : Window
{
    void DrawLeafletRoute()
    {
        if (leafletMap == null) return;
        var total = leafletMap.Steps.Sum(s => s.Geometry.Count);
        // Stride keeps the drawn points near 20,000 across all legs. For example, 45,000 points
        // gives a stride of 3, while 20,000 or fewer gives 1.
        var stride = Math.Max(1, (int)Math.Ceiling(total / 20000.0));
        foreach (var step in leafletMap.Steps.Skip(1))
        {
            var line = new System.Windows.Shapes.Polyline { Stroke = step.Mode == "Driving" ? System.Windows.Media.Brushes.DarkViolet : System.Windows.Media.Brushes.DarkOrange, StrokeThickness = 3, Opacity = 0.75, IsHitTestVisible = false };
            // Index 0 is always kept, but a leg's last point can be dropped.
            foreach (var p in step.Geometry.Where((_, i) => i % stride == 0))
                line.Points.Add(Pixel(p.Latitude, p.Longitude));
            map.Children.Add(line);
        }
        // Stops in mode Ready get no marker, and only the first 150 other stops are numbered.
        foreach (var step in leafletMap.Steps.Where(s => s.Mode != "Ready").Take(150))
        {
            var p = Pixel(step.Point.Latitude, step.Point.Longitude);
            var marker = new System.Windows.Controls.TextBlock { Text = step.Drop.ToString(), Foreground = System.Windows.Media.Brushes.White, Background = System.Windows.Media.Brushes.DarkViolet, Padding = new Thickness(3), FontWeight = FontWeights.Bold, IsHitTestVisible = false };
            Place(marker, p.X + 9, p.Y - 20);
        }
    }
}
