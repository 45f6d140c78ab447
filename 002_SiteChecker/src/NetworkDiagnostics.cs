/*
 * Builds a plain-text network report: DNS lookups for three hosts, then HTTPS GETs under different
 * proxy and address-family settings, recording each failure's full exception chain. progress
 * receives a status line before each step, and the finished report is returned.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using SharedRegistration;

namespace SiteChecker;

public static class NetworkDiagnostics
{
    public static string Describe(Exception error)
    {
        var parts = new List<string>();
        // Walks the InnerException chain outward to inward, one line per exception, joined by
        // "Caused by:".
        for (Exception? item = error; item != null; item = item.InnerException)
        {
            string socket = item is SocketException se ? $"; socket {se.SocketErrorCode}" : item is HttpRequestException hre ? $"; HTTP error {hre.HttpRequestError}" : "";
            parts.Add($"{item.GetType().Name} (0x{item.HResult:X8}{socket}): {item.Message}");
        }
        return string.Join("\nCaused by: ", parts);
    }

    public static async Task<string> Run(Action<string> progress)
    {
        var report = new StringBuilder($"Site Checker {Brand.Version} network diagnostics\nTime: {DateTimeOffset.Now:O}\nProcess: {Environment.ProcessPath}\nRuntime: {Environment.Version}\nCertificate validation remains enabled. No licence credentials are sent. No VPN settings change.\n");
        Uri endpoint = new(LicensingClient.Configuration.Endpoint);
        // Covers the licensing endpoint's host plus two fixed hosts.
        foreach (string host in new[] { endpoint.Host, "fentelor.com", "api.ipify.org" })
        {
            progress("Checking DNS: " + host);
            // Capped at 10 seconds; a failure is recorded and the loop moves on.
            try { report.AppendLine($"DNS {host}: {string.Join(", ", await Dns.GetHostAddressesAsync(host).WaitAsync(TimeSpan.FromSeconds(10)))}"); }
            catch (Exception e) { report.AppendLine($"DNS {host}: {Describe(e)}"); }
        }
        // Each tuple holds the target, a label, whether the system proxy is used, and whether only
        // IPv4 is allowed.
        var tests = new[]
        {
            (endpoint, "System proxy / automatic IP", true, false),
            (endpoint, "Direct / automatic IP", false, false),
            (endpoint, "Direct / IPv4", false, true),
            (new Uri("https://fentelor.com/"), "Direct / IPv4", false, true),
            (new Uri("https://api.ipify.org/"), "Direct / automatic IP (app setting)", false, false)
        };
        foreach ((Uri uri, string mode, bool useProxy, bool ipv4) in tests)
        {
            progress("Testing " + uri.Host + ": " + mode);
            // Each test gets a new handler so settings do not carry over; redirects are off so the
            // reported status is the first response.
            using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = useProxy, ConnectTimeout = TimeSpan.FromSeconds(12) };
            if (ipv4)
                handler.ConnectCallback = async (context, ct) =>
                {
                    // Only IPv4 addresses are kept; if there are none, the connect fails and the
                    // error is reported.
                    var addresses = (await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, ct)).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
                    var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // The stream owns the socket, so disposing it closes the connection; on
                    // failure the socket is disposed here.
                    try { await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, ct); return new NetworkStream(socket, ownsSocket: true); }
                    catch { socket.Dispose(); throw; }
                };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using HttpResponseMessage response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                report.AppendLine($"{uri.Host} [{mode}]: HTTP {(int)response.StatusCode}, {clock.Elapsed.TotalSeconds:F2}s. HTTPS handshake succeeded; HTTP rejection is not a TLS failure.");
                if (uri.Host == "api.ipify.org")
                {
                    using Stream body = await response.Content.ReadAsStreamAsync();
                    byte[] bytes = new byte[128];
                    // A single read of up to 128 bytes, capped at 5 seconds; text that does not
                    // parse as an IP address adds no line.
                    int read = await body.ReadAsync(bytes).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
                    if (IPAddress.TryParse(Encoding.UTF8.GetString(bytes, 0, read).Trim(), out IPAddress? ip)) report.AppendLine("Public IP: " + ip);
                }
            }
            catch (Exception e) { report.AppendLine($"{uri.Host} [{mode}]: failed after {clock.Elapsed.TotalSeconds:F2}s\n{Describe(e)}"); }
        }
        return report.ToString();
    }
}
