/*
 * Tests for the shared desktop and registration libraries: the offline lease self-test, licence
 * calls against a service that refuses everything, and atomic preference saving. xUnit builds a
 * new instance for each test, so the constructor configures Brand before every one.
 */
using System.Text.Json;
using LicenceServiceStub;
using SharedDesktop;
using SharedRegistration;
using Xunit;
namespace ProjectTests;

public class SharedTests
{
    public SharedTests() => Brand.Configure("site-checker", "Site Checker", "0.1.24");

    [Fact]
    public void OfflineLeaseSelfTestPasses()
    {
        // Verification.Run returns one line per check, and every line must start with "PASS ".
        var checks = Verification.Run();
        Assert.Equal(11, checks.Length);
        Assert.All(checks, check => Assert.StartsWith("PASS ", check));
    }

    [Fact]
    public async Task RefusingServiceKeepsEveryLicenceCheckInForce()
    {
        // The stub answers on the client's configured endpoint until disposed at the end of the
        // test.
        using var service = new RefusingLicenceService(LicensingClient.Configuration.Endpoint);
        var refused = await Assert.ThrowsAsync<LicenceApiException>(() => LicensingClient.Call("email/request", new() { ["email"] = "user@example.invalid" }));
        // An authoritative refusal leaves no active licence, so the production gate throws with
        // its trial message.
        Assert.True(refused.Authoritative);
        Assert.Contains("refused by the local licence-service stand-in (action \"email/request\")", refused.Message);
        Assert.False(LicensingClient.HasActive());
        var production = await Assert.ThrowsAsync<ArgumentException>(LicensingClient.RequireProduction);
        Assert.StartsWith("Start a trial or check Registration & trials before production export.", production.Message);
    }

    [Fact]
    public void AtomicSaveWritesWhatTheSettingsReadersRead()
    {
        string file = Path.Combine(Path.GetTempPath(), "h2-" + Guid.NewGuid().ToString("N"), "Desktop", "desktop-preferences.json");
        var state = new PreferenceState { StartupWorkspace = "start.siteworkspace", Workspace = new() { Product = "Site Checker", Views = new() { ["Crawl seconds"] = 90 } } };
        // The second save replaces an existing file. The single-file assertion shows that no
        // temporary file is left beside it.
        DesktopSettings.AtomicSave(file, state);
        DesktopSettings.AtomicSave(file, state);
        var read = JsonSerializer.Deserialize<PreferenceState>(File.ReadAllText(file))!;
        Assert.Equal(("start.siteworkspace", "Site Checker", 90.0), (read.StartupWorkspace, read.Workspace.Product, read.Workspace.Views["Crawl seconds"]));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!));
        // Removes the whole unique temporary folder, two levels above the file.
        Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(file)!)!, true);
    }
}
