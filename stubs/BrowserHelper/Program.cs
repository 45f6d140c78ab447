// Console start of the browser-helper stand-in (BrowserHelper.cs):
//   discover [--profile <folder>] [--base <address>]   hands the saved Chrome plan back as a run
//   mine [--profile <folder>] [--base <address>]       starts the Chrome mining queue and serves it until it is empty or paused
// The profile defaults to Site Checker's own; without --base the pages are fetched from their real addresses.
using SiteChecker;
string Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : "";
string profile = Option("--profile") is { Length: > 0 } p ? p : BrowserMiningBroker.DefaultProfile;
using var helper = new BrowserHelperStub.BrowserHelper(Option("--base") is { Length: > 0 } b ? new Uri(b) : null);
if (args.FirstOrDefault() == "discover") { var run = await helper.Discover(profile); Console.WriteLine($"Run {run.Id}: {run.Pages.Count} pages, {run.Websites.Count} websites. Use \"Load Chrome results\"."); }
else if (args.FirstOrDefault() == "mine") Console.WriteLine($"{await helper.Mine(new BrowserMiningBroker(profile))} results submitted. Use \"Import completed evidence\".");
else Console.WriteLine("Usage: discover|mine [--profile <folder>] [--base <address>]");
