using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
namespace SharedDesktop;
/// <summary>The prompts, owned windows, buttons and close guard that both programs' windows share.</summary>
public static class ReviewInteraction {
    /// <summary>A modal prompt as an owned window titled caption, so checks can find it and press its "Yes", "No", "OK" or "Cancel" button.</summary>
    public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton buttons = MessageBoxButton.OK) {
        var answers = buttons switch { MessageBoxButton.OKCancel => new[] { MessageBoxResult.OK, MessageBoxResult.Cancel }, MessageBoxButton.YesNo => [MessageBoxResult.Yes, MessageBoxResult.No], MessageBoxButton.YesNoCancel => [MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel], _ => [MessageBoxResult.OK] };
        var result = answers.Contains(MessageBoxResult.Cancel) ? MessageBoxResult.Cancel : answers[^1];
        var window = Window(owner is { IsLoaded: true } ? owner : null, caption, 460, 220); window.SizeToContent = SizeToContent.Height; window.ResizeMode = ResizeMode.NoResize; window.ShowInTaskbar = window.Owner is null;
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var answer in answers) { var button = new Button { Content = answer.ToString(), MinWidth = 80, Margin = new Thickness(4), Padding = new Thickness(10, 4, 10, 4), IsDefault = answer == answers[0], IsCancel = answer == result }; button.Click += (_, _) => { result = answer; window.Close(); }; row.Children.Add(button); }
        var panel = new StackPanel { Margin = new Thickness(14) }; panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) }); panel.Children.Add(row);
        window.Content = panel; window.ShowDialog(); return result;
    }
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
