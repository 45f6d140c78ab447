using System.IO;
using System.Text.Json;
namespace B2BMiner;

public sealed partial class App : System.Windows.Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The edition is chosen at start: --rolling runs the rolling live intake, otherwise the
        // monthly snapshot edition runs. It is set before anything reads it. The live rolling
        // self-check reads the collected feed as the rolling edition, behind the developer registration.
        Rolling = args.Contains("--rolling") || args.Contains("--test-rolling") && args.Contains("--live");
        SharedRegistration.Brand.Configure(Rolling ? "b2b-contact-miner-rolling" : "b2b-contact-miner", Rolling ? "B2B Contact Miner Rolling" : "B2B Contact Miner", "0.1.10");
        string? Value(string name) { int at = Array.IndexOf(args, name); return at >= 0 && at + 1 < args.Length ? args[at + 1] : null; }
        // Self-checks run before profile, mutex and language setup. Each takes its folder after the
        // switch and returns 0 on pass and 1 on fail, leaving its pass or fail file there.
        if (Value("--test-core") is { } core) return Verification.Core(Path.GetFullPath(core));
        if (Value("--test-rolling") is { } rolling) return RollingVerification.Run(Path.GetFullPath(rolling), args.Contains("--live"));
        if (Value("--test-expanded") is { } expanded) return OnlineVerification.Expanded(Path.GetFullPath(expanded));
        if (Value("--test-registration") is { } registration) return OnlineVerification.Registration(Path.GetFullPath(registration));
        if (Value("--test-online") is { } online) return OnlineVerification.Run(Path.GetFullPath(online));
        if (Value("--test-real") is { } real) return OnlineVerification.Real(Path.GetFullPath(real));
        if (Value("--test-territory") is { } territory) return TerritoryVerification.Run(Path.GetFullPath(territory));
        if (Value("--test-territory-browser") is { } browser) return TerritoryVerification.Browser(Path.GetFullPath(browser));
        if (Value("--test-business-email") is { } email) return BusinessEmailVerification.Run(Path.GetFullPath(email));

        string profile = Value("--profile") is { } chosen ? Path.GetFullPath(chosen) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvaRa", "DesktopPOCs", Rolling ? "B2BContactMinerRolling" : "B2BContactMiner");
        Directory.CreateDirectory(profile);
        // The automation client runs before the single-instance check, because the open window of
        // this profile is the server it talks to. Refusals are written to the output file too.
        if (args.Contains("--call"))
        {
            // Without an output file the refusal goes to standard error.
            if (Value("--output") is not { } named) { Console.Error.WriteLine("--call needs --output RESULT.json"); return 1; }
            string output = Path.GetFullPath(named);
            try
            {
                using var request = JsonDocument.Parse(File.ReadAllText(Value("--input") ?? throw new ArgumentException("--call needs --input REQUEST.json")));
                var arguments = request.RootElement.TryGetProperty("arguments", out var given) ? given : JsonSerializer.SerializeToElement(new { });
                var result = Automation.Call(profile, request.RootElement.GetProperty("name").GetString()!, arguments).GetAwaiter().GetResult();
                Files.Write(output, result);
                return 0;
            }
            catch (Exception error) { Files.Write(output, new { error = error.Message }); return 1; }
        }

        // One instance per profile, named by the SHA-256 hex of its full path. The 0.1.0 lock is
        // held as well, so an older copy on the same profile and this one exclude each other.
        using var mutex = new Mutex(false, @"Local\B2BContactMiner-" + ProfileKey(profile));
        using var legacy = new Mutex(false, LegacyMutexName(profile));
        bool Take(Mutex m) { try { return m.WaitOne(0); } catch (AbandonedMutexException) { return true; } }
        if (!Take(mutex)) { System.Windows.MessageBox.Show("B2B Contact Miner is already open for this profile. Use its existing window."); return 0; }
        if (!Take(legacy)) { mutex.ReleaseMutex(); System.Windows.MessageBox.Show("An earlier B2B Contact Miner is open for this profile. Close it first."); return 0; }

        // Runs before any window is built, so the window's controls are translated as they load.
        SharedDesktop.DesktopLanguage.Initialize(profile);
        var app = new App();
        // Menu actions and async handlers do not catch their own exceptions; they are shown here
        // and the program keeps running.
        app.DispatcherUnhandledException += (_, e) => { System.Windows.MessageBox.Show(e.Exception.Message, "B2B Contact Miner — needs attention"); e.Handled = true; };
        try { return app.Run(new MainWindow(profile, args.Contains("--verify"))); }
        finally { legacy.ReleaseMutex(); mutex.ReleaseMutex(); }
    }
}

/// <summary>
/// Window titles of the edition chosen at start, as configured in Brand.
/// </summary>
public static class ProductIdentity
{
    public static string ShortTitle => SharedRegistration.Brand.WindowTitle;
    public static string Title => SharedRegistration.Brand.WindowTitle + " " + SharedRegistration.Brand.Version;
}
