/*
 * Builds and times a leaflet-drop round. Add copies chosen companies into a round as targets under
 * an area name. Calculate merges the included targets into doors, orders the areas and doors into
 * a provisional list of steps, measures it, and passes it to LeafletOptimisation; the optimised
 * steps are kept only if neither driving nor local miles grew. A final pass renumbers the steps,
 * fetches road geometry when offline roads are on, and works out minutes and arrival times. Leg
 * distances are cached per ordered point pair and mode in one dictionary that the local functions
 * share.
 */
using System.Globalization;
using System.IO;

namespace B2BMiner;

public static class LeafletPlanner
{
  private static double Miles(LeafletPoint a, LeafletPoint b) => Geo.Miles(a.Latitude, a.Longitude, b.Latitude, b.Longitude);

  /// <summary>
  /// Joins Database.Postcode of the address and of the postcode with a bar, so targets with equal
  /// results for both become one door.
  /// </summary>
  private static string AddressKey(Company c) => $"{Database.Postcode(c.Address)}|{Database.Postcode(c.Postcode)}";

  /// <summary>
  /// Area, Address and Point come from the first target in the group, and Companies holds a copy of
  /// every target's company.
  /// </summary>
  private sealed record Door(string Area, string Address, LeafletPoint Point, List<Company> Companies);

  public static int Add(LeafletRound round, IEnumerable<Company> companies, string area)
  {
    area = area.Trim();
    if (area.Length is 0 or > 120)
      throw new ArgumentException("Enter an area name of up to 120 characters.");
    // Numbers already in the round are skipped case-insensitively, but DistinctBy within this
    // batch uses ordinal, case-sensitive string equality.
    List<LeafletTarget> added = [
        .. companies
          .Where(c => !round.Targets.Any(t => t.Number.Equals(c.Number, StringComparison.OrdinalIgnoreCase)))
          .DistinctBy(c => c.Number)
          .Select(c => new LeafletTarget { Area = area, Company = c.Copy() })
    ];
    // Checked before AddRange, so a rejected call leaves the round untouched; for example, 4,990
    // existing targets plus 11 new ones throws.
    if (round.Targets.Count + added.Count > 5000)
      throw new ArgumentException("Keep each round within 5,000 companies.");
    round.Targets.AddRange(added);
    // The targets have changed, so any earlier plan is discarded and must be recalculated.
    round.Plan = null;
    return added.Count;
  }

