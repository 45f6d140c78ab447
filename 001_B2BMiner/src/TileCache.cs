/*
 * Serves map tiles (street or topographic) from a disk cache and refreshes them over HTTP when
 * their recorded expiry has passed. Each tile is stored as a PNG with a JSON sidecar holding its
 * expiry, ETag and Last-Modified values. These let refetches be conditional, so an unchanged tile
 * costs only a 304 reply.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace B2BMiner;

public sealed class TileCache {
    readonly string root;
    /// <summary>
    /// All calls go through this one-slot semaphore, so tiles are fetched one at a time and never
    /// write the same files at the same time.
    /// </summary>
    readonly SemaphoreSlim gate = new(1);

    public TileCache(string root) {
        this.root = root;
        Directory.CreateDirectory(root);
    }

    public async Task<byte[]> Get(bool topo, int z, int x, int y, CancellationToken token) {
        await gate.WaitAsync(token);
        try {
            string path = Path.Combine(root, $"{(topo ? "topo" : "street")}-{z}-{x}-{y}.png");
            Meta? meta = null;
            if (File.Exists(path + ".json")) {
                // A corrupt sidecar leaves meta null, which forces a full fetch without
                // conditional headers.
                try { meta = JsonSerializer.Deserialize<Meta>(await File.ReadAllTextAsync(path + ".json", token)); }
                catch (JsonException) { /* rebuild cache entry below */ }
            }
            if (File.Exists(path) && meta?.Expires > DateTimeOffset.UtcNow) return await File.ReadAllBytesAsync(path, token);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The 15-second limit is linked to the caller's token, so whichever fires first
            // cancels the request.
            linked.CancelAfter(TimeSpan.FromSeconds(15));
            token = linked.Token;
            string server = topo ? "https://a.tile.opentopomap.org" : "https://tile.openstreetmap.org";
            using var q = new HttpRequestMessage(HttpMethod.Get, $"{server}/{z}/{x}/{y}.png");
            if (File.Exists(path) && meta is not null) {
                if (meta.ETag is not null) q.Headers.TryAddWithoutValidation("If-None-Match", meta.ETag);
                if (meta.Modified is not null) q.Headers.IfModifiedSince = meta.Modified;
            }
            using var response = await Sources.Http.SendAsync(q, token);
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified && File.Exists(path)) {
                // A 304 reply keeps the cached bytes and pushes the expiry seven days ahead.
                Files.Write(path + ".json", meta! with { Expires = DateTimeOffset.UtcNow.AddDays(7) });
                return await File.ReadAllBytesAsync(path, token);
            }
            response.EnsureSuccessStatusCode();
            byte[] data = await response.Content.ReadAsByteArrayAsync(token);
            // The size bounds and the first two PNG signature bytes reject error pages or
            // truncated bodies before they are cached.
            if (data.Length is < 8 or > 2_000_000 || data[0] != 0x89 || data[1] != 0x50) throw new IOException("Invalid map PNG.");
            if (response.Headers.CacheControl?.NoStore != true) {
                await File.WriteAllBytesAsync(path, data, token);
                Files.Write(path + ".json", new Meta(
                    response.Content.Headers.Expires ?? DateTimeOffset.UtcNow.Add(response.Headers.CacheControl?.MaxAge ?? TimeSpan.FromDays(7)),
                    response.Headers.ETag?.ToString(),
                    response.Content.Headers.LastModified));
            }
            return data;
        } finally { gate.Release(); }
    }

    private sealed record Meta(DateTimeOffset Expires, string? ETag, DateTimeOffset? Modified);
}
