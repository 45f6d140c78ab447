/*
 * Coordinates a file-backed queue of browser crawl jobs that several processes can share: a plan
 * is stored paused, workers claim jobs under time-limited leases, and a submitted result is
 * checked against its lease before being saved to disk. Each public operation takes a named mutex
 * derived from the folder path, re-reads active.json, changes it and writes it back through a
 * temp-file move. A separate hold file blocks claims during a VPN change: BeginVpn creates it,
 * SwitchingVpn requires every lease to be cleared, and ResearchReady removes it only for a
 * research page started after the switch. A self-check drives these rules, and a CSV export
 * compares per-site outcomes with an optional paired earlier run.
 */
using System.Text;
using System.Text.Json;
namespace SiteChecker;
public sealed class BrowserMiningBroker
{
 /// <summary>
 /// Case-insensitive binding lets result JSON sent in any property casing map onto the same
 /// records.
 /// </summary>
 public static readonly JsonSerializerOptions Json=new() { PropertyNameCaseInsensitive=true, WriteIndented=true };
 public string Folder {get;}
 public BrowserMiningBroker(string profile){Folder=Path.Combine(profile,"Browser Mining");Directory.CreateDirectory(Folder);}
 public static string DefaultProfile=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LorvaRa","DesktopPOCs","SiteChecker");
 /// <summary>
 /// Serialises to a uniquely named temp file, then moves it over the target, so readers never see a
 /// half-written file. A failed move is retried five times, sleeping 50, 100, 150, 200 and 250 ms,
 /// while the temp file still exists and the target is not a directory. The sixth failure
 /// propagates.
 /// </summary>
 public static void Save<T>(string path,T value){Directory.CreateDirectory(Path.GetDirectoryName(path)!);string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(value,Json),new UTF8Encoding(false));for(int attempt=0;;attempt++){try{File.Move(temp,path,true);break;}catch(Exception e) when((e is IOException or UnauthorizedAccessException)&&attempt<5&&File.Exists(temp)&&!Directory.Exists(path)){Thread.Sleep(50*(attempt+1));}}}
 /// <summary>
 /// The mutex name uses the first 24 hex characters of a SHA-256 of the lower-cased full folder
 /// path. Brokers on the same folder, in any process of the session, therefore serialise, while
 /// different folders do not. An abandoned mutex counts as acquired. After 10 seconds of waiting an
 /// IOException is thrown.
 /// </summary>
 private T Locked<T>(Func<T> action){using var mutex=new Mutex(false,"Local\\SiteCheckerBrowserMining-"+Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(Folder).ToLowerInvariant()))).Substring(0,24));bool owned;try{owned=mutex.WaitOne(TimeSpan.FromSeconds(10));}catch(AbandonedMutexException){owned=true;}if(!owned)throw new IOException("Browser queue busy; retry shortly.");try{return action();}finally{mutex.ReleaseMutex();}}
 /// <summary>
 /// Only a 32-hex-digit "N" GUID is accepted, so the id can never contain path separators or dots.
 /// </summary>
 public string RunFolder(string id){if(!Guid.TryParseExact(id,"N",out _))throw new InvalidDataException("Invalid run identity.");return Path.Combine(Folder,id);}
 /// <summary>
 /// Reconciles the plan with result files on every read. An unfinished job whose result file
 /// matches this plan, job, URL and current lease is marked done. This covers a result saved just
 /// before a crash prevented the plan write. The change stays in memory until a caller calls Write.
 /// </summary>
 private BrowserMiningPlan? Read(){string active=Path.Combine(Folder,"active.json");var plan=File.Exists(active)?JsonSerializer.Deserialize<BrowserMiningPlan>(File.ReadAllText(active),Json):null;if(plan!=null)foreach(var job in plan.Jobs.Where(j=>!j.Done)){string path=Path.Combine(RunFolder(plan.Id),"Results",job.Id+".json");if(File.Exists(path)){var result=JsonSerializer.Deserialize<BrowserMiningResult>(File.ReadAllText(path),Json)!;if(result.PlanId==plan.Id&&result.JobId==job.Id&&result.Input==job.Url&&result.Lease==job.Lease){job.Done=true;job.LeaseUntil=DateTimeOffset.MinValue;}}}return plan;}
 /// <summary>
 /// The run-folder copy is written first; active.json, which every operation reads, is written
 /// last.
 /// </summary>
 private void Write(BrowserMiningPlan p){Save(Path.Combine(RunFolder(p.Id),"plan.json"),p);Save(Path.Combine(Folder,"active.json"),p);}
 public BrowserMiningPlan? Current()=>Locked(Read);
 private string HoldPath=>Path.Combine(Folder,"vpn-hold.json");
 private VpnMiningHold? Hold()=>File.Exists(HoldPath)?JsonSerializer.Deserialize<VpnMiningHold>(File.ReadAllText(HoldPath),Json):null;
 public VpnMiningHold? VpnState()=>Locked(Hold);
 /// <summary>
 /// Counts unfinished jobs that still carry any lease, expired or not. An expired but
 /// unacknowledged worker therefore keeps blocking a VPN switch until MinerReady clears its lease.
 /// </summary>
 private int Outstanding(){var p=Read();return p==null?0:p.Jobs.Count(j=>!j.Done&&j.Lease.Length>0);}
 private static void Token(string token){if(!Guid.TryParse(token,out _))throw new InvalidDataException("Invalid coordination token.");}
 /// <summary>
 /// Repeating the call with the same token is harmless; a different token is refused. A new hold
 /// starts as Draining with ChangedAt at MinValue, and the caller learns how many leased jobs
 /// remain.
 /// </summary>
 public object BeginVpn(string token)=>Locked(()=>{Token(token);var hold=Hold();if(hold!=null&&hold.Token!=token)throw new InvalidOperationException("Another VPN recovery owns the mining hold.");if(hold==null)Save(HoldPath,new VpnMiningHold(token,"Draining",DateTimeOffset.MinValue));return new{ready=Outstanding()==0,active=Outstanding()};});
 /// <summary>
 /// Stamps the switch time that ResearchReady later compares against.
 /// </summary>
 public void SwitchingVpn(string token)=>Locked(()=>{Token(token);var hold=Hold();if(hold==null||hold.Token!=token||Outstanding()!=0)throw new InvalidOperationException("Mining workers have not drained; VPN change blocked.");Save(HoldPath,hold with{Phase="Waiting for research",ChangedAt=DateTimeOffset.UtcNow});return true;});
 /// <summary>
 /// With no hold this succeeds at once. Otherwise the token must match and the research page must
 /// have started at or after the switch. The hold is archived under a timestamped name before its
 /// file is deleted. Paused is left untouched, so a manual pause survives.
 /// </summary>
 public void ResearchReady(string token,DateTimeOffset pageStarted)=>Locked(()=>{Token(token);var hold=Hold();if(hold==null)return true;if(hold.Token!=token||pageStarted<hold.ChangedAt)throw new InvalidOperationException("Fresh research result required before mining resumes.");Save(Path.Combine(Folder,"VPN history",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff")+".json"),hold);File.Delete(HoldPath);return true;});
 /// <summary>
 /// Clearing leases on unfinished jobs means any worker still holding an old lease fails Submit's
 /// lease comparison.
 /// </summary>
 public void MinerReady()=>Locked(()=>{var p=Read();if(p!=null){foreach(var j in p.Jobs.Where(x=>!x.Done)){j.Lease="";j.LeaseUntil=DateTimeOffset.MinValue;}Write(p);}return true;});
 /// <summary>
 /// Replacement is refused while a VPN hold exists, or while the current plan is unpaused or still
 /// has an unexpired lease.
 /// </summary>
 public void Prepare(BrowserMiningPlan p)=>Locked(()=>{if(Hold()!=null)throw new InvalidOperationException("VPN recovery holds mining. Resume research before replacing this run.");var old=Read();if(old!=null&&(!old.Paused||old.Jobs.Any(j=>!j.Done&&j.LeaseUntil>DateTimeOffset.UtcNow)))throw new InvalidOperationException("Pause browser mining and wait for its active tabs to finish before preparing another run.");
 // The new plan needs a GUID MasterId, 1 to 50,000 jobs, only allowed URLs and unique job ids. It
 // is always stored paused and replaces active.json.
 if(!Guid.TryParse(p.MasterId,out _)||p.Jobs.Count is < 1 or >50000||p.Jobs.Any(j=>!Allowed(j.Url,p.NoMine)))throw new InvalidDataException("Invalid browser mining plan.");if(p.Jobs.Select(j=>j.Id).Distinct().Count()!=p.Jobs.Count)throw new InvalidDataException("Duplicate browser job.");p.Paused=true;Write(p);return true;});
 /// <summary>
 /// Active counts only unexpired leases, unlike Outstanding, so expired leases do not show here.
 /// </summary>
 public object Status()=>Locked(()=>{var p=Read();return p==null?new{Ready=false}as object:new{Ready=true,p.Id,p.MasterId,p.Connection,p.PairId,p.Paused,p.Workers,p.PageSeconds,p.CrawlSeconds,p.NoMine,VpnHeld=Hold()!=null,VpnPhase=Hold()?.Phase??"",Total=p.Jobs.Count,Completed=p.Jobs.Count(j=>j.Done),Active=p.Jobs.Count(j=>!j.Done&&j.LeaseUntil>DateTimeOffset.UtcNow)};});
 public void Pause(bool pause)=>Locked(()=>{var p=Read()?? throw new InvalidOperationException("Prepare a browser run in Site Checker first.");p.Paused=pause;Write(p);return true;});
 /// <summary>
 /// Returns null when there is no plan, it is paused, a hold exists, Workers unexpired leases are
 /// already out, or no job is free. Otherwise it leases the first unfinished job whose lease time
 /// has passed, with a fresh token valid for CrawlSeconds plus 120 seconds. For example,
 /// CrawlSeconds 60 gives a 180 s lease. A reclaimed job gets a new token, so the earlier worker's
 /// late submission is refused.
 /// </summary>
 public object? Claim()=>Locked(()=>{var p=Read();if(p==null||p.Paused||Hold()!=null)return null;var now=DateTimeOffset.UtcNow;if(p.Jobs.Count(j=>!j.Done&&j.LeaseUntil>now)>=p.Workers)return null;var job=p.Jobs.FirstOrDefault(j=>!j.Done&&j.LeaseUntil<=now);if(job==null)return null;job.Lease=Guid.NewGuid().ToString("N");job.LeaseUntil=now.AddSeconds(p.CrawlSeconds+120);Write(p);return new{PlanId=p.Id,Job=job,p.PageSeconds,p.CrawlSeconds,p.NoMine,p.Connection};});
 public void Submit(BrowserMiningResult result)=>Locked(()=>{var p=Read()??throw new InvalidDataException("No active run.");if(result.PlanId!=p.Id)throw new InvalidDataException("Stale run result retained by browser; not imported.");var job=p.Jobs.SingleOrDefault(j=>j.Id==result.JobId)??throw new InvalidDataException("Unknown job.");if(job.Lease!=result.Lease||job.Url!=result.Input)throw new InvalidDataException("Result identity does not match the leased job.");if(result.Pages.Count>6||result.Pages.Any(page=>page.Html.Length>350_000||!Allowed(page.Url,p.NoMine)||new Uri(page.Url).Host.Replace("www.","")!=new Uri(job.Url).Host.Replace("www.","")))throw new InvalidDataException("Invalid or oversized browser evidence.");if(result.Error.Length>10_000||!double.IsFinite(result.Seconds)||result.Seconds<0)throw new InvalidDataException("Invalid or oversized browser evidence.");if(job.Done)return true;
 // The result file is saved before the plan, so a crash between the two writes is repaired by
 // Read's reconciliation.
 Save(Path.Combine(RunFolder(p.Id),"Results",job.Id+".json"),result);job.Done=true;job.LeaseUntil=DateTimeOffset.MinValue;Write(p);return true;});
 /// <summary>
 /// Loads every JSON file in the run's Results folder, or an empty list if none has been written.
 /// </summary>
 public List<BrowserMiningResult> Results(BrowserMiningPlan p){string folder=Path.Combine(RunFolder(p.Id),"Results");if(!Directory.Exists(folder))return[];return Directory.GetFiles(folder,"*.json").Select(f=>JsonSerializer.Deserialize<BrowserMiningResult>(File.ReadAllText(f),Json)!).ToList();}
 /// <summary>
 /// Rejects relative or non-http(s) URLs, user info, single-label hosts, .local and .localhost
 /// names, and IP literals. A denied domain then matches exactly or as a dot-separated suffix, so
 /// sub.x.com is blocked for x.com but x-printer.example is not.
 /// </summary>
 public static bool Allowed(string url,IEnumerable<string> denied){if(!Uri.TryCreate(url,UriKind.Absolute,out var u)||u.Scheme is not("http"or"https")||u.UserInfo.Length>0||!u.Host.Contains('.')||u.Host.EndsWith(".local",StringComparison.OrdinalIgnoreCase)||u.Host.EndsWith(".localhost",StringComparison.OrdinalIgnoreCase)||System.Net.IPAddress.TryParse(u.Host,out _))return false;return!denied.Any(d=>u.Host.Equals(d,StringComparison.OrdinalIgnoreCase)||u.Host.EndsWith("."+d,StringComparison.OrdinalIgnoreCase));}
}
public static class BrowserMiningTests
{
 public static void Run()
 {string root=Path.GetTempPath(); string folder=Path.Combine(root,"SiteChecker-browser-test-"+Guid.NewGuid().ToString("N"));
 var broker=new BrowserMiningBroker(folder);
 // Six jobs against a ceiling of four. The test relies on the plan's default Workers being four.
 var plan=new BrowserMiningPlan{MasterId=Guid.NewGuid().ToString("N"),NoMine=["creditsafe.com"],Connection="VPN ON",Jobs=Enumerable.Range(0,6).Select(i=>new BrowserMiningJob{Url=$"https://printer{i}.example/",CompanyNumbers=["00123456"]}).ToList()};
 Expect(!BrowserMiningBroker.Allowed("http://192.168.0.1/",Array.Empty<string>()), "private IP blocked");Expect(!BrowserMiningBroker.Allowed("https://sub.creditsafe.com/",plan.NoMine), "No Mine subdomains blocked");Expect(BrowserMiningBroker.Allowed("https://creditsafe-printer.example/",plan.NoMine), "No Mine boundary");
 broker.Prepare(plan);Expect(broker.Claim()==null,"prepared paused");broker.Pause(false);
 // Serialising each anonymous claim result to JSON lets the test read its Job fields by name.
 var claims=Enumerable.Range(0,4).Select(_=>JsonSerializer.SerializeToElement(broker.Claim())).ToArray();
 Expect(broker.Claim()==null,"four worker ceiling");Expect(claims.Select(c=>c.GetProperty("Job").GetProperty("Id").GetString()).Distinct().Count()==4,"unique claims");
 var job=JsonSerializer.Deserialize<BrowserMiningJob>(claims[0].GetProperty("Job"))!;var good=new BrowserMiningResult{PlanId=plan.Id,JobId=job.Id,Lease=job.Lease,Input=job.Url,Outcome="Loaded",Pages=[new BrowserPage(job.Url,"<footer>Fixture Print Limited. Company number 00123456</footer>",200,1,"Fixture")]};
 var wrong=JsonSerializer.Deserialize<BrowserMiningResult>(JsonSerializer.Serialize(good))!;wrong.Lease="wrong";Rejects(()=>broker.Submit(wrong),"stale lease");
 wrong.Lease=good.Lease;wrong.Input="https://other.example/";Rejects(()=>broker.Submit(wrong),"wrong website");broker.Submit(good);broker.Submit(good);Expect(broker.Results(plan).Count==1,"idempotent result checkpoint");
 // A fresh broker on the same folder must see the completed job, proving the state lives on disk.
 Expect(new BrowserMiningBroker(folder).Current()!.Jobs.Count(x=>x.Done)==1,"restart retains completed evidence");
 broker.Pause(true);Expect(broker.Claim()==null,"pause stops claims");
 Rejects(()=>broker.Prepare(new BrowserMiningPlan{MasterId=plan.MasterId,Jobs=[new BrowserMiningJob{Url="https://other.example/"}]}),"active leased jobs prevent replacement");
 // Rewriting active.json with past expiry times simulates dead workers. Because claims[0] is done,
 // the first claimable job is claims[1]'s, now under a new lease.
 var leased=broker.Current()!;foreach(var x in leased.Jobs)x.LeaseUntil=DateTimeOffset.UtcNow.AddMinutes(-1);BrowserMiningBroker.Save(Path.Combine(broker.Folder,"active.json"),leased);broker.Pause(false);var recovered=JsonSerializer.Deserialize<BrowserMiningJob>(JsonSerializer.SerializeToElement(broker.Claim()).GetProperty("Job"))!;Expect(recovered.Id==claims[1].GetProperty("Job").GetProperty("Id").GetString(),"expired worker recovered");Expect(recovered.Lease!=claims[1].GetProperty("Job").GetProperty("Lease").GetString(),"new lease token");
 // MinerReady must run before SwitchingVpn, because the expired leases still count as outstanding
 // until cleared.
 var gate=Guid.NewGuid().ToString();broker.BeginVpn(gate);Expect(broker.Claim()==null,"VPN hold blocks new claims atomically");Rejects(()=>broker.SwitchingVpn(gate),"cannot switch with active or expired unacknowledged workers");Rejects(()=>broker.BeginVpn(Guid.NewGuid().ToString()),"foreign recovery cannot steal hold");broker.MinerReady();Expect(new BrowserMiningBroker(folder).Claim()==null,"hold survives process restart");broker.SwitchingVpn(gate);Rejects(()=>broker.ResearchReady(gate,DateTimeOffset.UtcNow.AddMinutes(-1)),"old research page cannot release hold");Rejects(()=>broker.ResearchReady(Guid.NewGuid().ToString(),DateTimeOffset.UtcNow.AddSeconds(1)),"wrong recovery cannot release hold");broker.Pause(true);broker.ResearchReady(gate,DateTimeOffset.UtcNow.AddSeconds(1));Expect(broker.Current()!.Paused&&broker.Claim()==null,"manual pause survives successful VPN recovery");broker.Pause(false);Expect(broker.Claim()!=null,"mining resumes only after ready and manual start");
 var finding=new Finding();var pages=new List<Page>{new(new Uri(job.Url),good.Pages[0].Html)};Checker.Analyse(finding,pages);Expect(finding.Numbers.Contains("00123456"),"rendered evidence uses existing number extraction");
 BrowserComparison.Write(broker,plan);Expect(File.ReadAllText(Path.Combine(broker.RunFolder(plan.Id),"comparison.csv")).Contains("VPN ON"),"readable comparison export");
 File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"BROWSER-MINING-TEST-PASS.txt"),"PASS paused preparation; 4 workers; unique leases; stale/foreign submissions; No Mine; durable/idempotent results; expired lease recovery; contextual extraction; comparison CSV; persistent VPN hold; expired workers block switching; foreign/stale confirmations rejected; manual pause preserved.\nFixture: "+folder);
 }
 internal static void Expect(bool condition,string message){if(!condition)throw new Exception("Browser mining: "+message);}
 /// <summary>
 /// Only InvalidOperationException and InvalidDataException count as a rejection; any other
 /// exception escapes.
 /// </summary>
 internal static void Rejects(Action a,string message){try{a();}catch(InvalidOperationException){return;}catch(InvalidDataException){return;}throw new Exception("Browser mining should reject: "+message);}
}
public static class BrowserComparison
{
 /// <summary>
 /// Results are keyed by input URL, so two results with the same Input make ToDictionary throw.
 /// </summary>
 public static void Write(BrowserMiningBroker broker,BrowserMiningPlan p)
 {var current=broker.Results(p).ToDictionary(r=>r.Input);var previous=new Dictionary<string,BrowserMiningResult>();
  // A paired run is read from its own plan.json in its run folder, and its results are matched by
  // the same URL key.
  if(p.PairId.Length>0){var oldPlan=JsonSerializer.Deserialize<BrowserMiningPlan>(File.ReadAllText(Path.Combine(broker.RunFolder(p.PairId),"plan.json")),BrowserMiningBroker.Json)!;previous=broker.Results(oldPlan).ToDictionary(r=>r.Input);}
  var rows=new List<string>{"Website,Current mode,Current outcome,Current seconds,Current pages,Current start IP,Previous outcome,Previous seconds,Previous start IP,Current error,Previous error"};
  // A job with no current result shows Pending. Seconds use the invariant culture so the decimal
  // separator never clashes with the comma delimiter.
  foreach(var job in p.Jobs){current.TryGetValue(job.Url,out var c);previous.TryGetValue(job.Url,out var old);rows.Add(string.Join(",",new[]{job.Url,p.Connection,c?.Outcome??"Pending",c?.Seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)??"" ,c?.Pages.Count.ToString()??"",c?.BrowserIp??"",old?.Outcome??"",old?.Seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)??"",old?.BrowserIp??"",c?.Error??"",old?.Error??""}.Select(Csv.Cell)));}
  // Rows are joined with CRLF and written as UTF-8 with a byte-order mark.
  File.WriteAllText(Path.Combine(broker.RunFolder(p.Id),"comparison.csv"),string.Join("\r\n",rows),new UTF8Encoding(true));
 }
}
