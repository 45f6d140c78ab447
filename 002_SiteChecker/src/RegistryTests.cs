/*
 * Runs the program's self-checks through a local Ok helper, which throws on the first false
 * condition and otherwise records "PASS" plus the check name. Always-run checks cover company-name
 * candidates, WorkerPool's worker ceiling and stop behaviour, Checker.Analyse on inline HTML
 * pages, and CompanyReference name keys. Checks that need a reference snapshot run only when
 * environment variables supply paths: a test fixture, a full snapshot, a folder of captured HTML,
 * and a saved session for timing. Some of these branches also write JSON or text files beside the
 * executable.
 */
using System.Text.Json;

namespace SiteChecker;

public static class RegistryTests
{
    public static async Task Run()
    {
        var checks = new List<string>();
        // Throwing a plain Exception named after the check stops Run immediately, so later checks
        // are skipped and the pass file is not written.
        void Ok(bool v,string name) { if(!v) throw new Exception(name); checks.Add("PASS "+name); }
        // The input has five lines. Exactly two candidates are expected: the digit-led names. The
        // three lines that use "limited" as an ordinary word must yield nothing.
        var namesOnly = Checker.CompanyNameCandidates("1st Class Print Ltd\n2A Print Limited\nOur liability in connection with any Prints is strictly limited\nincluding but not limited\nNo, we are not limited").ToArray();
        Ok(namesOnly.Contains("1st Class Print Ltd") && namesOnly.Contains("2A Print Limited") && namesOnly.Length==2,"digit-led names retained and generic limited prose excluded");
        // The item list is empty, so any ArgumentOutOfRangeException must come from the requested
        // count of 33. Any other outcome leaves rejected false.
        bool rejected=false; try { await WorkerPool.Run(Array.Empty<string>(),33,()=>10,(_,_)=>Task.FromResult(new Finding()),_=>Task.CompletedTask,_=>{},default,1000); } catch(ArgumentOutOfRangeException) { rejected=true; } Ok(rejected,"worker ceiling rejects 33 or more");
        // Stop fires at 70 ms and each item takes 180 ms, with one worker. Only "first" can be
        // running when stop arrives. The check below expects exactly one result, still carrying
        // the status the worker returned itself, so the remaining items must never start.
        using var stop=new CancellationTokenSource(70); var got=new List<Finding>(); await WorkerPool.Run(new[]{"first","second","third"},1,()=>10,async(s,ct)=>{await Task.Delay(180,ct); return new Finding{Input=s,FetchStatus="Timed out",FailureReasons="Fixture existing timeout"};},r=>{got.Add(r);return Task.CompletedTask;},_=>{},stop.Token,20);
        Ok(got.Count==1 && got[0].FetchStatus=="Timed out","graceful Stop preserves active worker's own timeout outcome");
        // Every fixture assertion below depends on this specific test snapshot's contents,
        // including the expected company numbers and names.
        var path=Environment.GetEnvironmentVariable("SITECHECKER_REFERENCE_TESTS");
        if(!string.IsNullOrEmpty(path)) {
            // The number and the name on this finding point to different companies. The expected
            // single match comes from the number. RegistryMatches holds a JSON list, and the
            // number must compare as the string "00123456".
            CompanyReference r=new(path); var n=new Finding{Numbers="00123456",Names="Conflicting Name Ltd"}; r.Assess(n); var matches=JsonSerializer.Deserialize<List<RegistryCompany>>(n.RegistryMatches)!; Ok(matches.Count==1&&matches[0].Number=="00123456"&&matches[0].Name=="NORTHSTAR PRINT LIMITED"&&n.RegistryStatus.StartsWith("Number matched"),"exact number takes precedence and leading zeros survive");
            n=new Finding{Names="Northstar Print Ltd"}; r.Assess(n); Ok(n.RegistryStatus.StartsWith("Name matched")&&n.RegistryMatches.Contains("00123456"),"normalised exact Ltd/Limited name lookup");
            n=new Finding{Names="At 1st Class Print Ltd"}; r.Assess(n); Ok(n.RegistryMatches.Contains("SC123456"),"limited introductory wording removed before exact lookup");
            n=new Finding{Names="Same Ltd"}; r.Assess(n); matches=JsonSerializer.Deserialize<List<RegistryCompany>>(n.RegistryMatches)!; Ok(matches.Count==2&&n.RegistryStatus.StartsWith("Multiple")&&matches.Any(m=>m.Status=="Dissolved"),"ambiguous names and dissolved snapshot status retained");
            // The Company field set before Assess must come out unchanged when nothing matches.
            n=new Finding{Names="Unlisted Print Ltd", Company="Company evidence found"}; r.Assess(n); Ok(n.RegistryStatus.StartsWith("No match")&&n.Company=="Company evidence found","no snapshot match does not change website evidence or assert no company");
            n=new Finding{Numbers="99999999"}; r.Assess(n); Ok(n.RegistryStatus.Contains("unmatched numbers: 99999999")&&n.RegistrySource.Contains("Synthetic test snapshot"),"missing number and dated provenance recorded");
            // All 32 tasks call Assess on the same CompanyReference instance at the same time. Any
            // missing match throws, which fails WhenAll and therefore Run.
            await Task.WhenAll(Enumerable.Range(0,32).Select(_=>Task.Run(()=>{var f=new Finding{Names="Northstar Print Limited"};r.Assess(f);if(!f.RegistryMatches.Contains("00123456"))throw new Exception("Concurrent lookup failed");})));
            Ok(true,"32 concurrent cached read-only lookups");
        }
        // Numbers uses a "; "-separated list. One valid number plus one unknown number must still
        // be reported as defective. A finding whose FetchStatus is "Failed" is expected to be
        // marked not assessed rather than unmatched.
        if(!string.IsNullOrEmpty(path)) { var r=new CompanyReference(path); var n=new Finding{Numbers="00123456; 99999999"}; r.Assess(n); Ok(n.RegistryStatus.StartsWith("Defective association")&&n.RegistryMatches.Contains("00123456"),"unmatched number alongside real match remains defective"); var fetchFail=new Finding{FetchStatus="Failed"}; r.Assess(fetchFail); Ok(fetchFail.RegistryStatus.StartsWith("Not assessed"),"website retrieval failure is not negative company evidence"); }

        // Each Page is built from a Uri and raw HTML. The designer credit sits inside a link, and
        // the excluded name must still be recorded in Evidence.
        var regressionHost=new Finding{}; Checker.Analyse(regressionHost,new List<Page>{new(new("https://aceprintwear.co.uk"),"<p>ACE Customised Garments and Printing Company Ltd</p><p><a href='https://designer.example'>Website Design by: Frankman Design Ltd</a></p>")}); Ok(regressionHost.Names.Contains("ACE Customised")&&!regressionHost.Names.Contains("Frankman")&&regressionHost.Evidence.Contains("excluded website designer name: Frankman"),"designer credit cannot become company identity; original credit retained");
        var splitCredit=new Finding{}; Checker.Analyse(splitCredit,new List<Page>{new(new("https://a1printandstitch.co.uk"),"<h1>A1 Print &amp; Stitch Ltd</h1><div>Website designed by <a href='https://media-street.co.uk'>Media Street Ltd</a></div><p>staff@media-street.co.uk</p><a href='mailto:sales@a1printandstitch.co.uk'>sales</a>")}); Ok(!splitCredit.Names.Contains("Media Street")&&splitCredit.Emails=="sales@a1printandstitch.co.uk"&&splitCredit.Evidence.Contains("staff@media-street.co.uk"),"split-node designer credit and unrelated contact held with provenance");
        // The bare "3197046" is expected back as the eight-digit "03197046". Several other emails
        // appear in the HTML: the script, placeholder and digit-prefixed copies, plus a
        // percent-encoded mailto. From all of these, exactly one clean address must remain.
        var academy=new Finding{}; Checker.Analyse(academy,new List<Page>{new(new("https://academy-print.co.uk"),"Company number 3197046<script>let email='300000info@academy-print.co.uk';</script><p>01254 300000<br>info@academy-print.co.uk</p><input placeholder='user@domain.com'><a href='mailto:info%40academy-print.co.uk?subject=test'>Email</a><p>300000info@academy-print.co.uk</p>")}); Ok(academy.Numbers=="03197046"&&academy.Emails=="info@academy-print.co.uk"&&academy.Evidence.Contains("numeric text joined"),"numeric concatenation suppressed while padded company number and encoded mailto survive");
        // The digit-prefixed "123sales@" address must survive here, even though the previous check
        // drops "300000info@". Digits at the start of a local part are therefore not rejected on
        // their own.
        var defect=new Finding{}; Checker.Analyse(defect,new List<Page>{new(new("https://2aprint.co.uk"),"<h1>2A Print Ltd</h1><input placeholder='form@2aprint.co.uk'><script>var x='code@2aprint.co.uk'</script><p>user@domain.com sales@2aprint.co.uk 123sales@2aprint.co.uk</p>")}); Ok(!defect.Emails.Contains("user@")&&!defect.Emails.Contains("form@")&&!defect.Emails.Contains("code@")&&defect.Emails.Contains("123sales@"),"placeholders/scripts excluded without blanket removal of valid numeric local parts");
        // Here the site's own heading repeats the name from the credit, so the name is kept.
        var independent=new Finding{}; Checker.Analyse(independent,new List<Page>{new(new("https://designer.example"),"<h1>Frankman Design Ltd</h1><p>Website Design by: Frankman Design Ltd</p>")}); Ok(independent.Names.Contains("Frankman"),"independent operator mention survives repeated designer credit");
        if(!string.IsNullOrEmpty(path)) { var r=new CompanyReference(path); var partial=new Finding{Names="Unlisted Print Ltd; Northstar Print Ltd"}; r.Assess(partial); Ok(partial.RegistryStatus.StartsWith("Defective association")&&partial.RegistryMatches.Contains("NORTHSTAR PRINT LIMITED"),"partial name match flagged defective without changing Companies House identity"); }
        // Runs only with a full snapshot and checks one company both by number and by name.
        var realPath=Environment.GetEnvironmentVariable("SITECHECKER_REAL_REFERENCE"); if(!string.IsNullOrEmpty(realPath)) { var r=new CompanyReference(realPath); var byNumber=new Finding{Numbers="07993627"}; r.Assess(byNumber); Ok(byNumber.RegistryMatches.Contains("07993627")&&byNumber.RegistryMatches.Contains("A1 PRINT"),"full retained snapshot matches A1 Print & Stitch number"); byNumber=new Finding{Names="A1 Print & Stitch Ltd"}; r.Assess(byNumber); Ok(byNumber.RegistryMatches.Contains("07993627"),"full retained snapshot matches company name"); }
        // Both variables are required. The captured files are read as "<site>.html" from the given
        // folder.
        var defectPath=Environment.GetEnvironmentVariable("SITECHECKER_DEFECT_CAPTURES"); if(!string.IsNullOrEmpty(defectPath)&&!string.IsNullOrEmpty(realPath)) {
            // CONTEXT-DEBUG.json is written before the assertions, so it exists even when one
            // fails. DEFECT-SAMPLE-RESULTS.json is written only after all three pass. The sample
            // indices follow the order of the site array.
            var realRef=new CompanyReference(realPath); var sample=new List<Finding>(); foreach(var site in new[]{"aceprintwear.co.uk","a1printandstitch.co.uk","www.academy-print.co.uk"}){var f=new Finding{Input="https://"+site,FetchStatus="Captured HTML replay",CheckedAt=DateTimeOffset.Now.ToString("O")};Checker.Analyse(f,new List<Page>{new(new(f.Input),File.ReadAllText(Path.Combine(defectPath,site+".html")))});realRef.Assess(f);sample.Add(f);} File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"CONTEXT-DEBUG.json"),JsonSerializer.Serialize(sample,new JsonSerializerOptions{WriteIndented=true})); Ok(!sample[0].RegistryMatches.Contains("FRANKMAN")&&sample[0].Evidence.Contains("excluded website designer"),"captured Ace homepage no longer attributed to Frankman"); Ok(!sample[1].Names.Contains("Media Street")&&sample[1].RegistryMatches.Contains("07993627"),"captured A1 homepage retains correct Companies House number"); Ok(sample[2].Emails=="info@academy-print.co.uk"&&sample[2].Numbers=="03197046","captured Academy homepage retains correct contact and number"); File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"DEFECT-SAMPLE-RESULTS.json"),JsonSerializer.Serialize(sample,new JsonSerializerOptions{WriteIndented=true}));
        }
        // With a legal-name prefix present, the lookup keys must never include the shorter
        // trailing name on its own.
        Ok(!CompanyReference.LookupNames("Alvis Printing Ltd").Contains("Printing Ltd"),"legal-name words are never discarded");
        Ok(CompanyReference.StrictNameKey("&&& Creative Ltd")!=CompanyReference.StrictNameKey("Creative Limited"),"meaningful ampersands cannot collapse to another company");
        if(!string.IsNullOrEmpty(realPath)) {
            var realRef=new CompanyReference(realPath);
            // Each pair is an input name and a snapshot name that must not appear among its
            // matches. This checks that dropping words or symbols cannot produce a different
            // company.
            foreach(var (input,wrongName) in new[]{("Copyright Alvis Printing Ltd","PRINTING LTD"),("Beaverwood Supply Co. Ltd","SUPPLYCO LIMITED"),("Abstract Creative Limited","CREATIVE LTD"),("Absolute Print Solutions Ltd","SOLUTIONS+ LTD")}) { var f=new Finding{Names=input}; realRef.Assess(f); var m=JsonSerializer.Deserialize<List<RegistryCompany>>(f.RegistryMatches)!; Ok(!m.Any(c=>c.Name==wrongName),"saved-run false match prevented: "+input); }
            // Re-runs Assess in place on a saved session's findings, skipping those with status
            // "Not checked". Only the loop is timed, and the count and elapsed milliseconds are
            // written to a text file.
            var replay=Environment.GetEnvironmentVariable("SITECHECKER_REPLAY"); if(!string.IsNullOrEmpty(replay)) {var sess=JsonSerializer.Deserialize<Session>(File.ReadAllText(replay))!;var fs=sess.Results.Where(f=>f.RegistryStatus!="Not checked").ToArray();var sw=System.Diagnostics.Stopwatch.StartNew();foreach(var f in fs)realRef.Assess(f);sw.Stop();var timingPath=Path.Combine(AppContext.BaseDirectory,"REFERENCE-TIMING.txt");File.WriteAllText(timingPath,$"Sequential local registry reassessment only: {fs.Length} findings in {sw.Elapsed.TotalMilliseconds:F1} ms. No network, excludes loading session/reference and webpage extraction. Cache/OS state affects timing; not a controlled worker comparison.");}
        }
        // Reached only when every check has passed, so the file lists only PASS lines.
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory,"REGISTRY-STOP-PASS.txt"),checks);
    }
}
