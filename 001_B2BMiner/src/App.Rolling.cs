namespace B2BMiner;

/// <summary>
/// The part of App that the data layer and the self-checks read, kept free of WPF so that the
/// tests compile it too. App.cs holds the start and sets Rolling before any window is built.
/// </summary>
public partial class App
{
    /// <summary>
    /// True for the rolling edition (live intake of companies from the last 30 days), false for the
    /// monthly snapshot edition.
    /// </summary>
    public static bool Rolling { get; set; }
    /// <summary>
    /// The single-instance lock of version 0.1.0 for a profile, named by the SHA-256 hex of the
    /// profile's full path. It is still taken at start, so an older copy and this one exclude each other.
    /// </summary>
    public static string LegacyMutexName(string profile) => @"Local\B2BContactMiner-0.1.0-" + ProfileKey(profile);
    /// <summary>
    /// The SHA-256 hex of the profile's full path, which names the single-instance locks.
    /// </summary>
    static string ProfileKey(string profile) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(profile))));
}
