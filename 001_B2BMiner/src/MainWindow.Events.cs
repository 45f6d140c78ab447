/*
 * Event handlers and small helpers for the main window. Text, setting and selection handlers mark
 * the session unsaved. Timer ticks renew registration, write a recovery copy and refresh rolling
 * data. Keys map to help, save and undo, and closing the window stops the timers and background
 * work. Startup runs in a fixed order: apply the project, then either run verification or a demo
 * and stop, or offer recovery, open a file named after "--open", refresh rolling data, renew
 * registration and check for updates.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace B2BMiner;

public sealed partial class MainWindow : Window {
  void RenameOnKey(object sender, KeyEventArgs e) { if (e.Key == Key.F2) RenameArea(); }
  /// <summary>
  /// Applies the radius once keyboard focus leaves the field.
  /// </summary>
  /// <param name="sender">The field.</param>
  /// <param name="e">The focus event.</param>
  void ApplyOnBlur(object sender, KeyboardFocusChangedEventArgs e) => Safe(ApplyRadius);
  void ApplyOnTab(object sender, KeyEventArgs e) { if (e.Key == Key.Tab) Safe(ApplyRadius); }
  /// <summary>
  /// Changes made while loading is set are ignored, so the program filling fields itself does not
  /// mark the session unsaved.
  /// </summary>
  void CheckpointOnChange(object sender, TextChangedEventArgs e) {
    if (loading) return;
    dirty = true;
    ShowTitle();
  }
  void CheckpointSetting(object sender, EventArgs e) {
    if (loading) return;
    dirty = true;
    ShowTitle();
  }
  void CheckpointSelection(object sender, SelectionChangedEventArgs e) {
    if (loading) return;
    dirty = true;
    ShowTitle();
  }
  // Redraws whenever a selection is switched.
  void Redraw(object sender, SelectionChangedEventArgs e) { Draw(); settings?.Changed(); }
  /// <summary>
  /// Selector indices are exposed as doubles so they fit the same double getter and setter shape as
  /// zoom and centre.
  /// </summary>
  double IndexOf(Selector box) => box.SelectedIndex;
  /// <summary>
  /// The cast truncates toward zero, so 2.7 selects index 2.
  /// </summary>
  void SetIndex(Selector box, double value) { box.SelectedIndex = (int)value; }
  double ZoomLevel() => zoom;
  void SetZoomLevel(double value) { zoom = (int)value; }
  double CentreX() => centre.X;
  /// <summary>
  /// Point is a value type, so a new Point is built that keeps the current Y.
  /// </summary>
  void SetCentreX(double value) { centre = new Point(value, centre.Y); }
  double CentreY() => centre.Y;
  void SetCentreY(double value) { centre = new Point(centre.X, value); }
  void ShowSettings() => settings.Show(null);
  void DockTop(DockPanel root, UIElement element) {
    DockPanel.SetDock(element, Dock.Top);
    root.Children.Add(element);
  }
  /// <summary>
  /// Reads the raw GridLength value whatever its unit type, while the setter always writes a pixel
  /// width.
  /// </summary>
  double ListWidth(Grid layout) => layout.ColumnDefinitions[0].Width.Value;
  void SetListWidth(Grid layout, double value) { layout.ColumnDefinitions[0].Width = new GridLength(value); }
  void StepRadius(int step) => Safe(() => {
    // With a radius of 0.5 and a step of -1 the sum is -0.5, which is clamped up to 0.01.
    // Invariant culture keeps a dot as the decimal separator.
    radius.Text = Math.Clamp(Radius() + step, 0.01, 1000d).ToString("G", CultureInfo.InvariantCulture);
    ApplyRadius();
  });
  void MarkSelected(string tag) {
    // A hash set drops duplicate company numbers before roles are marked.
    var numbers = results.SelectedItems.Cast<Company>().Select(c => c.Number).ToHashSet();
    Mutate(p => p.MarkRoles(numbers, tag));
  }
  /// <summary>
  /// The age display updates on every tick, but renewal and the update check are skipped while
  /// busy.
  /// </summary>
  async void AgeTick(object sender, EventArgs e) {
    UpdateAge();
    if (busy) return;
    await RenewRegistration();
    if (!App.Rolling) await Run(CheckUpdates);
  }
  async void RecoveryTick(object sender, EventArgs e) => await SaveRecovery();
  /// <summary>
  /// Registration renewal and the collection check run on every tick. Only the refresh is skipped
  /// during busy work or a gesture.
  /// </summary>
  async void RollingTick(object sender, EventArgs e) {
    await RenewRollingRegistration();
    EnsureRollingCollection();
    if (busy || gesture) return;
    await Run(RefreshRolling);
  }
  void WindowClosed(object sender, EventArgs e) {
    clock.Stop();
    recovery.Stop();
    rollingClock.Stop();
    LeafletRoads.StopOwned();
    automation?.Dispose();
    tilesWork?.Cancel();
  }
  void Keys(object sender, KeyEventArgs e) {
    if (e.Key == Key.F1) { Guide(App.Rolling ? "ROLLING-HELP.txt" : "HELP.txt"); e.Handled = true; }
    // The save task is discarded, so the key handler returns without awaiting it.
    if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key == Key.S) {
      _ = Run(() => Save(false));
      e.Handled = true;
    }
    if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key == Key.Z
        && Keyboard.FocusedElement is not TextBox) {  // a text box keeps its own undo
      Undo();
      e.Handled = true;
    }
  }
  async Task Startup(string profile, bool verify) {
    try {
      ApplyProject();
      UpdateAge();
      if (verify) {
        if (App.Rolling) await VerifyRollingUi();
        else await VerifyUi();
        return;
      }
      // Demo mode loads example 0 and skips recovery, automation, opening and registration.
      if (Environment.GetCommandLineArgs().Contains("--demo")) {
        await Run(() => Example(0));
        return;
      }
      // Recovery is offered only when a recovery file exists in the profile and is applied only on
      // a Yes answer.
      if (File.Exists(Path.Combine(profile, "recovery.b2bsearch"))
          && SharedDesktop.ReviewInteraction.Show(this, "Recover the last unsaved research session?", "Recovery", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        await Run(() => Recover(profile));
      if (!App.Rolling) SetAutomation(File.Exists(Path.Combine(profile, "ai.enabled")));
      var args = Environment.GetCommandLineArgs();
      var openAt = Array.IndexOf(args, "--open");
      // A trailing "--open" with no following argument is ignored.
      if (openAt >= 0 && openAt + 1 < args.Length) {
        var file = args[openAt + 1];
        await Run(() => Open(profile, file));
      }
      if (App.Rolling) {
        EnsureRollingCollection();
        await Run(RefreshRolling);
      }
      await RenewRegistration();
      if (!App.Rolling) await Run(CheckUpdates);
    } catch (Exception caught) { Tell(caught.Message); }
  }
  async Task Recover(string profile) {
    project = await Task.Run(() =>
      Files.Read(Path.Combine(profile, "recovery.b2bsearch")));
    UseDataset(project);
    // Also resets the document to unsaved after reading the recovery file.
    dirty = true;  // the recovered search was never saved where the user chose
    ApplyProject();
  }
  async Task Open(string profile, string file) {
    project = await Task.Run(() => Files.Read(file));
    UseDataset(project);
    path = Path.GetFullPath(file);
    // Example projects are not added to the saved searches list.
    if (!project.ExampleIndex.HasValue) SavedSearches.Register(profile, path);
    dirty = false;
    ApplyProject();
    FitAreas();
  }
}
