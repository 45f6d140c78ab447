/*
 * Builds a synthetic sample round, either for a driver and dropper or for one cyclist. It makes
 * three areas of ten made-up companies each, places them a little north of the base, and hands
 * each area to LeafletPlanner.Add under its label.
 */
namespace B2BMiner;

public static class LeafletExamples
{
    public static LeafletRound Create(bool driver)
    {
        var round = new LeafletRound
        {
            Name = driver ? "EXAMPLE · driver and dropper" : "EXAMPLE · local cycle round",
            Settings = new LeafletSettings
            {
                BaseName = "Example Sheffield base", BasePostcode = "S1 2HE", BaseLatitude = 53.3811, BaseLongitude = -1.4701,
                Style = driver ? "Driver and dropper" : "Person only", LocalMode = driver ? "Walking" : "Cycling", People = driver ? 2 : 1,
                LocalMph = driver ? 3 : 10, CostPerPersonHour = 12, ExtraMetresPerDoor = 40, RouteOrder = driver ? "Farthest area first" : "Least distance"
            }
        };
        for (int area = 0; area < 3; area++)
        {
            var companies = Enumerable.Range(1, 10).Select(i => new Company
            {
                Number = (area * 100 + i).ToString("00000000"), Name = $"EXAMPLE business {area + 1}-{i}",
                Address = $"{(i == 10 ? 9 : i)} Example Street, Sheffield, S{area + 2} 1AA", Postcode = $"S{area + 2} 1AA",
                Latitude = 53.3811 + (area + 1) * .012 + (i == 10 ? 9 : i) * .0003, Longitude = -1.4701 + area * .01,
                Snapshot = "Synthetic example", Status = "Active", Incorporated = "2026-11-01", Sic = "Synthetic companies for route planning"
            }).ToList();
            LeafletPlanner.Add(round, companies, "Example area " + (area + 1));
        }
        return round;
    }
}
