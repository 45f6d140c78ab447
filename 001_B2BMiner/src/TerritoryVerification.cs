/*
 * Runs a self-check of the territory research pipeline against fixed fixtures and returns 0 when
 * every expectation holds or 1 at the first failure. Run builds in-memory companies, search hits
 * and HTML snippets. It feeds them to TerritoryWeb ranking, query building, URL filtering and page
 * inspection. It then drives a TerritoryDiscovery through a multi-engine batch and a
 * TerritoryStore through saving, reloading, opt-outs and exports. Two HttpMessageHandler fixtures
 * give Mine canned HTTP responses. Later checks reuse state built by earlier ones, so the order of
 * the steps matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace B2BMiner;

/// <summary>Checks for the public-source extraction, mapping hand-off and CRM persistence.</summary>
public static partial class TerritoryVerification
{
    /// <summary>
    /// Profile is the folder that receives the pass or fail file, the settings and store subfolders
    /// and any live snapshots. The checks run strictly in sequence. The first false expectation
    /// stops the remaining checks.
    /// </summary>
    public static int Run(string profile)
    {
        // Records the description of each passed check in the order it ran. It is written to disk
        // only when the whole run succeeds.
        var pass = new List<string>();
        // The description doubles as the exception message, so the fail file names the check that
        // broke. It is added to the pass list only after the condition has held.
        void Expect(bool condition, string why) { if (!condition) throw new Exception(why); pass.Add(why); }
        // Any exception, whether from Expect or from the code under test, lands in the catch. The
        // catch writes the full exception text to a fail file and returns 1. Files written earlier
        // in the run are left in place.
        try
        {
            // Shared fixture with coordinates and a registration number. It is reused for ranking,
            // page inspection and the store checks below.
            var company = new Company { Number = "00123456", Name = "Westmere Print Limited", Status = "Active", Address = "Registry office", Latitude = 53.4, Longitude = -1.2 };
            var area = new Area { Latitude = 53.4, Longitude = -1.2, RadiusMiles = 10 };
            // The input holds the same company twice, one company about 2.2 degrees of latitude
            // south (far beyond the 10-mile radius) and one with no coordinates. Exactly one copy
            // of the located match must come back.
            Expect(MainWindow.CompaniesInArea([company, company, new Company { Latitude = 51.2, Longitude = -1 }, new Company()], area).SequenceEqual([company]), "Area handoff includes all located matches, excludes outside and unmapped companies, deduplicates");
            // Seven hits cover a registry page, a registry mirror, a formation agent, a
            // search-engine redirect wrapping the business root, a page on the same host, a social
            // profile and an unrelated result.
            var ranked = TerritoryWeb.Rank(company, [
                new TerritorySearchHit("https://find-and-update.company-information.service.gov.uk/company/00123456", "Westmere Print Limited", "Active", ""),
                new TerritorySearchHit("https://companystack.co.uk/company/00123456", "Westmere Print Limited", "Active", ""),
                new TerritorySearchHit("https://formation.example/westmere", "Westmere Print Limited", "Company formation agent", ""),
                new TerritorySearchHit("https://www.google.co.uk/url?q=https%3A%2F%2Fwestmere.example%2F", "Westmere Print Limited", "Sign and print", ""),
                new TerritorySearchHit("https://westmere.example/contact", "Westmere Print Limited", "Sign and print", ""),
                new TerritorySearchHit("https://www.facebook.com/westmereprint", "Westmere Print Limited", "Westmere Print Limited", ""),
                new TerritorySearchHit("https://other.example", "Unrelated garage", "", "")
            ]);
            // Only two may survive, with the social profile first. The website entry must carry
            // the decoded redirect target rather than the wrapper URL. The second page on that
            // host must be dropped.
            Expect(ranked.Count == 2 && ranked[0].SourceType == "Social profile" && ranked[1].Url == "https://westmere.example/", "Ranks business social and website results, removes registrations and agents, deduplicates host");
            // Every listed engine must build a search URL whose query text includes the company
            // name.
            Expect(TerritoryWeb.Engines.All(e => TerritoryWeb.SearchUrl(e, company, "").Query.Contains("Westmere")), "Each search engine is wired to the selected company query");
            // Its address puts the town in the second comma-separated segment, which the local
            // query below relies on.
            var peckish = new Company { Number = "15671018", Name = "PECKISH SANDWICH BAR LTD", Address = "18A ADWICK ROAD, MEXBOROUGH, S64 0DB, ENGLAND", Postcode = "S64 0DB" };
            // The default query quotes the full registered name and the number. The fallback drops
            // the trailing LTD and pairs the quoted trading name with the quoted town.
            Expect(TerritoryWeb.Query(peckish) == "\"PECKISH SANDWICH BAR LTD\" \"15671018\"" && TerritoryWeb.LocalQuery(peckish) == "\"PECKISH SANDWICH BAR\" \"MEXBOROUGH\"", "The default search starts with the registration and has a local trading-name fallback");
            // The hits cover a redirect-wrapped social profile in the right town, a social profile
            // in another city, a takeaway menu listing in the town, a page with a different
            // postcode and a registry mirror.
            var rankedPeckish = TerritoryWeb.Rank(peckish, [
                new TerritorySearchHit("https://google.co.uk/goto?url=https%3A%2F%2Ffacebook.com%2Fprofile.php%3Fid%3D61560019527788", "Peckish sandwich bar", "Sandwich bar located in Mexborough.", ""),
                new TerritorySearchHit("https://facebook.com/peckishglasgow", "Peckish Sandwich Bar - Home", "Peckish Sandwich Bar, Glasgow, UK.", ""),
                new TerritorySearchHit("https://www.rotherhameats.co.uk/takeaways/peckish/menu", "Peckish Sandwich Bar", "Breakfasts delivered in Mexborough.", ""),
                new TerritorySearchHit("https://other.example/peckish", "Peckish Sandwich Bar", "10 Lowerhouse Ln, Burnley BB12 6HU", ""),
                new TerritorySearchHit("https://companystack.co.uk/company/15671018", "Peckish Sandwich Bar Ltd", "15671018", "")
            ]);
            // The expected order is the unwrapped social profile, then the menu listing classed as
            // a business listing.
            Expect(rankedPeckish.Count == 2 && rankedPeckish[0].SourceType == "Social profile" && rankedPeckish[1].SourceType == "Business listing", "Keeps the Mexborough social and menu results while rejecting the Burnley shop, Glasgow page and registry copy");
            // A directory page whose main block holds the business phone and a publisher mailto.
            // Its footer carries a different number.
            var listing = TerritoryWeb.InspectHtml(peckish, new Uri("https://mexborough.online/business/food-and-drink/peckish-sandwich-bar/"), """
<title>Peckish Sandwich Bar</title><meta name="description" content="Sandwich bar in Mexborough">
<main><h1>Peckish Sandwich Bar</h1><div>Serving breakfast<br>18A Adwick Road,<br>Mexborough,<br>S64 0DB</div>
<a href="tel:07342 116574">Business phone</a><a href="mailto:operator@mexborough.online">Directory support</a></main>
<footer><a href="tel:01282441177">Other number</a></footer>
""");
            // Only the main-block phone survives, with the leading 0 replaced by +44 and the
            // spaces removed. The publisher email is dropped. The address lines split by br tags
            // must come back joined.
            Expect(listing.Phones.SequenceEqual(["+447342116574"]) && listing.Emails.Length == 0 && listing.Addresses.Any(a => a.Contains("18A Adwick Road")), "Business listing mines the matching phone and address without the publisher contact");
            // A contact left with the automatic postal outcome, a physical address and one audit
            // event on the physical channel.
            var stale = new TerritoryContact { Outcome = "Card, leaflet or post needed", PhysicalAddress = peckish.Address, History = [new TerritoryEvent(DateTimeOffset.UtcNow, "Card, leaflet or post needed", "physical", "", "Search results were excluded or could not be matched to the selected company.")] };
            // Clearing must report true and blank the outcome, while the single history event
            // stays in place.
            Expect(TerritoryStore.ClearAutomaticPhysical(stale) && stale.Outcome == "" && stale.History.Count == 1, "Recovers prior automatic postal suggestion while keeping its audit history");
            // A different outcome text, which the next check treats as a deliberate postal choice.
            stale.Outcome = "Post a card or leaflet";
            Expect(!TerritoryStore.ClearAutomaticPhysical(stale), "Explicit postal decision is retained");
            var crusty = new Company { Number = "10454124", Name = "CRUSTY PIZZERIA LIMITED", Address = "38 WAKEFIELD ROAD, ACKWORTH, PONTEFRACT, WF7 7AB, ENGLAND", Postcode = "WF7 7AB" };
            var crustyWeb = new TerritorySearchHit("https://crustypizzeria.com/", "Crusty Pizzeria", "38 Wakefield Road, Ackworth, WF7 7AB", "");
            var hygiene = new TerritorySearchHit("https://foodhygienerating.co.uk/establishment/crusty-pizzeria", "Crusty Pizzeria", "WF7 7AB", "");
            var scores = new TerritorySearchHit("https://www.scoresonthedoors.org.uk/business/crusty-pizzeria-1179276.html", "Crusty Pizzeria", "WF7 7AB", "");
            // The pizzeria website must be the only ranked result once both hygiene-rating hits
            // are removed. Allowed must also reject a subdomain of a hygiene host and a
            // cloud-storage filing link, and accept an ordering-platform subdomain. The out value
            // is discarded here and in the later filter checks.
            Expect(TerritoryWeb.Rank(crusty, [hygiene, scores, crustyWeb]).Single().Url == crustyWeb.Url && !TerritoryWeb.Allowed("https://sub.foodscores.co.uk/crusty", out _) && !TerritoryWeb.Allowed("https://s3.eu-west-2.amazonaws.com/document-api-images-live.ch.gov.uk/docs/abc", out _) && TerritoryWeb.Allowed("https://spiceroom.orderyoyo.co.uk/", out _), "Audit keeps the Crusty website and dedicated ordering pages, and filters hygiene sites, mirrors and filing downloads");
            // All three registry-data aggregator hosts, each reached through a www prefix, must be
            // refused.
            Expect(new[] { "companieslist.co.uk", "bizstats.co.uk", "getthedata.com" }.All(host => !TerritoryWeb.Allowed($"https://www.{host}/10298393-podge-limited", out _)), "The three Podge results in the feedback screenshot are excluded");
            // A page whose title, description and body are unrendered template bindings.
            var rendered = TerritoryWeb.InspectHtml(new Company { Number = "15399081", Name = "BROOKLYN SMASH BURGERS LIMITED", Postcode = "WF10 3HQ" }, new Uri("https://brooklynsmashburgers.co.uk/"), """
<title ng-bind="title"></title><meta name="description" content="{{checkContent(curPageData.description)}}">
<main>{{checkContent(curPageData.body)}}</main>
""");
            // The description must stay empty and the status must ask for browser rendering, so
            // template text is never kept as contact data.
            Expect(rendered.Description == "" && rendered.Status.Contains("needs browser rendering"), "A script-rendered storefront prompts opening the browser without recording placeholder contact text");
            // A unique subfolder guarantees the settings start from their defaults on every run.
            string settingsProfile = Path.Combine(profile, "settings-" + Guid.NewGuid().ToString("N"));
            var searchSettings = new TerritorySearchSettings(settingsProfile);
            // Fresh settings tick Brave only.
            Expect(searchSettings.Engines.SequenceEqual(["Brave"]), "Fresh search preferences tick Brave only");
            searchSettings.Save(["Brave", "Google"], ["www.reviews.example"]);
            // Reloading from the same folder proves that Save wrote both lists to disk.
            searchSettings = new TerritorySearchSettings(settingsProfile);
            // The blocked entry was saved with a www prefix, yet it must still block another
            // subdomain of that domain. A host that merely ends with the same letters must stay
            // allowed.
            Expect(searchSettings.Engines.SequenceEqual(["Brave", "Google"]) && !TerritoryWeb.Allowed("https://region.reviews.example/one", out _, searchSettings.Blocked) && TerritoryWeb.Allowed("https://notreviews.example/", out _, searchSettings.Blocked), "Selected engines and domain exclusions persist and only match domain boundaries");
            // The discovery walks the saved engines in order, starting from the registration
            // query.
            var discovery = new TerritoryDiscovery(crusty, searchSettings.Engines, TerritoryWeb.Query(crusty));
            Expect(discovery.Pass is { Engine: "Brave", IsLocal: false } && discovery.Pass.Query.Contains("10454124"), "Multi-engine batch begins with the checked Brave engine and registration query");
            // The first page returns only hygiene-site hits, which the filters above reject.
            discovery.Accept(new TerritorySearchPage("", [hygiene, scores], false, 0), searchSettings.Blocked);
            // With nothing usable, the same engine must be retried with the local query before
            // moving on.
            Expect(discovery.Pass is { Engine: "Brave", IsLocal: true }, "A registry or hygiene-only pass tries the local query before advancing");
            // A usable website hit ends this engine's turn.
            discovery.Accept(new TerritorySearchPage("", [crustyWeb], false, 0), searchSettings.Blocked);
            // The next engine must start again from the registration query, not the local one.
            Expect(discovery.Pass is { Engine: "Google", IsLocal: false }, "Next checked engine uses the original query again");
            // The second engine returns another page on the same host and marks its query as
            // rewritten.
            discovery.Accept(new TerritorySearchPage("", [crustyWeb with { Url = "https://crustypizzeria.com/contact-us" }], false, 0, "", Rewritten: true), searchSettings.Blocked);
            var combined = discovery.Summary(false);
            // A null pass means every engine has been tried. The rewrite must force review.
            // Ranking the merged hits must leave one website credited to both engines.
            Expect(discovery.Pass is null && combined.NeedsReview && combined.Status.Contains("Google displayed a different search") && TerritoryWeb.Rank(crusty, combined.Hits).Single().Engines == "Brave, Google", "Merged results deduplicate a website, retain engine attribution and flag a rewritten query");
            // A separate batch over two engines with a free-text query, so the earlier discovery's
            // state is untouched.
            var blocked = new TerritoryDiscovery(crusty, ["Brave", "Bing"], "custom query");
            // The first engine returns only an attention message and no hits.
            blocked.Accept(new TerritorySearchPage("Search page needs attention in the browser.", [], false, 0), searchSettings.Blocked);
            // The second engine returns no hits with the boolean flag set, which the check's
            // description treats as a stopped search.
            blocked.Accept(new TerritorySearchPage("", [], true, 0), searchSettings.Blocked);
            // Empty pages from engines that were blocked or stopped must leave the survey needing
            // review. They must not count as a clean no-results outcome that would lead to post.
            Expect(blocked.Summary(false).NeedsReview && !blocked.Summary(false).NoResults, "Blocked or stopped engine leaves the combined survey incomplete rather than triggering a postal fallback");
            // Live checks need network access, so they run only when the matching switch is on the
            // command line.
            if (Environment.GetCommandLineArgs().Contains("--live-crusty"))
            {
                // Run is synchronous, so the async Mine is awaited by blocking on its result.
                var live = TerritoryWeb.Mine(crusty, "https://www.crustypizza.co.uk/terms-of-use", CancellationToken.None).GetAwaiter().GetResult();
                // The live result is written under the profile for later inspection, before the
                // assertion that might fail.
                Files.Write(Path.Combine(profile, "crusty-website.json"), live);
                Expect(live.Phones.Contains("+441977619977") && live.Source.Contains("crustypizza.co.uk"), "Live Crusty Pizza company site supplies the published business phone");
            }

            var edlington = new Company { Number = "16552448", Name = "EDLINGTON EATS LTD", Address = "1A OAKLAND TERRACE, NEW EDLINGTON, DONCASTER, DN12 1AA, ENGLAND", Postcode = "DN12 1AA" };
            // The hits are two review-site pages (one redirect-wrapped and on a different country
            // domain), a mobile review subdomain, a registry page, a takeaway menu listing and the
            // business website.
            var rankedEdlington = TerritoryWeb.Rank(edlington, [
                new TerritorySearchHit("https://www.tripadvisor.co.uk/Restaurant_Review-Edlington_Grill.html", "Edlington Grill", "1A Oakland Terrace DN12 1AA", ""),
                new TerritorySearchHit("https://google.co.uk/url?q=https%3A%2F%2Fwww.tripadvisor.com%2FRestaurant_Review", "Edlington Grill", "1A Oakland Terrace DN12 1AA", ""),
                new TerritorySearchHit("https://m.yelp.co.uk/biz/edlington-grill", "Edlington Grill", "1A Oakland Terrace DN12 1AA", ""),
                new TerritorySearchHit("https://find-and-update.company-information.service.gov.uk/company/16552448", "Edlington Eats Limited", "16552448", ""),
                new TerritorySearchHit("https://food.example/takeaways/edlington-grill/menu", "Edlington Grill", "1A Oakland Terrace DN12 1AA", ""),
                new TerritorySearchHit("https://edlingtongrill.uk/", "Edlington Grill", "1A Oakland Terrace DN12 1AA", "")
            ]);
            // The website must rank ahead of the menu listing. Every review and registry hit must
            // be gone.
            Expect(rankedEdlington.Count == 2 && rankedEdlington[0].Url == "https://edlingtongrill.uk/" && rankedEdlington[1].SourceType == "Business listing", "Edlington website ranks first, with Tripadvisor, Yelp and registry links excluded");
            // The review filter must cover other country domains of the same site and must not
            // catch a host that only contains the site name.
            Expect(!TerritoryWeb.Allowed("https://www.tripadvisor.com.au/Restaurant_Review", out _) && !TerritoryWeb.Allowed("https://www.tripadvisor.ie/Restaurant_Review", out _) && TerritoryWeb.Allowed("https://mytripadvisor.example/restaurant", out _), "Review filter covers country sites and checks domain boundaries");
            // Answers every request with a redirect to a review site, and counts the requests it
            // receives.
            var redirectedReview = new ReviewRedirectFixture();
            var reviewResult = TerritoryWeb.Mine(edlington, "https://edlington.example/", CancellationToken.None, redirectedReview).GetAwaiter().GetResult();
            // A single request proves the redirect target was checked and refused before any
            // second fetch. The status must say the result was excluded.
            Expect(redirectedReview.Requests == 1 && reviewResult.Status.Contains("excluded"), "A site redirect to Tripadvisor is excluded before contacting it");
            // Two street addresses share a house number and street. Only the first carries the
            // company's postcode.
            var edlingtonHtml = TerritoryWeb.InspectHtml(edlington, new Uri("https://edlington.example"), """
<title>Edlington Grill</title><h3>1A Oakland Terrace, Doncaster, DN12 1AA</h3>
<p>The published menu includes pizzas and kebabs, with local collection and delivery.</p>
<a href="tel:01709866667">Contact Edlington Grill</a>
<p>1A Oakland Terrace, Elsewhere AB12 3CD</p>
""");
            // Exactly one address may be kept, the one whose postcode matches the company.
            Expect(edlingtonHtml.Phones.Contains("+441709866667") && edlingtonHtml.Addresses.Length == 1 && edlingtonHtml.Addresses[0].Contains("DN12 1AA"), "Business-site contact headings supply a matching street and postcode");
            if (Environment.GetCommandLineArgs().Contains("--live-edlington"))
            {
                var live = TerritoryWeb.Mine(edlington, "https://edlington-grill.uk/", CancellationToken.None).GetAwaiter().GetResult();
                Files.Write(Path.Combine(profile, "edlington-website.json"), live);
                Expect(live.Phones.Contains("+441709866667") && live.Addresses.Any(a => a.Contains("Oakland Terrace") && a.Contains("DN12 1AA")), "Read the published phone and street address from the live Edlington Grill website");
            }

            if (Environment.GetCommandLineArgs().Contains("--live-listing"))
            {
                var live = TerritoryWeb.Mine(peckish, "https://mexborough.online/business/food-and-drink/peckish-sandwich-bar/", CancellationToken.None).GetAwaiter().GetResult();
                Files.Write(Path.Combine(profile, "peckish-listing.json"), live);
                Expect(live.Phones.Contains("+447342116574") && live.Emails.Length == 0 && live.Addresses.Any(a => a.Contains("18A Adwick Road", StringComparison.OrdinalIgnoreCase)), "Read the matching published phone and street address from the live Mexborough listing");
            }
            // A file URL and a loopback address must both be refused.
            Expect(!TerritoryWeb.Allowed("file:///C:/test", out _) && !TerritoryWeb.Allowed("http://127.0.0.1", out _), "Miner accepts public HTTP or HTTPS destinations");

            // Its website belongs to a business in a different town. Checks on this fixture
            // isolate extraction from company matching.
            var tiaHua = new Company { Number = "16611769", Name = "TIAN HUA TAKEAWAY LIMITED", Postcode = "WF10 3JJ", Address = "5 THE SQUARE, AIREDALE, CASTLEFORD, WF10 3JJ, ENGLAND" };
            // The phone appears in both the contact aside and the footer. The meta description
            // contains an entity-encoded br tag.
            var tiaHuaPage = TerritoryWeb.InspectHtml(tiaHua, new Uri("https://tianhurestaurant.co.uk/"), """
<head><title>Tian Hu Restaurant</title><meta name="description" content="Restaurant in Harrow. 498 Kenton Lane&lt;br&gt;Middlesex"></head>
<body><aside><h4>Contact</h4><p><font size="4">☎</font> 020 8909 2888</p>
<p>498 Kenton Lane, Belmont Circle,<br>Kenton Harrow, Middlesex,<br>HA3 8RD</p></aside>
<footer><p>020 8909 2888</p><p>office@tianhurestaurant.co.uk</p></footer></body>
""");
            // The two occurrences must collapse to one number. The identity must be flagged for
            // review. Evidence must use the form field, value and URL separated by middle dots.
            Expect(tiaHuaPage.Phones.SequenceEqual(["+442089092888"]) && tiaHuaPage.Identity == "Source identity needs review" && tiaHuaPage.Evidence.Contains("Phone · +442089092888 · https://tianhurestaurant.co.uk/"), "Tian Hu plain-text phone is deduplicated with source evidence independently of the unrelated selected company");
            // An email on the site's own domain is kept even without a legal-identity match. The
            // decoded br must not reach the description.
            Expect(tiaHuaPage.Emails.SequenceEqual(["office@tianhurestaurant.co.uk"]) && !tiaHuaPage.Description.Contains("<br>"), "Plain-text own-domain email survives missing legal identity and description markup is cleaned");
            // The four spellings are: digits split across inline tags with non-breaking and narrow
            // no-break spaces, +44 with a bracketed 0, the 0044 prefix, and zero-width spaces
            // between groups.
            string[] phoneForms = ["<span>020</span>&nbsp;<b>8909</b>&#8239;<span>2888</span>", "+44 (0)20 8909 2888", "0044 20 8909 2888", "020&#8203;8909&#8203;2888"];
            foreach (var phoneForm in phoneForms)
            {
                // Each spelling must normalise to the same single +44 number.
                Expect(TerritoryWeb.InspectHtml(tiaHua, new Uri("https://tianhurestaurant.co.uk/"), "<p>" + phoneForm + "</p>").Phones.SequenceEqual(["+442089092888"]), "Reads split/entity/international phone: " + phoneForm);
            }
            // The same digits are placed only in places that must not yield a phone: script,
            // style, a comment, hidden elements, an input value, a data attribute, a date, opening
            // hours, a long digit run, one digit group per paragraph and a reference code.
            var suppressedCandidates = TerritoryWeb.InspectHtml(tiaHua, new Uri("https://tianhurestaurant.co.uk/"), """
<script>const phone='02089092888';</script><style>.x{content:'02089092888'}</style>
<!-- 02089092888 --><p hidden>02089092888</p><div style="display:none">02089092888</div>
<input value="02089092888"><p data-phone="02089092888">Company 16611769</p>
<p>18-11-2026</p><p>12:00 - 14:30</p><p>01234567890123456789</p>
<p>020</p><p>8909</p><p>2888</p><p>Reference ABC02089092888XYZ</p>
""");
            Expect(suppressedCandidates.Phones.Length == 0, "Ignores code, comments, hidden content, form values, attributes, dates, hours, long identifiers and separate rows");
            // A JSON-LD graph whose contactPoint telephone is an array holding two spellings of
            // one number.
            var jsonLdPage = TerritoryWeb.InspectHtml(tiaHua, new Uri("https://tianhurestaurant.co.uk/"), """
<script type="application/ld+json">{"@graph":[{"@type":"Restaurant","name":"Tian Hu Restaurant",
"contactPoint":{"@type":"ContactPoint","telephone":["020 8909 2888","+44 20 8909 2888"]}}]}</script>
""");
            Expect(jsonLdPage.Phones.SequenceEqual(["+442089092888"]), "Reads structured contactPoint phone arrays without demanding a legal-name match");
            // The publisher number appears in a page header and footer, and also in a footer and
            // nav nested inside main.
            var plainListing = TerritoryWeb.InspectHtml(peckish, new Uri("https://mexborough.online/business/peckish/"), """
<header>01282 441177</header><main><h1>Peckish Sandwich Bar</h1><p>07342 116574</p>
<footer>01282 441177</footer><nav>01282 441177</nav></main><footer>01282 441177</footer>
""");
            // Only the business number may survive, even though some publisher copies sit inside
            // main.
            Expect(plainListing.Phones.SequenceEqual(["+447342116574"]), "Plain listing text stays scoped to the matching business and excludes publisher headers, footers and navigation");
            if (Environment.GetCommandLineArgs().Contains("--live-tianhu"))
            {
                var live = TerritoryWeb.Mine(tiaHua, "https://tianhurestaurant.co.uk/", CancellationToken.None).GetAwaiter().GetResult();
                Files.Write(Path.Combine(profile, "tianhu-website.json"), live);
                Expect(live.Phones.Contains("+442089092888") && live.Identity == "Source identity needs review", "Live Tian Hu website supplies the visible phone while the selected-company identity remains unverified");
            }
            // The footer carries the legal name and company number, a tel link with a
            // percent-encoded space, a mailto and an address element.
            var page = TerritoryWeb.InspectHtml(company, new Uri("https://westmere.example"), """
<html><head><title>Westmere Print Limited</title><meta name="description" content="Commercial printing and signs."></head>
<body><h1>Westmere Print Limited</h1><footer>Westmere Print Limited. Company number: 00123456.
<a href="tel:01632%20960123">Ring us</a><a href="mailto:sales@westmere.example">Email</a>
<address>48 Fictional Road, Westmere, WF1 1AA</address></footer></body></html>
""");
            // The encoded space must be decoded before normalising. All four fields must be found.
            Expect(page.Phones.SequenceEqual(["+441632960123"]) && page.Emails.SequenceEqual(["sales@westmere.example"]) && page.Addresses.Any(a => a.Contains("48 Fictional Road")) && page.Description == "Commercial printing and signs.", "Extracts all four published contact fields and retains per-field source evidence");
            var contactPages = new ContactPagesFixture();
            var minedResult = TerritoryWeb.Mine(company, "https://westmere.example", CancellationToken.None, contactPages).GetAwaiter().GetResult();
            // Two requests mean the home page and its same-site contact link were fetched and the
            // off-site link was not. Evidence must cite the contact URL.
            Expect(contactPages.Requests == 2 && minedResult.Phones.SequenceEqual(["+441632960123"]) && minedResult.Evidence.Contains("https://westmere.example/contact"), "One-click mining visits the published same-site contact page and returns its evidence");
            // A social profile page with only an Open Graph description and a mailto link.
            var social = TerritoryWeb.InspectHtml(company, new Uri("https://www.facebook.com/westmereprint"), """
<html><head><meta property="og:description" content="Printing and signmaking"></head>
<body><a href="mailto:office@westmere.example">Contact the business</a></body></html>
""");
            // Partial results are accepted: an email and a description but no phone.
            Expect(social.Emails.Length == 1 && social.Phones.Length == 0 && social.Description.Length > 0, "Public business social profile can return partial business details");
            var login = TerritoryWeb.InspectHtml(company, new Uri("https://www.facebook.com/login/"), "<title>Log in</title>");
            // A sign-in page must return no details and a status that explains the sign-in wall.
            Expect(login.Status.Contains("sign-in") && login.Emails.Length == 0 && login.Description == "", "Login page explains unavailable contact details");
            // A fresh store folder keeps this run's suppressions and history separate from earlier
            // runs.
            string tempProfile = Path.Combine(profile, "run-" + Guid.NewGuid().ToString("N"));
            var store = new TerritoryStore(tempProfile);
            var contact = store.Get(company, "Area 1");
            contact.Finding = page;
            contact.Phone = "01632 960123";
            contact.Email = "sales@westmere.example";
            contact.Description = page.Description;
            // This outcome is the phone-only opt-out checked after the reload.
            contact.Outcome = "Never ring again";
            store.Save(contact, new TerritoryEvent(DateTimeOffset.UtcNow, contact.Outcome, "", "", "Fictional request"));
            // A second instance on the same folder must rebuild its state from disk.
            var restarted = new TerritoryStore(tempProfile);
            // The phone is blocked by company number with no endpoint. It is also blocked for
            // another company through the stored phone, queried in +44 form. Email stays open.
            Expect(restarted.Blocked(company.Number, "phone", "") && restarted.Blocked("00000999", "phone", "+441632960123") && !restarted.Blocked(company.Number, "email", contact.Email!), "Phone opt-out persists by company and normalised endpoint without disabling email");
            // The same company requested under another area must return the same record and
            // history.
            contact = restarted.Get(company, "Area 2");
            Expect(contact.Outcome == "Never ring again" && contact.History.Single().Note == "Fictional request", "Research and CRM history persist across territories");
            contact.Outcome = "Never contact again";
            restarted.Save(contact, new TerritoryEvent(DateTimeOffset.UtcNow, contact.Outcome, "", "", ""));
            // The company-wide opt-out must block email both by company and by endpoint for
            // another company number.
            Expect(restarted.Blocked(company.Number, "email", contact.Email!) && restarted.Blocked("00000999", "email", contact.Email!), "Company-wide opt-out blocks phone and email, including a duplicate endpoint");
            // A company with no postcode and no mined sources, leaving only the registered address
            // for post.
            var offline = restarted.Get(new Company { Number = "00123457", Name = "Westmere Offline", Address = "2 Fictional Lane" }, "Area 1");
            offline.Outcome = "Card, leaflet or post needed";
            (offline.PhysicalAddress, offline.PhysicalAddressSource) = TerritoryStore.SuggestedPhysicalAddress(offline);
            restarted.Save(offline, new TerritoryEvent(DateTimeOffset.UtcNow, offline.Outcome, "physical", "", "No suitable source"));
            string postal = Path.Combine(tempProfile, "post.csv");
            // One postal row is expected, labelled as the registered office fallback.
            Expect(restarted.ExportPhysical(postal) == 1 && File.ReadAllText(postal).Contains("Companies House registered office"), "Physical export includes an offline business and labels the registered-office fallback");
            // The contact's own outcome stays postal. Only the saved event carries the opt-out,
            // and that alone must drop the company from the postal export.
            restarted.Save(offline, new TerritoryEvent(DateTimeOffset.UtcNow, "Never contact again", "", "", ""));
            Expect(restarted.ExportPhysical(postal) == 0, "Whole-company opt-out removes it from physical export");
            string jsonPath = Path.Combine(tempProfile, "result.json"), csvPath = Path.Combine(tempProfile, "result.csv");
            restarted.Export(jsonPath); restarted.Export(csvPath);
            using var exported = JsonDocument.Parse(File.ReadAllText(jsonPath));
            // The suppression count covers entries created by the three opt-out saves above. The
            // CSV must hold the number quoted so its leading zeros survive.
            Expect(exported.RootElement.GetProperty("schema").GetString() == "b2b-company-contact-results" && exported.RootElement.GetProperty("contacts")[0].GetProperty("Company").GetProperty("Number").GetString() == "00123456" && exported.RootElement.GetProperty("suppressions").GetArrayLength() == 5 && File.ReadAllText(csvPath).Contains("\"00123456\""), "JSON captures source/contact history and suppression; CSV preserves the original company identifier");
            File.WriteAllLines(Path.Combine(profile, "territory-core-pass.txt"), pass);
            return 0;
        }
        catch (Exception failure) { File.WriteAllText(Path.Combine(profile, "territory-core-fail.txt"), failure.ToString()); return 1; }
    }

    /// <summary>
    /// Serves a page with a tel link at the contact path. Every other path gets a home page that
    /// links to the contact path and to another site. Requests counts the fetches so the test can
    /// tell which links Mine followed.
    /// </summary>
    private sealed class ContactPagesFixture : HttpMessageHandler
    {
        public int Requests { get; private set; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            // Only the exact path selects the contact page. Any other URL, including the home
            // page, gets the home markup.
            string content = request.RequestUri!.AbsolutePath == "/contact"
                ? "<html><title>Westmere Print</title><body><a href='tel:01632960123'>Call</a></body></html>"
                : "<html><title>Westmere Print</title><body><a href='/contact'>Contact</a><a href='https://other.example/about'>Other site</a></body></html>";
            // Each response is a 200 with UTF-8 HTML content, so the page is parsed rather than
            // rejected.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(content, Encoding.UTF8, "text/html") });
        }
    }

    /// <summary>
    /// Answers every request with a 302 pointing at a review-site page, to check that redirect
    /// targets are filtered.
    /// </summary>
    private sealed class ReviewRedirectFixture : HttpMessageHandler
    {
        public int Requests { get; private set; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            // The Location header is the only content. A second counted request would show the
            // redirect had been followed.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Found)
            {
                Headers = { Location = new Uri("https://www.tripadvisor.co.uk/Restaurant_Review-Edlington_Grill.html") }
            });
        }
    }
}
