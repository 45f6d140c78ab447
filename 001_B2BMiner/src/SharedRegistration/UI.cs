/*
 * Small control factories for the registration form. Text and Scroll only build controls, while
 * Field and Check also append to the given panel, so the order of calls sets the order on screen.
 */
using System.Windows;
using System.Windows.Controls;
namespace SharedRegistration;
/// <summary>Form helpers for the registration dialog; Field and Check add their controls to the form.</summary>
public static class UI {
    public static ScrollViewer Scroll(UIElement content) => new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    public static TextBlock Text(string text, double size, bool bold) => new() { Text = text, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    /// <summary>
    /// Adds a caption TextBlock above the box. Only the box is returned, so its text can be read
    /// later.
    /// </summary>
    public static TextBox Field(Panel form, string caption, string value) {
        form.Children.Add(new TextBlock { Text = caption, Margin = new Thickness(0, 4, 0, 2) });
        var box = new TextBox { Text = value, MinHeight = 30, Margin = new Thickness(0, 0, 0, 8) }; form.Children.Add(box); return box;
    }
    public static Button Button(string caption, Action click) {
        var button = new Button { Content = caption, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 0, 8) };
        // A throwing action is shown in a message box through Brand.DescribeError and does not
        // escape the click handler.
        button.Click += (_, _) => { try { click(); } catch (Exception caught) { MessageBox.Show(Brand.DescribeError(caught), Brand.WindowTitle); } };
        return button;
    }
    public static CheckBox Check(Panel form, string caption, bool value) {
        var box = new CheckBox { Content = caption, IsChecked = value, Margin = new Thickness(0, 0, 0, 8) }; form.Children.Add(box); return box;
    }
}
