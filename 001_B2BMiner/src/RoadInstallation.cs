/*
 * A plain mutable holder of ten string settings, each initialised to an empty string so a new
 * instance has no null properties; it carries no logic.
 */
namespace B2BMiner;

public sealed class RoadInstallation
{
    public string EngineRoot { get; set; } = "";
    public string Java { get; set; } = "";
    public string Directory { get; set; } = "";
    public string Dataset { get; set; } = "";
    public string Source { get; set; } = "";
    public string SourceDate { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Coverage { get; set; } = "";
    public string EngineVersion { get; set; } = "";
    public string GraphImportDate { get; set; } = "";
}
