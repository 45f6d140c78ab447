/*
 * Keeps a phrase table keyed by English text, with one translation per language in Codes order,
 * loaded from embedded tab-separated resources. Initialize must run before windows load, because
 * it registers a process-wide Loaded handler that walks each window and swaps texts, menu headers,
 * button content and tooltips for translations. Each swapped property is remembered weakly
 * together with its English source. Set saves the chosen code and re-translates only properties
 * that still show the old language's translation, then refreshes combo-box templates and raises
 * Changed.
 */
global using System;
global using System.Collections.Generic;
global using System.Diagnostics;
global using System.IO;
global using System.Linq;
global using System.Windows;
global using System.Windows.Controls;
global using System.Windows.Media;
global using System.Xml.Linq;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows.Data;
using System.Windows.Interop;
namespace SharedDesktop;

public static class DesktopLanguage
{
    /// <summary>
    /// Codes and Names pair by position, and a code's index selects the column read from every
    /// phrase row.
    /// </summary>
    public static readonly string[] Codes = ["en", "de", "fr", "es", "it", "pt"];
    public static readonly string[] Names = ["English", "Deutsch", "Français", "Español", "Italiano", "Português"];
    /// <summary>
    /// Each value holds six entries in Codes order; entry 0 is the English key itself.
    /// </summary>
    static readonly Dictionary<string, string[]> phrases = [];
    static string path = "";
    /// <summary>
    /// Only used to make combo-box item bindings re-evaluate when the language changes.
    /// </summary>
    static readonly Notifier notifier = new();
    public static void Options(System.Windows.Controls.ComboBox choice)
    {
        var text = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        var content = new System.Windows.Data.MultiBinding { Converter = new Converter() };
        // The item itself is converted; the Key binding exists only so that Notify forces the
        // converter to run again.
        content.Bindings.Add(new System.Windows.Data.Binding());
        content.Bindings.Add(new System.Windows.Data.Binding("Key") { Source = notifier });
        text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, content);
        choice.ItemTemplate = new System.Windows.DataTemplate { VisualTree = text };
    }
    sealed class Notifier : INotifyPropertyChanged
    {
        public string Key => Language;
        public event PropertyChangedEventHandler? PropertyChanged;
        public void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Key)));
    }
    sealed class Converter : IMultiValueConverter
    {
        /// <summary>
        /// Only values[0] is translated; a null item becomes an empty string.
        /// </summary>
        public object? Convert(object[] values, Type type, object parameter, CultureInfo culture) => Translate(values[0]?.ToString() ?? "");
        public object[] ConvertBack(object? value, Type[] types, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
    public static string Language { get; private set; } = "en";
    public static event Action? Changed;

    public static void Initialize(string profile)
    {
        path = Path.Combine(profile, "language.json");
        // These rows have ten cells and are reordered into Codes order: cell 0 English, cell 3
        // German, cell 2 French, cell 1 Spanish, cell 5 Italian, cell 4 Portuguese. Rows with
        // other cell counts are skipped, and later resources overwrite earlier rows with the same
        // key, so load order sets priority.
        using (Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SharedDesktop.Languages")) using (var reader = new StreamReader(stream!))
        {
            while (reader.ReadLine() is string line)
            {
                string[] row = line.Split('\t');
                if (row.Length == 10) phrases[row[0]] = [row[0], row[3], row[2], row[1], row[5], row[4]];
            }
        }
        using (Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SharedDesktop.AdditionalLanguages")) using (var reader = new StreamReader(stream!))
        {
            while (reader.ReadLine() is string line)
            {
                string[] row = line.Split('\t');
                if (row.Length == 6) { phrases[row[0]] = row; continue; }
            }
        }
        using (Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SharedDesktop.RegistrationLanguages")) using (var reader = new StreamReader(stream!))
        {
            while (reader.ReadLine() is string line)
            {
                string[] row = line.Split('\t');
                if (row.Length == 6) phrases[row[0]] = row;
            }
        }
        using (Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SharedDesktop.ProductLanguages")) using (var reader = new StreamReader(stream!))
        {
            while (reader.ReadLine() is string line)
            {
                // Only product and domain rows turn a literal backslash-n into a newline, so
                // multi-line text fits one tab-separated line.
                string[] row = line.Split('\t').Select(cell => cell.Replace("\\n", "\n")).ToArray();
                if (row.Length == 6) phrases[row[0]] = row;
            }
        }
        LoadOptionalDomainPhrases();
        // A missing, unreadable or malformed language.json, or an unsupported saved code, leaves
        // English.
        try
        {
            string? saved = JsonSerializer.Deserialize<string>(File.ReadAllText(path));
            if (saved is not null && Codes.Contains(saved)) Language = saved;
        }
        catch { }
        // Fires for every FrameworkElement in the process: a window gets a full tree walk, any
        // other element only itself, which covers content loaded after its window.
        EventManager.RegisterClassHandler(typeof(System.Windows.FrameworkElement), System.Windows.FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => { if (sender is System.Windows.Window window) RegisterTree(window); else if (sender is System.Windows.FrameworkElement element) Attach(element); }));
    }

    private static void LoadOptionalDomainPhrases()
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SharedDesktop.DomainLanguages");
        if (stream is null) return;
        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is string line)
        {
            string[] row = line.Split('\t').Select(c => c.Replace("\\n", "\n")).ToArray();
            if (row.Length == 6) phrases[row[0]] = row;
        }
    }

    /// <summary>
    /// Tries an exact match first, then strips the first trailing marker whose remaining text has
    /// an entry and re-appends it; for example "Save…" without its own row becomes the translation
    /// of "Save" plus "…". Unknown text comes back unchanged.
    /// </summary>
    public static string Translate(string source)
    {
        int index = Array.IndexOf(Codes, Language);
        if (phrases.TryGetValue(source, out var row)) return row[index];
        foreach (string marker in new[] { "…", "...", " / F1", " *" })
            if (source.EndsWith(marker) && phrases.TryGetValue(source[..^marker.Length], out var plain)) return plain[index] + marker;
        return source;
    }

    /// <summary>
    /// Walks up visual parents for visuals and logical parents otherwise, returning true inside any
    /// data grid, text box, password box, combo box or list box so user data is never translated.
    /// </summary>
    static bool DataContent(System.Windows.DependencyObject node)
    {
        for (System.Windows.DependencyObject? current = node; current is not null;
             current = current is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(current) : System.Windows.LogicalTreeHelper.GetParent(current))
            if (current is System.Windows.Controls.DataGrid or System.Windows.Controls.TextBox or System.Windows.Controls.PasswordBox or System.Windows.Controls.ComboBox or System.Windows.Controls.ListBox) return true;
        return false;
    }

    /// <summary>
    /// Weak references let closed windows be collected; the string is the English source captured
    /// at first bind.
    /// </summary>
    static readonly List<(WeakReference<System.Windows.DependencyObject>, System.Windows.DependencyProperty, string)> targets = [];
    static void Bind(System.Windows.DependencyObject target, System.Windows.DependencyProperty property)
    {
        // Non-string values are left alone, and a target and property pair already recorded is
        // skipped, so walking a tree again never captures translated text as a new source.
        if (target.GetValue(property) is not string source || targets.Any(t => t.Item2 == property && t.Item1.TryGetTarget(out var old) && old == target)) return;
        targets.Add((new WeakReference<System.Windows.DependencyObject>(target), property, source));
        target.SetValue(property, Translate(source));
    }

    static void Attach(System.Windows.FrameworkElement element)
    {
        if (DataContent(element)) return;
        if (element is System.Windows.Controls.TextBlock) Bind(element, System.Windows.Controls.TextBlock.TextProperty);
        // MenuItem is not a ButtonBase, so the else-if gives menu items their Header and buttons
        // their Content; every element also gets its tooltip.
        if (element is System.Windows.Controls.MenuItem) Bind(element, System.Windows.Controls.HeaderedItemsControl.HeaderProperty);
        else if (element is System.Windows.Controls.Primitives.ButtonBase) Bind(element, System.Windows.Controls.ContentControl.ContentProperty);
        Bind(element, System.Windows.FrameworkElement.ToolTipProperty);
    }

    public static void RegisterTree(System.Windows.DependencyObject root)
    {
        if (root is System.Windows.FrameworkElement element)
        {
            // Input and list controls get only their own tooltip, and their children are not
            // walked.
            if (root is System.Windows.Controls.TextBox or System.Windows.Controls.PasswordBox or System.Windows.Controls.DataGrid or System.Windows.Controls.ComboBox or System.Windows.Controls.ListBox) { Bind(element, System.Windows.FrameworkElement.ToolTipProperty); return; }
            else
            {
                Attach(element);
                // A context menu is not among the logical children, so it is walked explicitly.
                if (element.ContextMenu is not null) RegisterTree(element.ContextMenu);
            }
        }
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<System.Windows.DependencyObject>()) RegisterTree(child);
    }

    public static void Set(string code, bool save = true)
    {
        // Walking every open window first captures elements added since their window loaded,
        // before the language changes.
        if (System.Windows.Application.Current is not null) foreach (System.Windows.Window window in System.Windows.Application.Current.Windows) RegisterTree(window);
        // An unsupported code throws after that walk but before anything is saved or switched.
        if (!Codes.Contains(code)) throw new ArgumentException("Unsupported language.");
        if (save)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing a temporary file and moving it over the old one replaces the saved choice in
            // one step.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(code));
            File.Move(path + ".tmp", path, overwrite: true);
        }
        // Captured before Language changes: a property whose value differs from the old
        // translation was set by code and is left untouched, e.g. a label changed to "3 files"
        // stays as it is.
        var oldAutomaticValues = targets.Where(t => t.Item1.TryGetTarget(out var old) && Equals(old.GetValue(t.Item2), Translate(t.Item3))).ToArray();
        Language = code;
        notifier.Notify();
        foreach (var (reference, property, source) in oldAutomaticValues)
            if (reference.TryGetTarget(out var element)) element.SetValue(property, Translate(source));
        // Targets whose elements were collected are pruned after the update.
        targets.RemoveAll(t => !t.Item1.TryGetTarget(out _));
        Changed?.Invoke();
    }
    /// <summary>
    /// Opens the bundled HTML guide through the shell, passing the current language and product
    /// number in the query string; throws when the file is absent.
    /// </summary>
    public static void Guide(int product)
    {
        string file = Path.Combine(AppContext.BaseDirectory, "Guides", "POC-Operator-Guide.html");
        if (!File.Exists(file)) throw new FileNotFoundException("The operator guide is missing. Extract the complete release folder.", file);
        Process.Start(new ProcessStartInfo(new Uri(file).AbsoluteUri + "?lang=" + Language + "&product=" + product.ToString()) { UseShellExecute = true });
    }
    public static System.Windows.Controls.MenuItem Menu(System.Windows.Window owner)
    {
        var root = new System.Windows.Controls.MenuItem { Header = "Language", ToolTip = "Choose the interface language. Untranslated content remains explicitly in English." };
        // Zip pairs each code with its display name by position.
        foreach (var (code, name) in Codes.Zip(Names))
        {
            var item = new System.Windows.Controls.MenuItem { Header = name, IsCheckable = true, IsChecked = Language == code };
            // Check marks move only after Set succeeds; a failure is shown instead and the
            // previous marks stay.
            item.Click += (_, _) => { try { Set(code); foreach (System.Windows.Controls.MenuItem sibling in root.Items.OfType<System.Windows.Controls.MenuItem>()) sibling.IsChecked = sibling == item; } catch (Exception ex) { System.Windows.MessageBox.Show(owner, ex.Message, "Language"); } };
            root.Items.Add(item);
        }
        root.Items.Add(new System.Windows.Controls.Separator());
        var coverage = new System.Windows.Controls.MenuItem { Header = "Translation coverage…" };
        coverage.Click += (_, _) => System.Windows.MessageBox.Show(owner, "Common and primary controls have translations in six languages. Untranslated product text, some hover help, errors and detailed guides currently fall back to English. Native-speaker review and complete coverage are still pending; this build is not fully multilingual yet.", "Translation coverage");
        root.Items.Add(coverage);
        return root;
    }
}
