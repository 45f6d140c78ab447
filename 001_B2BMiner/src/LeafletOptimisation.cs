/*
 * Reorders leaflet stops by repeated segment reversal, using an asynchronous distance function
 * that may be asymmetric. Improve works on any list, given a point selector and fixed start and
 * finish points. Optimise applies it to a plan within areas, across areas or over all drops,
 * depending on the style and route-order settings. A null distance stops improvement early and
 * keeps the order reached so far.
 */
namespace B2BMiner;

public static class LeafletOptimisation
{
    public static async Task<List<T>> Improve<T>(IReadOnlyList<T> source, Func<T, LeafletPoint> point, LeafletPoint start, LeafletPoint finish,
        string mode, bool fixedFirst, Func<LeafletPoint, LeafletPoint, string, Task<double?>> distance, CancellationToken token)
    {
        var order = source.ToList();
        if (order.Count < 2) return order;
        for (int pass = 0; pass < 20; pass++)
        {
            token.ThrowIfCancellationRequested();
            var points = new[] { start }.Concat(order.Select(point)).Append(finish).ToArray();
            int n = order.Count;
            // forward[k] is the route distance from start to points[k], and reverse[j]-reverse[i]
            // is the cost of walking points j back down to i; bad counts non-finite reverse legs,
            // so segments containing one are skipped.
            var forward = new double[n + 2];
            var reverse = new double[n + 1];
            var bad = new int[n + 1];
            for (int i = 0; i <= n; i++)
            {
                var metres = await distance(points[i], points[i + 1], mode);
                if (metres is null) return order;
                forward[i + 1] = forward[i] + metres.Value;
            }
            for (int i = 1; i < n; i++)
            {
                var metres = await distance(points[i + 1], points[i], mode);
                if (metres is null) return order;
                reverse[i + 1] = reverse[i] + (double.IsFinite(metres.Value) ? metres.Value : 0);
                bad[i + 1] = bad[i] + (double.IsFinite(metres.Value) ? 0 : 1);
            }
            // The tiny negative threshold accepts only a real saving, so floating-point noise
            // cannot keep flipping segments; each pass applies only the single best reversal.
            double bestDelta = -.0000001;
            int bestI = -1, bestJ = -1;
            for (int i = fixedFirst ? 2 : 1; i < n; i++)
            {
                token.ThrowIfCancellationRequested();
                var candidates = Enumerable.Range(i + 1, n - i);
                // Above 60 stops, each i tries only the 12 stops nearest its predecessor, which
                // bounds the distance calls per pass.
                if (n > 60) candidates = candidates.OrderBy(j => Geo.Miles(points[i - 1].Latitude, points[i - 1].Longitude, points[j].Latitude, points[j].Longitude)).Take(12);
                foreach (int j in candidates)
                {
                    if (bad[j] != bad[i]) continue;
                    var previous = await distance(points[i - 1], points[j], mode);
                    var next = await distance(points[i], points[j + 1], mode);
                    // The best reversal found so far is still applied before returning.
                    if (previous is null || next is null) { if (bestI >= 0) order.Reverse(bestI - 1, bestJ - bestI + 1); return order; }
                    var old = forward[j + 1] - forward[i - 1];
                    // With start→A 5, A→B 3 and B→C 4, old is 12; start→B 4, B→A 3 and A→C 4 give
                    // 11, a delta of -1.
                    var delta = previous.Value + reverse[j] - reverse[i] + next.Value - old;
                    if (double.IsFinite(delta) && delta < bestDelta) { bestDelta = delta; bestI = i; bestJ = j; }
                }
            }
            if (bestI < 0) break;
            order.Reverse(bestI - 1, bestJ - bestI + 1);
        }
        return order;
    }

    public static async Task Optimise(LeafletPlan plan, Func<LeafletPoint, LeafletPoint, string, Task<double?>> distance, CancellationToken token)
    {
        var first = plan.Steps[0];
        var last = plan.Steps[^1];
        // First and last steps stay fixed; groups keep the order in which each area first appears.
        var groups = plan.Steps.Where(s => s.Area.Length > 0).GroupBy(s => s.Area).Select(g => g.ToList()).ToList();
        var result = new List<LeafletStep> { first };
        bool least = plan.Settings.RouteOrder == "Least distance";
        if (plan.Settings.Style == "Driver and dropper")
        {
            foreach (var group in groups)
            {
                var drops = group.Where(s => s.Drop > 0).ToList();
                var local = await Improve(drops, s => s.Point, group[0].Point, group[^1].Point, plan.Settings.LocalMode, true, distance, token);
                group.Clear();
                // Each area is rebuilt from its first driving step, the improved drops and its
                // last return-to-vehicle step, so it needs at least one drop; any other steps in
                // the area are dropped.
                group.Add(plan.Steps.First(s => s.Area == drops[0].Area && s.Mode == "Driving"));
                group.AddRange(local);
                group.Add(plan.Steps.Last(s => s.Area == drops[0].Area && s.Action == "Return to vehicle"));
            }
            // Whole areas are reordered by driving distance, each treated as the single point of
            // its driving step.
            if (least) groups = await Improve(groups, g => g[0].Point, first.Point, last.Point, "Driving", false, distance, token);
            result.AddRange(groups.SelectMany(g => g));
        }
        else
        {
            string mode = plan.Settings.Style == "Drive every stop" ? "Driving" : plan.Settings.LocalMode;
            if (least)
            {
                var improved = await Improve(plan.Steps.Where(s => s.Drop > 0).ToList(), s => s.Point, first.Point, last.Point, mode, false, distance, token);
                result.AddRange(improved);
            }
            else
            {
                for (int i = 0; i < groups.Count; i++)
                {
                    // Each area starts where the previous one ended and heads for the next area's
                    // first stop, or for the last step.
                    var exit = i + 1 < groups.Count ? groups[i + 1][0].Point : last.Point;
                    result.AddRange(await Improve(groups[i], s => s.Point, result[^1].Point, exit, mode, true, distance, token));
                }
            }
        }
        result.Add(last);
        plan.Steps = result;
    }
}
