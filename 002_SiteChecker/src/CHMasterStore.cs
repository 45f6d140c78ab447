/*
 * Imports a company master exported from a browser as JSON, validates it, merges it into a saved
 * master kept per master id under the profile, and turns each company's candidate websites into a
 * discovery run for mining. The constructor runs the whole import in order: validate, merge with
 * any saved master.json, build the denied-domain set, apply company suppressions, snapshot the
 * incoming file, save, then hand the run to MiningStore and limit ShouldMine to this import's
 * unblocked sites. The denied set and Master are state shared with Blocked, Export and
 * ExportFiles, which rely on construction having finished. Export puts per-website assessments
 * from the latest findings onto a copy of the master, and ExportFiles writes that copy as JSON
 * with a CSV beside it.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text.Json; using System.Text.Json.Nodes; using System.Text.RegularExpressions; namespace SiteChecker; public sealed class CHMasterStore{readonly HashSet<string> denied=new(StringComparer.OrdinalIgnoreCase);public JsonObject Master{get;private set;}public MiningStore Mining{get;}public string Folder{get;}
 public IEnumerable<JsonObject> Companies=>Master["companies"]!.AsArray().Select(c=>c!.AsObject()); public static string Text(JsonObject c,string key)=>c[key]?.ToString()??"";
 /// <summary>
 /// A URL that does not parse as absolute counts as blocked; otherwise the host must equal a denied
 /// domain or end with a dot plus it, so a denied d blocks d and sub.d but not xd. NoSend accepts
 /// only the exact values 1, true and True.
 /// </summary>
 public string[] NoMineDomains=>denied.OrderBy(x=>x).ToArray(); public bool Blocked(string url){if(!Uri.TryCreate(url,UriKind.Absolute,out var u))return true;return denied.Any(d=>u.Host.Equals(d,StringComparison.OrdinalIgnoreCase)||u.Host.EndsWith("."+d,StringComparison.OrdinalIgnoreCase));}    static bool NoSend(JsonObject c)=>Text(c,"no_send") is "1"or"true"or"True";
 /// <summary>
 /// Returns the whole document or throws InvalidDataException; both the incoming file and the saved
 /// master.json pass through here, so a saved master that fails these checks stops the import.
 /// </summary>
 public static JsonObject Read(string file){
  var max=150000000L; /*generous bound rejects pathological inputs before parsing*/ if(new FileInfo(file).Length>max) throw new InvalidDataException("CH master exceeds 150 MB.");
  var j=JsonNode.Parse(File.ReadAllText(file))?.AsObject()??throw new InvalidDataException("Empty CH master.");
  // The id must parse as a GUID because it later names the storage folder.
  if(Text(j,"format")!="ch-browser-master-v1"||!Guid.TryParse(Text(j,"id"),out _)||j["companies"] is not JsonArray list||list.Count is <1 or >20000) throw new InvalidDataException("Choose a CH browser master/results export.");
  // A company number must be eight digits, two capitals plus six digits, or one capital plus
  // seven, unique within the file, with a non-blank name. The website list must exist with at most
  // 500 entries, each accepted by Discovery.PublicWebsite; an empty list passes.
  var ids=new HashSet<string>();foreach(var node in list){var c=node?.AsObject()??throw new InvalidDataException("Invalid company record.");var number=Text(c,"company_number");if(!Regex.IsMatch(number,"^(?:\\d{8}|[A-Z]{2}\\d{6}|[A-Z]\\d{7})$")||string.IsNullOrWhiteSpace(Text(c,"company_name"))||!ids.Add(number))throw new InvalidDataException("Invalid or duplicate company identity.");if(c["candidate_websites"] is JsonArray a&&a.Count<=500&&a.All(s=>s is not null&&Discovery.PublicWebsite(s.ToString())!=null))continue;throw new InvalidDataException("Invalid candidate website list.");}return j;
 }
 public CHMasterStore(string profile,string file){var incoming=Read(file);Folder=Path.Combine(profile,"CH Mining",Text(incoming,"id"));Directory.CreateDirectory(Folder);
  var path=Path.Combine(Folder,"master.json");Master=File.Exists(path)?Read(path):incoming;
  if(File.Exists(path)){ /*Reviewed snapshots are the identity/no-send authority. An older browser snapshot may add rows, never erase authority*/
   // The age check runs only when both updated_at values parse; if either is missing or
   // unreadable, an older snapshot is not refused.
   if(DateTimeOffset.TryParse(Text(Master,"updated_at"),out var current)&&DateTimeOffset.TryParse(Text(incoming,"updated_at"),out var arrived)&&arrived<current)throw new InvalidDataException("This browser snapshot is older than the saved master. Import a newer download; saved mining results are retained.");
   var existing=Companies.ToDictionary(c=>Text(c,"company_number"));
   foreach(var row in incoming["companies"]!.AsArray()){var c=row!.AsObject();if(existing.TryGetValue(Text(c,"company_number"),out var old)){ /*Merge extraction variants into one immutable identity without touching mining evidence or operator/review state.*/
      // Names are compared by EquivalentNameKey, so variants mapping to the same key merge; any
      // other difference aborts the import before the master is saved.
      if(CompanyReference.EquivalentNameKey(Text(c,"company_name"))!=CompanyReference.EquivalentNameKey(Text(old,"company_name")))throw new InvalidDataException("Company name changed for an existing identity; review the source before merging.");
      // Saved websites come first, then incoming ones, with exact-text duplicates dropped. A saved
      // no_send is copied onto the incoming row, and this step only sets no_send, never clears it.
      var websites=old["candidate_websites"]!.AsArray().Select(s=>s!.ToString()).Concat(c["candidate_websites"]!.AsArray().Select(s=>s!.ToString())).Distinct().ToArray();c["candidate_websites"]=new JsonArray(websites.Select(s=>(JsonNode?)JsonValue.Create(s)).ToArray());if(NoSend(old))c["no_send"]=1;}}
   // Saved rows are deep-cloned before being appended because a JSON node can belong to only one
   // parent.
   var ids=incoming["companies"]!.AsArray().Select(c=>Text(c!.AsObject(),"company_number")).ToHashSet();foreach(var kept in existing.Values.Where(c=>!ids.Contains(Text(c,"company_number"))))incoming["companies"]!.AsArray().Add(kept.DeepClone()); /*A save/export may lag behind a newer snapshot; retaining a known identity is safer than shrinking the base.*/
   // Saved exclusions come first and duplicates are removed by exact text, so case differences
   // survive here and are normalised only when loaded into the denied set.
   var oldNo=Master["browser_run"]?["NoMineDomains"]as JsonArray;if(oldNo!=null){if(incoming["browser_run"] is not JsonObject)incoming["browser_run"]=new JsonObject();var oldDomains=oldNo.Select(x=>x!.ToString());var got=incoming["browser_run"]!["NoMineDomains"]as JsonArray??new JsonArray();incoming["browser_run"]!["NoMineDomains"]=new JsonArray(oldDomains.Concat(got.Select(x=>x!.ToString())).Distinct().Select(x=>(JsonNode?)JsonValue.Create(x)).ToArray());}
   /*Review suppressions are an unchecked browser-exchange field. They are administrative, never mining authority, and their scope is hard-bounded before use.*/
   if(Master["suppressions"]is JsonArray oldSuppressions){var got=incoming["suppressions"]as JsonArray??new JsonArray();var merged=got.DeepClone().AsArray();foreach(var item in oldSuppressions)if(!merged.Any(x=>JsonNode.DeepEquals(x,item)))merged.Add(item?.DeepClone());incoming["suppressions"]=merged;}
   // From here the merged incoming document is Master; the steps below apply whether or not a
   // saved master existed.
   Master=incoming;}
  /*Global policy is checked in; browser research/review exclusions remain authoritative across these regenerated snapshots.*/foreach(var d in JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"NoMineDomains.json")))!)denied.Add(d);if(Master["browser_run"]?["NoMineDomains"]is JsonArray bad)foreach(var d in bad){var v=d?.ToString().Trim().ToLowerInvariant()??"";if(Regex.IsMatch(v,"^(?:[a-z0-9-]+\\.)+[a-z]{2,}$"))denied.Add(v);}
  // Company suppressions set no_send before the save below, so they persist and keep those
  // companies out of the run. Domain values are trimmed, lowercased and must look like a dotted
  // hostname ending in two or more letters; other values and other scopes are ignored.
  if(Master["suppressions"]is JsonArray suppressions)foreach(var item in suppressions){if(item is not JsonObject o)continue;var scope=Text(o,"scope");var value=Text(o,"value");if(scope=="company")foreach(var c in Companies.Where(c=>Text(c,"company_number")==value))c["no_send"]=1;if(scope=="domain"&&Regex.IsMatch(value=value.Trim().ToLowerInvariant(),"^(?:[a-z0-9-]+\\.)+[a-z]{2,}$"))denied.Add(value);}
  // The raw incoming file is kept under a UTC timestamp plus a random GUID, so imports within the
  // same second do not collide; the merged master is then saved atomically.
  Directory.CreateDirectory(Path.Combine(Folder,"Snapshots"));File.Copy(file,Path.Combine(Folder,"Snapshots",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".json"));SharedDesktop.DesktopSettings.AtomicSave(path,Master);
  Mining=new(Folder);var run=new DiscoveryRun{Id=Text(Master,"id")};
  // Each company not held by no_send becomes one query and one completed page, keyed by company
  // number, whose hits are its unblocked candidate websites.
  foreach(var c in Companies.Where(c=>!NoSend(c))){var q=new DiscoveryQuery(Text(c,"company_name"),Text(c,"company_number"));run.Queries.Add(q);var hits=c["candidate_websites"]!.AsArray().Select(s=>s!.ToString()).Where(s=>!Blocked(s)).Select(s=>new SearchHit(s,q.Trade,s)).ToList();
run.Pages.Add(new DiscoveryPage{Id=Text(c,"company_number"),Query=q.Text,Page=1,Status="Completed",Results=hits});}
  // ShouldMine admits only sites whose SiteQueue key came from this run and rechecks Blocked on
  // each call, so stored sites this import did not list are not mined.
  Mining.Merge(run); /*identity is immutable for the process; reused rows must prove the same website came from this import*/var allowed=run.Websites.Select(SiteQueue.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);Mining.ShouldMine=s=>allowed.Contains(SiteQueue.Key(s))&&!Blocked(s);}
 /// <summary>
 /// Checks run in order and the first match decides: failed fetch, other site classification,
 /// unreadable evidence, then operator-candidate mentions.
 /// </summary>
 public static string Verdict(JsonObject company,Finding f){if(!MiningStore.Fetched(f))return "Fetch failed — retry";
if(f.SiteClassification!="Business identity research")return "Review — site type or ownership unclear";var number=Text(company,"company_number");var key=CompanyReference.EquivalentNameKey(Text(company,"company_name"));
List<CompanyMention> mentions;try{mentions=JsonSerializer.Deserialize<List<CompanyMention>>(f.CandidateEvidence)??new();}catch{return "Review — no contextual identity evidence";}var op=mentions.Where(m=>m.Role=="Operator candidate").ToArray();
// The conflict test runs before the match test, so an operator mention with a different number
// gives Conflict even when another mention matches.
if(op.Any(m=>m.Number.Length>0&&Checker.Number(m.Number)!=number))return "Conflict — different operator registration number";if(op.Any(m=>Checker.Number(m.Number)==number))return "Company number matched in operator context";if(op.Any(m=>CompanyReference.EquivalentNameKey(m.Name)==key))return "Legal name matched in operator context — review";return "Review — expected company not established";}
 /// <summary>
 /// Findings are looked up by the SiteQueue key of their input URL, and results are built on a deep
 /// copy so Master gains no mining_results.
 /// </summary>
 public JsonObject Export(){var j=Master.DeepClone().AsObject();var latest=Mining.Findings().ToDictionary(f=>SiteQueue.Key(f.Input));foreach(var cn in j["companies"]!.AsArray()){var c=cn!.AsObject();
// Precedence for each URL: company held, URL blocked, no finding yet, redirected final URL
// blocked, otherwise Verdict; evidence is the serialised finding or null.
var rows=new JsonArray();foreach(var s in c["candidate_websites"]!.AsArray()){var u=s!.ToString();latest.TryGetValue(SiteQueue.Key(u),out var f);var verdict=NoSend(c)?"No Send — held":Blocked(u)?"No Mine — excluded":f==null?"Pending mining":f.FinalUrl.Length>0&&Blocked(f.FinalUrl)?"No Mine — redirected destination":Verdict(c,f);rows.Add(new JsonObject{["candidate_url"]=u,["assessment"]=verdict,["evidence"]=f==null?null:JsonSerializer.SerializeToNode(f)});}
// An empty website list gives No website candidate, and a single pending URL makes the whole
// company pending; email_ready is always written as false.
c["mining_results"]=rows;c["mining_status"]=NoSend(c)?"No Send — held":rows.Count==0?"No website candidate":rows.Any(o=>o!["assessment"]!.ToString()=="Pending mining")?"Mining pending":"Mining assessed; see candidate evidence";}j["mining_exported_at"]=DateTimeOffset.UtcNow.ToString("O");j["email_ready"]=false;return j;}
 public void ExportFiles(string path){var j=Export();SharedDesktop.DesktopSettings.AtomicSave(path,j);var csv=new List<string>{"Company number,Company name,CH status,SIC,Website,Assessment,Website description,Emails found,Phones found,Checked at,No Send"};
// The placeholder row carrying the mining status is added after the JSON save, so it appears only
// in the CSV.
foreach(var cn in j["companies"]!.AsArray()){var c=cn!.AsObject();var results=c["mining_results"]!.AsArray();if(results.Count==0)results.Add(new JsonObject{["assessment"]=Text(c,"mining_status")});
// Evidence columns read About, Emails, Phones and CheckedAt from the serialised finding; every
// cell passes through Csv.Cell.
foreach(var rn in results){var r=rn!.AsObject();var e=r["evidence"]as JsonObject;csv.Add(string.Join(",",new[]{Text(c,"company_number"),Text(c,"company_name"),Text(c,"company_status"),Text(c,"sic_codes"),r["candidate_url"]?.ToString()??"",r["assessment"]!.ToString(),e==null?"":Text(e,"About"),e==null?"":Text(e,"Emails"),e==null?"":Text(e,"Phones"),e==null?"":Text(e,"CheckedAt"),Text(c,"no_send")}.Select(Csv.Cell)));}}
var tabular=Path.ChangeExtension(path,"csv");
// Rows are joined with CRLF into a temp file written as UTF-8 with a byte order mark, then moved
// over any existing CSV so it is replaced in one step rather than written in place.
var tmp=tabular+".tmp-"+Guid.NewGuid().ToString("N");File.WriteAllText(tmp,string.Join("\r\n",csv),new System.Text.UTF8Encoding(true));File.Move(tmp,tabular,true);}   }
