using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
namespace SharedDesktop;
/// <summary>The prompts, owned windows, buttons and close guard that both programs' windows share.</summary>
public static class ReviewInteraction {
    public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton buttons = MessageBoxButton.OK) =>
        owner is null ? MessageBox.Show(text, caption, buttons) : MessageBox.Show(owner, text, caption, buttons);
    public static Window Window(Window? owner, string title, double width, double height) =>
        new() { Owner = owner, Title = title, Width = width, Height = height, WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner };
    /// <summary>A failing action is reported in a prompt instead of ending the program.</summary>
    public static Button Button(string text, Action action) {
        var button = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(10, 6, 10, 6) };
        button.Click += (_, _) => { try { action(); } catch (Exception caught) { Show(System.Windows.Window.GetWindow(button), caught.Message, "Needs attention"); } };
        return button;
    }
    /// <summary>While work is busy, closing asks it to stop and keeps the window open; otherwise canLeave decides.</summary>
    public static void InstallClose(Window window, Func<bool> canLeave, Func<bool> busy, Action requestStop) =>
        window.Closing += (_, e) => { if (busy()) { e.Cancel = true; requestStop(); } else if (!canLeave()) e.Cancel = true; };
    /// <summary>Checks the owned window, button and close guard without showing a modal prompt, and writes the results to folder.</summary>
    public static IEnumerable<string> Verify(Window owner, string folder) {
        bool clicked = false, working = true, stopped = false;
        var window = Window(owner, "Prompt verification", 420, 200); var button = Button("Verify", () => clicked = true); window.Content = button;
        InstallClose(window, () => true, () => working, () => stopped = true);
        window.Show(); button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        window.Close(); bool kept = window.IsVisible; working = false; window.Close();
        if (!clicked || !stopped || !kept || window.IsVisible || !owner.IsEnabled) throw new InvalidOperationException("Review prompt verification failed.");
        string[] checks = ["PASS owned review window opens and closes without disabling its owner", "PASS review button runs its action", "PASS closing during work requests a stop and keeps the window open"];
        Directory.CreateDirectory(folder); File.WriteAllLines(Path.Combine(folder, "prompt-checks.txt"), checks);
        return checks;
    }
}
