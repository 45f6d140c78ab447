/*
 * Holds the inputs for planning and costing a round. Validate checks them group by group and
 * throws ArgumentException with a message for the first group that fails.
 */
using System.Globalization;

namespace B2BMiner;

public sealed class LeafletSettings
{
    public string BaseName { get; set; } = "Base";
    public double? BaseLatitude { get; set; }
    public double? BaseLongitude { get; set; }
    public string BasePostcode { get; set; } = "";
    public string Style { get; set; } = "Driver and dropper";
    public string LocalMode { get; set; } = "Walking";
    public string RouteOrder { get; set; } = "Least distance";
    public double DrivingMph { get; set; } = 25;
    public double LocalMph { get; set; } = 3;
    public int People { get; set; } = 2;
    public double CostPerPersonHour { get; set; }
    public double CostPerVehicleMile { get; set; } = .45;
    public double FuelPencePerMile { get; set; } = 18;
    public double LeafletPence { get; set; } = 5;
    public double PostalPounds { get; set; } = 1;
    public double SecondsPerDoor { get; set; } = 30;
    public double ExtraMetresPerDoor { get; set; }
    public bool OfflineRoads { get; set; }
    public string StartTime { get; set; } = "09:00";

    public void Validate()
    {
        // Both base coordinates must be set before any other check runs.
        if (BaseLatitude is not { } lat || BaseLongitude is not { } lon) throw new ArgumentException("Locate your base postcode or enter its coordinates.");
        Geo.Validate(lat, lon);
        if (string.IsNullOrWhiteSpace(BaseName) || BaseName.Length > 160 || !TimeOnly.TryParseExact(StartTime, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new ArgumentException("Enter a base name and start time as HH:mm.");
        // Values are compared as exact, case-sensitive strings, so stored labels must match these
        // texts.
        if (!new[] { "Driver and dropper", "Drive every stop", "Person only" }.Contains(Style) ||
            !new[] { "Walking", "Cycling", "Other" }.Contains(LocalMode) || !new[] { "Least distance", "Farthest area first" }.Contains(RouteOrder))
            throw new ArgumentException("Choose a supported round style, travel mode and route ordering.");
        // Driving speed must be 1 to 100 mph and local speed 0.5 to 40, and NaN or infinity is
        // rejected. Driver and dropper also needs at least two people.
        if (!double.IsFinite(DrivingMph) || DrivingMph is < 1 or > 100 || !double.IsFinite(LocalMph) || LocalMph is < .5 or > 40 || People is < 1 or > 20 ||
            (Style == "Driver and dropper" && People < 2)) throw new ArgumentException("Enter sensible travel speeds and staffing. Driver and dropper needs at least two people.");
        // All cost and time inputs share one inclusive range of zero to 10,000.
        if (new[] { CostPerPersonHour, CostPerVehicleMile, FuelPencePerMile, LeafletPence, PostalPounds, SecondsPerDoor, ExtraMetresPerDoor }
            .Any(v => !double.IsFinite(v) || v is < 0 or > 10000))
            throw new ArgumentException("Cost and time inputs must be between zero and 10,000.");
        // Fuel pence are converted to pounds before the comparison, so 18p fuel against a 0.45
        // all-in rate passes and 50p would fail; Person only skips this check.
        if (Style != "Person only" && FuelPencePerMile / 100 > CostPerVehicleMile) throw new ArgumentException("Fuel is part of the all-in vehicle rate. Set the all-in rate at least as high as the fuel rate.");
    }
}
