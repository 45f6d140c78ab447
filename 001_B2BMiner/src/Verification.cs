/*
 * Builds a throwaway database under root, seeds it with 180 sample rows, then runs a chain of
 * named checks: query filters, keyword expressions, area shapes, project round trips, exports,
 * failed and cancelled imports, snapshot refresh, coordinate import, the saved-search index and a
 * cross-thread profile lock. One SearchSpec is mutated and carried from check to check, so each
 * step clears the fields the previous one set, and the order of steps matters. The first failing
 * check stops the run. The outcome is written to a JSON file under root.
 */
using System.IO;
using System.Net.Http;

namespace B2BMiner;
public static class Verification
{
    /// <summary>
    /// Returns 0 only when every check, including the spatial ones, passes, and 1 on the first
    /// failure. Root must be writable because both the artifact folder and the result file go
    /// there.
    /// </summary>
    public static int Core(string root)
    {
        var checks=new List<string>();string dir="";
        // A failed check throws with its own name, so the catch block reports which check broke,
        // while checks lists only the names that passed before it.
        void T(bool value,string name){ if(!value) throw new Exception(name); checks.Add(name); }
        try{
            // Eight hex characters of a new GUID give each run its own folder, so files left by
            // earlier runs cannot affect this one.
            dir=Path.Combine(root,"core-"+Guid.NewGuid().ToString("N")[..8]);
            var db=new Database(dir,false);MainWindow.SeedExample(db,0);
            T(db.Current.Rows==180,"180-row sample import and integrity");
            var spec=new SearchSpec{Status="Any"};
            var any=db.Query(spec,1000,CancellationToken.None);
            T(any.Total==180,"Any status includes all records");
            // Company 00000001's address count is taken over the whole snapshot, and the
            // address-limit check further down relies on that count.
            T(any.Rows.Single(r=>r.Number=="00000001").AddressCount==20,"whole-snapshot shared address count");
            T(any.Rows.All(r=>r.Number.Length==8),"leading-zero company identifiers");
            T(new Expression("engineering OR (services AND NOT unknown)").Matches("Example Services"),"Boolean grouping and exclusions");
            bool bad=false;try{new Expression("metal AND");}catch(ArgumentException){bad=true;} T(bad,"invalid expression rejected");
            bad=false;try{new Expression("\"missing");}catch(ArgumentException){bad=true;} T(bad,"unclosed quote rejected");
            var area=new Area{Latitude=53.5,Longitude=-1.4,RadiusMiles=20};
            T(area.Contains(53.5,-1.4)&&!area.Contains(55,-1.4),"circle inside/outside");
            // The radius is set to exactly the Geo.Miles distance to the test point, so the point
            // sits on the boundary and passes only if Contains treats the edge as inside.
            var boundary=Geo.Miles(53.5,-1.4,53.6,-1.4);area.RadiusMiles=boundary;T(area.Contains(53.6,-1.4),"circle boundary included");
            var rect=new Area{Shape="Rectangle",Latitude=53,Longitude=-2,Latitude2=54,Longitude2=-1};
            T(rect.Contains(53,-2)&&rect.Contains(53.5,-1.5)&&!rect.Contains(55,-1.5),"rectangle edge and bounds");
            var oval=Files.Clone(rect);oval.Shape="Oval";
            // The rectangle spans latitude 53 to 54 and longitude -2 to -1, so the oval is centred
            // at (53.5,-1.5). (54,-1.5) is the midpoint of its top edge, while the corner (54,-1)
            // lies outside an ellipse inscribed in that box.
            T(oval.Contains(53.5,-1.5)&&oval.Contains(54,-1.5)&&!oval.Contains(54,-1),"oval centre edge and corner exclusion");
            var square=Files.Clone(rect);square.Shape="Square";
            T(square.Contains(53.5,-1.5),"square containment");
            // The clone covers identical ground but gets a new Id, so the union of both areas must
            // return the same total as the rectangle alone.
            var overlap=Files.Clone(rect);overlap.Id=Guid.NewGuid().ToString("N");
            spec.Areas=[rect,overlap];
            var mergedSelection=db.Query(spec,1000,CancellationToken.None);
            T(mergedSelection.Total==db.Query(new SearchSpec{Status="Any",Areas=[rect]},1000,CancellationToken.None).Total,"overlapping multi-area union deduplicates companies");
            spec.Areas=[new Area{Latitude=53.5,Longitude=-1.4,RadiusMiles=.1}];
            T(db.Query(spec,1000,CancellationToken.None).Total<180,"geographic selection filters records");
            // With no areas and at most 3 shared addresses, 160 of the 180 rows remain, consistent
            // with the 20 rows sharing 00000001's address being dropped.
            spec.Areas=[];spec.MaxAddress=3;T(db.Query(spec,1000,CancellationToken.None).Total==160,"address limit uses full-snapshot count");
            spec.MaxAddress=0;spec.Words="Engineering";T(db.Query(spec,1000,CancellationToken.None).Total==90,"keyword filter");
            spec.Words="";spec.Sic="25110";T(db.Query(spec,1000,CancellationToken.None).Total==90,"SIC filter");
            spec.Sic="";spec.Status="Active - Proposal to Strike off";T(db.Query(spec,1000,CancellationToken.None).Rows.All(r=>r.Status==spec.Status),"strike-off remains separately searchable");
            spec.Status="Any";spec.From="2025-01-01";spec.To="2025-12-31";T(db.Query(spec,1000,CancellationToken.None).Rows.All(r=>r.Incorporated.StartsWith("2025")),"inclusive incorporation range");
            spec.From=spec.To="";
            // DataSearch is a separate copy of the criteria the data was queried with. Later edits
            // to Search can then be detected as making the retained data stale.
            var project=new Project{Search=spec,DataSearch=Files.Clone(spec),Data=db.Query(spec,500,CancellationToken.None)};
            var path=Path.Combine(dir,"test.b2bsearch");Files.Write(path,project);
            T(Files.Read(path).Data.Rows.Count==180,"search AND retained data round trip");
            Exports.Csv(Path.Combine(dir,"test.csv"),project.Data.Rows);Exports.Xlsx(Path.Combine(dir,"test.xlsx"),project.Data.Rows);Exports.Feed(Path.Combine(dir,"test.b2b-feed.json"),project);
            T(File.Exists(Path.Combine(dir,"test.xlsx")),"real XLSX exported for independent verification");
            var capacity=db.Query(spec,5,CancellationToken.None);T(capacity.Total==180&&capacity.Rows.Count==5&&capacity.Truncated,"capacity reports total and explicit truncation");
            // The snapshot pointer's contents are captured here, so the failing imports below can
            // be shown to leave the working snapshot in place.
            string pointer=File.ReadAllText(db.Pointer);
            string badCsv=Path.Combine(dir,"bad.csv");File.WriteAllText(badCsv,"CompanyName,CompanyNumber\nBad,00000001\n");
            bad=false;try{db.Import(badCsv,"2026-11-01",new Progress<Work>(),CancellationToken.None,false);}catch(InvalidDataException){bad=true;}
            T(bad&&File.ReadAllText(db.Pointer)==pointer,"malformed import retains working snapshot");
            // The token is cancelled before Import starts, so any cooperative cancellation check
            // inside it must throw.
            using(var cancel=new CancellationTokenSource()){cancel.Cancel();bad=false;
                try{db.Import(Path.Combine(dir,"synthetic-2026-10-01.csv"),"2026-11-01",new Progress<Work>(),cancel.Token,false);}catch(OperationCanceledException){bad=true;}
                T(bad&&File.ReadAllText(db.Pointer)==pointer,"cancelled import retains working snapshot");}
            string next=Path.Combine(dir,"next-2026-11-01.csv");
            var lines=File.ReadAllLines(Path.Combine(dir,"synthetic-2026-10-01.csv"));
            // Skipping index 1 drops the first data row after the header, which yields a next
            // snapshot missing one company. The refresh below then reports 00000001 as not found
            // and a total of 179.
            File.WriteAllLines(next,lines.Where((l,i)=>i!=1));
            db.Import(next,"2026-11-01",new Progress<Work>(),CancellationToken.None,true);
            db.Refresh(project,1000,CancellationToken.None);
            T(project.Changes.Any(c=>c.Number=="00000001"&&c.Presence.StartsWith("Not found")),"missing company retained as unconfirmed departure");
            T(project.Data.Snapshot=="2026-11-01"&&project.Data.Total==179,"saved search refreshes against new snapshot");
            T(db.Lookup("00000001")==null&&db.Lookup("00000002")!=null,"dated status lookup distinguishes absent and present");
            string coords=Path.Combine(dir,"coords.csv");File.WriteAllText(coords,"postcode,latitude,longitude\nZZ00 1AA,53.5,-1.4\n");
            T(db.ImportPositions(coords,CancellationToken.None)==1,"postcode coordinate CSV import");
            File.WriteAllText(coords,"postcode,latitude,longitude\nZZ00 1AA,NaN,-1.4\n");
            bad=false;try{db.ImportPositions(coords,CancellationToken.None);}catch(ArgumentException){bad=true;}T(bad,"non-finite coordinates rejected");
            // The role is set before the refresh to show that research annotations are kept when
            // source data is reloaded.
            project.Roles["00000002"]="Supplier";db.Refresh(project,1000,CancellationToken.None);
            T(project.Data.Rows.Single(r=>r.Number=="00000002").ResearchRole=="Supplier","research role survives source refresh");
            // Editing Search without refreshing makes it differ from DataSearch, which is what the
            // stale flag is expected to detect.
            project.Search.Words="Engineering";T(project.ResultsNeedRefresh,"criteria change marks old retained data stale");
            db.Refresh(project,1000,CancellationToken.None);
            T(!project.ResultsNeedRefresh&&project.Changes.Any(r=>r.Number=="00000001"),"refresh binds data to criteria and retains earlier missing-company evidence");
            string outside=Path.Combine(dir,"Outside","managed.b2bsearch");
            Files.Write(outside,project);SavedSearches.Register(dir,outside);
            T(SavedSearches.RefreshPaths(dir,dir).Contains(outside),"saved-path index includes external folders");
            T(SelectionPositions.ValidGbPostcode("S630QZ")&&!SelectionPositions.ValidGbPostcode("BT11AA")&&!SelectionPositions.ValidGbPostcode("INVALID"),"automatic coordinate lookup validates GB postcodes and excludes separately licensed NI");
            var unlocatedProject=Files.Clone(project);unlocatedProject.Search.Areas=[new Area{Latitude=53.5,Longitude=-1.4,RadiusMiles=20}];
            // Unlocated is forced to 1 by hand, so the feed's completeSelection flag must come out
            // false.
            unlocatedProject.DataSearch=Files.Clone(unlocatedProject.Search);unlocatedProject.Data.Unlocated=1;
            string unlocatedFeed=Path.Combine(dir,"uncertain-feed.json");Exports.Feed(unlocatedFeed,unlocatedProject);
            using(var contract=System.Text.Json.JsonDocument.Parse(File.ReadAllText(unlocatedFeed)))
                T(!contract.RootElement.GetProperty("completeSelection").GetBoolean(),"geographic feed never claims complete coverage when profile candidates remain unlocated");
            // The worker thread acquires the named mutex and holds it until released. The main
            // thread's zero-timeout probe must therefore fail. The finally block lets the worker
            // release the mutex from the thread that owns it and then joins it.
            string lockProfile=Path.Combine(dir,"legacy-guard");using(var ready=new ManualResetEventSlim())using(var release=new ManualResetEventSlim())
            {var worker=new Thread(()=>{using var m=new Mutex(false,App.LegacyMutexName(lockProfile));m.WaitOne();ready.Set();release.Wait();m.ReleaseMutex();});worker.Start();ready.Wait();
             try{using var probe=new Mutex(false,App.LegacyMutexName(lockProfile));T(!probe.WaitOne(0),"legacy 0.1.0 profile lock remains enforced during upgrade");}
             finally{release.Set();worker.Join();}}
            // Passing T lets the spatial checks add to the same list and fail the run in the same
            // way.
            SpatialVerification.Run(dir,T);
            // The artifact folder is not deleted, and its path is written out so exported files
            // can be inspected afterwards.
            Files.Write(Path.Combine(root,"core-pass.json"),new{checks,artifactFolder=dir});
            return 0;
        }catch(Exception e){Files.Write(Path.Combine(root,"core-failed.json"),new{checks,error=e.ToString()});return 1;}
    }
}
