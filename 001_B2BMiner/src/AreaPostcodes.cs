/*
 * Caches GB postcode centre positions for user areas from the ONS Online Postcode Directory on a
 * public ArcGIS feature service. Each area becomes a latitude/longitude box, and a box already
 * inside a fresh cached box is skipped. Otherwise the service is paged and each page is written to
 * the database. A checkpoint file saved after each page lets an interrupted load resume. Finished
 * boxes are appended to the coverage file that `Covered` also reads.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace B2BMiner;
/// <summary>
/// A latitude/longitude box in degrees, with the time it was fetched and a source label that ends
/// up on every stored position.
/// </summary>
public sealed record Coverage(double South, double West, double North, double East, DateTimeOffset FetchedUtc, string Source) {
    /// <summary>
    /// Only boxes fetched within the last 90 days count, so older cache entries are fetched again.
    /// </summary>
    public bool Includes(Coverage other)=>FetchedUtc>DateTimeOffset.UtcNow.AddDays(-90)&&South<=other.South&&North>=other.North&&West<=other.West&&East>=other.East;
    public static Coverage For(Area a) {
        double s=Math.Min(a.Latitude,a.Latitude2),n=Math.Max(a.Latitude,a.Latitude2),w=Math.Min(a.Longitude,a.Longitude2),e=Math.Max(a.Longitude,a.Longitude2);
        // A circle's box comes from dividing its radius in miles by Earth's radius in miles
        // (3958.7613) to get an angle in radians. For 10 miles at latitude 60, r≈0.002526, so
        // dlat≈0.1447° and dlon=asin(0.002526/0.5)≈0.2895°. When sin(r)/cos(lat) reaches 1, the
        // box spans all longitudes. The edges are widened by 0.00001°, and latitude is clamped to
        // ±85.
        if(a.Shape=="Circle"){double r=a.RadiusMiles/3958.7613,dlat=r*180/Math.PI,sinDlon=Math.Sin(r)/Math.Cos(a.Latitude*Math.PI/180),dlon=Math.Abs(sinDlon)>=1?180:Math.Asin(Math.Abs(sinDlon))*180/Math.PI;s=Math.Max(-85,a.Latitude-dlat-.00001);n=Math.Min(85,a.Latitude+dlat+.00001);w=Math.Max(-180,a.Longitude-dlon-.00001);e=Math.Min(180,a.Longitude+dlon+.00001);}
        return new Coverage(s,w,n,e,DateTimeOffset.UtcNow,"ONS Online Postcode Directory (Live) · GB postcode centroids");
    }
}
public static class AreaPostcodes {
    public const string Endpoint="https://services1.arcgis.com/ESMARspQHYMw9BZ9/arcgis/rest/services/Online_ONS_Postcode_Directory_Live/FeatureServer/0/query";
    /// <summary>
    /// Returns true only if every area fits inside some fresh cached box. It returns false when no
    /// coverage file exists.
    /// </summary>
    public static bool Covered(Database db,IEnumerable<Area> areas){var f=Path.Combine(db.Root,"area-postcode-coverage.json");if(!File.Exists(f))return false;var known=JsonSerializer.Deserialize<List<Coverage>>(File.ReadAllText(f),Files.Json)??[];return areas.All(a=>known.Any(c=>c.Includes(Coverage.For(a))));}
    /// <summary>
    /// A linked 60-second timeout is used, so only the timeout becomes a TimeoutException and the
    /// caller's own cancellation propagates unchanged. A JSON body holding an "error" property
    /// becomes an IOException. The caller must dispose the returned document.
    /// </summary>
    static async Task<JsonDocument> Get(Dictionary<string,string> values,CancellationToken token){using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(60));var body=string.Join("&",values.Select(p=>Uri.EscapeDataString(p.Key)+"="+Uri.EscapeDataString(p.Value)));HttpResponseMessage response;try{response=await Sources.Http.GetAsync(Endpoint+"?"+body,timeout.Token);}catch(OperationCanceledException) when(!token.IsCancellationRequested){throw new TimeoutException("ONS postcode service timed out. Completed pages retained; retry resumes them.");}using(response){response.EnsureSuccessStatusCode();var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token));if(doc.RootElement.TryGetProperty("error",out var error)){var text=error.ToString();doc.Dispose();throw new System.IO.IOException("ONS postcode service: "+text);}return doc;}}
    public static async Task<int> Load(Database db,IEnumerable<Area> areas,IProgress<Work> progress,CancellationToken token=default){var file=Path.Combine(db.Root,"area-postcode-coverage.json");var coverage=File.Exists(file)?(JsonSerializer.Deserialize<List<Coverage>>(File.ReadAllText(file),Files.Json)??[]):[];int inserted=0;
        // The count query fixes the total used for paging. The checkpoint name is built from a
        // hash of the where clause. A checkpoint is reused only if its clause and total match, its
        // offset lies within 0..total, and it is under a day old.
        foreach(var area in areas){var box=Coverage.For(area);if(coverage.Any(c=>c.Includes(box)))continue;var where=$"LAT>={Q(box.South)} AND LAT<={Q(box.North)} AND LONG>={Q(box.West)} AND LONG<={Q(box.East)} AND PCDS NOT LIKE 'BT%'";progress.Report(new("Checking ONS postcode coverage for "+area.Name,0,0));var totalValues=new Dictionary<string,string>{["f"]="json",["where"]=where,["returnCountOnly"]="true"};using var totalDoc=await Get(totalValues,token);var total=totalDoc.RootElement.GetProperty("count").GetInt32();var checkpoint=Path.Combine(db.Root,"postcode-resume-"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(where))).Substring(0,16)+".json");var state=File.Exists(checkpoint)?JsonSerializer.Deserialize<Resume>(File.ReadAllText(checkpoint),Files.Json):null;var offset=state?.Where==where&&state.Total==total&&state.Offset>=0&&state.Offset<=total&&state.StartedUtc>DateTimeOffset.UtcNow.AddDays(-1)?state.Offset:0;var started=offset>0?state!.StartedUtc:DateTimeOffset.UtcNow;
            // Pages of up to 2000 rows are ordered by OBJECTID so that offsets stay stable. Rows
            // with a null LAT or LONG are dropped but still counted toward the offset.
            while(offset<total){token.ThrowIfCancellationRequested();using var page=await Get(new(){["f"]="json",["where"]=where,["outFields"]="PCDS,LAT,LONG",["returnGeometry"]="false",["orderByFields"]="OBJECTID",["resultOffset"]=offset.ToString(),["resultRecordCount"]="2000"},token);var root=page.RootElement;var features=root.GetProperty("features");if(features.GetArrayLength()==0)throw new System.IO.IOException("ONS postcode paging ended early. Partial positions retained; retry resumes completed pages.");var points=new List<(string,double,double,string)>();foreach(var f in features.EnumerateArray()){var attr=f.GetProperty("attributes");if(attr.GetProperty("LAT").ValueKind is JsonValueKind.Null||attr.GetProperty("LONG").ValueKind is JsonValueKind.Null)continue;points.Add((attr.GetProperty("PCDS").GetString()!,attr.GetProperty("LAT").GetDouble(),attr.GetProperty("LONG").GetDouble(),box.Source+" · fetched "+box.FetchedUtc.ToString("yyyy-MM-dd")));}
                // Positions are stored before the checkpoint is written, so a resumed load never
                // skips an unsaved page.
                await Task.Run(()=>db.PutPositions(points),token);offset+=features.GetArrayLength();inserted+=points.Count;Files.Write(checkpoint,new Resume(where,offset,total,started));progress.Report(new("Loading ONS postcode centres for "+area.Name,offset,total));await Task.Delay(150,token);}
            // The coverage file is updated only after every page has loaded, and the checkpoint is
            // then deleted.
            coverage.Add(box);Files.Write(file,coverage);File.Delete(checkpoint);progress.Report(new("ONS postcode area cached: "+area.Name,total,total));}
        return inserted;}
    /// <summary>
    /// Invariant round-trip formatting keeps the where clause, and so its checkpoint hash,
    /// identical across runs and locales.
    /// </summary>
    internal static string Q(double x)=>x.ToString("R",CultureInfo.InvariantCulture);
    sealed record Resume(string Where,int Offset,int Total,DateTimeOffset StartedUtc);
}
