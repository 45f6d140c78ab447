using System.IO;
using System.IO.Pipes;
using System.Text.Json;
namespace B2BMiner;

/// <summary>
/// The local AI automation channel: a named pipe of the open window for one profile, reachable by
/// the current user only. Each connection carries one request line {"name","arguments","probe"}
/// and one reply line {"ok","result"} or {"ok","error"}.
/// </summary>
public sealed class Automation : IDisposable
{
    public sealed record Connection(string Instance);
    /// <summary>
    /// A fresh value each time access is enabled, so a client must inspect again after a restart
    /// or a toggle.
    /// </summary>
    public Connection Session { get; } = new(Guid.NewGuid().ToString("N"));
    readonly string pipe;
    readonly Func<string, JsonElement, bool, Task<object>> handler;
    readonly CancellationTokenSource stop = new();

    public Automation(string profile, Func<string, JsonElement, bool, Task<object>> handler)
    {
        pipe = PipeName(profile);
        this.handler = handler;
        _ = Task.Run(Listen);
    }

    public static object Operations() => new[] { "b2b_inspect", "b2b_replace_search", "b2b_undo", "b2b_redo", "b2b_refresh", "b2b_save", "b2b_export_feed" };

    static string PipeName(string profile) => "B2BContactMiner-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(profile).ToLowerInvariant())))[..32];

    async Task Listen()
    {
        while (!stop.IsCancellationRequested)
        {
            var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try { await server.WaitForConnectionAsync(stop.Token); }
            catch { server.Dispose(); return; }
            _ = Serve(server);
        }
    }

    async Task Serve(NamedPipeServerStream server)
    {
        using (server)
        {
            string reply;
            try
            {
                using var request = JsonDocument.Parse(await new StreamReader(server).ReadLineAsync(stop.Token) ?? "");
                var root = request.RootElement;
                object result = await handler(root.GetProperty("name").GetString()!, root.GetProperty("arguments").Clone(), root.TryGetProperty("probe", out var probe) && probe.GetBoolean());
                reply = JsonSerializer.Serialize(new { ok = true, result });
            }
            catch (Exception error) { reply = JsonSerializer.Serialize(new { ok = false, error = error.Message }); }
            try { await using var writer = new StreamWriter(server); await writer.WriteLineAsync(reply); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Every refusal, whether the window refused the call or no window with access enabled is
    /// listening, reaches the caller as InvalidOperationException.
    /// </summary>
    public static async Task<JsonElement> Call(string profile, string name, JsonElement args, bool probe = false)
    {
        using var client = new NamedPipeClientStream(".", PipeName(profile), PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try { await client.ConnectAsync(3000); }
        catch (Exception error) when (error is TimeoutException or IOException) { throw new InvalidOperationException("No open B2B Contact Miner window with AI automation enabled for this profile."); }
        string? line;
        try
        {
            await new StreamWriter(client) { AutoFlush = true }.WriteLineAsync(JsonSerializer.Serialize(new { name, arguments = args, probe }));
            line = await new StreamReader(client).ReadLineAsync();
        }
        catch (IOException) { line = null; }
        if (line is null) throw new InvalidOperationException("The window closed the connection without a reply.");
        using var reply = JsonDocument.Parse(line);
        if (!reply.RootElement.GetProperty("ok").GetBoolean()) throw new InvalidOperationException(reply.RootElement.GetProperty("error").GetString());
        return reply.RootElement.GetProperty("result").Clone();
    }

    public void Dispose() => stop.Cancel();
}