  public static async Task<LeafletPlan> Calculate(LeafletRound round, IProgress<Work>? progress,
                                                  CancellationToken token,
                                                  Func<LeafletPoint, LeafletPoint, string, CancellationToken,
                                                    Task<List<LeafletPoint>>>? geometryFixture = null)
  {
    round.Validate(); round.Settings.Validate();
    LeafletSettings settings = Files.Clone(round.Settings);
    List<LeafletTarget> included = [.. round.Targets.Where(t => t.Include)];
    if (included.Count == 0) throw new ArgumentException("Tick at least one company to include.");
    foreach (LeafletTarget target in included)
    {
      Company c = target.Company;
      // Every ticked target needs an address and both coordinates; unticked targets are never
      // checked.
      if (c.Address.Length == 0 || c.Latitude is null || c.Longitude is null)
        throw new ArgumentException($"{c.Name} needs an address and postcode position, or must be unticked.");
      Geo.Validate(c.Latitude.Value, c.Longitude.Value);
    }

    List<Door> doors = [.. included.GroupBy(t => AddressKey(t.Company)).Select(g =>
      new Door(g.First().Area, g.First().Company.Address, LeafletPoint.From(g.First().Company),
               [.. g.Select(t => t.Company.Copy())]))];
    if (doors.Count > 2000) throw new ArgumentException("Plan up to 2,000 separate doors per round. Untick some companies for a later round.");

    // Assumes both base coordinates are set, because the null-forgiving operator suppresses the
    // null check.
    LeafletPoint home = new(settings.BaseLatitude!.Value, settings.BaseLongitude!.Value);
    // The area whose farthest door is farthest from base comes first, and ties go by area name; an
    // area reaching 12 miles out precedes one reaching 5.
    List<IGrouping<string, Door>> areas = [.. doors.GroupBy(d => d.Area)
      .OrderByDescending(g => g.Max(d => Miles(home, d.Point)))
      .ThenBy(g => g.Key)];
    LeafletPlan result = new()
    {
      Name = round.Name, Prepared = DateTimeOffset.Now, Settings = settings,
      Companies = included.Count, Doors = doors.Count, Areas = areas.Count,
      SamePositionDoors = doors.GroupBy(d => d.Point).Where(g => g.Count() > 1).Sum(g => g.Count()),
      Basis = settings.OfflineRoads ? "Installed offline UK mapped distances" : "Straight-line planning estimate"
    };

    LeafletPoint current = home;
    string baseName = settings.BasePostcode.Length > 0
      ? settings.BasePostcode : FormattableString.Invariant($"{home.Latitude:F6},{home.Longitude:F6}");
    string currentName = baseName;
    result.Steps.Add(new() { Number = 1, Action = "Start at base", Place = currentName, Origin = currentName, Point = home, Time = settings.StartTime });
    // Appends a provisional step with a straight-line leg from the current point, then moves
    // current there so the next leg starts from it; Number, Drop, Miles and Geometry are all
    // recomputed in the final loop.
    void Step(LeafletPoint point, string place, string area, string action, string mode, List<Company>? companies = null)
    {
      LeafletStep step = new() { Number = result.Steps.Count + 1, Point = point, Place = place, Origin = currentName,
                                 Area = area, Action = action, Mode = mode,
                                 Companies = companies ?? [], Miles = Miles(current, point), Geometry = [current, point],
                                 Drop = companies is null ? 0 : result.Steps.Count(s => s.Companies.Count > 0) + 1 };
      result.Steps.Add(step);
      current = point;
      currentName = place;
    }

    string localMode = settings.LocalMode;
    foreach (IGrouping<string, Door> area in areas)
    {
      token.ThrowIfCancellationRequested();
      // Sorted farthest from base first, so queued[0] is the door the area is entered by.
      List<Door> queued = [.. area.OrderByDescending(d => Miles(home, d.Point)).ThenBy(d => d.Address)];
      Door entry = queued[0];
      if (settings.Style == "Driver and dropper")
        Step(entry.Point, entry.Address, area.Key, "Area meeting point · confirm parking", "Driving");
      while (queued.Count > 0)
      {
        // While the queue is still full, the entry door is taken; after that the nearest remaining
        // door to the current point is taken, with ties going by address.
        Door next = queued.Count == area.Count()
          ? entry
          : queued.OrderBy(d => Miles(current, d.Point)).ThenBy(d => d.Address).First();
        string mode = settings.Style == "Drive every stop" ? "Driving" : localMode;
        Step(next.Point, next.Address, area.Key, "Drop leaflet", mode, next.Companies);
        queued.Remove(next);
      }
      if (settings.Style == "Driver and dropper")
        Step(entry.Point, entry.Address, area.Key, "Return to vehicle", localMode);
    }
    // The return leg is driven in every style except "Person only".
    Step(home, baseName, "", "Return to base", settings.Style == "Person only" ? localMode : "Driving");

    using LeafletRoads? roads = settings.OfflineRoads && geometryFixture is null ? new() : null;
    // A road engine is created only for offline roads without a geometry fixture; the fixture
    // otherwise stands in for routing.
    if (roads is not null)
    {
      progress?.Report(new("Starting installed offline road engine", 0, 0));
      await roads.Ensure(token);
      result.Basis += " · " + roads.DataNote;
    }
    Dictionary<(LeafletPoint A, LeafletPoint B, string Mode), double> distances = [];
    // Distance from a to b under the given mode. Results are cached by ordered pair, so A→B and
    // B→A are stored separately. Without offline roads this is the straight-line distance; with a
    // fixture it is the summed straight segments of the returned polyline. Routing exceptions
    // propagate to the caller.
    async Task<double> Distance(LeafletPoint a, LeafletPoint b, string mode)
    {
      if (a == b) return 0;
      if (distances.TryGetValue((a, b, mode), out double cached)) return cached;
      double total = Miles(a, b);
      if (settings.OfflineRoads)
      {
        if (geometryFixture is not null)
        {
          List<LeafletPoint> geometry = await geometryFixture(a, b, mode, token);
          total = geometry.Zip(geometry.Skip(1), Miles).Sum();
        }
        else
        {
          await roads!.Route(a, b, mode, token);
          total = roads.LastMiles;
        }
      }
      distances[(a, b, mode)] = total;
      return total;
    }
    int optimisationLegs = 0;
    long lastOptimisationProgress = 0;
    async Task<double?> TryDistance(LeafletPoint a, LeafletPoint b, string mode)
    {
      token.ThrowIfCancellationRequested();
      if (a == b) return 0;
      if (distances.TryGetValue((a, b, mode), out double cached)) return cached;

      // Optimisation may check at most 8,000 new candidate legs for a round.
      // Candidates beyond that are reported as unavailable. Unroutable
      // candidates are cached as infinitely long without aborting the whole
      // optimisation.
      if (optimisationLegs >= 8000) return null;
      optimisationLegs++;
      // Progress is reported at most about once every 100 ms; the first candidate always reports,
      // because lastOptimisationProgress starts at 0.
      if (Environment.TickCount64 - lastOptimisationProgress > 100)
      {
        lastOptimisationProgress = Environment.TickCount64;
        progress?.Report(new($"Optimising route · {optimisationLegs:N0} candidate legs checked",
                             0, 0));
      }
      try { return await Distance(a, b, mode); }
      catch (IOException)
      {
        distances[(a, b, mode)] = double.PositiveInfinity;
        return double.PositiveInfinity;
      }
    }
    // Converts the per-door metres to miles at 1,609.344 metres a mile, and only for drop steps;
    // 100 metres adds about 0.062 miles.
    double ExtraMiles(LeafletStep step) => step.Drop > 0 ? settings.ExtraMetresPerDoor / 1609.344 : 0;

    async Task<(double Driving, double Local)> Measure(List<LeafletStep> steps, bool initial)
    {
      double driving = 0, localMiles = 0;
      // Each leg is charged to the mode of the step it arrives at, and door extras are included,
      // so both totals are comparable with the later measurement.
      for (int i = 1; i < steps.Count; i++)
      {
        token.ThrowIfCancellationRequested();
        if (initial) progress?.Report(new("Measuring initial route", i, steps.Count - 1));
        double miles = await Distance(steps[i - 1].Point, steps[i].Point, steps[i].Mode) + ExtraMiles(steps[i]);
        if (steps[i].Mode == "Driving") driving += miles; else localMiles += miles;
      }
      return (driving, localMiles);
    }
    List<LeafletStep> original = [.. result.Steps];
    (double baselineDrive, double baselineLocal) = await Measure(original, true);
    result.StartingDrivingMiles = baselineDrive;
    result.StartingLocalMiles = baselineLocal;

    await LeafletOptimisation.Optimise(result, TryDistance, token);

    (double optimisedDrive, double optimisedLocal) = await Measure(result.Steps, false);
    // The 1e-7 margin absorbs floating-point noise; if either total worsens, the provisional list
    // is restored and then renumbered below like any other.
    if (optimisedDrive > baselineDrive + 1e-7 || optimisedLocal > baselineLocal + 1e-7)
      result.Steps = original; // fail-safe against regression
    result.OptimisationLegs = optimisationLegs;

    double elapsed = 0;
    // The advisory times are wall-clock arrivals. Arrivals after midnight
    // are prefixed with the number of days elapsed since the start.
    TimeOnly start = TimeOnly.ParseExact(settings.StartTime, "HH:mm", CultureInfo.InvariantCulture);
    int mappedPoints = 0;
    int drop = 0;
    // Step 0 is the base start, so step i gets number i+1, and drops are renumbered in the final
    // order.
    for (int i = 1; i < result.Steps.Count; i++)
    {
      token.ThrowIfCancellationRequested();
      LeafletStep step = result.Steps[i], prev = result.Steps[i - 1];
      step.Number = i + 1; step.Origin = prev.Place;
      step.Drop = step.Companies.Count > 0 ? ++drop : 0;
      step.Miles = Miles(prev.Point, step.Point);
      step.Geometry = [prev.Point, step.Point];
      progress?.Report(new("Preparing optimised leaflet route", i, result.Steps.Count - 1));
      // Legs under 1e-5 miles keep the two-point straight geometry and straight-line miles.
      if (settings.OfflineRoads && step.Miles > 1e-5)
      {
        try
        {
          step.Geometry = geometryFixture is null
            ? await roads!.Route(prev.Point, step.Point, step.Mode, token)
            : await geometryFixture(prev.Point, step.Point, step.Mode, token);
        }
        catch (IOException ex) { throw new IOException($"Leg {step.Number}, {step.Place}: {ex.Message}", ex); }
        mappedPoints += step.Geometry.Count;
        // The limit applies to the cumulative point count across all legs, not per leg.
        if (mappedPoints > 200_000) throw new IOException("This mapped round contains too much route geometry. Divide it into smaller rounds.");
        // LastMiles belongs to the Route call just made for this leg.
        step.Miles = roads is not null ? roads.LastMiles : step.Geometry.Zip(step.Geometry.Skip(1), Miles).Sum();
      }
      double speed = step.Mode == "Driving" ? settings.DrivingMph : settings.LocalMph;
      // Each drop adds the configured extra distance per door, and its time
      // includes the configured seconds spent at the door.
      step.Miles += ExtraMiles(step);
      // For example, 0.5 miles at 3 mph gives 10 minutes, and 30 seconds at the door makes 10.5.
      step.Minutes = step.Miles / speed * 60 + (step.Drop > 0 ? settings.SecondsPerDoor / 60d : 0);
      elapsed += step.Minutes;
      step.ElapsedMinutes = elapsed;
      // With a 22:00 start, 1,320 minutes, and 180 elapsed minutes, 1,500 / 1,440 gives 1, so Time
      // is "+1d 01:00" because TimeOnly.AddMinutes wraps past midnight.
      int overnightDays = (int)((start.ToTimeSpan().TotalMinutes + elapsed) / 1440);
      step.Time = (overnightDays > 0 ? $"+{overnightDays}d " : "") + start.AddMinutes(elapsed).ToString("HH:mm");
    }
    return result;
  }
}
