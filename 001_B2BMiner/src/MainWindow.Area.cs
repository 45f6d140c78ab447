namespace B2BMiner;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed partial class MainWindow
{
    /// <summary>
    /// Companies missing either coordinate are never included. Duplicate numbers differing only in
    /// case keep their first occurrence, and input order is preserved.
    /// </summary>
    internal static List<Company> CompaniesInArea(IEnumerable<Company> rows, Area area) =>
        rows.Where(c => c.Latitude is double latitude && c.Longitude is double longitude &&
            area.Contains(latitude, longitude)).DistinctBy(c => c.Number,
                StringComparer.OrdinalIgnoreCase).ToList();
}
