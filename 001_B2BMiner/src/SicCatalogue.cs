/*
 * Loads the SIC code rows from Data/sic-codes.json beside the program. Filter narrows them by
 * typed text, and Expression joins the ticked codes into one OR query.
 */
using System.IO;
using System.Text.Json;
namespace B2BMiner;
public sealed class SicCode : System.ComponentModel.INotifyPropertyChanged
{
    bool selected;
    public bool Selected { get => selected; set { selected=value; PropertyChanged?.Invoke(this,new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected))); } }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public string Code{get;set;}=""; public string Description{get;set;}="";
}

public static class SicCatalogue
{
    public static List<SicCode> Read()
    {
        using var d=JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"Data","sic-codes.json")));
        return JsonSerializer.Deserialize<List<SicCode>>(d.RootElement.GetProperty("rows"),Files.Json)!;
    }
    public static IEnumerable<SicCode> Filter(IEnumerable<SicCode> rows,string text)
    {
        // Every space-separated term must appear in code plus description, ignoring case: "62
        // soft" keeps code 62012 described as software development. Empty text leaves no terms, so
        // all rows pass.
        var terms=text.Split(' ',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
        return rows.Where(r=>terms.All(t=>(r.Code+" "+r.Description).Contains(t,StringComparison.OrdinalIgnoreCase)));
    }
    /// <summary>
    /// Gives an empty string when nothing is ticked, and "62012 OR 62020" when two codes are
    /// ticked.
    /// </summary>
    public static string Expression(IEnumerable<SicCode> rows)=>string.Join(" OR ",rows.Where(r=>r.Selected).Select(r=>r.Code));
}
