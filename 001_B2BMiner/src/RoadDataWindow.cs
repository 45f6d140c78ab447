using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace B2BMiner;

public sealed class RoadDataWindow : Window
{
    readonly TextBlock information = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
    readonly ProgressBar progress = new() { Height = 8, Margin = new Thickness(8), Visibility = Visibility.Collapsed };
    readonly WrapPanel commands = new();
    CancellationTokenSource? work;
    public bool Ready { get; private set; }
    public RoadDataWindow(Window owner)
    {
        // WPF refuses an owner window that has never been shown.
        if (owner.IsVisible) Owner = owner;
        Title = "Rolling — UK road data setup"; Width = 730; Height = 480; MinWidth = 550; MinHeight = 380;
        var layout = new StackPanel { Margin = new Thickness(16) };
        Content = new ScrollViewer { Content = layout, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        layout.Children.Add(information);
        layout.Children.Add(new TextBlock { Text = "The separate UK road pack is about 4 GB. Copy its entire folder to a USB drive for another PC, then run Install UK roads.exe there. Or choose that folder below. Installation is for this Windows user and needs no administrator login or full delivery-planner application.\n\nOffline road routing is separate from map pictures and postcode lookup. Those can still need internet. Installed source data is dated; check actual entrances and parking.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) });
        layout.Children.Add(commands);
        commands.Children.Add(SharedDesktop.ReviewInteraction.Button("Install from road pack folder…", () => _ = Install()));
        commands.Children.Add(SharedDesktop.ReviewInteraction.Button("Check routing", () => _ = Check()));
        layout.Children.Add(SharedDesktop.ReviewInteraction.Button("Stop", () => work?.Cancel()));
        layout.Children.Add(progress);
        layout.Children.Add(status);
        Refresh();
        // Closing is refused while an operation runs. It requests cancellation instead, so the
        // engine and staging cleanup can finish.
        Closing += (_, e) => { if (work is not null) { e.Cancel = true; work.Cancel(); status.Text = "Stopping. Close after the operation finishes."; } };
    }
    void Refresh()
    {
        Ready = RoadDataPack.Available(out var text);
        information.Text = text;
    }
    async Task Run(Func<CancellationToken, Task> action)
    {
        // Only one operation runs at a time. Later clicks are ignored until it ends.
        if (work is not null) return;
        work = new CancellationTokenSource(); commands.IsEnabled = false; progress.Visibility = Visibility.Visible; progress.IsIndeterminate = true;
        try { await action(work.Token); }
        catch (OperationCanceledException) { status.Text = "Cancelled. Previously active road data was retained."; }
        catch (Exception ex) { status.Text = ex.Message; }
        finally { work.Dispose(); work = null; commands.IsEnabled = true; progress.Visibility = Visibility.Collapsed; Refresh(); }
    }
    async Task Install()
    {
        var choose = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the UK road pack folder containing roadpack.json" };
        if (choose.ShowDialog(this) != true) return;
        await Run(async token =>
        {
            var feedback = new Progress<RoadPackProgress>(p =>
            {
                // A total of zero marks a phase with no measurable progress.
                progress.IsIndeterminate = p.Total <= 0;
                if (p.Total > 0) progress.Value = 100.0 * p.Done / p.Total;
                status.Text = p.Total > 0 ? $"{p.Phase} · {100.0 * p.Done / p.Total:0}%" : p.Phase;
            });
            // The copy and hashing run off the UI thread. Progress was created on the UI thread,
            // so its callbacks return there.
            await Task.Run(() => RoadDataPack.Install(choose.FolderName, feedback, token));
            status.Text = "UK roads installed. Driving, walking and cycling checks passed. Choose Installed offline UK roads for the round.";
        });
    }
    async Task Check()
    {
        await Run(async token =>
        {
            status.Text = "Starting the installed road engine and checking all three travel modes…";
            using var roads = new LeafletRoads();
            await roads.Ensure(token);
            foreach (var mode in new[] { "Driving", "Walking", "Cycling" })
                await roads.Route(new LeafletPoint(53.38084, -1.47019), new LeafletPoint(53.38183, -1.47125), mode, token);
            status.Text = "Ready: driving, walking and cycling routes passed on this PC.";
        });
    }
}
