/*
 * Defines the mining manifest shape: a version plus entries, each pairing an input with every
 * search source (run, page, query, trade, area, result) that discovered it.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SiteChecker;

/// <summary>Unary query lineage preserved through every unique website.</summary>

public sealed record MiningSource(string RunId, string PageId, string Query, string Trade, string Area, int Page, string Title, string ResultUrl, string DiscoveredAt);
public sealed record MiningEntry(string Input, List<MiningSource> Sources);
public sealed record MiningManifest(int Version, List<MiningEntry> Entries);
