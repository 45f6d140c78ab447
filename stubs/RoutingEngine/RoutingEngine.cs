// Stand-in for the local GraphHopper web server that B2BMiner's leaflet rounds use for offline UK
// road distances (LeafletRoads, RoadDataPack). There is no road graph here: it answers the two calls
// the program makes, GET info and POST route, and routes along the straight line between the
// requested points, so a mapped round equals the straight-line estimate.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Stubs;

public static class RoutingEngine
{
    static readonly string[] Profiles = ["car", "foot", "bike"];

    /// <summary>
    /// Serves on the given address until the returned application is stopped. The version and
    /// import date identify the installed graph, as LeafletRoads compares them with active.json.
    /// </summary>
    public static async Task<WebApplication> Start(string version, string importDate, string url = "http://127.0.0.1:18989")
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add(url);
        app.MapGet("/info", () => new { version, import_date = importDate, profiles = Profiles.Select(name => new { name }) });
        app.MapPost("/route", (JsonElement request) => Route(request));
        await app.StartAsync();
        return app;
    }

    // Points arrive and leave as [longitude, latitude]. Each requested point is its own snapped
    // waypoint, and the distance is in metres.
    static IResult Route(JsonElement request)
    {
        try
        {
            string profile = request.GetProperty("profile").GetString() ?? "";
            if (!Profiles.Contains(profile)) return Results.BadRequest(new { message = $"The requested profile '{profile}' does not exist." });
            double[][] points = [.. request.GetProperty("points").EnumerateArray().Select(p => new[] { p[0].GetDouble(), p[1].GetDouble() })];
            if (points.Length < 2) return Results.BadRequest(new { message = "At least 2 points have to be specified." });
            var line = new { type = "LineString", coordinates = points };
            return Results.Json(new { paths = new[] { new { distance = points.Zip(points.Skip(1), Metres).Sum(), points = line, snapped_waypoints = line } } });
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException) { return Results.BadRequest(new { message = ex.Message }); }
    }

    // Great-circle distance on the mean Earth radius of 6,371,008.8 m.
    static double Metres(double[] a, double[] b)
    {
        const double rad = Math.PI / 180;
        double s = Math.Sin((b[1] - a[1]) * rad / 2), t = Math.Sin((b[0] - a[0]) * rad / 2);
        return 2 * 6371008.8 * Math.Asin(Math.Sqrt(Math.Clamp(s * s + Math.Cos(a[1] * rad) * Math.Cos(b[1] * rad) * t * t, 0, 1)));
    }
}
