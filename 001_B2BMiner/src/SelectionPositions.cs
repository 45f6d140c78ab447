namespace B2BMiner;
public static class SelectionPositions
{
    public static async Task<int> Ensure(Database db,SearchSpec search,IProgress<Work> progress,CancellationToken token=default)
    {
        // Returns 0 with no lookups when there are no areas, the data is the example set, or the
        // areas are already covered.
        if (search.Areas.Count==0||(db.Current?.Example??false)||AreaPostcodes.Covered(db,search.Areas)) return 0;
        progress.Report(new Work("Checking missing positions for this company profile",0,0));
        var (truncated,codes)=await Unlocated(db,search,token);
        // Individual postcodes are positioned only when the full result fits: not truncated and at
        // most 25000 codes. Otherwise positions are loaded by area.
        if (!truncated&&codes.Length<=25000)
            return await Sources.PositionCodes(db,codes,25000,progress,token);
        return await AreaPostcodes.Load(db,search.Areas,progress,token);
    }
    /// <summary>
    /// The valid GB postcodes of the search's companies that have no position yet, and whether the
    /// query was cut short.
    /// </summary>
    public static async Task<(bool Truncated,string[] Codes)> Unlocated(Database db,SearchSpec search,CancellationToken token)
    {
        // Areas are cleared so the query also returns companies that have no position yet, which
        // an area filter would leave out.
        var profile=Files.Clone(search); profile.Areas=[];
        var rows=await Task.Run(()=>db.Query(profile,100000,token),token);
        return (rows.Truncated,rows.Rows.Where(c=>!c.Latitude.HasValue&&ValidGbPostcode(c.Postcode))
            .Select(c=>c.Postcode).Distinct().ToArray());
    }
    /// <summary>
    /// BT postcodes are excluded. The pattern needs uppercase with no spaces, such as "LS11AA".
    /// </summary>
    public static bool ValidGbPostcode(string pc)=>!pc.StartsWith("BT",StringComparison.OrdinalIgnoreCase)&&
        System.Text.RegularExpressions.Regex.IsMatch(pc,@"^(?:[A-Z]{1,2}[0-9][A-Z0-9]?[0-9][A-Z]{2}|GIR0AA)$");
}
