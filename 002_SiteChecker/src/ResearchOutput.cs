/*
 * Sorts checked website findings into Discard, Other businesses or the Research list, and keeps
 * only the newest finding for each input. Classify first calls Keep, which reads the registry
 * candidates through Matches. It then narrows to one active, matched company and looks for target
 * wording and SIC evidence. Two static test runners check this sorting along with page analysis,
 * fetching and registry lookups. ResearchOutputTests reuses one Finding across several steps, so
 * the order of its assertions matters, and each runner writes its PASS lines only when every check
 * passes.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace SiteChecker;
public static class ResearchOutput
{
    /// <summary>
    /// A semicolon-separated list; Classify splits it, trims each entry and drops empty ones. Each
    /// term must match as a whole phrase, ignoring case.
    /// </summary>
    public const string DefaultTerms = "printing; printer; printers; printed; print services; screen printing; lithographic; litho; print finishing";
    /// <summary>
    /// Treated as prefixes of the company's five-digit SIC codes, so one four-digit entry covers
    /// every code that begins with it; entries that are not two to five digits are ignored.
    /// </summary>
    public const string DefaultSics = "1811; 1812; 1813; 1814";
    /// <summary>
    /// Reads the JSON list of registry candidates stored on the finding; malformed JSON or a JSON
    /// null gives an empty list, so callers can count it without a null check.
    /// </summary>
    public static List<RegistryCompany> Matches(Finding f){try{return JsonSerializer.Deserialize<List<RegistryCompany>>(f.RegistryMatches)??[];}catch(JsonException){return [];}}
    /// <summary>
    /// A finding survives only when all four hold: a usable fetch status (a registry-only load also
    /// needs a final URL), a blank or business-research classification, no
    /// SSL/TLS/certificate/browser-challenge text in the failure reasons in any case, and at least
    /// one registry candidate.
    /// </summary>
    public static bool Keep(Finding f)=>((f.FetchStatus is "Loaded" or "Partial" or "Time exhausted with evidence")||(f.FetchStatus=="Registry loaded"&&f.FinalUrl.Length>0))&&f.SiteClassification is ""or "Business identity research"&&!Regex.IsMatch(f.FailureReasons,"SSL|TLS|certificate|browser challenge",RegexOptions.IgnoreCase)&&Matches(f).Count>0;
    /// <summary>
    /// Sets OutputGroup and OutputReason and returns at the first check that fails. The group stays
    /// Other businesses on every path except Discard and the Research list, so kept but unconfirmed
    /// sites are not lost.
    /// </summary>
    public static void Classify(Finding f,string terms,string sics)
    {f.OutputGroup="Other businesses";var candidates=Matches(f);if(!Keep(f)){f.OutputGroup="Discard";f.OutputReason="Website unavailable, non-business page, certificate/challenge failure, or no Companies House match.";return;}
     // Several candidates, or a match reached some way other than by name or number, cannot tie
     // the site to one operator.
     if(candidates.Count!=1||!(f.RegistryStatus.StartsWith("Name matched")||f.RegistryStatus.StartsWith("Number matched"))){f.OutputReason="Companies House records found, but operator association needs review.";return;}
     if(!candidates[0].Status.Equals("Active",StringComparison.OrdinalIgnoreCase)){f.OutputReason="Company status needs review: "+candidates[0].Status;return;}
     // Only standalone five-digit numbers in the candidate's SIC text count, so '18129 - Printing'
     // yields 18129.
     var companyCodes=Regex.Matches(candidates[0].SicCodes,@"\b\d{5}\b").Select(m=>m.Value).ToArray();var prefixes=sics.Split(';',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Where(v=>Regex.IsMatch(v,@"^\d{2,5}$")).ToArray();
     // Picks the first company code that starts with any configured prefix; 18129 starts with 1812
     // and is picked, while 43220 matches no default prefix and leaves this null.
     string? sector=companyCodes.FirstOrDefault(c=>prefixes.Any(c.StartsWith));
     // Source citations and checker footers are not part of the prospect's declared activity.
     string narrative=Regex.Replace(f.About.Split("\nSource:",StringSplitOptions.None)[0],@"https?://\S+","",RegexOptions.IgnoreCase);
     // The lookarounds require a non-word character or the text edge on both sides, so 'printing'
     // matches in 'printing services' but not inside a longer word. Terms are tried in list order
     // and the first hit is reported.
     string? word=terms.Split(';',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).FirstOrDefault(t=>Regex.IsMatch(narrative,@"(?<!\w)"+Regex.Escape(t)+@"(?!\w)",RegexOptions.IgnoreCase));
     // Each configured list must produce evidence, an empty list waives its own requirement, and
     // at least one kind of evidence must exist. With the default lists, 'Plumber supplies
     // printing companies' finds the word but no matching code, so it stays out. With both lists
     // empty, nothing qualifies.
     if((word!=null||string.IsNullOrWhiteSpace(terms))&&(sector!=null||string.IsNullOrWhiteSpace(sics))&&(word!=null||sector!=null)){
        // Nulls are filtered out, so the reason names only the evidence found, for example
        // 'Website wording: printing; Target SIC: 18129'.
        f.OutputGroup="Research list";f.OutputReason=string.Join("; ",new[]{word==null?null:"Website wording: "+word,sector==null?null:"Target SIC: "+sector}.Where(s=>s!=null));return;}
     // Reached by active, uniquely matched companies without the required evidence; they stay kept
     // and can qualify under other terms or codes.
     f.OutputReason="No target-sector evidence established; retained outside the Research list.";
    }
    /// <summary>
    /// One row per input, trimmed and case-insensitive. The latest CheckedAt instant wins, so a
    /// local time written with its offset orders correctly across a clock change. The newest row
    /// wins whatever its outcome.
    /// </summary>
    public static IEnumerable<Finding> Latest(IEnumerable<Finding> rows)=>rows.GroupBy(f=>f.Input.Trim(),StringComparer.OrdinalIgnoreCase).Select(g=>g.OrderByDescending(f=>DateTimeOffset.TryParse(f.CheckedAt,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var at)?at:DateTimeOffset.MinValue).First());
}
/// <summary>
/// Assertion runner for name extraction, registry matching and output sorting. It throws on the
/// first failed check, naming it; otherwise it writes the passed checks to RESEARCH-OUTPUT-PASS.txt
/// in the program's base directory.
/// </summary>
public static class ResearchOutputTests
{
    public static void Run()
    {var c=new List<string>();
     // Records a pass, or stops the whole run with an exception that carries the check's name.
     static void A(bool pass,List<string> checks,string name){if(!pass)throw new Exception(name);checks.Add("PASS "+name);}
     // Runs Checker.Analyse on one synthetic page and returns the finding, with Input set to the
     // page URL and the status set to Loaded.
     static Finding Page(string html,string url="https://fixture.example/contact"){var f=new Finding{Input=url,FetchStatus="Loaded"};Checker.Analyse(f,[new Page(new Uri(url),html)]);return f;}
     var f=Page("<p>Bee cREATIVE Print lTD</p>");A(f.Names=="Bee cREATIVE Print lTD",c,"arbitrary name capitalisation preserved and extracted whole");
     f=Page("<p>Established in Hailsham, Blueprint Steel Ltd supplies steel.</p><p>Printing started in the 1950s and Jupiter Associates Ltd was incorporated.</p>");
     A(f.Names.Contains("Blueprint Steel Ltd")&&f.Names.Contains("Jupiter Associates Ltd")&&!f.Names.Contains("Hailsham")&&!f.Names.Contains("1950s"),c,"prose location and decade prefixes separated");
     f=Page("<p>Our company is Cambridge Printing Solutions (Holdings) Limited and incorporates Cambridge Printing Solutions (UK) Limited, Links Labelling Solutions Limited and Cambridge Printing Solutions (Digital) Limited.</p>");
     A(f.Names.Split(';').Length==4&&f.Names.Contains("Cambridge Printing Solutions Holdings Limited")&&f.Names.Contains("Cambridge Printing Solutions UK Limited")&&f.Names.Contains("Cambridge Printing Solutions Digital Limited"),c,"parenthesised names retain words and enumerations split into four companies");
     f=Page("<footer>Website design and online marketing by JPSE Media Limited</footer><p>Acorn Print Ltd</p>");
     A(f.Names=="Acorn Print Ltd"&&f.Evidence.Contains("Website designer/provider"),c,"long designer credit overrides footer and contact priority");
     f=Page("<footer>By We Create Better Ltd</footer><p>Acorn Print Ltd</p>");A(f.Names=="Acorn Print Ltd",c,"stored provider with by qualifier excluded");
     f=Page("<h1>We Create Better Ltd</h1>");A(f.Names=="We Create Better Ltd",c,"known provider independent operator identity remains valid");
     f=Page("<p>Atlantic Print Media is a UK LLP registered at Companies House.</p><p>Outdoor A Poster Frame inc Posters</p>");
     A(f.Names==""&&f.Evidence.Contains("Generic company description")&&f.Evidence.Contains("Product description"),c,"stored generic LLP and included-product wording excluded");
     f=Page("<p>Blueprint Financial Solutions Limited is registered in England &amp; Wales under No.05176438.</p>");
     A(f.Numbers=="05176438",c,"explicit England and Wales under-number wording recognised");
     // Registry checks run only when this environment variable names a saved company reference;
     // otherwise they are skipped without output.
     var referencePath=Environment.GetEnvironmentVariable("SITECHECKER_REAL_REFERENCE");
     if(!string.IsNullOrEmpty(referencePath))
       {var reference=new CompanyReference(referencePath);
        f=new Finding{Names="image and pulp ltd"};reference.Assess(f);A(f.RegistryStatus.StartsWith("Name matched")&&f.RegistryMatches.Contains("09666509")&&f.RegistryMatches.Contains("equivalent"),c,"unique and/ampersand variant resolves with recorded provenance");
        f=new Finding{Names="21 and co ltd"};reference.Assess(f);A(f.RegistryStatus.StartsWith("Multiple")&&f.RegistryMatches.Contains("11917325")&&f.RegistryMatches.Contains("08091292"),c,"real and/ampersand collision remains ambiguous");
        f=Page("<p>Bee cREATIVE Print lTD</p>");reference.Assess(f);A(f.RegistryStatus.StartsWith("Name matched")&&f.RegistryMatches.Contains("09746802"),c,"mixed case full name matches Companies House");}
     // Checks on saved HTML captures run only when this variable names a directory that holds
     // bee.html, abstract.html, hosting.html and cambs.html.
     var extendedCaptures=Environment.GetEnvironmentVariable("SITECHECKER_EIGHTH_CAPTURES");
     static Finding Captured(string name,string url,string path,List<string> checks)=>Page(File.ReadAllText(Path.Combine(path,name+".html")),url);
     if(!string.IsNullOrEmpty(extendedCaptures)){
        f=Captured("bee","https://www.beecreativeprint.co.uk/contact-us",extendedCaptures,c);
        A(f.Names.Equals("Bee Creative Print Ltd",StringComparison.OrdinalIgnoreCase),c,"actual Bee HTML has one complete identity");
        f=Captured("abstract","https://www.abstractprint.co.uk/",extendedCaptures,c);
        A(!f.Names.Contains("JPSE")&&f.CandidateEvidence.Contains("JPSE"),c,"actual Abstract designer retained only as excluded evidence");
        f=Captured("hosting","https://247print.co.uk/",extendedCaptures,c);
        A(f.SiteClassification=="Hosting holding page"&&f.Names=="",c,"actual UK2 page classified holding page");
        f=Captured("cambs","https://www.cambsprint.co.uk/privacy-policy/",extendedCaptures,c);
        A(f.Names.Contains("Cambridge Printing Solutions Holdings Limited")&&!f.Names.Contains("Limited, Links"),c,"actual Cambs parenthesised group parsed");}
     // Relevant builds a finding that already passes Keep and the single-active-match checks, so
     // only the SIC code and the wording decide the group here.
     f=Relevant("18129 - Printing","Commercial printing services");ResearchOutput.Classify(f,ResearchOutput.DefaultTerms,ResearchOutput.DefaultSics);
     A(f.OutputGroup=="Research list",c,"relevant unambiguous active company routed to Research list");
     var plumbing=Relevant("43220 - Plumbing","Plumbing and heating services");
     ResearchOutput.Classify(plumbing,ResearchOutput.DefaultTerms,ResearchOutput.DefaultSics);
     A(plumbing.OutputGroup=="Other businesses"&&ResearchOutput.Keep(plumbing),c,"plumber retained separately from printing research");
     // The same finding is reused from here on; each step changes one field, and later assertions
     // depend on the earlier changes.
     plumbing.About="Plumber supplies printing companies";ResearchOutput.Classify(plumbing,ResearchOutput.DefaultTerms,ResearchOutput.DefaultSics);
     A(plumbing.OutputGroup=="Other businesses",c,"incidental target word cannot override conflicting SIC");
     // The word appears only after the Source marker, which Classify cuts off together with URLs;
     // with an empty SIC list, the wording alone would have been enough.
     plumbing.About="Plumbing services\nSource: https://printing.example";ResearchOutput.Classify(plumbing,"printing","");
     A(plumbing.OutputGroup=="Other businesses",c,"source URL does not count as website relevance");
     // 43220 starts with 4322, and 'Plumbing' matches the term, so both required kinds of evidence
     // are present.
     plumbing.About="Plumbing and heating services";ResearchOutput.Classify(plumbing,"plumbing","4322");
     A(plumbing.OutputGroup=="Research list",c,"retained business can enter a later plumbing research target");
     // Each listed status is outside Keep's accepted set, whatever registry matches are still
     // stored.
     foreach(var s in new[]{"Failed","Timed out","Blocked / browser challenge","Cancelled"}){plumbing.FetchStatus=s;A(!ResearchOutput.Keep(plumbing),c,s+" discarded even if stale company data remains");}
     plumbing.FetchStatus="Partial";plumbing.FailureReasons="SSL certificate error";A(!ResearchOutput.Keep(plumbing),c,"certificate failures discarded even on partial sites");
     plumbing.FailureReasons="404 for secondary link";A(ResearchOutput.Keep(plumbing),c,"usable website with broken secondary link retained");
     // An empty JSON array leaves no candidates, which Keep rejects.
     plumbing.RegistryMatches="[]";A(!ResearchOutput.Keep(plumbing),c,"unmatched websites discarded");
     // Both findings share the same Input, so Latest groups them, and the later CheckedAt wins
     // even though that row no longer passes Keep.
     var old=Relevant("18129","printing");old.CheckedAt="2026-10-01";plumbing.CheckedAt="2026-10-02";
     A(ResearchOutput.Latest([old,plumbing]).Single()==plumbing,c,"newest failed recheck supersedes old success");
     File.WriteAllLines(Path.Combine(AppContext.BaseDirectory,"RESEARCH-OUTPUT-PASS.txt"),c);}
     /// <summary>
     /// Input and RegistryMatches are fixed, so findings from this helper group together in Latest.
     /// The single candidate is active and name-matched, and only the SIC text and About vary.
     /// </summary>
     internal static Finding Relevant(string sic,string about)=>new(){Input="https://fixture.example",FetchStatus="Loaded",About=about,SiteClassification="Business identity research",RegistryStatus="Name matched in saved snapshot",RegistryMatches=JsonSerializer.Serialize(new[]{new RegistryCompany("00123456","ACORN LTD","Active","","","",sic,"")})};
}
/// <summary>
/// Second assertion runner, for page analysis, fetching through a scripted handler, PDF text
/// extraction and Finding serialization. It writes REVIEW-FIX-PASS.txt only after every check
/// passes.
/// </summary>
public static class ReviewFixTests
{
    static void A(bool ok,List<string> checks,string label){if(!ok)throw new Exception(label);checks.Add("PASS "+label);}
    internal static Finding Page(string html,string path="/"){var f=new Finding();Checker.Analyse(f,[new Page(new Uri("https://fixture.example"+path),html)]);return f;}
    /// <summary>
    /// Builds a one-page A4 PDF in memory with PdfPig; without text, the page has nothing for text
    /// extraction to find.
    /// </summary>
    static byte[] Pdf(bool text){var b=new UglyToad.PdfPig.Writer.PdfDocumentBuilder();var p=b.AddPage(UglyToad.PdfPig.Content.PageSize.A4);if(text)p.AddText("Fixture Print Limited - Company number 00123456",12,new UglyToad.PdfPig.Core.PdfPoint(30,700),b.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica));return b.Build();}
    sealed class PartialStream:MemoryStream
    {bool read;public PartialStream():base(System.Text.Encoding.UTF8.GetBytes("<p>")){}
     /// <summary>
     /// Serves '&lt;p&gt;' (3 bytes) on the first read, then waits three seconds before ending the
     /// stream, so a body read stalls after some bytes have arrived. The delay honours
     /// cancellation.
     /// </summary>
     public override async ValueTask<int> ReadAsync(Memory<byte> buffer,CancellationToken token=default){if(read){await Task.Delay(3000,token);return 0;}read=true;return await base.ReadAsync(buffer,token);}}
    /// <summary>
    /// Answers every request in-process by path and adds each sent body length to ExpectedBytes, so
    /// tests can compare the checker's byte counts exactly.
    /// </summary>
    sealed class Handler:HttpMessageHandler
    {public readonly List<string> Seen=[];public long ExpectedBytes;
     protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token)
      {var path=request.RequestUri!.AbsolutePath;Seen.Add(path);
       // This response is not added to ExpectedBytes; the test instead expects only the 3 bytes
       // read before the stall.
       if(path=="/partial-body")return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK){Content=new StreamContent(new PartialStream()){Headers={ContentType=new System.Net.Http.Headers.MediaTypeHeaderValue("text/html")}}});
       // A 302 to /gzip has no body, so it adds a request but no bytes.
       if(path=="/redirect")return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.Found){Headers={Location=new Uri("https://fixture.example/gzip")}});
       // PDF paths get a generated PDF with text unless the path contains 'scanned'. /links serves
       // one page with several kinds of link plus a link inside a script string, and other paths
       // get a bare company number.
       bool pdf=path.EndsWith(".pdf");byte[] body=pdf?Pdf(!path.Contains("scanned")):System.Text.Encoding.UTF8.GetBytes(path=="/gzip"?"<p>Fixture <strong>Print</strong> Limited</p><footer>Company number 00123456</footer>":(path=="/links"?"<p>Fixture Print Limited</p><a href='/about'>About</a><a href='/terms'>Terms</a><a href='/contact'>Contact</a><a href='/about/attachment/10'>About photo</a><a href='/contact.jpg'>Photo</a><a href='/brochure.pdf'>Brochure</a><script>let x=\"<a href='/fake-contact'>fake</a>\";</script>":"<p>Company number 00123456</p>"));
       // The compressed length replaces the plain length, so ExpectedBytes counts compressed
       // bytes, not decoded ones.
       if(path=="/gzip"){using var ms=new MemoryStream();using(var gz=new System.IO.Compression.GZipStream(ms,System.IO.Compression.CompressionLevel.Optimal,true))gz.Write(body);body=ms.ToArray();}
       ExpectedBytes+=body.Length;var r=new HttpResponseMessage(System.Net.HttpStatusCode.OK){Content=new ByteArrayContent(body)};r.Content.Headers.ContentType=new System.Net.Http.Headers.MediaTypeHeaderValue(pdf?"application/pdf":"text/html");if(path=="/gzip")r.Content.Headers.ContentEncoding.Add("gzip");return Task.FromResult(r);}}
    public static async Task Run()
    {var c=new List<string>();
     var f=Page("<h1>Acorn <strong>Print</strong> Limited</h1><p>Registered company number: <span>00123456</span></p><p>Interest is 8% above the base rate set by Barclays Bank PLC.</p>");
     A(f.Names.Contains("Acorn Print Limited")&&!f.Names.Contains("Barclays")&&f.Numbers=="00123456",c,"inline name continuity and payment-reference exclusion");
     f=Page("<section class='testimonials'><h3>Sarah - BAM FM Ltd</h3><p>Very happy with our prints.</p></section><footer>The Bristol Printing Company Limited, trading as BluePrint</footer>");
     A(!f.Names.Contains("BAM")&&f.Names.Contains("Bristol Printing")&&f.HasOperatorEvidence,c,"testimonial ancestry excluded while explicit operator survives");
     f=Page("<p>Castle Printwear Ltd</p><div>Ecommerce Websites by <a href='https://designer.example'>Designer Websites Ltd</a></div>","/contact-us");
     A(f.Names=="Castle Printwear Ltd"&&f.Evidence.Contains("excluded website designer"),c,"plural ecommerce credit excluded even on contact page");
     f=Page("<h1>About Blueprint Imaging Ltd</h1><footer>Blueprint Imaging Ltd</footer>","/about");
     A(f.Names=="Blueprint Imaging Ltd",c,"independently corroborated heading prefix does not create false defect");
     f=Page("<h1>Premium domain name available for purchase</h1><p>Buy through Bee Internet Ltd</p>");
     A(f.SiteClassification=="Domain for sale"&&f.Names=="",c,"parked-domain vendor not assigned as prospect identity");
     f=Page("<p>This domain is used by Spotler to authenticate emails.</p><p>Spotler Ltd</p>");
     A(f.SiteClassification=="Email service domain"&&f.Names=="",c,"email service domain classified separately");
     // Each handler and checker pair is disposed before the next scenario, so request lists and
     // byte totals start from zero for each one.
     using var h=new Handler();
     using(var checker=new Checker(h)){f=await checker.Check("https://fixture.example/redirect",2,3);
      A(f.DownloadBytes==h.ExpectedBytes&&checker.DownloadBytes==h.ExpectedBytes&&f.Requests==2&&checker.Requests==2L,c,"compressed response bytes and redirect requests counted exactly");
      A(f.Numbers=="00123456",c,"compressed HTML decoded before extraction");}
     using var h2=new Handler();
     using(var checker=new Checker(h2)){f=await checker.Check("https://fixture.example/links",2,3);
       A(h2.Seen.SequenceEqual(["/links","/contact","/terms","/about"]),c,"contact/legal priority; scripts, image attachments and brochure links never requested");
       A(f.DownloadBytes==h2.ExpectedBytes&&f.TimeExtensions>0,c,"batch body bytes sum and productive pages earn time");}
     using var h3=new Handler();
     using(var checker=new Checker(h3)){f=await checker.Check("https://fixture.example/partial-body",2,1);
       A(f.FetchStatus=="Timed out"&&f.DownloadBytes==3&&f.TimeExtensions==0,c,"bytes before failed body completion retained; unproductive transfer earns no extension");}
     using(var pdfHandler=new Handler())
     using(var checker=new Checker(pdfHandler))
      {f=await checker.Check("https://fixture.example/legal.pdf",2,10);
       A(f.Numbers=="00123456"&&f.FetchStatus=="Loaded"&&f.DownloadBytes==pdfHandler.ExpectedBytes,c,"bounded PDF helper extracts embedded text and accounts downloaded bytes");
       f=await checker.Check("https://fixture.example/legal-scanned.pdf",2,10);
       A(f.FailureReasons.Contains("no embedded text")&&f.Numbers=="",c,"textless PDF remains unsearched without OCR");}
     // Checks that traffic counts and evidence survive a System.Text.Json round trip, and that an
     // empty JSON object leaves TrafficMeasured false.
     var roundTrip=JsonSerializer.Deserialize<Finding>(JsonSerializer.Serialize(new Finding{TrafficMeasured=true,DownloadBytes=123,Requests=2,CandidateEvidence="evidence",TimeExtensions=1}));
     A(roundTrip?.DownloadBytes==123&&roundTrip.CandidateEvidence=="evidence"&&roundTrip.Requests==2,c,"traffic/context survive session serialization");
     A(!JsonSerializer.Deserialize<Finding>("{}")!.TrafficMeasured,c,"legacy records show unmeasured rather than invented zero usage");
     // Runs only with a saved company reference, looking up a single registry number and expecting
     // exactly one candidate.
     var reference=Environment.GetEnvironmentVariable("SITECHECKER_REAL_REFERENCE");
     if(!string.IsNullOrEmpty(reference)){var registry=new CompanyReference(reference);
         f=new Finding{Numbers="01026167"};registry.Assess(f);var barclays=JsonSerializer.Deserialize<List<RegistryCompany>>(f.RegistryMatches)!.Single();
         A(barclays.Name=="BARCLAYS BANK PLC"&&barclays.SicCodes.Length>0&&barclays.SectorAssessment.StartsWith("Financial"),c,"SIC flags banking relevance while preserving authoritative identity");}
     // With this directory set, every URL in its urls.txt is checked live, assessed against the
     // registry when one is configured, and written to results.json; no assertions are made on
     // these results.
     var live=Environment.GetEnvironmentVariable("SITECHECKER_LIVE_SAMPLE");
     if(!string.IsNullOrEmpty(live)){
       using var checker=new Checker();var findings=new List<Finding>();
       foreach(var url in File.ReadAllLines(Path.Combine(live,"urls.txt")))
        {var item=await checker.Check(url,10,20);if(!string.IsNullOrEmpty(reference))new CompanyReference(reference).Assess(item);findings.Add(item);}
       File.WriteAllText(Path.Combine(live,"results.json"),JsonSerializer.Serialize(findings,new JsonSerializerOptions{WriteIndented=true}));
     }
     File.WriteAllLines(Path.Combine(AppContext.BaseDirectory,"REVIEW-FIX-PASS.txt"),c);}
}
