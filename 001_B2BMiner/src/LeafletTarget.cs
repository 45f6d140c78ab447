/*
 * Wraps a company as a selectable round target with an editable area, raising change notifications
 * so bound views track edits.
 */
using System.ComponentModel;

namespace B2BMiner;

public sealed class LeafletTarget : INotifyPropertyChanged, INotifyPropertyChanging
{
    public Company Company { get; set; } = new();
    private bool include = true;
    /// <summary>
    /// Raises Changing before the store and Changed after it, and neither when the value is
    /// unchanged.
    /// </summary>
    public bool Include { get => include; set { if (include == value) return; PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(nameof(Include))); include = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Include))); } }
    private string area = "";
    public string Area { get => area; set { if (area == value) return; PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(nameof(Area))); area = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Area))); } }
    /// <summary>
    /// Identity and address come from the wrapped company, so replacing Company changes them
    /// without raising any notification.
    /// </summary>
    public string Number => Company.Number;
    public string Name => Company.Name;
    public string Address => Company.Address;
    public string Postcode => Company.Postcode;
    public event PropertyChangedEventHandler? PropertyChanged;
    public event PropertyChangingEventHandler? PropertyChanging;
    /// <summary>
    /// A missing latitude or longitude marks the target as needing a position.
    /// </summary>
    public string Position => !Company.Latitude.HasValue || !Company.Longitude.HasValue ? "Needs position" : "Postcode centre";
}
