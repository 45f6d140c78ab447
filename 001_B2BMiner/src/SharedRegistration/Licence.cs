namespace SharedRegistration;
/// <summary>Where the licensing service is and the key its signatures are checked with; read only from the embedded resource SharedDesktop.Licensing.</summary>
public sealed record ClientConfiguration(string Endpoint, string PublicKeyPem);
/// <summary>Base64 payload and its Base64 RSA-SHA256 signature, as the service sends them.</summary>
public sealed record SignedMessage(string Payload, string Signature);
public sealed record LicenceLease(int Version, string Product, string LicenceId, string ActivationId, string Device, string Kind,
    long IssuedAt, long LeaseExpiresAt, long? LicenceExpiresAt, string Customer, string? EntitlementPurpose);
/// <summary>The DPAPI-protected activation cache: the last signed lease, the latest time seen and the refresh token.</summary>
public sealed class LicenceCache {
    public SignedMessage? Lease { get; set; }
    public long LastSeen { get; set; }
    public string RefreshToken { get; set; } = "";
}
/// <summary>A refusal or failure reported by the licensing service. Authoritative refusals (400, 401, 403) are final.</summary>
public sealed class LicenceApiException(string message, bool authoritative) : Exception(message) {
    public bool Authoritative { get; } = authoritative;
}
public static class Persistence {
    /// <summary>One folder per product, because a lease is bound to one product.</summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvaRa", "DesktopPOCs", "Registration", Brand.Product);
}
