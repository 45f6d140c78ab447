/*
 * Runs an offline WebView2 self-test and returns its result as the process exit code. A hidden WPF
 * window loads a fixed search-results page. The window's Loaded handler then runs
 * TerritoryWeb.ReadResults on that page and checks the hits with TerritoryWeb.Rank. With
 * --live-tianhu it also renders a live site and checks it with TerritoryWeb.InspectHtml. The
 * handler writes a pass or fail file into the profile folder and ends the application with code 0
 * or 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace B2BMiner;

public static partial class TerritoryVerification
{
    public static int Browser(string profile)
    {
        // With explicit shutdown the application runs until Shutdown is called, so only the Loaded
        // handler's Shutdown or Shutdown(1) ends Run.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var browser = new Microsoft.Web.WebView2.Wpf.WebView2();
        try
        {
            // Creation properties only take effect if set before the core is created by
            // EnsureCoreWebView2Async, so this must precede the Loaded handler. Browser data is
            // kept under the profile.
            browser.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties { UserDataFolder = Path.Combine(profile, "browser-fixture") };
            var window = new Window { Content = browser, Width = 800, Height = 520, ShowInTaskbar = false };
            // This async lambda is an event handler with no caller to observe a failure, so every
            // exception must be caught below and turned into the fail file.
            window.Loaded += async (_, _) =>
            {
                try
                {
                    await browser.EnsureCoreWebView2Async();
                    var navigated = new TaskCompletionSource();
                    // The lambda captures the variable navigated, not its current value, so the
                    // same handler completes the new source assigned before the live navigation.
                    // TrySetResult makes repeated completions harmless.
                    browser.NavigationCompleted += (sender, e) => navigated.TrySetResult();
                    browser.NavigateToString(@"<!doctype html><html><title>Search results</title><body>
<div id=""search""><a href=""https://plover.example""><h3>Plover Print Limited</h3></a></div>
<main id=""main""><div data-hveid=""organic""><h3><a href=""https://www.google.co.uk/goto?q=opaque"" data-url=""https://www.facebook.com/profile.php?id=61560019527788"">Peckish sandwich bar</a></h3><span>Sandwich bar located in Mexborough.</span></div>
<div id=""rhs""><h3><a href=""https://burnley.example"">Burnley business</a></h3></div>
<div><h3><a href=""https://www.google.co.uk/goto?q=otheropaque"">Opaque destination</a></h3></div></main>
<div id=""b_results""><ul><li class=""b_algo""><h2><a href=""https://www.facebook.com/ploverprint"">Plover Print Limited</a></h2></li></ul></div>
<div class=""snippet"" data-type=""web""><a class=""title"" href=""https://brave.example"">Brave business result</a></div>
<div class=""snippet"" data-type=""web"">
   <a href=""https://search.brave.com/go/v1#opaque-browser-link""><h3>Smash Burger, Fries &amp; Shake Deals | Brooklyn Smash Burgers</h3></a>
   <div>Brooklynsmashburgers<br>https://brooklynsmashburgers.co.uk</div><p>Smash Burgers in West Yorkshire WF10 3HQ.</p>
</div>
<div class=""snippet"" data-type=""web""><a href=""https://search.brave.com/go/v1#unclear"">Unclear result</a></div>
<article data-testid=""result""><h2><a href=""https://duck.example"">DuckDuckGo business result</a></h2></article>
<div class=""results-standard""><h2><a href=""https://mojeek.example"">Mojeek business result</a></h2></div>
<a href=""https://unrelated.example"">Navigation</a>
</body></html>");
                    // If navigation does not complete in time, WaitAsync throws a
                    // TimeoutException, which ends the run as a failure.
                    await navigated.Task.WaitAsync(TimeSpan.FromSeconds(15));
                    // ExecuteScriptAsync returns the script's result as JSON text, which is
                    // deserialized with the shared options.
                    var page = JsonSerializer.Deserialize<TerritorySearchPage>(await browser.ExecuteScriptAsync(TerritoryWeb.ReadResults.Value), Files.Json);
                    // The page must yield exactly seven hits and two unresolved links. One hit
                    // must end in that profile id and carry the Mexborough snippet, and no hit may
                    // come from the burnley.example panel.
                    if (page?.Hits.Length != 7 || !page.Hits.Any(hit => hit.Url.EndsWith("61560019527788") && hit.Snippet.Contains("Mexborough")) || page.Unresolved != 2 || page.Hits.Any(hit => hit.Url.Contains("burnley.example")))
                    {
                        throw new Exception("Browser result extraction lost the Mexborough card or retained the wrong panel.");
                    }
                    // Single throws unless Rank returns exactly one hit, so a missing or
                    // duplicated match also fails. The expected URL carries a trailing slash.
                    if (TerritoryWeb.Rank(new Company { Number = "15399081", Name = "BROOKLYN SMASH BURGERS LIMITED", Postcode = "WF10 3HQ" }, page.Hits, 20).Single().Url != "https://brooklynsmashburgers.co.uk/")
                    {
                        throw new Exception("The Brooklyn result did not use the visible Brave breadcrumb.");
                    }

                    if (Environment.GetCommandLineArgs().Contains("--live-tianhu"))
                    {
                        navigated = new TaskCompletionSource();
                        browser.CoreWebView2.Navigate("https://tianhurestaurant.co.uk/");
                        await navigated.Task.WaitAsync(TimeSpan.FromSeconds(30));
                        // The page HTML is cut to 1,800,000 characters and the visible text to
                        // 500,000 before being returned.
                        var snapshot = JsonSerializer.Deserialize<TerritoryWeb.ContactSnapshot>(await browser.ExecuteScriptAsync(@"(() => ({ url: location.href, html: document.documentElement.outerHTML.slice(0,1800000),
    text: (document.body?.innerText || '').slice(0,500000) }))()"), Files.Json);
                        // A destination rejected by TerritoryWeb.Allowed fails the run before any
                        // inspection. The accepted address is passed on as liveUri.
                        if (!TerritoryWeb.Allowed(snapshot.Url, out var liveUri))
                        {
                            throw new Exception("Unexpected live browser destination.");
                        }

                        var finding = TerritoryWeb.InspectHtml(new Company { Number = "16611769", Name = "TIAN HUA TAKEAWAY LIMITED" }, liveUri, snapshot.Html, snapshot.Text);
                        Files.Write(Path.Combine(profile, "tianhu-browser.json"), finding);
                        // A pass needs the phone to be found while the identity result still reads
                        // as needing review.
                        if (!finding.Phones.Contains("+442089092888") || finding.Identity != "Source identity needs review")
                        {
                            throw new Exception("The live rendered Tian Hu phone was not extracted separately from identity review.");
                        }

                        File.WriteAllText(Path.Combine(profile, "tianhu-browser-pass.txt"), "Live WebView2 snapshot returned +442089092888 with source evidence; selected company remains unverified.");
                    }

                    File.WriteAllText(Path.Combine(profile, "territory-browser-pass.txt"), "Packaged WebView2 fixtures passed for five engines, the Brooklyn result using its visible Brave breadcrumb, Google wrapper data and unresolved links. The unrelated knowledge panel was excluded.");
                    app.Shutdown();
                }
                catch (Exception failure)
                {
                    File.WriteAllText(Path.Combine(profile, "territory-browser-fail.txt"), failure.ToString());
                    app.Shutdown(1);
                }
            };
            // Run blocks until Shutdown and returns the exit code passed to it, 0 on pass and 1 on
            // failure.
            return app.Run(window);
        }
        finally { browser.Dispose(); }
    }
}
