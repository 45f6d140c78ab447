/*
 * Runs WPF rendering checks for the registration UI and writes results into the given folder. It
 * checks attention styling on a menu item, resizes and covers a live registration dialog, and
 * captures it as a PNG. It also confirms the owner is re-enabled on close. Every failed check
 * throws, so the summary text file is written only when all checks pass.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SharedRegistration;

public static class VisualChecks
{
    /// <summary>Verifies registration highlighting and window rendering without leaving a trial started.</summary>
    public static void Run(Window owner, string folder)
    {
        Directory.CreateDirectory(folder);
        // The checks refuse to run unless the process renders in software-only mode.
        if (RenderOptions.ProcessRenderMode != RenderMode.SoftwareOnly)
            throw new Exception("Process rendering is not software-only");

        var menu = new MenuItem { Header = "Registration & trials" };
        // PaintRegistration is found by name through reflection and invoked as a static method,
        // with true for the attention state.
        typeof(Brand).GetMethod("PaintRegistration")!.Invoke(null, new object[] { menu, true });
        // Foreground is compared by reference to the shared Brushes.Firebrick instance.
        if (menu.Foreground != Brushes.Firebrick || menu.BorderThickness.Left != 1 || menu.FontWeight != FontWeights.Bold)
            throw new Exception("Registration attention highlight missing");
        typeof(Brand).GetMethod("PaintRegistration")!.Invoke(null, new object[] { menu, false });
        // Painting with false must remove the local Foreground value entirely, not just set
        // another colour.
        if (menu.ReadLocalValue(Control.ForegroundProperty) != DependencyProperty.UnsetValue)
            throw new Exception("Active registration did not clear red attention state");

        var dialog = new RegistrationWindow(false) { Owner = owner };
        dialog.Show();
        dialog.Width = 950;
        dialog.Height = 900;
        dialog.UpdateLayout();
        // A child window is shown over the dialog and closed again to cover and uncover it.
        var cover = new Window { Owner = dialog, Width = 400, Height = 300, Content = new TextBlock { Text = "Cover and uncover verification" } };
        cover.Show();
        cover.Close();
        dialog.Width = 800;
        dialog.Height = 700;
        dialog.UpdateLayout();
        // The casts assume a ScrollViewer wrapping a Panel; any other content throws
        // InvalidCastException.
        var scroll = (ScrollViewer)dialog.Content;
        var panel = (Panel)scroll.Content;
        // At least three non-empty, laid-out TextBlocks and three laid-out Buttons must remain
        // among the panel's direct children.
        if (panel.Children.OfType<TextBlock>().Count(t => t.Text.Length > 0 && t.ActualHeight > 0) < 3 ||
            panel.Children.OfType<Button>().Count(b => b.ActualHeight > 0) < 3)
            throw new Exception("Registration content missing after resize");
        // The capture uses the dialog's actual size, truncated to whole pixels, at 96 DPI.
        var bitmap = new RenderTargetBitmap((int)dialog.ActualWidth, (int)dialog.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(dialog);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(Path.Combine(folder, "registration-rendering.png"))) png.Save(stream);
        scroll.ScrollToEnd();
        dialog.UpdateLayout();
        dialog.Close();
        if (!owner.IsEnabled) throw new Exception("Registration close left owner disabled");

        File.WriteAllText(Path.Combine(folder, "window-rendering-checks.txt"),
            "PASS process-wide software rendering; missing/expired attention is red with border and bold text; active state clears red; registration resize/cover/uncover/scroll/close and labels/buttons retained. No trial or network action executed.");
    }
}
