/*
 * Installs and checks an offline road-routing data pack. Inspect validates a pack folder's
 * roadpack.json against a hash embedded in the assembly. Install then copies every listed file
 * into a fresh staging folder, hashing each one as it goes, and runs the routing engine to prove
 * the copy works. Only after that does it switch active.json to point at the new folder. Available
 * reads whichever active.json exists and reports whether the engine, Java and graph files it names
 * are present.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace B2BMiner;

public static class RoadDataPack
{
    /// <summary>
    /// Shared by manifest reads, the embedded release record and Atomic's writes; property names
    /// match regardless of case.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LorvaRa", "DesktopPOCs", "B2BContactMinerRolling", "Roads");
    public static string OwnManifest => Path.Combine(Root, "active.json");
    public static string SharedManifest => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LorvaRa", "RouteDispatchOffline", "active.json");
    /// <summary>
    /// Rolling's own manifest wins when present; otherwise the shared installation's manifest is
    /// used, even if that file does not exist.
    /// </summary>
    public static string ActiveManifest => File.Exists(OwnManifest) ? OwnManifest : SharedManifest;
    /// <summary>
    /// Parsed again from the embedded resource on every access, so Inspect and Install each read it
    /// afresh.
    /// </summary>
    public static RoadPackRelease Release
    {
        get
        {
            using var stream = typeof(RoadDataPack).Assembly.GetManifestResourceStream("B2BMiner.RoadPackRelease")
                ?? throw new IOException("The road pack release information is missing. Obtain the complete Rolling update.");
            return JsonSerializer.Deserialize<RoadPackRelease>(stream, Json)!;
        }
    }
    /// <summary>
    /// Without a filename this reads ActiveManifest; a JSON "null" document throws here rather than
    /// returning null.
    /// </summary>
    public static RoadInstallation ReadInstallation(string? filename = null) =>
        JsonSerializer.Deserialize<RoadInstallation>(File.ReadAllText(filename ?? ActiveManifest), Json)
        ?? throw new IOException("The installed road data manifest is empty.");
    /// <summary>
    /// Every failure, including a missing or unreadable manifest, is caught and turned into false
    /// plus a readable reason, so callers never see an exception.
    /// </summary>
    public static bool Available(out string description)
    {
        try
        {
            var data = ReadInstallation();
            // Only engine version 11.1 is accepted, and validated.json must exist; Install writes
            // that file only after its route checks pass.
            if (data.EngineVersion != "11.1" || data.GraphImportDate.Length == 0 ||
                !File.Exists(data.Java) || !File.Exists(Path.Combine(data.EngineRoot, "engine", "graphhopper-web-11.1.jar")) ||
                !File.Exists(Path.Combine(data.Directory, "validated.json")) || !Directory.Exists(Path.Combine(data.Directory, "graph")))
                throw new IOException("Some installed road data files are missing.");
            description = $"Installed: {data.Dataset} · source {data.SourceDate}\n{data.Coverage}\n" +
                (File.Exists(OwnManifest) ? "Rolling's own road data folder." : "Using the existing local road data installation.") +
                "\nChoose Check routing to verify the engine, or install the portable road pack.";
            return true;
        }
        catch (Exception ex)
        {
            description = "Offline UK road data is not ready.\n" + ex.Message + "\nInstall the separate UK road pack from a folder or USB drive.";
            return false;
        }
    }
    /// <summary>
    /// Resolves a relative path under root and rejects anything that escapes it. Example: root
    /// "C:\R" and relative "..\x" resolve to "C:\x", which does not start with "C:\R\", so it
    /// throws. The trailing separator stops "C:\R2" from passing as a child of "C:\R".
    /// </summary>
    static string Child(string root, string relative)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
            throw new IOException("Road pack contains an unsafe file path.");
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Road pack contains a path outside its folder.");
        return full;
    }
    /// <summary>
    /// Safe to call before Install; it checks only paths and the manifest, not the listed files
    /// themselves.
    /// </summary>
    public static RoadPackManifest Inspect(string folder)
    {
        var manifestPath = Child(folder, "roadpack.json");
        // The size check runs before reading, so a huge file is never loaded into memory.
        if (new FileInfo(manifestPath).Length > 2_000_000)
            throw new IOException("Road pack manifest is too large.");
        var manifestBytes = File.ReadAllBytes(manifestPath);
        // The whole manifest must hash exactly to the release value, so any edit to roadpack.json,
        // even whitespace, rejects the pack.
        if (!Convert.ToHexString(SHA256.HashData(manifestBytes)).Equals(Release.ManifestSha256,
                StringComparison.OrdinalIgnoreCase))
            throw new IOException("This is not the verified UK road pack for this Rolling build. Select the folder containing the supplied roadpack.json.");
        var manifest = JsonSerializer.Deserialize<RoadPackManifest>(manifestBytes, Json)
            ?? throw new IOException("Road pack manifest is empty.");
        // Requires version 1, between 10 and 2000 entries, at most 10 GB in total, non-negative
        // sizes, 64-hex-digit hashes, and paths unique regardless of case.
        if (manifest.Version != 1 || manifest.Files.Count < 10 || manifest.Files.Count > 2000 ||
            manifest.Files.Sum(f => f.Bytes) > 10_000_000_000 || manifest.Files.Any(f => f.Bytes < 0 || !Regex.IsMatch(f.Sha256, "^[A-Fa-f0-9]{64}$")) ||
            manifest.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Count)
            throw new IOException("Road pack manifest is invalid.");
        // Only confirms each path stays inside the folder; whether the files exist is checked
        // during copying.
        foreach (var file in manifest.Files) Child(folder, file.Path);
        Child(folder, manifest.JavaPath);
        return manifest;
    }
    /// <summary>
    /// Writes to a uniquely named sibling such as "active.json.&lt;32 hex&gt;.tmp", then replaces
    /// the target in one move. Readers therefore see either the old file or the new one. The
    /// finally block removes the temp file if serialising or moving fails.
    /// </summary>
    static void Atomic(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    public static async Task<RoadInstallation> Install(string folder, IProgress<RoadPackProgress>? progress, CancellationToken token, string? installRoot = null)
    {
        var manifest = Inspect(folder);
        var root = Path.GetFullPath(installRoot ?? Root); Directory.CreateDirectory(root);
        // Held with no sharing until Install returns, so a second Install on the same root fails
        // to open it.
        using var installLock = new FileStream(Path.Combine(root, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        long total = manifest.Files.Sum(f => f.Bytes);
        var drive = new DriveInfo(Path.GetPathRoot(root)!);
        // Needs 512 MB beyond the pack itself. For example, a 3,000,000,000-byte pack requires at
        // least 3,512,000,000 bytes free.
        if (drive.AvailableFreeSpace < total + 512_000_000) throw new IOException("There is not enough free disk space for the road pack plus working space.");
        // A new folder per attempt means a failed attempt never touches the active installation.
        var stage = Child(root, "install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        bool activated = false;
        try
        {
            long done = 0; var buffer = new byte[1024 * 1024]; long lastUpdate = 0;
            foreach (var file in manifest.Files)
            {
                token.ThrowIfCancellationRequested();
                var source = Child(folder, file.Path);
                var target = Child(stage, file.Path);
                // A length mismatch is caught before any copying. The hash check after the copy
                // catches content damage.
                if (new FileInfo(source).Length != file.Bytes) throw new IOException("Road pack file is missing or damaged: " + file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // CreateNew would fail on a repeated target, but Inspect has already rejected
                // duplicate paths.
                await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, true))
                await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length, true))
                {
                    int read;
                    while ((read = await input.ReadAsync(buffer, token)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                        hash.AppendData(buffer, 0, read);
                        done += read;
                        // Progress is reported at most about once every 100 ms, so the UI is not
                        // flooded for each 1 MB buffer.
                        if (Environment.TickCount64 - lastUpdate > 100) { lastUpdate = Environment.TickCount64; progress?.Report(new RoadPackProgress("Copying and verifying UK roads", done, total)); }
                    }
                }
                if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Road pack checksum failed: " + file.Path);
            }
            progress?.Report(new RoadPackProgress("Checking driving, walking and cycling routes", 0, 0));
            var installed = manifest.Data;
            // The staging folder becomes the live installation, so these paths stay valid after
            // activation.
            installed.EngineRoot = stage; installed.Java = Child(stage, manifest.JavaPath); installed.Directory = Child(stage, "dataset");
            await Validate(installed, token);
            token.ThrowIfCancellationRequested();
            var current = Path.Combine(root, "active.json");
            // Keeps the old manifest as previous.json before it is overwritten.
            if (File.Exists(current)) File.Copy(current, Path.Combine(root, "previous.json"), true);
            Atomic(Path.Combine(stage, "installation-check.json"), new
            {
                VerifiedUtc = DateTimeOffset.UtcNow, PackManifestSha256 = Release.ManifestSha256, FilesVerified = manifest.Files.Count,
                Profiles = new[] { "car", "foot", "bike" }
            });
            // Routing and road status require validated.json in the dataset folder, so the passed
            // check is recorded there as well.
            File.Copy(Path.Combine(stage, "installation-check.json"), Path.Combine(installed.Directory, "validated.json"), true);
            // Activation is this single atomic replace. Everything before it can fail without
            // changing which installation is active.
            Atomic(current, installed);
            activated = true;
            progress?.Report(new RoadPackProgress("Installed and route checks passed", total, total));
            return installed;
        }
        finally
        {
            // Cleanup deletes only a folder under root whose name starts with "install-", so a
            // wrong path can never remove something else.
            if (!activated && Directory.Exists(stage))
            {
                var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(stage);
                if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(full).StartsWith("install-", StringComparison.Ordinal))
                    Directory.Delete(full, true);
            }
        }
    }
    /// <summary>
    /// Starts the engine on a check port, waits for it to report the expected graph, routes once
    /// per profile and then stops it.
    /// </summary>
    static async Task Validate(RoadInstallation data, CancellationToken token)
    {
        // Binding the check port briefly detects another validation or engine already using it.
        try { var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 18992); probe.Start(); probe.Stop(); }
        catch (System.Net.Sockets.SocketException) { throw new IOException("Another road-data preparation is running. Finish it before installing this pack."); }
        var config = File.ReadAllText(Path.Combine(data.Directory, "config.yml"));
        var checkConfig = Path.Combine(data.Directory, "verify-config.yml");
        // Sets the check port in a copy of the config, leaving config.yml unchanged.
        File.WriteAllText(checkConfig, config.Replace("port: 18989", "port: 18992"));
        var info = new ProcessStartInfo(data.Java) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = data.Directory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "-Xmx3g", "-jar", Path.Combine(data.EngineRoot, "engine", "graphhopper-web-11.1.jar"), "server", "verify-config.yml" })
            info.ArgumentList.Add(a);
        using var process = Process.Start(info) ?? throw new IOException("The road engine did not start.");
        using var log = new StreamWriter(Path.Combine(data.Directory, "install-engine.log")) { AutoFlush = true };
        var gate = new object();
        // Output and error events can arrive on different threads, so writes to the log share one
        // lock.
        void WriteLog(string? line) { if (line != null) lock (gate) log.WriteLine(line); }
        process.OutputDataReceived += (_, e) => WriteLog(e.Data);
        process.ErrorDataReceived += (_, e) => WriteLog(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            using var http = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
            { Timeout = TimeSpan.FromSeconds(10) };
            bool ready = false;
            // Polls for up to 120 attempts, one second apart; an attempt can take longer when a
            // request waits for the ten-second timeout.
            for (int attempt = 0; attempt < 120; attempt++)
            {
                token.ThrowIfCancellationRequested();
                if (process.HasExited) throw new IOException("Road engine stopped during validation. Check the supplied data pack.");
                try
                {
                    using var response = await http.GetAsync("http://127.0.0.1:18992/info", token);
                    if (response.IsSuccessStatusCode)
                    {
                        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
                        // An answer from a different engine version or graph build fails at once
                        // instead of retrying.
                        if (document.RootElement.GetProperty("version").GetString() != data.EngineVersion || document.RootElement.GetProperty("import_date").GetString() != data.GraphImportDate)
                            throw new IOException("The prepared graph identity does not match this road pack.");
                        ready = true; break;
                    }
                }
                catch (HttpRequestException) { }
                // The client's ten-second timeout is a slow answer, not a stop: try again.
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
                await Task.Delay(1000, token);
            }
            if (!ready) throw new IOException("The road engine did not become ready within two minutes.");
            // A short fixed route must have a positive distance for car, foot and bike alike.
            foreach (var mode in new[] { "car", "foot", "bike" })
            {
                using var route = await http.PostAsJsonAsync("http://127.0.0.1:18992/route", new
                {
                    points = new[] { new[] { -1.47019, 53.38084 }, new[] { -1.47125, 53.38183 } },
                    profile = mode, points_encoded = false, calc_points = true, instructions = false
                }, token);
                route.EnsureSuccessStatusCode();
                using var result = JsonDocument.Parse(await route.Content.ReadAsStringAsync(token));
                if (result.RootElement.GetProperty("paths")[0].GetProperty("distance").GetDouble() <= 0)
                    throw new IOException("The " + mode + " route check failed.");
            }
        }
        finally
        {
            // Kills the whole process tree and waits without the caller's token, so the engine is
            // stopped and the temporary config is deleted even after cancellation.
            if (!process.HasExited) process.Kill(true);
            await process.WaitForExitAsync(CancellationToken.None);
            process.WaitForExit();
            File.Delete(checkConfig);
        }
    }
}
