/*
 * Holds a computed leaflet round and derives its mileage, time and cost comparison from the
 * ordered steps and the settings it was planned with. Driving and local miles, hours and every
 * money figure are recalculated on each read from Steps and Settings, so changing either changes
 * all the totals. Only the starting mileages, counts and Basis are stored. Summary and Quality
 * turn those figures into report text, and AsCompanyList turns the companies on the steps back
 * into a company list linked to this plan.
 */
namespace B2BMiner
{
    public sealed class LeafletPlan
    {
        public string Name { get; set; } = "";
        public DateTimeOffset Prepared { get; set; }
        public LeafletSettings Settings { get; set; } = new();
        public int Companies { get; set; }
        public int Doors { get; set; }
        public int Areas { get; set; }
        public int SamePositionDoors { get; set; }
        public double StartingDrivingMiles { get; set; }
        public double StartingLocalMiles { get; set; }
        public int OptimisationLegs { get; set; }
        /// <summary>
        /// Savings compare the stored starting miles with the current step totals and are clamped
        /// at zero. For example, starting at 10 driving plus 2 local and ending at 8 plus 1.5
        /// reports 2.50 miles saved.
        /// </summary>
        public string OptimisationNote => $"Compared with the initial farthest-area / nearby-door order: {Math.Max(0, StartingDrivingMiles + StartingLocalMiles - DrivingMiles - LocalMiles):0.00} miles saved " +
                                          $"(driving {StartingDrivingMiles:0.00} to {DrivingMiles:0.00}; local {StartingLocalMiles:0.00} to {LocalMiles:0.00}).";
        public List<LeafletStep> Steps { get; set; } = [];
        public double DrivingMiles => Steps.Where(s => s.Mode == "Driving").Sum(s => s.Miles);
        public double LocalMiles => Steps.Where(s => s.Mode != "Driving").Sum(s => s.Miles);
        /// <summary>
        /// Hours comes from the last step's running elapsed minutes, so steps must be in round
        /// order; an empty plan gives 0.
        /// </summary>
        public double Hours => Steps.LastOrDefault()?.ElapsedMinutes / 60 ?? 0;
        public decimal VehicleCost => Money(DrivingMiles * Settings.CostPerVehicleMile);
        public decimal FuelCost => Money(DrivingMiles * Settings.FuelPencePerMile / 100);
        /// <summary>
        /// Fuel is treated as part of the all-in vehicle rate. For example, 40 driving miles at 45p
        /// all-in and 18p fuel gives £18.00 vehicle, £7.20 fuel and £10.80 other.
        /// </summary>
        public decimal OtherVehicleCost => VehicleCost - FuelCost;
        public decimal LabourCost => Money(Hours * Settings.People * Settings.CostPerPersonHour);
        public decimal LeafletCost => Money(Doors * Settings.LeafletPence / 100);
        public decimal Total => VehicleCost + LabourCost + LeafletCost;
        public decimal PostalCost => Money(Companies * Settings.PostalPounds);
        public decimal Difference => PostalCost - Total;
        /// <summary>
        /// Zero doors gives 0 rather than dividing; otherwise £25.00 over 500 doors gives 5.0p.
        /// </summary>
        public decimal PencePerDoor => Doors <= 0 ? 0 : Math.Round(Total / Doors * 100, 1);
        /// <summary>
        /// Converts to decimal and rounds to pence with halves going away from zero, so each figure
        /// is rounded before sums such as Total are formed.
        /// </summary>
        private static decimal Money(double amount) => Math.Round((decimal)amount, 2, MidpointRounding.AwayFromZero);

        public string Summary => $"{Companies:N0} companies at {Doors:N0} doors in {Areas:N0} areas · {DrivingMiles:0.0} driving miles · {LocalMiles:0.0} local miles · {Hours:0.0} hours\n" +
                                 $"Leaflets £{LeafletCost:0.00} + fuel £{FuelCost:0.00} ({Settings.FuelPencePerMile:0.#}p/driving mile) + other vehicle £{OtherVehicleCost:0.00} + people £{LabourCost:0.00} = £{Total:0.00} ({PencePerDoor:0.0}p per door)\n" +
                                 $"Post {Companies:N0} letters at £{Settings.PostalPounds:0.00} = £{PostalCost:0.00}. Post minus entered round costs £{Difference:0.00}." +
                                 (Settings.CostPerPersonHour == 0 ? "\nLabour is unpriced in this comparison." : "") +
                                 "\n" + OptimisationNote;
        public string Basis { get; set; } = "";
        public string Quality => $"{Basis}. {Settings.RouteOrder} · distance optimisation checked within the selected round style. The shortest possible route is not guaranteed. Registered-office postcode centres need entrance and letterbox checks." +
                                 (SamePositionDoors > 0 ? $" {SamePositionDoors} separate doors share postcode-centre positions; within-postcode travel is not resolved." : "") +
                                 $" Additional local allowance {Settings.ExtraMetresPerDoor:0} metres per door. Times use the entered speeds and seconds per door." +
                                 (Settings.OfflineRoads ? " Mapped route data © OpenStreetMap contributors, ODbL (openstreetmap.org/copyright)." : "");

        public CompanyList AsCompanyList()
        {
            // A company that appears on several steps is kept once, at its first step, matched by
            // company number.
            var companies = Steps.SelectMany(s => s.Companies).DistinctBy(c => c.Number).ToList();
            var snapshot = string.Join(", ", companies.Select(c => c.Snapshot).Where(s => s.Length > 0).Distinct());
            return new CompanyList(Name, Prepared, snapshot, companies) { Round = this };
        }
    }
}
