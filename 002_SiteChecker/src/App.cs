/*
 * Main picks a run mode from the command-line switches and either runs it and exits with a code,
 * or starts the WPF window. The test, snapshot and PDF-text modes are checked first and never
 * touch the profile or the single-instance lock. Otherwise it configures the shared registration
 * brand, resolves and creates the profile folder, and may run a one-off connection test. It then
 * takes a per-profile named mutex, initializes interface language from that profile, and runs
 * MainWindow until it closes.
 */
using System.IO;
namespace SiteChecker;

public sealed class App : System.Windows.Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Snapshot mode hands args[2] to CHMasterStore as its first argument and args[1] as its
        // second, and writes both output files into the args[2] folder.
        if (args.Length == 3 && args[0] == "--test-ch-snapshot")
        {
            var master = new CHMasterStore(args[2], args[1]);
            master.ExportFiles(Path.Combine(args[2], "snapshot-mining-preview.json"));
            File.WriteAllText(Path.Combine(args[2], "SNAPSHOT-PASS.txt"), $"Companies {master.Companies.Count()}; pending websites {master.Mining.Pending.Length}; requests 0");
            return 0;
        }
        if (args.Length == 2 && args[0] == "--test-ch")
        {
            // Any failure is written to FAIL.txt in the given folder and ends with exit code 1.
            try { CHMasterTests.Run(args[1]); return 0; }
            catch (Exception ex) { File.WriteAllText(Path.Combine(args[1], "FAIL.txt"), ex.ToString()); return 1; }
        }
        if (args.Length == 3 && args[0] == "--pdf-text") return PdfText.Worker(args[1], args[2]);
        // Contains compares whole elements, so "--test" matches only that exact switch, at any
        // position.
        if (args.Contains("--test"))
        {
            try { Tests.Run().GetAwaiter().GetResult(); return 0; }
            catch (Exception ex) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "TEST-FAIL.txt"), ex.ToString()); return 1; }
        }

        SharedRegistration.Brand.Configure("site-checker", "Site Checker", "0.1.24");
        SharedRegistration.Brand.DescribeError = NetworkDiagnostics.Describe;
        SharedRegistration.Brand.UseSystemProxy = false;
        string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvaRa", "DesktopPOCs", "SiteChecker");
        int profileIndex = Array.IndexOf(args, "--profile");
        // --profile followed by a path replaces the default profile folder. A --profile without a
        // path after it is reported.
        if (profileIndex >= 0 && profileIndex == args.Length - 1) { System.Windows.MessageBox.Show("--profile needs a folder path after it."); return 1; }
        // The full path matters because it is hashed into the mutex name below, so a relative
        // spelling becomes absolute first.
        if (profileIndex >= 0) profile = Path.GetFullPath(args[profileIndex + 1]);
        Directory.CreateDirectory(profile);
        // This runs before the mutex is taken, so a connection test is never blocked by an open
        // window.
        if (args.Contains("--connection-test"))
        {
            using var discovery = new Discovery();
            var result = discovery.TestConnection("https://qualanix.com/").GetAwaiter().GetResult();
            result.Save(profile);
            // Exit code 0 for a 2xx status, 2 for any other status.
            return result.HttpStatus is >= 200 and < 300 ? 0 : 2;
        }

        // The default profile uses the fixed suffix "0"; a custom profile uses the SHA-256 hex of
        // its path, so each distinct profile folder allows its own single instance.
        using var mutex = new System.Threading.Mutex(false, @"Local\SiteChecker-" + (profileIndex >= 0 ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(profile))) : "0"));
        bool owned;
        // An abandoned mutex still passes ownership to this wait, so it counts as owned.
        try { owned = mutex.WaitOne(0); } catch (System.Threading.AbandonedMutexException) { owned = true; }
        if (!owned) { System.Windows.MessageBox.Show("Site Checker is already open. Use its existing window."); return 0; }

        SharedDesktop.DesktopLanguage.Initialize(profile);
        System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        var app = new App();
        // Marking the exception handled keeps the application running after the message is shown.
        app.DispatcherUnhandledException += (_, e) => { System.Windows.MessageBox.Show(e.Exception.Message, "Site Checker — needs attention"); e.Handled = true; };
        try { return app.Run(new MainWindow(profile, args.Contains("--verify"))); }
        finally { mutex.ReleaseMutex(); }
    }
}
