/*
 * Keeps a signed, device-bound licence lease for this Windows computer and checks it against the
 * service. Call posts JSON actions to the configured endpoint. Store checks the signed lease in a
 * response and saves it, with any refresh token, in a per-user DPAPI-encrypted cache file.
 * Current, RequireProduction, CapacityLimit and HasActive answer licence questions from that
 * cache, and the last three can fall back to Refresh. Every cache read-modify-write runs inside
 * RegistrationCacheFile.Lock, a named mutex derived from the cache path, so separate processes do
 * not interleave updates; the Core methods assume the caller already holds it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
namespace SharedRegistration;
public static class LicensingClient {
    public static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Loaded once in the static initializer from an embedded resource, so a missing resource
    /// surfaces as a TypeInitializationException on first use of the class.
    /// </summary>
    public static ClientConfiguration Configuration { get; } = Load();
    private static ClientConfiguration Load() {
        using var stream = typeof(LicensingClient).Assembly.GetManifestResourceStream("SharedDesktop.Licensing") ??
            throw new InvalidOperationException("Activation service configuration is missing.");
        return JsonSerializer.Deserialize<ClientConfiguration>(stream, Json)!;
    }
    public static string Device {
        get {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Registration device identity requires Windows.");
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            string raw = key?.GetValue("MachineGuid") as string ?? throw new ArgumentException("Windows computer identity is unavailable.");
            // Uses the 64-bit registry view so 32-bit and 64-bit processes read the same
            // MachineGuid. The value is trimmed, uppercased and prefixed, then hashed, giving 64
            // uppercase hex characters that leases are bound to.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("QualaNix.Device.v1:" + raw.Trim().ToUpperInvariant())));
        }
    }
    private static string CachePath => Path.Combine(Persistence.Root, "Licensing", "activation.dat");
    public static LicenceCache ReadCache() => RegistrationCacheFile.Lock(CachePath, ReadCacheCore);
    private static LicenceCache ReadCacheCore() {
        if (!File.Exists(CachePath)) return new LicenceCache();
        try {
            // The bare exception is only a signal; the catch below replaces it with the
            // user-facing message.
            if (new FileInfo(CachePath).Length > 100_000) throw new ArgumentException();
            var protectedData = RegistrationCacheFile.Read(CachePath);
            // Current-user DPAPI scope means another Windows account cannot decrypt this file, and
            // gets the same "cannot be read" error.
            byte[] data = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<LicenceCache>(data, Json)!;
        } catch (Exception caught) {
            throw new ArgumentException("The saved activation cannot be read. Verify email and activate again; existing projects remain available.", caught);
        }
    }
    private static void SaveCache(LicenceCache cache) => RegistrationCacheFile.Lock<int>(CachePath, () => { SaveCacheCore(cache); return 0; });
    private static void SaveCacheCore(LicenceCache cache) {
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(cache, Json);
        RegistrationCacheFile.WriteAtomic(CachePath, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
    }
    public static byte[] VerifySignature(SignedMessage envelope, string key) {
        // Caps the Base64 lengths before decoding, so an oversized envelope is rejected without
        // allocating for it.
        if (envelope.Payload.Length > 32768 || envelope.Signature.Length > 2048) throw new ArgumentException("Signed response exceeds its limit.");
        byte[] payload = Convert.FromBase64String(envelope.Payload);
        using var rsa = RSA.Create(); rsa.ImportFromPem(key);
        // Keys under 2048 bits are rejected even if the signature checks out.
        if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new ArgumentException("The service signature is invalid.");
        return payload;
    }
    public static LicenceLease VerifyLease(SignedMessage envelope, string key, string device, long now) {
        var lease = JsonSerializer.Deserialize<LicenceLease>(VerifySignature(envelope, key), Json) ?? throw new ArgumentException("Empty registration.");
        if (lease.Version != 1 || lease.Product != Brand.Product || lease.Device != device || string.IsNullOrWhiteSpace(lease.LicenceId) ||
            string.IsNullOrWhiteSpace(lease.Customer) || lease.Kind is not ("paid" or "trial7" or "trial30"))
            throw new ArgumentException("This registration does not belong to this product and computer.");
        // Timestamps are Unix seconds. Issue time may be up to 300 s ahead of now for clock skew.
        // A lease may last at most 259200 s (72 h): issued 1000 and expiring 260200 passes, while
        // 260201 fails. A lease cannot outlive the licence, and trial kinds must carry a licence
        // end.
        if (lease.IssuedAt > now + 300 || lease.LeaseExpiresAt <= now ||
            (lease.LicenceExpiresAt is { } end && end <= now) ||
            lease.LeaseExpiresAt <= lease.IssuedAt || lease.LeaseExpiresAt - lease.IssuedAt > 72 * 60 * 60 ||
            (lease.LeaseExpiresAt > (lease.LicenceExpiresAt ?? long.MaxValue) || lease.Kind != "paid" && lease.LicenceExpiresAt is null))
            throw new ArgumentException("Registration needs an online check, or its trial has expired. Check the computer clock and open Registration & trials.");
        return lease;
    }
    public static LicenceLease? Current() => RegistrationCacheFile.Lock(CachePath, () => {
        var cache = ReadCacheCore(); if (cache.Lease is null) return null;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Allows 300 s of backward drift: with LastSeen 10000, now 9800 passes, but now 9600 gives
        // 9900 < 10000 and throws.
        if (now + 300 < cache.LastSeen) throw new ArgumentException("The computer clock moved backwards. Correct it and check registration online.");
        var lease = VerifyLease(cache.Lease, Configuration.PublicKeyPem, Device, now);
        cache.LastSeen = Math.Max(cache.LastSeen, now);
        // Each successful check rewrites the cache so LastSeen advances, which is what lets later
        // calls detect a clock rollback.
        SaveCacheCore(cache);
        return lease;
    });
    public static async Task<JsonElement> Call(string action, Dictionary<string, object?>? fields = null) {
        // Mutates the caller's dictionary; any existing "action" or "product" entries are
        // overwritten.
        fields ??= []; fields["action"] = action; fields["product"] = Brand.Product;
        using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseProxy = Brand.UseSystemProxy };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
        using var content = new StringContent(JsonSerializer.Serialize(fields, Json), Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(Configuration.Endpoint, content);
        // The header check is only a fast path; the loop below enforces the same 65536-byte cap
        // when no length is sent.
        if (response.Content.Headers.ContentLength > 65536) throw new ArgumentException("Service response exceeds its limit.");
        await using var stream = await response.Content.ReadAsStreamAsync();
        using var data = new MemoryStream(); byte[] chunk = new byte[4096]; int n;
        while ((n = await stream.ReadAsync(chunk)) > 0) { if (data.Length + n > 65536) throw new ArgumentException("Service response exceeds its limit."); data.Write(chunk, 0, n); }
        // The body is parsed before the status is checked, so error responses can supply their own
        // "error" text; unparsable bodies are treated as non-authoritative failures.
        JsonElement result; try { result = JsonSerializer.Deserialize<JsonElement>(data.ToArray(), Json); } catch { throw new LicenceApiException("The registration service did not return a valid response. Please try later.", false); }
        if (!response.IsSuccessStatusCode) {
            string message = result.TryGetProperty("error", out var error) ? error.GetString() ?? "Service rejected the request." : "Service unavailable.";
            int code = (int)response.StatusCode;
            // Authoritative only for 400, 401 and 403. The unsigned cast sends codes below 400 to
            // large values, so 399 fails the test and 401 gives 1.
            throw new LicenceApiException(message, (uint)(code - 400) <= 1 || code == 403);
        }
        return result;
    }
    public static LicenceLease Store(JsonElement result, string? requiredPurpose = null) {
        var signed = JsonSerializer.Deserialize<SignedMessage>(result.GetProperty("lease"), Json)!;
        // Signature and purpose are checked before taking the lock, so an invalid response never
        // touches the cache.
        var lease = VerifyLease(signed, Configuration.PublicKeyPem, Device, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        if (requiredPurpose is not null && lease.EntitlementPurpose != requiredPurpose)
            throw new ArgumentException("This edition requires a development registration.");
        return RegistrationCacheFile.Lock(CachePath, () => {
            // An unreadable cache is replaced rather than blocking a fresh activation.
            LicenceCache cache; try { cache = ReadCacheCore(); } catch { cache = new(); }
            cache.Lease = signed; cache.LastSeen = Math.Max(cache.LastSeen, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // A response without a refresh token keeps the token already stored.
            if (result.TryGetProperty("refreshToken", out var refresh)) cache.RefreshToken = refresh.GetString();
            SaveCacheCore(cache);
            return lease;
        });
    }
    public static async Task<LicenceLease> Refresh() {
        var cache = ReadCache(); if (cache.RefreshToken.Length == 0) throw new ArgumentException("This copy has not been activated. Start a trial or enter a registration key.");
        try {
            var result = await Call("refresh", new Dictionary<string, object?> { ["device"] = Device, ["refreshToken"] = cache.RefreshToken });
            return Store(result);
        } catch (LicenceApiException caught) when (caught.Authoritative) {
            // A permanent refusal must stop the vulnerable grace lease. The
            // ordinary renewal cannot succeed without a valid refresh token.
            RegistrationCacheFile.Lock<int>(CachePath, () => {
                var latest = ReadCacheCore();
                // Clears the lease only if the token is still the one that was refused; if another
                // process stored a newer one meanwhile, its state is left alone.
                if (latest.RefreshToken == cache.RefreshToken) { latest.Lease = null; SaveCacheCore(latest); }
                return 0;
            });
            throw;
        }
    }
    public static async Task RequireProduction() {
        // Only ArgumentException from the cached check is ignored; other exceptions, such as a
        // busy cache lock, propagate. Any Refresh failure is rewrapped with guidance.
        try { if (Current() is not null) return; } catch (ArgumentException) { }
        try { await Refresh(); } catch (Exception caught) { throw new ArgumentException("Start a trial or check Registration & trials before production export. Editable projects remain available.\n\n" + caught.Message); }
    }
    /// <summary>
    /// Returns null when there is no limit, or the caller's reduced value when neither the cache
    /// nor an online refresh yields a valid lease.
    /// </summary>
    public static long? CapacityLimit(long reduced) {
        try { if (Current() is not null) return null; } catch { }
        try { if (ReadCache().RefreshToken.Length > 0) { Refresh().GetAwaiter().GetResult(); return null; } } catch { }
        return reduced; // No active cached registration, so local trials cannot bypass capacity.
    }
    public static bool HasActive() { try { return Current() is not null; } catch { return false; } }
    public static async Task<string> CheckUpdates() {
        // The whole response body is a signed envelope; the product and version are read only from
        // its verified payload.
        var result = JsonSerializer.Deserialize<JsonElement>(VerifySignature(JsonSerializer.Deserialize<SignedMessage>(await Call("updates"), Json)!, Configuration.PublicKeyPem), Json);
        // The check time must be within 600 s either side of the local clock, which rejects
        // replayed old answers.
        if (result.GetProperty("product").GetString() != Brand.Product || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - result.GetProperty("checkedAt").GetInt64()) > 600)
            throw new ArgumentException("Update information is invalid or out of date.");
        if (!Version.TryParse(result.GetProperty("version").GetString(), out var released)) throw new ArgumentException("Invalid update version.");
        return released > Version.Parse(Brand.Version) ?
            $"Version {released} is available. Visit {Brand.Website} for the release." :
            "You have the current release (" + Brand.Version + "). Checked with BRADELIN.";
    }
    /// <summary>
    /// Days remaining rounds up and never goes negative: 90000 s left gives 1.04, shown as 2 days.
    /// </summary>
    public static string Describe(LicenceLease lease) => lease.Kind == "paid" ?
        $"Registered copy · {lease.Customer}\nRegistration {lease.LicenceId}\nOnline check valid until {DateTimeOffset.FromUnixTimeSeconds(lease.LeaseExpiresAt).ToLocalTime():f}" :
        $"{(lease.Kind == "trial7" ? "7-day email" : "30-day full")} trial · {lease.Customer}\nExpires {DateTimeOffset.FromUnixTimeSeconds(lease.LicenceExpiresAt!.Value).ToLocalTime():f}\n{Math.Max(0, Math.Ceiling((lease.LicenceExpiresAt!.Value - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 86400.0))} days remaining";
}
internal static class RegistrationCacheFile {
    /// <summary>
    /// Hashing the uppercased full path gives one mutex per cache file whatever the path's
    /// spelling; the Local prefix limits it to the current session.
    /// </summary>
    internal static string Name(string path) => "Local\\DORLAZA-Registration-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));
    internal static T Lock<T>(string path, Func<T> action) {
        using var mutex = new Mutex(false, Name(path)); bool acquired = false;
        // An abandoned mutex is still owned by this thread, so it counts as acquired; the action
        // runs regardless of the state the previous owner left.
        try { try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(10)); } catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new IOException("The registration cache is busy. Try again."); return action(); }
        finally { if (acquired) mutex.ReleaseMutex(); }
    }
    internal static byte[] Read(string path) {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length > 100_000) throw new ArgumentException("Registration cache exceeds its limit.");
        byte[] bytes = new byte[(int)stream.Length]; stream.ReadExactly(bytes); return bytes;
    }
    /// <summary>
    /// Writes a uniquely named sibling file, flushes it to disk, then replaces the target in one
    /// move, so readers see either the old or the new content.
    /// </summary>
    internal static void WriteAtomic(string path, byte[] bytes) {
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
            // Retries a failed move 40 times with a 25 ms pause, about one second in all; the 41st
            // failure propagates.
            for (int attempt = 0; ; attempt++) {
                try { File.Move(temporary, path, true); break; }
                // Windows can briefly hold a fresh replica open for scanning.
                // Keep the lock; no cache reader can observe the missing file.
                catch (Exception caught) when ((caught is IOException or UnauthorizedAccessException) && attempt < 40) {
                    Thread.Sleep(25);
                }
            }
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
