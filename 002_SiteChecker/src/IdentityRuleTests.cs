/*
 * Runs regression checks on company identity extraction: each fixture HTML is analysed as a single
 * page, and each expected name, number, evidence or classification is asserted. Check stops the
 * run at the first failure, so the pass list is written only when every enabled check passes. Two
 * environment variables optionally add checks against a registry reference file and a folder of
 * captured pages. Checks needing the reference also need the captures, or run on a built fixture.
 */
using System.IO;
using System.Text.Json;

namespace SiteChecker;

/// <summary>Focused regression fixtures proving generic descriptions are excluded while genuine company names remain unchanged.</summary>

public static class IdentityRuleTests
{
    public static void Run()
    {
var checks = new List<string>();
// Each jurisdiction appears as "We are a … Ltd Company.", so the generic phrase is directly
// followed by "Company", which is what the jurisdiction test in IdentityRules.Exclusion inspects.
foreach (var jurisdiction in new[] { "UK", "Scottish", "Northern Ireland", "Welsh" })
{
    var generic = Wrapped("<p>We are a " + jurisdiction + " Ltd Company.</p><p>Collector Prints Ltd</p>");
    Check(generic.Names == "Collector Prints Ltd" && generic.Evidence.Contains("Generic company description"), jurisdiction + " generic description excluded with evidence", checks);
}
// With no "company" or "registered" word after it, "UK Limited" is kept as a real name. The bare
// six-digit style number is expected back zero-padded to eight digits.
var literal = Wrapped("<p>UK Limited</p><p>Company number 00123456</p>");
Check(literal.Names == "UK Limited" && literal.Numbers == "00123456", "literal legal name retained without generic company qualifier", checks);
var beryl = Wrapped("<nav><a>Silk Screen Ltd Editions</a><a>Litho Ltd Editions</a><a>Beryl Cook Limited Originals</a><a>Silkscreen Limited Prints</a></nav><p>Owned by Image and Pulp Ltd</p>");
Check(beryl.Names == "Image and Pulp Ltd" && beryl.Evidence.Contains("Product description"), "edition print and original headings excluded while owner retained", checks);
var productVerb = Wrapped("<p>Example Ltd prints packaging for businesses</p>");
Check(productVerb.Names == "Example Ltd", "ordinary verb after genuine company name preserved", checks);
// The prefixed form "SC 332192" is expected without its space, and it must agree with the
// unprefixed number in the Scotland registration line.
var compass = Wrapped("<p>Registered in Scotland No. 332192.</p><p>Compass Print Group Ltd Registration Number: SC 332192</p>");
Check(compass.Numbers == "SC332192", "explicit Scottish jurisdiction and prefixed number agree", checks);
var northernIreland = Wrapped("<p>Registered in Northern Ireland No. 123456.</p>");
Check(northernIreland.Numbers == "NI123456", "explicit Northern Ireland registration supplies NI prefix", checks);
// A Scottish address alone adds no SC prefix. The six-digit number only gains two leading zeros,
// giving "00332192".
var addressOnly = Wrapped("<address>Scotland, Edinburgh</address><p>Company registration number 332192</p>");
Check(addressOnly.Numbers == "00332192", "trading address never invents jurisdiction", checks);
var explicitS = Wrapped("<p>Registered in Scotland No. SO123456.</p>");
Check(explicitS.Numbers == "SO123456", "explicit non-SC prefix preserved", checks);
// Sale wording in the meta description must classify the page and blank both names and emails,
// even though the footer names the vendor.
var domainSale = Wrapped("<html><head><meta name='description' content='colourprint.co.uk is a premium domain name available for purchase. Make an offer or buy it now via Bee Internet Ltd.'></head><body><footer>Bee Internet Ltd</footer></body></html>");
Check(domainSale.SiteClassification == "Domain for sale" && domainSale.Names == "" && domainSale.Emails == "", "domain-sale metadata prevents vendor attribution", checks);
// A vendor name plus an offer phrase counts as a sale. A site-builder credit next to a company
// name returns null.
Check(HtmlEvidence.NonBusiness("Bee Internet Ltd. Make an offer.") == "Domain for sale" && HtmlEvidence.NonBusiness("Website designed by GoDaddy. Acorn Print Ltd.") is null, "vendor list requires sale evidence", checks);
foreach (var input in new[] { "TRADING CONDITIONS OF ALBA PRINTERS LTD", "Terms and conditions of ALBA PRINTERS LTD", "The Data Controller, ALBA PRINTERS LTD" })
    Check(CompanyReference.LookupNames(input).Contains("ALBA PRINTERS LTD"), "recognised introduction: " + input, checks);
// A phrase that is not a configured introduction must not be stripped so as to leave the bare
// suffix "Limited" as a lookup name.
Check(!CompanyReference.LookupNames("Trading Conditions Limited").Contains("Limited"), "unrecognised legal name words not stripped", checks);

// Unset or empty skips the reference check entirely.
var referencePath = Environment.GetEnvironmentVariable("SITECHECKER_REAL_REFERENCE");
if (!string.IsNullOrEmpty(referencePath))
{
    var reference = new CompanyReference(referencePath);
    var duplicate = Wrapped("<p>TRADING CONDITIONS OF ALBA PRINTERS LTD</p><p>ALBA PRINTERS LTD</p>");
    reference.Assess(duplicate);
    Check(duplicate.RegistryStatus.StartsWith("Name matched") && !duplicate.RegistryStatus.Contains("Defective"), "introductory duplicate resolves against authoritative reference", checks);
}
// The folder must hold urls.json, mapping each capture name to its page URL, and a matching
// "<name>.html" file.
var folder = Environment.GetEnvironmentVariable("SITECHECKER_SEVENTH_CAPTURES");
if (!string.IsNullOrEmpty(folder))
{
    var capturedCollectors = Captured("collectors", folder);
    Check(!capturedCollectors.Names.Contains("UK Ltd") && capturedCollectors.Names.Contains("CollectorsPrints.com Ltd"), "captured Collectors generic jurisdiction no longer wins identity selection", checks);
    var capturedBeryl = Captured("beryl", folder);
    Check(capturedBeryl.Names == "Image and Pulp Ltd", "captured Beryl product navigation excluded", checks);
    var capturedCompass = Captured("compass", folder);
    Check(capturedCompass.Numbers == "SC332192", "captured Compass Scottish number corrected", checks);
    var capturedColourprint = Captured("colour", folder);
    Check(capturedColourprint.SiteClassification == "Domain for sale" && capturedColourprint.Names == "", "captured Colourprint sale page held", checks);
    var capturedAlba = Captured("alba", folder);
    // Alba needs both the captures folder and the reference path.
    if (!string.IsNullOrEmpty(referencePath))
    {
        new CompanyReference(referencePath).Assess(capturedAlba);
        Check(capturedAlba.RegistryStatus.StartsWith("Name matched"), "captured Alba conditions heading resolves without defective duplicate", checks);
    }
}
// Reached only when no check has thrown.
File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "IDENTITY-RULES-PASS.txt"), checks);
    }
    private static void Check(bool pass, string name, List<string> checks)
    {
// The exception message is the check name, which identifies the failed case.
if (!pass) throw new Exception(name);
checks.Add("PASS " + name);
    }
    /// <summary>
    /// Analyses the HTML as one page at a fixed contact URL and returns the populated finding.
    /// </summary>
    internal static Finding Wrapped(string html)
{
    var finding = new Finding();
    Checker.Analyse(finding, [new(new Uri("https://fixture.example/contact"), html)]);
    return finding;
} private static Finding Captured(string name, string folder)
    {
// An unknown capture name throws when looked up in the dictionary, and a missing HTML file throws
// when read.
var urls = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(folder!, "urls.json")))!;
var finding = new Finding();
Checker.Analyse(finding, [new(new Uri(urls[name]), File.ReadAllText(Path.Combine(folder!, name + ".html")))]);
return finding;
    }
}
