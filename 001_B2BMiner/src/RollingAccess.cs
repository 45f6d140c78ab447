namespace B2BMiner;

/// <summary>
/// The rolling edition's gate: its collection, refresh and reads need a current registration
/// lease issued for development. Any failure to read or verify the lease counts as no access.
/// </summary>
public static class RollingAccess
{
    public static bool HasDevelopment()
    {
        try { return SharedRegistration.LicensingClient.Current()?.EntitlementPurpose == "development"; }
        catch { return false; }
    }
}
