using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
namespace SharedDesktop;
/// <summary>
/// The window's view preferences and workspaces. The current values are kept in
/// folder/desktop-preferences.json; a workspace is a WorkspaceState file with the program's
/// extension, and one may be chosen to open at every start.
/// </summary>
public sealed partial class DesktopSettings {
    readonly Window owner; readonly string product, folder, extension; readonly Action<string> report; readonly ViewPreference[] views;
    bool loading;
    public DesktopSettings(Window owner, string product, string folder, string extension, Action<string> report, params ViewPreference[] views) {
        this.owner = owner; this.product = product; this.folder = folder; this.extension = extension; this.report = report; this.views = views;
    }
    string PreferencesPath => Path.Combine(folder, "desktop-preferences.json");
    PreferenceState ReadPreferences() => File.Exists(PreferencesPath) ? JsonSerializer.Deserialize<PreferenceState>(File.ReadAllText(PreferencesPath)) ?? new() : new();
    static WorkspaceState ReadWorkspace(string path) => JsonSerializer.Deserialize<WorkspaceState>(File.ReadAllText(path)) ?? throw new InvalidDataException("The workspace file is empty.");
    WorkspaceState Capture() => new() { Product = product, Width = owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width, Height = owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height, Views = views.ToDictionary(v => v.Name, v => v.Read()) };
    void Apply(WorkspaceState state) {
        loading = true;
        try {
            if (state.Width >= owner.MinWidth && state.Height >= owner.MinHeight) { owner.Width = state.Width; owner.Height = state.Height; }
            // Each saved value is clamped to its preference's range, and rounded when it must be whole.
            foreach (var view in views) if (state.Views?.TryGetValue(view.Name, out double value) == true) {
                value = Math.Clamp(value, view.Minimum, view.Maximum); view.Apply(view.Whole ? Math.Round(value) : value);
            }
        } finally { loading = false; }
    }
    public void Changed() {
        if (loading) return;
        try { var preferences = ReadPreferences(); preferences.Workspace = Capture(); AtomicSave(PreferencesPath, preferences); }
        catch (Exception caught) { report("Desktop settings could not be saved: " + caught.Message); }
    }
    public void Load() {
        try {
            if (!File.Exists(PreferencesPath)) return;
            var preferences = ReadPreferences();
            Apply(preferences.StartupWorkspace.Length > 0 && File.Exists(preferences.StartupWorkspace) ? ReadWorkspace(preferences.StartupWorkspace) : preferences.Workspace);
        } catch (Exception caught) { report("Desktop settings could not be restored; defaults remain: " + caught.Message); }
    }
    public Button SettingsButton() {
        var button = ReviewInteraction.Button("Settings and workspaces…", () => Show(owner));
        button.Margin = new Thickness(4); button.Padding = new Thickness(10, 6, 10, 6); button.ToolTip = "Save or open a workspace of view settings, and choose the workspace used at start.";
        return button;
    }
    public void Show(Window? owner) {
        var window = ReviewInteraction.Window(owner ?? this.owner, product + " — settings and workspaces", 560, 300);
        var panel = new StackPanel { Margin = new Thickness(12) }; window.Content = panel;
        var startup = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) }; panel.Children.Add(startup);
        void ShowStartup() { string file = ReadPreferences().StartupWorkspace; startup.Text = "Startup workspace: " + (file.Length > 0 ? file : "the last used settings"); }
        string filter = product + " workspace|*" + extension;
        void Add(string text, Action action) { var button = ReviewInteraction.Button(text, action); button.Margin = new Thickness(0, 3, 0, 3); panel.Children.Add(button); }
        Add("Save workspace…", () => {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = filter, InitialDirectory = Directory.CreateDirectory(folder).FullName, FileName = "Workspace" + extension };
            if (dialog.ShowDialog(window) == true) { AtomicSave(dialog.FileName, Capture()); report("Workspace saved: " + dialog.FileName); }
        });
        Add("Open workspace…", () => {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter, InitialDirectory = Directory.CreateDirectory(folder).FullName };
            if (dialog.ShowDialog(window) != true) return;
            var state = ReadWorkspace(dialog.FileName);
            if (state.Product != product) throw new InvalidDataException("This workspace belongs to " + state.Product + ", not " + product + ".");
            Apply(state); Changed(); report("Workspace opened: " + dialog.FileName);
        });
        Add("Use a workspace at every start…", () => {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter, InitialDirectory = Directory.CreateDirectory(folder).FullName };
            if (dialog.ShowDialog(window) != true) return;
            var preferences = ReadPreferences(); preferences.StartupWorkspace = dialog.FileName; AtomicSave(PreferencesPath, preferences); ShowStartup();
        });
        Add("Start with the last used settings", () => { var preferences = ReadPreferences(); preferences.StartupWorkspace = ""; AtomicSave(PreferencesPath, preferences); ShowStartup(); });
        Add("Close", window.Close);
        ShowStartup(); window.ShowDialog();
    }
    /// <summary>Saves the current view as a workspace in the profile, reads it back and applies it; any difference throws.</summary>
    public void Verify(string profile) {
        string file = Path.Combine(profile, "desktop-settings-check" + extension);
        var before = Capture(); AtomicSave(file, before);
        var read = ReadWorkspace(file); Apply(read);
        if (read.Product != product || views.Any(v => read.Views.GetValueOrDefault(v.Name, double.NaN) != before.Views[v.Name] || v.Read() != before.Views[v.Name]))
            throw new InvalidOperationException("Desktop settings did not survive a workspace round trip.");
    }
}
