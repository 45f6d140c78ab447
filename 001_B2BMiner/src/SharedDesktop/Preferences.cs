/*
 * Plain settable data shapes for desktop preferences. ViewPreference pairs a named numeric setting
 * with delegates that read and apply it, plus its allowed range. WorkspaceState and
 * PreferenceState carry property initializers that supply defaults.
 */
using System.Text.Json;

namespace SharedDesktop;

public sealed record ViewPreference(
    string Name,
    Func<double> Read,
    Action<double> Apply,
    double Minimum, double Maximum, bool Whole = false);

public sealed class WorkspaceState
{
    public int Version { get; set; } = 1;
    public string Product { get; set; } = "";
    public double Width { get; set; } = 1200;
    public double Height { get; set; } = 800;
    /// <summary>
    /// Per-view values are keyed by name and start as an empty dictionary, although the public
    /// setter can still replace it.
    /// </summary>
    public Dictionary<string, double> Views { get; set; } = new();
}

public sealed class PreferenceState
{
    public bool Automatic { get; set; }
    public int Version { get; set; } = 1;
    public bool Hover { get; set; } = true;
    public string StartupWorkspace { get; set; } = "";
    public WorkspaceState Workspace { get; set; } = new();
}
