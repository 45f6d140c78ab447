namespace B2BMiner;

/// <summary>A recorded snapshot: its date, folder, row count, source and import time.</summary>
public sealed record Snapshot(
    string Date,
    string Path,
    long Rows,
    string Source,
    string ImportedUtc,
    bool Example = false);

/// <summary>One unit of work with its progress.</summary>
public sealed record Work(string Phase, long Done = 0, long Total = 0);
