/*
 * Holds a saved round and checks a loaded file before it is used.
 */
using System.Text.Json;

namespace B2BMiner;

/// The reusable round file. It keeps the settings, the approved target
/// choices and the saved plan.
public sealed class LeafletRound
{
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "Leaflet round";
    public LeafletSettings Settings { get; set; } = new();
    public List<LeafletTarget> Targets { get; set; } = [];
    public LeafletPlan? Plan { get; set; }

    public void Validate()
    {
        // Accepts only version 1 with at most 5000 targets, each with a company, a number and an
        // area of up to 120 characters. Numbers must be unique ignoring case, so SC1 and sc1
        // clash.
        if (Version != 1 || Targets == null || Settings == null || Targets.Count > 5000 ||
            Targets.Any(t => t == null || t.Company == null || string.IsNullOrWhiteSpace(t.Number) || string.IsNullOrWhiteSpace(t.Area) || t.Area.Length > 120) ||
            Targets.Select(t => t.Number).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Targets.Count)
            throw new ArgumentException("The leaflet round file is invalid or unsupported.");
    }
}
