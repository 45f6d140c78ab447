namespace B2BMiner;

/// <summary>
/// The spatial half of Verification.Core: distances, coordinate and shape validation, the ONS
/// coverage box, and area searches of the data in dir matched against the exact shape test.
/// check throws on the first failure.
/// </summary>
public static class SpatialVerification
{
    public static void Run(string dir, Action<bool, string> check)
    {
        bool Rejects(Action action) { try { action(); return false; } catch (ArgumentException) { return true; } }
        // One degree of latitude is 2πR/360 = 69.09 miles on the 3958.76-mile radius.
        check(Math.Abs(Geo.Miles(53, -1.4, 54, -1.4) - 69.09) < .01 && Geo.Miles(53.5, -1.4, 53.6, -1.2) == Geo.Miles(53.6, -1.2, 53.5, -1.4), "haversine distance and symmetry");
        check(Geo.Miles(0, 179.9, 0, -179.9) < 14, "distance across the date line");
        check(Rejects(() => Geo.Validate(86, 0)) && Rejects(() => Geo.Validate(0, double.NaN)) && !Rejects(() => Geo.Validate(85, -180)), "coordinate range enforced");
        check(Rejects(() => new Area { Shape = "Rectangle", Latitude = 53, Longitude = -2, Latitude2 = 53, Longitude2 = -1 }.Validate()) && Rejects(() => new Area { RadiusMiles = 0 }.Validate()) && Rejects(() => new Area { Shape = "Triangle" }.Validate()), "flat shapes, zero radius and unknown shapes rejected");
        var reversed = new Area { Shape = "Rectangle", Latitude = 54, Longitude = -1, Latitude2 = 53, Longitude2 = -2 };
        check(reversed.Contains(53.5, -1.5) && !reversed.Contains(54.1, -1.5), "corners accepted in either order");
        var circle = new Area { Latitude = 53.45, Longitude = -1.3, RadiusMiles = 8 }; var box = Coverage.For(circle); var inside = 0;
        for (var lat = 53.2; lat < 53.7; lat += .004) for (var lon = -1.8; lon < -.8; lon += .004)
            if (circle.Contains(lat, lon)) { inside++; if (lat < box.South || lat > box.North || lon < box.West || lon > box.East) check(false, "postcode coverage box holds its circle"); }
        check(inside > 0, "postcode coverage box holds its circle");
        var db = new Database(dir, false);
        var located = db.Query(new SearchSpec { Status = "Any" }, 100000).Rows.Where(r => r.Latitude.HasValue).ToList();
        // A circle whose radius is exactly the distance to a stored centre due south must select it
        // through the SQL prefilter too.
        var target = located[^1]; var edge = new Area { Latitude = target.Latitude!.Value + .1, Longitude = target.Longitude!.Value, RadiusMiles = Geo.Miles(target.Latitude.Value + .1, target.Longitude.Value, target.Latitude.Value, target.Longitude.Value) };
        foreach (var area in new[] { circle, edge, new Area { Shape = "Rectangle", Latitude = 53.35, Longitude = -1.5, Latitude2 = 53.5, Longitude2 = -1.1 }, new Area { Shape = "Oval", Latitude = 53.35, Longitude = -1.5, Latitude2 = 53.5, Longitude2 = -1.1 } })
        {
            var found = db.Query(new SearchSpec { Status = "Any", Areas = [area] }, 100000).Rows.Select(r => r.Number).ToHashSet();
            check(found.Count > 0 && (area != edge || found.Contains(target.Number)) && found.SetEquals(located.Where(r => area.Contains(r.Latitude!.Value, r.Longitude!.Value)).Select(r => r.Number)), area.Shape + " search selects exactly the companies inside" + (area == edge ? ", boundary included" : ""));
        }
    }
}
