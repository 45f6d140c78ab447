/*
 * A date input built from a DatePicker, a Clear button and an error line. Its Text property reads
 * back a valid date as yyyy-MM-dd, or the rejected raw text while the field is in error, and the
 * control raises Changed on each user edit. The `setting` flag stops the picker's own handlers
 * from reacting while Text is being assigned. The `preservingInvalid` flag does the same until a
 * rejected entry has been put back on screen.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
namespace B2BMiner;
public sealed class DateField : StackPanel
{
    /// <summary>
    /// The en-GB language makes the Short format show day before month, which matches the
    /// DD/MM/YYYY hint.
    /// </summary>
    public readonly DatePicker Picker = new()
    {
        Width=155, SelectedDateFormat=DatePickerFormat.Short, Margin=new(4),
        Language=System.Windows.Markup.XmlLanguage.GetLanguage("en-GB")
    };
    readonly TextBlock error = new() { Foreground=System.Windows.Media.Brushes.Firebrick,
        TextWrapping=TextWrapping.Wrap, MaxWidth=250, Margin=new(4,0,4,0) };
    /// <summary>
    /// While `invalid` is non-empty the field is in error, and Text returns this string instead of
    /// the picker's value.
    /// </summary>
    string invalid = ""; bool setting, preservingInvalid;
    public event EventHandler? Changed;
    public DateField()
    {
        var row = new WrapPanel(); row.Children.Add(Picker);
        var clear = new Button { Content="Clear", Padding=new(6,2,6,2), Margin=new(2,4,2,4),
            ToolTip="Remove this date limit" };
        // Clearing goes through the Text setter, so the error is reset and Changed fires once.
        clear.Click += (_,_) => Text = "";
        row.Children.Add(clear); Children.Add(row); Children.Add(error);
        Picker.SelectedDateChanged += (_,_) =>
        {
            // Changes made by the Text setter or by the pending restore are skipped here, so
            // Changed is not raised twice.
            if (!setting && !preservingInvalid) { invalid = ""; error.Text=""; Changed?.Invoke(this,EventArgs.Empty); }
        };
        Picker.DateValidationError += (_,e) =>
        {
            // Setting ThrowException to false keeps the parse failure from escaping as an
            // exception. The `preservingInvalid` flag mutes the other handlers until the
            // dispatched restore has run.
            e.ThrowException = false; preservingInvalid = true; invalid = e.Text;
            error.Text = "Use DD/MM/YYYY or choose a calendar date."; Changed?.Invoke(this,EventArgs.Empty);
            // The WPF text box evaluates its pending edit after this event. Restore the
            // rejected characters once, after that evaluation, so DD/MM remains visible.
            var rejected = e.Text;
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // The text is restored only if no later edit has replaced `invalid`. The
                    // finally block always clears the flag, even when the template part is
                    // missing.
                    if (invalid == rejected && Picker.Template.FindName("PART_TextBox", Picker) is TextBox box) box.Text = rejected;
                }
                finally { preservingInvalid = false; }
            });
        };
        Picker.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
            new TextChangedEventHandler((_,_) =>
        {
            if (setting || preservingInvalid) return;
            // Once in error, every edit is checked again. Typing "01/02/2024" parses and clears
            // the error, and emptying the box also clears it.
            if (invalid.Length > 0)
            {
                invalid = Picker.Text.Trim();
                if (invalid.Length == 0 || TryDate(invalid, out _)) { invalid = ""; error.Text = ""; }
            }
            Changed?.Invoke(this,EventArgs.Empty);
        }));
    }
    /// <summary>
    /// Accepts ISO or day-first slash forms, so "1/2/2024" is read as 1 February 2024, never as
    /// January 2.
    /// </summary>
    static bool TryDate(string text, out DateTime date) =>
        DateTime.TryParseExact(text.Trim(),
            new[]{"yyyy-MM-dd","d/M/yyyy","dd/MM/yyyy","d/MM/yyyy","dd/M/yyyy"},
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out date);
    public string Text
    {
        get
        {
            if (invalid.Length > 0) return invalid.Trim();
            // For example, "3/4/2024" returns "2024-04-03", while unparsable text is returned
            // unchanged.
            var s=Picker.Text.Trim(); if (s.Length==0) return ""; return TryDate(s,out var d) ? d.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture) : s;
        }
        set
        {
            // The flag is raised before the picker is touched, so its change handlers stay silent
            // and Changed is raised only once, after the finally block.
            setting=true;
            try
            {
                invalid=""; error.Text="";
                if (string.IsNullOrWhiteSpace(value)) { Picker.SelectedDate=null; Picker.Text=""; }
                else if (TryDate(value,out var d)) { Picker.SelectedDate=d; Picker.Text=d.ToString("dd/MM/yyyy",System.Globalization.CultureInfo.InvariantCulture); }
                else { invalid = value; Picker.Text = value; error.Text = "Use DD/MM/YYYY or choose a calendar date."; }
            }
            finally { setting=false; }
            Changed?.Invoke(this,EventArgs.Empty);
        }
    }
}
