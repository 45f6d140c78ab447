/*
 * Data shapes for a road pack: a mutable manifest nesting a RoadInstallation and listing files by
 * path, size and hash, plus immutable release and progress records.
 */
using System.Security.Cryptography;

namespace B2BMiner;

public sealed class RoadPackManifest
{
    public int Version { get; set; }
    public RoadInstallation Data { get; set; } = new();
    public string JavaPath { get; set; } = "";
    public List<RoadPackFile> Files { get; set; } = new();
}
public sealed record RoadPackFile(string Path, long Bytes, string Sha256);
public sealed record RoadPackRelease(string Dataset, string ManifestSha256);
public sealed record RoadPackProgress(string Phase, long Done, long Total);
