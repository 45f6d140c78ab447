// Runs the routing-engine stand-in (RoutingEngine.cs) on 127.0.0.1:18989 until Enter is pressed.
// It answers as the graph named in the installed road manifest: the path given as the first
// argument, or else Rolling's own Roads\active.json. LeafletRoads routes through it when that
// manifest's Directory holds validated.json and a graph folder.
using System.Text.Json;

var manifest = args.Length > 0 ? args[0] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvaRa", "DesktopPOCs", "B2BContactMinerRolling", "Roads", "active.json");
var installed = JsonDocument.Parse(File.ReadAllText(manifest)).RootElement;
var engine = await Stubs.RoutingEngine.Start(installed.GetProperty("EngineVersion").GetString() ?? "", installed.GetProperty("GraphImportDate").GetString() ?? "");
Console.WriteLine("Routing engine stand-in on http://127.0.0.1:18989/ for " + manifest + ". Press Enter to stop.");
Console.ReadLine();
await engine.StopAsync();
