/*
 * Self-test for lease verification. It signs synthetic leases with a freshly generated RSA key and
 * feeds each one to LicensingClient.VerifyLease against a fixed clock. It returns one PASS line
 * per expected outcome, and throws on the first case that behaves otherwise.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SharedRegistration;

public static class Verification
{
    public static string[] Run()
    {
        var checks = new List<string>();
        // A new 2048-bit key pair is made on every run, and its public half in PEM form is what
        // VerifyLease checks signatures against.
        using var rsa = RSA.Create(2048);
        var key = rsa.ExportSubjectPublicKeyInfoPem();
        var device = new string('A', 64);
        // The clock is fixed so every case is deterministic; offsets below are in seconds, with
        // 86400 per day.
        long now = 1_800_000_000;
        var lease = new LicenceLease(1, Brand.Product, "test-licence", "test-activation", device, "trial7",
            now, now + 3 * 86400, now + 7 * 86400, "synthetic@example.invalid", null);
        // Any exception from VerifyLease escapes and aborts Run, so a PASS line is added only
        // after verification succeeds.
        void AcceptedCase(LicenceLease value, string label) { LicensingClient.VerifyLease(Sign(rsa, value), key, device, now); checks.Add("PASS " + label); }
        // A case passes if VerifyLease throws anything at all; the exception type is not checked.
        void RejectedCase(SignedMessage signed, string label)
        {
            bool rejected = false;
            try { LicensingClient.VerifyLease(signed, key, device, now); }
            catch { rejected = true; }
            if (!rejected) throw new Exception(label);
            checks.Add("PASS " + label);
        }
        AcceptedCase(lease, "signed seven-day product-bound lease accepted");
        AcceptedCase(lease with { Kind = "trial30", LicenceExpiresAt = now + 30 * 86400 }, "fresh thirty-day lease accepted independently of initial trial");
        AcceptedCase(lease with { Kind = "paid", LicenceExpiresAt = null }, "purchased entitlement remains distinct");
        RejectedCase(Sign(rsa, lease with { Product = "another-product" }), "cross-product lease rejected");
        RejectedCase(Sign(rsa, lease with { Device = new string('B', 64) }), "cross-device lease rejected");
        // The expiry equals the clock exactly, so the test expects the boundary itself to count as
        // expired.
        RejectedCase(Sign(rsa, lease with { LicenceExpiresAt = now }), "expired trial rejected at exact expiry");
        RejectedCase(Sign(rsa, lease with { LeaseExpiresAt = now }), "expired offline lease requires refresh");
        // 73 * 3600 is 262,800 seconds, one hour past the 72 hours in the label.
        RejectedCase(Sign(rsa, lease with { LeaseExpiresAt = now + 73 * 3600 }), "offline lease longer than 72 hours rejected");
        // The issue time is 301 seconds ahead of the fixed clock.
        RejectedCase(Sign(rsa, lease with { IssuedAt = now + 301 }), "future-issued lease rejected");
        RejectedCase(Sign(rsa, lease with { Kind = "preview" }), "unsigned preview entitlement type rejected");
        // The original lease is signed correctly, then its payload is replaced by base64 of "{}",
        // so the signature no longer matches the payload bytes.
        RejectedCase(Sign(rsa, lease) with { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{}")) }, "tampered signature payload rejected");
        return checks.ToArray();
    }
    /// <summary>
    /// Serializes with LicensingClient.Json and returns the base64 payload with a base64 SHA-256
    /// PKCS#1 v1.5 signature over those same bytes.
    /// </summary>
    private static SignedMessage Sign(RSA rsa, LicenceLease value)
    {
        var raw = JsonSerializer.SerializeToUtf8Bytes(value, LicensingClient.Json);
        return new SignedMessage(Convert.ToBase64String(raw), Convert.ToBase64String(rsa.SignData(raw, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }
}
