// Stand-in for the licensing service, which can't be had: a small local HTTP server that answers
// every action with an authoritative refusal (HTTP 403 and {"error":"..."}). It issues no lease,
// session or key. The programs reach it through the endpoint in the SharedDesktop.Licensing resource.
using System.Net;
using System.Text.Json;
namespace LicenceServiceStub;
public sealed class RefusingLicenceService : IDisposable {
    readonly HttpListener listener = new();
    public RefusingLicenceService(string prefix) { listener.Prefixes.Add(prefix); listener.Start(); _ = Serve(); }
    async Task Serve() {
        while (listener.IsListening) {
            HttpListenerContext context; try { context = await listener.GetContextAsync(); } catch { return; }
            string action = "";
            try { using var body = await JsonDocument.ParseAsync(context.Request.InputStream); if (body.RootElement.TryGetProperty("action", out var value)) action = value.GetString() ?? ""; } catch (JsonException) { }
            byte[] reply = JsonSerializer.SerializeToUtf8Bytes(new { error = $"Registration is refused by the local licence-service stand-in (action \"{action}\"). No licence, trial or activation is available in this build." });
            context.Response.StatusCode = 403; context.Response.ContentType = "application/json"; context.Response.ContentLength64 = reply.Length;
            try { await context.Response.OutputStream.WriteAsync(reply); } finally { context.Response.Close(); }
        }
    }
    public void Dispose() => listener.Close();
}
