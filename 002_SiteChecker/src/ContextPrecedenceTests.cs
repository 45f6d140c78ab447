/*
 * Runs context-precedence checks by passing small HTML fragments through the same analysis path as
 * a real contact page, then asserting on the names, numbers and evidence that result. The first
 * failing check throws its own name and stops the run. Only a run in which every check passes
 * writes the PASS lines to a file beside the executable. Saved page captures are checked only when
 * an environment variable names their folder. The registry comparison also needs a second variable
 * that names a reference source.
 */
namespace SiteChecker;
/// <summary>
/// Context interpretation tests. They use synthetic markup plus optional
/// saved page captures; no website browsing is involved.
/// </summary>
public static class ContextPrecedenceTests
{
    public static void Run()
    {
        var checks = new List<string>();
        // Check throws instead of collecting failures, so no later check runs after a failure, and
        // the pass file is written only when every check has passed.
        void Check(bool pass, string name) { if (!pass) throw new Exception(name); checks.Add("PASS " + name); }

        // Different evidence classes remain separate even when effectively adjacent on a page.
        var finding = Evidence("<p>Company registration number 01574729</p><p>A Local Printer Limited is registered under the Data Protection Act, Registration Number: Z8488092.</p>");
        // Numbers is compared whole, so the reference from the neighbouring paragraph must appear
        // only in evidence and candidate evidence, never appended to the company number.
        Check(finding.Numbers == "01574729" &&
              finding.Evidence.Contains("Other registration reference", StringComparison.Ordinal) &&
              finding.CandidateEvidence.Contains("Z8488092", StringComparison.Ordinal),
            "ICO evidence retained separately without contaminating company numbers");

        finding = Evidence("<div><p><strong>Company Registration Number:</strong></p><p>560131</p></div>");
        // The markup shows six digits but eight are expected, so the analysis pads short company
        // numbers with leading zeros: 560131 becomes 00560131.
        Check(finding.Numbers == "00560131", "company label pairs with immediately adjacent value inside its container");

        finding = Evidence("<div><p>Company Registration Number:</p></div><div><p>560131</p></div>");
        // Same label and value as the previous fixture but in sibling divs; an empty Numbers shows
        // that pairing stops at the container edge.
        Check(finding.Numbers == "", "number pairing cannot cross unrelated containers");

        finding = Evidence("<div><p>ICO registration number:</p><p>Z8488092</p></div>");
        Check(finding.Numbers == "" && finding.Evidence.Contains("Other registration reference"),
            "separate ICO label/value follows registration-type precedence");

        finding = Evidence("<p><span>Address<br></span>HPS SUPPLIES LTD</p><p><strong>Our Commitment<br></strong>At A1 Print &amp; Stitch Ltd</p>");
        Check(finding.Names.Contains("HPS SUPPLIES LTD", StringComparison.OrdinalIgnoreCase) &&
              !finding.Names.Contains("AddressHPS") && !finding.Names.Contains("CommitmentAt"),
            "nested inline line breaks prevent label/name concatenation");

        finding = Evidence("<p>Company name: Acorn Print Ltd</p><p>Address Limited</p>");
        Check(finding.Names.Contains("Acorn Print Ltd") && !finding.Names.Contains("Company name:") &&
              finding.Names.Contains("Address Limited"), "editable colon labels removed without stripping words from legal names");

        finding = Evidence("<div class='callout'><h3>TESTIMONIALS</h3><p>Excellent printers</p><h6>Bensons Fruit Juice Ltd</h6><h6>Dairy Partners Ltd</h6></div><div><p>Operator Print Ltd</p></div>");
        // Names must equal exactly the operator name, so neither heading-six customer name may
        // leak in, while the testimonial is still kept as candidate evidence.
        Check(finding.Names == "Operator Print Ltd" && finding.CandidateEvidence.Contains("Customer/testimonial"),
            "testimonial heading overrides contact page and ends at container boundary");

        finding = Evidence("<section><h3>Testimonials</h3><p>Client Ltd</p><h3>Company details</h3><p>Operator Print Ltd</p></section>");
        // Here both headings share one section, so the scope ends at the second heading rather
        // than at a container edge.
        Check(finding.Names == "Operator Print Ltd", "next peer heading terminates testimonial scope");
        // The brochure file name holds a purpose word only inside a longer brand word, while the
        // other two names carry it as a whole token, so RelevantPdf must match tokens rather than
        // substrings.
        Check(!HtmlEvidence.RelevantPdf(new Uri("https://fixture.example/Astra-Imprints-Christmas-Brochure.pdf")) &&
              HtmlEvidence.RelevantPdf(new Uri("https://fixture.example/privacy-policy.pdf")) &&
              HtmlEvidence.RelevantPdf(new Uri("https://fixture.example/imprint.pdf")),
            "PDF purpose requires a whole token rather than brand substring");

        var folder = Environment.GetEnvironmentVariable("SITECHECKER_SIXTH_CAPTURES");
        // The folder value is dereferenced only when Captured is called, and every call sits
        // inside the non-empty check below.
        Finding Captured(string name) => Evidence(File.ReadAllText(Path.Combine(folder!, name)));
        if (!string.IsNullOrEmpty(folder))
        {
            finding = Captured("prototype.html");
            Check(finding.Numbers.Contains("00560131"), "captured prototype contact page recovers missing company number");
            finding = Captured("artisan-evidence.html");
            Check(!finding.Names.Contains("Bensons") && !finding.Names.Contains("CGT Lettings") && !finding.Names.Contains("Dairy Partners") &&
                  finding.CandidateEvidence.Contains("Bensons"), "captured Artisan testimonials excluded with original evidence retained");
            finding = Captured("affordablecolourprint.co.uk.html");
            Check(finding.Names.Contains("HPS SUPPLIES LTD", StringComparison.OrdinalIgnoreCase) && !finding.Names.Contains("AddressHPS"),
                "captured HPS label boundary corrected");
            finding = Captured("a1printandstitch.co.uk.html");
            Check(!finding.Names.Contains("CommitmentAt") && finding.Numbers.Contains("07993627"),
                "captured A1 heading boundary corrected while number preserved");

            var reference = Environment.GetEnvironmentVariable("SITECHECKER_REAL_REFERENCE");
            if (!string.IsNullOrEmpty(reference))
            {
                finding = Captured("prototype.html");
                // A fresh finding from the capture is handed to Assess, which fills
                // RegistryMatches and RegistryStatus on that same object.
                new CompanyReference(reference).Assess(finding);
                Check(finding.RegistryMatches.Contains("RUTLAND PLASTICS LIMITED") &&
                      finding.RegistryStatus.StartsWith("Number matched"), "recovered prototype number confirmed against Companies House snapshot");
            }
        }
        // Reached only when every check above passed; AppContext.BaseDirectory puts the file
        // beside the running assembly.
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "CONTEXT-PRECEDENCE-PASS.txt"), checks);
    }

    /// <summary>
    /// Wraps the fragment as the only page of a site at a fixed contact URL, so every fixture is
    /// interpreted in contact-page context.
    /// </summary>
    internal static Finding Evidence(string html)
    {
        var finding = new Finding();
        Checker.Analyse(finding, [new Page(new Uri("https://fixture.example/contact"), html)]);
        return finding;
    }
}
