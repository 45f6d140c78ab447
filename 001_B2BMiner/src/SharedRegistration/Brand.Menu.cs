/*
 * Builds the registration menu item, red, bold and bordered while LicensingClient.Current returns
 * null or throws. Each click opens a modal RegistrationWindow and repaints it once the dialog
 * closes, so a lease stored there shows at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace SharedRegistration;
public static partial class Brand {
    /// <summary>The "Registration & trials" menu, red while no valid registration is cached.</summary>
    public static MenuItem Menu(Window owner) {
        var item = new MenuItem { Header = "Registration & trials" };
        // An unreadable cache counts as unregistered, so it still shows red.
        void Repaint() { bool attention; try { attention = LicensingClient.Current() is null; } catch { attention = true; } PaintRegistration(item, attention); }
        item.Click += (_, _) => { new RegistrationWindow(false) { Owner = owner }.ShowDialog(); Repaint(); };
        Repaint();
        return item;
    }
    public static void PaintRegistration(MenuItem item, bool attention) {
        if (attention) { item.Foreground = Brushes.Firebrick; item.BorderBrush = Brushes.Firebrick; item.BorderThickness = new Thickness(1); item.FontWeight = FontWeights.Bold; return; }
        // Clearing the values, rather than setting black, hands the look back to the menu's style.
        foreach (var property in new[] { Control.ForegroundProperty, Control.BorderBrushProperty, Control.BorderThicknessProperty, Control.FontWeightProperty }) item.ClearValue(property);
    }
}
